/*
 * Drives the supplier screen: a searchable supplier list, one supplier's details and bills, a
 * details form, a payment panel, a bill-entry form and a 30-day purchases tab, with Mode choosing
 * which panel shows. Load fetches the list into all, Show filters it into Rows by Search, and Open
 * fetches one supplier into Item and Bills. Every save, payment or delete ends in Load, and a Hub
 * change signal for suppliers or purchases does the same. Bill entry works on text fields and
 * BillLineRow lines; Recount re-raises every derived figure after each edit, and SaveBill sends
 * them with a reference renewed for each bill.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using Wellabex.Restro.Core;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Wellabex.Restro.Desktop.ViewModels;

// Who the shop buys from, and what it owes them. A supplier's bill may carry lines; the server puts
// what it can of them into stock and says which it kept out.
internal sealed partial class SuppliersVM : ObservableObject
{
    /// <summary>
    /// Numbers are parsed and dates formatted with the invariant culture, so a dot is always the
    /// decimal mark whatever the machine's locale.
    /// </summary>
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    [ObservableProperty] bool loading;
    [ObservableProperty] bool savingBill;
    [ObservableProperty] string search = "", summary = "", purchasesSummary = "", error = "";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(OnSuppliers), nameof(OnPurchases))] string tab = "suppliers";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Nothing), nameof(HasSupplier), nameof(InForm), nameof(InBill), nameof(FormTitle))]
    string mode = ""; // "", "supplier" (look), "new", "edit", "bill"
    [ObservableProperty, NotifyPropertyChangedFor(nameof(OwedText), nameof(OwedRed), nameof(BoughtText), nameof(PaidText),
        nameof(HeadLine), nameof(CanPayNow), nameof(DuesWords))]
    Supplier? item;
    [ObservableProperty] bool payOpen, paying;
    [ObservableProperty] string payAmount = "", payMethod = "cash", payNote = "", paySaid = "";
    [ObservableProperty] string eName = "", eSupplies = "", ePhone = "", eGstin = "", eAddress = "", eOldDue = "", editSaid = "";
    [ObservableProperty] bool saving;
    [ObservableProperty] string bAmount = "", bGst = "", bRate = "", bBillNo = "";
    [ObservableProperty] DateTime? bDate = DateTime.Today;
    [ObservableProperty] string bPaid = "none", bPart = "", bMethod = "cash", bNote = "", billSaid = "";
    public ObservableCollection<BillLineRow> Lines { get; } = new();
    /// <summary>
    /// Renewed only by StartBill, so repeated SaveBill attempts from one bill form all send the
    /// same reference.
    /// </summary>
    string clientRef = Guid.NewGuid().ToString();

    public ObservableCollection<SupplierRow> Rows { get; } = new();
    public ObservableCollection<SupplierBillRow> Bills { get; } = new();
    public ObservableCollection<SupplierBillRow> Purchases { get; } = new();
    // The purchase last picked, so stepping goes on from it.
    SupplierBillRow? pickedBill;
    /// <summary>
    /// The full list from the last Load; Rows is the filtered view of it that Show rebuilds.
    /// </summary>
    List<SupplierRow> all = new();
    // The stock list, fetched when a bill is started.
    internal List<StockItem> StockItems { get; private set; } = new();

    public bool OnSuppliers => Tab == "suppliers";
    public bool OnPurchases => Tab == "purchases";
    public bool CanBuy => Hub.I.Me?.Can("purchase") ?? false;
    public bool CanPay => Hub.I.Me?.Can("payments") ?? false;
    public bool CanEdit => Hub.I.Me?.Can("parties") ?? false;
    bool CanStock => Hub.I.Me?.Can("stock") ?? false; // the stock list is only fetched with this right

    public bool Nothing => Mode == "";
    public bool HasSupplier => Mode == "supplier";
    public bool InForm => Mode is "new" or "edit";
    public bool InBill => Mode == "bill";
    public string FormTitle => Mode == "new" ? "A new supplier" : "The supplier's details";
    /// <summary>
    /// 0.004 serves as zero throughout, so a due of 0.004 rupees or less counts as nothing owed.
    /// </summary>
    public string OwedText => Item is null ? "" : Item.Due > 0.004 ? Fmt.Rupees(Item.Due) : "Nothing";
    public bool OwedRed => Item is not null && Item.Due > 0.004;
    public string BoughtText => Item is null ? "" : Fmt.Rupees(Item.Bought);
    public string PaidText => Item is null ? "" : Fmt.Rupees(Item.Paid);
    /// <summary>
    /// Empty parts are dropped before joining, so a supplier with no phone or GSTIN shows no stray
    /// separators.
    /// </summary>
    public string HeadLine => Item is null ? ""
        : string.Join("  ·  ", new[] { Item.Supplies, Item.Phone.Length > 0 ? "+91 " + Item.Phone : "", Item.Gstin.Length > 0 ? "GSTIN " + Item.Gstin : "" }.Where(x => x.Length > 0));
    // Paying needs the payments right and something owed.
    public bool CanPayNow => CanPay && Item is not null && Item.Due > 0.004;
    public string DuesWords => Item is null ? "" : "Owed " + Fmt.Rupees(Item.Due) + ". The oldest bill is settled first.";

    public bool IsNew => Mode == "new";

    /// <summary>
    /// The handler calls Load without awaiting it, so a signal reloads the list and, on the
    /// purchases tab, the purchases too.
    /// </summary>
    public SuppliersVM() => Hub.I.Changed += k => { if (k is "suppliers" or "purchases") Load(); };

    [RelayCommand]
    public async Task Load()
    {
        Loading = true;
        try
        {
            var list = await Hub.I.Api.Suppliers();
            all = list.Suppliers.Select(s => new SupplierRow(s)).ToList();
            // For example, 3 suppliers owing 1200 in all read "3 suppliers  ·  owed " followed by
            // Fmt.Rupees(1200).
            Summary = (list.Suppliers.Count == 1 ? "1 supplier" : $"{list.Suppliers.Count} suppliers")
                    + (list.Due > 0.004 ? "  ·  owed " + Fmt.Rupees(list.Due) : "  ·  nothing owed");
            Error = "";
            Show();
            // Only a supplier being looked at is refetched, so an open form or bill keeps its
            // typed fields.
            if (Item is not null && Mode == "supplier")
                await Open(Item.Id); // a write may have moved the figures
            if (OnPurchases) await LoadPurchases();
        }
        catch (ApiException e) { Error = e.Message; }
        finally { Loading = false; }
    }

    // The last 30 days' bills from every supplier.
    async Task LoadPurchases()
    {
        // Without the purchase right the tab shows a notice and no request is made.
        if (!CanBuy)
        {
            PurchasesSummary = "Purchases are for a login with the purchase right.";
            Purchases.Clear();
            return;
        }
        try
        {
            var r = await Hub.I.Api.Purchases(30);
            Purchases.Clear();
            foreach (var b in r.Bills) Purchases.Add(new SupplierBillRow(b, true));
            PurchasesSummary = "Bought in 30 days: " + Fmt.Rupees(r.Total)
                             + (r.Gst > 0 ? "  ·  GST " + Fmt.Rupees(r.Gst) : "")
                             + $"  ·  {r.Bills.Count} {(r.Bills.Count == 1 ? "bill" : "bills")}";
        }
        catch (ApiException e) { PurchasesSummary = e.Message; }
    }

    partial void OnSearchChanged(string value) => Show();
    partial void OnTabChanged(string value)
    {
        // The fetch is started without awaiting; an ApiException from it lands in PurchasesSummary
        // inside LoadPurchases.
        if (value == "purchases") _ = LoadPurchases();
    }

    void Show()
    {
        // Name and supplies match case-insensitively and phone by plain substring; an empty search
        // keeps every row.
        var q = Search.Trim();
        Rows.Clear();
        foreach (var r in all.Where(r => q.Length == 0 || r.Name.Contains(q, StringComparison.OrdinalIgnoreCase)
                                        || r.Item.Supplies.Contains(q, StringComparison.OrdinalIgnoreCase)
                                        || r.Item.Phone.Contains(q)))
        {
            // The three strings form one pattern, so a row is marked only when its Id matches Item
            // and Mode is supplier, bill or edit.
            r.On = Item is not null && r.Item.Id == Item.Id
                && Mode is "supplier" or "bill" or "edit";
            Rows.Add(r);
        }
    }

    [RelayCommand]
    public async Task Pick(SupplierRow? r)
    {
        if (r is null) return;
        await Open(r.Item.Id, r.Item);
    }

    [RelayCommand]
    async Task PickBill(SupplierBillRow? b)
    {
        if (b is null || b.Bill.SupplierId.Length == 0) return; // a bill with no supplier has nothing to open
        // Remembered so that Step moves on from this bill rather than from the supplier's first
        // bill.
        pickedBill = b;
        await Open(b.Bill.SupplierId);
    }

    async Task Open(string id, Supplier? known = null)
    {
        // A supplier known from the list shows at once while the full record and its bills are
        // fetched; a null reply leaves that view as it is.
        if (known is not null) { Item = known; Mode = "supplier"; Show(); }
        try
        {
            var r = await Hub.I.Api.Supplier(id);
            if (r.Supplier is null) return;
            Item = r.Supplier;
            // An open bill or edit form stays open when a reload refreshes the same supplier.
            if (Mode != "bill" && Mode != "edit") Mode = "supplier";
            Bills.Clear();
            foreach (var b in r.Bills) Bills.Add(new SupplierBillRow(b, false));
            Show();
        }
        catch (ApiException e) { ShellVM.I.Say(e.Message); }
    }

    [RelayCommand]
    public void New()
    {
        if (!CanEdit) { ShellVM.I.Say("Adding suppliers is for a login with the parties right."); return; }
        // Item is cleared so the form starts empty and Show drops the row mark; IsNew is raised by
        // hand because Mode's notify list leaves it out.
        Item = null; Mode = "new"; EName = ESupplies = EPhone = EGstin = EAddress = EOldDue = EditSaid = "";
        OnPropertyChanged(nameof(IsNew));
        Bills.Clear();
        Show();
    }

    [RelayCommand]
    public void Edit()
    {
        if (Item is null || !CanEdit) return;
        EName = Item.Name; ESupplies = Item.Supplies; EPhone = Item.Phone; EGstin = Item.Gstin; EAddress = Item.Address;
        // EOldDue is blanked because an edit never sends an opening balance.
        EOldDue = ""; EditSaid = "";
        Mode = "edit";
        OnPropertyChanged(nameof(IsNew));
    }

    [RelayCommand]
    public void Close()
    {
        // Leaving a form over a known supplier returns to its details; any other case closes
        // everything.
        if ((Mode == "edit" || Mode == "bill") && Item is not null) { Mode = "supplier"; return; }
        Mode = ""; Item = null; PayOpen = false;
        Show();
    }

    [RelayCommand]
    public async Task SaveSupplier()
    {
        if (Saving) return;
        EditSaid = "";
        var name = EName.Trim();
        // Phone keeps only digits and GSTIN only upper-cased letters and digits, so "98765-43210"
        // becomes 9876543210 and passes the 10-digit check.
        var phone = new string(EPhone.Where(char.IsDigit).ToArray());
        var gstin = new string(EGstin.ToUpperInvariant().Where(char.IsLetterOrDigit).ToArray());
        if (name.Length < 2) { EditSaid = "Enter the supplier's name."; return; }
        if (phone.Length > 0 && phone.Length != 10) { EditSaid = "Enter the 10-digit mobile number, or leave it empty."; return; }
        if (gstin.Length > 0 && gstin.Length != 15) { EditSaid = "A GSTIN has 15 letters and digits, or leave it empty."; return; }

        Saving = true;
        try
        {
            var isNew = Mode == "new";
            var s = await Hub.I.Api.SaveSupplier(isNew ? null : Item?.Id, name, phone, gstin, EAddress.Trim(), ESupplies.Trim(),
                isNew ? Number(EOldDue) : 0); // an edit keeps the opening balance
            ShellVM.I.Say((isNew ? s.Name + " added" : s.Name + " saved"));
            // Mode is set before Load: for an edit Load refetches this supplier itself, while for
            // a new one Item is still null and the final Open shows it.
            Mode = "supplier";
            await Load();
            await Open(s.Id, s);
        }
        catch (ApiException e) { EditSaid = e.Message; }
        finally { Saving = false; }
    }

    [RelayCommand]
    async Task Delete()
    {
        if (Item is null) return;
        // The dialog blocks until answered, and anything but Yes leaves the supplier untouched.
        if (System.Windows.MessageBox.Show("Delete " + Item.Name + "? Only a supplier with no bills can go.",
                "Delete the supplier", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question) != System.Windows.MessageBoxResult.Yes) return;
        try
        {
            var name = Item.Name;
            await Hub.I.Api.DeleteSupplier(Item.Id);
            Mode = ""; Item = null;
            await Load();
            ShellVM.I.Say(name + " deleted");
        }
        catch (ApiException e) { EditSaid = e.Message; ShellVM.I.Say(e.Message); }
    }

    [RelayCommand]
    public void StartPay()
    {
        if (!CanPayNow || Item is null) return;
        // Rounded to paise, so a due of 1234.567 fills in 1234.57; the amount can be lowered
        // before paying.
        PayAmount = Fmt.Qty(Math.Round(Item.Due, 2)); // what is owed on the whole account
        PayMethod = "cash"; PayNote = PaySaid = "";
        PayOpen = true;
    }

    [RelayCommand]
    void CancelPay() => PayOpen = false;

    [RelayCommand]
    public async Task Pay()
    {
        if (Item is null || Paying) return;
        PaySaid = "";
        var amount = Number(PayAmount);
        if (amount <= 0) { PaySaid = "Enter the amount."; return; }
        Paying = true;
        try
        {
            var name = Item.Name;
            var r = await Hub.I.Api.PaySupplier(Item.Id, amount, PayMethod, PayNote.Trim());
            // Names the bills the server reports settled: an "Opening" bill number reads as old
            // dues and a blank one as "a bill".
            var said = r.Settled.Count > 0 ? ": " + string.Join(", ", r.Settled.Select(s => s.BillNo == "Opening" ? "old dues" : s.BillNo.Length > 0 ? s.BillNo : "a bill")) : "";
            ShellVM.I.Say(Fmt.Rupees(amount) + " paid to " + name + said);
            PayOpen = false;
            await Load();
        }
        catch (ApiException e) { PaySaid = e.Message; }
        finally { Paying = false; }
    }

    [RelayCommand]
    public async Task StartBill()
    {
        if (Item is null) return;
        if (!CanBuy) { ShellVM.I.Say("Adding a supplier's bill is for a login with the purchase right."); return; }
        // Every bill field is reset, so nothing from an earlier bill carries over.
        BAmount = BGst = BRate = BBillNo = ""; BDate = DateTime.Today; BPaid = "none"; BPart = "";
        BMethod = "cash"; BNote = BillSaid = "";
        Lines.Clear();
        clientRef = Guid.NewGuid().ToString();
        PayOpen = false;
        Mode = "bill";
        // Raised at once so the totals, hints and button text show the cleared form.
        Recount();
        // The stock list is fetched after the form shows; a failed fetch empties it, and without
        // the stock right no fetch is made.
        if (CanStock) try { StockItems = (await Hub.I.Api.Stock()).Items; } catch (ApiException) { StockItems = new(); }
    }

    [RelayCommand]
    public void AddLine() { Lines.Add(new BillLineRow(this)); Recount(); }
    internal void RemoveLine(BillLineRow l) { Lines.Remove(l); Recount(); }

    /// <summary>
    /// Each line's quantity times price, summed and rounded to paise; lines with unreadable numbers
    /// add 0.
    /// </summary>
    public double LinesTotal => Math.Round(Lines.Sum(l => l.QtyValue * l.PriceValue), 2);
    /// <summary>
    /// Null when the amount is blank, unreadable or zero, which lets the lines decide the total.
    /// </summary>
    double? TypedTotal => Number(BAmount) is var n && n > 0 ? n : null;
    double RateValue => double.TryParse(BRate, NumberStyles.Float, Inv, out var r) ? r : 0; // percent — 5 or 0.25, not a fraction
    // GST from the rate: a typed amount already holds it, so it is the rate's share inside that
    // amount; the lines are before GST, so it is the rate on top of them.
    public double AutoGst
    {
        get
        {
            var r = RateValue;
            if (r <= 0) return 0;
            // A typed 1050 at 5% gives 1050 × 5 / 105 = 50; lines of 1000 at 5% give 1000 × 5 /
            // 100 = 50.
            var gst = TypedTotal is double t ? t * r / (100 + r) : LinesTotal * r / 100;
            return Math.Round(gst * 100) / 100;
        }
    }
    /// <summary>
    /// A positive GST figure typed in outranks the one worked out from the rate.
    /// </summary>
    public double GstValue => Number(BGst) is var g && g > 0 ? g : AutoGst;
    /// <summary>
    /// A typed amount wins; otherwise lines plus GST, so lines of 1000 with GST 50 give 1050; with
    /// neither the total is 0.
    /// </summary>
    public double Total => TypedTotal is double t ? t : LinesTotal > 0 ? Math.Round(LinesTotal + GstValue, 2) : 0;
    // The hints beside the GST and amount fields.
    public string GstHint => AutoGst > 0 ? Fmt.Qty(AutoGst) : "Optional";
    public string AmountHint => LinesTotal > 0 ? "From the lines: " + Fmt.Rupees(Total) : "The total on their bill";
    public string LinesWords => LinesTotal > 0 ? "Lines come to " + Fmt.Rupees(LinesTotal) + "." : "";
    // The button carries the total once there is one.
    public string SaveBillText => Total > 0 ? "Save bill · " + Fmt.Rupees(Total) : "Save bill";
    public bool PartShown => BPaid == "part";
    partial void OnBAmountChanged(string value) => Recount();
    partial void OnBGstChanged(string value) => Recount();
    /// <summary>
    /// Typing a rate clears any GST figure so that AutoGst takes over.
    /// </summary>
    partial void OnBRateChanged(string value) { if (value.Length > 0) BGst = ""; Recount(); }
    partial void OnBBillNoChanged(string value) => Recount();
    partial void OnBPaidChanged(string value) => OnPropertyChanged(nameof(PartShown));
    /// <summary>
    /// Raises every figure that depends on the amount, GST, rate, bill number or lines; a new
    /// derived property left out of this list keeps showing a stale value.
    /// </summary>
    internal void Recount()
    {
        foreach (var n in new[] { nameof(LinesTotal), nameof(AutoGst), nameof(GstValue), nameof(Total), nameof(GstHint),
            nameof(AmountHint), nameof(LinesWords), nameof(SaveBillText), nameof(GstSplit), nameof(ClaimWarn) })
            OnPropertyChanged(n);
    }

    // How the GST splits, said before Save is pressed.
    public string GstSplit
    {
        get
        {
            var g = GstValue;
            // Within one state GST is halved, so 50 on a total of 1050 shows CGST 25 + SGST 25 and
            // 1000 before GST.
            if (g <= 0 || Total <= 0) return "";
            return (Inter ? "IGST " + Fmt.Rupees(g) + " (another state)"
                          : "CGST " + Fmt.Rupees(g / 2) + " + SGST " + Fmt.Rupees(g / 2)) + "  ·  before GST " + Fmt.Rupees(Total - g);
        }
    }

    // GST is Input Tax Credit, and the claim needs the supplier's GSTIN and the bill number on the
    // record. Said only once there is a figure to claim.
    public string ClaimWarn
    {
        get
        {
            if (GstValue <= 0) return "";
            // Each missing piece is named, so with both missing the text asks for their GSTIN and
            // their bill number.
            var miss = new[] { string.IsNullOrWhiteSpace(Item?.Gstin) ? "their GSTIN (on the supplier)" : null,
                               BBillNo.Trim().Length == 0 ? "their bill number" : null }.Where(x => x is not null).ToList();
            return miss.Count == 0 ? "" : "To claim this GST, add " + string.Join(" and ", miss) + ".";
        }
    }

    // The first two figures of a GSTIN name the state — another state is IGST, claimed whole.
    bool Inter
    {
        get
        {
            var a = (Hub.I.Me?.Outlet?.Gstin ?? "").Trim();
            var b = (Item?.Gstin ?? "").Trim();
            // If either GSTIN has fewer than two characters, the bill counts as within one state.
            return a.Length >= 2 && b.Length >= 2 && a.Substring(0, 2) != b.Substring(0, 2);
        }
    }

    [RelayCommand]
    public async Task SaveBill()
    {
        if (Item is null || SavingBill) return;
        BillSaid = "";
        var total = Total;
        if (total <= 0) { BillSaid = "Enter the bill amount, or its lines."; return; }
        // GST must stay below the total so that the part before GST is positive.
        if (GstValue >= total) { BillSaid = "GST cannot be the whole bill."; return; }
        // Full pays the worked-out total and part pays the typed figure, which must lie strictly
        // between 0 and the total; any other choice pays 0.
        var paid = BPaid switch { "full" => total, "part" => Number(BPart), _ => 0d };
        if (BPaid == "part" && (paid <= 0 || paid >= total)) { BillSaid = "Enter the part paid, less than the bill."; return; }
        var d = (BDate ?? DateTime.Today).Date;
        if (d > DateTime.Today) { BillSaid = "The bill's date cannot be after today."; return; }
        // Noon in India, sent as UTC, so the bill's date reads the same day.
        var when = new DateTimeOffset(d.Year, d.Month, d.Day, 12, 0, 0, Fmt.Ist).ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", Inv);
        // Lines with no name or no positive quantity are left out without a word; a price of 0 is
        // kept.
        var lines = Lines.Where(l => l.Name.Trim().Length > 0 && l.QtyValue > 0)
                         .Select(l => new BillItemDraft(l.Name.Trim(), l.QtyValue, l.Unit.Trim(), l.PriceValue)).ToList();
        SavingBill = true;
        try
        {
            var supplierName = Item.Name;
            // BGst is sent as typed, or 0 when blank, while total already holds any GST worked out
            // from the rate; the rate itself goes only when no GST figure was typed.
            var r = await Hub.I.Api.AddSupplierBill(Item.Id, total, Number(BGst), BBillNo.Trim(), when, lines, paid, BMethod, BNote.Trim(), clientRef,
                BGst.Trim().Length == 0 && BRate.Length > 0 ? RateValue : null); // a GST figure typed outranks the rate
            var put = string.Join(", ", r.Stocked.Select(s => $"{s.Name} {StockUnits.Of(s.Qty, s.Unit)}"));
            var skipped = string.Join(", ", r.Skipped.Select(s => $"{s.Name} (kept in {s.KeptIn})"));
            // For a 1000 bill, paying 0 reads "all owed", paying 400 reads that 600 is owed, and
            // paying it all reads "paid".
            ShellVM.I.Say($"Bill of {Fmt.Rupees(total)} from {supplierName} added" + (paid > 0 && paid < total ? $", {Fmt.Rupees(total - paid)} owed" : paid <= 0 ? ", all owed" : ", paid")
                          + (put.Length > 0 ? ". Into stock: " + put : "") + (skipped.Length > 0 ? ". Not into stock: " + skipped : ""));
            // A stock change is signalled only when the server put something into stock.
            if (r.Stocked.Count > 0) Hub.I.Tell("stock");
            // Set before Load so that its refresh reopens this supplier with the new figures.
            Mode = "supplier";
            await Load();
        }
        catch (ApiException e) { BillSaid = e.Message; }
        finally { SavingBill = false; }
    }

    // Moves the selection a step through the list on view, clamped at either end.
    public async Task Step(int by)
    {
        if (OnPurchases)
        {
            if (Purchases.Count == 0) return;
            // In purchases the selection is the bill last picked while it is from the shown supplier,
            // else that supplier's first bill. Stepping moves from that bill, not from the supplier.
            var i = Item is null ? -1 : pickedBill?.Bill.SupplierId == Item.Id && Purchases.Contains(pickedBill) ? Purchases.IndexOf(pickedBill)
                : Purchases.ToList().FindIndex(b => b.Bill.SupplierId == Item.Id);
            // With nothing selected the first entry is picked; otherwise the step is clamped, so
            // stepping past either end stays on the end entry.
            var j = Math.Clamp(i < 0 ? 0 : i + by, 0, Purchases.Count - 1);
            await PickBill(Purchases[j]);
            return;
        }
        if (Rows.Count == 0) return;
        var k = Item is null ? -1 : Rows.ToList().FindIndex(r => r.Item.Id == Item.Id);
        var n = Math.Clamp(k < 0 ? 0 : k + by, 0, Rows.Count - 1);
        await Pick(Rows[n]);
    }

    // A blank or unreadable field counts as nothing.
    internal static double Number(string s)
        => double.TryParse((s ?? "").Trim().TrimStart('₹').Replace(",", ""), NumberStyles.Float, Inv, out var n) && n > 0 ? n : 0;

    // A bill's day, with the year left off for this year.
    internal static string DayText(string iso)
    {
        if (string.IsNullOrWhiteSpace(iso)) return "";
        var d = Fmt.InIst(Fmt.At(iso));
        // The year is shown only when the bill falls outside the current year as Fmt.InIst gives
        // it, so a bill from this year reads like "5 Mar".
        return d.ToString(d.Year == Fmt.InIst(DateTimeOffset.UtcNow).Year ? "d MMM" : "d MMM yyyy", Inv);
    }

    /// <summary>
    /// Any unknown or empty method shows as Cash.
    /// </summary>
    internal static string MethodText(string m) => m switch { "upi" => "UPI", "bank" => "Bank", "card" => "Card", "credit" => "Credit", _ => "Cash" };
}
