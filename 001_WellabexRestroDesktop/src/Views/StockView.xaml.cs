/*
 * Maps keys on the stock screen to its view model. Ctrl+F jumps to the search, F5 reloads, and
 * Insert opens the new-item form. Esc closes an open item or form, or else clears a non-empty
 * search. Enter submits whichever form holds focus, and Up/Down step through the list. A letter
 * typed outside a field is appended to the search. An open combo keeps every key. Later and First
 * move focus to the first visible text box of a form once it has been laid out.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Wellabex.Restro.Desktop.ViewModels;

namespace Wellabex.Restro.Desktop.Views;

public partial class StockView : UserControl
{
    public StockView()
    {
        InitializeComponent();
        // Take focus once loaded, unless something inside already has it.
        Loaded += (_, _) => Dispatcher.InvokeAsync(() => { if (IsVisible && !IsKeyboardFocusWithin) Focus(); },
            System.Windows.Threading.DispatcherPriority.Input);
        PreviewKeyDown += async (_, e) =>
        {
            if (DataContext is not StockVM vm) return;
            bool mod = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
            // Alt combinations arrive as Key.System.
            var key = e.Key == Key.System ? e.SystemKey : e.Key;
            var fe = Keyboard.FocusedElement as DependencyObject;
            // An open combo keeps its own keys.
            if (fe is ComboBoxItem or ComboBox { IsDropDownOpen: true }) return;
            bool typing = Keyboard.FocusedElement is TextBox;
            if (mod && key == Key.F) { e.Handled = true; stockSearch.Focus(); stockSearch.SelectAll(); return; }
            if (key == Key.F5) { e.Handled = true; await vm.Load(); return; }
            // Focus waits until Loaded priority because the form's text box may not be visible
            // until layout runs, and First skips hidden boxes.
            if (key == Key.Insert) { e.Handled = true; vm.New(); Later(newForm); return; }
            // Closing an item or form comes before clearing the search. Focus() then puts the keys
            // back on the view itself.
            if (key == Key.Escape && (vm.HasItem || vm.IsNew)) { e.Handled = true; vm.Close(); Focus(); return; }
            if (key == Key.Escape && stockSearch.IsKeyboardFocusWithin && vm.Search.Length > 0)
            { e.Handled = true; vm.Search = ""; return; }
            // Enter on a button is left to the button. In a field, the typed text is pushed to the
            // view model before the form that owns focus is submitted.
            if (key == Key.Enter && Keyboard.FocusedElement is not Button)
            {
                (Keyboard.FocusedElement as TextBox)?.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
                // After a move, an empty MoveSaid refocuses and selects the quantity, ready for
                // the next entry.
                if (moveForm.IsKeyboardFocusWithin) { e.Handled = true; await vm.Move(); if (vm.MoveSaid.Length == 0) { moveQty.Focus(); moveQty.SelectAll(); } return; }
                if (newForm.IsKeyboardFocusWithin || editForm.IsKeyboardFocusWithin) { e.Handled = true; await vm.SaveItem(); return; }
                // With an item open, Enter outside a field drops into its quantity.
                if (!typing && vm.HasItem) { e.Handled = true; moveQty.Focus(); moveQty.SelectAll(); return; }
            }
            // Up/Down step the list only outside text fields, the item pane and the new form. The
            // search box is a text field, so the else branch lets ↓ from it step in as well.
            // Focus() afterwards keeps later keys on the view.
            if (!typing && key is Key.Up or Key.Down
                && !itemPane.IsKeyboardFocusWithin && !newForm.IsKeyboardFocusWithin)
            { e.Handled = true; await vm.Step(key == Key.Down ? 1 : -1); Focus(); }
            // From the search, ↓ steps into the list.
            else if (key == Key.Down && stockSearch.IsKeyboardFocusWithin)
            { e.Handled = true; await vm.Step(1); Focus(); }
        };
        // Any letter typed outside a text field or combo goes to the search.
        PreviewTextInput += (_, e) =>
        {
            // Only letters are taken, and never from a text box or combo. Moving the caret to the
            // end makes further letters append.
            if (e.Text.Length == 0 || !char.IsLetter(e.Text[0]) || Keyboard.FocusedElement is TextBox or ComboBox) return;
            e.Handled = true;
            stockSearch.Text += e.Text;
            stockSearch.Focus();
            stockSearch.CaretIndex = stockSearch.Text.Length;
        };
    }

    /// <summary>
    /// Does nothing when the form holds no visible text box.
    /// </summary>
    void Later(DependencyObject form) => Dispatcher.InvokeAsync(() =>
    { if (First(form) is { } tb) { tb.Focus(); tb.SelectAll(); } }, System.Windows.Threading.DispatcherPriority.Loaded);

    /// <summary>The visible TextBox inside an open form (name / quantity).</summary>
    static TextBox? First(DependencyObject root)
    {
        // Depth-first in visual child order, so the first visible TextBox found in the tree wins.
        // It returns null when there is none.
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
        {
            var c = VisualTreeHelper.GetChild(root, i);
            if (c is TextBox { IsVisible: true } tb) return tb;
            if (First(c) is { } deeper) return deeper;
        }
        return null;
    }
}
