/*
 * Builds printer-neutral receipt content as ordered lists of Block records: customer bills in four
 * designs, a bill printed before payment with an optional QR code, and a kitchen order ticket.
 * Bill picks a design by key and falls back to Classic for unknown keys, and each design puts the
 * shared pieces (Head, Meta, Items, Sums, Inside, PaymentLines, End) in its own order. A Look
 * record switches optional sections on or off, and Look.All stands in when callers pass null.
 * Money, quantity and percentage text goes through Fmt, so a renderer only decides widths, fonts
 * and wrapping. A single Rule instance, R, serves every dashed rule.
 */
namespace Wellabex.Restro.Core;

/// <summary>
/// Bill and kitchen-ticket content, width-free. The layout decides the character count.
/// </summary>
public static class Receipt
{
    public enum Align { Left, Center, Right }

    /// <summary>
    /// Tall and Big print larger than a Normal line.
    /// </summary>
    public enum Size { Normal, Tall, Big }

    /// <summary>
    /// Abstract base that lets every kind of content sit in one List&lt;Block&gt;; each builder
    /// returns such a list in print order.
    /// </summary>
    public abstract record Block;
    public sealed record Line(string Text, Align Align = Align.Left, Size Size = Size.Normal, bool Bold = false, bool Muted = false) : Block;
    public sealed record Pair(string Left, string Right, bool Bold = false, Size Size = Size.Normal, bool Muted = false) : Block;
    /// <summary>
    /// Every field is already formatted text: Name carries the variant, Extra joins add-ons and
    /// notes, Calc is "qty x price" and Amount is the line total.
    /// </summary>
    public sealed record Item(string Name, string Extra, string Calc, string Amount) : Block;
    /// <summary>
    /// Cells and Weights pair up by index, so a row needs one weight per cell; the GST summary
    /// passes four of each.
    /// </summary>
    public sealed record Cols(IReadOnlyList<string> Cells, IReadOnlyList<double> Weights, bool Bold = false) : Block;

    /// <summary>
    /// A dashed rule.
    /// </summary>
    public sealed record Rule : Block;

    /// <summary>
    /// A blank feed, measured in lines.
    /// </summary>
    public sealed record Gap(double Lines = 0.6) : Block;

    /// <summary>
    /// The shop mark, printed at the top of the bill.
    /// </summary>
    public sealed record Logo(byte[] Image) : Block;

    /// <summary>
    /// A UPI payment code for the customer to scan.
    /// </summary>
    public sealed record Qr(string Text, double Share = .62) : Block;

    /// <summary>
    /// Every flag defaults to on except By, so the "Billed by" line appears only when asked for; an
    /// empty Tagline adds no line.
    /// </summary>
    public sealed record Look(
        string Tagline = "", bool Address = true, bool Phone = true, bool Fssai = true,
        bool Customer = true, bool Notes = true, bool Change = true, bool By = false)
    {
        /// <summary>
        /// Used whenever a caller passes no Look, so By stays off in that case.
        /// </summary>
        public static readonly Look All = new();
    }

    /// <summary>
    /// Column shares for the GST summary in the order rate, taxable, CGST, SGST; they add up to
    /// 1.0.
    /// </summary>
    private static readonly double[] GstWeights = [.18, .30, .26, .26];

    /// <summary>
    /// Keys match the switch in Bill; any other key prints the Classic layout.
    /// </summary>
    public static readonly IReadOnlyList<(string Key, string Label)> Designs = [
        ("classic", "Classic"), ("compact", "Compact"), ("gst", "GST invoice"), ("token", "Token")];

    // Every design formats money, quantities and percentages the same way.
    private static string Amt(double v) => Fmt.Amount(v);
    private static string Q(double v) => Fmt.Qty(v);
    private static string P(double v) => Fmt.Pct(v);
    /// <summary>
    /// Treats null, empty and whitespace-only text alike, so a field holding only spaces prints
    /// nothing.
    /// </summary>
    private static bool Blank(string? s) => string.IsNullOrWhiteSpace(s);

    /// <summary>
    /// The shared dashed rule.
    /// </summary>
    private static readonly Rule R = new();

