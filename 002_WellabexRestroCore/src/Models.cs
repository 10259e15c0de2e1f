/*
 * Plain data shapes for a restaurant back office: raw stock, floor tables, recipe lines, menu
 * categories, offers, guest dues, data-reset counts, item-wise sales, QR-menu orders and audit
 * pages. Every class is sealed and holds only auto-properties with defaults, with no methods and
 * no checks. Any derived field, such as a flag, a total or a share, is whatever the caller stores.
 * Nothing here keeps two fields consistent with each other.
 */
namespace Wellabex.Restro.Core;

/// <summary>One raw-stock line.</summary>
public sealed class StockItem
{
    /// <summary>
    /// String properties start as empty strings, not null, so readers can compare or print them
    /// without null checks unless a caller stores null explicitly.
    /// </summary>
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Unit { get; set; } = "";
    /// <summary>May go below zero.</summary>
    public double Stock { get; set; }
    /// <summary>0 means no low mark.</summary>
    public double Low { get; set; }
    /// <summary>Per unit; 0 means not set.</summary>
    public double Cost { get; set; }
    public string Group { get; set; } = "";
    /// <summary>
    /// IsLow and Value are stored, not computed. Nothing in this class ties them to Stock, Low or
    /// Cost, so whoever fills the item must keep them in step.
    /// </summary>
    public bool IsLow { get; set; }
    public double Value { get; set; }
    /// <summary>How many recipes use it.</summary>
    public int Dishes { get; set; }
}

/// <summary>A table on the floor.</summary>
public sealed class FloorTable
{
    public string Id { get; set; } = "";
    public int No { get; set; }
    public string Name { get; set; } = "";
    public int Seats { get; set; }
    public string Zone { get; set; } = "";
    /// <summary>
    /// A new table reads as "free" with a null Order. Setting Status does not clear or create
    /// Order, so the two must be changed together.
    /// </summary>
    public string Status { get; set; } = "free";
    /// <summary>Null while the table is free.</summary>
    public TableOrderBrief? Order { get; set; }
}

/// <summary>What one plate takes from stock.</summary>
public sealed class RecipeLine
{
    /// <summary>The stock item's id.</summary>
    public string Stock { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>
    /// Qty is measured in this line's own Unit. Nothing here converts it to the stock item's Unit.
    /// </summary>
    public double Qty { get; set; }
    public string Unit { get; set; } = "";
}

public sealed class OrderCustomer
{
    public string Name { get; set; } = "";
    public string Phone { get; set; } = "";
}

/// <summary>A name with a price: a dish's size or add-on.</summary>
public sealed class Priced
{
    public string Name { get; set; } = "";
    public double Price { get; set; }
}

public sealed class MenuCategory
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public int Order { get; set; }
    /// <summary>
    /// Active defaults to true, so a newly built category or offer counts as on until a caller
    /// switches it off.
    /// </summary>
    public bool Active { get; set; } = true;
}

public sealed class Offer
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>"pct" for a share of the bill; anything else is rupees off.</summary>
    public string Kind { get; set; } = "";
    /// <summary>
    /// How Value is read depends on Kind. MinBill is a plain number with no range check.
    /// </summary>
    public double Value { get; set; }
    public double MinBill { get; set; }
    public bool Active { get; set; } = true;
}

/// <summary>One person who owes.</summary>
public sealed class DueGuest
{
    public string Phone { get; set; } = "";
    public string Name { get; set; } = "";
    public double Due { get; set; }
    public int Bills { get; set; }
    /// <summary>
    /// Oldest and Last are nullable strings, so a guest with no dated bill can leave them null. No
    /// date parsing happens here.
    /// </summary>
    public string? Oldest { get; set; }
    public string? Last { get; set; }
}

/// <summary>One person's udhaar page.</summary>
public sealed class GuestDues
{
    /// <summary>
    /// Success starts false in every answer class, so an answer reads as failed until a caller sets
    /// it true.
    /// </summary>
    public bool Success { get; set; }
    public string Phone { get; set; } = "";
    public string Name { get; set; } = "";
    public double Due { get; set; }
    public double Udhaar { get; set; }
    public double Collected { get; set; }
    public List<DueBill> Bills { get; set; } = new();
}

/// <summary>How many records a reset would clear, by kind.</summary>
public sealed class DataCounts
{
    public bool Success { get; set; }
    /// <summary>
    /// Both maps are keyed by record kind and start empty, never null.
    /// </summary>
    public Dictionary<string, int> Sales { get; set; } = new();
    public Dictionary<string, int> All { get; set; } = new();
    /// <summary>
    /// BillPrefix may be null, and BillSeq defaults to 0 when no sequence is set.
    /// </summary>
    public string? BillPrefix { get; set; }
    public int BillSeq { get; set; }
}

