using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Wellabex.Restro.Core;

/// <summary>
/// Every call the screens make to the restaurant's server. Each failure comes out as an
/// ApiException, so a screen only ever catches that one kind. Orders made on this PC while the
/// line was down (ids starting "off-") go to the offline book instead.
/// </summary>
public sealed class RestroApi
{
    /// <summary>The server; every call goes under its /api/.</summary>
    public const string Server = "https://restaurant-billing.example";
    private static readonly Uri Base = new(Server + "/api/");

    private readonly ITokenStore tokens;
    private readonly HttpClient http;
    private readonly object gate = new();
    private Task<bool>? renewing;
    private string? signedOutFor;
    private bool planOver;

    public string AppVersion { get; set; } = "";
    /// <summary>The book for orders made while offline; set by the host after it is built.</summary>
    public OfflineOrders? Offline { get; set; }
    /// <summary>Raised once when the tokens are dead and could not be renewed.</summary>
    public event Action? SignedOut;
    /// <summary>Raised once when the server says the plan has ended, until /me shows it active again.</summary>
    public event Action? PlanEnded;

    /// <summary>
    /// A handler given here (the demo server) answers every call; it is shared with the live
    /// line, so the client leaves it undisposed.
    /// </summary>
    public RestroApi(ITokenStore tokens, HttpMessageHandler? handler)
    {
        this.tokens = tokens;
        http = new HttpClient(handler ?? new HttpClientHandler(), disposeHandler: handler == null) { Timeout = TimeSpan.FromSeconds(30) };
    }

    // ---- Transport ----

    /// <summary>A request to a path under /api/, with the version and, unless told otherwise, the current token.</summary>
    internal HttpRequestMessage NewRequest(HttpMethod verb, string path, string? bearer = null)
    {
        var r = new HttpRequestMessage(verb, new Uri(Base, path));
        var token = bearer ?? tokens.Access;
        if (!string.IsNullOrEmpty(token)) r.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        r.Headers.TryAddWithoutValidation("X-App-Version", AppVersion);
        r.Headers.TryAddWithoutValidation("X-Platform", "desktop");
        return r;
    }

    internal string? Access => tokens.Access;

    private sealed record Blob(byte[] Data, string Type);

    private static HttpContent? ContentOf(object? body) => body switch
    {
        null => null,
        Blob b => new ByteArrayContent(b.Data) { Headers = { ContentType = new MediaTypeHeaderValue(b.Type) } },
        _ => new StringContent(JsonSerializer.Serialize(body, body.GetType(), Json.Options), Encoding.UTF8, "application/json"),
    };

    private static ApiException NoLine(Exception e) =>
        new(0, "No internet: the server cannot be reached. Check the connection and try again.", "", true, e);

    /// <summary>What a failed answer carries.</summary>
    private sealed class Fail { public bool? Success { get; set; } public string Code { get; set; } = ""; public string Message { get; set; } = ""; }

    private static readonly Regex Seconds = new(@"\d+\s*s", RegexOptions.Compiled);

    private async Task<T> Send<T>(HttpMethod verb, string path, object? body = null, bool auth = true, CancellationToken ct = default)
    {
        var used = tokens.Access;
        var (res, text) = await Raw(verb, path, body, ct);
        // One refresh, then the same request again with the new token.
        if (res.StatusCode == HttpStatusCode.Unauthorized && auth && !string.IsNullOrEmpty(used) && await Renew(used))
            (res, text) = await Raw(verb, path, body, ct);

        var code = (int)res.StatusCode;
        Fail? fail = null;
        try { fail = JsonSerializer.Deserialize<Fail>(text.Length == 0 ? "{}" : text, Json.Options); } catch (JsonException) { }
        if (!res.IsSuccessStatusCode || fail?.Success == false)
        {
            var why = fail?.Code ?? "";
            var message = fail?.Message is { Length: > 0 } m ? m : $"The server could not do that ({code}).";
            // The sign-in screen reads the wait out of the words.
            if (code == 429 && !Seconds.IsMatch(message) && res.Headers.RetryAfter?.Delta is { } wait)
                message += $" Try again in {(int)wait.TotalSeconds} s.";
            if ((code == 402 || code == 403 && why.Contains("PLAN", StringComparison.OrdinalIgnoreCase)) && !planOver)
            {
                planOver = true;
                PlanEnded?.Invoke();
            }
            throw new ApiException(code, message, why, false);
        }
        try { return JsonSerializer.Deserialize<T>(text.Length == 0 ? "{}" : text, Json.Options)!; }
        catch (JsonException) { throw new ApiException(code, "The server's answer could not be read."); }
    }

