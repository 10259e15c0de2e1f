using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Wellabex.Restro.Desktop.ViewModels;

namespace Wellabex.Restro.Desktop.Views;

public partial class OrderView : UserControl
{
    public OrderView()
    {
        InitializeComponent();
        // The keyboard is the main interface. Focus lands in the search box when the
        // view loads and again when the size sheet closes.
        Loaded += (_, _) => searchBox.Focus();
        PreviewKeyDown += OnKey;
        // Quantities and typed characters arrive as text, before any KeyDown.
        PreviewTextInput += OnText;
        // Deferred to Input priority so focus moves after the sheet's visibility change has been
        // laid out, not while the tree is still changing.
        sizesLayer.IsVisibleChanged += (_, e) => Dispatcher.InvokeAsync(() =>
        {
            // NewValue is boxed, so the pattern match reads the bool without a cast.
            if (e.NewValue is true)
            {
                // The sheet owns the keyboard while it's open - not the field beneath.
                sizesCard.Focus();
                return;
            }

            // And on the way out, the cursor goes home. Only if focus isn't already
            // going somewhere on purpose.
            if (IsVisible && !searchBox.IsKeyboardFocusWithin) searchBox.Focus();
        }, System.Windows.Threading.DispatcherPriority.Input);
        // The name sheet takes the typing, so the name does not filter the dishes.
        nameSheet.IsVisibleChanged += (_, e) => { if (e.NewValue is true) Later("nameBox"); };
        // Fit the grid to the width it's actually given.
        dishScroll.SizeChanged += (_, e) => Fit(e.NewSize.Width);
        // SizeChanged alone misses a new view model or a view shown again at the same width, so
        // both refit from the current width.
        DataContextChanged += (_, _) => Fit(dishScroll.ActualWidth);
        IsVisibleChanged += (_, e) => { if ((bool)e.NewValue) Fit(dishScroll.ActualWidth); };
    }

    private OrderVM? Vm => DataContext as OrderVM;

    // What the grid is worth at that width: the wanted column count when pinned (2 to 8),
    // else as many 220DIP cards as fit, three to six. The photo is 0.6 of the card,
    // kept between 56 and 220.
    internal static (int Columns, double Height) Fitting(double width, int wanted)
    {
        const double cardWidth = 220;
        // A pinned count outside 2 to 8, including 0, falls back to fitting by width; a 1000DIP
        // width gives 4 columns, and a 500DIP one still gets 3.
        var columns = wanted >= 2 && wanted <= 8 ? wanted : Math.Clamp((int)(width / cardWidth), 3, 6);
        // The 12 is taken off each card for its margin, so 1000DIP over 4 columns gives a 238 card
        // and a photo of 142.8, which rounds to 143.
        var card = width / columns - 12;
        return (columns, Math.Round(Math.Clamp(card * 0.6, 56, 220)));
    }

    private void Fit(double width)
    {
        // A zero width comes before the first layout pass, and a view with no OrderVM has nothing
        // to set; either would feed Fitting a meaningless card size.
        if (Vm is null || width <= 0) return;
        var (columns, height) = Fitting(width, Hub.I.Prefs.DishColumns);
        Vm.DishColumns = columns;
        Vm.PhotoHeight = height;
    }

    private static bool Typing =>
        Keyboard.FocusedElement is TextBox or PasswordBox;

    // Whether one of the payment fields has the cursor right now.
    private static bool InPay => Keyboard.FocusedElement is TextBox b
        && b.Name is "discountBox" or "cashPartBox" or "cashBox" or "phoneBox"
            or "creditNameBox" or "creditPhoneBox" or "paidNowBox";

