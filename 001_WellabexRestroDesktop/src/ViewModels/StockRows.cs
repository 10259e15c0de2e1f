/*
 * Wraps stock items and stock movements as read-only display rows, turning quantities, low-stock
 * state and timestamps into ready-made strings for a list and a history view. Each property is
 * recomputed from the wrapped StockItem or StockMove on every read, and quantity text always goes
 * through StockVM.QtyOf with the item's unit.
 */
using System.Globalization;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using Wellabex.Restro.Core;

namespace Wellabex.Restro.Desktop.ViewModels;

/// <summary>A full stock item, a row for the list.</summary>
internal sealed partial class StockRow : ObservableObject
{
    public StockRow(StockItem s) => Item = s;
    public StockItem Item { get; }
    public string Name => Item.Name;
    public string Group => Item.Group;
    public string Qty => StockVM.QtyOf(Item.Stock, Item.Unit);
    public bool Red => Item.IsLow || Item.Stock < 0;
    /// <summary>
    /// Already low reads "Running low"; otherwise a positive Low shows its threshold; otherwise
    /// empty.
    /// </summary>
    public string Note => Item.IsLow ? "Running low" : Item.Low > 0 ? "low at " + StockVM.QtyOf(Item.Low, Item.Unit) : "";
    public string Worth => Item.Cost > 0 ? Fmt.Short(Item.Value) : "";
    [ObservableProperty] bool on;
}

/// <summary>One stock movement, a row for the item's history.</summary>
internal sealed class MoveRow
{
    readonly StockMove move;
    readonly string unit;

    public MoveRow(StockMove m, string unit) { move = m; this.unit = unit; }
    public string Title => (move.Kind switch
    {
        "opening" => "Opening stock",
        "in" => "Stock in",
        "waste" => "Wasted",
        "count" => "Counted",
        "sale" => move.Bill.Length > 0 ? "Bill " + move.Bill : "A bill",
        "void" => move.Bill.Length > 0 ? "Bill " + move.Bill + " cancelled" : "A bill cancelled",
        _ => move.Kind,
    });
    /// <summary>
    /// The 0.0005 margin keeps rounding residue near zero from getting a plus sign or a minus flag.
    /// </summary>
    public string Qty => (move.Qty > 0.0005 ? "+" : "") + StockVM.QtyOf(move.Qty, unit);
    public bool Minus => move.Qty < -0.0005;
    public string After => "left " + StockVM.QtyOf(move.After, unit);
    public string Sub
    {
        get
        {
            // Only in, waste and count moves show notes; a note equal to "Counted" is dropped
            // below because the title already says it.
            var showNote = move.Note.Length > 0 && move.Kind is "in" or "waste" or "count";
            // Empty parts are filtered out so separators never double up.
            return string.Join("  ·  ", new[]
            {
                move.At == null ? "" : When(move.At),
                move.By,
                showNote && move.Note != "Counted" ? "“" + move.Note + "”" : "",
            }.Where(s => s.Length > 0));
        }
    }

    static string When(string at)
    {
        var n = Fmt.InIst(Fmt.At(at));
        // Both times pass through Fmt.InIst so today and yesterday compare in one zone; older
        // moves read like "3 Mar 14:20", and those from earlier years drop the time.
        var today = Fmt.InIst(DateTimeOffset.UtcNow).Date;
        return n.Date == today ? "today " + n.ToString("HH:mm", CultureInfo.InvariantCulture)
             : n.Date == today.AddDays(-1) ? "yesterday " + n.ToString("HH:mm", CultureInfo.InvariantCulture)
             : n.ToString(n.Year == today.Year ? "d MMM HH:mm" : "d MMM yyyy", CultureInfo.InvariantCulture);
    }
}
