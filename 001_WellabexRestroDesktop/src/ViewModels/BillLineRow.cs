/*
 * Holds one editable line of a supplier bill as text fields, and tells its owning SuppliersVM
 * whenever a change affects the bill's figures. From the line's name, quantity and unit it works
 * out a hint of what saving would add to stock, checked against the owner's StockItems list. Two
 * flags are read from that hint's wording.
 */
using System;
using System.Linq;
using Wellabex.Restro.Core;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Wellabex.Restro.Desktop.ViewModels;

/// <summary>One line of the supplier bill being entered.</summary>
internal sealed partial class BillLineRow : ObservableObject
{
    private readonly SuppliersVM owner;
    public BillLineRow(SuppliersVM owner) { this.owner = owner; name = ""; qty = ""; unit = ""; price = ""; }

    [ObservableProperty] private string name;
    [ObservableProperty] private string qty;
    [ObservableProperty] private string unit;
    [ObservableProperty] private string price;

    /// <summary>
    /// Name and quantity changes raise both the hint and the owner's Recount; a unit change raises
    /// only the hint, and a price change only the Recount.
    /// </summary>
    private void Hint() { OnPropertyChanged(nameof(StockHint)); OnPropertyChanged(nameof(StockWarn)); OnPropertyChanged(nameof(StockGood)); }
    partial void OnNameChanged(string value) { Hint(); owner.Recount(); }
    partial void OnQtyChanged(string value) { Hint(); owner.Recount(); }
    partial void OnUnitChanged(string value) => Hint();
    partial void OnPriceChanged(string value) => owner.Recount();
    /// <summary>
    /// Blank, unreadable or non-positive text reads as 0 through SuppliersVM.Number, so such a line
    /// adds nothing to LinesTotal.
    /// </summary>
    public double QtyValue => SuppliersVM.Number(Qty);
    public double PriceValue => SuppliersVM.Number(Price);

    /// <summary>
    /// What this line will do to Stock, so the owner sees it before saving. The unit
    /// written here is read and converted to the unit the stock item is kept in.
    /// </summary>
    public string StockHint
    {
        get
        {
            string key = StockUnits.KeyOf(Name);
            // Names are matched to stock items by their StockUnits key, and a key shorter than two
            // characters gives no hint at all.
            if (key.Length < 2) return "";
            var item = owner.StockItems.FirstOrDefault(s => StockUnits.KeyOf(s.Name) == key);
            // With an empty stock list, an unmatched name shows nothing rather than a claim that
            // it is not in stock.
            if (item is null) return owner.StockItems.Count > 0 ? "Not in Stock — it stays on the bill only." : "";
            string unit = StockUnits.Read(Unit);
            // A blank unit is taken as the stock item's own unit; a failed conversion gives the
            // advice listing the units it accepts.
            string was = unit == "" ? item.Unit : unit;
            double? qty = was is null ? null : StockUnits.Convert(QtyValue, was, item.Unit);
            if (qty is null) return $"{item.Name} is kept in {item.Unit}. Write the unit as {string.Join(" or ", StockUnits.Like(item.Unit))} to stock it.";
            if (QtyValue <= 0) return $"{item.Name} is in Stock, kept in {item.Unit}.";
            return "Into stock: +" + StockUnits.Of(qty.Value, item.Unit) + " " + item.Name;
        }
    }

    /// <summary>
    /// Both flags are read from the hint's wording, so rewording the messages in StockHint changes
    /// them too.
    /// </summary>
    public bool StockWarn => StockHint.Contains("Write the unit");
    public bool StockGood => StockHint.StartsWith("Into stock", StringComparison.Ordinal);
    [RelayCommand] private void Remove() => owner.RemoveLine(this);
}