    private async Task<(HttpResponseMessage, string)> Raw(HttpMethod verb, string path, object? body, CancellationToken ct)
    {
        using var r = NewRequest(verb, path);
        r.Content = ContentOf(body);
        try
        {
            var res = await http.SendAsync(r, ct);
            return (res, await res.Content.ReadAsStringAsync(ct));
        }
        catch (HttpRequestException e) { throw NoLine(e); }
        catch (IOException e) { throw NoLine(e); }
        catch (TaskCanceledException e) when (!ct.IsCancellationRequested) { throw NoLine(e); }   // the timeout
    }

    /// <summary>
    /// Renews the tokens once for everyone whose call failed with the same token. When it cannot,
    /// SignedOut is raised once for that token, and not at all after the tokens were cleared.
    /// </summary>
    internal Task<bool> Renew(string? used)
    {
        lock (gate)
        {
            if (tokens.Access != used) return Task.FromResult(!string.IsNullOrEmpty(tokens.Access));
            if (renewing is { IsCompleted: false } t) return t;
            return renewing = RenewNow(used);
        }
    }

    private async Task<bool> RenewNow(string? used)
    {
        var refresh = tokens.Refresh;
        if (!string.IsNullOrEmpty(refresh))
            try
            {
                var a = await Send<TokenAnswer>(HttpMethod.Post, "auth/refresh", new { refreshToken = refresh }, auth: false);
                if (!string.IsNullOrEmpty(a.AccessToken)) { tokens.Save(a.AccessToken, a.RefreshToken ?? refresh); return true; }
            }
            catch (ApiException e) when (e.Offline || e.Passing) { return false; }   // the line or the server, not the tokens
            catch (ApiException) { }
        if (tokens.Access == used && signedOutFor != used)
        {
            signedOutFor = used;
            SignedOut?.Invoke();
        }
        return false;
    }

    private Task<T> Get<T>(string path, CancellationToken ct = default) => Send<T>(HttpMethod.Get, path, null, true, ct);
    private Task<T> Post<T>(string path, object? body = null) => Send<T>(HttpMethod.Post, path, body);
    private Task<T> Put<T>(string path, object? body = null) => Send<T>(HttpMethod.Put, path, body);
    private Task<T> Delete<T>(string path) => Send<T>(HttpMethod.Delete, path);
    private Task Post(string path, object? body = null) => Post<Done>(path, body);
    private Task Put(string path, object? body = null) => Put<Done>(path, body);
    private Task Delete(string path) => Delete<Done>(path);

    /// <summary>An answer whose content nobody reads.</summary>
    private sealed class Done { public bool Success { get; set; } }

    private static string E(string s) => Uri.EscapeDataString(s ?? "");
    private static string Span(string from, string to) => $"from={E(from)}&to={E(to)}";

    private static T Must<T>(T? v) where T : class =>
        v ?? throw new ApiException(502, "The server's answer was incomplete. Try again.");

    /// <summary>The order in an answer, or read again when the answer has none.</summary>
    private async Task<Order> OrderOf(OrderAnswer a, string id) => a.Order ?? await GetOrder(id);

    private bool Local(string id) => Offline?.Owns(id) == true;

    private static void Online(string id)
    {
        if (OfflineOrders.IsLocal(id)) throw new ApiException(400, "This bill was made offline on this PC. That needs the line.");
    }

    // ---- Sign-in ----

    /// <summary>The answer to a sign-in, sign-up, reset or refresh.</summary>
    private sealed class TokenAnswer
    {
        public string? AccessToken { get; set; }
        public string? RefreshToken { get; set; }
        public string? Message { get; set; }
    }

    private void Keep(TokenAnswer a, bool must)
    {
        if (!string.IsNullOrEmpty(a.AccessToken)) tokens.Save(a.AccessToken, a.RefreshToken ?? "");
        else if (must) throw new ApiException(502, "The server did not sign you in. Try again.");
    }

    public async Task Login(string phone, string password) =>
        Keep(await Send<TokenAnswer>(HttpMethod.Post, "auth/login", new { phone, password }, auth: false), true);

