/*
 * Routes keys on the menu tab to the view model and moves focus among the search box, dish list
 * and dish form to follow its state. Letters typed elsewhere are collected into the search.
 * Pending text box edits are pushed to their bindings before saving or closing. Focus enters the
 * dish name box only after the view model reports the form open, queued behind pending work.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Wellabex.Restro.Desktop.ViewModels;

namespace Wellabex.Restro.Desktop.Views
{
    public partial class MenuView : UserControl
    {
        public MenuView()
        {
            InitializeComponent();

            // Menu shortcuts: Ctrl+S save, Ctrl+F find, Insert new dish,
            // Esc closes the open form.
            PreviewKeyDown += async (_, e) =>
            {
                if (DataContext is not MenuVM vm) return;
                var ctrlHeld = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
                // With Alt held, WPF reports Key.System and puts the real key in SystemKey, so
                // Ctrl+Alt+S still matches Ctrl+S below.
                var key = e.Key == Key.System ? e.SystemKey : e.Key;
                // An open drop-down keeps its own keys.
                if (Keyboard.FocusedElement is ComboBoxItem || (Keyboard.FocusedElement as ComboBox)?.IsDropDownOpen == true)
                    return;

                if (ctrlHeld && key == Key.S)
                {
                    // A text box binding commonly updates its source only on losing focus, so the
                    // flush makes sure the last typed value reaches the view model before it
                    // saves.
                    e.Handled = true; FlushBox(); await vm.Save();
                }
                else if (ctrlHeld && key == Key.F)
                {
                    e.Handled = true; menuSearch.Focus(); menuSearch.SelectAll();
                }
                else if (key == Key.Insert)
                {
                    e.Handled = true; await vm.NewDish();
                    // NewDish may leave the form closed, so focus moves only when Open is true.
                    if (vm.Open) Later(dishName);
                }
                else if (key == Key.Escape && vm.Open)
                {
                    e.Handled = true; FlushBox();
                    await vm.Close();
                    // If closing leaves the form open, focus stays in the form rather than jumping
                    // to the list.
                    if (!vm.Open) dishList.Focus();
                }
                else if (key == Key.Escape && menuSearch.IsKeyboardFocusWithin && vm.Search.Length > 0)
                {
                    // Esc in an empty search box is not handled here.
                    e.Handled = true; vm.Search = "";
                }
                else if (key == Key.Down && menuSearch.IsKeyboardFocusWithin && dishList.Items.Count > 0)
                {
                    e.Handled = true;
                    // The first dish is selected even when its container is not yet generated; in
                    // that case the null check skips the focus and focus remains in the search
                    // box.
                    dishList.SelectedIndex = 0;
                    (dishList.ItemContainerGenerator.ContainerFromIndex(0) as ListBoxItem)?.Focus();
                }
                else if (key == Key.Enter && dishList.IsKeyboardFocusWithin
                    && Keyboard.FocusedElement is ListBoxItem item
                    && item.DataContext is MenuRow row)
                {
                    // Enter opens the focused dish.
                    e.Handled = true; await vm.Pick(row);
                    if (vm.Open) Later(dishName);
                }
            };

            // Typing a dish name starts the find, from anywhere on the tab.
            PreviewTextInput += (_, e) =>
            {
                if (e.Text.Length == 0 || !char.IsLetter(e.Text[0])) return;
                // Combo boxes, and the items of an open one, are also skipped here because they use
                // typed letters to jump between their own items.
                if (Keyboard.FocusedElement is TextBox or ComboBox or ComboBoxItem) return;
                e.Handled = true;
                menuSearch.Text += e.Text;
                menuSearch.Focus();
                menuSearch.CaretIndex = menuSearch.Text.Length;
            };
        }

        /// <summary>
        /// This does nothing unless a text box has focus and its Text is bound.
        /// </summary>
        private static void FlushBox() =>
            (Keyboard.FocusedElement as TextBox)?.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();

        /// <summary>
        /// Input priority lets higher-priority work, such as binding and layout after the form
        /// opens, finish before the element is focused and its text selected.
        /// </summary>
        private void Later(UIElement u) => Dispatcher.InvokeAsync(() =>
        {
            u.Focus();
            (u as TextBox)?.SelectAll();
        }, System.Windows.Threading.DispatcherPriority.Input);
    }
}