    private void OnText(object sender, TextCompositionEventArgs e)
    {
        if (Vm is not { } vm || e.Text.Length == 0) return;

        // An option sheet is open and nothing is being typed: digits pick a quantity,
        // + and - step it.
        if (vm.Choosing is { } sheet && !Typing)
        {
            if (char.IsDigit(e.Text[0]))
            {
                // Quick decides whether the digit means anything on this sheet; when it doesn't,
                // the digit is left unhandled and passes on.
                if (sheet.Quick(e.Text[0] - '0')) e.Handled = true;
                return;
            }

            if (e.Text is "+" or "=")
            {
                e.Handled = true;
                sheet.MoreCommand.Execute(null);
                return;
            }

            if (e.Text == "-")
            {
                e.Handled = true;
                sheet.LessCommand.Execute(null);
                return;
            }
        }

        // With a sheet, the name entry or a line edit open, typed text belongs to that step and
        // must not reach the search or the quantity keys.
        if (vm.Choosing is not null || vm.Naming || vm.Editing is not null) return;

        // On the pay view a digit starts the cash received, a letter leaves the view
        // and goes on to the search; anything else is left alone.
        if (vm.Pay is { Looking: true } look && !Typing)
        {
            if (char.IsDigit(e.Text[0]) && look.Method == "cash")
            {
                e.Handled = true;
                // The first digit replaces whatever was received before, and the caret goes to the
                // end so the next digits are typed after it.
                look.Received = e.Text;
                Later("cashBox", select: false);
                return;
            }

            // A letter clears Look, which leaves the pay view, then falls through so the letter
            // also starts the search below.
            if (!char.IsLetter(e.Text[0])) return;
            look.Look = "";
        }

        // + and - step the quantity of the current line.
        if (e.Text is "+" or "=" && !Typing) { e.Handled = true; vm.Nudge(1); return; }
        if (e.Text == "-" && !Typing) { e.Handled = true; vm.Nudge(-1); return; }

        // Typing anywhere outside a text field goes to the search box.
        if (!searchBox.IsKeyboardFocusWithin && !Typing && char.IsLetterOrDigit(e.Text[0]))
        {
            e.Handled = true;
            // The character is appended through the view model and not the box, since the box
            // doesn't have focus yet to receive it.
            vm.Search += e.Text;
            searchBox.Focus();
            // Focus alone would leave the caret at the start, so the next keys would be typed in
            // front of this one.
            searchBox.CaretIndex = searchBox.Text.Length;
        }
    }

