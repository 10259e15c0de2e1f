/*
 * Defines the JSON shapes of the ordering flow. An Order holds OrderLines and KotBriefs, and once
 * billed it holds a BillTotals with its Payment and BillLines. Kot and KotLine describe the
 * kitchen tickets, and DueBill with DueCollection tracks what is still owed. The Answer classes
 * wrap results with a Success flag. Properties marked JsonIgnore are computed from stored fields
 * and are never written out. States are plain strings compared by exact literal, such as "new",
 * "cancelled" and "open".
 */
using System.Text.Json.Serialization;

namespace Wellabex.Restro.Core;

public sealed class OrderLine
{
    public string Id { get; set; } = "";
    public string Item { get; set; } = "";
    public string Name { get; set; } = "";
    public string Variant { get; set; } = "";
    public List<string> Addons { get; set; } = new();
    /// <summary>
    /// Quantity is a double that starts at 1, so a line built without a quantity counts as one
    /// serving.
    /// </summary>
    public double Qty { get; set; } = 1;
    public string Notes { get; set; } = "";
    public string Veg { get; set; } = "veg";
    public double Price { get; set; }
    public double Amount { get; set; }
    public string Station { get; set; } = "kitchen";
    public int KotNo { get; set; }
    /// <summary>
    /// The exact value "cancelled" drops the line from Order.Live. The value "new", combined with
    /// Guest, makes the line Waiting. Both comparisons are case-sensitive.
    /// </summary>
    public string Status { get; set; } = "new";

    /// <summary>What a diner sent in.</summary>
    public bool Guest { get; set; }
    /// <summary>A diner's line the desk has not yet taken.</summary>
    [JsonIgnore]
    public bool Waiting => Guest && Status == "new";
    /// <summary>The dish's own GST rate.</summary>
    public double? GstRate { get; set; }
}

/// <summary>One part of a split tender.</summary>
public sealed class SplitPart
{
    /// <summary>
    /// A part whose Method is "credit" makes Payment.OnCredit true, whatever the other parts are.
    /// </summary>
    public string Method { get; set; } = "cash";
    public double Amount { get; set; }
}

/// <summary>One KOT, seen from within an order.</summary>
public sealed class KotBrief
{
    public string Id { get; set; } = "";
    public int No { get; set; }
    public string Station { get; set; } = "kitchen";
    public string Status { get; set; } = "new";
    public string At { get; set; }
}

public sealed class Payment
{
    public string Method { get; set; } = "cash";
    /// <summary>The parts of a split tender.</summary>
    public List<SplitPart> Splits { get; set; } = new();
    /// <summary>
    /// OnCredit is true when Method is "credit" or when any split part is "credit". For example,
    /// Method "cash" with parts cash 300 and credit 200 still gives true. With no splits, only
    /// Method decides.
    /// </summary>
    [JsonIgnore]
    public bool OnCredit => Method == "credit" || Splits.Any(s => s.Method == "credit");
    public double Received { get; set; }
    public double Change { get; set; }
    /// <summary>How the part paid now was paid.</summary>
    public string PaidWith { get; set; } = "cash";
    /// <summary>What changed hands — the rest is still owed as udhaar.</summary>
    public double PaidNow { get; set; }
    public double Due { get; set; }
}

public sealed class BillLine
{
    public string Item { get; set; } = "";
    public string Name { get; set; } = "";
    public string Variant { get; set; } = "";
    public List<string> Addons { get; set; } = new();
    public string Notes { get; set; } = "";
    public string Veg { get; set; } = "veg";
    public double Qty { get; set; }
    public double Price { get; set; }
    public double Amount { get; set; }
}

/// <summary>
/// The stored breakdown of a struck bill: amounts from food through discount, service charge, tax
/// and round-off to GrandTotal, plus the invoice number, customer, payment and lines. Nothing here
/// computes these figures; they are kept as assigned.
/// </summary>
public sealed class BillTotals
{
    /// <summary>
    /// At has no initializer, so it is null until assigned, like the other At and timestamp fields
    /// in this file.
    /// </summary>
    public string At { get; set; }
    public double Food { get; set; }
    /// <summary>
    /// Mode defaults to "none", the same default as Outlet.GstMode.
    /// </summary>
    public string Mode { get; set; } = "none";
    public List<GstRow> ByRate { get; set; } = new();
    public double Discount { get; set; }
    public string DiscountKind { get; set; } = "";
    public double DiscountValue { get; set; }
    public double ServicePct { get; set; }
    public double ServiceCharge { get; set; }
    public double Taxable { get; set; }
    public double Tax { get; set; }
    public double Cgst { get; set; }
    public double Sgst { get; set; }
    public double RoundOff { get; set; }
    public double GrandTotal { get; set; }
    /// <summary>The invoice number.</summary>
    public string BillNo { get; set; } = "";
    /// <summary>
    /// Customer and Payment have no initializer and stay null on a fresh BillTotals.
    /// </summary>
    public OrderCustomer Customer { get; set; }
    public Payment Payment { get; set; }
    public double DefaultServicePct { get; set; }
    public List<BillLine> Lines { get; set; } = new();
    public int TableNo { get; set; }
    public int OrderNo { get; set; }
    public string By { get; set; } = "";
    public string Kind { get; set; } = "";
}

