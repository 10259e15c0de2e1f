using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows.Media.Imaging;
using Wellabex.Restro.Core;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Wellabex.Restro.Desktop.ViewModels;

/// <summary>
/// The right pane of a table bill: service charge, discount, totals breakdown, and "how is it being
/// paid" — which completes the settlement.
///
/// The discount rule comes from the owner's signed-in user; the API enforces it regardless, so the
/// panel simply never lets an impossible figure be typed. Cash is the default on purpose — it is the
/// most common payment, it skips the Alt keystroke, and Enter (settle) natural from the cash box.
/// </summary>
internal sealed partial class PayVM : ObservableObject
{
    private readonly OrderVM owner;

    public ObservableCollection<SumRow> Sums { get; } = new();
    public ObservableCollection<OfferChip> Offers { get; } = new();

    /// <summary>Quick buttons for the cash box: round amounts a little above the bill (₹50, ₹100, ₹500…).</summary>
    public ObservableCollection<string> Tenders { get; } = new();

    public bool HasService { get; }
    public string ServiceWords { get; }

    /// <summary>
    /// Whether a bill will print on "Settle" — decides the button's words, so the cashier knows.
    /// Follows the switch the waiter sets in Settings → Printers, so "Bill printer" shows the bill
    /// goes to it. A manager can still settle with it off (below).
    /// </summary>
    public bool Prints => Hub.I.Prefs.AutoBill && Hub.I.Prefs.BillReady;

    public bool HasUpi => Upi.Valid(Hub.I.Me?.Outlet?.Upi ?? "");
    public bool CanCredit => Hub.I.Me?.Can("payments") == true;     // see the Pay button (Alt+5)

    /// <summary>The method row has four buttons until the owner switches udhaar ON — then five
    /// (Cash · UPI · Card · Split · Credit), and the columns follow.</summary>
    public int MethodColumns => CanCredit ? 5 : 4;

    /// <summary>The way of payment being chosen is udhaar — switches the right pane to the slip.</summary>
    public bool OnCredit => Method == "credit";

    /// <summary>The signed-in user's discount limit in %; null when there is none.</summary>
    public double? DiscountMax => Hub.I.Me?.DiscountMax;
    /// <summary>
    /// Null means no limit, so only an explicit 0 disables discount.
    /// </summary>
    public bool CanDiscount => DiscountMax != 0;
    public string DiscountHint => DiscountMax switch
    {
        null => "Discount  (Alt+D)",
        0 => "No discount for your login",
        double m => "Discount  (Alt+D) · up to " + Fmt.Pct(m) + "%",
    };

