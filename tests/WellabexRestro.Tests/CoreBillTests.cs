/*
 * Tests the bill maths and the offline order book the till falls back on when the server can't be
 * reached. The BillMath cases feed rows straight into BillOf and GroupLines and trace totals, tax
 * slabs and rounding. The OfflineOrders cases build a book through Book, whose delegates supply
 * the outlet, menu, staff name with discount limit, and owner on demand. Order opens an order
 * worth 200, so Settle always starts from a known total. Settled bills wait in an outbox that
 * NextToSend, Refused, RetryAll and Sent drive, while LearnSeries and Learn move the bill number
 * forward. Reopening the same file checks that all of this survives a restart.
 */
using Wellabex.Restro.Core;
using Xunit;

namespace Wellabex.Restro.Tests;

/// Bill maths and the offline order book, as the till uses them when the line is down.
public class CoreBillTests
{
    /// <summary>
    /// Compares to two decimal places, so money is checked to the paisa and any floating-point
    /// noise below that is ignored.
    /// </summary>
    static void Near(double want, double got) => Assert.Equal(want, got, 2);
    /// <summary>
    /// Asserts both that ApiException is thrown and its Code; these tests use 400 for input that
    /// can't be billed, 403 for a discount over the staff limit and 404 for an unknown or closed
    /// order or line.
    /// </summary>
    static void Refused(int code, Action a) => Assert.Equal(code, Assert.Throws<ApiException>(a).Code);

    // ---- BillMath ----

    [Fact]
    public void BillOf_ExclusiveSpreadsDiscountAndTaxesServiceAtEachSlab()
    {
        // 2 x 100 at the outlet's 5% and 1 x 200 at its own 18%; 10% off, 10% service.
        // Each slab: 200 -> 180 after discount -> 198 with service; tax 9.90 and 35.64.
        var b = BillMath.BillOf([new(2, 100), new(1, 200, 18)], "exclusive", 5, "pct", 10, 10);
        // Discount is 10% of 400 = 40; service is 10% of the discounted 360 = 36; taxable is 360 +
        // 36 = 396.
        Near(400, b.Food); Near(40, b.Discount); Near(36, b.ServiceCharge);
        // Tax is 9.90 + 35.64 = 45.54, halved into CGST and SGST of 22.77 each.
        Near(396, b.Taxable); Near(45.54, b.Tax); Near(22.77, b.Cgst); Near(22.77, b.Sgst);
        Near(442, b.GrandTotal); Near(0.46, b.RoundOff);   // 441.54 rounds up to 442
        Assert.Equal(("pct", 10.0), (b.DiscountKind, b.DiscountValue));
        // One row per slab, here in the order 5 then 18, with CGST half of each slab's tax.
        Assert.Equal([(5.0, 198.0, 9.9, 4.95), (18.0, 198.0, 35.64, 17.82)],
            b.ByRate.Select(r => (r.Rate, r.Taxable, r.Tax, r.Cgst)));
    }

    [Fact]
    public void BillOf_InclusiveCarvesTaxOutOfThePriceAndTaxesService()
    {
        // 105 holds 100 + 5% tax; 10% service on the 100 makes 110 taxable, 5.50 tax.
        var b = BillMath.BillOf([new(1, 105)], "inclusive", 5, servicePct: 10);
        // 105 / 1.05 = 100 is the base; service is 10% of that, so taxable is 110 and tax 5.50,
        // giving 115.50 before rounding.
        Near(10, b.ServiceCharge); Near(110, b.Taxable); Near(5.5, b.Tax);
        Near(116, b.GrandTotal); Near(0.5, b.RoundOff);   // 115.50 rounds half up
    }

