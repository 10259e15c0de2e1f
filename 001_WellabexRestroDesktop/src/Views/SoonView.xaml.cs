using System.Windows.Controls;

namespace Wellabex.Restro.Desktop.Views
{
    public partial class SoonView : UserControl { public SoonView() => InitializeComponent(); }
}