    private async void OnKey(object sender, KeyEventArgs e)
    {
        if (Vm is not { } vm) return;

        var ctrl = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
        var shift = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
        // Alt combinations arrive as Key.System with the real key in SystemKey. F10 does
        // too without Alt, so it doesn't count as one.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        // Without this check a bare F10 would count as Alt and take the Alt+digit payment branch
        // paths instead of the plain F10 one.
        var alt = e.Key == Key.System && key != Key.F10;
        var pay = vm.Pay;
        // Any of these modal steps takes the keyboard; apart from Escape and the sheet keys, the
        // shortcuts below stay off while one is up.
        var editing = vm.Choosing is not null || vm.Naming || vm.Moving
            || vm.ConfirmCancel || vm.ConfirmDiscard || vm.Editing is not null;

        // Escape backs out of the step on screen: it leaves the pay view for the
        // search box, clears a search in progress, or goes back.
        if (key == Key.Escape)
        {
            e.Handled = true;
            // More open holds Escape back from leaving the pay view, so Back handles it instead.
            if (!editing && !vm.More && pay is { Looking: true })
            {
                pay.Look = "";
                searchBox.Focus();
            }
            else if (vm.Choosing is null && searchBox.Text.Length > 0
                     && searchBox.IsKeyboardFocusWithin) vm.Search = "";
            else vm.Back();
            return;
        }

        // The size sheet's keys: Enter adds, the arrows step through the options.
        if (vm.Choosing is { } sheet && !Typing && !alt && !ctrl)
        {
            switch (key)
            {
                case Key.Enter:
                    e.Handled = true;
                    sheet.AddCommand.Execute(null);
                    return;
                case Key.Left or Key.Up:
                    e.Handled = true;
                    sheet.Step(-1);
                    return;
                case Key.Right or Key.Down:
                    e.Handled = true;
                    sheet.Step(1);
                    return;
            }
        }

        // Enter on the line sheet saves, whichever of its buttons has the focus.
        if (key == Key.Enter && vm.Editing is not null && !alt && !ctrl)
        {
            e.Handled = true;
            await vm.SaveLineCommand.ExecuteAsync(null);
            return;
        }

        // No modal is up from here, so the keyboard belongs to the table.
        if (editing) return;

        // Enter on the pay view runs its main action; after printing the due slip, focus returns
        // to the search for the next order.
        if (key == Key.Enter && !alt && !ctrl && pay is not null && (pay.Looking || pay.Opening))
        {
            e.Handled = true;
            var was = pay.Look;
            await pay.Go();
            if (was == "due") searchBox.Focus();
            return;
        }

        // Payment methods: Alt+1..5 or F9..F12.
        string? method = key switch
        {
            Key.D1 when alt => "cash",
            Key.D2 when alt => "upi",
            Key.D3 when alt => "card",
            Key.D4 when alt => "split",
            Key.D5 when alt && pay is not null && pay.CanCredit => "credit",
            Key.F9 => "cash",
            Key.F10 => "upi",
            Key.F11 => "card",
            Key.F12 => "split",
            _ => null,
        };
        // Without a pay model the method key is still swallowed by nothing: it falls through to
        // the other shortcuts.
        if (method is not null && pay is not null)
        {
            e.Handled = true;
            pay.Method = method;
            // Split lands on the cash part. Credit lands on the name, or on the phone
            // once a name is given.
            if (method == "split") Later("cashPartBox");
            if (method == "credit")
                Later(pay.Name.Trim().Length >= 2 ? "creditPhoneBox" : "creditNameBox");
            return;
        }

        if (alt && !ctrl)
        {
            switch (key)
            {
                case Key.K:
                    e.Handled = true;
                    await vm.Kot();
                    return;
                case Key.S:
                    e.Handled = true;
                    await ShowBill("bill");
                    return;
                case Key.P:
                    e.Handled = true;
                    await ShowBill("due");
                    return;
                case Key.N:
                    e.Handled = true;
                    if (pay is not null) await pay.SettleQuietCommand.ExecuteAsync(null);
                    return;
                case Key.D:
                    e.Handled = true;
                    Later("discountBox");
                    return;
                case Key.R:
                    e.Handled = true;
                    if (pay is not null) pay.Method = "cash";
                    Later("cashBox");
                    return;
                case Key.C:
                    e.Handled = true;
                    Later("phoneBox");
                    return;
                case Key.L:
                    e.Handled = true;
                    vm.StartNamingCommand.Execute(null);
                    return;
                case Key.T:
                    e.Handled = true;
                    await vm.StartMovingCommand.ExecuteAsync(null);
                    return;
                case Key.A:
                    // Alt+A and Alt+X only act while a guest is waiting; otherwise they fall
                    // through to the plain key handling.
                    if (vm.GuestWaiting)
                    {
                        e.Handled = true;
                        await vm.AcceptCommand.ExecuteAsync(null);
                        return;
                    }
                    break;
                case Key.X:
                    if (vm.GuestWaiting)
                    {
                        e.Handled = true;
                        await vm.DeclineCommand.ExecuteAsync(null);
                        return;
                    }
                    break;
            }
        }

        switch (key)
        {
            case Key.F2:
                e.Handled = true;
                await vm.Kot();
                return;
            case Key.F3:
                e.Handled = true;
                await vm.PrintDue();
                return;
            // Shift+F4 must come before plain F4, since the first matching case wins.
            case Key.F4 when shift:
                e.Handled = true;
                if (pay is not null) await pay.SettleQuietCommand.ExecuteAsync(null);
                return;
            // Alt+F4 is left to the window, which closes.
            case Key.F4 when !alt:
                e.Handled = true;
                await vm.Bill();
                return;
            case Key.Enter when ctrl:
                e.Handled = true;
                await vm.GoCommand.ExecuteAsync(null);
                return;
            // Enter in a payment field opens the bill view rather than moving to the next field.
            case Key.Enter when !alt && InPay:
                e.Handled = true;
                await ShowBill("bill");
                return;
            case Key.P when ctrl:
                e.Handled = true;
                await vm.PrintDue();
                return;
            case Key.D when ctrl:
                e.Handled = true;
                Later("discountBox");
                return;
            case Key.R when ctrl:
                e.Handled = true;
                if (pay is not null) pay.Method = "cash";
                Later("cashBox");
                return;
            case Key.L when ctrl:
                e.Handled = true;
                vm.StartNamingCommand.Execute(null);
                return;
            case Key.M when ctrl:
                e.Handled = true;
                await vm.StartMovingCommand.ExecuteAsync(null);
                return;
            // Skipped while typing so Delete still edits text; the check on Count keeps Cart[^1]
            // from indexing an empty list.
            case Key.Delete when !Typing && vm.Cart.Count > 0:
                // Drop the last line added.
                e.Handled = true;
                vm.DropCommand.Execute(vm.Cart[^1]);
                return;
        }

        // The grid navigation below only makes sense while the search box has the cursor.
        if (!searchBox.IsKeyboardFocusWithin) return;

        // The cursor walks the result grid once there's a search, and Enter takes
        // what's lit.
        switch (key)
        {
            case Key.Up:
                e.Handled = true;
                vm.MoveLight(-Across());
                break;
            case Key.Down:
                e.Handled = true;
                vm.MoveLight(Across());
                break;
            // Left and Right move the lit card only at the ends of the text, so the caret still
            // moves inside a search term.
            case Key.Right when vm.Search.Length > 0 && searchBox.CaretIndex == searchBox.Text.Length:
                e.Handled = true;
                vm.MoveLight(1);
                break;
            case Key.Left when vm.Search.Length > 0 && searchBox.CaretIndex == 0:
                e.Handled = true;
                vm.MoveLight(-1);
                break;
            case Key.Enter when vm.Search.Trim().Length > 0:
                e.Handled = true;
                vm.TakeLit();
                break;
            case Key.Enter when vm.Search.Trim().Length == 0:
                // An empty Enter opens the bill when there is something to bill.
                if ((vm.HasCart || vm.HasLines) && vm.CanBill)
                {
                    e.Handled = true;
                    await ShowBill("bill");
                }
                break;
        }
    }