    [Fact]
    public void BillOf_ClampsDiscountAndServiceAndDropsBadInput()
    {
        // A 150% discount is held to 100%, so nothing is left to pay.
        Near(0, BillMath.BillOf([new(1, 400)], "none", 5, "pct", 150).GrandTotal);     // at most 100%
        var flat = BillMath.BillOf([new(1, 400)], "none", 5, "amt", 500);
        // A flat 500 off is held to the 400 of food, and the kind stays "amt".
        Assert.Equal((400.0, 0.0, "amt"), (flat.Discount, flat.GrandTotal, flat.DiscountKind)); // at most the food
        // 25% service is held to 20% of 100 = 20.
        Near(20, BillMath.BillOf([new(1, 100)], "none", 5, servicePct: 25).ServiceCharge); // at most 20%
        // The unrecognised mode "gst" is reported as "none", and the -2 quantity adds nothing, so
        // only 100 remains, untaxed despite its own 18%.
        var odd = BillMath.BillOf([new(1, 100, 18), new(-2, 50)], "gst", 5);           // unknown mode: no tax
        Assert.Equal(("none", 100.0, 0.0), (odd.Mode, odd.GrandTotal, odd.Tax));        // negative qty counts 0
        // A NaN item rate falls back to the outlet's 5%, giving 5 tax on 100.
        Near(5, BillMath.BillOf([new(1, 100, double.NaN)], "exclusive", 5).Tax);        // NaN rate: outlet's
        Assert.Empty(BillMath.BillOf([new(1, 100, 0)], "exclusive", 5).ByRate);         // 0% has no slab row
    }

    [Fact]
    public void BillOf_RoundsHalfUpAndSplitsOddPaiseToCgst()
    {
        // Halves round towards positive infinity, so -0.125 becomes -0.12, not -0.13.
        Assert.Equal((0.13, -0.12), (BillMath.R2(0.125), BillMath.R2(-0.125)));   // exact halves go up
        // With round off, the grand total keeps its paise and RoundOff stays 0.
        var b = BillMath.BillOf([new(1, 1)], "exclusive", 5, round: false);   // tax 0.05
        // 0.05 tax can't split evenly; the odd paisa goes to CGST, giving 0.03 and 0.02.
        Assert.Equal((0.03, 0.02), (b.Cgst, b.Sgst));
        Assert.Equal((1.05, 0.0), (b.GrandTotal, b.RoundOff));
    }

    [Fact]
    public void GroupLines_MergesTheSameDishAndKeepsDifferentOnesApart()
    {
        // Every line costs 100 and has an empty Veg, so grouping is tested on item, name and
        // add-ons alone.
        OrderLine L(string item, string name, double qty, params string[] addons) =>
            new() { Item = item, Name = name, Qty = qty, Price = 100, Addons = [.. addons], Veg = "" };
        // The two Dal lines merge to qty 3. Pizza with add-ons a,b and b,a stays as two lines, so
        // add-on order counts. The two Teas with an empty item id still merge.
        var g = BillMath.GroupLines([L("d1", "Dal", 1), L("d1", "Dal", 2), L("p", "Pizza", 1, "a", "b"),
                                     L("p", "Pizza", 1, "b", "a"), L("", "Tea", 1), L("", "Tea", 1)]);
        Assert.Equal([("Dal", 3.0, 300.0), ("Pizza", 1, 100), ("Pizza", 1, 100), ("Tea", 2, 200)],
            g.Select(x => (x.Name, x.Qty, x.Amount)));
        // An empty Veg comes out of grouping as "veg".
        Assert.All(g, x => Assert.Equal("veg", x.Veg));
    }

    // ---- OfflineOrders ----

    static readonly MenuData Menu = new()
    {
        Items =
        [
            new Dish { Id = "pz", Name = "Pizza", Price = 200, GstRate = 18, Veg = "veg",
                       Variants = [new() { Name = "Small", Price = 150 }, new() { Name = "Large", Price = 250 }],
                       Addons = [new() { Name = "Cheese", Price = 30 }, new() { Name = "Olives", Price = 20 }] },
            new Dish { Id = "cf", Name = "Coffee", Price = 80, Station = "bar", Veg = "veg" },
        ],
    };

    /// <summary>
    /// The delegates are read at each use, so a test can change the owner by reassigning OwnerId or
    /// changing what it captures. Who gives the staff name and their maximum discount percent,
    /// where null means no limit.
    /// </summary>
    static OfflineOrders Book(Outlet? o = null, double? max = null, string? file = null) =>
        new(file) { Outlet = () => o, Menu = () => Menu, Who = () => ("Asha", max), OwnerId = () => "u1" };

