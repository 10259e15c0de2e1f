/*
 * Maps keys on the reports screen to its view model: F5 reloads, Ctrl+E exports when accounts are
 * allowed, and Ctrl+Left/Right cycle through the tabs the user may open. Inside the expense form,
 * Enter saves and Esc starts a new expense. Focus is taken once after loading, at Input priority,
 * unless something inside already has it.
 */
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Wellabex.Restro.Desktop.ViewModels;

namespace Wellabex.Restro.Desktop.Views;

public partial class ReportsView : UserControl
{
    static readonly string[] Tabs = { "sales", "items", "gst", "accounts", "expenses", "audit" };

    public ReportsView()
    {
        InitializeComponent();
        Loaded += (_, _) => Dispatcher.InvokeAsync(() => { if (IsVisible && !IsKeyboardFocusWithin) Focus(); },
            System.Windows.Threading.DispatcherPriority.Input);
        PreviewKeyDown += async (_, e) =>
        {
            if (DataContext is not ReportsVM vm) return;
            bool mod = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
            // Ctrl+arrows inside a text box are left to the box for word moves.
            bool typing = Keyboard.FocusedElement is TextBox;
            if (e.Key == Key.F5)
            {
                e.Handled = true;
                await vm.Load();
                return;
            }
            if (mod && e.Key == Key.E && vm.CanAccounts)
            {
                e.Handled = true;
                vm.ExportCommand.Execute(null);
                return;
            }
            if (mod && !typing && e.Key is Key.Left or Key.Right)
            {
                e.Handled = true;
                // The expenses tab depends on CanExpenses and every other tab on CanAccounts, so
                // the cycle skips tabs the user cannot open.
                var tabs = Tabs.Where(t => t == "expenses" ? vm.CanExpenses : vm.CanAccounts).ToList();
                if (tabs.Count == 0) return;
                int i = tabs.IndexOf(vm.Tab);
                // An unknown current tab counts as index 0, and adding Count keeps the sum
                // positive before the modulo. With 5 tabs at index 0, Left gives (0 - 1 + 5) % 5 =
                // 4, the last tab.
                vm.Tab = tabs[((i < 0 ? 0 : i) + (e.Key == Key.Right ? 1 : -1) + tabs.Count) % tabs.Count];
                return;
            }
            if (vm.Tab != "expenses" || !expenseForm.IsKeyboardFocusWithin) return;
            // Enter saves from any field; Esc starts a fresh expense.
            if (e.Key == Key.Enter && Keyboard.FocusedElement is not Button)
            {
                e.Handled = true;
                (Keyboard.FocusedElement as TextBox)?.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
                await vm.SaveExpense();
                // Focus returns to the amount only when ExSaid is empty after the save.
                if (vm.ExSaid.Length == 0) exAmount.Focus();
                return;
            }
            if (e.Key != Key.Escape) return;
            e.Handled = true;
            vm.NewExpense();
            exAmount.Focus();
        };
    }
}
