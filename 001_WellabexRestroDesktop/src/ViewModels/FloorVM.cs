using System.Collections.ObjectModel;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Wellabex.Restro.Core;

namespace Wellabex.Restro.Desktop.ViewModels;

internal sealed partial class FloorVM : ObservableObject
{
    readonly MainVM main;

    [ObservableProperty] bool loading;
    [ObservableProperty] bool big;

    /// <summary>
    /// A table counts as busy only with an order attached and a status other than "free", the same
    /// rule TableTile.Free inverts.
    /// </summary>
    public int Busy => all.Count(t => t.Order != null && t.Status != "free");
    // No tables mapped: open orders are the whole screen.
    public bool NoTables => main.NoTables;
    public string Title => main.FloorName;
    public string Head => NoTables
        ? Running.Count == 0 ? "Nothing running" : Running.Count == 1 ? "1 order running" : $"{Running.Count} orders running"
        : all.Count == 0 ? "" : $"{Busy} of {all.Count} tables busy";

    public bool IsOwner => main.Me.IsOwner;
    public ObservableCollection<TableTile> Tables { get; } = new();
    public ObservableCollection<RunningTile> Running { get; } = new();
    public ObservableCollection<string> Zones { get; } = new();
    [ObservableProperty] string zone = "";
    public IReadOnlyList<StartTile> Starts { get; } =
    [
        new("counter", "Quick bill", "F6", "quick", true), new("takeaway", "Takeaway", "F7", "takeaway", false),
        new("delivery", "Delivery", "F8", "delivery", false),
    ];

    [ObservableProperty] string error = "";
    [ObservableProperty] string tableNo = "";

    List<FloorTable> all = [];
    // Tables and running orders change on other tills; this keeps the floor current between pushes too.
    readonly DispatcherTimer tick = new() { Interval = TimeSpan.FromSeconds(30) };

    public FloorVM(MainVM main)
    {
        this.main = main;
        big = Hub.I.Prefs.BigTiles;
        Hub.I.Changed += kind =>
        {
            // Only change kinds that can move tables or running orders trigger a reload; others
            // are ignored here.
            if (kind is "order" or "kot" or "orders" or "ready" or "change" or "tables") Load();
        };
        tick.Tick += (_, _) => Load();
        tick.Start();
    }

