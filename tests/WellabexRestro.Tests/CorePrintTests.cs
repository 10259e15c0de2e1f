/*
 * Tests the print path, from bill to paper. Receipt turns a bill, a payment slip or a KOT into
 * blocks in a chosen design. PrinterText lays blocks out as fixed-width lines for text-mode
 * printers and hands back as pictures the blocks it can't print as text. EscPos turns dot bitmaps
 * or text lines into printer bytes, adding feed, cut, copies and drawer. The Bill helper builds
 * totals through BillMath the way the till does, and Text flattens blocks to strings so that
 * layouts can be compared as text.
 */
using Wellabex.Restro.Core;
using Xunit;
using static Wellabex.Restro.Core.Receipt;

namespace Wellabex.Restro.Tests;

/// Receipts as blocks, their text for text-mode printers, and the ESC/POS bytes sent.
public class CorePrintTests
{
    /// <summary>
    /// Having a GSTIN, phone and UPI id brings up the tax-invoice, SAC and UPI lines.
    /// </summary>
    static readonly Outlet Cafe = new() { Name = "Cafe", Gstin = "29ABCDE", Phone = "98300", Upi = "cafe@okaxis" };

    /// 2 x Tea (Masala) + Ginger at 100 on table 4, order 7, GST at 5%, billed at 12:00 IST.
    static BillTotals Bill(string mode, double service = 0, Payment? pay = null, string kind = "dine")
    {
        List<OrderLine> lines = [new() { Item = "t", Name = "Tea", Variant = "Masala", Addons = ["Ginger"], Qty = 2, Price = 100 }];
        // Rows carry only quantity and price, so the outlet's 5% applies: 200 food and 10 tax when
        // exclusive.
        var b = BillMath.BillOf(lines.Select(l => new BillMath.Row(l.Qty, l.Price)), mode, 5, servicePct: service);
        // GroupLines fills the display lines the receipt prints.
        b.Lines = BillMath.GroupLines(lines);
        (b.BillNo, b.Kind, b.TableNo, b.OrderNo, b.Payment, b.At) = ("A0042", kind, 4, 7, pay, "2025-08-17T06:30:00.000Z");
        return b;
    }

    /// Each block as one readable string.
    static List<string> Text(IEnumerable<Block> blocks) => [.. blocks.Select(b => b switch
    {
        Line l => l.Text,
        Pair p => $"{p.Left} = {p.Right}",
        Item i => $"{i.Name} / {i.Extra} / {i.Calc} / {i.Amount}",
        Cols c => string.Join(",", c.Cells),
        Qr q => "QR " + q.Text,
        Logo => "LOGO",
        Rule => "---",
        _ => "",
    })];

    // ---- Receipt ----

    [Fact]
    public void Bill_ClassicIsATaxInvoiceWithSlabRowsAndChange()
    {
        // Exclusive gives 200 + 10 = 210; 500 received leaves 290 change. Logo bytes put a LOGO
        // block first.
        var t = Text(Receipt.Bill("classic", Cafe, Bill("exclusive", pay: new() { Received = 500, Change = 290 }), "", "", logo: [1]));
        Assert.Equal("LOGO", t[0]);
        // The UTC time 06:30 prints as 12:00, with the date in the same local time.
        Assert.Equal(["Cafe", "Ph 98300", "GSTIN 29ABCDE", "TAX INVOICE", "Bill A0042 = 17 Aug 2025", "Table 4 = 12:00",
                      "Tea (Masala) / + Ginger / 2 x 100.00 / 200.00", "Food = 200.00", "Taxable value = 200.00",
                      "CGST 2.5% = 5.00", "SGST 2.5% = 5.00", "TOTAL = ₹210.00", "Paid by Cash", "Received 500.00  Return 290.00",
                      "Thank you. Visit again.", "Billed on Wellabex Restaurant Billing"],
                     t.Where(s => s is not ("" or "---" or "LOGO" or "Item = Amount")));
    }