    [ObservableProperty, NotifyPropertyChangedFor(nameof(TotalText), nameof(Change), nameof(UpiPart), nameof(SettleText), nameof(CanSettle), nameof(OwedText))] private BillTotals? bill;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanSettle))] private bool quoting;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanSettle))] private bool settling;
    [ObservableProperty] private BitmapSource? qr;

    // ── how the table is paid ───────────────────────────────────────────────────────────────────────
    //              cash         — paid at the counter                                   (paper + change box)
    //              upi          — a QR for its amount
    //              card         — bank terminal (no gateway wired)
    //              split        — cash + upi
    //              credit       — udhaar; a part may be paid now by cash, UPI or card.
    //
    // The quote works even with nothing printed, so print OFF still gives the waiter the numbers.
    private readonly System.Windows.Threading.DispatcherTimer again = new() { Interval = TimeSpan.FromMilliseconds(350) };

    [ObservableProperty, NotifyPropertyChangedFor(nameof(Change), nameof(UpiPart), nameof(OnCredit), nameof(OwedText))] private string method = "cash";
    [ObservableProperty] private string error = "";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(OwedText))] private string paidNow = "";
    [ObservableProperty] private string paidWith = "cash";                                       // Credit: how the money down was taken — Cash / UPI / Card

    /// <summary>
    /// Udhaar owed is the bill less the money down, negative input counted as 0. Bill 900 with 300
    /// down shows 600 owed; 900 or more down shows the message, matching the check in Pay.
    /// </summary>
    public string OwedText => OnCredit && Bill is not null
        ? (Math.Max(0, Num(PaidNow)) is var a && a < Total ? "On udhaar: " + Fmt.Rupees(R2(Total - a))
                                                           : "That pays the whole bill — choose cash, UPI or card")
        : "";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Change))] private string received = "";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(UpiPart))] private string cashPart = "";

    [ObservableProperty] private string discountKind = "pct";   // pct | flat
    [ObservableProperty] private string discountText = "";
    [ObservableProperty] private bool serviceOn = true;                 // The guest's choice — off ⇒ no service charge
    [ObservableProperty] private string name = "", phone = "";

    // Preview of the bill as the slip is written — so the waiter sees how the discount, service charge
    // and round-off come out BEFORE settling.
    //
    // It runs through the same Printer.DueBlocks / BillBlocks the printer does, so the two cannot drift —
    // the printer just reads the blocks through its driver instead of into a bitmap.
    //   Due  — before paying.
    //   Bill — the bill with how it is being paid filled in: change, the parts of a split.
    [ObservableProperty] private BitmapSource? paper;
    private bool opening, goSoon;
    /// <summary>
    /// What is on screen in the other pane — switched IN PLACE, never a popup window. "" = none,
    /// "due" = the bill to hand the guest, "bill" = the same slip settled, showing how it is paid.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Looking), nameof(LookTitle), nameof(LookHint), nameof(LookNote))] private string look = "";

    public bool Looking => Look.Length > 0;
    public bool Opening => opening;

    public string LookTitle => Look == "due" ? "The bill to hand over, as it will print" : "The bill, as it will print";
    public string LookHint => Look     == "due" ? "Enter — print it   ·   Esc — back"
                            : Prints            ? "Enter — settle & print   ·   Esc — back to the dishes"
                            :                     "Enter — settle   ·   Esc — back to the dishes";
    public string LookNote => Look == "due"
        ? "Not paid yet — the guest pays from it (the UPI QR is for its amount)."
        : "The bill number is given as it is settled  ·  Alt+1 – 5 how it is paid  ·  Alt+D discount";

    public PayVM(OrderVM owner, Order order)
    {
        this.owner = owner;
        var o = Hub.I.Me?.Outlet;
        HasService = (o?.ServiceChargePct ?? 0) > 0;
        ServiceWords = "Service " + Fmt.Pct(o?.ServiceChargePct ?? 0) + "%";

        if (order.Customer is { } c) { Name = c.Name; Phone = c.Phone; }

        // Stop before quoting so one tick makes one quote; the timer stays off until Soon starts
        // it again.
        again.Tick += async (_, _) => { again.Stop(); await Quote(); };
        Soon();
    }

    /// <summary>A KOT, a cancellation or an item edit landed elsewhere — the bill is stale.</summary>
    public void OrderChanged() => Soon();

    /// <summary>The folio changed while the panel is open (a waiter adding dishes) — the bill must chase it.</summary>
    public void CartChanged() { OnPropertyChanged(nameof(TotalText)); OnPropertyChanged(nameof(SettleText)); OnPropertyChanged(nameof(CanSettle)); }

    /// <summary>
    /// Restarting the 350 ms timer on every keystroke debounces the quote: typing "15" in the
    /// discount box sends one request, not two.
    /// </summary>
    private void Soon() { again.Stop(); again.Start(); }

    partial void OnBillChanged(BillTotals? value) => Paint();
    partial void OnMethodChanged(string value) { Draw(); Paint(); }
    partial void OnPaidNowChanged(string value) => Paint();
    partial void OnPaidWithChanged(string value) => Paint();
    partial void OnReceivedChanged(string value) => Paint();
    partial void OnCashPartChanged(string value) { Draw(); Paint(); }
    partial void OnDiscountKindChanged(string value) => Soon();
    partial void OnDiscountTextChanged(string value) => Soon();
    partial void OnServiceOnChanged(bool value) => Soon();
    partial void OnNameChanged(string value) => Paint();
    partial void OnPhoneChanged(string value) => Paint();

    public async Task Quote()
    {
        // With no lines on the order there is nothing to quote, so the bill and breakdown are
        // cleared instead of calling the API.
        if (!owner.HasLines) { Bill = null; Sums.Clear(); return; }
        Quoting = true;
        try
        {
            // Pass the panel's choices: the discount kind and value, and 0 for the service charge
            // when the guest declined it (null leaves it standing).
            var b = await Hub.I.Api.Quote(owner.OrderId, DiscountKind, Num(DiscountText),
                HasService && !ServiceOn ? 0 : null);
            Bill = b; Error = ""; Fill(b);
        }
        catch (ApiException x) { Error = x.Message; }
        finally { Quoting = false; }
    }

    private void Fill(BillTotals q)
    {
        Sums.Clear();
        if (q.Discount > 0) Sums.Add(new($"Discount{(q.DiscountKind == "pct" ? " " + Fmt.Pct(q.DiscountValue) + "%" : "")}", "-" + Fmt.Amount(q.Discount)));
        if (q.ServiceCharge > 0) Sums.Add(new($"Service {Fmt.Pct(q.ServicePct)}%", Fmt.Amount(q.ServiceCharge)));

        // Two ways to collect GST:
        //   exclusive — "tax is extra, collected on top of the price": GST is added → its own line per rate, "GST 5%" etc.
        //   inclusive — "tax is inside the price": GST is NOT added → no GST line, only a note.
        // The subtotal is the item sales; they are taxable, not an addition.
        if (q.Mode == "exclusive") foreach (var r in q.ByRate) Sums.Add(new($"GST {Fmt.Pct(r.Rate)}%", Fmt.Amount(r.Tax)));
        if (q.Mode == "inclusive" && q.Tax > 0) Sums.Add(new("GST inside the prices", Fmt.Amount(q.Tax)));

        // Rounding offsets below half a paisa would show as 0.00, so they get no line.
        if (Math.Abs(q.RoundOff) >= 0.005) Sums.Add(new("Round off", Fmt.Amount(q.RoundOff)));

        Offers.Clear();
        var user = Hub.I.Me;
        // Offers shown depend on the food total meeting each offer's minimum, so re-quoting after
        // a discount can add or remove chips.
        foreach (var o in user?.Outlet?.Offers.Where(x => x.Active && q.Food >= x.MinBill) ?? Array.Empty<Offer>())
            Offers.Add(new(o, this));

        // Quick cash buttons: the round ₹ amounts a little above the bill.
        Tenders.Clear();
        // Ceiling first so a paisa total still suggests whole-rupee notes above it; 437.01 becomes
        // 438.
        var over = (int)Math.Ceiling(q.GrandTotal);
        // Each step s rounds the ceiling up to its next multiple: for a 437.40 bill, over is 438,
        // giving 450, 500, 500 and 2000; Distinct drops the repeat and Take(3) leaves 450, 500,
        // 2000. A bill already on a multiple (500) yields 500 itself, which the v > over filter
        // removes.
        foreach (var m in new[] { 50, 100, 500, 2000 }.Select(s => (over + s - 1) / s * s).Where(v => v > over).Distinct().Take(3))
            Tenders.Add(m.ToString(NumberFormatInfo.InvariantInfo));

        Draw();
        OnPropertyChanged(nameof(Change));
        OnPropertyChanged(nameof(UpiPart));
    }

    /// <summary>
    /// The UPI QR for whatever is owed through UPI — the whole bill on UPI, or its non-cash part when
    /// split, so the guest pays the right amount, to the owner's UPI id; none when UPI isn't in play
    /// or has nothing to pay.
    /// </summary>
    private void Draw()
    {
        var o = Hub.I.Me?.Outlet;
        // On a split the QR covers only what the cash part leaves: bill 1200 with 500 cash gives a
        // QR for 700. A cash part of 0, or one at or above the bill, gives amount 0 and so no QR.
        var amount = Method == "split" ? (Num(CashPart) > 0 && Num(CashPart) < Total ? R2(Total - Num(CashPart)) : 0) : Total;
        // Cash, card and credit never get a QR; Qr becomes null.
        var uri = Method is "upi" or "split" && amount > 0 ? Upi.Of(o, amount, owner.Title) : null;
        Qr = uri is null ? null : SlipPainter.QrPicture(uri, 330);
    }

    /// <summary>An offer was picked — its discount goes into the panel.</summary>
    public void UseOffer(Offer o)
    {
        // Any offer kind other than "pct" is treated as a flat amount.
        DiscountKind = o.Kind == "pct" ? "pct" : "flat";
        DiscountText = Fmt.Qty(o.Value);
    }

    // ── properties the view reads ───────────────────────────────────────────
    public double Total => Bill?.GrandTotal ?? 0;
    /// <summary>
    /// The bill's total, with "≈" while the cart holds dishes not yet on the quote: the quote is for the
    /// lines already on the order. Once the cart is empty the quote IS the bill and the ≈ goes away.
    /// </summary>
    public string TotalText => owner.HasCart ? "≈ " + owner.Total : Bill is null ? owner.Total : Fmt.Rupees(Total);
    public string SettleText => (Prints ? "Settle & print" : "Settle") + "  ·  "
        + (owner.HasCart || Bill is null ? owner.Total : Fmt.Rupees(Total)) + "   ⏎ Enter";
    public bool CanSettle => !Settling && (owner.HasCart || owner.HasLines);

    /// <summary>
    /// Enter while a slip is shown: the bill to hand over prints, the other settles. While the slip is
    /// still opening, Enter waits for it.
    /// </summary>
    public async Task Go()
    {
        // Enter pressed while Open is still awaiting the quote is remembered in goSoon and
        // replayed once the slip is up, so the keystroke is neither lost nor run against an empty
        // Look.
        if (opening) { goSoon = true; return; }
        switch (Look)
        {
            case "due": Look = ""; await PrintDue(); break;
            case "bill": await Pay(Prints); break;
        }
    }

    /// <summary>
    /// Show one slip of the table's bill in the right pane — "due" to hand the guest, "bill" as it will
    /// settle. The order is made ready for the bill and quoted first.
    /// </summary>
    public async Task Open(string what)
    {
        // Refuse a second Open while one is loading or a settlement is running, so Look is never
        // switched under a Pay in progress.
        if (opening || Settling) return;
        if (what == "due" && !Hub.I.Prefs.BillReady) { ShellVM.I.Say("Set up the bill printer first (Settings → Printers)."); return; }
        opening = true; goSoon = false; var shown = false;
        try
        {
            if (await owner.BeforeBill())
            {
                // A failed quote keeps the earlier Bill but says so in Error; that old bill is not shown.
                await Quote(); shown = Bill is not null && Error.Length == 0;
                if (shown) { Look = what; Paint(); }
            }
        }
        finally { opening = false; }
        // Read and clear goSoon before awaiting Go, so a second Enter during that Go is not
        // replayed twice.
        var soon = goSoon; goSoon = false;
        // Only replay when a slip actually appeared; if BeforeBill refused or the quote failed,
        // the remembered Enter is dropped.
        if (shown && soon) await Go();
    }

    /// <summary>Redraw what Open is showing — the quote moved while it was up (name, discount, a method).</summary>
    private void Paint()
    {
        // Nothing is drawn unless a slip is open and a quote exists, so the many change handlers
        // above are cheap when the pane is closed.
        if (!Looking || Bill is null) return;
        var o = Hub.I.Me?.Outlet; var p = Hub.I.Printer;
        var blocks = Look == "due" ? p.DueBlocks(o, Clone(Bill, Guest()), owner.Title) : p.BillBlocks(o, AsPaid(Bill), owner.Title);
        Paper = p.Picture(blocks, Hub.I.Prefs.Bill, bill: true);
    }

    /// <summary>
    /// A guest is attached only when a name or phone was typed; otherwise the slip keeps the
    /// order's customer.
    /// </summary>
    private OrderCustomer? Guest() => string.IsNullOrWhiteSpace(Name) && string.IsNullOrWhiteSpace(Phone) ? null
        : new OrderCustomer { Name = Name.Trim(), Phone = SignInVM.Digits(Phone) };

    /// <summary>How the choices so far would settle this bill — the slip shown after it, without asking the hub.</summary>
    private BillTotals AsPaid(BillTotals b)
    {
        var p = Clone(b, Guest());
        // The slip gets a dash as bill number and the current UTC time in round-trip format; the
        // real number is assigned when settling.
        p.BillNo = "—"; p.At = DateTimeOffset.UtcNow.ToString("o", CultureInfo.InvariantCulture);
        var cash = Num(Received); var part = Num(CashPart);
        p.Payment = Method switch
        {
            "cash" when cash >= b.GrandTotal => new Payment { Method = "cash", Received = cash, Change = R2(cash - b.GrandTotal) },
            "cash" => new Payment { Method = "cash" },
            "split" when part > 0 && part < b.GrandTotal => new Payment { Method = "split",
                Splits = new() { new() { Method = "cash", Amount = R2(part) }, new() { Method = "upi", Amount = R2(b.GrandTotal - part) } } },
            "credit" => CreditPayment(b.GrandTotal),
            _ => new Payment { Method = Method },
        };
        return p;
    }

    [RelayCommand] private void Way(string m) => Method = m;
    [RelayCommand] private void Tender(string n) => Received = n;
    [RelayCommand] private void Exact() => Received = "";
    [RelayCommand] private void CloseLook() => Look = "";

    /// <summary>Print the bill to hand over — fetches the figures, prints WITHOUT settling.</summary>
    [RelayCommand]
    public async Task PrintDue()
    {
        if (!Hub.I.Prefs.BillReady) { ShellVM.I.Say("Set up the bill printer first (Settings → Printers)."); return; }
        if (!await owner.BeforeBill()) return;
        await Quote();
        if (Bill is null) return;
        try
        {
            var b = Bill;
            if (!string.IsNullOrWhiteSpace(Name) || !string.IsNullOrWhiteSpace(Phone))
                b = Clone(Bill, new OrderCustomer { Name = Name.Trim(), Phone = SignInVM.Digits(Phone) });
            await Hub.I.Printer.Due(Hub.I.Me?.Outlet, b, owner.Title);
            ShellVM.I.Say(HasUpi ? "Bill printed with the UPI QR" : "Bill printed");
        }
        catch (Exception x) { ShellVM.I.Say(x.Message); }
    }

    /// <summary>A copy of the bill with the billing name/phone swapped in — for the roll being handed over.</summary>
    private static BillTotals Clone(BillTotals b, OrderCustomer? c)
    {
        // A round trip through JSON gives a separate copy, so setting Customer on it never touches
        // the quoted Bill.
        var x = Json.Read<BillTotals>(Json.Write(b)); if (c is not null) x.Customer = c; return x;
    }

    [RelayCommand] private Task Settle() => Pay(Prints);
    [RelayCommand] private Task SettleQuiet() => Pay(false);

    private async Task Pay(bool print)
    {
        if (Settling) return;
        Settling = true; Error = "";
        try
        {
            // Let the order get ready for the bill before finalizing.
            if (!await owner.BeforeBill()) return;
            // Re-quote just before paying so Total and the checks below use the latest discount
            // and service choice, not a stale debounced figure.
            await Quote();       // pick up anything typed but not yet quoted
            if (Bill is null) return;

            Payment p;
            switch (Method)
            {
                case "cash":
                    var got = Num(Received);
                    // An empty or zero box passes as exact cash; only a positive figure under the
                    // total is refused.
                    if (got > 0 && got < Total) { Error = "Cash received is less than " + Fmt.Rupees(Total); return; }
                    p = new() { Method = "cash", Received = got };
                    break;

                case "split":
                    var c = Num(CashPart);
                    // A split needs both parts positive: cash of 0 or the whole bill would leave
                    // one side empty.
                    if (c <= 0 || c >= Total) { Error = "Split: a cash part above 0 and below " + Fmt.Rupees(Total); return; }
                    p = new()
                    {
                        Method = "split",
                        Splits = new()
                        {
                            new() { Method = "cash", Amount = R2(c) },
                            new() { Method = "upi", Amount = R2(Total - c) },
                        },
                    };
                    break;

                case "credit":
                    // Udhaar is refused without a name of at least two characters and exactly ten
                    // phone digits, checked after trimming and stripping non-digits.
                    if (Name.Trim().Length < 2 || SignInVM.Digits(Phone).Length != 10)
                    { Error = "Udhaar needs the guest's name and 10-digit phone number (Alt+C)"; return; }
                    // Negative money down is clamped to 0 and rounded to paise before the
                    // comparison and before it is sent.
                    var now = Math.Max(0, R2(Num(PaidNow)));
                    if (now >= Total) { Error = "That pays the whole bill — choose cash, UPI or card"; return; }
                    p = new() { Method = "credit", PaidNow = now, PaidWith = PaidWith };
                    break;

                default:
                    p = new Payment { Method = Method };
                    break;
            }

            // The same discount and service arguments as Quote are passed, so what settles matches
            // what was quoted.
            var done = await Hub.I.Api.Settle(owner.OrderId, DiscountKind, Num(DiscountText),
                HasService && !ServiceOn ? 0 : null, p, new OrderCustomer { Name = Name.Trim(), Phone = SignInVM.Digits(Phone) });

            // Printing happens after the settlement succeeds; a print failure only reports and
            // never undoes the payment.
            if (print)
            {
                // The flag is true whenever the cashier took cash today: plain cash, the cash part
                // of a split, or cash money down on udhaar.
                var cash = Method == "cash" || Method == "split" || (Method == "credit" && PaidWith == "cash" && Num(PaidNow) > 0);
                try { await Hub.I.Printer.Bill(Hub.I.Me?.Outlet, done.Bill, owner.Title, cash); }
                catch (Exception x) { ShellVM.I.Say("Settled — not printed: " + x.Message + " (Bills → print again)"); }
            }

            // Clear the slip before PaidAndDone so the pane is not left showing a bill for a table
            // that has moved on.
            Look = "";   // back to the dishes, before the owner moves the table on
            owner.PaidAndDone(done.BillNo, done.Bill);
        }
        catch (ApiException x) { Error = x.Message; }
        finally { Settling = false; }
    }

    private Payment CreditPayment(double total)
    {
        var now = Math.Max(0, R2(Num(PaidNow)));
        // Money down between 0 and the total prints as a split of that method plus credit: 1000
        // with 400 by UPI gives UPI 400 and credit 600. Otherwise the whole bill is shown owed.
        return now > 0 && now < total
            ? new() { Method = "split", Splits = new() { new() { Method = PaidWith, Amount = now }, new() { Method = "credit", Amount = R2(total - now) } } }
            : new() { Method = "credit", Due = total };          // nothing taken today — the whole bill on credit
    }

    /// <summary>
    /// Parsing uses the invariant culture, so "." is the decimal point whatever the machine's
    /// settings; anything unreadable, including null, counts as 0.
    /// </summary>
    private static double Num(string s) => double.TryParse((s ?? "").Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0;

    /// <summary>Cash handed over minus the bill — what to give back.</summary>
    public string Change => Num(Received) is var x && x > 0 && Bill is not null
        ? x >= Total ? "Return " + Fmt.Rupees(x - Total) : Fmt.Rupees(Total - x) + " short"
        : "";

    /// <summary>The bit left over for UPI on a split.</summary>
    public string UpiPart => Num(CashPart) is var c && c > 0 && c < Total
        ? "UPI part " + Fmt.Rupees(R2(Total - c))
        : "The rest on UPI";

    /// <summary>
    /// Rounding away from zero to 2 places keeps rupee amounts to whole paise: 12.345 becomes
    /// 12.35.
    /// </summary>
    private static double R2(double v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);
}
