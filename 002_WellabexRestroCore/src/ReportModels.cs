using System.Collections.Generic;

namespace Wellabex.Restro.Core;

/// <summary>A report's headline totals over its range.</summary>
public sealed class ReportTotals
{
    public int Bills { get; set; }
    public double Sales { get; set; }
    /// <summary>
    /// Average bill value over the range, e.g. 10 bills totalling 5,000 give 500.
    /// </summary>
    public double AvgBill { get; set; }
    public double Food { get; set; }
    public double Discount { get; set; }
    /// <summary>
    /// Count of bills that carried a discount, as against Discount, which is the summed amount.
    /// </summary>
    public int Discounted { get; set; }
    public double ServiceCharge { get; set; }
    public double Taxable { get; set; }
    /// <summary>
    /// Tax is the CGST and SGST together for the range.
    /// </summary>
    public double Tax { get; set; }
    public double Cgst { get; set; }
    public double Sgst { get; set; }
    public double RoundOff { get; set; }
    public int Guests { get; set; }
}

/// <summary>One kind's share of a report's bills.</summary>
public sealed class KindRow { public string Kind { get; set; } = ""; public int Bills { get; set; } public double Sales { get; set; } }

/// <summary>One calendar day of a report's range.</summary>
public sealed class DayRow { public string Day { get; set; } = ""; public int Bills { get; set; } public double Sales { get; set; } }

/// <summary>One hour of the day (0–23) — all bills pooled across the range.</summary>
public sealed class HourRow { public int Hour { get; set; } public int Bills { get; set; } public double Sales { get; set; } }

/// <summary>One dish's totals over a report's range.</summary>
public sealed class DishRow { public string Name { get; set; } = ""; public string Variant { get; set; } = ""; public double Qty { get; set; } public double Amount { get; set; } public int Bills { get; set; } }

/// <summary>One tax rate's totals over a report's range — taxable, tax, CGST, SGST.</summary>
public sealed class GstRow { public double Rate { get; set; } public double Taxable { get; set; } public double Tax { get; set; } public double Cgst { get; set; } public double Sgst { get; set; } }

/// <summary>One captain's or cashier's bills and sales, by name.</summary>
public sealed class StaffRow { public string Name { get; set; } = ""; public int Bills { get; set; } public double Sales { get; set; } }

/// <summary>Cancelled bills in a range.</summary>
public sealed class CancelledSum { public int Bills { get; set; } public double Amount { get; set; } }

/// <summary>What the register took in — a split bill counted under each method it was paid in.</summary>
public sealed class Collected
{
    /// <summary>Sum over all methods.</summary>
    public double Total { get; set; }

    /// <summary>How many times money changed hands — one per leg of a split.</summary>
    public int Times { get; set; }

    /// <summary>
    /// Keyed by payment method; a split bill adds each leg under its own method, so one bill can
    /// appear under several keys.
    /// </summary>
    public Dictionary<string, double> ByMethod { get; set; } = new();
}

/// <summary>
/// The server's sales report for a range — every table it computes, in one object.
/// </summary>
public sealed class Report
{
    public string From { get; set; } = "";
    public string To { get; set; } = "";
    /// <summary>
    /// Number of calendar days in the range; a single day is 1.
    /// </summary>
    public int Days { get; set; } = 1;
    public ReportTotals Totals { get; set; } = new();
    /// <summary>Sales by the method billed.</summary>
    public Dictionary<string, double> ByMethod { get; set; } = new();
    /// <summary>How many bills ride under each method.</summary>
    public Dictionary<string, int> BillsByMethod { get; set; } = new();
    /// <summary>
    /// Each list holds one entry per group the server found; a group with no bills may have no row
    /// at all.
    /// </summary>
    public List<KindRow> ByKind { get; set; } = new();
    public List<DayRow> ByDay { get; set; } = new();
    public List<HourRow> ByHour { get; set; } = new();
    public List<DishRow> Dishes { get; set; } = new();
    public List<GstRow> Gst { get; set; } = new();
    public List<StaffRow> Staff { get; set; } = new();
    /// <summary>
    /// Cancelled bills are reported on their own here.
    /// </summary>
    public CancelledSum Cancelled { get; set; } = new();
    /// <summary>What the register took in — every leg of every split under its own method.</summary>
    public Collected Collected { get; set; } = new();
}