    public async Task StaffLogin(string ownerPhone, string phone, string password) =>
        Keep(await Send<TokenAnswer>(HttpMethod.Post, "auth/staff-login", new { ownerPhone, phone, password }, auth: false), true);

    public async Task<string> Forgot(string phone) =>
        (await Send<TokenAnswer>(HttpMethod.Post, "auth/forgot", new { phone }, auth: false)).Message ?? "";

    public async Task Reset(string phone, string code, string newPassword) =>
        Keep(await Send<TokenAnswer>(HttpMethod.Post, "auth/reset", new { phone, code, password = newPassword }, auth: false), false);

    public async Task<string> SignupOtp(string phone) =>
        (await Send<TokenAnswer>(HttpMethod.Post, "auth/signup/otp", new { phone }, auth: false)).Message ?? "";

    public Task VerifySignupOtp(string phone, string code) =>
        Send<TokenAnswer>(HttpMethod.Post, "auth/signup/verify", new { phone, code }, auth: false);

    public async Task Signup(string name, string phone, string password, string restaurant) =>
        Keep(await Send<TokenAnswer>(HttpMethod.Post, "auth/signup", new { name, phone, password, restaurant }, auth: false), true);

    /// <summary>Ends the session named by the tokens given. Never throws and never signs anyone out.</summary>
    public async Task Logout(string? access, string? refresh)
    {
        try
        {
            using var r = NewRequest(HttpMethod.Post, "auth/logout", access ?? "");
            r.Content = ContentOf(new { refreshToken = refresh });
            using var res = await http.SendAsync(r);
        }
        catch { }
    }

    // ---- The outlet and the user ----

    public async Task<Me> GetMe()
    {
        var me = Must((await Get<MeAnswer>("restro/me")).Me);
        if (me.Subscription?.Active == true) planOver = false;
        return me;
    }

    public async Task<MenuData> GetMenu()
    {
        var m = await Get<MenuAnswer>("restro/menu");
        return new MenuData { Categories = m.Categories, Items = m.Items };
    }

    public async Task<Today> GetToday() => (await Get<TodayAnswer>("restro/today")).Today;

    /// <summary>
    /// Creates the first outlet or changes this one: the server tells them apart by the id. Only the
    /// profile the forms hold is sent; the rest of the outlet stays as the server has it.
    /// </summary>
    public async Task<Me> SaveOutlet(Outlet o) => Must((await Put<MeAnswer>("restro/outlet",
        new { o.Id, o.Name, o.Type, o.TablesCount, o.Gstin, o.Fssai, o.Address, o.Phone, o.GstMode, o.GstRate, o.ServiceChargePct })).Me);

    public async Task<Me> SaveUpi(string upi, string upiName) =>
        Must((await Put<MeAnswer>("restro/outlet/settings", new { upi, upiName })).Me);

    public async Task<Me> SaveGuestOrders(bool on) =>
        Must((await Put<MeAnswer>("restro/outlet/settings", new { guestOrders = on })).Me);

    public async Task<List<FloorTable>> SaveTables(IEnumerable<TableEdit> edits) =>
        (await Put<TablesAnswer>("restro/tables", new { tables = edits.ToList() })).Tables;

    public Task<DataCounts> DataCounts() => Get<DataCounts>("restro/data");

    public Task<ResetAnswer> ResetData(string mode, string password, string confirmWord, bool keepNumbers) =>
        Post<ResetAnswer>("restro/data/reset", new { mode, password, confirm = confirmWord, keepNumbers });

    // ---- Floor and orders ----

    public async Task<List<FloorTable>> Tables() => (await Get<TablesAnswer>("restro/tables")).Tables;

    public async Task<List<OrderBrief>> RunningOrders() => (await Get<OrdersAnswer>("restro/orders")).Orders;

    /// <summary>A new order; for a table that has one open, the server hands that one back. Never goes offline by itself.</summary>
    public async Task<Order> OpenOrder(string kind, string? tableId = null, int guests = 0, OrderCustomer? customer = null, string label = "") =>
        Must((await Post<OrderAnswer>("restro/orders", new { kind, tableId, guests, customer, label })).Order);

    public async Task<Order> GetOrder(string id) =>
        Local(id) ? Offline!.Get(id) : Must((await Get<OrderAnswer>($"restro/orders/{E(id)}")).Order);

