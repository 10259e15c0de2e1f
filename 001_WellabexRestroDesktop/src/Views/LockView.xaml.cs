using System.Windows.Controls;

namespace Wellabex.Restro.Desktop.Views
{
    public partial class LockView : UserControl { public LockView() => InitializeComponent(); }
}
