using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Wellabex.Restro.Core;

namespace Wellabex.Restro.Desktop.ViewModels;

/// <summary>One person who owes the restaurant: by name, what is owed, and how many bills
/// since when.</summary>
internal sealed class DueRow
{
    public DueRow(DueGuest g) => Guest = g;
    public DueGuest Guest { get; }
    /// <summary>
    /// Guests saved without a name are shown by their phone number.
    /// </summary>
    public string Name => !string.IsNullOrWhiteSpace(Guest.Name) ? Guest.Name : Guest.Phone;
    public string Phone => Guest.Phone;
    public string Due => Fmt.Rupees(Guest.Due);
    public string Words => $"{Guest.Bills} {(Guest.Bills == 1 ? "bill" : "bills")} · since {Fmt.Day(Guest.Oldest)}";
}

/// <summary>One live bill of the person open: what it was, and what is still open on it.</summary>
internal sealed class DueBillRow
{
    private readonly DueBill bill;
    public DueBillRow(DueBill b) { bill = b; Bill = bill; }
    public DueBill Bill { get; }
    public string Title => bill.BillNo + " · " + Fmt.Day(bill.At);
    public string Total => Fmt.Rupees(bill.Total);
    public string Udhaar => Fmt.Rupees(bill.Udhaar);
    public string Paid => bill.Paid > 0 ? Fmt.Rupees(bill.Paid) : "—";
    /// <summary>
    /// Must agree with Open below and with CanCollect, or a row could read "Paid" while still
    /// counted as open.
    /// </summary>
    public string Due => bill.Due > 0.004 ? Fmt.Rupees(bill.Due) : "Paid";
    public bool Open => bill.Due > 0.004;
    public string Back => string.Join("  ·  ", bill.Collections.Select(c => $"{Fmt.Rupees(c.Amount)} {Fmt.Method(c.Method)} {Fmt.Day(c.At)}"));
    public bool HasBack => bill.Collections.Count > 0;
}

internal sealed partial class DuesVM : ObservableObject
{
    public ObservableCollection<DueRow> Guests { get; } = new();
    public ObservableCollection<DueBillRow> Bills { get; } = new();

    [ObservableProperty] private bool loading;
    [ObservableProperty] private string error = "";

    /// <summary>What the cashier typed into the search box.</summary>
    [ObservableProperty] private string search = "";
    [ObservableProperty] private string totalText = "";
    [ObservableProperty] private string peopleText = "";

    // The selected row says which person is open.
    [ObservableProperty] private DueRow? picked;

