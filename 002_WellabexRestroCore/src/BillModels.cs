using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Wellabex.Restro.Core;

/// <summary>
/// A bill as the server reports it — its identity, payment and amounts.
/// </summary>
public sealed class BillRow
{
    public string Id { get; set; } = "";
    /// <summary>
    /// Sequence number shown in every title except a dine bill's, which shows TableNo instead.
    /// </summary>
    public int No { get; set; }
    public int TableNo { get; set; }
    public string BillNo { get; set; } = "";
    public string Kind { get; set; } = "";
    public string Customer { get; set; } = "";
    public string Phone { get; set; } = "";
    /// <summary>cash · card · upi · online · udhaar · spread</summary>
    public string Method { get; set; } = "cash";
    /// <summary>how a "spread" bill splits — empty for a single-method bill</summary>
    public List<SplitPart> Splits { get; set; } = new();
    public string At { get; set; } = "";
    public string By { get; set; } = "";
    /// <summary>billed · cancelled</summary>
    public string Status { get; set; } = "billed";
    public double Items { get; set; }
    public double Food { get; set; }
    public double Discount { get; set; }
    public double ServiceCharge { get; set; }
    public double Taxable { get; set; }
    public double Cgst { get; set; }
    public double Sgst { get; set; }
    public double RoundOff { get; set; }
    public double Total { get; set; }
    /// <summary>
    /// Both void fields belong to a bill whose status is "cancelled"; a void or reason edit comes
    /// back through BillChangeAnswer.
    /// </summary>
    public string VoidReason { get; set; } = "";
    public string VoidBy { get; set; } = "";

    /// <summary>
    /// Only the exact lowercase "cancelled" counts; any other status, including an empty one, reads
    /// as not cancelled.
    /// </summary>
    [JsonIgnore] public bool Cancelled => Status == "cancelled";

    /// <summary>"Table 5" · "Takeaway #12" · "Delivery #12" · "Quick bill #…" · "#12"</summary>
    [JsonIgnore] public string Title => Kind switch
    {
        "dine"     => $"Table {TableNo}",
        "counter"  => $"Quick bill #{No}",
        "delivery" => $"Delivery #{No}",
        "" => $"#{No}",
        _ => $"Takeaway #{No}",
    };
}

/// <summary>One page of bills from a range, with the page's count and sales.</summary>
public sealed class HistoryPage
{
    public string From { get; set; } = "";
    public string To { get; set; } = "";
    public int Page { get; set; }
    /// <summary>
    /// True when the range holds bills past this page; Count and Sales cover this page only.
    /// </summary>
    public bool More { get; set; }
    public int Count { get; set; }
    public double Sales { get; set; }
    public List<BillRow> Bills { get; set; } = new();
}

/// <summary>The bills of a whole range, for export.</summary>
public sealed class ExportAnswer
{
    public string From { get; set; } = "";
    public string To { get; set; } = "";
    /// <summary>
    /// True when the range held more bills than this answer carries.
    /// </summary>
    public bool More { get; set; }
    public List<BillRow> Bills { get; set; } = new();
}

/// <summary>
/// The answer to a bill change (void or reason edit): success with the bill, or a message.
/// </summary>
public sealed class BillChangeAnswer
{
    /// <summary>
    /// When false, Bill may be null and Message says why; when true, Bill is the changed bill.
    /// </summary>
    public bool Success { get; set; }
    public BillRow? Bill { get; set; }
    public string? Message { get; set; }
}