    /// <summary>
    /// A variant "Large" becomes " (Large)", which is appended straight after an item name; a blank
    /// variant adds nothing.
    /// </summary>
    private static string Variant(string? v) => Blank(v) ? "" : $" ({v})";

    /// <summary>
    /// The logo is inserted at index 0 only after the design is built, so it prints above the shop
    /// name in every design.
    /// </summary>
    public static List<Block> Bill(string design, Outlet? o, BillTotals b, string title, string footer, byte[]? logo = null, Look? look = null)
    {
        var lk = look ?? Look.All;
        var body = design switch
        {
            "compact" => Compact(o, b, title, footer, lk),
            "gst" => GstInvoice(o, b, title, footer, lk),
            "token" => Token(o, b, title, footer, lk),
            _ => Classic(o, b, title, footer, lk),
        };
        if (logo != null) body.Insert(0, new Logo(logo));
        return body;
    }

    /// <summary>
    /// GST wording needs both a tax mode other than "none" and a non-blank GSTIN; a null outlet
    /// counts as having no GSTIN.
    /// </summary>
    private static bool GstOn(Outlet? o, BillTotals b)
        => b.Mode != "none" && !Blank(o?.Gstin);

    /// <summary>
    /// Blank(null) is true, so o is non-null whenever the name branch runs; a missing name prints
    /// "Bill".
    /// </summary>
    private static string NameOf(Outlet? o) => Blank(o?.Name) ? "Bill" : o!.Name;

    /// <summary>
    /// The name, tagline, phone and GSTIN lines appear whatever full is; full adds only the address
    /// and FSSAI lines.
    /// </summary>
    private static List<Block> Head(Outlet? o, BillTotals b, bool full, Look lk)
    {
        var blocks = new List<Block>
        {
            new Line(NameOf(o), Align.Center, Size.Big, Bold: true),
        };
        if (Tagline(lk) is { } tl) blocks.Add(tl);
        if (full && lk.Address && !Blank(o?.Address)) blocks.Add(new Line(o!.Address, Align.Center, Muted: true));
        if (lk.Phone && !Blank(o?.Phone)) blocks.Add(new Line($"Ph {o!.Phone}", Align.Center));
        if (GstOn(o, b)) blocks.Add(new Line($"GSTIN {o!.Gstin}", Align.Center));
        if (full && lk.Fssai && !Blank(o?.Fssai)) blocks.Add(new Line($"FSSAI {o!.Fssai}", Align.Center, Muted: true));
        return blocks;
    }

    private static Line? Tagline(Look lk)
        => Blank(lk.Tagline) ? null : new Line(lk.Tagline.Trim(), Align.Center);

    /// <summary>
    /// Yields the customer line first, then the billed-by line, each only when its Look flag is on
    /// and there is text.
    /// </summary>
    private static IEnumerable<Block> Guest(BillTotals b, Look lk)
    {
        if (lk.Customer && CustomerLine(b.Customer) is { } one) yield return new Line(one, Muted: true);
        if (lk.By && !Blank(b.By)) yield return new Line($"Billed by {b.By}", Muted: true);
    }

    /// <summary>
    /// Counter bills get an empty label, an empty kind falls back to the caller's title, and other
    /// kinds get a table or order title built from the table and order numbers.
    /// </summary>
    private static string ForWhom(BillTotals b, string title)
        => b.Kind == "counter" ? ""
            : b.Kind == "" ? title
            : Names.OrderTitle(b.Kind, b.TableNo, b.OrderNo);

    /// <summary>
    /// Returns null when both name and phone are blank; otherwise the non-blank parts are joined by
    /// two spaces, so a bill with only a phone shows just the number.
    /// </summary>
    private static string? CustomerLine(OrderCustomer? c)
        => c == null || (Blank(c.Name) && Blank(c.Phone)) ? null
            : string.Join("  ", new[] { c.Name, c.Phone }.Where(s => !Blank(s)));

    /// <summary>
    /// Two pairs: bill number beside the date, then the order label beside the time.
    /// </summary>
    private static List<Block> Meta(BillTotals b, string title, Look lk)
    {
        var l = new List<Block>
        {
            new Pair($"Bill {b.BillNo}", Fmt.Day(b.At)),
            new Pair(ForWhom(b, title), Fmt.Time(b.At)),
        };
        l.AddRange(Guest(b, lk));
        return l;
    }

