using System.Text.Json.Serialization;

namespace Wellabex.Restro.Core;

/// <summary>One cooking ticket on the wire: numbered once at birth, carrying its own dish-name snapshot in scope.</summary>
public sealed class PulseKot
{
    public string Id { get; set; } = "";
    public int No { get; set; }
    public string Station { get; set; } = "kitchen";
    public string Kind { get; set; } = "dine";
    public int TableNo { get; set; }
    public int OrderNo { get; set; }
    public string OrderId { get; set; } = "";
    public string Label { get; set; } = "";
    public List<KotLine> Lines { get; set; } = new();
    public string By { get; set; } = "";
    /// <summary>
    /// At and ReadyAt have no default, unlike the other strings, so they stay null when the JSON
    /// omits them.
    /// </summary>
    public string At { get; set; }
    public string ReadyAt { get; set; }

    /// <summary>
    /// Where and Dishes are worked out on read and never serialised, so the wire shape carries only
    /// the raw fields they are built from.
    /// </summary>
    [JsonIgnore]
    public string Where => Names.OrderTitle(Kind, TableNo, OrderNo, Label);
    [JsonIgnore]
    public string Dishes => Names.Dishes(Lines);

    /// <summary>
    /// The status is always set to "new" whatever the ticket's state, and the same Lines list
    /// instance is handed over rather than a copy, so edits to one show in the other.
    /// </summary>
    public Kot AsKot() => new()
    {
        Id = Id, No = No, Station = Station, Status = "new", Kind = Kind,
        TableNo = TableNo, OrderNo = OrderNo, OrderId = OrderId, Label = Label,
        Lines = Lines, By = By, At = At, ReadyAt = ReadyAt,
    };
}

/// <summary>An unbilled, unvoided order column on the wire. NO
/// order total here — Items/Food count what is still owed, Where/Dishes are the words for it.</summary>
public sealed class PulseOrder
{
    public string Id { get; set; } = "";
    public string Kind { get; set; } = "dine";
    public int No { get; set; }
    public int TableNo { get; set; }
    public string Label { get; set; } = "";
    public List<KotLine> Lines { get; set; } = new();
    public double Items { get; set; }
    public double Food { get; set; }
    public string At { get; set; }

    /// <summary>
    /// Uses No as the order number, whereas PulseKot passes its OrderNo.
    /// </summary>
    [JsonIgnore]
    public string Where => Names.OrderTitle(Kind, TableNo, No, Label);
    [JsonIgnore]
    public string Dishes => Names.Dishes(Lines);
}

public sealed class PulseLow
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public double Stock { get; set; }
    public double Low { get; set; }
    public string Unit { get; set; } = "";
    public string At { get; set; }
}

public sealed class Pulse
{
    public bool Success { get; set; }
    public string Now { get; set; } = "";
    public List<PulseKot> Kots { get; set; } = new();
    public List<PulseKot> Ready { get; set; } = new();
    public List<PulseOrder> Orders { get; set; } = new();
    public List<PulseLow> Low { get; set; } = new();
}

public sealed class PlanOffer
{
    public string PlanId { get; set; } = "";
    public string Name { get; set; } = "";
    public string Label { get; set; } = "";
    public string Kind { get; set; } = "buy";
    /// <summary>
    /// Defaults of 365 days and 599 for both Price and Payable apply only when the JSON leaves
    /// those fields out; an offer that sends them keeps the sent values.
    /// </summary>
    public int Days { get; set; } = 365;
    public List<string> Platforms { get; set; } = new();
    public double Price { get; set; } = 599;
    public int ExtraDays { get; set; }
    public double GstPct { get; set; }
    public double Gst { get; set; }
    public double Payable { get; set; } = 599;
    public bool GstOnTop { get; set; }
    public double Rate { get; set; }
}

/// <summary>shared/subscription-payments.js normalises each stored row behind every answer:
/// Data as a FLAT {id, plan, paymentId, amount}, the dates only when the writer has
/// them — older rows (the nightly sweeps) CARRY none, so they stay null.</summary>
public sealed class PlanPayment
{
    public string Id { get; set; } = "";
    public string Plan { get; set; } = "";
    public string PaymentId { get; set; } = "";
    public double Amount { get; set; }
    /// <summary>
    /// The dates are nullable because stored rows without them must read back as null rather than
    /// as an empty string.
    /// </summary>
    public string? StartDate { get; set; }
    public string? EndDate { get; set; }
    public string? PaidAt { get; set; }
}

/// <summary>routes/subscription.js planState answer when the client is EXISTING — the end date,
/// the plan-type, the offer and the pay-history ride it together, so one open of day 365 / plan
/// 2-year reads every figure without a second request (the client reads, never figures).</summary>
public sealed class PlanAnswer
{
    public bool Success { get; set; }
    public SubState Plan { get; set; } = new();
    public PlanOffer Offer { get; set; } = new();
    public List<PlanOffer> Offers { get; set; } = new();
    public List<PlanPayment> Payments { get; set; } = new();
}

public sealed class PlanOrder
{
    public bool Success { get; set; }
    public string OrderId { get; set; } = "";
    /// <summary>
    /// Amount is a whole number, unlike the double Price, Gst and Payable beside it, so it is not
    /// interchangeable with those fields.
    /// </summary>
    public long Amount { get; set; }
    public string Currency { get; set; } = "INR";
    public string Key { get; set; } = "";
    public string Label { get; set; } = "";
    public int Years { get; set; } = 1;
    public int Days { get; set; } = 365;
    public double Price { get; set; }
    public double Gst { get; set; }
    public double Payable { get; set; }
    public bool GstOnTop { get; set; }
}

