/*
 * Expense figures carried in Accounts.Expenses: total, count, GST and string-keyed ByMethod
 * amounts.
 */
using System.Collections.Generic;

namespace Wellabex.Restro.Core;

public sealed class AccountsExpenses
{
    public double Total { get; set; }
    public int Count { get; set; }
    public double Gst { get; set; }
    public Dictionary<string, double> ByMethod { get; set; } = new();
}
