using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using Wellabex.Restro.Core;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Wellabex.Restro.Desktop.ViewModels;

/// <summary>
/// Stock — the raw stock the kitchen cooks from, and the book of where the stock has gone.
///
/// The list shows what is on the shelf, what the shelf is worth, and what is running low.
/// Open a line and you see its rules, its movements and how many dishes' recipes use it.
/// What came in, what was wasted and what was counted are entered here.
/// </summary>
internal sealed partial class StockVM : ObservableObject
{
    /// <summary>
    /// The full list from the last Load; Rows is only the part of it that passes the search,
    /// rebuilt by Show without asking the server again.
    /// </summary>
    private List<StockRow> all = [];

    public ObservableCollection<StockRow> Rows { get; } = [];

    [ObservableProperty] private string search = "";
    [ObservableProperty] private bool loading;
    [ObservableProperty] private string summary = "";
    [ObservableProperty] private string error = "";

    /// <summary><c>""</c> a list · <c>item</c> one line · <c>new</c> a new item.</summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasItem), nameof(IsNew), nameof(Nothing))]
    private string mode = "";

    /// <summary>
    /// Holds the picked line; after a save, a movement or a reload it is replaced by the server's
    /// copy, so every text derived from it below is refreshed through these notifications.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(
        nameof(OnShelf), nameof(LowText), nameof(WorthText), nameof(UsedBy),
        nameof(Red), nameof(CostText), nameof(UnitWord), nameof(MoveHint))]
    private StockItem? item;

    public bool HasItem => Mode == "item";
    public bool IsNew => Mode == "new";
    public bool Nothing => Mode == "";

    public string OnShelf => Item is null ? "" : QtyOf(Item.Stock, Item.Unit);
    /// <summary>
    /// The book can go below zero, for example when more is wasted than was recorded in, so a
    /// negative stock is flagged even if the item is not marked low.
    /// </summary>
    public bool Red => Item is not null && (Item.IsLow || Item.Stock < 0);
    public string LowText => Item is null ? "" : (Item.Low > 0 ? QtyOf(Item.Low, Item.Unit) : "Not set");
    public string CostText => Item is null ? "" : (Item.Cost > 0 ? Fmt.Short(Item.Cost) + " a " + PerUnit(Item.Unit) : "Not set");
    public string WorthText => Item is not null && Item.Cost > 0 ? Fmt.Rupees(Item.Value) : "—";
    public string UsedBy => Item is null ? "" :
        Item.Dishes == 0 ? "No dish's recipe uses it yet (Menu → a dish → Recipe)."
        : Item.Dishes == 1 ? "1 dish's recipe uses it."
        : $"{Item.Dishes} dishes' recipes use it.";
    public string UnitWord => Item?.Unit ?? "";
    public string[] Units => StockUnits.All;

    // ---- Entering a movement -------------------------------------------------
    /// <summary><c>in</c> · <c>waste</c> · <c>count</c>.</summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(MoveHint), nameof(IsIn), nameof(QtyLabel))]
    private string moveKind = "in";
    [ObservableProperty] private string moveQty = "";
    [ObservableProperty] private string moveCost = "";
    [ObservableProperty] private string moveNote = "";
    [ObservableProperty] private string moveSaid = "";
    [ObservableProperty] private bool moving;

    public bool IsIn => MoveKind == "in";
    public string QtyLabel => MoveKind == "count" ? "On the shelf now" : "Quantity";
    public string MoveHint => Item is null ? "" :
        MoveKind == "in" ? "On the shelf: " + OnShelf + ". What came in is added."
        : MoveKind == "waste" ? "On the shelf: " + OnShelf + ". What was wasted comes off."
        : "The book says " + OnShelf + ". Enter what is really on the shelf.";

    // ---- Entering a line -----------------------------------------------------
    [ObservableProperty] private string eName = "";
    [ObservableProperty] private string eUnit = "kg";
    [ObservableProperty] private string eLow = "";
    [ObservableProperty] private string eCost = "";
    [ObservableProperty] private string eGroup = "";
    [ObservableProperty] private string eOpening = "";
    [ObservableProperty] private string editSaid = "";
    [ObservableProperty] private bool saving;

    /// <summary>The movements behind the picked item, newest first.</summary>
    public ObservableCollection<MoveRow> Moves { get; } = [];

    /// <summary>A quantity with its unit, plural where the unit needs it ("4.5 kg", "2 boxes").</summary>
    internal static string QtyOf(double q, string unit)
    {
        // The sign is dropped here and added back at the end; a value that rounds to 0.000 gets no
        // minus. Trace: q = -2, unit "box": Abs(2 - 1) = 1 is not under 0.0005, so the unit
        // becomes "boxes", and q <= -0.0005, so the result is "−" plus the number plus " boxes".
        var n = Fmt.Qty(Math.Round(Math.Abs(q), 3));
        var u = Math.Abs(Math.Abs(q) - 1) < 0.0005 ? unit
            : unit switch { "box" => "boxes", "bottle" => "bottles", "pkt" => "pkts", _ => unit };
        return (q <= -0.0005 ? "−" : "") + n + " " + u;
    }

    /// <summary>The unit of a price, spelled out where the short form is unclear.</summary>
    private static string PerUnit(string unit) => unit switch
    {
        "l" => "litre",
        "pc" => "piece",
        "pkt" => "packet",
        _ => unit,
    };

    public StockVM()
    {
        // Any stock change reported through the hub reloads the list; the task is not awaited, so
        // a load can start while another is running.
        Hub.I.Changed += k => { if (k == "stock") _ = Load(); };
    }

    partial void OnSearchChanged(string value) => Show();

    /// <summary>
    /// Leaving a movement kind clears its message; a count starts from the book's stock, rounded to
    /// 3 decimals and floored at 0, so a book at -1.2 offers 0 rather than a negative count.
    /// </summary>
    partial void OnMoveKindChanged(string value)
    {
        MoveSaid = "";
        MoveQty = value == "count" && Item is not null ? Fmt.Qty(Math.Max(0, Math.Round(Item.Stock, 3))) : "";
    }

    [RelayCommand]
    public async Task Load()
    {
        // Loading stays true until the finally block, whether the fetch succeeds or throws.
        Loading = true;
        try
        {
            var l = await Hub.I.Api.Stock();
            all = l.Items.Select(i => new StockRow(i)).ToList();
            // Trace: 3 items, 1 low and worth 0 give "3 items  ·  1 running low"; the worth part
            // appears only when the value is above 0.
            Summary = (l.Items.Count == 1 ? "1 item" : $"{l.Items.Count} items")
                + (l.Low > 0 ? $"  ·  {l.Low} running low" : "")
                + (l.Value > 0 ? "  ·  worth " + Fmt.Rupees(l.Value) : "");
            Error = "";
            // Show runs before Item is swapped, which is fine because the row highlight compares
            // only Ids.
            Show();
            if (Item is not null)
            {
                // The open line is looked up again by Id so its details reflect the fresh data.
                var still = l.Items.FirstOrDefault(i => i.Id == Item.Id);
                // Someone else deleted it while it was open.
                if (still is null) { Mode = ""; Item = null; return; }
                Item = still;
            }
        }
        catch (ApiException ex) { Error = ex.Message; }
        finally { Loading = false; }
    }

    private void Show()
    {
        var q = Search.Trim();
        Rows.Clear();
        foreach (var r in all.Where(r => q.Length == 0
            || r.Name.Contains(q, StringComparison.OrdinalIgnoreCase)
            || r.Group.Contains(q, StringComparison.OrdinalIgnoreCase)))
        {
            // A row is highlighted only while one line is open; in "new" mode no row is marked.
            r.On = Item is not null && r.Item.Id == Item.Id && HasItem;
            Rows.Add(r);
        }
    }

    [RelayCommand]
    public async Task Pick(StockRow? r)
    {
        if (r is null) return;
        Item = r.Item;
        Mode = "item";
        Fill(r.Item);
        // Setting MoveKind to "in" runs OnMoveKindChanged only if the kind was different, so the
        // quantity and messages are cleared here as well.
        MoveKind = "in"; MoveQty = MoveCost = MoveNote = MoveSaid = "";
        Show();
        await LoadMoves();
    }

    /// <summary>
    /// The opening stock is blanked because it is taken only when a line is created; a low mark or
    /// cost of 0 is shown empty, which Num reads back as 0.
    /// </summary>
    private void Fill(StockItem i)
    {
        EName = i.Name;
        EUnit = i.Unit;
        EGroup = i.Group;
        EOpening = "";
        EditSaid = "";
        ELow = i.Low > 0 ? Fmt.Qty(Math.Round(i.Low, 3)) : "";
        ECost = i.Cost > 0 ? Fmt.Qty(i.Cost) : "";
    }

    private async Task LoadMoves()
    {
        // The Id is captured before the await so a late answer can be matched against the line
        // that is open by then.
        var id = Item?.Id;
        if (id is null) return;
        try
        {
            var m = await Hub.I.Api.StockMoves(id);
            if (Item?.Id != id) return; // picked somebody else while the answer came
            Moves.Clear();
            // The unit from the moves response is preferred; the open item's unit is the fallback.
            foreach (var x in m.Moves) Moves.Add(new MoveRow(x, m.Item?.Unit ?? Item!.Unit));
        }
        catch (ApiException ex) { MoveSaid = ex.Message; }
    }

    [RelayCommand]
    public void New()
    {
        Item = null;
        Mode = "new";
        EName = "";
        EUnit = "kg";
        ELow = "";
        ECost = "";
        EGroup = "";
        EOpening = "";
        EditSaid = "";
        Moves.Clear();
        Show();
    }

    [RelayCommand]
    public void Close() { Mode = ""; Item = null; Show(); }

    /// <summary>A number the way the books take it: empty is 0, a minus is not a number.</summary>
    private static bool Num(string? s, out double v)
    {
        // Trace: "₹120" loses the sign and parses to 120, giving true; "" gives true with 0; "-5"
        // parses but fails the v >= 0 check; "abc" fails to parse.
        v = 0;
        s = (s ?? "").Trim().TrimStart('₹');
        if (s.Length == 0) return true;
        return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v) && v >= 0;
    }

    [RelayCommand]
    public async Task Move()
    {
        // Moving blocks a second submit while the first is still waiting on the server.
        if (Item is null || Moving) return;
        MoveSaid = "";
        // A count may be 0, meaning the shelf is empty, but stock coming in or wasted must be
        // above 0.
        if (!double.TryParse(MoveQty.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var q)
            || (MoveKind == "count" ? q < 0 : q <= 0))
        { MoveSaid = "Enter the quantity."; return; }

        double? cost = null;
        // A cost is read only for stock coming in; a blank cost stays null.
        if (IsIn && MoveCost.Trim().Length > 0)
        {
            if (!Num(MoveCost, out var c)) { MoveSaid = "The cost is a number."; return; }
            cost = c;
        }
        Moving = true;
        try
        {
            // The name is taken before the await because Item is replaced after the call.
            var name = Item.Name;
            var s = await Hub.I.Api.MoveStock(Item.Id, MoveKind, q, MoveNote, cost);
            // The message pairs the quantity typed with the shelf total the server returns.
            ShellVM.I.Say(MoveKind switch
            {
                "in" => $"{QtyOf(q, s.Unit)} of {name} in. On the shelf: {QtyOf(s.Stock, s.Unit)}",
                "waste" => $"{QtyOf(q, s.Unit)} of {name} wasted. On the shelf: {QtyOf(s.Stock, s.Unit)}",
                _ => name + " counted: " + QtyOf(s.Stock, s.Unit),
            });
            MoveQty = MoveCost = MoveNote = "";
            // Load then finds the line again by Id, and LoadMoves shows the new movement.
            Item = s;
            Fill(s);
            await Load();
            await LoadMoves();
            // A count changes the line, so the picker should see what it is now, not 0.
            if (MoveKind == "count") OnMoveKindChanged("count");
        }
        catch (ApiException ex) { MoveSaid = ex.Message; }
        finally { Moving = false; }
    }

    [RelayCommand]
    public async Task SaveItem()
    {
        if (Saving) return;
        EditSaid = "";
        var name = EName.Trim();
        // A name must have at least 2 characters after trimming.
        if (name.Length < 2) { EditSaid = "Enter the item's name."; return; }
        // Each of the three numbers may be blank, which counts as 0, but none may be negative or
        // unreadable.
        if (!Num(ELow, out var low) || !Num(ECost, out var cost) || !Num(EOpening, out var open))
        { EditSaid = "Enter numbers of 0 or more."; return; }

        Saving = true;
        try
        {
            StockItem s;
            // Only a new line sends an opening stock; saving an existing line sends the rules
            // alone, and its stock changes only through movements.
            if (IsNew)
            {
                s = await Hub.I.Api.AddStock(name, EUnit, open, low, cost, EGroup);
                ShellVM.I.Say(s.Name + " added to Stock");
            }
            else if (Item is not null)
            {
                s = await Hub.I.Api.SaveStock(Item.Id, name, EUnit, low, cost, EGroup);
                ShellVM.I.Say(s.Name + " saved");
            }
            else return;
            Item = s;
            Mode = "item";
            Fill(s);
            await Load();
            await LoadMoves();
        }
        catch (ApiException ex) { EditSaid = ex.Message; }
        finally { Saving = false; }
    }

    [RelayCommand]
    private async Task Delete()
    {
        if (Item is null) return;
        if (MessageBox.Show("Delete " + Item.Name + "? Its book goes with it. Bills already settled stay as they are.",
            "Delete the item", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;
        try
        {
            // The name is kept because Close clears Item before the message is shown.
            var name = Item.Name;
            await Hub.I.Api.DeleteStock(Item.Id);
            Close();
            await Load();
            ShellVM.I.Say(name + " deleted");
        }
        catch (ApiException ex) { EditSaid = ex.Message; }
    }

    /// <summary>Move the pick along the list by the given step, staying within the list.</summary>
    public async Task Step(int by)
    {
        if (Rows.Count == 0) return;
        // When no line is open, or the open line is filtered out of Rows, the index is -1 and the
        // step starts from the first row.
        var at = Item is null ? -1 : Rows.ToList().FindIndex(r => r.Item.Id == Item.Id);
        // Trace: with 5 rows, the open line at 4 and a step of +1, the target 5 is clamped to 4,
        // so the last row stays picked.
        var to = Math.Clamp(at < 0 ? 0 : at + by, 0, Rows.Count - 1);
        await Pick(Rows[to]);
    }
}