    public async Task<OrderAnswer> AddItems(string orderId, List<CartLine> lines, bool kot) =>
        Local(orderId) ? Offline!.AddItems(orderId, lines, kot) : await Post<OrderAnswer>($"restro/orders/{E(orderId)}/items", new { lines, kot });

    public async Task DropIfEmpty(string orderId)
    {
        if (Local(orderId)) Offline!.DropIfEmpty(orderId);
        else await Post($"restro/orders/{E(orderId)}/drop-if-empty");
    }

    public async Task<OrderAnswer> AcceptGuest(string orderId)
    {
        Online(orderId);
        return await Post<OrderAnswer>($"restro/orders/{E(orderId)}/accept");
    }

    public async Task<Order> DeclineGuest(string orderId)
    {
        Online(orderId);
        return await OrderOf(await Post<OrderAnswer>($"restro/orders/{E(orderId)}/decline"), orderId);
    }

    public async Task<Order> SetLabel(string orderId, string label) =>
        Local(orderId) ? Offline!.SetLabel(orderId, label) : await OrderOf(await Put<OrderAnswer>($"restro/orders/{E(orderId)}/label", new { label }), orderId);

    public async Task<Order> MoveOrder(string orderId, string tableId)
    {
        Online(orderId);
        return await OrderOf(await Post<OrderAnswer>($"restro/orders/{E(orderId)}/move", new { tableId }), orderId);
    }

    public async Task CancelOrder(string orderId)
    {
        if (Local(orderId)) Offline!.Cancel(orderId);
        else await Post($"restro/orders/{E(orderId)}/cancel");
    }

    /// <summary>Zero takes the line off.</summary>
    public async Task<Order> SetLineQty(string orderId, string lineId, double qty) =>
        Local(orderId) ? Offline!.SetLineQty(orderId, lineId, qty)
            : await OrderOf(await Put<OrderAnswer>($"restro/orders/{E(orderId)}/lines/{E(lineId)}", new { qty }), orderId);

    /// <summary>A null service rate is the outlet's own; 0 means the guest declined it.</summary>
    public async Task<BillTotals> Quote(string orderId, string discountKind, double discountValue, double? servicePct) =>
        Local(orderId) ? Offline!.Quote(orderId, discountKind, discountValue, servicePct)
            : (await Post<QuoteAnswer>($"restro/orders/{E(orderId)}/quote", new { discountKind, discountValue, servicePct })).Bill;

    /// <summary>After an online bill, the offline book learns its number, so bills made offline carry on the series.</summary>
    public async Task<SettleAnswer> Settle(string orderId, string discountKind, double discountValue, double? servicePct, Payment payment, OrderCustomer customer)
    {
        if (Local(orderId)) return Offline!.Settle(orderId, discountKind, discountValue, servicePct, payment, customer);
        var a = await Post<SettleAnswer>($"restro/orders/{E(orderId)}/settle", new { discountKind, discountValue, servicePct, payment, customer });
        Offline?.Learn(a.BillNo);
        return a;
    }

    /// <summary>Posts one bill made offline; the server gives it its number.</summary>
    public Task<OfflineBillAnswer> SendOfflineBill(OutboxBill b) => Post<OfflineBillAnswer>("restro/offline/bills", b);

    // ---- Bills ----

    public Task<HistoryPage> History(BillFilter filter, int page) => Get<HistoryPage>($"restro/history?{filter.Query()}&page={page}");

    /// <summary>The span's bills from the history, in one answer of up to 20,000.</summary>
    public Task<ExportAnswer> ExportBills(BillFilter filter) => Get<ExportAnswer>($"restro/history?{filter.Query()}&page=0&limit=20000");

    public Task SetPayment(string id, string method, List<SplitPart>? splits) => Put($"restro/bills/{E(id)}/payment", new { method, splits });

    public Task VoidBill(string id, string reason) => Post($"restro/bills/{E(id)}/void", new { reason });

    // ---- Kitchen ----

    public async Task<List<Kot>> Kots() => (await Get<KotsAnswer>("restro/kots")).Kots;

    public Task SetKotStatus(string kotId, string status) => Put($"restro/kots/{E(kotId)}", new { status });

