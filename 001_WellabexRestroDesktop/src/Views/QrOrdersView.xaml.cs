/*
 * Keyboard handling for a QR orders view. Once loaded, the control takes focus if nothing inside
 * it already has focus, so that its preview key handler receives keys. F5 awaits the view model's
 * Load, and ctrl with Left or Right moves the view model's Tab around a fixed ring of three names.
 */
using System;
using System.Windows.Controls;
using System.Windows.Input;
using Wellabex.Restro.Desktop.ViewModels;

namespace Wellabex.Restro.Desktop.Views;

// The QR Orders workbench. F5 reloads, ctrl+left/right cycles through the tabs.
public partial class QrOrdersView : UserControl
{
    private static readonly string[] Tabs = ["now", "done", "numbers"];

    public QrOrdersView()
    {
        InitializeComponent();
        Loaded += (_, _) =>
            Dispatcher.InvokeAsync(() => { if (IsVisible && !IsKeyboardFocusWithin) Focus(); },
                System.Windows.Threading.DispatcherPriority.Input);

        PreviewKeyDown += async (_, e) =>
        {
            if (DataContext is not QrOrdersVM vm) return;
            bool ctrl = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
            if (e.Key == Key.F5) { e.Handled = true; await vm.Load(); return; }
            // ctrl+left/right cycles; inside a text box the caret owns Left/Right.
            if (ctrl && e.Key is Key.Left or Key.Right && Keyboard.FocusedElement is not TextBox)
            {
                e.Handled = true;
                int i = Array.IndexOf(Tabs, vm.Tab);
                // Adding Tabs.Length keeps the sum non-negative before the modulo, so the ring
                // wraps both ways: from "numbers" (index 2), Right gives (2+1+3)%3 = 0, which is
                // "now". A Tab not in the list counts as index 0, so Left then gives "numbers".
                vm.Tab = Tabs[((i < 0 ? 0 : i) + (e.Key == Key.Right ? 1 : -1) + Tabs.Length) % Tabs.Length];
            }
        };
    }
}
