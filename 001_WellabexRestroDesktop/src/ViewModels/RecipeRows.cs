using System;
using System.Linq;
using Wellabex.Restro.Core;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Wellabex.Restro.Desktop.ViewModels
{
    /// <summary>
    /// One editable ingredient row.
    /// </summary>
    sealed partial class IngredientRow : ObservableObject
    {
        /// <summary>The stock's units, plus the recipe's own unit when they don't list it.</summary>
        public string[] Units { get; }

        public IngredientRow(string stock, string name, string keptIn, double qty, string unit)
        {
            Stock = stock;
            Name = name;
            Units = StockUnits.Like(keptIn);
            // Zero or negative quantities show as an empty box. Others are rounded to three
            // decimals, e.g. 1.23456 becomes 1.235.
            this.qty = qty > 0 ? Fmt.Qty(Math.Round(qty, 3)) : "";
            // The recipe's own unit is kept, so its quantity keeps its meaning; only a row with no
            // unit takes StockUnits.Plate(keptIn).
            this.unit = string.IsNullOrEmpty(unit) ? StockUnits.Plate(keptIn) : unit;
            // Append the chosen unit when Units lacks it, so the unit picker always contains the
            // row's current value.
            if (Array.IndexOf(Units, this.unit) < 0)
                Units = [.. Units, this.unit];
        }

        public string Stock { get; }
        public string Name { get; }

        [ObservableProperty]
        private string qty;

        [ObservableProperty]
        private string unit;

        /// <summary>Validation message for this row.</summary>
        [ObservableProperty]
        private string said = "";
    }

    /// <summary>
    /// One size's ingredients.
    /// </summary>
    sealed class RecipeTab(string size)
    {
        public string Size { get; } = size;
        /// <summary>
        /// An empty size means the recipe applies to every size.
        /// </summary>
        public string Label => Size.Length > 0 ? Size : "Every size";
        public System.Collections.ObjectModel.ObservableCollection<IngredientRow> Rows { get; } = [];
    }
}
