using System.Windows.Controls;

namespace Wellabex.Restro.Desktop.Views
{
    public partial class KitchenView : UserControl { public KitchenView() => InitializeComponent(); }
}
