using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Wellabex.Restro.Core;

namespace Wellabex.Restro.Desktop.ViewModels;

/// <summary>One order on the till: the dishes already on it, the cart still to be
/// sent, the menu to pick from and, where this till can bill, the pay panel.
/// <para>
/// A waiter's till uses the same page with <see cref="CanBill"/> off: it has no pay
/// panel, and its main button sends a KOT instead of making the bill.
/// </para>
/// </summary>
sealed partial class OrderVM : ObservableObject
{
    readonly MainVM main;
    public string OrderId { get; }

    /// <summary>A waiter's till cannot bill, and this is what hides the pay panel
    /// and the Bill button rather than painting it grey.</summary>
    public bool CanBill => main.CanBill;

    /// <summary>An order between tills, held on this machine and still to go up —
    /// the pay panel says so rather than showing a number the server cannot know.</summary>
    public bool IsOffline => OfflineOrders.IsLocal(OrderId);

    [ObservableProperty, NotifyPropertyChangedFor(nameof(Title), nameof(Quick), nameof(GuestWaiting),
        nameof(GuestWords), nameof(KindWords), nameof(Food), nameof(HasLines), nameof(Total), nameof(KotText),
        nameof(KotOn), nameof(WaiterText), nameof(Label))]
    public partial Order? Order { get; set; }

    public string Title => Order?.Title ?? "Opening…";

    /// <summary>A counter order: billed straight away, without a slip for the kitchen.</summary>
    public bool Quick => Order?.Kind == "counter";

    public string KindWords => Order?.Kind switch
    {
        "dine" => Order.Guests <= 0 ? "Dine in" : $"Dine in · {Order.Guests} guests",
        "counter" => "Quick bill",
        "delivery" => "Delivery",
        _ => "Takeaway",
    };

    public string Label => Order?.Label ?? "";
    public bool GuestWaiting => Order?.GuestWaiting ?? false;

    /// <summary>What a guest ordered from the QR menu and the till has not yet accepted.</summary>
    public string GuestWords
    {
        get
        {
            var waiting = Order?.WaitingLines.ToList() ?? new List<OrderLine>();
            return Fmt.Qty(waiting.Sum(l => l.Qty)) + " dishes ordered from the QR menu · "
                + Fmt.Short(waiting.Sum(l => l.Amount));
        }
    }

    public double CartQty => Cart.Sum(c => c.Line.Qty);
    public double Food => Order?.Food ?? 0;

    [ObservableProperty] public partial string Error { get; set; } = "";
    public bool HasLines => Lines.Count > 0;
    public bool HasCart => Cart.Count > 0;

    /// <summary>What is on the order plus what waits on the cart.</summary>
    public string Total => Fmt.Short(Food + Cart.Sum(c => c.Line.Price * c.Line.Qty));

    string Items(double q) => Fmt.Qty(q) + " " + (q == 1 ? "item" : "items");

    public string KotText => HasCart ? "KOT · " + Items(CartQty) + "   Alt+K" : "KOT   Alt+K";
    public bool KotOn => !Sending && HasCart && Order is not null;

    public string WaiterText => Lines.Count == 0
        ? "Tap dishes to add them"
        : "Total " + Fmt.Short(Food) + " · the cashier makes the bill";

    /// <summary>What is on the billing machine right now: one Send runs at a time,
    /// whichever button started it. KOT and bill watch the same flag.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(KotOn))]
    public partial bool Sending { get; set; }

