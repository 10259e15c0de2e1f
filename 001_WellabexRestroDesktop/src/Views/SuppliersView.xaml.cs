/*
 * Routes keyboard input for a suppliers screen to a SuppliersVM. A preview key handler tries
 * shortcuts in a fixed order and stops at the first match, and a text-input handler sends stray
 * letters into the search box. After a form or bill line appears, Later and LastLine wait for the
 * Loaded dispatcher priority so the new content exists. First then walks the visual tree to find
 * the first visible TextBox to focus.
 */
using System.Windows.Controls;
using System.Windows.Input;
using Wellabex.Restro.Desktop.ViewModels;

namespace Wellabex.Restro.Desktop.Views;

public partial class SuppliersView : UserControl
{
    public SuppliersView()
    {
        InitializeComponent();
        Loaded += (_, _) =>
            Dispatcher.InvokeAsync(() => { if (IsVisible && !IsKeyboardFocusWithin) Focus(); },
                System.Windows.Threading.DispatcherPriority.Input);

        PreviewKeyDown += async (_, e) =>
        {
            if (DataContext is not SuppliersVM vm) return;
            bool ctrl = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
            // Keys reported as Key.System, such as F10 or Alt combinations, carry the real key in
            // SystemKey, so every check below compares the unwrapped key.
            var key = e.Key == Key.System ? e.SystemKey : e.Key;

            // An open combo keeps its own keys.
            if (Keyboard.FocusedElement is ComboBoxItem or ComboBox { IsDropDownOpen: true }) return;

            // Read once, before any branch moves focus, and used only by the Up/Down check near
            // the end.
            bool inText = Keyboard.FocusedElement is TextBox;
            if (ctrl && key == Key.F) { e.Handled = true; vm.Tab = "suppliers"; supSearch.Focus(); supSearch.SelectAll(); return; }
            if (key == Key.F5) { e.Handled = true; await vm.Load(); return; }
            if (key == Key.Insert && vm.CanEdit) { e.Handled = true; vm.New(); Later(supForm); return; }
            if (ctrl && key == Key.P && vm.HasSupplier && vm.CanPayNow) { e.Handled = true; vm.StartPay(); Later(payForm); return; }
            // StartBill is awaited before focus is scheduled, so the bill form is focused only
            // after the bill has started.
            if (ctrl && key == Key.B && vm.HasSupplier && vm.CanBuy) { e.Handled = true; await vm.StartBill(); Later(billForm); return; }
            if (vm.InBill && ctrl && key == Key.L) { e.Handled = true; vm.AddLine(); LastLine(); return; }
            if (vm.InBill && ctrl && (key == Key.S || key == Key.Enter))
            {
                e.Handled = true;
                (Keyboard.FocusedElement as TextBox)?.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
                await vm.SaveBill();
                // Focus returns to the view only once the bill has closed; if the save leaves the
                // bill open, focus stays in the form.
                if (!vm.InBill) Focus();
                return;
            }
            // Escape closes the nearest layer: payment first, then the open record, then clears the search.
            if (key == Key.Escape)
            {
                if (vm.PayOpen) { e.Handled = true; vm.PayOpen = false; Focus(); return; }
                if (!vm.Nothing) { e.Handled = true; vm.Close(); Focus(); return; }
                if (supSearch.IsKeyboardFocusWithin && vm.Search.Length > 0) { e.Handled = true; vm.Search = ""; return; }
            }
            // Buttons are excluded so that Enter still activates them.
            if (key == Key.Enter && Keyboard.FocusedElement is not System.Windows.Controls.Button)
            {
                (Keyboard.FocusedElement as TextBox)?.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
                if (payForm.IsKeyboardFocusWithin) { e.Handled = true; await vm.Pay(); if (!vm.PayOpen) Focus(); return; }
                if (supForm.IsKeyboardFocusWithin) { e.Handled = true; await vm.SaveSupplier(); if (vm.HasSupplier) Focus(); return; }
                // In the bill form Enter only moves to the next field, because saving a bill uses
                // ctrl+S or ctrl+Enter.
                if (billForm.IsKeyboardFocusWithin) { e.Handled = true; (Keyboard.FocusedElement as System.Windows.UIElement)?.MoveFocus(new System.Windows.Input.TraversalRequest(FocusNavigationDirection.Next)); return; }
            }
            // Up and Down step through the list only when focus is outside text boxes, the
            // supplier pane and the two forms, so those keep their own arrow keys.
            if (!inText && (key == Key.Down || key == Key.Up)
                && !supPane.IsKeyboardFocusWithin && !billForm.IsKeyboardFocusWithin && !supForm.IsKeyboardFocusWithin)
            {
                e.Handled = true; await vm.Step(key == Key.Down ? 1 : -1); Focus();
            }
            else if (key == Key.Down && supSearch.IsKeyboardFocusWithin)
            {
                // From the search box, Down alone moves to the next supplier and takes focus out
                // of the search.
                e.Handled = true; await vm.Step(1); Focus();
            }
        };

        PreviewTextInput += (_, e) =>
        {
            // Only a letter typed outside text and combo boxes starts a search; digits and other
            // characters pass through.
            if (e.Text.Length == 0 || !char.IsLetter(e.Text[0])
                || Keyboard.FocusedElement is TextBox or ComboBox) return;
            if (DataContext is not SuppliersVM vm || vm.InBill || vm.InForm) return;
            e.Handled = true;
            vm.Tab = "suppliers";
            // Appending lets successive letters build the query, and placing the caret at the end
            // lets typing continue in place.
            supSearch.Text += e.Text;
            supSearch.Focus();
            supSearch.CaretIndex = supSearch.Text.Length;
        };
    }

    /// <summary>
    /// Selecting the first box's text lets the first keystroke replace any existing value.
    /// </summary>
    private void Later(System.Windows.DependencyObject form)
        => Dispatcher.InvokeAsync(() =>
        {
            var first = First(form);
            if (first is null) return;
            first.Focus();
            first.SelectAll();
        }, System.Windows.Threading.DispatcherPriority.Loaded);

    // Focuses the first box of the newest bill line.
    private void LastLine()
        => Dispatcher.InvokeAsync(() =>
        {
            if (billLines.Items.Count == 0) return;
            // The container can be null if it has not been generated yet, so it is checked before
            // use.
            var row = billLines.ItemContainerGenerator.ContainerFromIndex(billLines.Items.Count - 1);
            if (row is not null && First(row) is { } first) { first.Focus(); first.SelectAll(); }
        }, System.Windows.Threading.DispatcherPriority.Loaded);

    /// <summary>
    /// A depth-first search in child order that returns the first visible TextBox, or null if there
    /// is none; hidden boxes are skipped, but their children are still searched.
    /// </summary>
    private static TextBox? First(System.Windows.DependencyObject root)
    {
        for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(root); i++)
        {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(root, i);
            if (child is TextBox t && t.IsVisible) return t;
            if (First(child) is { } found) return found;
        }
        return null;
    }
}
