using System.Windows.Controls;

namespace Wellabex.Restro.Desktop.Views
{
    public partial class SignInView : UserControl { public SignInView() => InitializeComponent(); }
}