public sealed class ResetAnswer
{
    public bool Success { get; set; }
    public string Mode { get; set; } = "";
    public Dictionary<string, int> Cleared { get; set; } = new();
    /// <summary>
    /// Total is its own field and is not summed from Cleared here.
    /// </summary>
    public int Total { get; set; }
    public int StockPutBack { get; set; }
    public bool KeepNumbers { get; set; }
}

/// <summary>Item-wise sales.</summary>
public sealed class ItemsReport
{
    public bool Success { get; set; }
    /// <summary>
    /// Totals starts as a fresh ItemsTotals with every figure at zero, so it is never null.
    /// </summary>
    public ItemsTotals Totals { get; set; } = new();
    public List<ItemsCategory> Categories { get; set; } = new();
    public List<ItemsDish> Items { get; set; } = new();
}

public sealed class ItemsTotals
{
    public int Dishes { get; set; }
    public double Qty { get; set; }
    public double Amount { get; set; }
    public int Bills { get; set; }
    public double Discount { get; set; }
    public double Sales { get; set; }
}

public sealed class ItemsCategory
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public double Qty { get; set; }
    public double Amount { get; set; }
    public int Dishes { get; set; }
    public double Share { get; set; }
}

public sealed class ItemsDish
{
    /// <summary>
    /// Key is separate from Item because Item can be empty for a dish no longer on the menu. Key
    /// still identifies the row in that case.
    /// </summary>
    public string Key { get; set; } = "";
    /// <summary>Empty for a dish no longer on the menu.</summary>
    public string Item { get; set; } = "";
    public string Name { get; set; } = "";
    public string BilledAs { get; set; } = "";
    public string Veg { get; set; } = "";
    public string Category { get; set; } = "";
    public string CategoryName { get; set; } = "";
    public double Qty { get; set; }
    public double Amount { get; set; }
    public int Bills { get; set; }
    public double AvgPrice { get; set; }
    public double Share { get; set; }
    /// <summary>
    /// Sizes starts as an empty list, so a dish sold in one form needs no null check.
    /// </summary>
    public List<DishRow> Sizes { get; set; } = new();
}

/// <summary>One order placed from the QR menu.</summary>
public sealed class QrOrderRow
{
    public string Id { get; set; } = "";
    public int No { get; set; }
    public string Where { get; set; } = "";
    public string Label { get; set; } = "";
    public string State { get; set; } = "";
    public string BillNo { get; set; } = "";
    public OrderCustomer Customer { get; set; } = new();
    /// <summary>
    /// GuestAt and BilledAt are nullable strings, so an order not yet billed can leave BilledAt
    /// null.
    /// </summary>
    public string? GuestAt { get; set; }
    public string? BilledAt { get; set; }
    public List<string> GuestDishes { get; set; } = new();
    public string Notes { get; set; } = "";
    public double GuestFood { get; set; }
    public double Items { get; set; }
    public double Food { get; set; }
    public double Total { get; set; }
}

public sealed class QrOrdersAnswer
{
    public bool Success { get; set; }
    public List<QrOrderRow> Waiting { get; set; } = new();
    public List<QrOrderRow> Live { get; set; } = new();
    public List<QrOrderRow> Past { get; set; } = new();
    public QrStats Stats { get; set; } = new();
}

public sealed class QrStats
{
    public int Placed { get; set; }
    public int WaitingNow { get; set; }
    public int Accepted { get; set; }
    /// <summary>
    /// AvgAcceptSecs is the only nullable stat. This lets "no accepted orders to average" stay
    /// apart from an average of zero seconds.
    /// </summary>
    public int? AvgAcceptSecs { get; set; }
    public int Declined { get; set; }
    public int Billed { get; set; }
    public double AvgBill { get; set; }
    public double Sales { get; set; }
    public double AllSales { get; set; }
    public double Share { get; set; }
    public double GuestItems { get; set; }
    public double GuestFood { get; set; }
    public List<DishRow> TopDishes { get; set; } = new();
    public List<QrHour> ByHour { get; set; } = new();
    public List<QrPlace> Places { get; set; } = new();
}

public sealed class QrHour
{
    /// <summary>
    /// Hour is a plain int with no range enforced here.
    /// </summary>
    public int Hour { get; set; }
    public int Orders { get; set; }
}

public sealed class QrPlace
{
    public string Where { get; set; } = "";
    public int Orders { get; set; }
}

/// <summary>One page of the audit trail, with how many lines fell in each group.</summary>
public sealed class AuditAnswer
{
    public bool Success { get; set; }
    public string Group { get; set; } = "";
    public int Page { get; set; }
    /// <summary>
    /// More is a separate flag. Nothing here derives it from Page or from the number of Rows.
    /// </summary>
    public bool More { get; set; }
    public Dictionary<string, int> Counts { get; set; } = new();
    public List<AuditRow> Rows { get; set; } = new();
}