    /// <summary>
    /// Extra joins add-ons and notes with two spaces; add-ons cheese and mayo with the note "less
    /// spicy" give "+ cheese, + mayo  less spicy". Notes are left out when blank or when Look.Notes
    /// is off.
    /// </summary>
    private static IEnumerable<Block> Items(BillTotals b, Look lk)
        => b.Lines.Select(l =>
            new Item(l.Name + Variant(l.Variant),
                     string.Join("  ", new[] { l.Addons.Count > 0 ? string.Join(", ", l.Addons.Select(a => $"+ {a}")) : null,
                                 Blank(l.Notes) || !lk.Notes ? null : l.Notes }.Where(s => s != null)),
                     $"{Q(l.Qty)} x {Amt(l.Price)}",
                     Amt(l.Amount)));

    /// <summary>
    /// Packs a whole line into one string for narrow layouts: qty 2 of Tea, variant Large, add-on
    /// Ginger reads as the formatted 2, then " x Tea (Large) + Ginger".
    /// </summary>
    private static string OneLine(BillLine l)
        => $"{Q(l.Qty)} x {l.Name}{Variant(l.Variant)}" + (l.Addons.Count > 0 ? $" + {string.Join(", ", l.Addons)}" : "");

    /// <summary>
    /// Food always comes first. The discount label carries its percentage only for percent
    /// discounts. In exclusive mode each rate splits evenly, so a 5% rate lists CGST 2.5% and SGST
    /// 2.5%.
    /// </summary>
    private static List<Block> Sums(BillTotals b)
    {
        var l = new List<Block> { new Pair("Food", Amt(b.Food)) };
        if (b.Discount > 0) l.Add(new Pair("Discount" + (b.DiscountKind == "pct" ? $" {P(b.DiscountValue)}%" : ""), "-" + Amt(b.Discount)));
        if (b.ServiceCharge > 0) l.Add(new Pair($"Service charge {P(b.ServicePct)}%", Amt(b.ServiceCharge)));
        if (b.Mode == "exclusive")
        {
            l.Add(new Pair("Taxable value", Amt(b.Taxable), Muted: true));
            foreach (var r in b.ByRate)
            {
                l.Add(new Pair($"CGST {P(r.Rate / 2)}%", Amt(r.Cgst)));
                l.Add(new Pair($"SGST {P(r.Rate / 2)}%", Amt(r.Sgst)));
            }
        }
        else if (b.Mode == "inclusive" && b.ServiceCharge > 0)
        {
            // When tax applies only to the service charge, the rows above don't sum to the bill
            // by themselves. Show the remainder so the arithmetic ties out.
            double taxPortion = b.GrandTotal - b.RoundOff - (b.Food - b.Discount) - b.ServiceCharge;
            // The tax part is what remains of the total. Food 1000, Discount 100, Service 45,
            // RoundOff 0.25 and GrandTotal 947.50 leave 2.25. The 0.004 floor hides floating-point
            // leftovers.
            if (taxPortion > 0.004) l.Add(new Pair("GST on service charge", Amt(taxPortion)));
        }
        // Shown for a round-off of half a paisa or more in either direction, so a negative
        // adjustment prints too.
        if (Math.Abs(b.RoundOff) >= 0.005) l.Add(new Pair("Round off", Amt(b.RoundOff)));
        return l;
    }