public sealed class Order
{
    public string Id { get; set; } = "";
    public string Kind { get; set; } = "dine";
    public string TableId { get; set; } = "";
    public int No { get; set; }
    public int TableNo { get; set; }
    public int Guests { get; set; }
    public string GuestAt { get; set; }
    public OrderCustomer Customer { get; set; } = new();
    public string Waiter { get; set; } = "";
    /// <summary>
    /// Status starts as "open". GuestWaiting needs this value together with Accepted being false.
    /// </summary>
    public string Status { get; set; } = "open";
    public string Source { get; set; } = "app";
    /// <summary>
    /// Accepted defaults to true, so an order is GuestWaiting only when it is explicitly created or
    /// set with false.
    /// </summary>
    public bool Accepted { get; set; } = true;
    /// <summary>"Canteen 4, cap" — what the owner typed for a sale with neither table nor name.</summary>
    public string Label { get; set; } = "";
    public string Notes { get; set; } = "";
    public List<OrderLine> Lines { get; set; } = new();
    public List<KotBrief> Kots { get; set; } = new();
    public double Food { get; set; }
    public double Items { get; set; }
    public double Total { get; set; }
    /// <summary>
    /// Bill has no initializer and stays null on a new Order, unlike Customer, which starts as an
    /// empty OrderCustomer.
    /// </summary>
    public BillTotals Bill { get; set; }
    public string BillNo { get; set; } = "";
    public string CreatedAt { get; set; }
    public string BilledAt { get; set; }
    public string VoidedAt { get; set; }
    public string VoidReason { get; set; } = "";
    public string VoidBy { get; set; } = "";

    /// <summary>
    /// Live keeps every line whose Status is anything other than exactly "cancelled". It is
    /// re-evaluated on each enumeration.
    /// </summary>
    [JsonIgnore] public IEnumerable<OrderLine> Live => Lines.Where(l => l.Status != "cancelled");
    /// <summary>
    /// Voided is true when VoidedAt holds any non-blank text. VoidReason and VoidBy have no effect
    /// on it.
    /// </summary>
    [JsonIgnore] public bool Voided => !string.IsNullOrWhiteSpace(VoidedAt);
    /// <summary>A QR order the desk has not yet let through.</summary>
    [JsonIgnore] public bool GuestWaiting => !Accepted && Status == "open";
    /// <summary>
    /// Selects lines that are Guest and still "new". This is independent of the order-level
    /// GuestWaiting flag, which looks at Accepted and Status instead.
    /// </summary>
    [JsonIgnore] public IEnumerable<OrderLine> WaitingLines => Lines.Where(l => l.Waiting);
    /// <summary>
    /// The title is built by Names.OrderTitle from kind, table number, order number and label.
    /// Kot.Where and OrderBrief.Title make the same call, so all three read alike.
    /// </summary>
    [JsonIgnore] public string Title => Names.OrderTitle(Kind, TableNo, No, Label);
}

/// <summary>
/// Carries only what a ticket prints for a line: name, size, add-ons, quantity, notes and the veg
/// mark. It has no price or id.
/// </summary>
public sealed class KotLine
{
    public string Name { get; set; } = "";
    public string Variant { get; set; } = "";
    public List<string> Addons { get; set; } = new();
    public double Qty { get; set; } = 1;
    public string Notes { get; set; } = "";
    public string Veg { get; set; } = "veg";
}

public sealed class Kot
{
    public string Id { get; set; } = "";
    public int No { get; set; }
    public string Station { get; set; } = "kitchen";
    public string Status { get; set; } = "new";
    public string Kind { get; set; } = "dine";
    public int TableNo { get; set; }
    public string OrderId { get; set; } = "";
    public int OrderNo { get; set; }
    public string Label { get; set; } = "";
    public List<KotLine> Lines { get; set; } = new();
    public string At { get; set; }
    public string By { get; set; } = "";
    public string ReadyAt { get; set; }
    /// <summary>
    /// Uses OrderNo in place of No, because a Kot's own No is its ticket number, not the order's.
    /// </summary>
    [JsonIgnore] public string Where => Names.OrderTitle(Kind, TableNo, OrderNo, Label);
}