    /// 2 x Tea at 100, not on the menu: 200 of food.
    static string Order(OfflineOrders b)
    {
        // A counter order; kot false adds the lines without sending kitchen tickets.
        var id = b.Open("counter").Id;
        b.AddItems(id, [new CartLine("t", "Tea", Qty: 2, Price: 100)], false);
        return id;
    }

    /// <summary>
    /// Received defaults to 0, which Settle accepts as no amount tendered, while a received amount
    /// below the total is refused.
    /// </summary>
    static Payment Cash(double received = 0) => new() { Method = "cash", Received = received };
    /// <summary>
    /// Null service leaves the outlet's own service percent in force; the customer defaults to an
    /// empty one.
    /// </summary>
    static SettleAnswer Pay(OfflineOrders b, string id, Payment p, OrderCustomer? c = null, string kind = "", double value = 0)
        => b.Settle(id, kind, value, null, p, c ?? new());

    [Fact]
    public void Open_GivesLocalOrdersNumberedInTurn()
    {
        var b = Book();
        // The label is trimmed, and "dine" becomes "counter" because there are no tables offline.
        var a = b.Open("dine", "  Window ");
        var c = b.Open("takeaway");
        Assert.True(OfflineOrders.IsLocal(a.Id));
        Assert.Equal(("counter", "Window", 1), (a.Kind, a.Label, a.No));   // no tables offline
        Assert.Equal(("takeaway", 2), (c.Kind, c.No));
        Assert.Equal(2, b.OpenCount);
    }

    [Fact]
    public void AddItems_SendsOneKotPerStationAndSumsTheOrder()
    {
        var b = Book();
        var id = b.Open("takeaway").Id;
        // Small Pizza at 150 goes to the kitchen, since it has no station; 2 Coffees at 80 go to
        // the bar; off-menu Soup at 60 also goes to the kitchen.
        var a = b.AddItems(id, [new CartLine("pz", "Pizza", "Small"), new CartLine("cf", "Coffee", Qty: 2),
                                new CartLine("x", "Soup", Price: 60)], kot: true);
        // One KOT per station, numbered from 1 in the order stations first appear; the kitchen
        // ticket holds the pizza and the soup.
        Assert.Equal([("kitchen", 1, 2), ("bar", 2, 1)], a.Kots.Select(k => (k.Station, k.No, k.Lines.Count)));
        Assert.All(a.Kots, k => Assert.Equal(("Asha", 1, id), (k.By, k.OrderNo, k.OrderId)));
        Assert.Equal([1, 2, 1], a.Order.Lines.Select(l => l.KotNo));
        // Items counts quantities: 1 + 2 + 1 = 4.
        Assert.Equal((370.0, 4.0), (a.Order.Food, a.Order.Items));   // 150 + 2 x 80 + 60
        Assert.Empty(b.AddItems(id, [new CartLine("x", "Soup", Price: 60)], kot: false).Kots);
    }

    [Fact]
    public void AddItems_PricesFromTheMenuAndFallsBackToTheCart()
    {
        var b = Book();
        var id = b.Open("counter").Id;
        var lines = b.AddItems(id, [
            new CartLine("pz", "Pizza", " large", ["cheese", "Cheese", "Pepper"], Price: 1), // 250 + 30 once, Pepper unknown
            new CartLine("pz", "Pizza", "Medium", Price: 175),                               // unknown size: cart price
            new CartLine("gone", "Soup", Price: 59.999, Veg: "nonveg")], false).Order.Lines;   // not on the menu
        Assert.Equal([280, 175, 60.0], lines.Select(l => l.Price));
        Assert.Equal([18, 18, (double?)null], lines.Select(l => l.GstRate));
        Assert.Equal(("kitchen", "nonveg"), (lines[2].Station, lines[2].Veg));
    }