    /// <summary>The dish's options sheet, while one is open.</summary>
    [ObservableProperty] public partial OptionsVM? Choosing { get; set; }
    /// <summary>What is paying: shown in the right panel while it stays on this
    /// order, null the rest of the time.</summary>
    [ObservableProperty] public partial PayVM? Pay { get; set; }
    [ObservableProperty] public partial bool More { get; set; }
    [ObservableProperty] public partial bool Naming { get; set; }
    [ObservableProperty] public partial bool Moving { get; set; }
    [ObservableProperty] public partial bool ConfirmCancel { get; set; }
    [ObservableProperty] public partial bool Deciding { get; set; }
    /// <summary>The line whose quantity is being changed (a zero takes it off).</summary>
    [ObservableProperty] public partial LineRow? Editing { get; set; }
    [ObservableProperty] public partial double EditQty { get; set; }
    /// <summary>Leaving a page that has dishes written on it and not yet on the
    /// kitchen's slip — asked, never done silently.</summary>
    [ObservableProperty] public partial bool ConfirmDiscard { get; set; }
    /// <summary>The order's label while it is being named.</summary>
    [ObservableProperty] public partial string NameText { get; set; } = "";
    public ObservableCollection<LineRow> Lines { get; } = new();
    public ObservableCollection<FloorTable> FreeTables { get; } = new();

    public ObservableCollection<CategoryItem> Categories { get; } = new();
    public ObservableCollection<DishTile> Dishes { get; } = new();
    public ObservableCollection<CartRow> Cart { get; } = new();
    string category = "";
    int lit = -1;
    readonly System.Windows.Threading.DispatcherTimer tick = new() { Interval = TimeSpan.FromSeconds(20) };

    /// <summary>Tiles per row of the dishes below.</summary>
    [ObservableProperty] public partial int DishColumns { get; set; } = 3;
    /// <summary>How tall a dish's photograph is, in device-independent pixels.</summary>
    [ObservableProperty] public partial double PhotoHeight { get; set; } = 110;

    /// <summary>What is typed to search the menu — see <see cref="Score"/>.</summary>
    [ObservableProperty] public partial string Search { get; set; } = "";

    partial void OnSearchChanged(string value) => ShowDishes();

    public OrderVM(MainVM main, string orderId)
    {
        this.main = main;
        OrderId = orderId;
        // Any add, remove or clear of cart rows refreshes the counts, totals and pay panel that
        // depend on it.
        Cart.CollectionChanged += delegate { CartMoved(); };
        Hub.I.Changed += OnChanged;
        // The menu loads after the page opens; until it does the tiles stay empty.
        Hub.I.PropertyChanged += OnHub;
        // The poll every 20 seconds catches changes the hub may not report; it runs until Closing
        // stops it.
        tick.Tick += delegate { Reload(); };
        tick.Start();
        FillMenu();
        Reload();
        if (Hub.I.Menu is null) Hub.I.LoadMenu();
    }

    public void Closing()
    {
        tick.Stop();
        Hub.I.Changed -= OnChanged;
        Hub.I.PropertyChanged -= OnHub;
    }

    void OnHub(object? _, System.ComponentModel.PropertyChangedEventArgs e) { if (e.PropertyName == nameof(Hub.Menu)) FillMenu(); }

    // The hub says when orders or their slips change, here or on another till.
    void OnChanged(string kind)
    {
        if (kind is "order" or "kot" or "orders" or "ready") Reload();
    }

    void CartMoved()
    {
        foreach (var d in Dishes)
            d.InCart = Cart.Where(c => c.Line.Item == d.Dish.Id).Sum(c => c.Line.Qty);
        OnPropertyChanged(nameof(HasCart));
        OnPropertyChanged(nameof(Total));
        OnPropertyChanged(nameof(TabAmount));
        OnPropertyChanged(nameof(TabUnsent));
        OnPropertyChanged(nameof(KotText));
        OnPropertyChanged(nameof(KotOn));
        Pay?.CartChanged();
    }

    // ── the menu the dish tiles are drawn from ──────────────────────────────────

    void FillMenu()
    {
        var menu = Hub.I.Menu;

        // The tabs: one with all the dishes, then the active categories that have dishes.
        Categories.Clear();
        if (menu is null) return;
        Categories.Add(new CategoryItem("", "All dishes", menu.Items.Count) { On = category == "" });
        foreach (var c in menu.Categories.Where(c => c.Active).OrderBy(c => c.Order))
        {
            var count = menu.Items.Count(d => d.Category == c.Id);
            if (count > 0) Categories.Add(new CategoryItem(c.Id, c.Name, count) { On = category == c.Id });
        }

        ShowDishes();
    }

