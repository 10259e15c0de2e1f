using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Wellabex.Restro.Desktop.ViewModels;

namespace Wellabex.Restro.Desktop.Views;

public partial class MainView : UserControl
{
    public MainView()
    {
        InitializeComponent();
        // Preview, so the shortcuts still work while a text box has focus.
        PreviewKeyDown += OnKey;
        // Each time the page host is shown, focus moves to its first focusable element unless this
        // view already holds focus.
        pageHost.IsVisibleChanged += (_, e) =>
        {
            if (e.NewValue is not true) return;
            // The page's visual tree is not built yet when it becomes visible, so the focus
            // has to follow later: a synchronous focus here ran before there was anything to claim it.
            Dispatcher.InvokeAsync(() =>
            {
                if (pageHost.IsVisible && !IsKeyboardFocusWithin) FirstFocusable(pageHost)?.Focus();
            }, System.Windows.Threading.DispatcherPriority.Background);
        };
        // Refit the rail whenever the room it has or its own height changes.
        RailScroll.ScrollChanged += (_, e) =>
        {
            // Only height changes matter; horizontal scrolling never refits.
            if (e.ViewportHeightChange != 0 || e.ExtentHeightChange != 0) FitRail();
        };
        // Before layout the viewport height is zero and the fit is skipped, so the first real fit
        // waits for Loaded.
        Loaded += (_, _) => FitRail();   // fit once laid out
    }

    private MainVM? Vm => DataContext as MainVM;

    /// <summary>True when the rail is drawn tighter than its full spacing.</summary>
    private bool railTight => railLevel > 0;

    /// <summary>
    /// How tight the rail is drawn: 0 full spacing, 1 tight, 2 minimum with smaller icons.
    /// </summary>
    private int railLevel;
    /// <summary>
    /// Starting guess for a page's height at full spacing, replaced by measurement once the rail is
    /// laid out at level 0.
    /// </summary>
    private double fullPage = 68;

    private void FitRail()
    {
        double viewport = RailScroll.ViewportHeight;
        var pages = RailList.Children.OfType<UIElement>().Count(e => e.Visibility == Visibility.Visible);
        if (viewport <= 0 || pages == 0) return;
        // Measured only at level 0, since a tighter rail's height would understate a page's full
        // height and prevent loosening again.
        if (railLevel == 0 && RailList.ActualHeight > 0)
            fullPage = RailList.ActualHeight / pages;     // a page's height at full spacing
        // Level 1 saves about 10 per page and level 2 takes what is left. With 9 pages at 68: room
        // of 612 or more is level 0, 522 up to 612 is level 1, below that level 2.
        int want = pages * fullPage <= viewport + 0.5 ? 0
                 : pages * (fullPage - 10) <= viewport + 0.5 ? 1 : 2;
        // Resources are set only on a level change, so layout passes caused by them do not feed
        // back endlessly.
        if (want == railLevel) return;
        railLevel = want;
        Resources["RailItemMargin"] = want == 0 ? new Thickness(8, 2, 8, 2)
                                     : want == 1 ? new Thickness(8, 1, 8, 1) : new Thickness(8, 0, 8, 0);
        Resources["RailItemPadding"] = want == 0 ? new Thickness(4, 9, 4, 9)
                                      : want == 1 ? new Thickness(4, 5, 4, 5) : new Thickness(4, 3, 4, 3);
        Resources["RailIcon"] = want == 2 ? 22.0 : 26.0;
        Resources["RailLabelMargin"] = want == 2 ? new Thickness(0, 2, 0, 0) : new Thickness(0, 4, 0, 0);
    }

    /// <summary>
    /// Whether the rail is tightened, whether its pages fit the room, whether the settings
    /// button ends inside the window, and a line of the measurements behind them.
    /// </summary>
    internal (bool Tight, bool Fits, bool Clears, string Metrics) RailState()
    {
        // Forces layout first so the measurements reflect any pending refit.
        UpdateLayout();
        bool held = RailList.ActualHeight <= RailScroll.ViewportHeight + 0.5;
        bool clear = false;
        if (RailSettings.IsVisible)
        {
            var window = Window.GetWindow(this);
            if (window?.Content is FrameworkElement layoutHost)
                clear = RailSettings.TransformToAncestor(layoutHost).Transform(new Point(0, RailSettings.ActualHeight)).Y
                        <= layoutHost.ActualHeight + 0.5;   // the settings button's bottom edge against the window's content
        }
        string metrics = $"room {RailScroll.ViewportHeight:0}, pages {RailList.ActualHeight:0} high, a page {fullPage:0.#} at full spacing, level {railLevel}";
        return (railTight, held, clear, metrics);
    }