    // The tables arrived or changed: the grid shape, title and head counter all follow.
    public void TablesChanged()
    {
        OnPropertyChanged(nameof(NoTables));
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(Head));
        Load();
    }

    [RelayCommand] Task StartKind(string kind) => Start(kind, null);

    /// <summary>
    /// The tile size is a till preference, saved as soon as it changes.
    /// </summary>
    partial void OnBigChanged(bool value)
    {
        Hub.I.Prefs.BigTiles = value;
        Hub.I.Prefs.Save();
    }

    public async Task Load()
    {
        // Pushes, the 30-second timer and manual refresh can all arrive together; while one load
        // is in flight the rest are dropped rather than queued.
        if (fetching) return;
        fetching = true;
        // A refresh under a populated board stays quiet: the cards move where the till already
        // is and the head counter turns over. The bar only earns its place on the empty board.
        Loading = all.Count == 0;
        try {
            var none = NoTables;
            var tables = none ? Task.FromResult(new List<FloorTable>()) : Hub.I.Api.Tables();
            var running = Hub.I.Api.RunningOrders();
            // Tables and running orders are both requested before either is awaited, so the two
            // calls overlap; on a no-tables floor the table call is skipped with an empty list.
            all = (await tables).OrderBy(t => t.No).ToList();
            var open = await running;
            Error = "";
            var zones = all.Select(t => t.Zone).Where(z => !string.IsNullOrWhiteSpace(z)).Distinct().ToList();
            // Zones are rebuilt only when the list actually differs, so the zone strip is not
            // reset on every refresh.
            if (!zones.SequenceEqual(Zones)) { Zones.Clear(); foreach (var z in zones) Zones.Add(z); }
            // The tables may have moved between zoned and unzoned; an emptied zone must not strand
            // the till on a blank grid.
            if (Zone.Length > 0 && !zones.Contains(Zone)) Zone = "";
            Show();
            Running.Clear();
            // Without floor tables every open order is on the board, newest first;
            // with them, a dine-in order shows on its table and stays off the cards.
            foreach (var o in open.Where(o => none || o.Kind != "dine").OrderByDescending(o => o.Since)) Running.Add(new(o));
            OnPropertyChanged(nameof(Head));
        }
        catch (ApiException e) { if (all.Count == 0) Error = e.Message; }
        finally { Loading = false; fetching = false; }
    }

    /// <summary>A load is in flight, whether or not the bar shows it.</summary>
    bool fetching;

    partial void OnZoneChanged(string value) => Show();

    void Show()
    {
        Tables.Clear();
        foreach (var t in all.Where(t => string.IsNullOrEmpty(Zone) || t.Zone == Zone)) Tables.Add(new(t));
    }

    // Table filter: blank is every zone at once.
    [RelayCommand] void AllZones() { Zone = ""; }
    [RelayCommand] void SetZone(string z) { Zone = z; }

    [RelayCommand] private Task Refresh() => Load();
    [RelayCommand] async Task Open(TableTile t)
    {
        if (t == null) return;
        await Start("dine", t.Table.Id);
    }

    // The Open orders board: send an order back to its bill, and carry on from there.
    [RelayCommand] void OpenRunning(RunningTile r) { if (r != null) main.OpenOrder(r.Order.Id); }

    // Jump straight to a numbered table and carry on in its bill.
    [RelayCommand] async Task GoTable()
    {
        // Anything that is not a whole number leaves the typed text in place and does nothing.
        if (!int.TryParse(TableNo.Trim(), out var n)) return;
        var t = all.FirstOrDefault(x => x.No == n);
        // The box is cleared before opening, so a missing table still empties it for the next try.
        TableNo = "";
        if (t == null) { ShellVM.I.Say($"There is no table {n}."); return; }
        await Start("dine", t.Id);
    }

    [RelayCommand] Task QuickBill() => Start("counter", null);
    [RelayCommand] Task Takeaway() => Start("takeaway", null);
    [RelayCommand] Task Delivery() => Start("delivery", null);

    async Task Start(string kind, string tableId = null)
    {
        try
        {
            var o = await Hub.I.Api.OpenOrder(kind, tableId);
            main.OpenOrder(o.Id);
        }
        catch (ApiException e) when (e.Offline && tableId == null) { main.OpenOffline(kind); }
        catch (ApiException e) when (e.Offline) { ShellVM.I.Say("No internet: a table's order needs the line. Quick bill (F6) and Takeaway (F7) work without it."); }
        catch (ApiException e) { ShellVM.I.Say(e.Message); }
    }
}

// A table on the floor plan.
internal sealed class TableTile
{
    public TableTile(FloorTable t) => Table = t;
    public FloorTable Table { get; }
    public string No => string.IsNullOrWhiteSpace(Table.Name) ? Table.No.ToString() : Table.Name;
    /// <summary>
    /// A waiting guest outranks the table's own status, so the tile flags the guest first.
    /// </summary>
    public string Status => Table.Order?.GuestWaiting == true ? "guest" : Table.Status;
    public bool Free => Table.Order == null || Table.Status == "free";
    public string Amount => Table.Order is { Food: > 0 } o ? Fmt.Short(o.Food) : "";
    public string Since => Table.Order is { } o2 ? Fmt.Since(o2.Since) : "";
    public string Label => Table.Order?.Label ?? "";
    public int Kots => Table.Order?.KotsPending ?? 0;
    public bool HasKots => Kots > 0;
    public bool Guest => Table.Order?.GuestWaiting == true;
    /// <summary>
    /// A free table shows its capacity; a busy one shows guests when counted, otherwise its item
    /// count, with zero items when the order is missing.
    /// </summary>
    public string Seats => Free ? $"{Table.Seats} seats"
        : Table.Order is { Guests: > 0 } q ? $"{q.Guests} guests" : $"{Fmt.Qty(Table.Order?.Items ?? 0)} items";
}

internal sealed record StartTile(string Kind, string Name, string Key, string Icon, bool First);

// A running order on the Open orders board.
internal sealed class RunningTile
{
    public RunningTile(OrderBrief o) => Order = o;
    public OrderBrief Order { get; }
    public string Title => Order.Title;
    /// <summary>
    /// Any kind not listed, takeaway included, falls through to Takeaway.
    /// </summary>
    public string Kind => Order.Kind switch { "delivery" => "Delivery", "counter" => "Quick bill", "dine" => "Table", _ => "Takeaway" };
    public string Icon => Order.Kind switch { "delivery" => "delivery", "counter" => "quick", "dine" => "table", _ => "takeaway" };
    public string Amount => Order.Food > 0 ? Fmt.Short(Order.Food) : "";
    public string Since => Fmt.Since(Order.Since);
    public bool Guest => !Order.Accepted;
    public string Customer => Order.Customer;
}
