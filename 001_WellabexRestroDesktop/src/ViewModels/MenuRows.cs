using System.Globalization;
using System.Linq;
using System.Windows.Media;
using Wellabex.Restro.Core;
using Wellabex.Restro.Desktop.Services;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Wellabex.Restro.Desktop.ViewModels;

/// <summary>A category in the menu's list, with how many dishes it holds;
/// no category at all stands for every dish.</summary>
internal sealed class CategoryRow
{
    /// <summary>
    /// A null category makes this the "All dishes" row, with an empty Id.
    /// </summary>
    public CategoryRow(MenuCategory? c, int count)
    {
        Category = c;
        // The count is formatted invariantly, so 1200 shows as "1200" on any culture.
        Count = count.ToString(CultureInfo.InvariantCulture);
    }

    public MenuCategory? Category { get; }
    public string Id => Category?.Id ?? "";
    public string Name => Category?.Name ?? "All dishes";
    public string Count { get; }
    public bool IsAll => Category is null;
}

/// <summary>One dish in the menu's list — its price, or its sizes' prices,
/// its photo, and the availability switch.</summary>
internal sealed partial class MenuRow : ObservableObject
{
    public MenuRow(Dish d, string? category)
    {
        Dish = d;
        Category = category;
        // Available starts as a copy of the dish's flag and is changed on its own here.
        available = d.Available;
    }

    public Dish Dish { get; }
    public string Name => Dish.Name;
    public string? Category { get; }

    /// <summary>
    /// Sizes, when present, replace the single price: two sizes show as "Half 120 · Full 200".
    /// </summary>
    public string Price => Dish.Variants.Count > 0
        ? string.Join(" · ", Dish.Variants.Select(v => v.Name + " " + Fmt.Short(v.Price)))
        : Fmt.Short(Dish.Price);

    public string Veg => Dish.Veg;
    public ImageSource? Photo => Photos.Of(Dish.Image, 80);
    /// <summary>
    /// An empty image path means no photo.
    /// </summary>
    public bool HasPhoto => Dish.Image.Length > 0;

    [ObservableProperty] bool available;
    [ObservableProperty] bool on;
}

/// <summary>A name and a price being edited — a dish's size, say.</summary>
internal sealed partial class PricedRow : ObservableObject
{
    public PricedRow() { }

    public PricedRow(Priced p)
    {
        name = p.Name;
        // The price is held as text for editing, formatted by Fmt.Qty.
        price = Fmt.Qty(p.Price);
    }

    [ObservableProperty] string name = "";
    [ObservableProperty] string price = "";
    [ObservableProperty] string said = "";
}
