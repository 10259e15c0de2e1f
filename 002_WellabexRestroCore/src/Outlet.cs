/*
 * Holds one outlet's settings as plain properties. These cover its identity and registration
 * numbers, GST mode and rate, site slug and offers, UPI details, the invoice prefix and sequence,
 * the table count and the domain state.
 */
namespace Wellabex.Restro.Core;

/// <summary>An outlet and the one-page site it gets.</summary>
public sealed class Outlet
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Type { get; set; } = "restaurant";
    public string Gstin { get; set; } = "";
    public string Fssai { get; set; } = "";
    public string Address { get; set; } = "";
    public string Phone { get; set; } = "";
    /// <summary>
    /// GstMode starts at "none" while GstRate already defaults to 5, so a rate is in place before
    /// any mode is chosen.
    /// </summary>
    public string GstMode { get; set; } = "none";
    public double GstRate { get; set; } = 5;
    public string Slug { get; set; } = "";
    public string Logo { get; set; } = "";
    public string Currency { get; set; } = "INR";
    public List<Offer> Offers { get; set; } = new();
    public string ReviewLink { get; set; } = "";
    public bool GuestOrders { get; set; } = true;
    public string Upi { get; set; } = "";
    public string UpiName { get; set; } = "";
    /// <summary>Prefix on invoice numbers — several outlets on one GSTIN keep clear books.</summary>
    public string BillPrefix { get; set; } = "RB";
    public int TablesCount { get; set; }
    public double ServiceChargePct { get; set; }
    public bool Itc { get; set; }
    public int BillSeq { get; set; }
    /// <summary>
    /// Domain starts as a new DomainState, so it is never null on a fresh Outlet.
    /// </summary>
    public DomainState Domain { get; set; } = new();
}
