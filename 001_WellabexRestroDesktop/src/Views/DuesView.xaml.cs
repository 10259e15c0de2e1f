/*
 * Drives keyboard flow on the dues tab. Focus enters the guest list when the tab loads or becomes
 * visible, and typed letters are redirected into the search box. Enter moves from a selected guest
 * to the amount box, and Enter there collects, while Esc returns to the list. Focus moves are
 * queued at input priority so they run after pending layout and binding work.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Wellabex.Restro.Desktop.ViewModels;

namespace Wellabex.Restro.Desktop.Views
{
    public partial class DuesView : UserControl
    {
        public DuesView()
        {
            InitializeComponent();
            // Enter the list as the tab opens or shows again.
            Loaded += (_, _) => TakeKeys();
            // NewValue is the boxed new visibility, so only becoming visible takes the keys and
            // hiding does nothing.
            IsVisibleChanged += (_, e) => { if ((bool)e.NewValue) TakeKeys(); };

            // Typing a name starts the search, from anywhere on the tab.
            PreviewTextInput += (_, e) =>
            {
                // Only text starting with a letter is redirected, so digits, spaces and symbols
                // pass on untouched.
                if (e.Text.Length == 0 || !char.IsLetter(e.Text[0])) return;
                if (Keyboard.FocusedElement is TextBox) return; // already in use
                e.Handled = true;
                duesSearch.Text += e.Text;
                duesSearch.Focus();
                // The caret is placed after the appended text so further typing continues the
                // query.
                duesSearch.CaretIndex = duesSearch.Text.Length;
            };

            PreviewKeyDown += async (_, e) =>
            {
                if (DataContext is not DuesVM vm) return;

                // Without a guest, Enter is not handled and focus stays in the list.
                if (e.Key == Key.Enter && duesList.IsKeyboardFocusWithin && vm.HasGuest)
                {
                    e.Handled = true;
                    duesAmount.Focus();
                    duesAmount.SelectAll();
                }
                else if (e.Key == Key.Enter && duesAmount.IsKeyboardFocusWithin)
                {
                    e.Handled = true; await vm.Collect();
                    // Focus returns to the amount box once the awaited collect has finished, ready
                    // for the next entry.
                    duesAmount.Focus();
                }
                else if (e.Key == Key.Escape && !duesList.IsKeyboardFocusWithin)
                {
                    // Esc returns to the list.
                    e.Handled = true; FocusList();
                }
            };
        }

        private void TakeKeys()
        {
            Dispatcher.InvokeAsync(() =>
            {
                // This is checked again when the queued call runs, since the tab may have been
                // hidden or focused by a click in the meantime.
                if (IsVisible && !IsKeyboardFocusWithin) FocusList();
            }, System.Windows.Threading.DispatcherPriority.Input);
        }

        private void FocusList()
        {
            if (duesList.SelectedItem == null && duesList.Items.Count > 0)
                duesList.SelectedIndex = 0;
            // An empty list leaves SelectedIndex at -1, so Math.Max asks for index 0, which has no
            // container, and focus falls back to the list itself; a container not yet generated
            // takes the same fallback.
            var container = duesList.ItemContainerGenerator
                .ContainerFromIndex(Math.Max(0, duesList.SelectedIndex)) as ListBoxItem;
            if (container != null) container.Focus(); else duesList.Focus();
        }
    }
}
