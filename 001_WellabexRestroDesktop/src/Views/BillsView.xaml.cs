/*
 * Handles shortcut keys for the bills tab. The control takes focus once loaded, and while no text
 * box has focus, arrow keys, Ctrl+P and F5 call the view model's step, print and load methods.
 */
using System.Windows.Controls;
using System.Windows.Input;
using Wellabex.Restro.Desktop.ViewModels;

namespace Wellabex.Restro.Desktop.Views
{
    public partial class BillsView : UserControl
    {
        public BillsView()
        {
            InitializeComponent();
            // Preview key events reach this control only while focus is inside it, so it claims
            // focus on load.
            Loaded += (_, _) => Focus();

            PreviewKeyDown += async (_, e) =>
            {
                if (DataContext is not BillsVM vm) return;
                if (Keyboard.FocusedElement is TextBox) return; // text boxes keep their own keys

                var ctrlHeld = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
                switch (e.Key)
                {
                    // Handled is set before the await, because once the handler yields, the event
                    // has already finished routing.
                    case Key.Down: e.Handled = true; await vm.Step(1); break;
                    case Key.Up: e.Handled = true; await vm.Step(-1); break;
                    case Key.P when ctrlHeld: e.Handled = true; await vm.Print(); break;
                    case Key.F5: e.Handled = true; await vm.Load(); break;
                }
            };
        }
    }
}