    [Fact]
    public void SetLineQty_ZeroCancelsTheLineAndDropIfEmptyClearsTheOrder()
    {
        var b = Book();
        var id = Order(b);
        var line = b.Get(id).Lines[0].Id;
        Near(300, b.SetLineQty(id, line, 3).Food);
        // Quantity 0 cancels the line but leaves its last quantity of 3, and food drops to 0.
        var o = b.SetLineQty(id, line, 0);
        Assert.Equal(("cancelled", 3.0, 0.0), (o.Lines[0].Status, o.Lines[0].Qty, o.Food));
        Refused(404, () => b.SetLineQty(id, "nope", 1));
        // An order whose only line is cancelled has nothing to bill.
        Refused(400, () => Pay(b, id, Cash()));             // nothing live to bill
        // Removes an order with no live lines; after that Get answers 404.
        b.DropIfEmpty(id);
        Assert.Equal(0, b.OpenCount);
        Refused(404, () => b.Get(id));
    }

    [Fact]
    public void Quote_UsesTheOutletsTaxAndServiceUnlessServiceIsGiven()
    {
        var b = Book(new Outlet { GstMode = "exclusive", GstRate = 5, ServiceChargePct = 10 });
        var id = b.Open("counter").Id;
        b.AddItems(id, [new CartLine("t", "Tea", Price: 100)], false);
        b.AddItems(id, [new CartLine("t", "Tea", Price: 100)], false);
        var q = b.Quote(id, "", 0, null);
        // The two Tea adds show as one quote line of qty 2. Service is 10% of 200 = 20, tax is 5%
        // of 220 = 11, and the total is 231; DefaultServicePct reports the outlet's 10.
        Assert.Equal((20.0, 220.0, 11.0, 231.0, 10.0), (q.ServiceCharge, q.Taxable, q.Tax, q.GrandTotal, q.DefaultServicePct));
        Assert.Equal(2, Assert.Single(q.Lines).Qty);
        // With service 0, the total is 200 + 10 tax = 210.
        Assert.Equal(210, b.Quote(id, "", 0, 0).GrandTotal);   // an explicit 0 beats the outlet's 10
    }

    [Fact]
    public void Settle_CashGivesChangeTakesTheNextNumberAndQueuesTheBill()
    {
        var b = Book(new Outlet());
        // Sets the prefix A with 41 as the last number used, so the next bill is A0042, padded to
        // four digits.
        b.LearnSeries("A", 41);
        var id = Order(b);
        // 500 received on a 200 bill gives 300 change.
        var a = Pay(b, id, Cash(500));
        Assert.Equal(("A0042", "cash", 500.0, 300.0), (a.BillNo, a.Bill.Payment.Method, a.Bill.Payment.Received, a.Bill.Payment.Change));
        Assert.Equal("Asha", a.Bill.By);
        Assert.Equal((0, "A0042"), (b.OpenCount, b.LastBillNo));
        Assert.Equal(("billed", "A0042"), (b.Get(id).Status, b.Get(id).BillNo));   // still readable after billing
        var w = Assert.Single(b.Waiting);
        // The queued bill carries its number, total and the owner from OwnerId at settle time.
        Assert.Equal(("A0042", 200.0, "u1"), (w.BillNo, w.Total, w.Owner));
    }

    [Fact]
    public void Settle_UpiAndCardRecordNoCashAndUnknownMethodsAreCash()
    {
        var b = Book(new Outlet());
        // UPI keeps no received amount, so there is no change.
        var upi = Pay(b, Order(b), new Payment { Method = "upi", Received = 500 }).Bill.Payment;
        Assert.Equal(("upi", 0.0, 0.0), (upi.Method, upi.Received, upi.Change));
        Assert.Equal("card", Pay(b, Order(b), new Payment { Method = "card" }).Bill.Payment.Method);
        // An unknown method such as cheque is recorded as cash.
        Assert.Equal("cash", Pay(b, Order(b), new Payment { Method = "cheque" }).Bill.Payment.Method);
    }

    [Fact]
    public void Settle_RefusalsLeaveTheOrderOpenAndUseNoNumber()
    {
        var b = Book(new Outlet());
        b.LearnSeries("A", 41);
        var id = Order(b);
        // 500 off a 200 bill leaves nothing to pay, which is refused.
        Refused(400, () => Pay(b, id, Cash(), kind: "amt", value: 500));   // comes to nothing
        Refused(400, () => Pay(b, id, Cash(150)));                          // less than 200
        // Refusals use no bill number and queue nothing, and the order stays open.
        Assert.Equal((1, "A0041", 0), (b.OpenCount, b.LastBillNo, b.Waiting.Count));
        Assert.Equal("A0042", Pay(b, id, Cash()).BillNo);
        // A billed order is no longer open, so a second settle answers 404 even though Get can
        // still read it.
        Refused(404, () => Pay(b, id, Cash()));                             // billed already
    }

