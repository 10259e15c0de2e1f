using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Wellabex.Restro.Desktop.ViewModels;

namespace Wellabex.Restro.Desktop.Views;

public partial class FloorView : UserControl
{
    public FloorView()
    {
        InitializeComponent();

        // The table box or the first free table takes focus whenever the
        // Floor is shown, and digits land in the box wherever focus was.
        Loaded += (_, _) => TakeKeys();
        IsVisibleChanged += (_, e) => { if (e.NewValue is true) TakeKeys(); };
        PreviewTextInput += (_, e) =>
        {
            // Only the first character is checked, so a digit typed while any text field (the box
            // included) has focus is left to that field. Digits are dropped while the box is
            // hidden.
            if (tableBox.IsKeyboardFocusWithin || e.Text.Length == 0
                || !char.IsDigit(e.Text[0]) || Keyboard.FocusedElement is TextBox || !tableBox.IsVisible) return;
            e.Handled = true;
            tableBox.Text += e.Text;
            tableBox.Focus();
            tableBox.CaretIndex = tableBox.Text.Length;
        };

        // From the table box, ↓ drops into the tables. Esc clears the box
        // when it has focus and otherwise brings focus back to it; with the
        // box hidden, Esc goes to the first free table.
        PreviewKeyDown += (_, e) =>
        {
            // The box owns the arrows (they mean nothing in a single line).
            if (e.Key == Key.Down && tableBox.IsKeyboardFocusWithin
                && FirstTable(tableList) is { } first) { e.Handled = true; first.Focus(); return; }
            // With the box hidden there is nothing to clear or refocus, so Esc only moves to the
            // first free table and is left unhandled when there is none.
            if (e.Key == Key.Escape && !tableBox.IsVisible)
            {
                if (FirstTable(startList) is { } free) { e.Handled = true; free.Focus(); }
                return;
            }
            if (e.Key != Key.Escape) return;
            e.Handled = true;
            // A second Esc after refocusing clears the selected text, so two presses empty the box
            // from anywhere.
            if (tableBox.IsKeyboardFocusWithin) tableBox.Clear(); else { tableBox.Focus(); tableBox.SelectAll(); }
        };

        // Retake the keys whenever the data context changes or the box
        // appears or disappears.
        DataContextChanged += (_, _) => TakeKeys();
        // Showing or hiding the box changes which target should hold focus.
        tableBox.IsVisibleChanged += (_, _) => TakeKeys();
    }

    /// <summary>Deferred to the Input pass so layout has settled. Never
    /// steals focus from a visible element inside the view.</summary>
    void TakeKeys() => Dispatcher.InvokeAsync(() =>
    {
        // Focus on an element that has since been hidden counts as lost, so the view takes it
        // back.
        if (!IsVisible || (IsKeyboardFocusWithin
            && Keyboard.FocusedElement is not UIElement { IsVisible: false })) return;
        if (tableBox.IsVisible) tableBox.Focus();
        else (FirstTable(startList) as UIElement)?.Focus();
    }, System.Windows.Threading.DispatcherPriority.Input);

    /// <summary>The visibly first table button — there is no ListBox index.</summary>
    static Button? FirstTable(DependencyObject root)
    {
        // Depth-first in visual order, so the first match is the top-left button as drawn. Returns
        // null before the template is applied, which is why callers defer.
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
        {
            var c = VisualTreeHelper.GetChild(root, i);
            if (c is Button { Focusable: true, IsVisible: true } b) return b;
            if (FirstTable(c) is { } deeper) return deeper;
        }
        return null;
    }
}
