using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using System.Windows.Media;
using Wellabex.Restro.Core;
using Wellabex.Restro.Desktop.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Wellabex.Restro.Desktop.ViewModels;

/* Small view-models for the order screen. */
internal sealed partial class CategoryItem(string id, string name, int count) : ObservableObject
{
    public string Id { get; } = id;
    public string Name { get; } = name;
    public int Count { get; } = count;

    [ObservableProperty]
    public partial bool On { get; set; }
}

/* A dish on the menu — name, price and photo formatted, plus up to four
   size chips that add that size straight to the cart. */
internal sealed partial class DishTile : ObservableObject
{
    public DishTile(Dish d, Action<Dish, Priced> addSize)
    {
        Dish = d;
        // Only the first four sizes get chips; any further sizes are reachable through the options
        // stage, which lists them all.
        Sizes = d.Variants.Take(4)
            .Select(v => new SizeChip(v, () => addSize(d, v))).ToList();
    }

    public Dish Dish { get; }
    public IReadOnlyList<SizeChip> Sizes { get; }
    public string Name => Dish.Name;
    public string Price => Fmt.Short(Dish.Price);
    public string Veg => Dish.Veg;
    public bool Off => !Dish.Available;
    public bool HasSizes => Sizes.Count > 0;
    public bool HasAddons => Dish.Addons.Count > 0;

    public System.Windows.Media.ImageSource? Photo => Photos.Of(Dish.Image, 360);
    public bool HasPhoto => Photo is not null;

    [ObservableProperty]
    public partial double InCart { get; set; }

    [ObservableProperty]
    public partial bool Lit { get; set; }
}

/* The chip itself runs its own command — tapping +M must *add the medium*,
   not open the dish's sizes. */
internal sealed partial class SizeChip : ObservableObject
{
    private readonly Action _add;
    public SizeChip(Priced v, Action add) { _add = add; Name = v.Name; Price = Fmt.Short(v.Price); }
    public string Name { get; }
    public string Price { get; }

    [RelayCommand]
    private void Add() => _add();
}

/* The cart — one row per line. */
internal sealed partial class CartRow : ObservableObject
{
    public CartRow(CartLine l) => Line = l;

    /// <summary>
    /// Swapping in a new CartLine is how a row updates, so every text drawn from Line is re-raised
    /// with it.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Qty), nameof(Amount), nameof(Name), nameof(Extra))]
    public partial CartLine Line { get; set; }

    public string Name => Line.Name + (string.IsNullOrWhiteSpace(Line.Variant) ? "" : $" ({Line.Variant})");
    public string Extra => string.Join("  ", new[]
        { Line.AddonList.Count > 0 ? "+ " + string.Join(", ", Line.AddonList) : null,
          string.IsNullOrWhiteSpace(Line.Notes) ? null : $"“{Line.Notes}”" }.Where(s => s is not null));
    public string Qty => Fmt.Qty(Line.Qty);
    public string Amount => Fmt.Short(Line.Price * Line.Qty);
    public string Veg => Line.Veg;
}

internal sealed class LineRow(OrderLine l)
{
    public OrderLine Line { get; } = l;
    public string Name => Line.Name + (string.IsNullOrWhiteSpace(Line.Variant) ? "" : $" ({Line.Variant})");
    public string Extra => string.Join("  ", new[]
        { Line.Addons.Count > 0 ? "+ " + string.Join(", ", Line.Addons) : null,
          string.IsNullOrWhiteSpace(Line.Notes) ? null : $"“{Line.Notes}”" }.Where(s => s is not null));
    public string Qty => Fmt.Qty(Line.Qty);
    public string Amount => Fmt.Short(Line.Amount);
    public string Veg => Line.Veg;
    /* Where each line stands — guest lines wait, sent lines show their KOT
       number when they have one, the rest show the kitchen's status. */
    public string State => Line.Waiting ? "Guest · waiting" : Line.Status switch
    {
        "new"       => "Not sent",
        "sent"      => Line.KotNo > 0 ? $"KOT {Line.KotNo}" : "Sent",
        "preparing" => "Cooking",
        "ready"     => "Ready",
        "served"    => "Served",
        _           => Line.Status,
    };
    /* The guest's own lines get their own tone. */
    public string Tone => Line.Waiting ? "guest" : Line.Status;
}