    /// <summary>What is new since the last pulse; since is the server's "now" from that one.</summary>
    public Task<Pulse> GetPulse(string? since, CancellationToken ct) =>
        Get<Pulse>("restro/pulse" + (string.IsNullOrEmpty(since) ? "" : "?since=" + E(since)), ct);

    // ---- Dues ----

    public Task<DuesAnswer> Dues(string search) => Get<DuesAnswer>($"restro/dues?q={E(search)}");

    public Task<GuestDues> DuesOf(string phone) => Get<GuestDues>($"restro/dues/{E(phone)}");

    /// <summary>clientRef stays the same on a retry, so money is never taken twice.</summary>
    public Task<CollectAnswer> Collect(string phone, double amount, string method, string clientRef, string note) =>
        Post<CollectAnswer>($"restro/dues/{E(phone)}/collect", new { amount, method, clientRef, note });

    // ---- Menu ----

    public Task SetAvailable(string dishId, bool available) => Put($"restro/menu/items/{E(dishId)}/available", new { available });

    public async Task<MenuCategory> AddCategory(string name) =>
        Must((await Post<CategoryAnswer>("restro/menu/categories", new { name })).Category);

    public Task RenameCategory(string id, string name) => Put($"restro/menu/categories/{E(id)}", new { name });

    public Task DeleteCategory(string id) => Delete($"restro/menu/categories/{E(id)}");

    /// <summary>Only what the dish form holds is sent: the photo, recipes, station and order stay as they are.</summary>
    public async Task<Dish> SaveDish(string? id, Dish d)
    {
        var body = new { d.Name, d.Price, d.Category, d.Veg, d.Desc, d.Available, d.Variants, d.Addons };
        return Must((id == null ? await Post<DishAnswer>("restro/menu/items", body) : await Put<DishAnswer>($"restro/menu/items/{E(id)}", body)).Item);
    }

    /// <summary>A null size is the dish's own recipe.</summary>
    public async Task<Dish> SaveRecipe(string dishId, List<RecipeLine> lines, string? size) =>
        Must((await Put<DishAnswer>($"restro/menu/items/{E(dishId)}/recipe", new { recipe = lines, size })).Item);

    public async Task<Dish> PutDishPhoto(string dishId, byte[] image, string contentType) =>
        Must((await Put<DishAnswer>($"restro/menu/items/{E(dishId)}/photo", new Blob(image, contentType))).Item);

    public async Task<Dish> DropDishPhoto(string dishId) =>
        Must((await Delete<DishAnswer>($"restro/menu/items/{E(dishId)}/photo")).Item);

    public Task DeleteDish(string id) => Delete($"restro/menu/items/{E(id)}");

    // ---- Stock ----

    public Task<StockListAnswer> Stock() => Get<StockListAnswer>("restro/stock");

    public Task<MovesAnswer> StockMoves(string id) => Get<MovesAnswer>($"restro/stock/{E(id)}/moves");

    /// <summary>kind is in, waste or count.</summary>
    public async Task<StockItem> MoveStock(string id, string kind, double qty, string note, double? cost) =>
        Must((await Post<StockAnswer>($"restro/stock/{E(id)}/moves", new { kind, qty, note, cost })).Item);

    public async Task<StockItem> AddStock(string name, string unit, double opening, double low, double cost, string group) =>
        Must((await Post<StockAnswer>("restro/stock", new { name, unit, opening, low, cost, group })).Item);

    public async Task<StockItem> SaveStock(string id, string name, string unit, double low, double cost, string group) =>
        Must((await Put<StockAnswer>($"restro/stock/{E(id)}", new { name, unit, low, cost, group })).Item);

    public Task DeleteStock(string id) => Delete($"restro/stock/{E(id)}");

    // ---- Suppliers ----

    public Task<SuppliersAnswer> Suppliers() => Get<SuppliersAnswer>("restro/suppliers");

    public Task<PurchasesAnswer> Purchases(int days) => Get<PurchasesAnswer>($"restro/purchases?days={days}");

    public Task<SupplierAnswer> Supplier(string id) => Get<SupplierAnswer>($"restro/suppliers/{E(id)}");

    public async Task<Supplier> SaveSupplier(string? id, string name, string phone, string gstin, string address, string supplies, double openingDue)
    {
        var body = new { name, phone, gstin, address, supplies, openingDue };
        return Must((id == null ? await Post<SupplierAnswer>("restro/suppliers", body) : await Put<SupplierAnswer>($"restro/suppliers/{E(id)}", body)).Supplier);
    }