public sealed class PlanPaid
{
    public bool Success { get; set; }
    public bool Already { get; set; }
    public SubState Plan { get; set; } = new();
    public string InvoiceNo { get; set; } = "";
    public double Paid { get; set; }
    public int ExtraDays { get; set; }
}

/// <summary>Display words, ported verbatim from restaurant-billing.html — the core words a
/// waiter says are composed HERE so a C# heart names a column the way the web heart did.</summary>
public static class Names
{
    public static string OrderTitle(string kind, int tableNo, int no, string label = "")
    {
        // Any kind other than dine, counter or delivery, including an unknown or empty one, falls
        // through to the takeaway wording.
        var main = kind switch
        {
            "dine" => $"Table {tableNo}",
            "counter" => $"Quick bill #{no}",
            "delivery" => $"Delivery #{no}",
            _ => $"Takeaway #{no}",
        };
        // A label of only spaces counts as absent, so the plain title is returned unchanged.
        if (string.IsNullOrWhiteSpace(label)) return main;
        // With a label, dine keeps the table name and appends the label, for example "Table 4 ·
        // Window"; every other kind drops its word and leads with the label, for example "Rahul ·
        // #12".
        return kind == "dine" ? $"{main} · {label}" : $"{label} · #{no}";
    }

    /// <summary>
    /// Each line reads as quantity, name and an optional variant in brackets, joined by commas, for
    /// example "2 Naan (butter), 1 Dal". An empty list gives an empty string.
    /// </summary>
    public static string Dishes(IEnumerable<KotLine> lines) =>
        string.Join(", ", lines.Select(l => $"{Fmt.Qty(l.Qty)} {l.Name}{(string.IsNullOrWhiteSpace(l.Variant) ? "" : " (" + l.Variant + ")")}"));
}

/// <summary>A bill cut while the shop's server was out of reach (the one place a
/// total EXISTS locally): posted verbatim to /restaurant/bill when a heart next reaches one, who
/// HOLDS THE PEN on the bill number — so Client/waiter0.7/bill/save.js re-files the local row.</summary>
public sealed class OutboxBill
{
    public string ClientRef { get; set; } = "";
    public string Owner { get; set; } = "";
    public string Kind { get; set; } = "counter";
    public string Label { get; set; } = "";
    public List<OrderLine> Lines { get; set; } = new();
    public string DiscountKind { get; set; } = "";
    public double DiscountValue { get; set; }
    /// <summary>
    /// Null means no service percentage was given, which differs from an explicit zero.
    /// </summary>
    public double? ServicePct { get; set; }
    public Payment Payment { get; set; } = new();
    public OrderCustomer Customer { get; set; } = new();
    public double Total { get; set; }
    public string At { get; set; } = "";
    /// <summary>
    /// BillNo is the local number; the number the server answers with can differ, and Renumber
    /// records the change.
    /// </summary>
    public string BillNo { get; set; } = "";
    /// <summary>
    /// Tries and Error hold the send attempts and the last failure for this queued bill.
    /// </summary>
    public int Tries { get; set; }
    public string Error { get; set; } = "";
}

/// <summary>Verbatim renumber notice — the reason for the number change is never hidden.</summary>
public sealed class Renumber
{
    public string Was { get; set; } = "";
    public string Now { get; set; } = "";
}

/// <summary>routes/offline.js plus Host 0.8 Sync.cs's queue roll-up: the one bill/save an
/// Offline state's outbox carries, the exact answering object (restaurant-bill.js returns the
/// bill directly), plus the Renumbered a heart reads off the POST ANSWER itself (Sync.cs pops
/// the outbox row once saved, so this record is where a heart learns what to re-home).</summary>
public sealed class OfflineBillAnswer
{
    public bool Success { get; set; }
    public bool Already { get; set; }
    public string BillNo { get; set; } = "";
    public string InvoiceId { get; set; } = "";
    /// <summary>
    /// Bill and Renumbered are nullable because an answer may carry neither.
    /// </summary>
    public BillTotals? Bill { get; set; }
    public Renumber? Renumbered { get; set; }
}

/// <summary>One shop's offline cut: its own number locks (Client/waiter0.7/bill/save.js's
/// (outlet,kind) key), its open orders and its outbox of bills waiting to fly.
/// routes/offline.js's next* functions hang over the flat type-qualified keys
/// (`orders:$"{outlet}:{kind}"`), so the flat JSON map is an interchange shape on disk —
/// OutboxBill and OfflineBillAnswer keep it (Offline.Outbox.json / Offline.Bill.json); this
/// record is the per-shop nesting a C# heart keeps in memory (Host 0.8's Offline.cs).</summary>
public sealed class OfflineState
{
    /// <summary>
    /// OrderNo and KotNo are the next local numbers for this shop while it is offline.
    /// </summary>
    public int OrderNo { get; set; }
    public int KotNo { get; set; }
    public List<Order> Open { get; set; } = new();
    public List<OutboxBill> Outbox { get; set; } = new();
    public string LastBillNo { get; set; } = "";
    public string Prefix { get; set; } = "";
    public string Day { get; set; } = "";
}