/* One size or add-on in the options pop-up. Sizes carry their number key,
   shown as a hint by KeyText. */
internal sealed partial class PickItem(string name, double price, OptionsVM owner, int no = 0) : ObservableObject
{
    [ObservableProperty]
    public partial bool On { get; set; }

    /// <summary>
    /// Every toggle, size or add-on, pushes a fresh Total up to the options stage.
    /// </summary>
    partial void OnOnChanged(bool value) => owner.Changed();

    public string Name { get; } = name;
    public double Price { get; } = price;
    public string PriceText => Fmt.Short(Price);
    /// <summary>
    /// Only keys 1 to 9 get a hint; add-ons are built with no number, so theirs stays blank.
    /// </summary>
    public string KeyText => no is > 0 and < 10 ? no.ToString() : "";
    [RelayCommand]
    private void PickSize() => owner.PickSize(this);
}

/* What the options stage holds while it is up. */
internal sealed partial class OptionsVM : ObservableObject
{
    private readonly OrderVM owner;

    public Dish Dish { get; }
    /* Plain lists; the sizes *are* the buttons. */
    public ObservableCollection<PickItem> Sizes { get; } = [];
    public ObservableCollection<PickItem> Addons { get; } = [];

    [ObservableProperty, NotifyPropertyChangedFor(nameof(Total))]
    public partial double Qty { get; set; } = 1;
    [ObservableProperty] public partial string Notes { get; set; } = "";

    /// <summary>
    /// A lit size replaces the dish price rather than adding to it; add-ons always add. With a 120
    /// size and add-ons of 20 and 15, Unit is 155 and two of them total 310.
    /// </summary>
    public double Unit => (Sizes.FirstOrDefault(s => s.On)?.Price ?? Dish.Price)
                          + Addons.Where(a => a.On).Sum(a => a.Price);
    public string Total => Fmt.Short(Unit * Qty);

    public OptionsVM(OrderVM owner, Dish d)
    {
        this.owner = owner;
        Dish = d;
        int i = 0;
        foreach (var v in d.Variants) Sizes.Add(new PickItem(v.Name, v.Price, this, ++i));
        foreach (var a in d.Addons) Addons.Add(new PickItem(a.Name, a.Price, this));
        if (Sizes.Count > 0) Sizes[0].On = true;   // fresh choosing: the base size
    }
    public void Changed() => OnPropertyChanged(nameof(Total));
    public void PickSize(PickItem p)
    {
        // Exactly one size stays on; setting each chip fires OnOnChanged, so Total may be raised
        // several times before the final Changed call.
        foreach (var s in Sizes) s.On = ReferenceEquals(s, p);
        Changed();
    }
    public void Step(int by)
    {
        if (Sizes.Count == 0) return;
        // Falls back to the first size when none is lit, then clamps, so stepping past either end
        // stays on the first or last size instead of wrapping.
        int at = Sizes.IndexOf(Sizes.FirstOrDefault(s => s.On) ?? Sizes[0]);
        PickSize(Sizes[Math.Clamp(at + by, 0, Sizes.Count - 1)]);
    }
    /* A numbered key picks that size and adds it at once. */
    public bool Quick(int n) { if (n < 1 || n > Sizes.Count) return false; PickSize(Sizes[n - 1]); Add(); return true; }
    [RelayCommand]
    private void More() => Qty++;
    [RelayCommand]
    private void Less() { if (Qty > 1) Qty--; }
    [RelayCommand]
    private void Cancel() => owner.Choosing = null;
    [RelayCommand]
    private void Add()
    {
        string size = Sizes.FirstOrDefault(s => s.On)?.Name ?? "";
        // Unit is captured now, so later price changes on the dish do not reach a line already in
        // the cart.
        owner.AddToCart(new CartLine(Dish.Id, Dish.Name, size,
            Addons.Where(a => a.On).Select(a => a.Name).ToList(), Qty, Notes.Trim(), Unit, Dish.Veg));
        // Clearing Choosing closes the stage; Cancel does the same without adding.
        owner.Choosing = null;
    }
}
