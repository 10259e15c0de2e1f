using System.Windows.Controls;

namespace Wellabex.Restro.Desktop.Views;

/// <summary>The settlement's screen: the cash received, the split, the discount and the
/// credit fields.</summary>
public partial class PayView : UserControl
{
    public PayView() => InitializeComponent();
}