    private async Task ShowBill(string what)
    {
        if (Vm is not { } vm) return;
        await vm.Preview(what);
        // With the pay view up, focus its main button.
        if (vm.Pay is { Looking: true } pay)
            (pay.Look == "due" ? dueButton : settleButton).Focus();
    }

    // Move focus once the tree has caught up - assigning a flag and focusing in the
    // same handler focuses the button before the box it's meant to lead to exists.
    private void Later(string name, bool select = true) => Dispatcher.InvokeAsync(() =>
    {
        // Fields inside templates aren't generated members, so they're found by name in the visual
        // tree; a field not shown yet is quietly skipped.
        if (Find(this, name) is not TextBox t) return;
        t.Focus();
        if (select) t.SelectAll();
        else t.CaretIndex = t.Text.Length;
    }, System.Windows.Threading.DispatcherPriority.Input);

    /// <summary>
    /// Depth-first search of the visual tree; it returns the first element with that name, or null
    /// when none is present.
    /// </summary>
    private static FrameworkElement? Find(DependencyObject root, string name)
    {
        for (var i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(root); i++)
        {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(root, i);
            if (child is FrameworkElement f && f.Name == name) return f;
            if (Find(child, name) is { } hit) return hit;
        }
        return null;
    }

    // The grid's actual column count, for the arrow keys.
    private int Across() => Math.Max(1, Vm?.DishColumns ?? 3);
}
