/*
 * Tests the Core helpers against fixed inputs, so none of the results depend on the clock or on
 * stored data: UPI payment links, report date ranges, order titles and dish lines, rupee
 * formatting, and staff permission checks read from JSON.
 */
using Wellabex.Restro.Core;
using Xunit;

namespace Wellabex.Restro.Tests;

/// UPI links, report periods, the names of orders and money, and who may do what.
public class CoreTests
{
    // ---- Upi ----

    [Fact]
    public void Link_CarriesHandleNameAmountAndACleanNote()
    {
        // The handle is trimmed and lowercased, reserved signs are percent-escaped, 12.5 becomes
        // 12.50, and the note keeps only "Tea" and "x2" joined by a single space.
        Assert.Equal("upi://pay?pa=cafe%40okaxis&pn=Chai%20%26%20Co&am=12.50&cu=INR&tn=Tea%20x2",
                     Upi.Link(" Cafe@OkAxis ", "Chai & Co", 12.5, "Tea ☕ x2!"));
        // A 60-letter name is cut to 50, and the zero amount drops the am field.
        Assert.Equal("upi://pay?pa=cafe%40okaxis&pn=" + new string('a', 50) + "&cu=INR",   // no amount, a note of only signs
                     Upi.Link("cafe@okaxis", new string('a', 60), 0, "☕!!"));
    }

    [Fact]
    public void Of_GivesTheOutletsLinkOnlyForAUsableHandle()
    {
        // With no UpiName set, the outlet's Name is the payee, and 210 is written as 210.00.
        Assert.Equal("upi://pay?pa=cafe%40okaxis&pn=Cafe&am=210.00&cu=INR&tn=Table%204",
                     Upi.Of(new Outlet { Name = "Cafe", Upi = "cafe@okaxis" }, 210, "Table 4"));
        Assert.Contains("&pn=Chai%20Co&", Upi.Of(new Outlet { Name = "Cafe", UpiName = "Chai Co", Upi = "cafe@okaxis" }, 1, null));
        // A space inside the handle makes it unusable, so no link is given.
        Assert.Null(Upi.Of(new Outlet { Upi = "cafe@ok axis" }, 1, null));
        Assert.Null(Upi.Of(new Outlet { Upi = "cafe@9bank" }, 1, null));   // the bank part starts with a letter
        Assert.Null(Upi.Of(null, 1, null));
    }

    // ---- Periods ----

    [Theory]
    [InlineData("today", "2025-08-17", "2025-08-17")]
    [InlineData("yesterday", "2025-08-16", "2025-08-16")]
    [InlineData("week", "2025-08-11", "2025-08-17")]          // a Sunday belongs to the week from Monday
    [InlineData("month", "2025-08-01", "2025-08-17")]
    [InlineData("lastmonth", "2025-07-01", "2025-07-31")]
    [InlineData("quarter", "2025-07-01", "2025-08-17")]
    [InlineData("lastquarter", "2025-04-01", "2025-06-30")]
    public void Range_CoversTheNamedPeriodUpToToday(string key, string from, string to)
    {
        // The day is fixed at 17 Aug 2025, a Sunday, and Periods.Of writes each bound as
        // yyyy-MM-dd.
        var (a, b) = Periods.Range(key, new DateOnly(2025, 8, 17));
        Assert.Equal((from, to), (Periods.Of(a), Periods.Of(b)));
    }

    // ---- Names and money ----

    [Theory]
    [InlineData("dine", "", "Table 4")]
    [InlineData("counter", "", "Quick bill #7")]
    [InlineData("delivery", "", "Delivery #7")]
    [InlineData("", "", "Takeaway #7")]
    [InlineData("dine", "Window", "Table 4 · Window")]
    [InlineData("takeaway", "Rahul", "Rahul · #7")]
    [InlineData("counter", "  ", "Quick bill #7")]
    public void OrderTitle_NamesAnOrderTheWayTheStaffSayIt(string kind, string label, string title)
        => Assert.Equal(title, Names.OrderTitle(kind, 4, 7, label));

    [Fact]
    public void Dishes_ReadsAKotInOneLine()
    {
        // Each dish reads as its quantity, its name and then its variant in brackets, and the
        // dishes are joined with a comma.
        Assert.Equal("2 Naan (butter), 0.5 Dal", Names.Dishes([new() { Name = "Naan", Variant = "butter", Qty = 2 }, new() { Name = "Dal", Qty = 0.5 }]));
        Assert.Equal("", Names.Dishes([]));
    }

    [Fact]
    public void Fmt_WritesRupeesInIndianGroups()
    {
        // Indian grouping sets off the last three digits, then pairs: 1234567.5 becomes
        // 12,34,567.50.
        Assert.Equal(("12,34,567.50", "-1,234.05", "999.00"), (Fmt.Amount(1234567.5), Fmt.Amount(-1234.05), Fmt.Amount(999)));
        Assert.Equal(("₹50", "₹50.50"), (Fmt.Short(50), Fmt.Short(50.5)));
        Assert.Equal(("2", "1.5"), (Fmt.Qty(2), Fmt.Qty(1.5)));
        // 23:59 UTC plus 5:30 is 05:29 on the next day, so the day shown is 12 Aug.
        Assert.Equal(("12 Aug 2025", "05:29"), (Fmt.Day("2025-08-11T23:59:00Z"), Fmt.Time("2025-08-11T23:59:00Z")));   // IST is +05:30
    }

    // ---- Me ----

    [Fact]
    public void Can_LetsTheOwnerDoAllAndStaffWhatTheirPermsList()
    {
        // The owner's perms list is empty, yet Can still allows staff and billing.
        var owner = Json.Read<Me>("""{"user":{"_id":"u1","name":"Asha"},"role":"owner","perms":[]}""");
        Assert.True(owner.Can("staff") && owner.Can("billing"));
        var waiter = Json.Read<Me>("""{"role":"waiter","perms":["tables","kot"],"staffName":"Rahul"}""");
        Assert.True(waiter.Can("tables"));
        Assert.False(waiter.Can("billing"));
        // The waiter's stored perms must equal what Jobs grants a waiter who may not bill.
        Assert.Equal(waiter.Perms, Jobs.PermsOf("waiter", waiterBills: false));   // what the staff screen grants
        Assert.Contains("billing", Jobs.PermsOf("cashier", waiterBills: false));
    }
}
