/*
 * After loading, keyboard focus moves to the list item of the currently selected settings page.
 * The move is queued at input priority so item containers exist first. If nothing is selected or
 * no container was generated, focus is left where it is.
 */
using System.Windows;
using System.Windows.Controls;
using Wellabex.Restro.Desktop.ViewModels;

namespace Wellabex.Restro.Desktop.Views
{
    public partial class SettingsView : UserControl
    {
        public SettingsView()
        {
            InitializeComponent();

            // Keyboard lands on the selected page tab; no pre-selection.
            Loaded += (_, _) => Dispatcher.InvokeAsync(() =>
            {
                (pages.ItemContainerGenerator.ContainerFromItem(pages.SelectedItem) as ListBoxItem)?.Focus();
            }, System.Windows.Threading.DispatcherPriority.Input);
        }
    }
}
