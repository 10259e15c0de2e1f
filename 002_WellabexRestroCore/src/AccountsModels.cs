using System.Collections.Generic;

namespace Wellabex.Restro.Core;

/// <summary>GST paid on your own business buys — purchases and expenses.</summary>
public sealed class GstPaid
{
    public double Purchases { get; set; }
    public double Expenses { get; set; }
    public double Total { get; set; }
    /// <summary>
    /// Whether the GST paid here can be claimed back.
    /// </summary>
    public bool Claimable { get; set; }
}

/// <summary>
/// Customer credit ("udhaar") bills and their collection.
/// </summary>
public sealed class AccountsUdhaar
{
    public double Sold { get; set; }
    public double Collected { get; set; }
    /// <summary>
    /// Credit still outstanding at the time of the report.
    /// </summary>
    public double OwedNow { get; set; }
    public int People { get; set; }
    /// <summary>
    /// Collections keyed by the method the debt was settled in.
    /// </summary>
    public Dictionary<string, double> CollectedBy { get; set; } = new();
}

public sealed class Accounts
{
    /// <summary>
    /// When false, the other fields keep their defaults.
    /// </summary>
    public bool Success { get; set; }
    public string From { get; set; } = "";
    public string To { get; set; } = "";
    public AccountsSales Sales { get; set; } = new();
    public AccountsPurchases Purchases { get; set; } = new();
    public AccountsExpenses Expenses { get; set; } = new();
    public GstPaid GstPaid { get; set; } = new();
    public AccountsUdhaar Udhaar { get; set; } = new();
    public double Profit { get; set; }
    public double Cash { get; set; }
    /// <summary>What is still owed to suppliers for purchase bills not paid in full.</summary>
    public double SuppliersOwe { get; set; }
}
