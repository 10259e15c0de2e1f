/*
 * Works out a bill's totals from priced rows and merges order lines into receipt lines. BillOf
 * takes each row through fixed stages: line value, a discount spread over lines in proportion to
 * value, tax removed from inclusive prices, a service charge spread by scaling, then tax per line,
 * rounded only once summed. GroupLines keeps first-seen order and merges later matching lines into
 * the first.
 */
using System.Globalization;

namespace Wellabex.Restro.Core;

/// Bill totals worked out locally. An item's own GST slab beats the outlet default, inclusive
/// carves the price inwards (price × 100 / (100 + rate)), exclusive adds the tax on top, the
/// service charge is taxed along with the food, and an unknown mode prices without tax.
public static class BillMath
{
    public readonly record struct Row(double Qty, double Price, double? GstRate = null);
    /// <summary>
    /// Per-line working values, filled stage by stage in BillOf; each later stage reads the fields
    /// set before it.
    /// </summary>
    private sealed class Calc { public double Value; public double Rate; public double Net, Ex, Taxable, Tax; }

    private static readonly string[] Modes = ["none", "inclusive", "exclusive"];

    /// <summary>
    /// Rounds half up to paise by flooring after adding half a paisa.
    /// </summary>
    public static double R2(double v) => Math.Floor(v * 100 + 0.5) / 100;

    /// <summary>
    /// Rounds half up to the whole rupee, so 12.5 gives 13 and -12.5 gives -12.
    /// </summary>
    private static double Round(double v) => Math.Floor(v + 0.5);

    public static BillTotals BillOf(
        IEnumerable<Row> lines, string mode, double rate,
        string discountKind = "", double discountValue = 0,
        double servicePct = 0, bool round = true)
    {
        // Any other mode, including a different case, is priced as "none".
        mode = Modes.Contains(mode) ? mode : "none";
        var outletRate = Math.Max(0, rate);

        var items = lines.Select(l => new Calc
        {
            Value = Math.Max(0, l.Qty) * Math.Max(0, l.Price),
            Rate = mode == "none" ? 0 : Math.Max(0, l.GstRate is { } g && double.IsFinite(g) ? g : outletRate),
        }).ToList();
        var food = items.Sum(x => x.Value);

        var dVal = Math.Max(0, discountValue);
        // A percentage is capped at 100 and a flat amount at the food value, so the discount never
        // exceeds the food.
        var disc = dVal <= 0 || food <= 0
            ? 0
            : discountKind == "pct" ? food * Math.Min(100, dVal) / 100 : Math.Min(dVal, food);
        // Fraction each line keeps after the discount, e.g. food 500 and discount 50 give 0.9.
        var keep = food > 0 ? (food - disc) / food : 0;

        // Inclusive prices have their tax removed, e.g. a net of 105 at 5% gives 100.
        foreach (var x in items) { x.Net = x.Value * keep; x.Ex = mode == "inclusive" && x.Rate > 0 ? x.Net * 100 / (100 + x.Rate) : x.Net; }
        var ex = items.Sum(x => x.Ex);
        var pct = Math.Min(20, Math.Max(0, servicePct));
        var service = ex * pct / 100;
        // Service is spread by scaling each line, so it is taxed at that line's own rate, e.g. ex
        // 100 with 10% gives scale 1.1.
        var scale = ex > 0 ? (ex + service) / ex : 1;

        foreach (var x in items) { x.Taxable = x.Ex * scale; x.Tax = x.Taxable * x.Rate / 100; }
        var taxable = R2(items.Sum(x => x.Taxable));
        var tax = R2(items.Sum(x => x.Tax));
        var half = R2(tax / 2);
        // The payable amount sums the already rounded taxable and tax figures.
        var payable = R2(taxable + tax);
        // RoundOff below records the difference between this whole-rupee total and the exact
        // payable.
        var total = round ? Round(payable) : payable;
        // Only taxed lines appear, one group per rate in ascending order, with SGST as the
        // remainder so both halves add up to the group's tax.
        var byRate = items.Where(x => x.Rate > 0).GroupBy(x => x.Rate).OrderBy(g => g.Key)
            .Select(g => { var tx = R2(g.Sum(x => x.Tax)); var c = R2(tx / 2); return new GstRow { Rate = g.Key, Taxable = R2(g.Sum(x => x.Taxable)), Tax = tx, Cgst = c, Sgst = R2(tx - c) }; }).ToList();

        return new BillTotals
        {
            Mode = mode, Food = R2(food), Discount = R2(disc),
            DiscountKind = dVal > 0 ? discountKind == "pct" ? "pct" : "amt" : "",
            DiscountValue = dVal > 0 ? R2(dVal) : 0, ServicePct = pct, ServiceCharge = R2(service),
            Taxable = taxable, Tax = tax, Cgst = half, Sgst = R2(tax - half),
            RoundOff = R2(total - payable), GrandTotal = R2(total), ByRate = byRate,
        };
    }

    /// One printed line per distinct thing — the same dish twice becomes one line with a
    /// quantity — because a receipt is read, not transacted.
    public static List<BillLine> GroupLines(IEnumerable<OrderLine> lines)
    {
        var outRows = new List<BillLine>();
        var byKey = new Dictionary<string, BillLine>();
        foreach (var l in lines)
        {
            // Lines merge only when item (or the name if there is no item), variant, add-ons in
            // order, notes and price to two decimals all match.
            var key = string.Join("|", [l.Item.Length > 0 ? l.Item : l.Name, l.Variant,
                string.Join("+", l.Addons), l.Notes, R2(l.Price).ToString(CultureInfo.InvariantCulture)]);
            if (byKey.TryGetValue(key, out var ex))
            {
                ex.Qty += l.Qty;
                // The amount is recomputed from the merged quantity and the first line's price.
                ex.Amount = R2(ex.Qty * ex.Price);
            }
            else
            {
                var b = new BillLine
                {
                    Item = l.Item, Name = l.Name, Variant = l.Variant,
                    Addons = [.. l.Addons], Notes = l.Notes,
                    Veg = l.Veg.Length > 0 ? l.Veg : "veg", Qty = l.Qty, Price = R2(l.Price),
                };
                b.Amount = R2(b.Qty * b.Price);
                byKey[key] = b;
                outRows.Add(b);
            }
        }
        return outRows;
    }
}
