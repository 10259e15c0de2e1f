using System;
using System.Collections.Generic;
using System.Linq;

namespace Wellabex.Restro.Core;

/// <summary>
/// One line of a cart — an item with its variant, addons, quantity, notes, price and veg mark.
/// Addons are stored as names.
/// </summary>
public sealed record CartLine(
    string Item,
    string Name,
    string Variant = "",
    IReadOnlyList<string>? Addons = null,
    double Qty = 1,
    string Notes = "",
    double Price = 0,
    string Veg = "veg")
{
    /// <summary>The addons as a plain list (empty when there are none).</summary>
    public IReadOnlyList<string> AddonList => Addons ?? Array.Empty<string>();

    /// <summary>Item | Variant | sorted addons | notes — "|"-joined, so the same line always gives the same key.</summary>
    public string Key => string.Join("|",
        Item, Variant, string.Join("+", AddonList.Order(StringComparer.Ordinal)), Notes);

    /// <summary>Line total: quantity times price, rounded to two places.</summary>
    public double Amount => Math.Round(Qty * Price, 2);
}