    [Fact]
    public void Bill_GstDesignIsABillOfSupplyWithoutAGstin()
    {
        var t = Text(Receipt.Bill("gst", Cafe, Bill("exclusive"), "", ""));
        // With a GSTIN the gst design shows the SAC line and a slab table; without one it becomes
        // a bill of supply with neither line.
        Assert.Contains("SAC 996331 · Restaurant service", t);
        Assert.Equal(["GST,Taxable,CGST,SGST", "5%,200.00,5.00,5.00", "Total,200.00,5.00,5.00"], t.Where(s => s.Contains(',')));
        var plain = Text(Receipt.Bill("gst", new Outlet { Name = "Cafe" }, Bill("exclusive"), "", ""));
        Assert.Contains("BILL OF SUPPLY", plain);
        Assert.DoesNotContain(plain, s => s.StartsWith("SAC") || s.StartsWith("GSTIN"));
    }

    [Fact]
    public void Bill_InclusiveShowsTaxInsideAndTheGstOnService()
    {
        // 200 holds 190.48 + tax; 10% service is 19.05 and its GST 0.95; total 220.
        var t = Text(Receipt.Bill("classic", Cafe, Bill("inclusive", 10), "", ""));
        // Service is 10% of 190.48 = 19.05, and its GST is 0.95. The tax held inside is 5% of
        // 209.53 = 10.48, split into 5.24 and 5.24.
        Assert.Equal(["Food = 200.00", "Service charge 10% = 19.05", "GST on service charge = 0.95", "TOTAL = ₹220.00",
                      "Prices include GST: CGST 5.24, SGST 5.24"],
                     t.Where(s => s.StartsWith("Food") || s.Contains("GST") && !s.StartsWith("GSTIN") || s.StartsWith("Service") || s.StartsWith("TOTAL")));
    }

    [Fact]
    public void Bill_CompactAndTokenKeepToTheirShortForms()
    {
        // A part-paid credit bill: 50 paid by UPI and 160 still owing.
        var credit = new Payment { Method = "split", Due = 160, Splits = [new() { Method = "upi", Amount = 50 }, new() { Method = "credit", Amount = 160 }] };
        var c = Text(Receipt.Bill("compact", Cafe, Bill("none", pay: credit), "", ""));
        Assert.Contains("A0042 · Table 4 = 17 Aug 2025 12:00", c);
        Assert.Contains("2 x Tea (Masala) + Ginger = 200.00", c);
        Assert.DoesNotContain("Food = 200.00", c);                   // nothing between food and total
        // The credit part is shown as the amount still to pay.
        Assert.Equal(["Paid now: UPI 50.00", "Udhaar — to pay 160.00"], c.Where(s => s.StartsWith("Paid") || s.StartsWith("Udhaar")));
        Assert.Contains("Paid by UPI", Text(Receipt.Bill("compact", Cafe, Bill("none", pay: new() { Method = "upi" }), "", "")));
        var t = Text(Receipt.Bill("token", Cafe, Bill("none", kind: "takeaway"), "", ""));
        // The takeaway token shows the order number as its main line.
        Assert.Equal(["ORDER", "7", "Please wait for your number"], t.Where(s => s is "ORDER" or "7" || s.StartsWith("Please")));
    }

    [Fact]
    public void Due_AsksForPaymentWithTheUpiCode()
    {
        var b = Bill("exclusive", kind: "counter");
        // A UPI payload adds a QR code and the outlet's UPI id; without one no QR is drawn.
        var t = Text(Receipt.Due("classic", Cafe, b, "Quick bill #7", "", pay: "upi://x"));
        Assert.Contains("TO PAY = ₹210.00", t);
        Assert.Single(t, s => s.StartsWith("Order 7 = "));          // counter bills are named by order number
        Assert.Equal(["Scan to pay ₹210.00 by UPI", "QR upi://x", "cafe@okaxis"], t.SkipWhile(s => !s.StartsWith("Scan")).Take(3));
        Assert.DoesNotContain(Text(Receipt.Due("classic", Cafe, b, "", "")), s => s.StartsWith("QR"));
    }

    [Fact]
    public void KotTicket_ListsDishesForTheStation()
    {
        var k = new Kot { No = 3, Kind = "dine", TableNo = 4, Station = "bar", By = "Asha", At = "2025-08-17T06:30:00Z",
            Lines = [new() { Name = "Tea", Variant = "Masala", Qty = 2, Addons = ["Ginger"], Notes = "less sugar" }, new() { Name = "Bun" }] };
        // The station is capitalised, add-ons and notes are indented, and the count sums
        // quantities: 2 + 1 = 3.
        Assert.Equal(["KOT 3", "Table 4  ·  12:00", "Bar  ·  Asha", "---", "2 x Tea (Masala)", "   + Ginger", "   ** less sugar **",
                      "1 x Bun", "---", "3 items"], Text(Receipt.KotTicket(k)));
    }