    private static UIElement? FirstFocusable(DependencyObject root)
    {
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
        {
            var c = VisualTreeHelper.GetChild(root, i);
            // A focusable element is returned as it stands, without searching its children.
            if (c is UIElement ue && ue.Focusable && ue.IsVisible && ue.IsEnabled) return ue;
            if (FirstFocusable(c) is { } r) return r;
        }
        return null;
    }
    private async void OnKey(object sender, KeyEventArgs e)
    {
        var v = Vm;
        if (v is null) return;
        bool control = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
        bool shift = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift);
        var key = e.Key == Key.System ? e.SystemKey : e.Key;   // Alt+key arrives as SystemKey
        // Alt is taken from either the system-key event or the modifier state, so Alt+key counts
        // whichever way it arrives.
        bool alt = e.Key == Key.System || Keyboard.Modifiers.HasFlag(ModifierKeys.Alt);
        // While help is open, Esc or F1 closes it; other keys fall through to the shortcuts below.
        if (v.Help) { if (key is Key.Escape or Key.F1) { v.Help = false; e.Handled = true; return; } }
        if (key == Key.F1) { v.Help = true; e.Handled = true; return; }
        if (control && key == Key.Tab)      { v.NextTab(shift ? -1 : 1); e.Handled = true; return; }
        // D1 to D9 map to tabs 1 to 9; the number-pad digits are not included.
        if (control && key >= Key.D1 && key <= Key.D9) { v.TabNo(key - Key.D1 + 1); e.Handled = true; return; }
        if (control && key == Key.W && v.Order is not null) { v.Order.AskClose(); e.Handled = true; return; }
        // Parsed as (Ctrl+N) or F6; F6 needs no modifier.
        if (control && key == Key.N || key == Key.F6) { e.Handled = true; await v.QuickBillCommand.ExecuteAsync(null); return; }
        if (key == Key.F7) { e.Handled = true; await v.TakeawayCommand.ExecuteAsync(null); return; }
        if (key == Key.F8) { e.Handled = true; await v.DeliveryCommand.ExecuteAsync(null); return; }
        // Alt+W moves to the next wall.
        if (alt && !control && key == Key.W) { v.NextWall(); e.Handled = true; return; }
        // Alt+letter jumps to a page; some letters are left to the order screen while an order is open,
        // and each page is reachable only with its permission.
        if (alt && !control)
        {
            bool inOrder = v.Order is not null;
            // Letters guarded by an open order return null so the key stays unhandled and reaches
            // the order screen.
            string? shortcut = key switch
            {
                Key.F => "floor",
                Key.K when !inOrder => "kitchen",
                Key.B => "bills",
                Key.M => "menu",
                Key.U => "dues",
                Key.R when !inOrder => "reports",
                Key.I => "stock",
                Key.P when !inOrder => "suppliers",
                Key.E => "staff",
                Key.Q => "qrorders",
                Key.D when !inOrder => "digitalmenu",
                Key.S when !inOrder || !v.CanBill => "settings",   // inside an order that can be billed, Alt+S is left to the order
                _ => null,
            };
            if (shortcut is not null)
            {
                // A shortcut without its permission returns with the key unhandled, so it passes
                // on as though no shortcut were bound. Floor and settings need no permission.
                if (shortcut == "kitchen" && !v.CanKitchen) return;
                if (shortcut == "bills" && !v.CanBill) return;
                if (shortcut == "menu" && !v.CanMenu) return;
                if (shortcut == "dues" && !v.CanDues) return;
                if (shortcut == "reports" && !v.CanReports) return;
                if (shortcut == "stock" && !v.CanStock) return;
                if (shortcut == "suppliers" && !v.CanSuppliers) return;
                if (shortcut == "staff" && !v.CanStaff) return;
                if (shortcut == "qrorders" && !v.CanQr) return;
                if (shortcut == "digitalmenu" && !v.CanDigitalMenu) return;
                v.Go(shortcut);
                e.Handled = true;
            }
        }
    }
}