public sealed class OrderAnswer
{
    public bool Success { get; set; }
    public Order Order { get; set; }
    public bool Existing { get; set; }
    /// <summary>
    /// Kots starts as an empty list, so a result with no tickets yields an empty list rather than
    /// null.
    /// </summary>
    public List<Kot> Kots { get; set; } = new();
}

/// <summary>A live order in brief.</summary>
public sealed class OrderBrief
{
    public string Id { get; set; } = "";
    public string Kind { get; set; } = "dine";
    public int TableNo { get; set; }
    public int No { get; set; }
    public string Customer { get; set; } = "";
    public double Food { get; set; }
    public double Items { get; set; }
    public string Source { get; set; } = "app";
    public bool Accepted { get; set; } = true;
    public string Since { get; set; }
    public string Label { get; set; } = "";
    /// <summary>
    /// Same title rule as Order.Title, computed from the brief's own copies of the fields.
    /// </summary>
    [JsonIgnore] public string Title => Names.OrderTitle(Kind, TableNo, No, Label);
}

public sealed class OrdersAnswer
{
    public bool Success { get; set; }
    public List<OrderBrief> Orders { get; set; } = new();
}

public sealed class QuoteAnswer
{
    public bool Success { get; set; }
    /// <summary>
    /// Bill starts as an empty BillTotals, so a reader finds zeros and defaults rather than null.
    /// </summary>
    public BillTotals Bill { get; set; } = new();
}

public sealed class DueCollection
{
    public string Method { get; set; } = "cash";
    public double Amount { get; set; }
    /// <summary>
    /// At has no initializer and stays null until the collection is stamped.
    /// </summary>
    public string At { get; set; }
    /// <summary>A note for the book.</summary>
    public string Note { get; set; } = "";
}

public sealed class DueBill
{
    public string Id { get; set; } = "";
    public string BillNo { get; set; } = "";
    public string Status { get; set; } = "";
    public string At { get; set; }
    public double Total { get; set; }
    public double Udhaar { get; set; }
    public double Paid { get; set; }
    public double Due { get; set; }
    /// <summary>What was paid at the counter when the bill was struck.</summary>
    public double PaidAtCounter { get; set; }
    /// <summary>
    /// Each entry records one later payment against this bill. The list starts empty.
    /// </summary>
    public List<DueCollection> Collections { get; set; } = new();
}

public sealed class CollectAnswer
{
    public bool Success { get; set; }
    public double Collected { get; set; }
    public double Due { get; set; }
    public string Method { get; set; } = "";
}

public sealed class DuesAnswer
{
    public bool Success { get; set; }
    public List<DueGuest> Customers { get; set; } = new();
    public double Total { get; set; }
    public int People { get; set; }
}

public sealed class SettleAnswer
{
    public bool Success { get; set; }
    public bool Already { get; set; }
    /// <summary>The invoice number given.</summary>
    public string BillNo { get; set; } = "";
    public Order Order { get; set; }
    public string InvoiceId { get; set; } = "";
    /// <summary>
    /// Bill starts as an empty BillTotals, while Order has no initializer and stays null until set.
    /// </summary>
    public BillTotals Bill { get; set; } = new();
}

/// <summary>
/// Single-purpose result wrappers. The list form defaults to empty, while the single Kot stays null
/// until set.
/// </summary>
public sealed class KotsAnswer { public bool Success { get; set; } public List<Kot> Kots { get; set; } = new(); }
public sealed class KotAnswer { public bool Success { get; set; } public Kot Kot { get; set; } }

/// <summary>One settled bill in the day's list.</summary>
public sealed class BillBrief
{
    public string Id { get; set; } = "";
    public int No { get; set; }
    public string BillNo { get; set; } = "";
    public string Kind { get; set; } = "dine";
    public int TableNo { get; set; }
    public double Total { get; set; }
    /// <summary>
    /// Method defaults to "cash", like the other tender fields in this file.
    /// </summary>
    public string Method { get; set; } = "cash";
    public string Customer { get; set; } = "";
    public string At { get; set; }
    public double Items { get; set; }
}

public sealed class BillsDay
{
    public bool Success { get; set; }
    public string Day { get; set; } = "";
    public int Count { get; set; }
    public double Sales { get; set; }
    /// <summary>Money taken, split by how it was paid.</summary>
    public Dictionary<string, double> ByMethod { get; set; } = new();
    public List<BillBrief> Bills { get; set; } = new();
}
