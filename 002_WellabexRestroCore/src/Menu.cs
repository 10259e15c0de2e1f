using System.Text.RegularExpressions;

namespace Wellabex.Restro.Core;

public sealed class Dish
{
    public string Id { get; set; } = "";
    public string Category { get; set; } = "";
    public string Name { get; set; } = "";
    public string Desc { get; set; } = "";
    public double Price { get; set; }
    /// <summary>
    /// Free text; other values than "veg" stand as they are.
    /// </summary>
    public string Veg { get; set; } = "veg";
    /// <summary>The photo the page shows.</summary>
    public string Image { get; set; } = "";
    public bool Available { get; set; } = true;
    public List<Priced> Variants { get; set; } = new();
    public List<Priced> Addons { get; set; } = new();
    /// <summary>
    /// Null means the dish takes the outlet's rate.
    /// </summary>
    public double? GstRate { get; set; }
    public int Order { get; set; }
    /// <summary>Which counter makes it — a KOT goes to its station.</summary>
    public string Station { get; set; } = "kitchen";
    /// <summary>What one serving consumes.</summary>
    public List<RecipeLine> Recipe { get; set; } = new();
    /// <summary>What one serving consumes, size by size.</summary>
    public List<SizeRecipe> SizeRecipes { get; set; } = new();
}

public sealed class SizeRecipe
{
    public string Size { get; set; } = "";
    public List<RecipeLine> Recipe { get; set; } = new();
}

public sealed class StockListAnswer
{
    public bool Success { get; set; }
    public List<StockItem> Items { get; set; } = new();
    public int Low { get; set; }
    public double Value { get; set; }
    public List<string> Units { get; set; } = StockUnits.All.ToList();
}

public sealed class StockAnswer { public bool Success { get; set; } public StockItem Item { get; set; } }

public sealed class StockMove
{
    public string Id { get; set; } = "";
    public double Qty { get; set; }
    public double After { get; set; }
    public string Kind { get; set; } = "";
    public string Note { get; set; } = "";
    public string Bill { get; set; } = "";
    public string By { get; set; } = "";
    public string At { get; set; }
}

public sealed class MovesAnswer { public bool Success { get; set; } public StockItem Item { get; set; } public List<StockMove> Moves { get; set; } = new(); }

public static class StockUnits
{
    /// <summary>
    /// The offered unit list, which StockListAnswer hands out.
    /// </summary>
    public static readonly string[] All = { "kg", "g", "l", "ml", "pc", "dozen", "pkt", "box", "bottle" };

    static readonly Dictionary<string, string> Words = new()
    {
        ["kg"] = "kg", ["kgs"] = "kg", ["kilo"] = "kg", ["kilos"] = "kg", ["kilogram"] = "kg", ["kilograms"] = "kg",
        ["g"] = "g", ["gm"] = "g", ["gms"] = "g", ["gr"] = "g", ["gram"] = "g", ["grams"] = "g",
        ["l"] = "l", ["lt"] = "l", ["ltr"] = "l", ["ltrs"] = "l", ["litre"] = "l", ["litres"] = "l", ["liter"] = "l", ["liters"] = "l",
        ["ml"] = "ml", ["mls"] = "ml",
        ["pc"] = "pc", ["pcs"] = "pc", ["piece"] = "pc", ["pieces"] = "pc", ["no"] = "pc", ["nos"] = "pc", ["unit"] = "pc", ["units"] = "pc",
        ["dozen"] = "dozen", ["dozens"] = "dozen", ["dz"] = "dozen", ["doz"] = "dozen",
        ["pkt"] = "pkt", ["pkts"] = "pkt", ["packet"] = "pkt", ["packets"] = "pkt", ["pack"] = "pkt", ["packs"] = "pkt",
        ["box"] = "box", ["boxes"] = "box", ["bottle"] = "bottle", ["bottles"] = "bottle", ["btl"] = "bottle",
    };