    [RelayCommand] void Pick(CategoryItem c)
    {
        category = c.Id;
        foreach (var x in Categories) x.On = ReferenceEquals(x, c);
        Search = "";
        ShowDishes();
    }

    /// <summary>How well a dish's <b>name</b> matches what is typed, from none at
    /// all to the name opening with it.</summary>
    public static int Score(string name, string q)
    {
        // An empty search scores every dish 1, so none is filtered out.
        if (q.Length == 0) return 1;
        var n = name.ToLowerInvariant();
        q = q.ToLowerInvariant().Trim();
        if (n.StartsWith(q, StringComparison.Ordinal)) return 4;
        var words = n.Split(new[] { ' ', '-', '(', ')', '/' }, StringSplitOptions.RemoveEmptyEntries);
        if (words.Any(w => w.StartsWith(q, StringComparison.Ordinal))) return 3;
        // Reached by abbreviation: for two words and more, a menu's code.
        var codes = new string(words.Select(w => w[0]).ToArray());
        if (q.Length >= 2 && codes.StartsWith(q, StringComparison.Ordinal)) return 2;
        // Anywhere inside the name is the weakest match; 0 takes the dish off the list.
        return n.Contains(q, StringComparison.Ordinal) ? 1 : 0;
    }

    void ShowDishes()
    {
        var menu = Hub.I.Menu;
        Dishes.Clear();
        // The search narrows to every name with the words in it, whatever the
        // category chosen.
        lit = -1;
        if (menu is null) return;
        var q = Search.Trim();
        IEnumerable<Dish> shown;
        if (q.Length > 0)
            // Best match first; among equals, the dishes on today's menu before
            // those off it.
            shown = menu.Items.Select(d => (d, s: Score(d.Name, q))).Where(x => x.s > 0)
                .OrderByDescending(x => x.s).ThenByDescending(x => x.d.Available).ThenBy(x => x.d.Name).Select(x => x.d);
        else
        {
            // Category order, then the dish's place in it: a menu is built in the
            // sequence the restaurant wants it seen.
            var order = menu.Categories.ToDictionary(c => c.Id, c => c.Order);
            shown = (category == "" ? menu.Items : menu.Items.Where(d => d.Category == category))
                .OrderBy(d => order.TryGetValue(d.Category, out var o) ? o : int.MaxValue)
                .ThenBy(d => d.Order);
        }
        foreach (var d in shown)
            Dishes.Add(new DishTile(d, (dish, v) => AddSize(dish, v))
            { InCart = Cart.Where(c => c.Line.Item == d.Id).Sum(c => c.Line.Qty) });
        // The first dish on today's menu is lit, so Enter takes it; when every match is off,
        // FindIndex gives -1 and nothing is lit.
        if (q.Length > 0) Light(Dishes.ToList().FindIndex(t => !t.Off));
    }

    void Light(int i)
    {
        if (lit >= 0 && lit < Dishes.Count) Dishes[lit].Lit = false;
        lit = i;
        if (lit >= 0 && lit < Dishes.Count) Dishes[lit].Lit = true;
    }

    /// <summary>Moves the lit dish along the dishes by <paramref name="by"/>, staying
    /// inside the list. A movement key never picks the dish — <see cref="TakeLit"/> does.</summary>
    public void MoveLight(int by)
    {
        if (Dishes.Count == 0) return;
        // With nothing lit yet, any movement lights the first tile rather than moving from -1.
        var next = lit < 0 ? 0 : Math.Clamp(lit + by, 0, Dishes.Count - 1);
        Light(next);
    }

    /// <summary>The dish with the lit mark on it, or none.</summary>
    public DishTile? LitDish => lit >= 0 && lit < Dishes.Count ? Dishes[lit] : null;

    /// <summary>Picks the lit dish, as though it had been clicked (Enter), and ends
    /// the search.</summary>
    public void TakeLit()
    {
        if (LitDish is not { } d) return;
        Tap(d);
        Search = "";
    }

