using Wellabex.Restro.Core;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.ObjectModel;
using System.Windows.Media.Imaging;

namespace Wellabex.Restro.Desktop.ViewModels;

/// Every bill in a day, and a copy of any of them once more.
///
/// The bill paper lives in the order record, packed whole, and asking this
/// machine would print from its own possibly-older copy of it.
internal sealed partial class BillsVM : ObservableObject {
    readonly MainVM main;

    [ObservableProperty] bool loading;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasPicked))] BillItem? picked;
    [ObservableProperty] BitmapSource? paper;

    public bool HasPicked => Picked != null;

    public ObservableCollection<BillItem> Bills { get; } = new();

    List<BillItem> all = new();

    [ObservableProperty] DateTime day = DateTime.Today;
    [ObservableProperty] string search = "";
    [ObservableProperty] string error = "", sales = "", count = "", byMethod = "", status = "";
    [ObservableProperty] bool voiding;
    [ObservableProperty] string reason = "";

    BillTotals? bill;
    /// <summary>Counts the loads, so only the latest one fills the list.</summary>
    int loads;

    public BillsVM(MainVM main) {
        this.main = main;
        // Any order change reloads the whole day.
        Hub.I.Changed += k => {
            if (k == "order") _ = Load();
        };
    }

    /// Only a manager or the owner changes a finished bill.
    public bool CanVoid => main.Me.IsOwner || main.Me.Role == "manager";

    partial void OnDayChanged(DateTime value) => _ = Load();
    /// <summary>
    /// Search only filters the loaded day and never calls the server.
    /// </summary>
    partial void OnSearchChanged(string value) => Show();

    [RelayCommand] void Today() => Day = DateTime.Today;
    [RelayCommand] void Yesterday() => Day = DateTime.Today.AddDays(-1);

    [RelayCommand]
    public async Task Load() {
        int mine = ++loads;
        Loading = true;
        try {
            // The same day is both the start and the end of the filter.
            string d = Day.ToString("yyyy-MM-dd");
            var rows = new List<BillRow>();
            for (int page = 0; ; ) {
                HistoryPage h = await Hub.I.Api.History(new BillFilter(d, d), page);
                // A newer load (another day, or a fresh change) has begun: this one's answer is stale.
                if (mine != loads) return;
                rows.AddRange(h.Bills);
                // Stops when the server reports no more pages, and after 20 pages at most.
                if (!h.More || ++page >= 20) break;
            }
            all = rows.Select(r => new BillItem(r)).ToList();

            // The taken-money figures leave out cancelled bills -- those moved no money.
            var taken = rows.Where(r => !r.Cancelled).ToList();
            Sales = Fmt.Rupees(taken.Sum(r => r.Total));
            Count = $"{taken.Count} {(taken.Count == 1 ? "bill" : "bills")}";
            // A split bill adds only its cash parts here and only its UPI parts below, not its
            // whole total.
            double cash = taken.Where(r => r.Method == "cash").Sum(r => r.Total)
                + taken.Where(r => r.Method == "split")
                        .Sum(r => r.Splits.Where(s => s.Method == "cash").Sum(s => s.Amount));
            double upi = taken.Where(r => r.Method == "upi").Sum(r => r.Total)
                + taken.Where(r => r.Method == "split")
                        .Sum(r => r.Splits.Where(s => s.Method == "upi").Sum(s => s.Amount));
            double card = taken.Where(r => r.Method == "card").Sum(r => r.Total);
            ByMethod = $"Cash {Fmt.Short(cash)}  ·  UPI {Fmt.Short(upi)}  ·  Card {Fmt.Short(card)}";

            Error = "";
            Show();
        } catch (ApiException e) { if (mine == loads) Error = e.Message; }
        finally { if (mine == loads) Loading = false; }
    }

    void Show() {
        string q = Search.Trim();
        Bills.Clear();
        foreach (var b in all.Where(b => q.Length == 0
            || b.No.Contains(q, StringComparison.OrdinalIgnoreCase)
            || b.Who.Contains(q, StringComparison.OrdinalIgnoreCase)
            || b.Title.Contains(q, StringComparison.OrdinalIgnoreCase))) Bills.Add(b);
    }

    [RelayCommand]
    async Task Pick(BillItem? b) {
        if (b == null) return;
        // This marks across the whole day rather than only the filtered rows, so exactly one item
        // stays on even when it is hidden by the search.
        foreach (var x in all) x.On = ReferenceEquals(x, b);
        Picked = b;
        // Clear the previous bill's paper, message and cancel prompt before the await, so a slow
        // fetch never shows them against the new pick.
        Paper = null;
        bill = null;
        Status = "";
        Voiding = false;
        try {
            // Ask for this bill itself and its stored paper comes back whole.
            Order o = await Hub.I.Api.GetOrder(b.Row.Id);
            // Another bill was picked while this one was asked for: its answer is not shown.
            if (!ReferenceEquals(Picked, b)) return;
            // Kept for Print, which sends this stored paper again rather than rebuilding it from
            // the current order.
            bill = o.Bill;
            if (bill == null) { Status = "This bill's paper is not on the server."; return; }
            Paper = Hub.I.Printer.Picture(
                Hub.I.Printer.BillBlocks(Hub.I.Me?.Outlet, bill, o.Title), Hub.I.Prefs.Bill, true);
        } catch (ApiException e) { if (ReferenceEquals(Picked, b)) Status = e.Message; }
    }

    /// Jump straight to a bill -- given its number and its day.
    public async Task Find(string billNo, string at) {
        if (!string.IsNullOrEmpty(at)) {
            DateTime d = Fmt.InIst(Fmt.At(at)).Date;
            // Set the backing field and raise the change by hand so OnDayChanged does not start a
            // second Load alongside the awaited one below.
            if (Day != d) { day = d; OnPropertyChanged(nameof(Day)); }
        }
        await Load();
        Search = billNo;
        // Setting Search has already filtered Bills synchronously; of its matches, the bill with
        // exactly this number is picked, not one whose number merely contains it.
        if (Bills.FirstOrDefault(x => string.Equals(x.No, billNo, StringComparison.OrdinalIgnoreCase)) is { } b) await Pick(b);
    }

    /// Move to the previous or the next bill of the day.
    public async Task Step(int by) {
        if (Bills.Count == 0) return;
        // With nothing picked, start at the first row. If the pick is filtered out, IndexOf gives
        // -1, so by = 1 lands on 0 and the clamp catches -2. At either end it stays put.
        int at = Picked == null ? 0 : Math.Clamp(Bills.IndexOf(Picked) + by, 0, Bills.Count - 1);
        await Pick(Bills[at]);
    }

    [RelayCommand]
    public async Task Print() {
        if (bill == null || Picked == null) return;
        try {
            await Hub.I.Printer.Bill(Hub.I.Me?.Outlet, bill, Picked.Title, false);
            Status = "Printed again.";
        } catch (Exception e) { Status = e.Message; }
    }

    [RelayCommand]
    async Task Pay(string? method) {
        if (Picked == null || Picked.Cancelled) return;
        try {
            await Hub.I.Api.SetPayment(Picked.Row.Id, method!, null);
            Status = "Now paid by " + Fmt.Method(method!) + ".";
            // Load rebuilds every BillItem, so the old Picked object is no longer in the list; the
            // bill is found again by its id. If it is gone, Pick gets null and does nothing.
            string keep = Picked.Row.Id;
            await Load();
            await Pick(all.FirstOrDefault(x => x.Row.Id == keep));
        } catch (ApiException e) { Status = e.Message; }
    }

    [RelayCommand] void AskVoid() { Voiding = true; Reason = ""; }

    [RelayCommand]
    async Task Void() {
        if (Picked == null) return;
        // The reason is trimmed first, so spaces alone never count toward the three letters.
        if (Reason.Trim().Length < 3) { Status = "Say why it is cancelled (3 letters or more)."; return; }
        try {
            await Hub.I.Api.VoidBill(Picked.Row.Id, Reason.Trim());
            Voiding = false;
            // As after a payment, the bill is picked again from the fresh list, so it is seen cancelled.
            string keep = Picked.Row.Id;
            await Load();
            await Pick(all.FirstOrDefault(x => x.Row.Id == keep));
            Status = "Cancelled.";
        } catch (ApiException e) { Status = e.Message; }
    }
}
