using System.Collections.Generic;
using System.Linq;

namespace Wellabex.Restro.Core;

/// <summary>What a staff member gets to do. Ticking a role means she's allowed that part of the app.</summary>
public static class Jobs
{
    public sealed record Job(string Key, string Label, string Line, IReadOnlyList<string> Perms);

    public static readonly IReadOnlyList<Job> All = new[]
    {
        new Job("waiter", "Waiter", "Tables, orders, KOTs and bills",
            new[] { "tables", "kot", "billing" }),
        new Job("kitchen", "Kitchen", "The kitchen screen only", new[] { "kot" }),
        new Job("cashier", "Cashier", "Bills, the bill history, payments, the menu",
            new[] { "billing", "invoices", "tables", "kot", "menu", "parties", "payments", "returns" }),
        new Job("manager", "Manager", "Everything but staff and settings",
            new[] { "billing", "invoices", "edit_invoice", "delete_invoice", "returns", "quotations",
                    "orders", "parties", "parties_edit", "items", "items_edit", "purchase", "stock",
                    "payments", "expenses", "reports", "money_view", "menu", "tables", "kot" }),
    };

    /// <summary>
    /// Null for a key that isn't listed; Label and PermsOf fall back on that.
    /// </summary>
    public static Job? Of(string key) => All.FirstOrDefault(j => j.Key == key);

    public static string Label(string key) => Of(key)?.Label ?? "Staff";

    /// The rights of a role. A waiter without <paramref name="waiterBills"/> keeps tables and orders but loses billing.
    public static List<string> PermsOf(string key, bool waiterBills = true)
    {
        // A fresh copy each call, so removing from it leaves the shared role table untouched; an
        // unknown key gives an empty list.
        var p = (Of(key)?.Perms ?? System.Array.Empty<string>()).ToList();
        if (key == "waiter" && !waiterBills)
        {
            // Only the waiter role is trimmed; a cashier or manager keeps billing whatever the
            // flag says.
            p.Remove("billing");
        }
        return p;
    }
}
