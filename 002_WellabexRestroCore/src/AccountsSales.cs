/*
 * Sales figures carried in Accounts.Sales: bill count, Total, WithoutGst, Gst and a string-keyed
 * ByMethod map of amounts.
 */
using System.Collections.Generic;

namespace Wellabex.Restro.Core;

public sealed class AccountsSales
{
    public int Bills { get; set; }
    public double Total { get; set; }
    public double WithoutGst { get; set; }
    public double Gst { get; set; }
    public Dictionary<string, double> ByMethod { get; set; } = new();
}
