using System.Windows.Controls;

namespace Wellabex.Restro.Desktop.Views
{
    public partial class LoadingView : UserControl { public LoadingView() => InitializeComponent(); }
}
