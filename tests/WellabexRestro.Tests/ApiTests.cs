/*
 * Drives RestroApi end to end through an in-process HttpMessageHandler and checks the typed
 * answers the screens read. Most tests build a new client over a new DemoServer with fixed tokens.
 * A few wrap the server in a DelegatingHandler, Scripted or Pulses, which overrides chosen paths
 * and records what was sent, so renewal, save bodies and Pulser's diffing can be checked. Tests
 * that set the static DemoServer.LineDown reset it in finally, because every later client in the
 * collection would otherwise fail as offline. The pulse test starts Pulser's background loop,
 * waits for its events with Until, and disposes it at the end.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Text;
using Wellabex.Restro.Core;
using Wellabex.Restro.Desktop;
using Xunit;

namespace Wellabex.Restro.Tests;

/// <summary>DemoServer keeps static state (LineDown, tables), so every test that uses it runs alone.</summary>
[CollectionDefinition("DemoServer", DisableParallelization = true)]
public sealed class DemoServerCollection { }

/// <summary>RestroApi against the demo server, the way the till's demo runs it.</summary>
[Collection("DemoServer")]
public sealed class ApiTests
{
    /// <summary>
    /// Both tokens start non-empty, so a 401 makes Send try one renewal and RenewNow has a refresh
    /// token to post.
    /// </summary>
    private sealed class Tokens : ITokenStore
    {
        public string? Access { get; private set; } = "demo";
        public string? Refresh { get; private set; } = "demo";
        public void Save(string access, string refresh) { Access = access; Refresh = refresh; }
        public void Clear() { Access = null; Refresh = null; }
    }

    /// <summary>
    /// Every client here gets a handler, even when none is passed, so the HttpClient never disposes
    /// it; that is why a test can keep a Scripted or Pulses handler and read its Bodies or Asked
    /// after the calls.
    /// </summary>
    private static RestroApi Api(HttpMessageHandler? h = null) => new(new Tokens(), h ?? new DemoServer());

    [Fact]
    public async Task MeAndToday()
    {
        var api = Api();
        var me = await api.GetMe();
        // Comparing tuples checks four values in one assert, and a failure prints both tuples
        // whole.
        Assert.Equal(("u1", "RB", 42, true), (me.User.Uid, me.Outlet!.BillPrefix, me.Outlet.BillSeq, me.IsOwner));
        Assert.True(me.Subscription.Active);
        Assert.False(me.Subscription.Covers);   // the plan check stays in force
        Assert.Equal(18640, (await api.GetToday()).Sales);
    }

    [Fact]
    public async Task Menu()
    {
        var m = await Api().GetMenu();
        Assert.Equal((6, 20), (m.Categories.Count, m.Items.Count));
        Assert.All(m.Categories, c => Assert.True(c.Active));
        Assert.False(m.Items.Single(d => d.Id == "d5").Available);
    }

    [Fact]
    public async Task TablesAndOrders()
    {
        var api = Api();
        var tables = await api.Tables();
        Assert.Equal(12, tables.Count);
        Assert.Equal(("occupied", "o-t3"), (tables[2].Status, tables[2].Order!.Id));
        Assert.Equal(3, (await api.RunningOrders()).Count);
        // With no table, this posts to restro/orders; Must turns an answer that has no order into
        // a 502 ApiException.
        Assert.Equal("o-new-counter", (await api.OpenOrder("counter", null, 0, null, "")).Id);
        Assert.Equal(3, (await api.GetOrder("o-t3")).Lines.Count);
        Assert.Equal("cancelled", (await api.DeclineGuest("o-x2")).Status);
        // No route: the bare success has no order, so the order is read again.
        Assert.Equal("o-t3", (await api.SetLabel("o-t3", "Window")).Id);
        // No offline book is set, so Local is false for every id and AddItems goes over HTTP.
        Assert.Empty((await api.AddItems("o-t3", [new CartLine("d6", "Dal Makhani", Price: 180)], true)).Kots);
    }

    [Fact]
    public async Task Quote()
    {
        var b = await Api().Quote("o-t3", "", 0, null);
        Assert.Equal((560, 26.67, 5), (b.GrandTotal, b.Tax, b.ByRate[0].Rate));
    }

    [Fact]
    public async Task History()
    {
        var h = await Api().History(new BillFilter("2026-11-05", "2026-11-05"), 0);
        Assert.Equal((8, "RB0042", false), (h.Bills.Count, h.Bills[0].BillNo, h.More));
        Assert.Equal(2, h.Bills[5].Splits.Count);
        // The export reads the same history, the span in one answer.
        var x = await Api().ExportBills(new BillFilter("2026-11-01", "2026-11-05"));
        Assert.Equal((8, "RB0042", false), (x.Bills.Count, x.Bills[0].BillNo, x.More));
    }

    [Fact]
    public async Task DuesAndCollect()
    {
        var api = Api();
        var d = await api.Dues("");
        Assert.Equal((640, 2, "Ravi Das"), (d.Total, d.People, d.Customers[0].Name));
        var one = await api.DuesOf("9830011111");
        Assert.Equal((460, 2), (one.Due, one.Bills.Count));
        // Of the 460 owed, 400 is collected, which leaves 60 due.
        var c = await api.Collect("9830011111", 400, "cash", "ref-1", "");
        Assert.Equal((400, 60), (c.Collected, c.Due));
    }

    [Fact]
    public async Task Kitchen()
    {
        var k = await Api().Kots();
        Assert.Equal(["new", "new", "preparing", "ready"], k.Select(x => x.Status));
    }

    [Fact]
    public async Task Reports()
    {
        var api = Api();
        // Passing false leaves &mine=1 off the query.
        Assert.Equal(184, (await api.Report("2026-11-01", "2026-11-05", false)).Totals.Bills);
        var items = await api.ItemsReport("2026-11-10", "2026-11-10");
        Assert.Equal((18220, 4, 2), (items.Totals.Amount, items.Categories.Count, items.Items[0].Sizes.Count));
        var audit = await api.Audit("2026-11-01", "2026-11-05", "", 0);
        Assert.Equal((10, true, 15), (audit.Rows.Count, audit.More, audit.Counts["all"]));
        Assert.Equal(14250, (await api.Expenses("2026-11-01", "2026-11-05")).Total);
    }

    [Fact]
    public async Task Accounts()
    {
        var a = await Api().Accounts("2026-11-01", "2026-11-05");
        Assert.Equal((42498.57, 25670, 5480), (a.Profit, a.Cash, a.SuppliersOwe));
    }

    [Fact]
    public async Task Gst()
    {
        var g = await Api().Gstr("2026-10-01", "2026-11-05");
        Assert.True(g.Registered);
        Assert.Equal((4411.43, 184, "Oct–Dec 2026"), (g.Summary.Tax, g.Summary.Documents[0].Net, g.Label));
        Assert.NotNull(g.Gstr3b);
    }

    [Fact]
    public async Task StockAndMoves()
    {
        var api = Api();
        var s = await api.Stock();
        Assert.Equal((7, 2, 18765), (s.Items.Count, s.Low, s.Value));
        var m = await api.StockMoves("s1");
        Assert.Equal((6, "kg"), (m.Moves.Count, m.Item.Unit));
        Assert.Equal(13.4, (await api.MoveStock("s1", "in", 5, "", 380)).Stock);
    }

    [Fact]
    public async Task SuppliersAndPurchases()
    {
        var api = Api();
        var all = await api.Suppliers();
        Assert.Equal((18450, 3), (all.Due, all.Suppliers.Count));
        Assert.Equal(3, (await api.Purchases(30)).Bills.Count);
        Assert.Equal("Ramesh Vegetables", (await api.Supplier("sp1")).Supplier!.Name);
        Assert.Equal("New Supplier", (await api.SaveSupplier(null, "New Supplier", "", "", "", "", 0)).Name);
        Assert.Equal("Opening", (await api.PaySupplier("sp1", 4500, "cash", "")).Settled[0].BillNo);
        var bill = await api.AddSupplierBill("sp1", 2331, 0, "RV-2291", "2026-11-05T06:30:00Z", [new BillItemDraft("Paneer", 5, "kg", 380)], 0, "cash", "", "ref-2", null);
        Assert.Equal(("Paneer", 5, "kg"), (bill.Stocked[0].Name, bill.Stocked[0].Qty, bill.Stocked[0].Unit));
    }

    [Fact]
    public async Task QrInfoAndOrders()
    {
        var api = Api();
        var q = await api.Qr();
        Assert.Equal(("spice-route", 12), (q.Slug, q.Tables.Count));
        var o = await api.QrOrders("2026-11-05", "2026-11-05");
        Assert.Equal((2, 2, 3), (o.Waiting.Count, o.Live.Count, o.Past.Count));
        Assert.Equal((18640, 95), (o.Stats.AllSales, o.Stats.AvgAcceptSecs));
        Assert.Equal("dns", (await api.CheckDomain()).Domain.Status);
    }

    [Fact]
    public async Task DataCountsAndWrongPassword()
    {
        var api = Api();
        var c = await api.DataCounts();
        Assert.Equal((42, 20, 63), (c.BillSeq, c.All["dishes"], c.Sales["kots"]));
        // The server's failure body supplies Why and Message, which Send copies into the
        // ApiException; Offline stays false because this came back as an HTTP answer, not as a
        // transport error.
        var x = await Assert.ThrowsAsync<ApiException>(() => api.ResetData("all", "wrong", "DELETE", true));
        Assert.Equal((400, "BAD_PASSWORD", "That password is not right.", false), (x.Code, x.Why, x.Message, x.Offline));
        Assert.Equal(9, (await api.ResetData("sales", "right", "DELETE", true)).StockPutBack);
    }

    [Fact]
    public async Task Staff()
    {
        var s = await Api().Staff();
        Assert.Equal((4, "st1", false), (s.Count, s[0].Id, s[3].IsActive));
    }

    [Fact]
    public async Task Plan()
    {
        var p = await Api().Plan();
        Assert.Equal((2, false, 706.82), (p.Offers.Count, p.Plan.Covers, p.Offer.Payable));
    }

    [Fact]
    public async Task LineDownIsOffline()
    {
        var api = Api();
        // LineDown is static, so it also cuts off the client made above; the finally resets it
        // even when an assert fails.
        DemoServer.LineDown = true;
        try
        {
            var x = await Assert.ThrowsAsync<ApiException>(() => api.GetMe());
            // Code 0 with Offline true is the exception NoLine builds from a transport failure,
            // not from any HTTP status.
            Assert.Equal((true, 0), (x.Offline, x.Code));
            // OpenOrder has no offline branch, so it fails in the same way.
            Assert.True((await Assert.ThrowsAsync<ApiException>(() => api.OpenOrder("counter"))).Offline);
        }
        finally { DemoServer.LineDown = false; }
    }

    [Fact]
    public async Task LocalOrderFollowsTheSeries()
    {
        var api = Api();
        var me = await api.GetMe();
        var menu = await api.GetMenu();
        var book = new OfflineOrders(null) { Outlet = () => me.Outlet, Menu = () => menu };
        // Seeding prefix RB and sequence 42 makes the next offline bill RB0043, which the asserts
        // below expect.
        book.LearnSeries(me.Outlet!.BillPrefix, me.Outlet.BillSeq);   // as Hub.Learn does
        // Once Offline is set, ids the book owns make Local true, so AddItems, Quote, Settle and
        // GetOrder go to the book and never reach the handler.
        api.Offline = book;
        DemoServer.LineDown = true;   // nothing below may reach the server
        try
        {
            var o = book.Open("counter");
            var added = await api.AddItems(o.Id, [new CartLine("d6", "Dal Makhani"), new CartLine("d11", "Butter Naan", Qty: 2)], true);
            Assert.Equal((240, 1), (added.Order.Food, added.Kots.Count));
            Assert.Equal(240, (await api.Quote(o.Id, "", 0, null)).GrandTotal);
            var s = await api.Settle(o.Id, "", 0, null, new Payment { Method = "cash" }, new OrderCustomer());
            Assert.Equal("RB0043", s.BillNo);
            Assert.Equal(("billed", "RB0043"), ((await api.GetOrder(o.Id)).Status, book.Waiting[0].BillNo));
        }
        finally { DemoServer.LineDown = false; }
        // The line is back up by now; the waiting bill is posted, and Sent with its ClientRef
        // takes it out of the waiting count.
        var b = book.NextToSend()!;
        var sent = await api.SendOfflineBill(b);
        book.Sent(b.ClientRef, sent);
        Assert.Equal(("RB0043", 0), (sent.BillNo, book.Count().Waiting));
    }

    /// <summary>The demo server, with the paths given answered by their status alone, and the last body sent to each path kept.</summary>
    private sealed class Scripted(params (string Path, HttpStatusCode Status)[] answers) : DelegatingHandler(new DemoServer())
    {
        /// <summary>
        /// Keyed by the full path, such as /api/restro/outlet; each path keeps only its last body.
        /// </summary>
        public readonly ConcurrentDictionary<string, string> Bodies = new();

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage r, CancellationToken ct)
        {
            // AbsolutePath includes the /api/ prefix from Base, so scripted paths are matched by
            // EndsWith; /restro/me matches /api/restro/me.
            var path = r.RequestUri!.AbsolutePath;
            // The body is read before any scripted answer is chosen, so scripted paths are
            // recorded too.
            if (r.Content != null) Bodies[path] = await r.Content.ReadAsStringAsync(ct);
            foreach (var (p, status) in answers)
                if (path.EndsWith(p)) return new HttpResponseMessage(status);
            return await base.SendAsync(r, ct);
        }
    }

    [Fact]
    public async Task RenewalSignsOutOnlyWhenRefused()
    {
        // Each case: /restro/me answers 401, Send calls Renew with the token demo, and RenewNow
        // posts auth/refresh, which is scripted too. 503 and 429 must leave the user signed in,
        // while 400 falls through to SignedOut. In every case Renew returns false, so the request
        // is not repeated.
        foreach (var (refresh, signsOut) in new[] { (HttpStatusCode.ServiceUnavailable, false), (HttpStatusCode.TooManyRequests, false), (HttpStatusCode.BadRequest, true) })
        {
            var api = Api(new Scripted(("/restro/me", HttpStatusCode.Unauthorized), ("/auth/refresh", refresh)));
            var signedOut = false;
            api.SignedOut += () => signedOut = true;
            // The code is the first 401, since a failed renewal means GetMe is not sent again.
            Assert.Equal(401, (await Assert.ThrowsAsync<ApiException>(api.GetMe)).Code);
            Assert.Equal(signsOut, signedOut);
        }
    }

    [Fact]
    public async Task SavesSendOnlyWhatTheFormsHold()
    {
        // With no scripted paths, every request reaches DemoServer and only its body is recorded.
        var h = new Scripted();
        var api = Api(h);
        // Lists the top-level JSON property names in the order they were written.
        static string Keys(string body) => string.Join(",", System.Text.Json.Nodes.JsonNode.Parse(body)!.AsObject().Select(p => p.Key));

        Assert.Equal(12, (await api.SaveOutlet(new Outlet { Id = "o1", Name = "Spice Route", TablesCount = 12 })).Outlet!.TablesCount);
        // The order follows the anonymous object in SaveOutlet, so adding a field there changes
        // this string.
        Assert.Equal("id,name,type,tablesCount,gstin,fssai,address,phone,gstMode,gstRate,serviceChargePct", Keys(h.Bodies["/api/restro/outlet"]));
        await api.SaveDish("d1", new Dish { Name = "Paneer Tikka", Price = 260 });
        // Giving an id sends SaveDish as a Put to items/d1 rather than a Post.
        Assert.Equal("name,price,category,veg,desc,available,variants,addons", Keys(h.Bodies["/api/restro/menu/items/d1"]));
    }

    /// <summary>The demo server, with restro/pulse answered from a script.</summary>
    private sealed class Pulses(string first) : DelegatingHandler(new DemoServer())
    {
        /// <summary>
        /// Volatile because the test thread swaps the script while Pulser's poll thread reads it.
        /// </summary>
        public volatile string Next = first;
        /// <summary>
        /// Holds the query of each pulse request: empty before the first answer, then ?since= with
        /// the last now.
        /// </summary>
        public readonly ConcurrentQueue<string> Asked = new();

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage r, CancellationToken ct)
        {
            if (!r.RequestUri!.AbsolutePath.EndsWith("/restro/pulse")) return base.SendAsync(r, ct);
            Asked.Enqueue(r.RequestUri.Query);
            // Every poll gets the current script until Next changes, so extra polls between steps
            // repeat the same ids and raise nothing new.
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(Next, Encoding.UTF8, "application/json") });
        }
    }

    private static async Task Until(Func<bool> ok)
    {
        // Waits up to 250 rounds of 20 ms, about five seconds, then asserts, so a missing event
        // fails the test instead of hanging it.
        for (var i = 0; i < 250 && !ok(); i++) await Task.Delay(20);
        Assert.True(ok());
    }

    [Fact]
    public async Task PulseRaisesWhatIsNew()
    {
        // As the first answer, k1 is dropped by the first flag, while o1 and s2 are raised.
        var h = new Pulses("""{"success":true,"now":"T1","orders":[{"id":"o1"}],"kots":[{"id":"k1"}],"low":[{"id":"s2"}]}""");
        var pulse = new Pulser(Api(h));
        var seen = new ConcurrentQueue<string>();
        pulse.Guests += l => { foreach (var x in l) seen.Enqueue("guest " + x.Id); };
        pulse.NewKots += l => { foreach (var x in l) seen.Enqueue("kot " + x.Id); };
        pulse.Ready += l => { foreach (var x in l) seen.Enqueue("ready " + x.Id); };
        pulse.Low += l => { foreach (var x in l) seen.Enqueue("low " + x.Id); };

        pulse.Start();
        // Take raises Guests before Low, so once low s2 is seen, guest o1 is already in the queue.
        await Until(() => seen.Contains("low s2"));
        // The first answer tells guests and low stock; tickets made before the start are not raised.
        Assert.Equal(["guest o1", "low s2"], seen);

        seen.Clear();
        // k3 appears in the next answer; Take removes it from mine there and skips it, so it is
        // never raised.
        pulse.Mine([new Kot { Id = "k3" }]);
        h.Next = """{"success":true,"now":"T2","orders":[{"id":"o1"},{"id":"o2"}],"kots":[{"id":"k1"},{"id":"k2"},{"id":"k3"}],"ready":[{"id":"k1"}],"low":[{"id":"s2"}]}""";
        // lineUp is false, so without Poke the loop would wait the 10-second Fast interval before
        // polling.
        pulse.Poke();
        // Ready fires after Guests and NewKots, so by now all three events of this answer are in.
        await Until(() => seen.Contains("ready k1"));
        // Only what is new since the last pulse, less this till's own ticket.
        Assert.Equal(["guest o2", "kot k2", "ready k1"], seen);
        // Only the first two requests are checked, since more polls may have run by now.
        Assert.Equal(["", "?since=T1"], h.Asked.Take(2));
        // Stops the loop and resets every set, so a later Start begins from nothing.
        await pulse.DisposeAsync();
    }
}