    // ---- PrinterText ----

    [Fact]
    public void Lines_LayBlocksOutToThePaperWidth()
    {
        // 384 dots give 32 columns and 576 give 48, 12 dots each; 512 gives 42 because the
        // fraction is dropped.
        Assert.Equal((32, 42, 48), (PrinterText.ColsOf(384), PrinterText.ColsOf(512), PrinterText.ColsOf(576)));
        var qr = new Qr("upi://x");
        var t = PrinterText.Lines([new Pair("Food", "₹200.00"), new Rule(), new Item("Tea", "+ Ginger", "2 x 100.00", "200.00"),
                                   new Line("Cafe Coffee Day Express", Align.Center, Size.Big), new Line("हिंदी"), qr], 32);
        // Pairs right-align to 32: 4 + 19 + 9. ₹ becomes "Rs.". Item amounts fill the last line: 2
        // + 10 + 14 + 6. Big type wraps at 16.
        Assert.Equal(["Food" + new string(' ', 19) + "Rs.200.00", new string('-', 32), "Tea", "  + Ginger", "  2 x 100.00" + new string(' ', 14) + "200.00",
                      "Cafe Coffee Day", "Express", "", ""], t.Select(l => l.Text));   // big type holds 16 a line
        // Hindi text and the QR code can't be printed as text, so they come back as blank lines
        // carrying the block as Pic.
        Assert.Equal([null, null, null, null, null, null, null, new Line("हिंदी"), (Block)qr], t.Select(l => l.Pic));  // unprintable goes as a picture
    }

    [Fact]
    public void Lines_FitBigPairsAndColumnsExactly()
    {
        var t = PrinterText.Lines([new Pair("TOTAL", "₹210.00", Size: Size.Big), new Pair("TOTAL", "₹1,23,456.00", Size: Size.Big),
                                   new Cols(["GST", "Taxable", "CGST", "SGST"], [.18, .30, .26, .26])], 32);
        // "TOTAL  Rs.210.00" fits 16 characters of big type. The longer total falls back to Tall
        // across the full 32: 5 + 13 + 14. The columns also fill exactly 32.
        Assert.Equal([("TOTAL  Rs.210.00", Size.Big), ("TOTAL" + new string(' ', 13) + "Rs.1,23,456.00", Size.Tall),
                      ("GST    Taxable    CGST      SGST", Size.Normal)], t.Select(l => (l.Text, l.Size)));
    }

    // ---- EscPos ----

    static Dots Blank(int w, int h) => new() { Width = w, Height = h, Rows = new byte[w / 8 * h] };
    /// <summary>
    /// Counts every position where the pattern occurs, overlaps included.
    /// </summary>
    static int Count(byte[] hay, params byte[] needle) =>
        Enumerable.Range(0, hay.Length - needle.Length + 1).Count(i => hay.AsSpan(i, needle.Length).SequenceEqual(needle));

    [Fact]
    public void BitsOf_InksDarkOpaquePixelsOnly()
    {
        // Eight opaque white RGBA pixels, four bytes each.
        byte[] px = [.. Enumerable.Repeat((byte)255, 32)];
        void Set(int i, byte v, byte a) { px[i * 4] = px[i * 4 + 1] = px[i * 4 + 2] = v; px[i * 4 + 3] = a; }
        Set(0, 0, 255); Set(1, 0, 0); Set(2, 170, 255); Set(3, 160, 255);   // black, clear, light grey, dark grey
        // Bits run from the left: black sets 0x80 and dark grey 0x10, giving 0x90. Transparent and
        // light grey stay blank.
        Assert.Equal(0x90, EscPos.BitsOf(px, 8, 1, 32).Rows[0]);
        // A width of 12 isn't a whole number of bytes and is refused.
        Assert.Throws<ArgumentException>(() => EscPos.BitsOf(new byte[48], 12, 1, 48));
        // The explicit 500 comes out as 496, a multiple of eight.
        Assert.Equal((384, 576, 496), (EscPos.DotsOf(58), EscPos.DotsOf(80), EscPos.DotsOf(80, 500)));
    }