    /// <summary>One tap puts the dish in: a dish with sizes opens its options, any
    /// other goes in as it is. A tap on a dish off today's menu says so instead.</summary>
    [RelayCommand] public void Tap(DishTile t)
    {
        // A null tile or a dish that cannot be taken (off today, or the order settled) leaves the
        // cart as it is.
        if (t is null || !Open(t)) return;
        if (t.HasSizes) Choosing = new OptionsVM(this, t.Dish);
        else AddToCart(new CartLine(t.Dish.Id, t.Dish.Name, "", null, 1, "", t.Dish.Price, t.Dish.Veg));
    }

    /// <summary>Tells why a dish cannot be typed in, when it cannot, and says yes
    /// when it can (off the menu today, or the order already settled).</summary>
    bool Open(DishTile t)
    {
        if (t.Off) { ShellVM.I.Say($"{t.Name} is off the menu today (Menu → switch it on)."); return false; }
        // An order already settled takes nothing more.
        return Order?.Status is not ("billed" or "cancelled");
    }

    /// <summary>One size chosen in the dish's window: the dish goes in at it. The
    /// size is passed with the dish rather than read from the tile, as the person
    /// may have changed the search since the window opened.</summary>
    void AddSize(Dish d, Priced v)
    {
        var tile = Dishes.FirstOrDefault(x => x.Dish.Id == d.Id);
        // The tile may be gone when the search changed meanwhile; the dish still goes in then, as
        // the check needs a tile.
        if (tile is not null && !Open(tile)) return;
        AddToCart(new CartLine(d.Id, d.Name, v.Name, Array.Empty<string>(), 1, "", v.Price, d.Veg));
    }

    /// <summary>Opens one dish's options sheet.</summary>
    [RelayCommand] void Extras(DishTile t) { if (t is not null && Open(t)) Choosing = new OptionsVM(this, t.Dish); }

    /// <summary>Puts a line on the cart table, joining the row with the same key
    /// when there is one.</summary>
    public void AddToCart(CartLine line)
    {
        // Rows are joined by the line's key, so the same dish at the same size and options adds to
        // one row's quantity, e.g. 2 + 1 gives one row of 3.
        var i = Cart.ToList().FindIndex(c => c.Line.Key == line.Key);
        // The row's line is replaced rather than changed, as CartLine is a record; setting Line is
        // what lets the row's view update.
        if (i >= 0) Cart[i].Line = Cart[i].Line with { Qty = Cart[i].Line.Qty + line.Qty };
        else Cart.Add(new CartRow(line));
        CartMoved();
    }

    // ── one row of the cart table ────────────────────────────────────────────────

    [RelayCommand] void Plus(CartRow r) { r.Line = r.Line with { Qty = r.Line.Qty + 1 }; CartMoved(); }
    [RelayCommand] void Minus(CartRow r)
    {
        if (r.Line.Qty <= 1) Cart.Remove(r);
        else r.Line = r.Line with { Qty = r.Line.Qty - 1 };
        CartMoved();
    }
    /// <summary>
    /// Removing a row raises the cart's CollectionChanged, which runs CartMoved, so this command
    /// needs no call of its own.
    /// </summary>
    [RelayCommand] void Drop(CartRow r) => Cart.Remove(r);

    /// <summary>The last row of the cart, one up or down by wheel.</summary>
    public void Nudge(int by)
    {
        if (Cart.Count == 0) return;
        if (by > 0) Plus(Cart[^1]); else Minus(Cart[^1]);
    }

    // ── the order in front of the page ────────────────────────────────────────────

    async Task Reload()
    {
        try
        {
            var o = await Hub.I.Api.GetOrder(OrderId);
            // A billed status is ignored while the pay panel is settling this order itself, so the
            // poll does not close the page before the panel's own close with the bill's words.
            if (o.Status == "billed" && Pay?.Settling != true) { main.CloseOrder(this, "This order is billed: " + o.BillNo); return; }
            if (o.Status == "cancelled") { main.CloseOrder(this, "This order was cancelled"); return; }
            Show(o);
            Error = "";
        }
        catch (ApiException e) { if (Order is null) Error = e.Message; }
    }