    [Fact]
    public void Settle_SplitNeedsTwoPartsThatMakeTheBill()
    {
        var b = Book(new Outlet());
        Payment Split(params (string m, double a)[] p) => new() { Method = "split", Splits = [.. p.Select(x => new SplitPart { Method = x.m, Amount = x.a })] };
        var id = Order(b);
        // The zero part is dropped, leaving a single part, and a split needs at least two.
        Refused(400, () => Pay(b, id, Split(("cash", 200), ("upi", 0))));   // a zero part does not count
        var e = Assert.Throws<ApiException>(() => Pay(b, id, Split(("cash", 100), ("card", 50))));
        Assert.Equal("The parts come to ₹150; the bill is ₹200", e.Message);
        // Cheque inside a split is also recorded as cash.
        var p = Pay(b, id, Split(("cheque", 100), ("card", 100))).Bill.Payment;
        Assert.Equal([("cash", 100.0), ("card", 100.0)], p.Splits.Select(s => (s.Method, s.Amount)));
    }

    [Fact]
    public void Settle_CreditNeedsAGuestAndLeavesSomethingOwing()
    {
        var b = Book(new Outlet());
        var ravi = new OrderCustomer { Name = " Ravi ", Phone = "+91 98765-43210" };
        var id = Order(b);
        // A five-digit phone is refused; the next case refuses a one-letter name; the one after
        // refuses paying all 200 now, since credit must leave something owing.
        Refused(400, () => Pay(b, id, new Payment { Method = "credit" }, new OrderCustomer { Name = "Ravi", Phone = "12345" }));
        Refused(400, () => Pay(b, id, new Payment { Method = "credit" }, new OrderCustomer { Name = "R", Phone = "9876543210" }));
        Refused(400, () => Pay(b, id, new Payment { Method = "credit", PaidNow = 200 }, ravi));
        var part = Pay(b, id, new Payment { Method = "credit", PaidNow = 50, PaidWith = "upi" }, ravi).Bill;
        // The name is trimmed, and the phone keeps the ten-digit number without spaces, dash or
        // +91.
        Assert.Equal(("Ravi", "9876543210"), (part.Customer.Name, part.Customer.Phone));
        // Paying part now turns the bill into a split, with 200 - 50 = 150 due on credit.
        Assert.Equal(("split", 150.0), (part.Payment.Method, part.Payment.Due));
        Assert.Equal([("upi", 50.0), ("credit", 150.0)], part.Payment.Splits.Select(s => (s.Method, s.Amount)));
        var all = Pay(b, Order(b), new Payment { Method = "credit" }, ravi).Bill.Payment;
        Assert.Equal(("credit", 200.0), (all.Method, all.Due));
    }

    [Fact]
    public void Settle_HoldsStaffToTheirDiscountLimit()
    {
        // A 10% limit on a 200 bill allows 20 off.
        var b = Book(new Outlet(), max: 10);   // 10% of 200 is 20
        var id = Order(b);
        var e = Assert.Throws<ApiException>(() => Pay(b, id, Cash(), kind: "amt", value: 25));
        Assert.Equal((403, "You can give up to 10% off, ₹20 on this bill."), (e.Code, e.Message));
        // 10% off is exactly the limit, so it is allowed: 200 - 20 = 180.
        Assert.Equal(180, Pay(b, id, Cash(), kind: "pct", value: 10).Bill.GrandTotal);
        var none = Book(new Outlet(), max: 0);
        // A limit of 0 refuses any discount at all.
        Refused(403, () => Pay(none, Order(none), Cash(), kind: "amt", value: 1));
        var owner = Book(new Outlet());                                        // no limit set
        // With no limit, 150 off 200 leaves 50.
        Assert.Equal(50, Pay(owner, Order(owner), Cash(), kind: "amt", value: 150).Bill.GrandTotal);
    }