    /// <summary>
    /// Each listed property is derived from Guest, so each must be raised again whenever Guest
    /// changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasGuest), nameof(GuestDue), nameof(GuestName), nameof(CanCollect))]
    private GuestDues? guest;
    [ObservableProperty] private string amount = "";
    [ObservableProperty] private string method = "cash";
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanCollect))]
    private bool collecting;
    [ObservableProperty] private string said = "";

    public bool HasGuest => Guest is not null;
    public string GuestName => Guest is null ? "" : (string.IsNullOrWhiteSpace(Guest.Name) ? Guest.Phone : Guest.Name);
    public string GuestDue => Guest is null ? "" : Fmt.Rupees(Guest.Due);
    /// <summary>
    /// 0.004 counts sub-paisa leftovers from double arithmetic as settled. The bill rows use the
    /// same threshold.
    /// </summary>
    public bool CanCollect => Guest is not null && Guest.Due > 0.004 && !Collecting;

    public DuesVM()
    {
        // One tick later: a fast desk still sees an answer for what was asked, not a trail of half words.
        again.Tick += async (_, _) => { again.Stop(); await Load(); };
    }

    /// <summary>
    /// 320 ms after the last keystroke; each change restarts the timer, so only the final text is
    /// searched.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer again =
        new() { Interval = System.TimeSpan.FromMilliseconds(320) };

    /// <summary>The typed amount as a number; anything unreadable counts as nothing.</summary>
    private static double Num(string s)
        => double.TryParse((s ?? "").Trim(), System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var n) ? n : 0;
    /// <summary>The reference of the payment being attempted, kept so a retry after a failure
    /// goes out as the same payment.</summary>
    private string? pendingRef;

    /// <summary>Fetches who owes for what the search holds. The boxes are left untouched, so a
    /// half-typed amount survives the refresh.</summary>
    public async Task Load()
    {
        // The spinner shows only on the first load; later refreshes keep the old list on screen
        // until the new one arrives.
        Loading = Guests.Count == 0;
        try
        {
            var r = await Hub.I.Api.Dues(Search);
            Error = "";
            TotalText = Fmt.Rupees(r.Total);
            PeopleText = r.People == 1 ? "1 guest owes" : $"{r.People} guests owe";
            // Taken before Guests.Clear, because clearing the list can empty the selection through
            // the bound grid.
            var keep = Picked?.Phone ?? Guest?.Phone;      // a fresh answer keeps the open one open
            Guests.Clear();
            foreach (var g in r.Customers) Guests.Add(new DueRow(g));
            // Writes the backing field directly so the generated OnPickedChanged does not fire,
            // then raises the change by hand; the same person stays selected without a second
            // fetch of their bills.
            if (keep is not null && Guests.FirstOrDefault(g => g.Phone == keep) is { } same)
            { picked = same; OnPropertyChanged(nameof(Picked)); }
        }
        catch (ApiException e) { Error = e.Message; }
        finally { Loading = false; }
    }

    /// <summary>Picking a row opens that person.</summary>
    partial void OnPickedChanged(DueRow? value)
    { if (value is not null) _ = Open(value.Phone); }

    private async Task Open(string phone)
    {
        try
        {
            var d = await Hub.I.Api.DuesOf(phone);
            Guest = d;
            Bills.Clear();
            foreach (var b in d.Bills) Bills.Add(new DueBillRow(b));
            // Prefills the full balance. A fully paid guest gets an empty box, so Collect asks for
            // an amount.
            Amount = d.Due > 0 ? Fmt.Qty(d.Due) : "";
            // A newly opened person never inherits another person's pending payment reference.
            pendingRef = null;
            Said = "";
        }
        catch (ApiException e) { Error = e.Message; }
    }

    [RelayCommand] // the way the money comes in
    private void Way(string m) { Method = m; }

    [RelayCommand] // the whole of what is owed
    private void All() { if (Guest is not null) Amount = Fmt.Qty(Guest.Due); }

    [RelayCommand]
    public async Task Collect()
    {
        // Collecting blocks a double click from sending a second payment while the first is still
        // in flight.
        if (Guest is null || Collecting) return;
        // Rounded to paise before checking, so 99.995 goes out as 100.00.
        var paying = Math.Round(Num(Amount), 2, MidpointRounding.AwayFromZero);
        if (paying <= 0) { Said = "Enter the amount received"; return; }
        // A cent of slack lets a rounded display amount pass. Example: 1200.004 owed and 1200.01
        // typed is still allowed.
        if (paying > Guest.Due + 0.01) { Said = Fmt.Rupees(paying) + " is more than the " + Fmt.Rupees(Guest.Due) + " owed"; return; }

        Collecting = true;
        // Set only when no reference is pending, so a retry after an ApiException sends the same
        // reference. OnAmountChanged and OnMethodChanged clear it, and a changed payment gets a
        // new one.
        pendingRef ??= "desk-" + System.Guid.NewGuid().ToString("N");
        try
        {
            var r = await Hub.I.Api.Collect(Guest.Phone, paying, Method, pendingRef, "");
            // Cleared only after success, so the next payment never reuses a reference the server
            // has already accepted.
            pendingRef = null;
            var who = GuestName;
            ShellVM.I.Say(r.Due > 0.004
                ? $"{Fmt.Rupees(r.Collected)} from {who} · {Fmt.Rupees(r.Due)} still owed"
                : Fmt.Rupees(r.Collected) + " from " + who + " · all paid");
            // The phone is copied before Load, since Load and Open can replace Guest while they
            // run.
            var phone = Guest.Phone;
            await Load();
            await Open(phone);
        }
        catch (ApiException e) { Said = e.Message; }
        finally { Collecting = false; }
    }

    // A new search is asked of the back once the cashier has stopped typing a beat, and a new
    // amount or method starts that payment again under a fresh ticket.
    partial void OnSearchChanged(string value) { again.Stop(); again.Start(); }
    partial void OnAmountChanged(string value) => pendingRef = null;
    partial void OnMethodChanged(string value) => pendingRef = null;
}

/// <summary>A screen still being built: its title, a few words, and a way back to the floor.</summary>
internal sealed partial class SoonVM : ObservableObject
{
    public SoonVM(string title, string words) { Title = title; Words = words; }
    public string Title { get; }
    public string Words { get; }
    [RelayCommand] private void Back() => ShellVM.I.Main?.Go("floor");
}