    [Fact]
    public void Trim_KeepsEightBlankRowsBelowTheInk()
    {
        var d = Blank(8, 30);
        // At width 8 each row is one byte; a blank image keeps just the 8 rows of air.
        Assert.Equal(8, EscPos.Trim(d).Height);                   // a blank roll keeps only the air
        d.Rows[2] = 0xFF;
        // Ink in row 2 keeps rows 0 to 2 plus 8 more: 11.
        Assert.Equal(11, EscPos.Trim(d).Height);
        d.Rows[28] = 1;
        // Ink in row 28 would need 37 rows, which is capped at the image's 30.
        Assert.Equal(30, EscPos.Trim(d).Height);
    }

    [Fact]
    public void Commands_SendTheImageInBandsThenFeedAndCut()
    {
        // The 300 rows go in bands of 255 and 45.
        var bytes = EscPos.Commands(Blank(8, 300), drawer: true);
        Assert.Equal([0x1B, 0x40, 0x1B, 0x70, 0, 25, 250, 0x1B, 0x61, 0, 0x1D, 0x76, 0x30, 0, 1, 0, 255, 0], bytes[..18]);
        // The second band header sits at 273: 18 bytes of header plus 255 data rows.
        Assert.Equal([0x1D, 0x76, 0x30, 0, 1, 0, 45, 0], bytes[273..281]);
        Assert.Equal([0x1B, 0x64, 3, 0x1D, 0x56, 66, 0], bytes[^7..]);
        // 273 + 8 + 45 + 7 trailing bytes = 333.
        Assert.Equal(333, bytes.Length);
        var many = EscPos.Commands(Blank(8, 1), copies: 12, drawer: true);
        // Twelve copies are held to 9, and the drawer opens only once.
        Assert.Equal((9, 1), (Count(many, 0x1B, 0x40), Count(many, 0x1B, 0x70)));   // at most 9, drawer once
        Assert.Equal(EscPos.Drawer(), bytes[..7]);
    }

    [Fact]
    public void Commands_EscStarSendsTwentyFourRowStrips()
    {
        var d = Blank(8, 30);
        d.Rows[0] = 0x80;    // x 0, y 0
        d.Rows[25] = 0x01;   // x 7, y 25
        var o = EscPos.Commands(d, feed: 0, cut: false, command: "escstar")[5..];   // after ESC @, ESC a 0
        // Two strips of 24 rows, each taking 5 header bytes, 8 columns × 3 bytes and one more
        // byte, plus 6 setup bytes and 2 at the end: 68.
        Assert.Equal(68, o.Length);
        Assert.Equal([0x1B, 0x61, 0, 0x1B, 0x33, 24, 0x1B, 0x2A, 33, 8, 0, 0x80], o[..12]);
        Assert.Equal([0x1B, 0x2A, 33, 8, 0], o[36..41]);
        // Row 25 is row 1 of the second strip, so column 7's first byte has 0x40 set.
        Assert.Equal(0x40, o[41 + 7 * 3]);
        Assert.Equal([0x1B, 0x32], o[^2..]);
    }

    [Fact]
    public void TextJob_StylesEachLineAndPaintsPicturesOnce()
    {
        var painted = 0;
        var lines = new List<TLine> { new("Hi", Align.Center, true, Size.Big), new("", Pic: new Qr("x")) };
        Dots Paint(Block _) { painted++; var d = Blank(8, 1); d.Rows[0] = 0xAA; return d; }
        var bytes = EscPos.TextJob(lines, Paint, cut: false, feed: 0);
        // Each line sets its alignment, bold and size, then resets them; the picture line sends
        // Paint's bitmap as a raster image.
        Assert.Equal([0x1B, 0x40, 0x1B, 0x61, 1, 0x1B, 0x45, 1, 0x1D, 0x21, 0x11, (byte)'H', (byte)'i', 0x0A,
                      0x1D, 0x21, 0, 0x1B, 0x45, 0, 0x1B, 0x61, 0, 0x1D, 0x76, 0x30, 0, 1, 0, 1, 0, 0xAA,
                      0x1D, 0x21, 0, 0x1B, 0x45, 0, 0x1B, 0x61, 0], bytes);
        painted = 0;
        // Three copies give three resets, but the picture is painted only once and reused.
        Assert.Equal(3, Count(EscPos.TextJob(lines, Paint, copies: 3), 0x1B, 0x40));
        Assert.Equal(1, painted);
    }
}