    /// <summary>The units of the same family as this one — kg and g, l and ml, pc and dozen.</summary>
    public static string[] Like(string unit)
        => unit switch
        {
            "kg" or "g" => new[] { "kg", "g" },
            "l" or "ml" => new[] { "l", "ml" },
            "pc" or "dozen" => new[] { "pc", "dozen" },
            _ => new[] { unit },
        };

    /// <summary>The smaller unit a plate is measured in — g for kg, ml for l.</summary>
    public static string Plate(string unit)
        => unit switch { "kg" => "g", "l" => "ml", _ => unit };

    /// <summary>"0.52 kg" — one place says how much is left, so the list, the reports and the shelf agree.</summary>
    public static string Of(double q, string unit) => Fmt.Qty(Math.Round(q, 3)) + " " + unit;

    /// <summary>The unit a word names — "kgs", "ltr", "pieces", "packets" — "" when none is given, null when it is unknown.</summary>
    public static string Read(string text)
    {
        // Only the letters a to z survive, so "2 Kgs." reads as "kgs" and digits or dots never
        // stop a match.
        var w = new string((text ?? "").ToLowerInvariant().Where(c => c is >= 'a' and <= 'z').ToArray());
        // Empty means no unit was written; null means a word was written but not known, and
        // callers must tell the two apart.
        return w.Length == 0 ? "" : Words.TryGetValue(w, out var u) ? u : null;
    }

    /// <summary>
    /// The same name with different case or spacing gives one key, so "Paneer  Tikka" and "paneer
    /// tikka" match.
    /// </summary>
    public static string KeyOf(string name) => Regex.Replace((name ?? "").Trim().ToLowerInvariant(), @"\s+", " ");

    /// <summary>How many of the other unit a quantity is — kg into g, litre into ml, dozen into pieces; null across families.</summary>
    public static double? Convert(double q, string from, string to)
    {
        // Equal units return the quantity untouched, even units outside the families such as
        // "box".
        if (from == to) return q;
        // Only kg/g, l/ml and pc/dozen convert; box, pkt and bottle never do, and a mix of weight
        // and volume gives null.
        if (!Family.TryGetValue(from, out var a) || !Family.TryGetValue(to, out var b) || a.family != b.family) return null;
        // Scales through the base unit and rounds to three places: 1.5 kg to g is 1.5 times 1000
        // over 1, giving 1500; 30 pc to dozen is 2.5.
        return Math.Round(q * a.factor / b.factor * 1000) / 1000;
    }

    /// <summary>
    /// Family letter groups the units; factor is how many base units one holds, 1000 g in a kg, 12
    /// pc in a dozen.
    /// </summary>
    static readonly Dictionary<string, (char family, double factor)> Family = new()
    {
        ["kg"] = ('w', 1000), ["g"] = ('w', 1), ["l"] = ('v', 1000), ["ml"] = ('v', 1),
        ["pc"] = ('c', 1), ["dozen"] = ('c', 12),
    };
}

public sealed class MenuData
{
    public List<MenuCategory> Categories { get; init; } = new();
    public List<Dish> Items { get; init; } = new();
    /// <summary>
    /// Dishes of one category in their set Order.
    /// </summary>
    public IEnumerable<Dish> DishesIn(string categoryId) => Items.Where(d => d.Category == categoryId).OrderBy(d => d.Order);
    /// <summary>
    /// Catches dishes with no category and dishes whose category id no longer matches any category,
    /// so none drops off the menu.
    /// </summary>
    public IEnumerable<Dish> Uncategorized => Items.Where(d => string.IsNullOrWhiteSpace(d.Category) || Categories.All(c => c.Id != d.Category));
}

public sealed class MenuAnswer
{
    public bool Success { get; set; }
    public List<MenuCategory> Categories { get; set; } = new();
    public List<Dish> Items { get; set; } = new();
}

public sealed class DishAnswer { public bool Success { get; set; } public Dish Item { get; set; } }
public sealed class CategoryAnswer { public bool Success { get; set; } public MenuCategory Category { get; set; } }