    [Fact]
    public void BillNumbers_FollowTheSeriesOnlyForwards()
    {
        var bare = Book();                                        // no outlet, nothing billed yet
        // With no outlet and no known series the bill is "Offline", and LastBillNo stays empty.
        Assert.Equal("Offline", Pay(bare, Order(bare), Cash()).BillNo);
        Assert.Equal("", bare.LastBillNo);
        var shop = Book(new Outlet { BillPrefix = "RB" });
        // An outlet prefix with no history starts at 0001.
        Assert.Equal("RB0001", Pay(shop, Order(shop), Cash()).BillNo);

        var b = Book();
        b.LearnSeries("A", 41);
        b.LearnSeries("A", 12);
        Assert.Equal("A0041", b.LastBillNo);                       // never taken back
        b.LearnSeries("B", 3);
        Assert.Equal("B0003", b.LastBillNo);                       // a new prefix starts afresh
        // Learn reads the prefix and number of a bill and moves forward only for the current
        // prefix and a higher number.
        b.Learn("B0010");
        b.Learn("C0099");                                          // another prefix
        b.Learn("B0005");                                          // behind
        b.Learn("B");                                              // no number
        Assert.Equal("B0010", b.LastBillNo);
    }

    [Fact]
    public void Outbox_SkipsRefusedBillsUntilRetriedAndLearnsTheSentNumber()
    {
        var owner = "u1";
        var b = Book(new Outlet());
        b.OwnerId = () => owner;
        Pay(b, Order(b), Cash());
        Pay(b, Order(b), Cash());
        // Bills leave in settle order; the default outlet numbers them under RB.
        var first = b.NextToSend()!;
        Assert.Equal("RB0001", first.BillNo);
        // An empty reason is recorded as "Refused" and counts a try; refused bills are skipped.
        b.Refused(first.ClientRef, "");
        Assert.Equal("RB0002", b.NextToSend()!.BillNo);
        // Count gives bills ready to send, bills refused, and bills of another owner.
        Assert.Equal((1, 1, 0), b.Count());
        Assert.Equal(("Refused", 1), (b.Waiting[0].Error, b.Waiting[0].Tries));
        owner = "u2";                                              // another account on this PC
        Assert.Null(b.NextToSend());
        Assert.Equal((0, 0, 2), b.Count());
        owner = "u1";
        // Clears refusals, so the first bill is next again.
        b.RetryAll();
        Assert.Equal(first.ClientRef, b.NextToSend()!.ClientRef);
        // Sending removes the bill from the queue and adopts the server's number as the last bill.
        b.Sent(first.ClientRef, new OfflineBillAnswer { BillNo = "RB0107" });
        Assert.Equal(("RB0107", 1), (b.LastBillNo, b.Waiting.Count));
    }

    [Fact]
    public void Book_SurvivesARestartThroughItsFile()
    {
        var file = Path.Combine(Path.GetTempPath(), $"offline-{Guid.NewGuid():N}.json");
        // Unreadable contents give an empty book, not an exception.
        File.WriteAllText(file, "not json");                       // unreadable: starts empty
        try
        {
            var b = Book(new Outlet(), file: file);
            Assert.Equal(0, b.OpenCount);
            Pay(b, Order(b), Cash());
            var held = b.Open("takeaway", "Rahul");
            // A second book on the same file reloads the open order, the outbox and the last bill
            // number.
            var again = Book(new Outlet(), file: file);
            Assert.Equal(("Rahul", 2), (again.Get(held.Id).Label, again.Get(held.Id).No));
            Assert.Equal(("RB0001", "RB0001"), (Assert.Single(again.Waiting).BillNo, again.LastBillNo));
            var id = Order(again);
            // A directory in the way of the .tmp path blocks the save, so settling fails with an
            // ApiException.
            Directory.CreateDirectory(file + ".tmp");                  // the file can no longer be written
            Assert.Contains("could not be written", Assert.Throws<ApiException>(() => Pay(again, id, Cash())).Message);
        }
        finally { File.Delete(file); Directory.Delete(file + ".tmp"); }
    }
}
