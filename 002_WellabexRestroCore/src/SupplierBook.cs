/*
 * Plain data shapes for the supplier ledger: a supplier card with running money figures, purchase
 * bills with their lines, GST parts and payments, and the answers that carry them. There is no
 * logic here, only defaults: a new bill starts as pending, a payment starts as cash, and a
 * purchases answer covers 30 days unless set.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Wellabex.Restro.Core;

/// <summary>
/// A supplier's card: who they are, and what was bought from them, paid and still owed.
/// </summary>
public sealed class Supplier
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Phone { get; set; } = "";
    public string Gstin { get; set; } = "";
    public string Address { get; set; } = "";
    public string Supplies { get; set; } = "";
    /// <summary>
    /// Stored as given; nothing here keeps Due in step with Bought and Paid.
    /// </summary>
    public double Bought { get; set; }
    public double Paid { get; set; }
    public double Due { get; set; }
    public int Bills { get; set; }
    /// <summary>
    /// Kept as text; nothing here parses it.
    /// </summary>
    public string? LastAt { get; set; }
}

/// <summary>One line of a supplier bill.</summary>
public sealed class SupplierItem
{
    public double Qty { get; set; }
    public double Price { get; set; }
    public double Total { get; set; }
    public double? GstRate { get; set; }
    public string Name { get; set; } = "";
    public string Unit { get; set; } = "";
}

public sealed class SupplierPayment
{
    public double Amount { get; set; }
    public string Method { get; set; } = "cash";
    public string Note { get; set; } = "";
    public string? Date { get; set; }
}

public sealed class SupplierBill
{
    public string Id { get; set; } = "";
    public string SupplierId { get; set; } = "";
    public string Supplier { get; set; } = "";
    public string? Date { get; set; }
    public string BillNo { get; set; } = "";
    public string SupplierGstin { get; set; } = "";
    /// <summary>
    /// A bill starts as "pending" until it is set otherwise.
    /// </summary>
    public string Status { get; set; } = "pending";
    public double Amount { get; set; }
    public double Gst { get; set; }
    public double Taxable { get; set; }
    public double? GstRate { get; set; }
    /// <summary>
    /// The GST split is stored as separate amounts beside the Gst total; nothing here checks that
    /// they agree.
    /// </summary>
    public double Cgst { get; set; }
    public double Sgst { get; set; }
    public double Igst { get; set; }
    public bool GstReady { get; set; }
    public string Note { get; set; } = "";
    public double Paid { get; set; }
    public double Due { get; set; }
    public bool Opening { get; set; }
    /// <summary>
    /// Both lists start empty rather than null, so readers can loop over them without checks.
    /// </summary>
    public List<SupplierItem> Items { get; set; } = [];
    public List<SupplierPayment> Payments { get; set; } = [];
}

public sealed class SuppliersAnswer
{
    public bool Success { get; set; }
    public double Due { get; set; }
    public List<Supplier> Suppliers { get; set; } = [];
}

public sealed class SupplierAnswer
{
    public bool Success { get; set; }
    public Supplier? Supplier { get; set; }
    public List<SupplierBill> Bills { get; set; } = [];
}

public sealed class StockedLine
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public double Qty { get; set; }
    public string Unit { get; set; } = "";
}

public sealed class SkippedLine
{
    public string Name { get; set; } = "";
    public string Unit { get; set; } = "";
    public string KeptIn { get; set; } = "";
}

public sealed class SupplierBillAnswer
{
    public bool Success { get; set; }
    public bool Already { get; set; }
    public SupplierBill? Bill { get; set; }
    public List<StockedLine> Stocked { get; set; } = [];
    public List<SkippedLine> Skipped { get; set; } = [];
}

public sealed class Settled
{
    public string Id { get; set; } = "";
    public string BillNo { get; set; } = "";
    public double Amount { get; set; }
}

public sealed class SupplierPayAnswer
{
    public bool Success { get; set; }
    public List<Settled> Settled { get; set; } = [];
    public Supplier? Supplier { get; set; }
}

public sealed class PurchasesAnswer
{
    public bool Success { get; set; }
    /// <summary>
    /// The window defaults to 30 days when not given.
    /// </summary>
    public int Days { get; set; } = 30;
    public double Total { get; set; }
    public double Gst { get; set; }
    public List<SupplierBill> Bills { get; set; } = [];
}