    /// <summary>
    /// With no payment recorded, the list is empty.
    /// </summary>
    private static List<Block> PaymentLines(BillTotals b, Look lk)
    {
        var p = b.Payment; if (p == null) return new();
        // For a wholly credit payment the amount due is p.Due when positive, otherwise the grand
        // total. For a split it is the sum of the credit splits, so Cash 300 plus credit 647.50
        // prints "Paid now: Cash 300" and then "to pay 647.50".
        if (p.OnCredit)
        {
            // Name the credited part exactly; any part paid now is listed separately.
            double due = p.Method == "credit" ? (p.Due > 0 ? p.Due : b.GrandTotal)
                                              : p.Splits.Where(s => s.Method == "credit").Sum(s => s.Amount);
            var paid = p.Splits.Where(s => s.Method != "credit").ToList();
            var one = new List<Block>();
            if (paid.Count > 0) one.Add(new Line("Paid now: " + string.Join(" + ", paid.Select(s => $"{Fmt.Method(s.Method)} {Amt(s.Amount)}")), Align.Center));
            one.Add(new Line("Udhaar — to pay " + Amt(due), Align.Center, Bold: true, Size: Size.Normal));
            return one;
        }
        string method = "Paid by " + Fmt.Method(p.Method) +
            (p.Method == "split" ? ": " + string.Join(" + ", p.Splits.Select(s => $"{Fmt.Method(s.Method)} {Amt(s.Amount)}")) : "");
        var l = new List<Block> { new Line(method, Align.Center) };
        // The received/return line needs Look.Change on and a positive amount received.
        if (lk.Change && p.Received > 0)
            l.Add(new Line($"Received {Amt(p.Received)}  Return {Amt(p.Change)}", Align.Center, Muted: true));
        return l;
    }

    /// <summary>
    /// When the bill is GST-inclusive, the tax is already inside the prices, so it is shown as a
    /// note rather than added as rows.
    /// </summary>
    private static List<Block> Inside(BillTotals b)
    {
        // The negated test also skips the note for zero, negative or NaN tax.
        if (b.Mode != "inclusive" || !(b.Tax > 0)) return new List<Block>();
        return new List<Block> { new Line($"Prices include GST: CGST {Amt(b.Cgst)}, SGST {Amt(b.Sgst)}", Align.Center, Muted: true) };
    }

    /// <summary>
    /// The thank-you and the sign-off.
    /// </summary>
    private static List<Block> End(string footer) => new()
    {
        new Gap(),
        new Line(Blank(footer) ? "Thank you. Visit again." : footer, Align.Center, Bold: true),
        new Line("Billed on Wellabex Restaurant Billing", Align.Center, Muted: true),
    };

    /// <summary>
    /// Full header, then an item table with separate Calc and Amount columns, all sums, a large
    /// TOTAL, and payment and footer lines. The heading reads TAX INVOICE only when GstOn holds.
    /// </summary>
    private static List<Block> Classic(Outlet? o, BillTotals b, string title, string footer, Look lk)
    {
        var l = Head(o, b, full: true, lk);
        l.Add(R);
        l.Add(new Line(GstOn(o, b) ? "TAX INVOICE" : "BILL", Align.Center, Bold: true));
        l.AddRange(Meta(b, title, lk));
        l.Add(R);
        l.Add(new Pair("Item", "Amount", Bold: true));
        l.Add(R);
        l.AddRange(Items(b, lk));
        l.Add(R);
        l.AddRange(Sums(b));
        l.Add(R);
        l.Add(new Pair("TOTAL", "₹" + Amt(b.GrandTotal), Bold: true, Size: Size.Big));
        l.Add(R);
        l.AddRange(Inside(b));
        l.AddRange(PaymentLines(b, lk));
        l.AddRange(End(footer));
        return l;
    }