    public Task DeleteSupplier(string id) => Delete($"restro/suppliers/{E(id)}");

    public Task<SupplierPayAnswer> PaySupplier(string id, double amount, string method, string note) =>
        Post<SupplierPayAnswer>($"restro/suppliers/{E(id)}/pay", new { amount, method, note });

    /// <summary>A purchase bill; its lines go into stock where the names match. clientRef makes a retry safe.</summary>
    public Task<SupplierBillAnswer> AddSupplierBill(string supplierId, double total, double gst, string billNo, string date, List<BillItemDraft> lines,
                                                    double paid, string method, string note, string clientRef, double? gstRate) =>
        Post<SupplierBillAnswer>("restro/purchases", new { supplierId, amount = total, gst, billNo, date, items = lines, paid, method, note, clientRef, gstRate });

    // ---- Reports and accounts ----

    public Task<Accounts> Accounts(string from, string to) => Get<Accounts>($"restro/accounts?{Span(from, to)}");

    /// <summary>mine is always false from the screens; true would ask for this login's own bills only (a guess).</summary>
    public Task<Report> Report(string from, string to, bool mine) =>
        Get<Report>($"restro/reports?{Span(from, to)}" + (mine ? "&mine=1" : ""));

    public Task<ItemsReport> ItemsReport(string from, string to) => Get<ItemsReport>($"restro/reports/items?{Span(from, to)}");

    public Task<GstrAnswer> Gstr(string from, string to) => Get<GstrAnswer>($"restro/gstr?{Span(from, to)}");

    public Task<AuditAnswer> Audit(string from, string to, string group, int page) =>
        Get<AuditAnswer>($"restro/audit?{Span(from, to)}&group={E(group)}&page={page}");

    public Task<ExpensesAnswer> Expenses(string from, string to) => Get<ExpensesAnswer>($"restro/expenses?{Span(from, to)}");

    public Task SaveExpense(string? id, double amount, string kind, string method, string title, string note, string date,
                            double gstRate, double? gstAmount, string vendorGstin, string billNo)
    {
        var body = new { amount, kind, method, title, note, date, gstRate, gstAmount, vendorGstin, billNo };
        return id == null ? Post("restro/expenses", body) : Put($"restro/expenses/{E(id)}", body);
    }

    public Task DeleteExpense(string id) => Delete($"restro/expenses/{E(id)}");

    // ---- QR menu and guest orders ----

    public Task<QrOrdersAnswer> QrOrders(string from, string to) => Get<QrOrdersAnswer>($"restro/qr-orders?{Span(from, to)}");

    public Task<QrInfo> Qr() => Get<QrInfo>("restro/qr");

    public Task<QrInfo> SetSlug(string slug) => Put<QrInfo>("restro/outlet/slug", new { slug });

    public Task<DomainAnswer> SetDomain(string domain) => Put<DomainAnswer>("restro/outlet/domain", new { domain });

    public Task<DomainAnswer> CheckDomain() => Post<DomainAnswer>("restro/outlet/domain/check");

    public Task<DomainAnswer> DropDomain() => Delete<DomainAnswer>("restro/outlet/domain");

    // ---- Staff ----

    public async Task<List<StaffMember>> Staff() => (await Get<StaffList>("staff")).Staff;

    /// <summary>A null discountMax means no limit; 0 means no discount at all.</summary>
    public Task SaveStaff(string? id, string name, string phone, string password, string role, bool active, List<string> permissions, int? discountMax)
    {
        var body = new { name, phone, password, role, isActive = active, permissions, discountMax };
        return id == null ? Post("staff", body) : Put($"staff/{E(id)}", body);
    }

    public Task DeleteStaff(string id) => Delete($"staff/{E(id)}");

    // ---- Plan ----

    public Task<PlanAnswer> Plan() => Get<PlanAnswer>("restro/plan");

    /// <summary>coupon is always null from the screens (a guess at what it is).</summary>
    public Task<PlanOrder> PlanOrder(int years, string? coupon, string planId) =>
        Post<PlanOrder>("restro/plan/order", new { years, coupon, planId });

    public Task<PlanPaid> PlanVerify(string orderId, string? paymentId, string? signature) =>
        Post<PlanPaid>("restro/plan/verify", new { orderId, paymentId, signature });
}