    void Show(Order o)
    {
        Lines.Clear();
        foreach (var l in o.Live) Lines.Add(new LineRow(l));
        Order = o;
        OnPropertyChanged(nameof(HasLines));
        OnPropertyChanged(nameof(TabTitle));
        OnPropertyChanged(nameof(TabAmount));
        if (CanBill && o.Status == "open")
        {
            // The pay panel is made once and kept; later reloads only tell it the order and cart
            // changed, so what was typed in it stays.
            if (Pay is null) Pay = new PayVM(this, o);
            else Pay.OrderChanged();
            Pay.CartChanged();
        }
    }

    // ── KOT and bill ─────────────────────────────────────────────────────────────

    /// <summary>Puts the cart on the order. With <paramref name="kot"/> the new dishes
    /// go to the kitchen too — one KOT a station, printed when KOT printing is
    /// switched on, and one Send at a time across every button and shortcut. A send
    /// that finds the till still sending is left to that one.</summary>
    async Task<bool> Send(bool kot, bool quiet = false)
    {
        // An empty cart counts as sent, so callers such as BeforeBill carry on; only a send
        // already running returns false.
        if (Cart.Count == 0) return true;
        // The flag is checked and set with no await between them, so on the UI thread a second
        // click or shortcut cannot start a second upload of the same cart.
        if (Sending) return false;
        Sending = true;
        try
        {
            var sent = Cart.Select(c => (Row: c, c.Line)).ToList();
            var added = await Hub.I.Api.AddItems(OrderId, sent.Select(s => s.Line).ToList(), kot);
            Hub.I.Pulse.Mine(added.Kots);
            if (added.Order is not null) Show(added.Order);
            // The cart gives up only what the server has taken; on an ApiException it stays as it
            // was, so nothing typed is lost and a retry sends it again. A dish tapped during the
            // upload stays for the next send.
            foreach (var (row, line) in sent)
                if (row.Line.Qty > line.Qty && Cart.Contains(row)) row.Line = row.Line with { Qty = row.Line.Qty - line.Qty };
                else Cart.Remove(row);
            CartMoved();
            // Printing is not awaited: the Sending flag is already cleared by the finally, and a
            // slow or failing printer does not hold up the till.
            if (kot && added.Kots.Count > 0) _ = PrintKots(added.Kots);
            if (!quiet) ShellVM.I.Say(!kot ? "Added to the order"
                : added.Kots.Count == 1 ? $"KOT {added.Kots[0].No} sent to the {added.Kots[0].Station}"
                : "KOTs " + string.Join(", ", added.Kots.Select(k => $"{k.No} ({k.Station})")) + " sent");
            return true;
        }
        catch (ApiException e) { ShellVM.I.Say(e.Message); return false; }
        finally { Sending = false; }
    }

    /// <summary>Prints the new slips when automatic KOT printing is on and the KOT
    /// printer is ready; the first slip that fails stops the rest.</summary>
    internal static async Task PrintKots(IEnumerable<Kot> kots)
    {
        var prefs = Hub.I.Prefs;
        if (!prefs.AutoKot || !prefs.KotReady) return;
        foreach (var k in kots)
        {
            try { await Hub.I.Printer.Kot(k); }
            catch (Exception e) { ShellVM.I.Say($"KOT {k.No} not printed: {e.Message}"); return; }
        }
    }

    /// <summary>One button that fits what the till is doing: a bill when it can make
    /// one, a KOT when it cannot.</summary>
    [RelayCommand] public async Task Go()
    {
        if (!CanBill) { await Kot(); return; }
        await Bill();
    }

    /// <summary>The second button, beside the one that takes the order further: the
    /// cart goes up without a slip.</summary>
    [RelayCommand] async Task AddWithoutKot() { if (HasCart) await Send(false); }

    /// <summary>Uploads the cart, and sends the kitchen the slip.</summary>
    [RelayCommand] public async Task Kot() { if (HasCart) await Send(true); }