    /// <summary>
    /// Tall name and no address or FSSAI lines. Bill number and order label are joined with " · "
    /// and blank parts are dropped, so a counter bill shows only its number.
    /// </summary>
    private static List<Block> Compact(Outlet? o, BillTotals b, string title, string footer, Look lk)
    {
        var l = new List<Block> { new Line(NameOf(o), Align.Center, Size.Tall, Bold: true) };
        if (Tagline(lk) is { } tl) l.Add(tl);
        if (lk.Phone && !Blank(o?.Phone)) l.Add(new Line($"Ph {o!.Phone}", Align.Center));
        if (GstOn(o, b)) l.Add(new Line($"GSTIN {o!.Gstin}", Align.Center));
        l.Add(R);
        l.Add(new Pair(string.Join(" · ", new[] { b.BillNo, ForWhom(b, title) }.Where(s => !Blank(s))),
            $"{Fmt.Day(b.At)} {Fmt.Time(b.At)}"));
        l.Add(R);
        foreach (var it in b.Lines)
            l.Add(new Pair(OneLine(it), Amt(it.Amount)));
        l.Add(R);
        // Sums are skipped when there is no discount, no service charge and no exclusive tax; a
        // round-off row is then skipped too.
        if (b.Discount > 0 || b.ServiceCharge > 0 || b.Mode == "exclusive") l.AddRange(Sums(b));
        l.Add(new Pair("TOTAL", "₹" + Amt(b.GrandTotal), Bold: true, Size: Size.Tall));
        l.AddRange(Inside(b));
        // Credit payments get the full PaymentLines; any other payment shows only its method, with
        // no splits or change.
        if (b.Payment is { } p && p.OnCredit) l.AddRange(PaymentLines(b, lk));
        else if (b.Payment != null) l.Add(new Line($"Paid by {Fmt.Method(b.Payment.Method)}", Align.Center, Muted: true));
        l.Add(new Line(Blank(footer) ? "Thank you. Visit again." : footer, Align.Center));
        return l;
    }

    /// <summary>
    /// The heading falls back to BILL OF SUPPLY when GST is off, and the SAC line is added only
    /// when GstOn holds.
    /// </summary>
    private static List<Block> GstInvoice(Outlet? o, BillTotals b, string title, string footer, Look lk)
    {
        var l = Head(o, b, full: true, lk);
        l.Add(R);
        l.Add(new Line(GstOn(o, b) ? "TAX INVOICE" : "BILL OF SUPPLY", Align.Center, Bold: true));
        l.AddRange(Meta(b, title, lk));
        if (GstOn(o, b)) l.Add(new Line("SAC 996331 · Restaurant service", Muted: true));
        l.Add(R);
        l.Add(new Pair("Item", "Amount", Bold: true));
        l.Add(R);
        l.AddRange(Items(b, lk));
        l.Add(R);
        l.AddRange(Sums(b));
        l.Add(R);
        l.Add(new Pair("TOTAL", "₹" + Amt(b.GrandTotal), Bold: true, Size: Size.Big));
        l.Add(R);
        // The summary depends only on mode and rate rows, not on a GSTIN; its last row uses the
        // bill-level taxable, CGST and SGST totals.
        if (b.Mode != "none" && b.ByRate.Count > 0)
        {
            l.Add(new Line("GST summary", Align.Center, Bold: true));
            l.Add(new Cols(new[] { "GST", "Taxable", "CGST", "SGST" }, GstWeights, Bold: true));
            foreach (var r in b.ByRate)
                l.Add(new Cols(new[] { $"{P(r.Rate)}%", Amt(r.Taxable), Amt(r.Cgst), Amt(r.Sgst) }, GstWeights));
            l.Add(new Cols(new[] { "Total", Amt(b.Taxable), Amt(b.Cgst), Amt(b.Sgst) }, GstWeights, Bold: true));
            l.Add(R);
        }
        l.AddRange(PaymentLines(b, lk));
        l.AddRange(End(footer));
        return l;
    }

    /// <summary>
    /// Dine-in orders show "TABLE n" over "#orderNo"; every other kind shows "ORDER" over the bare
    /// order number. With no footer it prints a wait-for-your-number line.
    /// </summary>
    private static List<Block> Token(Outlet? o, BillTotals b, string title, string footer, Look lk)
    {
        var l = new List<Block> { new Line(NameOf(o), Align.Center, Size.Tall, Bold: true) };
        if (Tagline(lk) is { } tl) l.Add(tl);
        l.AddRange(new List<Block>
        {
            R,
            new Line(b.Kind == "dine" ? $"TABLE {b.TableNo}" : "ORDER", Align.Center, Bold: true),
            new Line(b.Kind == "dine" ? $"#{b.OrderNo}" : $"{b.OrderNo}", Align.Center, Size: Size.Big, Bold: true),
            new Line($"{Fmt.Day(b.At)}  {Fmt.Time(b.At)}  ·  {b.BillNo}", Align.Center, Muted: true),
            R,
        });
        l.AddRange(Items(b, lk));
        l.Add(R);
        if (b.Discount > 0 || b.ServiceCharge > 0 || b.Mode == "exclusive") l.AddRange(Sums(b));
        l.Add(new Pair("TOTAL", "₹" + Amt(b.GrandTotal), Bold: true, Size: Size.Big));
        l.AddRange(Inside(b));
        l.AddRange(PaymentLines(b, lk));
        l.Add(new Line(Blank(footer) ? "Please wait for your number" : footer, Align.Center, Bold: true));
        return l;
    }

