/*
 * Drives a reports screen that fetches figures for a span of days from `Hub.I.Api` and turns them
 * into formatted rows for the page. Changing the range, either date, the tab or the audit group
 * each leads to `Load`, which picks the call by `Tab` and fills that panel's collections. Each
 * load takes a number from `loadNo`, so only the newest answer fills the page. The `quiet` flag
 * keeps a quick range pick from being taken as dates chosen by hand. The rest of the file handles
 * the expense form and its save and delete, saving the GST return files as JSON, and writing bills
 * and item-wise sales as CSV for Excel.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json.Nodes;
using System.Windows;
using Wellabex.Restro.Core;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;

namespace Wellabex.Restro.Desktop.ViewModels;

/// <summary>
/// Reports. Sales, splits and GST for a span of days, the running accounts, the day's drawer and dues,
/// expenses to record and take out, and the bills laid out for Excel.
/// </summary>
internal sealed partial class ReportsVM : ObservableObject
{
    /// <summary>The span of days the figures below cover: a day, a week, a month, or days chosen.</summary>
    [ObservableProperty] string range = "today";

    /// <summary>The days a picked range covers. <see cref="Range"/> is "custom" while any of these are edited.</summary>
    [ObservableProperty] DateTime fromDate = Periods.Today().ToDateTime(TimeOnly.MinValue);
    /// <summary>
    /// Starts on the same day as `FromDate`. The two need not be in order, because `From` and `To`
    /// sort them.
    /// </summary>
    [ObservableProperty] DateTime toDate = Periods.Today().ToDateTime(TimeOnly.MinValue);

    /// <summary>"sales", "accounts", "expenses", "gst", "items" or "audit": which of the panels is up.</summary>
    [ObservableProperty] string tab = "sales";

    /// <summary>
    /// Set when each load starts. Only the latest load clears it, so an older one finishing early
    /// does not hide the newer one's progress.
    /// </summary>
    [ObservableProperty] bool loading;
    /// <summary>
    /// Cleared at the start of each load. It is filled only from an `ApiException` that ended the
    /// latest load.
    /// </summary>
    [ObservableProperty] string error = "";

    /// <summary>The record of what has been changed, and by whom, for the days being looked at.</summary>
    public ObservableCollection<AuditLine> AuditLines { get; } = [];
    /// <summary>
    /// Each key is sent as the audit group filter. The empty key means all, and its count is read
    /// from the answer under "all".
    /// </summary>
    public IReadOnlyList<AuditChip> AuditChips { get; } =
    [
        new("", "All"), new("cancel", "Bills cancelled"), new("discount", "Discounts"), new("payment", "Payment changed"),
        new("kitchen", "Kitchen"), new("guest", "Menu orders"), new("menu", "Menu"), new("stock", "Stock"),
        new("money", "Money"), new("staff", "Staff"), new("settings", "Settings"), new("data", "Data"),
    ];
    /// <summary>
    /// Empty for all groups. Changing it marks the chips and reloads through `OnAuditGroupChanged`.
    /// </summary>
    [ObservableProperty] string auditGroup = "";
    /// <summary>
    /// Lets the first audit load light the chip for the starting group, since no change event has
    /// run for it yet.
    /// </summary>
    bool auditChipsSet;
    /// <summary>
    /// The line shown when the audit list comes back empty, or the message of a page that failed to
    /// come.
    /// </summary>
    [ObservableProperty] string auditSaid = "";
    /// <summary>
    /// Copied from the answer's `More`. `MoreAudit` does nothing while it is false.
    /// </summary>
    [ObservableProperty] bool auditMore;
    /// <summary>
    /// True while `MoreAudit` waits for a page, so a second tap does not ask for the next page
    /// twice.
    /// </summary>
    [ObservableProperty] bool auditLoading;
    /// <summary>
    /// The page index sent with the audit call. It goes back to 0 on a fresh load and up by one for
    /// each further page.
    /// </summary>
    int auditPage;

    [RelayCommand]
    void PickAudit(string? key)
    {
        // A null key picks the empty key, which is "All".
        AuditGroup = key ?? "";
    }
    /// <summary>
    /// Set while an expense save is in flight. `SaveExpense` returns at once while it is true.
    /// </summary>
    [ObservableProperty] bool saving;
    /// <summary>
    /// Null until a return answer for a registered restaurant arrives. Each change also refreshes
    /// `HasGstr`.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasGstr))] GstrAnswer? gstr;

    /// <summary>
    /// False both when no answer has come and when the answer says the restaurant is not
    /// registered.
    /// </summary>
    public bool HasGstr => Gstr is { Registered: true };

    // Ride on the feature modules: the same names the sidebar and the tabs use, so what a login
    // cannot open is gone rather than emptied.
    public bool CanExpenses => Hub.I.Me?.Can("expenses") == true;
    /// <summary>
    /// Rests on the "reports" module, not a separate accounts one.
    /// </summary>
    public bool CanAccounts => Hub.I.Me?.Can("reports") == true;

    // quiet keeps the dates a quick pick sets from counting as days chosen by hand; loadNo lets
    // only the latest load fill the page, so an earlier answer arriving late is left alone.
    bool quiet;
    /// <summary>
    /// Example: load 3 starts, then load 4 starts before 3 answers. When 3's answer arrives, `mine`
    /// is 3 and `loadNo` is 4, so it fills nothing and leaves `Loading` for load 4 to clear.
    /// </summary>
    int loadNo;

    /// <summary>The span the figures below cover, written the way it goes down the page. One day on its own.</summary>
    [ObservableProperty] string spanText = "";

    /// <summary>Sales in that span, and the bills behind it (with the average a bill is worth).</summary>
    [ObservableProperty] string salesText = "";
    /// <summary>
    /// The bill count, followed by the average bill when there are bills and the guest count when
    /// guests were counted.
    /// </summary>
    [ObservableProperty] string billsText = "";

    /// <summary>What each method took: cash, UPI and card, then udhaar given and paid back, and the cancelled bills.</summary>
    public ObservableCollection<Figure> Tiles { get; } = [];

    /// <summary>The bills by extra: split between methods, and the udhaar that came back in cash, upi or card.</summary>
    public ObservableCollection<Figure> Methods { get; } = [];

    /// <summary>How the bills' money is carved up: food, discount, service charge, tax, round-off.</summary>
    public ObservableCollection<Figure> MoneyLines { get; } = [];

    /// <summary>
    /// Sales and bills by order kind, with each kind named through `KindName`.
    /// </summary>
    public ObservableCollection<Figure> Kinds { get; } = [];
    /// <summary>
    /// At most the first 60 dishes the answer lists.
    /// </summary>
    public ObservableCollection<Figure> Dishes { get; } = [];
    /// <summary>
    /// Sales by the person who billed. A blank name shows as "Owner".
    /// </summary>
    public ObservableCollection<Figure> Staff { get; } = [];
    /// <summary>
    /// Left empty when the span is a single day.
    /// </summary>
    public ObservableCollection<Figure> Days { get; } = [];
    /// <summary>
    /// Only the hours that had at least one bill.
    /// </summary>
    public ObservableCollection<Figure> Hours { get; } = [];
    /// <summary>
    /// One row per GST rate in rising order, then a total row when any rate is present.
    /// </summary>
    public ObservableCollection<GstLine> Gst { get; } = [];
    /// <summary>
    /// Filled only on the GST tab for a login that may see the accounts.
    /// </summary>
    public ObservableCollection<Figure> GstPaid { get; } = [];
    [ObservableProperty] string gstNote = "";
    [ObservableProperty] string gstPaidNote = "";
    /// <summary>
    /// The return period line. It is blank when there is no registered return answer.
    /// </summary>
    [ObservableProperty] string gstrWords = "";
    /// <summary>
    /// The not-registered message, or the error the return call raised.
    /// </summary>
    [ObservableProperty] string gstrSaid = "";
    public ObservableCollection<Figure> GstrDocs { get; } = [];
    public ObservableCollection<string> GstrIssues { get; } = [];
    /// <summary>
    /// Reads "Profit, roughly" or "Loss, roughly", matching `Loss`.
    /// </summary>
    [ObservableProperty] string profitName = "";
    /// <summary>
    /// The size of the profit or loss, always shown without its sign.
    /// </summary>
    [ObservableProperty] string profitText = "";
    [ObservableProperty] string profitNote = "";
    /// <summary>
    /// True when the accounts' profit is below zero.
    /// </summary>
    [ObservableProperty] bool loss;

    public ObservableCollection<Figure> MoneyIn { get; } = [];
    public ObservableCollection<Figure> MoneyOut { get; } = [];
    /// <summary>
    /// The drawer cash for the span, and what guests and suppliers owe today.
    /// </summary>
    public ObservableCollection<Figure> CashAndDues { get; } = [];

    /// <summary>
    /// One line per expense, each carrying the row it came from so edit and delete can reach its
    /// id.
    /// </summary>
    public ObservableCollection<ExpenseLine> Expenses { get; } = [];
    /// <summary>
    /// The kinds the server lists. The last of them is where a new entry starts.
    /// </summary>
    public ObservableCollection<ExpenseKind> ExpenseKinds { get; } = [];
    /// <summary>
    /// The total and entry count, plus the GST inside when there is any.
    /// </summary>
    [ObservableProperty] string expensesTotal = "";

    // The entry being made; empty when one is being added, the entry's id while it is changed.
    [ObservableProperty, NotifyPropertyChangedFor(nameof(FormTitle), nameof(Editing))] string editId = "";
    /// <summary>
    /// Sent trimmed when the expense is saved.
    /// </summary>
    [ObservableProperty] string exTitle = "";
    /// <summary>
    /// Free text, read through `Num` when saved.
    /// </summary>
    [ObservableProperty] string exAmount = "";
    /// <summary>
    /// Starts as "other" and is moved to a listed kind once the kinds arrive.
    /// </summary>
    [ObservableProperty] string exKind = "other";
    /// <summary>
    /// Starts as "cash" and goes back to it after each save.
    /// </summary>
    [ObservableProperty] string exMethod = "cash";
    /// <summary>
    /// Sent as its date part through `Periods.Of`.
    /// </summary>
    [ObservableProperty] DateTime exDate = Periods.Today().ToDateTime(TimeOnly.MinValue);
    [ObservableProperty] string exNote = "";
    /// <summary>The rate of GST the bill or receipt carried. 0 for none; any other rate records the amount with its GST.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ExHasGst))] string exGstRate = "0";
    /// <summary>The GSTIN printed on a supplier's bill. Blank when there is none to print.</summary>
    [ObservableProperty] string exGstin = "";
    /// <summary>
    /// The supplier's bill number, sent as written.
    /// </summary>
    [ObservableProperty] string exBillNo = "";
    /// <summary>
    /// The message under the form: a missing amount or the save's error.
    /// </summary>
    [ObservableProperty] string exSaid = "";

    /// <summary>
    /// True while an existing entry is being changed.
    /// </summary>
    public bool Editing => EditId.Length > 0;
    public string FormTitle => Editing ? "Change the expense" : "A new expense";

    /// <summary>
    /// Both "0" and blank mean no GST, and any other text counts as GST. `SaveExpense` then sends
    /// `Num` of that text, which is 0 when it does not parse.
    /// </summary>
    public bool ExHasGst => ExGstRate is not ("0" or "");

    public ReportsVM()
    {
        // A till who cannot open the accounts is put down where they can: the book of expenses.
        if (!CanAccounts && CanExpenses)
        {
            // Writing the field skips `OnTabChanged`, so choosing the starting tab starts no load.
            // The constructor itself only writes the span text.
            tab = "expenses";
        }
        Span();
    }

    /// <summary>The GST return goes by the month: a span shorter than that becomes last month.</summary>
    partial void OnTabChanged(string value)
    {
        // Setting `Range` runs `OnRangeChanged`, which loads. The return keeps the tab change from
        // loading a second time. Example: switching to "gst" while on "week" moves the range to
        // "lastmonth", and that makes one load.
        if (value == "gst" && Range is "today" or "yesterday" or "week")
        {
            Range = "lastmonth";
            return;
        }
        Load();
    }

    /// <summary>
    /// Choosing "custom" keeps the dates already there. `Picked` has already loaded for them.
    /// </summary>
    partial void OnRangeChanged(string value)
    {
        if (value == "custom")
        {
            return;
        }
        // Turns the quick pick's name into its first and last day.
        var (a, b) = Periods.Range(value, null);
        // Both date setters run `Picked`. With `quiet` up, they neither mark the range "custom"
        // nor load twice; the single load comes after both dates are set.
        quiet = true;
        FromDate = a.ToDateTime(TimeOnly.MinValue);
        ToDate = b.ToDateTime(TimeOnly.MinValue);
        quiet = false;
        Load();
    }

    /// <summary>
    /// A hand-picked start day makes the range "custom" and reloads.
    /// </summary>
    partial void OnFromDateChanged(DateTime value)
    {
        Picked();
    }

    /// <summary>
    /// A hand-picked end day makes the range "custom" and reloads.
    /// </summary>
    partial void OnToDateChanged(DateTime value)
    {
        Picked();
    }

    /// <summary>
    /// Writing the `range` field and raising the change by hand updates the binding without running
    /// `OnRangeChanged`.
    /// </summary>
    void Picked()
    {
        if (quiet)
        {
            return;
        }
        range = "custom";
        OnPropertyChanged(nameof(Range));
        Load();
    }

    /// <summary>
    /// The earlier of the two picked days, so reversed dates still give a proper span. Example:
    /// picking the 10th as from and the 5th as to gives the 5th here and the 10th in `To`.
    /// </summary>
    string From => Periods.Of(DateOnly.FromDateTime(FromDate <= ToDate ? FromDate : ToDate));
    /// <summary>
    /// The later of the two picked days, as text from `Periods.Of`.
    /// </summary>
    string To => Periods.Of(DateOnly.FromDateTime(FromDate <= ToDate ? ToDate : FromDate));

    /// <summary>
    /// Writes `SpanText` from `From` and `To`. Both `Load` and the constructor run it.
    /// </summary>
    void Span()
    {
        // Day number, short month name and four-digit year, in invariant culture.
        static string D(DateOnly d) => d.ToString("d MMM yyyy", CultureInfo.InvariantCulture);
        // Reads back the text `Periods.Of` wrote. This relies on that text being a form
        // `DateOnly.Parse` accepts in invariant culture.
        var a = DateOnly.Parse(From, CultureInfo.InvariantCulture);
        var b = DateOnly.Parse(To, CultureInfo.InvariantCulture);
        // A single day shows once. Otherwise both ends show, joined by a dash.
        SpanText = a == b ? D(a) : D(a) + " – " + D(b);
    }

    /// <summary>Show the given span. The quick ones are taken down to the days they mean.</summary>
    [RelayCommand]
    void Pick(string? r)
    {
        // Picking the span that is already shown raises no change event, so the load is started
        // directly.
        if (Range == r)
        {
            Load();              // refresh the same span rather than do nothing
        }
        else
        {
            // The range's change handler sets both dates and loads.
            Range = r!;
        }
    }

    [RelayCommand]
    void Show(string? t)
    {
        // `OnTabChanged` loads the new tab, or first moves a short range to last month for GST.
        Tab = t!;
    }

    /// <summary>Load the selected tab's figures for the span: the days' sales and which method each was paid by, the days' accounts and the day's drawer, the day's expenses, the items, the GST or the audit.</summary>
    [RelayCommand]
    public async Task Load()
    {
        // This load's number. Every write after an await checks it against `loadNo`.
        var mine = ++loadNo;
        // Refreshes the span line before the answer comes, so the heading matches the days asked
        // for.
        Span();
        Loading = true;
        Error = "";
        try
        {
            // Each tab makes its own call. A stale answer breaks out without filling anything, and
            // `finally` then leaves `Loading` alone.
            switch (Tab)
            {
                case "accounts":
                    {
                        var a = await Hub.I.Api.Accounts(From, To);
                        // A newer load has started since this call went out, so this answer is
                        // dropped.
                        if (mine != loadNo)
                        {
                            break;
                        }
                        FillAccounts(a);
                        // The return still passes through `finally`, which clears `Loading` for
                        // the latest load.
                        return;
                    }
                case "expenses":
                    {
                        var x = await Hub.I.Api.Expenses(From, To);
                        if (mine != loadNo)
                        {
                            break;
                        }
                        FillExpenses(x);
                        return;
                    }
                case "items":
                    {
                        var r = await Hub.I.Api.ItemsReport(From, To);
                        if (mine != loadNo)
                        {
                            break;
                        }
                        FillItems(r);
                        return;
                    }
                case "audit":
                    // Passing `false` starts the audit list over from its first page.
                    await LoadAudit(mine, false);
                    return;
                case "gst":
                    {
                        // The report's GST table, the return files, and the GST paid as input credit
                        // when the login may see the accounts.
                        var r = await Hub.I.Api.Report(From, To, false);
                        // The GST tab makes three calls one after another; each fills its own part
                        // only while this load is still the latest, and an older load stops here,
                        // before it clears anything a newer one filled.
                        if (mine != loadNo)
                        {
                            break;
                        }
                        FillReport(r);
                        // The credit rows are cleared before the later calls. A login without
                        // accounts, or a failed accounts call, then shows no credit figures from
                        // an earlier span.
                        GstPaid.Clear();
                        GstPaidNote = "";
                        // `LoadGstr` catches its own `ApiException`, so a failed return does not
                        // stop the credit part below.
                        await LoadGstr(mine);
                        // Logins that cannot see the accounts stop with the report and return
                        // parts only.
                        if (!CanAccounts)
                        {
                            break;
                        }
                        // An `ApiException` from the accounts call is swallowed here, so it
                        // neither sets `Error` nor clears what is already filled.
                        try
                        {
                            var a = await Hub.I.Api.Accounts(From, To);
                            if (mine == loadNo)
                            {
                                FillGstPaid(a);
                            }
                        }
                        catch (ApiException)
                        {
                            /* the return's own figures stand without the credit part */
                        }
                        return;
                    }
                default:
                    {
                        // The sales tab and any tab not named above both show the sales report.
                        var r = await Hub.I.Api.Report(From, To, false);
                        if (mine == loadNo)
                        {
                            FillReport(r);
                        }
                        break;
                    }
            }
        }
        catch (ApiException ex)
        {
            // An error from an older load is not shown over a newer one.
            if (mine == loadNo)
            {
                Error = ex.Message;
            }
        }
        finally
        {
            if (mine == loadNo)
            {
                // Only the latest load ends the busy state.
                Loading = false;
            }
        }
    }

    /// <summary>
    /// Order kinds not listed here show as their own key.
    /// </summary>
    static string KindName(string k) => k switch
    {
        "dine" => "Dine in",
        "takeaway" => "Takeaway",
        "delivery" => "Delivery",
        "counter" => "Quick bill",
        _ => k,
    };

    /// <summary>
    /// Example: 1 gives "1 bill", 0 gives "0 bills" and 3 gives "3 bills".
    /// </summary>
    static string Bills(int n) => n == 1 ? "1 bill" : n + " bills";

    /// <summary>Everything the answer carries, into the cards of the sales page.</summary>
    void FillReport(Report r)
    {
        // Fills every sales card from one answer. Each list is cleared first, so nothing from an
        // earlier span stays.
        var t = r.Totals;
        SalesText = Fmt.Rupees(t.Sales);
        // Example: with 4 bills, a 250 average and no guests counted, this reads the bill count
        // and then the 250 a bill, with no guest part.
        BillsText = Bills(t.Bills) + (t.Bills > 0 ? "  ·  " + Fmt.Rupees(t.AvgBill) + " a bill" : "")
            + (t.Guests > 0 ? "  ·  " + t.Guests + " guests" : "");

        Tiles.Clear();
        // Cash, UPI and card always get a tile, even at zero. The bill count appears only when
        // there were bills.
        foreach (var m in new[] { "cash", "upi", "card" })
        {
            var v = r.ByMethod.TryGetValue(m, out var x) ? x : 0d;
            var n = r.BillsByMethod.TryGetValue(m, out var c) ? c : 0;
            Tiles.Add(new Figure(Fmt.Method(m), Fmt.Rupees(v), n > 0 ? Bills(n) : "", false, false));
        }
        var u = r.ByMethod.TryGetValue("credit", out var y) ? y : 0d;
        // Amounts of 0.004 or less count as none, so tiny leftovers from summing doubles do not
        // add a tile. The same threshold is used all through the file.
        if (u > 0.004)
        {
            Tiles.Add(new Figure("Udhaar", Fmt.Rupees(u), "given on credit", false, false));
        }
        if (r.Collected.Total > 0.004)
        {
            Tiles.Add(new Figure("Udhaar paid back", Fmt.Rupees(r.Collected.Total),
                r.Collected.Times == 1 ? "once" : r.Collected.Times + " times", false, false));
        }
        if (r.Cancelled.Bills > 0)
        {
            Tiles.Add(new Figure("Cancelled", Fmt.Rupees(r.Cancelled.Amount), Bills(r.Cancelled.Bills), false, true));
        }

        Methods.Clear();
        // Split bills get only a count here. Their money is already inside the cash, UPI and card
        // tiles.
        if (r.BillsByMethod.TryGetValue("split", out var sp) && sp > 0)
        {
            Methods.Add(new Figure("Split bills", Bills(sp), "their parts are counted under Cash, UPI and Card", false, false));
        }
        foreach (var p in r.Collected.ByMethod.Where(k => k.Value > 0.004))
        {
            Methods.Add(new Figure("Udhaar paid back in " + Fmt.Method(p.Key), Fmt.Rupees(p.Value), "", false, false));
        }

        MoneyLines.Clear();
        // Food comes first and Sales last, with discount, service charge, tax and round-off
        // between them only when they are present.
        MoneyLines.Add(new Figure("Food", Fmt.Rupees(t.Food), "", false, false));
        if (t.Discount > 0.004)
        {
            MoneyLines.Add(new Figure("Discount", "− " + Fmt.Rupees(t.Discount),
                t.Discounted > 0 ? "on " + Bills(t.Discounted) : "", false, true));
        }
        if (t.ServiceCharge > 0.004)
        {
            MoneyLines.Add(new Figure("Service charge", Fmt.Rupees(t.ServiceCharge), "", false, false));
        }
        // Taxable value, CGST and SGST appear together, only when the bills carried tax.
        if (t.Tax > 0.004)
        {
            MoneyLines.Add(new Figure("Taxable value", Fmt.Rupees(t.Taxable), "", false, false));
            MoneyLines.Add(new Figure("CGST", Fmt.Rupees(t.Cgst), "", false, false));
            MoneyLines.Add(new Figure("SGST", Fmt.Rupees(t.Sgst), "", false, false));
        }
        // Round-off can be negative, so its size is compared with one paisa. Example: −0.40 shows,
        // while 0.004 does not.
        if (Math.Abs(t.RoundOff) >= 0.01)
        {
            MoneyLines.Add(new Figure("Round off", Fmt.Rupees(t.RoundOff), "", false, false));
        }
        MoneyLines.Add(new Figure("Sales", Fmt.Rupees(t.Sales), "", true, false));

        Kinds.Clear();
        foreach (var k in r.ByKind)
        {
            Kinds.Add(new Figure(KindName(k.Kind), Fmt.Rupees(k.Sales), Bills(k.Bills), false, false));
        }
        Dishes.Clear();
        // Only the first 60 dishes, in the order the answer gives.
        foreach (var d in r.Dishes.Take(60))
        {
            Dishes.Add(new Figure(d.Variant.Length > 0 ? d.Name + " (" + d.Variant + ")" : d.Name,
                Fmt.Rupees(d.Amount), Fmt.Qty(d.Qty) + " sold", false, false));
        }
        Staff.Clear();
        foreach (var s in r.Staff)
        {
            Staff.Add(new Figure(string.IsNullOrWhiteSpace(s.Name) ? "Owner" : s.Name,
                Fmt.Rupees(s.Sales), Bills(s.Bills), false, false));
        }

        Days.Clear();
        // A one-day span gets no day-by-day list.
        if (r.Days > 1)
        {
            foreach (var d in r.ByDay)
            {
                // A day the invariant parse cannot read is shown as the raw text.
                var label = DateOnly.TryParse(d.Day, CultureInfo.InvariantCulture, out var x)
                    ? x.ToString("ddd, d MMM", CultureInfo.InvariantCulture) : d.Day;
                Days.Add(new Figure(label, Fmt.Rupees(d.Sales), Bills(d.Bills), false, false));
            }
        }

        Hours.Clear();
        foreach (var h in r.ByHour.Where(h => h.Bills > 0))
        {
            // Example: hour 23 reads "23:00 – 00:00", because the end wraps with `% 24`.
            Hours.Add(new Figure($"{h.Hour:00}:00 – {(h.Hour + 1) % 24:00}:00",
                Fmt.Rupees(h.Sales), Bills(h.Bills), false, false));
        }

        Gst.Clear();
        // Each rate becomes a row. The total row after them sums taxable value, CGST, SGST and tax
        // over every rate.
        foreach (var g in r.Gst.OrderBy(g => g.Rate))
        {
            Gst.Add(new GstLine(Fmt.Pct(g.Rate) + "%", Fmt.Rupees(g.Taxable), Fmt.Rupees(g.Cgst), Fmt.Rupees(g.Sgst), Fmt.Rupees(g.Tax), false));
        }
        if (r.Gst.Count > 0)
        {
            Gst.Add(new GstLine("Total", Fmt.Rupees(r.Gst.Sum(g => g.Taxable)), Fmt.Rupees(r.Gst.Sum(g => g.Cgst)),
                Fmt.Rupees(r.Gst.Sum(g => g.Sgst)), Fmt.Rupees(r.Gst.Sum(g => g.Tax)), true));
        }
        GstNote = r.Gst.Count == 0
            ? "No GST on the bills of these days — the restaurant bills without GST, or nothing was billed."
            : "Sales to guests (B2C), by rate: the figures the GST return files for these days. Cancelled bills are left out.";
    }

    /// <summary>The two return files for the span, the bill numbers issued in it, and what the return flags.</summary>
    async Task LoadGstr(int mine)
    {
        // The previous span's return is cleared first. A failed or unregistered answer then leaves
        // the save buttons hidden through `HasGstr`.
        Gstr = null;
        GstrWords = GstrSaid = "";
        GstrDocs.Clear();
        GstrIssues.Clear();
        try
        {
            var g = await Hub.I.Api.Gstr(From, To);
            // A newer load has started, so this answer fills nothing.
            if (mine != loadNo)
            {
                return;
            }
            // Not registered: only the message shows, and `Gstr` stays null.
            if (!g.Registered)
            {
                GstrSaid = g.Message;
                return;
            }
            Gstr = g;
            // A quarterly return names its last month as the period the files go under.
            GstrWords = g.Kind == "quarter"
                ? $"{g.Label}, a quarter: the files go under {g.Period} (its last month)  ·  {Bills(g.Bills)}"
                : $"{g.Label}: the files go under {g.Period}  ·  {Bills(g.Bills)}";
            foreach (var d in g.Summary.Documents)
            {
                // One row per run of bill numbers: the net count issued, then how many numbers it
                // had and how many of them were cancelled.
                GstrDocs.Add(new Figure("Bills " + d.From + " – " + d.To, d.Net + " issued",
                    d.Cancelled > 0 ? d.Issued + " numbers, " + d.Cancelled + " cancelled" : d.Issued + " numbers",
                    false, false));
            }
            // Untaxed sales get their own row only when there are any.
            if (g.Summary.Untaxed > 0.004)
            {
                GstrDocs.Add(new Figure("Sold without GST (table 8)", Fmt.Rupees(g.Summary.Untaxed), "", false, false));
            }
            foreach (var m in g.Issues)
            {
                GstrIssues.Add(m);
            }
        }
        catch (ApiException ex)
        {
            // A stale load's error is not written over the newer return.
            if (mine == loadNo)
            {
                GstrSaid = ex.Message;
            }
        }
    }

    [RelayCommand]
    void SaveGstr1()
    {
        // Does nothing when no return is loaded or it carries no GSTR-1 part.
        SaveGstr(Gstr?.Gstr1, "GSTR1", "GSTR-1");
    }

    [RelayCommand]
    void SaveGstr3b()
    {
        // Does nothing when no return is loaded or it carries no GSTR-3B part.
        SaveGstr(Gstr?.Gstr3b, "GSTR3B", "GSTR-3B");
    }

    /// <summary>
    /// Reads `Gstr` once, so the period in the file name and the node come from the same answer.
    /// </summary>
    void SaveGstr(JsonNode? node, string file, string what)
    {
        var g = Gstr;
        if (g is null || node is null)
        {
            return;
        }
        var d = new SaveFileDialog
        {
            Title = "Save the " + what + " file",
            Filter = "GST JSON|*.json",
            FileName = file + "-" + g.Period + (g.Kind == "quarter" ? "-quarter" : "") + ".json",
        };
        if (d.ShowDialog() != true)
        {
            return;
        }
        try
        {
            // The JSON is written in UTF-8 without a byte-order mark. The CSV exports below write
            // one instead.
            File.WriteAllText(d.FileName, node.ToJsonString(), new UTF8Encoding(false));
            ShellVM.I.Say(what + " for " + g.Label + " saved: " + Path.GetFileName(d.FileName));
        }
        catch (Exception ex)
        {
            // Any failure to write, such as a locked file, is shown as a message.
            ShellVM.I.Say(ex.Message);
        }
    }

    /// <summary>
    /// Compares the GST taken on sales with the GST paid on supplier bills and expenses.
    /// </summary>
    void FillGstPaid(Accounts a)
    {
        GstPaid.Clear();
        var g = a.GstPaid;
        GstPaid.Add(new("GST on your sales", Fmt.Rupees(a.Sales.Gst), "collected from guests — goes to the government", false, false));
        GstPaid.Add(new("GST paid on supplier bills", Fmt.Rupees(g.Purchases), "", false, false));
        GstPaid.Add(new("GST paid on expenses", Fmt.Rupees(g.Expenses), "", false, false));
        if (g.Claimable)
        {
            // Clamped at zero. Example: 1,000 collected against 1,200 paid shows 0, not −200.
            GstPaid.Add(new("GST to pay, less input credit", Fmt.Rupees(Math.Max(0, a.Sales.Gst - g.Total)),
                "sales GST less the GST paid on purchases and expenses", true, false));
        }
        GstPaidNote = g.Claimable
            ? "The GST paid on purchases and expenses is claimed back as input credit."
            : "Billing at 5%, the GST paid on purchases and expenses is not claimed back: it is a cost.";
    }

    void FillAccounts(Accounts a)
    {
        // The page shows the size of the profit, with the loss flag and heading telling the sign.
        // Example: −350 shows "Loss, roughly" and 350.
        Loss = a.Profit < 0;
        ProfitName = Loss ? "Loss, roughly" : "Profit, roughly";
        ProfitText = Fmt.Rupees(Math.Abs(a.Profit));
        ProfitNote = a.GstPaid.Claimable
            ? "Sales without GST, less purchases and expenses without their GST (claimed back as input credit)."
            : "Sales without GST, less purchases and expenses as paid. Billing at 5%, the GST you pay is not claimed back.";

        MoneyIn.Clear();
        // The sales total comes first. The method lines under it are indented with leading spaces.
        MoneyIn.Add(new Figure("Sales · " + Bills(a.Sales.Bills), Fmt.Rupees(a.Sales.Total), "", true, false));
        foreach (var m in new[] { "cash", "upi", "card" })
        {
            var v = a.Sales.ByMethod.TryGetValue(m, out var x) ? x : 0d;
            MoneyIn.Add(new Figure("   " + Fmt.Method(m), Fmt.Rupees(v), "", false, false));
        }
        if (a.Udhaar.Sold > 0.004)
        {
            MoneyIn.Add(new Figure("   Udhaar (given on credit)", Fmt.Rupees(a.Udhaar.Sold), "", false, false));
        }
        if (a.Sales.Gst > 0.004)
        {
            MoneyIn.Add(new Figure("   GST collected (goes to the government)", Fmt.Rupees(a.Sales.Gst), "", false, false));
        }
        if (a.Udhaar.Collected > 0.004)
        {
            // The detail lists each method udhaar was paid back in, skipping methods with nothing.
            MoneyIn.Add(new Figure("Udhaar paid back", Fmt.Rupees(a.Udhaar.Collected),
                string.Join("  ·  ", a.Udhaar.CollectedBy.Where(k => k.Value > 0.004).Select(k => Fmt.Method(k.Key) + " " + Fmt.Rupees(k.Value))),
                false, false));
        }

        MoneyOut.Clear();
        // Supplier bills and expenses are the two header rows, with what was paid and the GST
        // split shown under them.
        MoneyOut.Add(new Figure($"Supplier bills · {a.Purchases.Bills}", Fmt.Rupees(a.Purchases.Total), "", true, false));
        MoneyOut.Add(new Figure("   Paid to suppliers", Fmt.Rupees(a.Purchases.Paid), "", false, false));
        MoneyOut.Add(new Figure($"Expenses · {a.Expenses.Count}", Fmt.Rupees(a.Expenses.Total), "", true, false));
        if (a.GstPaid.Total > 0.004)
        {
            MoneyOut.Add(new Figure(a.GstPaid.Claimable ? "   GST paid (claimed back as input credit)" : "   GST paid (a cost at 5%)",
                Fmt.Rupees(a.GstPaid.Total), "", false, false));
            if (a.GstPaid.Purchases > 0.004)
            {
                MoneyOut.Add(new Figure("      On supplier bills", Fmt.Rupees(a.GstPaid.Purchases), "", false, false));
            }
            if (a.GstPaid.Expenses > 0.004)
            {
                MoneyOut.Add(new Figure("      On expenses", Fmt.Rupees(a.GstPaid.Expenses), "", false, false));
            }
        }

        CashAndDues.Clear();
        // The drawer figure comes from the answer as it is; the detail only says what goes into
        // it.
        CashAndDues.Add(new Figure("Cash these days leave in the drawer", Fmt.Rupees(a.Cash),
            "cash sales and udhaar paid back in cash, less cash expenses and cash paid to suppliers", true, false));
        CashAndDues.Add(new Figure("Guests owe (udhaar, today)", Fmt.Rupees(a.Udhaar.OwedNow),
            a.Udhaar.People > 0 ? (a.Udhaar.People == 1 ? "1 guest" : a.Udhaar.People + " guests") : "", false, false));
        CashAndDues.Add(new Figure("Suppliers are owed (today)", Fmt.Rupees(a.SuppliersOwe), "", false, false));
    }

    void FillExpenses(ExpensesAnswer x)
    {
        // The kinds first, so a new entry opens on the last of the kinds that are in use. Clearing
        // them makes the kind box write null back, so the kind picked is taken before and put back.
        var picked = ExKind;
        ExpenseKinds.Clear();
        foreach (var k in x.Kinds)
        {
            ExpenseKinds.Add(k);
        }
        ExKind = picked;
        // A kind that is no longer listed falls back to the last listed kind, or to "other" when
        // none are listed.
        if (ExpenseKinds.All(k => k.Key != ExKind))
        {
            ExKind = ExpenseKinds.LastOrDefault()?.Key ?? "other";
        }

        // An expense whose kind has no label shows its key.
        var labels = x.Kinds.ToDictionary(k => k.Key, k => k.Label);
        Expenses.Clear();
        foreach (var e in x.Expenses)
        {
            Expenses.Add(new ExpenseLine(e, labels.TryGetValue(e.Kind, out var l) ? l : e.Kind));
        }
        // Example: two entries with no GST read as the total, then "2 entries".
        ExpensesTotal = Fmt.Rupees(x.Total) + "  ·  " + (x.Expenses.Count == 1 ? "1 entry" : x.Expenses.Count + " entries")
            + (x.Gst > 0.004 ? "  ·  GST inside " + Fmt.Rupees(x.Gst) : "");
    }

    /// <summary>
    /// Reads text as a number in invariant culture. Blank, null or text that does not parse gives
    /// 0. Example: " 12.5 " gives 12.5, while "12,5" gives 0.
    /// </summary>
    static double Num(string? s)
    {
        return double.TryParse((s ?? "").Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0;
    }

    [RelayCommand]
    public void NewExpense()
    {
        // Clears the form for a new entry. It starts on the last listed kind, today's date and no
        // GST.
        EditId = "";
        ExTitle = "";
        ExAmount = "";
        ExMethod = "cash";
        ExNote = "";
        // The last of the listed kinds, or "other" before any kinds have loaded.
        ExKind = ExpenseKinds.LastOrDefault()?.Key ?? "other";
        ExDate = Periods.Today().ToDateTime(TimeOnly.MinValue);
        ExGstRate = "0";
        ExGstin = "";
        ExBillNo = "";
        ExSaid = "";
    }

    /// <summary>
    /// Copies a listed expense into the form. Its id in `EditId` makes the next save a change
    /// rather than a new entry.
    /// </summary>
    [RelayCommand]
    void EditExpense(ExpenseLine? l)
    {
        if (l is null)
        {
            return;
        }
        var e = l.Row;
        EditId = e.Id;
        ExTitle = e.Title;
        ExAmount = Fmt.Qty(e.Amount);
        ExKind = e.Kind;
        ExMethod = e.Method;
        ExNote = e.Note;
        // An expense with no date opens on today. Otherwise the form takes the date part of
        // `Fmt.InIst` of its stored time.
        ExDate = e.Date is null ? DateTime.Today : Fmt.InIst(Fmt.At(e.Date)).Date;
        // The stored rate shows only when the entry was marked as having GST. Otherwise the field
        // is "0", which `ExHasGst` reads as none.
        ExGstRate = e.Gst ? Fmt.Pct(e.GstRate) : "0";
        ExGstin = e.VendorGstin;
        ExBillNo = e.BillNo;
        ExSaid = "";
    }

    [RelayCommand]
    public async Task SaveExpense()
    {
        // Rounded to two places before checking. `!(amt > 0)` rejects zero, negatives and NaN,
        // since "NaN" parses as a double.
        var amt = Math.Round(Num(ExAmount), 2);
        if (!(amt > 0))
        {
            ExSaid = "Enter the amount.";
            return;
        }
        // The amount check runs first, so its message still shows while a save is running.
        if (Saving)
        {
            return;
        }
        Saving = true;
        ExSaid = "";
        try
        {
            // Taken before `NewExpense` clears `EditId`, so the message below still tells a change
            // from a new entry.
            var was = Editing;
            // A null id asks for a new entry. The GST rate goes as 0 when the form has no GST.
            await Hub.I.Api.SaveExpense(was ? EditId : null, amt, ExKind, ExMethod, ExTitle.Trim(), ExNote.Trim(), Periods.Of(DateOnly.FromDateTime(ExDate)),
                ExHasGst ? Num(ExGstRate) : 0, null, ExGstin, ExBillNo);
            ShellVM.I.Say(was ? "Expense changed" : Fmt.Rupees(amt) + " written down");
            // The form is reset before the reload, so the fresh list does not show an entry still
            // open for editing.
            NewExpense();
            await Load();
        }
        catch (ApiException ex)
        {
            // A failed save keeps what was typed and shows the error under the form.
            ExSaid = ex.Message;
        }
        finally
        {
            Saving = false;
        }
    }

    [RelayCommand]
    async Task DeleteExpense(ExpenseLine? l)
    {
        if (l is null)
        {
            return;
        }
        // Only an explicit Yes deletes.
        if (MessageBox.Show($"Delete “{l.Title}”, {l.Amount}?", "Delete the expense", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
        {
            return;
        }
        try
        {
            await Hub.I.Api.DeleteExpense(l.Row.Id);
            // Deleting the entry being edited resets the form, so a later save cannot point at the
            // deleted id.
            if (EditId == l.Row.Id)
            {
                NewExpense();
            }
            ShellVM.I.Say("Expense deleted");
            await Load();
        }
        catch (ApiException ex)
        {
            ShellVM.I.Say(ex.Message);
        }
    }

    /// <summary>Save the span's bills as a CSV the shopkeeper's Excel opens: the totals in rupees, the discount and the tax apart, and who billed and paid each one.</summary>
    [RelayCommand]
    async Task Export()
    {
        // Saves the bills of the `From`–`To` span, fetched after the file is picked.
        var d = new SaveFileDialog
        {
            Title = "Save the bills for Excel",
            Filter = "Excel (CSV)|*.csv",
            FileName = "Bills " + From + " to " + To + ".csv",
        };
        if (d.ShowDialog() != true)
        {
            return;
        }
        try
        {
            var a = await Hub.I.Api.ExportBills(new BillFilter(From, To, "", "", "", false));
            // Written with a UTF-8 byte-order mark, which Excel uses to read the file as UTF-8.
            File.WriteAllText(d.FileName, Csv(a.Bills), new UTF8Encoding(true));
            // When the answer says there were more, the message says only the first 20,000 were
            // saved.
            ShellVM.I.Say(Bills(a.Bills.Count) + " saved" + (a.More ? " (the first 20,000)" : ""));
        }
        catch (Exception ex)
        {
            ShellVM.I.Say(ex.Message);
        }
    }

    /// <summary>
    /// Builds a header of 19 columns, then one row per bill in the same order.
    /// </summary>
    internal static string Csv(IEnumerable<BillRow> bills)
    {
        // Wraps text in quotes and doubles any quote inside it. Example: a"b becomes "a""b", and
        // null becomes an empty quoted field.
        static string C(string s) => "\"" + (s ?? "").Replace("\"", "\"\"") + "\"";
        // At most two decimals, with no trailing zeros. Example: 12.50 gives "12.5" and 3 gives
        // "3".
        static string N(double v) => v.ToString("0.##", CultureInfo.InvariantCulture);

        var sb = new StringBuilder();
        sb.AppendLine("Bill no,Date,Time,Kind,Table,Customer,Phone,Items,Food,Discount,Service charge,Taxable,CGST,SGST,Round off,Total,Paid by,Billed by,Status");
        foreach (var b in bills)
        {
            // Date and time go unquoted. The table column is blank for bills with no table number.
            sb.AppendLine(string.Join(",", C(b.BillNo),
                Fmt.InIst(Fmt.At(b.At)).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                Fmt.Time(b.At), C(KindName(b.Kind)), b.TableNo > 0 ? b.TableNo.ToString(CultureInfo.InvariantCulture) : "",
                C(b.Customer), C(b.Phone), N(b.Items), N(b.Food), N(b.Discount), N(b.ServiceCharge), N(b.Taxable),
                N(b.Cgst), N(b.Sgst), N(b.RoundOff), N(b.Total), C(Fmt.Method(b.Method)), C(b.By),
                b.Cancelled ? "Cancelled" : "Billed"));
        }
        return sb.ToString();
    }

    // --- Items report ------------------------------------------------------------------

    public ObservableCollection<ItemLine> ItemLines { get; } = [];
    [ObservableProperty] string itemsText = "";
    [ObservableProperty] string itemsSub = "";

    /// <summary>The report behind the items on the screen, kept so the export saves what is shown.</summary>
    ItemsReport? items;

    /// <summary>A category's share of the sales, or nothing when it is nothing.</summary>
    static string Share(double s) => s > 0 ? Fmt.Pct(Math.Round(s, 1)) + "%" : "";

    void FillItems(ItemsReport r)
    {
        items = r;
        var t = r.Totals;
        ItemsText = Fmt.Rupees(t.Amount);
        // The discount part shows only when there was a discount. It then gives the sales after
        // it.
        ItemsSub = (t.Dishes == 1 ? "1 dish" : t.Dishes + " dishes") + "  ·  " + Fmt.Qty(t.Qty)
            + " sold  ·  " + Bills(t.Bills) + (t.Discount > 0.004 ? "  ·  less " + Fmt.Rupees(t.Discount) + " discount: " + Fmt.Rupees(t.Sales) : "");

        ItemLines.Clear();
        foreach (var c in r.Categories)
        {
            // One heading row per category, then its dishes. Only items whose category id matches
            // a listed category appear.
            ItemLines.Add(new ItemLine("head", c.Name, c.Dishes == 1 ? "1 dish" : c.Dishes + " dishes",
                Fmt.Qty(c.Qty), Fmt.Rupees(c.Amount), Share(c.Share), ""));
            foreach (var i in r.Items.Where(i => i.Category == c.Id))
            {
                var sub = (i.BilledAs.Length > 0 ? "billed as " + i.BilledAs + "  ·  " : "") + Bills(i.Bills) + "  ·  " + Fmt.Rupees(i.AvgPrice) + " each";
                ItemLines.Add(new ItemLine("dish", i.Name, sub, Fmt.Qty(i.Qty), Fmt.Rupees(i.Amount), Share(i.Share), i.Veg));
                // Size rows are added when a dish has more than one size, or a single size with a
                // name. A single unnamed size adds nothing.
                if (i.Sizes.Count > 1 || (i.Sizes.Count == 1 && i.Sizes[0].Variant.Length > 0))
                {
                    foreach (var z in i.Sizes)
                    {
                        // A size with no name reads "Regular".
                        ItemLines.Add(new ItemLine("size", z.Variant.Length > 0 ? z.Variant : "Regular",
                            Bills(z.Bills), Fmt.Qty(z.Qty), Fmt.Rupees(z.Amount), "", ""));
                    }
                }
            }
        }
    }

    /// <summary>The items behind the page, saved for Excel: a row per dish, each size it was billed as on the rows after it.</summary>
    [RelayCommand]
    void ExportItems()
    {
        // Nothing to save before the items tab has loaded once.
        var r = items;
        if (r is null)
        {
            return;
        }
        var d = new SaveFileDialog
        {
            Title = "Save item-wise sales for Excel",
            Filter = "Excel (CSV)|*.csv",
            FileName = "Item-wise sales " + From + " to " + To + ".csv",
        };
        if (d.ShowDialog() != true)
        {
            return;
        }
        try
        {
            File.WriteAllText(d.FileName, ItemsCsv(r), new UTF8Encoding(true));
            ShellVM.I.Say("Item-wise sales saved: " + Path.GetFileName(d.FileName));
        }
        catch (Exception ex)
        {
            ShellVM.I.Say(ex.Message);
        }
    }

    /// <summary>
    /// Writes one row per dish with a blank size, then its size rows, and ends with a total row.
    /// </summary>
    internal static string ItemsCsv(ItemsReport r)
    {
        static string C(string s) => "\"" + (s ?? "").Replace("\"", "\"\"") + "\"";
        static string N(double v) => v.ToString("0.##", CultureInfo.InvariantCulture);

        var sb = new StringBuilder();
        sb.AppendLine("Heading,Dish,Size,Qty,Amount,Bills,Price each,Share %");
        foreach (var c in r.Categories)
        {
            foreach (var i in r.Items.Where(i => i.Category == c.Id))
            {
                // The price each for a dish is the average price from the report.
                sb.AppendLine(string.Join(",", C(c.Name), C(i.Name), C(""), N(i.Qty), N(i.Amount), i.Bills.ToString(CultureInfo.InvariantCulture), N(i.AvgPrice), N(i.Share)));
                if (i.Sizes.Count > 1 || (i.Sizes.Count == 1 && i.Sizes[0].Variant.Length > 0))
                {
                    foreach (var z in i.Sizes)
                    {
                        sb.AppendLine(string.Join(",", C(c.Name), C(i.Name), C(z.Variant.Length > 0 ? z.Variant : "Regular"),
                            N(z.Qty), N(z.Amount), z.Bills.ToString(CultureInfo.InvariantCulture),
                            z.Qty > 0 ? N(Math.Round(z.Amount / z.Qty, 2)) : "", ""));
                    }
                }
            }
        }
        sb.AppendLine(string.Join(",", C("Total"), C(r.Totals.Dishes + " dishes"), C(""), N(r.Totals.Qty), N(r.Totals.Amount),
            r.Totals.Bills.ToString(CultureInfo.InvariantCulture), "", "100"));
        return sb.ToString();
    }

    // --- Audit ---------------------------------------------------------------------------

    /// <summary>Switching a chip marks it and loads the figures again.</summary>
    partial void OnAuditGroupChanged(string value)
    {
        // Exactly the chip whose key matches the new group is lit.
        foreach (var c in AuditChips)
        {
            c.On = c.Key == value;
        }
        // Runs for whichever tab is showing, not only the audit one.
        Load();
    }

    /// <summary>
    /// Cancellations and data changes are red, discounts and payment changes amber, menu orders
    /// gold, and everything else plain.
    /// </summary>
    static string ToneOf(string kind) => kind switch
    {
        "cancel" or "data" => "red",
        "discount" or "payment" => "amber",
        "guest" => "gold",
        _ => "plain",
    };

    /// <summary>One line: only the time when the span is a single day, the date and the time otherwise.</summary>
    static AuditLine LineOf(AuditRow a, bool oneDay)
    {
        string when;
        // A row with no time shows a blank time.
        if (string.IsNullOrEmpty(a.At))
        {
            when = "";
        }
        else if (oneDay)
        {
            when = Fmt.Time(a.At);
        }
        else
        {
            // For a span of several days, the date is shown beside the time.
            var d = Fmt.InIst(Fmt.At(a.At));
            when = d.ToString("d MMM, HH:mm", CultureInfo.InvariantCulture);
        }

        // Example: a name with the role "waiter" reads "name (waiter)". The owner with a name
        // shows just the name, and a nameless owner reads "Owner". Otherwise it is blank.
        var who = a.By.Name.Length > 0
            ? a.By.Name + (a.By.Role.Length > 0 && a.By.Role != "owner" ? " (" + a.By.Role + ")" : "")
            : a.By.Role == "owner" ? "Owner" : "";
        // A row with no amount shows a blank amount.
        return new AuditLine(when, who, a.What, a.Amount is { } v ? Fmt.Rupees(v) : "", a.Kind, ToneOf(a.Kind));
    }

    /// <summary>
    /// Fetches one audit page. `more` appends to the list, while a fresh load resets the page and
    /// replaces the list. Errors pass up to `Load` or `MoreAudit`.
    /// </summary>
    async Task LoadAudit(int mine, bool more)
    {
        if (!auditChipsSet)
        {
            auditChipsSet = true;
            foreach (var c in AuditChips)
            {
                c.On = c.Key == AuditGroup;
            }
        }
        if (!more)
        {
            auditPage = 0;
        }
        AuditSaid = "";
        // Sends the current group and page. The page is 0 unless `MoreAudit` raised it.
        var a = await Hub.I.Api.Audit(From, To, AuditGroup, auditPage);
        // A newer load has started, so this page is dropped.
        if (mine != loadNo)
        {
            return;
        }
        if (!more)
        {
            AuditLines.Clear();
        }
        // A single-day span shows only times. `LineOf` adds the date otherwise.
        var oneDay = From == To;
        foreach (var x in a.Rows)
        {
            AuditLines.Add(LineOf(x, oneDay));
        }
        AuditMore = a.More;

        // The counts are what the chips read, so a group nothing fell in is still there to be told so.
        foreach (var c in AuditChips)
        {
            // The "All" chip reads the count under "all". A group missing from the counts shows 0.
            c.Count = a.Counts.TryGetValue(c.Key.Length == 0 ? "all" : c.Key, out var n) ? n : 0;
        }
        // The message depends on whether a single group is being filtered.
        if (AuditLines.Count == 0)
        {
            AuditSaid = AuditGroup.Length == 0 ? "Nothing in these days." : "Nothing of this kind in these days.";
        }
    }

    [RelayCommand]
    async Task MoreAudit()
    {
        // Ignores taps while a page is loading or when the server said there is nothing more.
        if (AuditLoading || !AuditMore)
        {
            return;
        }
        AuditLoading = true;
        try
        {
            auditPage++;
            // Passes the current load number. A load that starts meanwhile makes this page stale,
            // and it is dropped.
            await LoadAudit(loadNo, true);
        }
        catch (ApiException ex)
        {
            // The page that did not come is asked for again next time, unless a new load has
            // already started over from the first.
            if (auditPage > 0)
            {
                // Steps the page back only when it is above 0. A fresh load in the meantime may
                // already have reset it.
                auditPage--;
            }
            AuditSaid = ex.Message;
        }
        finally
        {
            AuditLoading = false;
        }
    }
}
