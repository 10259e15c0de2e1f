/*
 * Purchase-bill figures carried in Accounts.Purchases: bill count, total, GST, amount paid and a
 * string-keyed PaidBy map.
 */
using System.Collections.Generic;

namespace Wellabex.Restro.Core;

public sealed class AccountsPurchases
{
    public int Bills { get; set; }
    public double Total { get; set; }
    public double Gst { get; set; }
    public double Paid { get; set; }
    public Dictionary<string, double> PaidBy { get; set; } = new();
}
