/*
 * Keeps the orders opened and the bills settled on this till while it cannot reach the cloud, in
 * one state object that is saved as JSON and guarded by a single lock. An order is opened, given
 * lines priced against the menu and sent to stations as numbered kitchen slips, then settled.
 * Settling checks the discount and the payment, takes the next bill number and moves the bill into
 * an outbox. A sender takes bills from the outbox one at a time and reports each as sent or
 * refused; a sent bill's number from the cloud moves the local series forward. Changes are saved
 * through Done, and callers get copies rather than the stored objects.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace Wellabex.Restro.Core;

/// <summary>
/// The order book kept on this PC while the till is offline.
///
/// Bills made here wait in an outbox until they can be sent.
/// </summary>
public sealed class OfflineOrders
{
    /// <summary>
    /// Copies the shared options with indenting off. Used both for the state on disk and for the
    /// deep copies made by Copy.
    /// </summary>
    private static readonly JsonSerializerOptions Opts = new(Json.Options) { WriteIndented = false };

    /// <summary>
    /// The one lock that guards every read and change of st and billed.
    /// </summary>
    private readonly object gate = new();
    /// <summary>
    /// The path of the state file. Null means Load starts empty and Save writes nothing but reports
    /// success.
    /// </summary>
    private readonly string file;

    /// <summary>
    /// The whole saved state: open orders, outbox, day counters and bill series. It is assigned
    /// only in the constructor.
    /// </summary>
    private OfflineState st;

    /// <summary>Bills this PC has finished, so an open order page that is polled reads them instead of vanishing.</summary>
    private readonly Dictionary<string, Order> billed = [];

    /// <summary>
    /// The host sets these. By default there is no outlet and no menu, the user is unnamed with no
    /// discount ceiling, and the owner id is empty.
    /// </summary>
    public Func<Outlet?> Outlet { get; set; } = () => null;
    public Func<MenuData?> Menu { get; set; } = () => null;
    /// <summary>
    /// The second value is the user's discount ceiling as a percentage of food. When it is null,
    /// Settle does no discount check.
    /// </summary>
    public Func<(string Name, double? DiscountMax)> Who { get; set; } = () => ("", null);
    /// <summary>
    /// Stamped on each outbox bill. Bills with an empty owner are treated as any till's.
    /// </summary>
    public Func<string> OwnerId { get; set; } = () => "";
    /// <summary>
    /// Raised by Done after each change, even when the write to disk failed.
    /// </summary>
    public event Action? Changed;

    public OfflineOrders(string? file)
    {
        // A null path is allowed through; Load and Save both check for it.
        this.file = file!;
        st = Load();
    }

    /// <summary>
    /// Order ids made by Open and kot ids both start with this prefix. Owns passes any such id,
    /// whether or not it is still held here.
    /// </summary>
    public static bool IsLocal(string id) => id.StartsWith("off-", StringComparison.Ordinal);

    public bool Owns(string id) => IsLocal(id);

    /// <summary>
    /// Splits a bill number into a lazy prefix and trailing digits. For example, "A0012" gives "A"
    /// and 12, and "0012" gives "" and 12.
    /// </summary>
    private static readonly Regex Numbered = new(@"^(.*?)(\d+)$", RegexOptions.Compiled);

    private OfflineState Load()
    {
        try
        {
            // A missing file, unreadable JSON or a null result all give a fresh empty state, with
            // no error raised.
            if (file != null && File.Exists(file))
                return JsonSerializer.Deserialize<OfflineState>(File.ReadAllText(file), Opts) ?? new OfflineState();
        }
        catch { }
        return new OfflineState();
    }

    /// <summary>
    /// Writes to a .tmp file first and then moves it over the real file, so a failed write leaves
    /// the previous file whole. Any exception is turned into a false result.
    /// </summary>
    private bool Save()
    {
        if (file == null) return true;
        try
        {
            var tmp = file + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(st, Opts));
            File.Move(tmp, file, overwrite: true);
            return true;
        }
        catch { return false; }
    }

    /// <summary>A change the file could not take is refused to the caller, so no bill is believed kept that a restart would lose.</summary>
    private void Done()
    {
        // Saving comes before Changed so listeners see what is on disk. The change stays in memory
        // even when this throws.
        var kept = Save();
        Changed?.Invoke();
        if (!kept) throw new ApiException(0, "The offline order book could not be written on this PC. Check the disk and try again.");
    }

    /// <summary>
    /// Makes a deep copy by a JSON round trip, so callers cannot change held state outside the
    /// lock. Only what the serializer writes is kept.
    /// </summary>
    private static T Copy<T>(T v) => JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(v, Opts), Opts)!;

    // ---- Held orders and their lines ----

    public IReadOnlyList<OutboxBill> Waiting { get { lock (gate) return [.. st.Outbox.Select(Copy)]; } }
    public int OpenCount { get { lock (gate) return st.Open.Count; } }
    public string LastBillNo { get { lock (gate) return st.LastBillNo; } }

    private static (string Prefix, int Number) Split(string? billNo)
    {
        // A null number counts as empty. No trailing digits, or digits too large for int (such as
        // "X99999999999"), give ("", 0).
        var m = Numbered.Match(billNo ?? "");
        return !m.Success || !int.TryParse(m.Groups[2].Value, out var n) ? ("", 0) : (m.Groups[1].Value, n);
    }

    /// <summary>
    /// Learns the series as it stands, so bills made here when the connection goes carry on from the ones made online.
    /// Only ever ahead within a prefix: nothing is renumbered, and a bill that is already in the outbox keeps the number it was given.
    /// </summary>
    public void LearnSeries(string? prefix, int seq)
    {
        // A blank prefix is ignored completely, and its seq is not recorded.
        if (string.IsNullOrWhiteSpace(prefix)) return;
        lock (gate)
        {
            // The prefix is taken even when seq does not move the number.
            st.Prefix = prefix;
            var (p, n) = Split(st.LastBillNo);   // How far the series got. Not taken downwards.

            // If the last number is "A0040", learning ("A", 35) leaves it alone, ("A", 41) gives
            // "A0041", and ("B", 3) gives "B0003" because the prefix differs. The save result is
            // not checked and Changed is not raised.
            if (p != prefix || seq > n)
                st.LastBillNo = prefix + seq.ToString("D4", CultureInfo.InvariantCulture);

            Save();
        }
    }

    public void Learn(string? billNo)
    {
        // A number that cannot be split gives n = 0 and is dropped here.
        var (p, n) = Split(billNo);
        if (n <= 0) return;
        lock (gate)
        {
            var (lastPrefix, last) = Split(st.LastBillNo);

            // Once a prefix has been learnt, numbers from any other prefix are ignored.
            if (st.Prefix.Length > 0 && p != st.Prefix) return;

            // Taken when the last number had a different prefix or a lower number. Like
            // LearnSeries, it saves without raising Changed.
            if (lastPrefix != p || n > last)
            {
                st.LastBillNo = billNo;
                if (st.Prefix.Length == 0) st.Prefix = p;
                Save();
            }
        }
    }

    private string NextBillNo()
    {
        var (prefix, n) = Split(st.LastBillNo);
        // The prefix comes from the learnt prefix first, then from the last number, then from the
        // outlet's BillPrefix. With last "A0041" the result is "A0042"; with prefix "A" and
        // nothing billed it is "A0001".
        var p = st.Prefix.Length > 0 ? st.Prefix : prefix.Length > 0 ? prefix : Outlet()?.BillPrefix ?? "";

        // The series is not moved here. Settle stores the number it uses.
        if (p.Length == 0 && n == 0) return "";   // Nothing billed yet and no prefix set, so no number.
        return p + (n + 1).ToString("D4", CultureInfo.InvariantCulture);
    }

    public Order Open(string kind, string label = "")
    {
        Order held;
        lock (gate)
        {
            // Any kind other than takeaway or delivery becomes counter. The label is trimmed but
            // not capped here, unlike SetLabel.
            held = new Order { Id = "off-" + Guid.NewGuid().ToString("N"), Kind = kind is "takeaway" or "delivery" ? kind : "counter", Status = "open", Label = label.Trim(), CreatedAt = Fmt.NowIso() };

            var day = Fmt.TodayIst();

            // Order and kot numbers restart when the day changes. AddItems makes the same check.
            if (st.Day != day)
            {
                st.Day = day;
                st.OrderNo = 0;
                st.KotNo = 0;
            }

            // The first order of a day is numbered 1.
            held.No = ++st.OrderNo;
            st.Open.Add(held);
            Done();
            return Copy(held);
        }
    }

    private Order Find(string id) =>
        st.Open.FirstOrDefault(o => o.Id == id)
        ?? throw new ApiException(404, "This bill made offline is not on this PC any more.");

    /// <summary>The order, whether it is still on the board or has already been billed here and is waiting to go in.</summary>
    public Order Get(string id)
    {
        // Billed orders are looked up first. billed lives only in memory, so after a restart a
        // billed id gives the 404 from Find.
        lock (gate)
            return Copy(billed.TryGetValue(id, out var done) ? done : Find(id));
    }

    private static void Sum(Order o)
    {
        // Every line's Amount is recomputed, cancelled ones included. Food is rounded once on the
        // sum of live lines, not added up from rounded amounts.
        foreach (var l in o.Lines) l.Amount = BillMath.R2(l.Qty * l.Price);
        o.Food = BillMath.R2(o.Live.Sum(l => l.Qty * l.Price));
        o.Items = o.Live.Sum(l => l.Qty);
    }

    public OrderAnswer AddItems(string id, IEnumerable<CartLine> lines, bool kot)
    {
        lock (gate)
        {
            var o = Find(id);
            // With no menu, each line keeps the cart's own price, veg flag and no GST rate, and
            // its station is kitchen.
            var menu = Menu();
            var added = new List<OrderLine>();
            foreach (var c in lines)
            {
                var dish = menu?.Items.FirstOrDefault(d => d.Id == c.Item);
                // The status is "sent" even when no slip is printed.
                var line = new OrderLine
                {
                    Id = Guid.NewGuid().ToString("N"),
                    Item = c.Item, Name = c.Name, Variant = c.Variant,
                    Addons = [.. c.AddonList], Qty = c.Qty, Price = Priced(dish, c),
                    Notes = c.Notes, Veg = dish?.Veg ?? c.Veg,
                    Station = dish?.Station ?? "kitchen", Status = "sent",
                    GstRate = dish?.GstRate,
                };
                o.Lines.Add(line);
                added.Add(line);
            }
            Sum(o);

            var kots = new List<Kot>();

            // One slip per station, each with its own kitchen number.
            if (kot && added.Count > 0)
                foreach (var g in added.GroupBy(l => l.Station))
                {
                    // The same day rollover as Open, so kot numbers also restart daily.
                    var today = Fmt.TodayIst();
                    if (st.Day != today) { st.Day = today; st.OrderNo = 0; st.KotNo = 0; }
                    // Each station group takes the next number. Lines for two stations get, for
                    // example, 7 and 8.
                    var n = ++st.KotNo;
                    kots.Add(new Kot
                    {
                        Id = "off-kot-" + Guid.NewGuid().ToString("N"), No = n,
                        Station = g.Key, Kind = o.Kind, OrderNo = o.No, OrderId = o.Id, Label = o.Label,
                        By = Who().Name, At = Fmt.NowIso(),
                        Lines = [.. g.Select(l => new KotLine { Name = l.Name, Variant = l.Variant, Addons = [.. l.Addons], Qty = l.Qty, Notes = l.Notes })],
                    });
                    // Each line records the slip it went out on.
                    foreach (var l in g) l.KotNo = n;
                }

            // Saved whether or not slips were made, because the lines and counters have changed.
            Done();
            return new OrderAnswer { Success = true, Order = Copy(o), Kots = kots };
        }
    }

    private static double Priced(Dish? d, CartLine c)
    {
        // An unknown dish keeps the cart price as given.
        if (d == null) return BillMath.R2(c.Price);
        var price = d.Price;

        if (d.Variants.Count > 0)
        {
            // Variant names are matched trimmed and case-insensitively. No match falls back to the
            // cart price.
            var v = d.Variants.FirstOrDefault(x => string.Equals(x.Name.Trim(), c.Variant.Trim(), StringComparison.OrdinalIgnoreCase));
            if (v == null) return BillMath.R2(c.Price);
            price = v.Price;
        }

        // Add-ons are matched the same way, unknown ones are ignored, and a name given twice is
        // charged once. For example, variant "Full" at 220 with "Cheese" at 30 listed twice gives
        // 250.
        var add = c.AddonList.Select(a => d.Addons.FirstOrDefault(x => string.Equals(x.Name.Trim(), a.Trim(), StringComparison.OrdinalIgnoreCase)))
                             .Where(x => x is not null).DistinctBy(x => x!.Name).Sum(x => BillMath.R2(x!.Price));

        return BillMath.R2(price + add);
    }

    public Order SetLineQty(string id, string lineId, double qty)
    {
        lock (gate)
        {
            var o = Find(id);
            var line = o.Lines.FirstOrDefault(x => x.Id == lineId) ?? throw new ApiException(404, "That dish is not on the order");
            // A quantity of zero or less cancels the line but keeps its Qty. A positive quantity
            // leaves Status as it is.
            if (qty <= 0) line.Status = "cancelled";
            else line.Qty = qty;
            Sum(o);
            Done();
            return Copy(o);
        }
    }

    public Order SetLabel(string id, string label)
    {
        lock (gate)
        {
            var o = Find(id);
            // Trimmed, then cut to 40 characters.
            o.Label = label.Trim().Length > 40 ? label.Trim()[..40] : label.Trim();
            Done();
            return Copy(o);
        }
    }

    public Order Cancel(string id)
    {
        lock (gate)
        {
            var o = Find(id);
            // The order leaves the board but is not put in billed, so a later Get gives 404. The
            // returned copy shows "cancelled".
            st.Open.Remove(o);
            o.Status = "cancelled";
            Done();
            return Copy(o);
        }
    }

    public void DropIfEmpty(string id)
    {
        lock (gate)
        {
            var o = st.Open.FirstOrDefault(x => x.Id == id);
            // An unknown id, or an order with any live line, is left alone. No status is set on
            // the order it removes.
            if (o == null || o.Live.Any()) return;
            st.Open.Remove(o);
            Done();
        }
    }

    private BillTotals Work(Order o, string discountKind, double discountValue, double? servicePct)
    {
        var outlet = Outlet();
        // A given service percentage comes first, then the outlet's default, then 0. With no
        // outlet there is no GST.
        var service = servicePct ?? outlet?.ServiceChargePct ?? 0;

        var totals = BillMath.BillOf(o.Live.Select(l => new BillMath.Row(l.Qty, l.Price, l.GstRate)),
                                     outlet?.GstMode ?? "none", outlet?.GstRate ?? 0, discountKind, discountValue, service);
        totals.Lines = BillMath.GroupLines(o.Live);
        totals.DefaultServicePct = outlet?.ServiceChargePct ?? 0;
        return totals;
    }

    public BillTotals Quote(string id, string discountKind, double discountValue, double? servicePct)
    {
        // Only computes totals; nothing is changed or saved.
        lock (gate) return Work(Find(id), discountKind, discountValue, servicePct);
    }

    /// <summary>
    /// Any other method becomes cash. Credit cannot be one part of a split.
    /// </summary>
    private static readonly string[] Pay = ["cash", "upi", "card", "split", "credit"];
    private static readonly string[] SplitPay = ["cash", "upi", "card"];
    /// <summary>
    /// Ten digits, the first from 6 to 9.
    /// </summary>
    private static readonly Regex Mobile = new(@"^[6-9]\d{9}$", RegexOptions.Compiled);

    public SettleAnswer Settle(string id, string discountKind, double discountValue, double? servicePct,
                               Payment payment, OrderCustomer customer)
    {
        lock (gate)
        {
            var o = Find(id);
            if (!o.Live.Any()) throw new ApiException(400, "Add a dish before billing");

            var totals = Work(o, discountKind, discountValue, servicePct);
            if (totals.GrandTotal <= 0) throw new ApiException(400, "The bill comes to nothing. Check the discount.");

            var (who, ceiling) = Who();

            // The 0.004 margin lets a rounding remainder pass as no discount. The ceiling is
            // measured against food, not the grand total.
            if (ceiling is { } limit && totals.Discount > 0.004)
            {
                if (limit <= 0) throw new ApiException(403, "You cannot give a discount. Ask the owner or the manager.");

                // On food of 1000 with a ceiling of 10, the allowed discount is 100, and 100.50 is
                // refused.
                var allowed = BillMath.R2(totals.Food * limit / 100);
                if (totals.Discount > allowed + 0.01)
                    throw new ApiException(403, $"You can give up to {Fmt.Pct(limit)}% off, ₹{Fmt.Qty(allowed)} on this bill.");
            }

            var method = Pay.Contains(payment.Method) ? payment.Method : "cash";

            var splits = new List<SplitPart>();
            if (method == "split")
            {
                // Parts of zero or less are dropped, and unknown part methods become cash.
                splits = [.. payment.Splits.Select(s => new SplitPart { Method = SplitPay.Contains(s.Method) ? s.Method : "cash", Amount = BillMath.R2(s.Amount) }).Where(s => s.Amount > 0)];

                var gave = BillMath.R2(splits.Sum(s => s.Amount));

                // There must be at least two parts, summing to within 0.01 of the bill. On a bill
                // of 500, cash 200 with UPI 300 passes, but cash 500 alone fails.
                if (splits.Count < 2 || Math.Abs(gave - totals.GrandTotal) > 0.01)
                    throw new ApiException(400, "The parts come to ₹" + Fmt.Qty(gave) + "; the bill is ₹" + Fmt.Qty(totals.GrandTotal));
            }

            // Received counts only for cash. Zero means no amount was given, so there is no check
            // and no change.
            var received = method == "cash" ? BillMath.R2(payment.Received) : 0;
            if (received > 0 && received < totals.GrandTotal)
                throw new ApiException(400, $"₹{Fmt.Qty(received)} received is less than the bill (₹{Fmt.Qty(totals.GrandTotal)})");

            // 500 received on a bill of 460 gives change of 40.
            var change = received > 0 ? BillMath.R2(received - totals.GrandTotal) : 0;

            var cust = new OrderCustomer
            {
                Name = (customer.Name ?? "").Trim(),
                Phone = new string((customer.Phone ?? "").Where(char.IsDigit).ToArray()),
            };

            // Only the last ten digits are kept, so a longer number with a country code is cut
            // down to ten.
            if (cust.Phone.Length > 10) cust.Phone = cust.Phone[^10..];

            Payment paid;
            if (method == "credit")
            {
                // Credit needs a name of at least two characters and a phone that passes Mobile.
                if (cust.Name.Length < 2 || !Mobile.IsMatch(cust.Phone))
                    throw new ApiException(400, "Udhaar needs the guest's name and 10-digit phone number");

                // What is taken now is cash, UPI or card, or nothing.
                var now = Math.Max(0, BillMath.R2(payment.PaidNow));
                var with = SplitPay.Contains(payment.PaidWith) ? payment.PaidWith : "cash";

                // Paying the whole bill leaves no credit, so it is refused.
                if (now >= totals.GrandTotal - 0.004)
                    throw new ApiException(400, "That pays the whole bill. Choose cash, UPI or card instead.");

                // On a bill of 800 with 300 now by UPI, the record is a split of UPI 300 and
                // credit 500, with 500 due.
                var left = BillMath.R2(totals.GrandTotal - now);

                // Recorded over the bill's own till methods, so the day's sheet stays true:
                // a method sits beside another and credit takes the difference, as a split does.
                paid = !(now > 0)
                    ? new Payment { Method = "credit", Due = left }
                    : new Payment
                    {
                        Method = "split",
                        Splits = [new SplitPart { Method = with, Amount = now }, new SplitPart { Method = "credit", Amount = left }],
                        Due = left,
                    };
            }
            else
                paid = new Payment { Method = method, Splits = splits, Received = received, Change = change };

            var billedAt = Fmt.NowIso();
            var billNo = NextBillNo();

            // Bills made before any number is known show "Offline" but go to the outbox with an
            // empty BillNo.
            totals.BillNo = billNo.Length > 0 ? billNo : "Offline";
            totals.Payment = paid;
            totals.Customer = cust;
            totals.By = who;
            totals.At = billedAt;
            totals.Kind = o.Kind;
            totals.OrderNo = o.No;

            // ClientRef ties later calls to Sent and Refused back to this bill. The outbox keeps
            // the discount inputs and the payment as requested, not the credit split built above.
            st.Outbox.Add(new OutboxBill
            {
                ClientRef = "till-" + Guid.NewGuid().ToString("N"),
                Owner = OwnerId(), Kind = o.Kind, Label = o.Label, At = billedAt, BillNo = billNo, Lines = [.. o.Live.Select(Copy)],
                DiscountKind = discountKind, DiscountValue = discountValue, ServicePct = servicePct,
                Payment = new Payment { Method = method, Splits = splits, Received = received, PaidNow = payment.PaidNow, PaidWith = payment.PaidWith },
                Customer = cust, Total = totals.GrandTotal,
            });

            // Only a real number moves the series, so the next bill here follows it.
            if (billNo.Length > 0) st.LastBillNo = billNo;

            st.Open.Remove(o);
            o.Status = "billed";
            o.BillNo = totals.BillNo;
            o.Total = totals.GrandTotal;
            o.Bill = totals;
            o.Customer = cust;

            // Kept, so a waiter's open bill page that asks again gets the number rather than 404.
            billed[o.Id] = o;

            Done();

            return new SettleAnswer { Success = true, BillNo = totals.BillNo, Bill = Copy(totals), Order = Copy(o) };
        }
    }

    /// <summary>The bill to try next. One refused is skipped, not blocked on, and an unclaimed one is free for any till.</summary>
    public OutboxBill? NextToSend()
    {
        // OwnerId is read outside the lock. Bills are tried in the order they were added, and the
        // bill stays in the outbox until Sent removes it.
        var owner = OwnerId();
        lock (gate) return st.Outbox.FirstOrDefault(b => b.Error.Length == 0 && (b.Owner.Length == 0 || b.Owner == owner)) is { } b ? Copy(b) : null;
    }

    public (int Waiting, int Refused, int Theirs) Count()
    {
        var owner = OwnerId();
        lock (gate)
        {
            // Waiting and Refused count only this till's bills and unclaimed ones. Theirs counts
            // the bills owned by other tills.
            var mine = st.Outbox.Where(b => b.Owner.Length == 0 || b.Owner == owner).ToList();
            return (mine.Count(b => b.Error.Length == 0), mine.Count(b => b.Error.Length > 0), st.Outbox.Count - mine.Count);
        }
    }

    /// <summary>
    /// A bill the cloud has taken: it leaves the outbox, and the number it was given is learnt.
    /// </summary>
    public void Sent(string clientRef, OfflineBillAnswer a)
    {
        // An unknown ref removes nothing but still saves and raises Changed.
        lock (gate) { st.Outbox.RemoveAll(b => b.ClientRef == clientRef); Done(); }
        // Learn takes the lock itself and may move the series to the cloud's number.
        Learn(a.BillNo);
    }

    /// <summary>
    /// The cloud refused a bill, so it stays in the outbox, marked, until it is retried.
    /// </summary>
    public void Refused(string clientRef, string message)
    {
        lock (gate)
        {
            var b = st.Outbox.FirstOrDefault(x => x.ClientRef == clientRef);
            // An unknown ref is ignored. An empty message is stored as "Refused", and Tries counts
            // refusals.
            if (b == null) return;

            b.Error = message.Length > 0 ? message : "Refused";
            b.Tries++;
            Done();
        }
    }

    public void RetryAll()
    {
        lock (gate)
        {
            // Clears refusals on every bill, other tills' included, so NextToSend can offer them
            // again. Tries is not reset.
            foreach (var b in st.Outbox) b.Error = "";
            Done();
        }
    }
}