    /// <summary>Settles the order through the pay panel (only a till that can bill does).</summary>
    public async Task Bill()
    {
        if (!CanBill || Order is null || Pay is null) return;
        await Pay.SettleCommand.ExecuteAsync(null);
    }

    /// <summary>Opens the pay panel's preview of <paramref name="what"/> without
    /// billing.</summary>
    public async Task Preview(string what)
    {
        if (!CanBill || Order is null || Pay is null) return;
        await Pay.Open(what);
    }

    [RelayCommand] Task SeeBill() => Preview("bill");

    /// <summary>Sends the staged cart up and refreshes the order — what the pay panel
    /// runs before it sums the bill, so the total covers what is asked for. Returns
    /// <c>false</c> when that could not be done (the message already shown), and
    /// the caller stops on that.</summary>
    public async Task<bool> BeforeBill()
    {
        // A counter order goes up without a slip for the kitchen; any other order sends its KOT
        // before the bill, so the kitchen still gets the dishes being billed.
        if (HasCart && !await Send(kot: !Quick, quiet: true)) return false;
        // Checked after the send, as Send refreshes Lines from the server; a cart that went up
        // just now counts as dishes on the order.
        if (Lines.Count == 0) { ShellVM.I.Say("Nothing on the order to bill yet."); return false; }
        return true;
    }

    /// <summary>The pay panel's callback once the order is billed here: back to the
    /// orders, with the words a cashier who counts out the change expects to read.</summary>
    public void PaidAndDone(string billNo, BillTotals bill)
    {
        var order = Order;
        main.CloseOrder(this, "Bill " + billNo + " settled · "
            + (order?.Kind == "dine" ? $"Table {order.TableNo} is free" : Fmt.Rupees(bill.GrandTotal)));
    }

    [RelayCommand] public void Back()
    {
        if (Choosing is not null) { Choosing = null; return; }
        // Back closes the innermost sheet or question first; only when none is open does it leave
        // the page.
        if (More || Naming || Moving || ConfirmCancel || ConfirmDiscard || Editing is not null)
        { More = Naming = Moving = ConfirmCancel = ConfirmDiscard = false; Editing = null; return; }
        main.ShowPage();
    }

    /// <summary>A leave that would lose what is written: with dishes still on the
    /// cart for the kitchen, asked; without, it just leaves.</summary>
    public void AskClose()
    {
        // The order is brought to the front first, so the question is asked on the page it is
        // about.
        if (Cart.Count > 0) { main.Order = this; ConfirmDiscard = true; return; }
        CloseNow();
    }

    /// <summary>Leaves the order for good: an open order with no dishes on it is
    /// dropped on the server too.</summary>
    [RelayCommand] void CloseNow()
    {
        ConfirmDiscard = false;
        var o = Order;
        // Only an open order with no live dishes is dropped on the server; the result and any
        // failure are ignored, and the page closes either way.
        if (o is { Status: "open" } && !o.Live.Any())
            Hub.I.Api.DropIfEmpty(OrderId).ContinueWith(_ => { });
        main.CloseOrder(this, null);
    }

    // ── the order's tab ───────────────────────────────────────────────────────────

    public string TabTitle => Order?.Title ?? "…";
    public string TabAmount => Total;
    /// <summary>How many dishes wait on the cart for the kitchen's slip, shown
    /// beside the tab.</summary>
    public int TabUnsent => (int)Math.Ceiling(CartQty);

    // ── an order a guest has placed ──────────────────────────────────────────────

    [RelayCommand] async Task Accept()
    {
        // One decision at a time: Accept and Decline share this flag, so a double click cannot
        // send both.
        if (Deciding) return;
        Deciding = true;
        try
        {
            var a = await Hub.I.Api.AcceptGuest(OrderId);
            Hub.I.Pulse.Mine(a.Kots);
            if (a.Order is not null) Show(a.Order);
            ShellVM.I.Say(a.Kots.Count == 0 ? "Accepted"
                : "Accepted · KOT " + string.Join(", ", a.Kots.Select(k => k.No)) + " sent to the kitchen");
            _ = PrintKots(a.Kots);
        }
        catch (ApiException e) { ShellVM.I.Say(e.Message); }
        finally { Deciding = false; }
    }