    /// <summary>
    /// Printed before payment: the time comes from Fmt.NowIso instead of b.At, no bill number is
    /// shown, and Sums are always included. A non-null pay string becomes the QR code, with the
    /// outlet's UPI id under it when set.
    /// </summary>
    public static List<Block> Due(string design, Outlet? o, BillTotals b, string title, string footer, byte[]? logo = null, string? pay = null, Look? look = null)
    {
        var lk = look ?? Look.All;
        var blocks = new List<Block>();
        if (logo != null) blocks.Add(new Logo(logo));
        blocks.AddRange(Head(o, b, full: design != "compact" && design != "token", lk));
        blocks.Add(R);
        blocks.Add(new Line("BILL", Align.Center, Bold: true));
        string now = Fmt.NowIso();
        string who = ForWhom(b, title);
        // When ForWhom is blank, a positive order number gives "Order n"; otherwise the caller's
        // title is used.
        if (Blank(who)) who = b.OrderNo > 0 ? $"Order {b.OrderNo}" : title;
        blocks.Add(new Pair(who, $"{Fmt.Day(now)} {Fmt.Time(now)}"));
        blocks.AddRange(Guest(b, lk));
        blocks.Add(R);
        if (design == "compact")
            foreach (var it in b.Lines) blocks.Add(new Pair(OneLine(it), Amt(it.Amount)));
        else blocks.AddRange(Items(b, lk));
        blocks.Add(R);
        blocks.AddRange(Sums(b));
        blocks.Add(R);
        blocks.Add(new Pair("TO PAY", "₹" + Amt(b.GrandTotal), Bold: true, Size: Size.Big));
        blocks.Add(R);
        blocks.AddRange(Inside(b));
        if (pay != null)
        {
            blocks.Add(new Gap(.3));
            blocks.Add(new Line("Scan to pay ₹" + Amt(b.GrandTotal) + " by UPI", Align.Center, Bold: true));
            blocks.Add(new Qr(pay));
            if (!Blank(o?.Upi)) blocks.Add(new Line(o!.Upi!, Align.Center, Muted: true));
        }
        blocks.AddRange(End(footer));
        return blocks;
    }

    /// <summary>
    /// Carries no prices. Heading and time come first, then an optional station/by line, then each
    /// item in tall bold text with indented add-ons and starred notes.
    /// </summary>
    public static List<Block> KotTicket(Kot k)
    {
        var l = new List<Block>
        {
            new Line($"KOT {k.No}", Align.Center, Size.Big, Bold: true),
            new Line($"{k.Where}  ·  {Fmt.Time(k.At)}", Align.Center, Bold: true),
        };
        var who = string.Join("  ·  ", new[]
        {
            k.Station != "kitchen" && !Blank(k.Station) ? char.ToUpperInvariant(k.Station[0]) + k.Station[1..] : null,
            Blank(k.By) ? null : k.By,
        }.Where(s => s != null));
        if (!Blank(who)) l.Add(new Line(who, Align.Center, Muted: true));
        l.Add(R);
        foreach (var line in k.Lines)
        {
            l.Add(new Line($"{Q(line.Qty)} x {line.Name}{Variant(line.Variant)}", Bold: true, Size: Size.Tall));
            foreach (var a in line.Addons) l.Add(new Line($"   + {a}"));
            if (!Blank(line.Notes))
                l.Add(new Line($"   ** {line.Notes} **", Bold: true));
        }
        l.Add(R);
        // Adds up quantities, not lines, so 2 teas and 1 samosa give a count of 3.
        l.Add(new Line($"{Q(k.Lines.Sum(x => x.Qty))} items", Align.Center, Muted: true));
        return l;
    }
}
