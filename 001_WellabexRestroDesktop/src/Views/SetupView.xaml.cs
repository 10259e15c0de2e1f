using System.Windows.Controls;

namespace Wellabex.Restro.Desktop.Views
{
    public partial class SetupView : UserControl { public SetupView() => InitializeComponent(); }
}