    [RelayCommand] async Task Decline()
    {
        if (Deciding) return;
        Deciding = true;
        try
        {
            var o = await Hub.I.Api.DeclineGuest(OrderId);
            // Declining a guest's order that held nothing else cancels it, and the page closes;
            // otherwise the order stays with the guest's dishes taken off.
            if (o.Status == "cancelled") { main.CloseOrder(this, "The guest's order was declined"); return; }
            Show(o);
            ShellVM.I.Say("The guest's dishes were taken off");
        }
        catch (ApiException e) { ShellVM.I.Say(e.Message); }
        finally { Deciding = false; }
    }

    // ── more about the order ──────────────────────────────────────────────────────

    [RelayCommand] void ToggleMore() => More = !More;

    [RelayCommand] void StartNaming() { More = false; NameText = Order?.Label ?? ""; Naming = true; }

    [RelayCommand] async Task SaveName()
    {
        Naming = false;
        try { Show(await Hub.I.Api.SetLabel(OrderId, NameText)); }
        catch (ApiException e) { ShellVM.I.Say(e.Message); }
    }

    [RelayCommand] async Task StartMoving()
    {
        More = false;
        try
        {
            var all = await Hub.I.Api.Tables();
            // Only the tables with no order on them are offered.
            FreeTables.Clear();
            // A table counts as free when it has no order or its status says free.
            foreach (var t in all.Where(m => m.Order is null || m.Status == "free").OrderBy(m => m.No)) FreeTables.Add(t);
            if (FreeTables.Count == 0) { ShellVM.I.Say("No table is free."); return; }
            Moving = true;
        }
        catch (ApiException e) { ShellVM.I.Say(e.Message); }
    }

    [RelayCommand] async Task MoveTo(FloorTable t)
    {
        Moving = false;
        try { Show(await Hub.I.Api.MoveOrder(OrderId, t.Id)); ShellVM.I.Say($"Moved to table {t.No}"); }
        catch (ApiException e) { ShellVM.I.Say(e.Message); }
    }

    [RelayCommand] void AskCancel() { More = false; ConfirmCancel = true; }

    [RelayCommand] async Task CancelOrder()
    {
        ConfirmCancel = false;
        // Closing stops the poll and the hub handler before the page goes, so no reload of a
        // cancelled order runs afterwards.
        try { await Hub.I.Api.CancelOrder(OrderId); Closing(); main.CloseOrder(this, Title + " cancelled"); }
        catch (ApiException e) { ShellVM.I.Say(e.Message); }
    }

    [RelayCommand] void EditLine(LineRow r)
    {
        // A guest's line still waiting to be accepted cannot be edited; it is accepted or declined
        // as a whole.
        if (r.Line.Waiting) return;
        Editing = r;
        EditQty = r.Line.Qty;
    }

    [RelayCommand] void EditMore() => EditQty += 1;
    /// <summary>
    /// The quantity does not go below zero; zero is what takes the line off in SaveLine.
    /// </summary>
    [RelayCommand] void EditLess() { if (EditQty > 0) EditQty -= 1; }

    [RelayCommand] async Task SaveLine()
    {
        var r = Editing;
        Editing = null;
        // Editing is cleared first so the sheet closes at once; an unchanged quantity makes no
        // call.
        if (r is null || EditQty == r.Line.Qty) return;
        try
        {
            Show(await Hub.I.Api.SetLineQty(OrderId, r.Line.Id, EditQty));
            if (EditQty == 0) ShellVM.I.Say(r.Line.Name + " taken off");
        }
        catch (ApiException e) { ShellVM.I.Say(e.Message); }
    }

    // ── print the bill before it is settled ─────────────────────────────────────

    [RelayCommand] public async Task PrintDue()
    {
        if (!CanBill || Pay is null) return;
        await Pay.PrintDue();
    }
}
