/*
 * Loads guest QR-menu orders and their figures for the chosen period, and handles accepting,
 * turning down and opening them. Load asks Hub.I.Api.QrOrders for the period's dates, and Fill
 * rebuilds every collection from the answer, wrapping each row in a QrLine for display. A load
 * starts when the range changes, on Pick or Refresh, on matching hub change keys or guest events,
 * and on the 30 s timer while this page is shown. A load counter drops answers from superseded
 * loads. Accept and Decline share the Busy id, so only one of them runs at a time, and both reload
 * afterwards.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Wellabex.Restro.Core;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Wellabex.Restro.Desktop.ViewModels;

/// <summary>One guest order as the Digital orders page draws it: where it is, its state, who ordered, the dishes
/// and the amounts.</summary>
internal sealed class QrLine(QrOrderRow r, bool oneDay)
{
    /// <summary>
    /// Waiting and live lines always get true here; past lines get whether the period is a single
    /// day, which decides whether PastWords shows just the time or the date too.
    /// </summary>
    private bool oneDayRange = oneDay;
    public QrOrderRow Row { get; } = r;
    public string Id => Row.Id;
    /// <summary>
    /// Falls back from Where to Label to the order number, e.g. empty Where and Label with No 12
    /// gives "Order 12".
    /// </summary>
    public string Where => Row.Where.Length > 0 ? Row.Where : Row.Label.Length > 0 ? Row.Label : $"Order {Row.No}";
    /// <summary>
    /// Any state not listed, including an empty one, reads as "Cancelled"; Trim removes the
    /// trailing space when a billed order has no BillNo.
    /// </summary>
    public string State => Row.State switch
    {
        "waiting" => "Waiting to accept",
        "cooking" => "In the kitchen",
        "ready" => "Ready to serve",
        "served" or "open" => "Being served",
        "billed" => ("Billed " + Row.BillNo).Trim(),
        "declined" => "Turned down",
        _ => "Cancelled",
    };
    /// <summary>
    /// Follows the same state cases as State, with every unmatched state muted.
    /// </summary>
    public string Tone => Row.State switch { "waiting" or "declined" => "red", "cooking" => "amber", "ready" or "billed" => "green", "served" or "open" => "primary", _ => "muted" };
    /// <summary>
    /// The customer's name is left out when Where already contains it, ignoring case; empty parts
    /// are filtered before joining, so no separator is left dangling.
    /// </summary>
    public string Who => string.Join("  ·  ", new[] { QrOrdersVM.Ago(Row.GuestAt), Row.Customer.Name.Length > 0 && !Where.Contains(Row.Customer.Name, System.StringComparison.OrdinalIgnoreCase) ? Row.Customer.Name : "", Row.Customer.Phone }.Where(s => s.Length > 0));
    public string Dishes => string.Join("\n", Row.GuestDishes);
    public bool HasDishes => Row.GuestDishes.Count > 0;
    public string Note => Row.Notes.Length > 0 ? "Note: " + Row.Notes : "";
    public string GuestFood => Fmt.Rupees(Row.GuestFood);

    /// <summary>A live order in one line: how many items, what they are worth, and when it was ordered.</summary>
    public string LiveWords => $"{Fmt.Qty(Row.Items)} items  ·  {Fmt.Rupees(Row.Food)}  ·  ordered {QrOrdersVM.Ago(Row.GuestAt)}";
    /// <summary>Past — when, what became of it and its first dishes. A range longer than a day shows the date.</summary>
    public string PastWords => string.Join("  ·  ", new[] { QrOrdersVM.When(Row.GuestAt, oneDayRange), State, string.Join(", ", Row.GuestDishes.Take(3)) }.Where(s => s.Length > 0));
    public bool Billed => Row.State == "billed";
    /// <summary>
    /// Billed orders show the bill total, others only the food the guest ordered.
    /// </summary>
    public string PastAmount => Fmt.Rupees(Billed ? Row.Total : Row.GuestFood);
}

/// <summary>Guest orders from the QR menus — waiting, live and past — with accepting, turning down, opening the
/// order or its bill, and the figures for the chosen period. Reloads on order changes and every 30 s while shown.</summary>
internal sealed partial class QrOrdersVM : ObservableObject
{
    private readonly MainVM main;

    [ObservableProperty] bool loading;
    /// <summary>
    /// Raised by each Load; a load writes its results only while its number is still the latest.
    /// </summary>
    private int loadNo;

    /// <summary>Whether billing is allowed.</summary>
    public bool CanBill => main.CanBill;

    [ObservableProperty] string tab = "now";

    /// <summary>The period the page shows.</summary>
    [ObservableProperty] string range = "today";

    /// <summary>Why the last load failed, or "".</summary>
    [ObservableProperty] string error = "";

    /// <summary>The id of the order being accepted or turned down, or "".</summary>
    [ObservableProperty] string busy = "";

    public ObservableCollection<QrLine> Waiting { get; } = [];
    public ObservableCollection<QrLine> Live { get; } = [];
    public ObservableCollection<QrLine> Past { get; } = [];
    public ObservableCollection<Figure> Numbers { get; } = [];
    public ObservableCollection<Figure> TopDishes { get; } = [];
    public ObservableCollection<Figure> Hours { get; } = [];
    public ObservableCollection<Figure> Places { get; } = [];
    [ObservableProperty] string spanText = "";
    [ObservableProperty] string guestWords = "";

    public QrOrdersVM(MainVM main)
    {
        this.main = main;
        // Only these change keys reload the page; other keys are ignored.
        Hub.I.Changed += k => { if (k is "order" or "orders" or "kot" or "ready" or "change") _ = Load(); };
        Hub.I.Guests += g => _ = Load();
        // The timer keeps ticking for the object's lifetime, but a tick reloads only while this
        // view model is the page shown.
        tick.Tick += (_, _) => { if (ReferenceEquals(main.PageVM, this)) _ = Load(); };
        tick.Start();
    }

    /// <summary>Reloads the page while it is the one shown.</summary>
    private readonly System.Windows.Threading.DispatcherTimer tick = new() { Interval = System.TimeSpan.FromSeconds(30) };

    /// <summary>
    /// Setting Range is enough to reload; Pick relies on this.
    /// </summary>
    partial void OnRangeChanged(string value) => _ = Load();

    /// <summary>
    /// Picking the current range would not raise a change, so it reloads directly instead.
    /// </summary>
    [RelayCommand] void Pick(string r) { if (Range == r) _ = Load(); else Range = r; }
    [RelayCommand] void Show(string t) => Tab = t;
    [RelayCommand] Task Refresh() => Load();

    public async Task Load()
    {
        int mine = ++loadNo;
        var (from, to) = Periods.Range(Range);
        // A single-day period shows one date; a longer one shows "from – to".
        SpanText = from == to ? DateText(from) : DateText(from) + " – " + DateText(to);
        // The loading state shows only when all three lists are empty, so refreshing a filled page
        // keeps its lists on screen.
        Loading = Waiting.Count + Live.Count + Past.Count == 0;
        try
        {
            var r = await Hub.I.Api.QrOrders(Periods.Of(from), Periods.Of(to));
            // A newer load has started, so this answer is dropped and no state is touched.
            if (mine != loadNo) return; Error = "";
            // from == to tells the past lines whether the period is one day.
            Fill(r, from == to);
        }
        catch (ApiException ex) { if (mine == loadNo) Error = ex.Message; }
        finally { if (mine == loadNo) Loading = false; }
    }

    private void Fill(QrOrdersAnswer a, bool oneDay)
    {
        // Each list is cleared and refilled in the order the answer gives, rather than merged.
        Waiting.Clear();  foreach (var r in a.Waiting) Waiting.Add(new QrLine(r, true));
        Live.Clear();     foreach (var r in a.Live) Live.Add(new QrLine(r, true));
        Past.Clear();     foreach (var r in a.Past) Past.Add(new QrLine(r, oneDay));
        // The notice appears only when GuestOrders is explicitly false; a missing user or outlet
        // leaves it empty.
        GuestWords = Hub.I.Me?.Outlet?.GuestOrders == false
            ? "Guests cannot order from the menu now — it only shows the dishes. Turn ordering on in Digital menu." : "";

        QrStats s = a.Stats;
        Numbers.Clear();
        Numbers.Add(new Figure("Orders placed", s.Placed.ToString(System.Globalization.CultureInfo.InvariantCulture),
            s.WaitingNow > 0 ? $"{s.WaitingNow} waiting now" : ""));
        Numbers.Add(new Figure("Accepted", s.Accepted.ToString(System.Globalization.CultureInfo.InvariantCulture),
            s.AvgAcceptSecs is { } w ? $"in {Secs(w)} on average" : ""));
        Numbers.Add(new Figure("Turned down", s.Declined.ToString(System.Globalization.CultureInfo.InvariantCulture), "", false, s.Declined > 0));
        Numbers.Add(new Figure("Billed", s.Billed.ToString(System.Globalization.CultureInfo.InvariantCulture),
            s.Billed > 0 ? Fmt.Rupees(s.AvgBill) + " a bill" : ""));
        // The share appears only when all sales exceed 0.004, so a zero total shows no percentage;
        // Share is rounded to one decimal first.
        Numbers.Add(new Figure("Sales from the menu", Fmt.Rupees(s.Sales),
            s.AllSales > 0.004 ? Fmt.Pct(Math.Round(s.Share, 1)) + "% of all sales (" + Fmt.Rupees(s.AllSales) + ")" : ""));
        Numbers.Add(new Figure("Dishes guests ordered", Fmt.Qty(s.GuestItems), Fmt.Rupees(s.GuestFood)));

        TopDishes.Clear();
        foreach (var d in s.TopDishes) TopDishes.Add(new Figure(d.Variant.Length > 0 ? d.Name + " (" + d.Variant + ")" : d.Name, Fmt.Rupees(d.Amount), Fmt.Qty(d.Qty) + " ordered"));

        Hours.Clear();
        // Hours with no orders are skipped; the modulo wraps the last hour, so Hour 23 gives
        // "23:00 – 00:00".
        foreach (var h in s.ByHour.Where(h => h.Orders > 0)) Hours.Add(new Figure($"{h.Hour:00}:00 – {(h.Hour + 1) % 24:00}:00", h.Orders == 1 ? "1 order" : h.Orders + " orders"));

        Places.Clear();
        foreach (var p in s.Places) Places.Add(new Figure(p.Where, p.Orders == 1 ? "1 order" : p.Orders + " orders"));
    }

    /// <summary>Accept → the order goes to the kitchen; its KOTs are printed.</summary>
    [RelayCommand]
    private async Task Accept(QrLine? l)
    {
        // Returns while any accept or decline is in progress, so a second click does nothing.
        if (l == null || Busy.Length > 0) return;
        Busy = l.Id;
        try
        {
            var r = await Hub.I.Api.AcceptGuest(l.Id);
            // If no KOTs come back, the message is just "accepted"; otherwise it lists their
            // numbers.
            Hub.I.Pulse.Mine(r.Kots);
            ShellVM.I.Say(r.Kots.Count == 0 ? l.Where + ": accepted"
                : l.Where + ": accepted · KOT " + string.Join(", ", r.Kots.Select(k => k.No)) + " sent to the kitchen");
            OrderVM.PrintKots(r.Kots);
            Hub.I.Tell("orders");
            // Reloads so the order moves out of Waiting.
            await Load();
        }
        catch (ApiException ex) { ShellVM.I.Say(ex.Message); }
        finally { Busy = ""; }
    }

    /// <summary>Turn down → after a confirmation, the guest's order is declined.</summary>
    [RelayCommand]
    private async Task Decline(QrLine? l)
    {
        if (l == null || Busy.Length > 0) return;
        // Any answer but Yes returns before Busy is set, so nothing is sent.
        if (MessageBox.Show("Turn down " + l.Where + "'s order from the menu?\n\n" + l.Dishes, "Turn down", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        Busy = l.Id;
        try { await Hub.I.Api.DeclineGuest(l.Id); ShellVM.I.Say(l.Where + ": turned down"); Hub.I.Tell("orders"); await Load(); }
        catch (ApiException ex) { ShellVM.I.Say(ex.Message); }
        finally { Busy = ""; }
    }

    /// <summary>Open → that order.</summary>
    [RelayCommand]
    private void Open(QrLine? l) { if (l != null) main.OpenOrder(l.Id); }

    /// <summary>Bill → that paid order in the bills.</summary>
    [RelayCommand]
    private void OpenBill(QrLine? l)
    {
        // Only billed orders have a bill to open.
        if (l == null || !l.Billed) return;
        main.Go("bills");
        // The bill is looked up by number and billed time only if the page shown after navigating
        // is the bills page.
        if (main.PageVM is BillsVM b) b.Find(l.Row.BillNo, l.Row.BilledAt);
    }

    /// <summary>
    /// Formats e.g. 45 as "45 s", 125 as "2 min" (leftover seconds under 10 are dropped), 130 as "2
    /// min 10 s" and 3725 as "1 h 2 min".
    /// </summary>
    internal static string Secs(int secs) => secs < 60 ? $"{secs} s" : secs < 3600 ? $"{secs / 60} min" + (secs % 60 >= 10 ? $" {secs % 60} s" : "") : $"{secs / 3600} h {secs % 3600 / 60} min";
    /// <summary>
    /// Empty input gives ""; under a minute gives "just now", 90 minutes gives "1 h ago", and from
    /// 1440 minutes on it gives the day from Fmt.Day.
    /// </summary>
    internal static string Ago(string iso) { if (string.IsNullOrEmpty(iso)) return ""; var t = Fmt.At(iso); var m = (DateTimeOffset.UtcNow - t).TotalMinutes; return m < 1 ? "just now" : m < 60 ? $"{(int)m} min ago" : m < 1440 ? $"{(int)(m / 60)} h ago" : Fmt.Day(iso); }
    /// <summary>
    /// One-day periods show only the time; longer ones show the day and time after Fmt.InIst
    /// converts the moment, formatted in the invariant culture.
    /// </summary>
    internal static string When(string iso, bool oneDay) => string.IsNullOrEmpty(iso) ? "" : oneDay ? Fmt.Time(iso) : Fmt.InIst(Fmt.At(iso)).ToString("d MMM, HH:mm", System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>
    /// Uses the invariant culture, so month names do not follow the machine's language.
    /// </summary>
    internal static string DateText(DateOnly d) => d.ToString("d MMM yyyy", CultureInfo.InvariantCulture);
}
