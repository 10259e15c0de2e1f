using System.Linq;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Wellabex.Restro.Core;

namespace Wellabex.Restro.Desktop.ViewModels;

/// <summary>One figure on the day's-report screen — name, amount, and an optional grey sub‑line.</summary>
internal sealed record Figure(string Name, string Value, string Sub = "", bool Strong = false, bool Minus = false);

/// <summary>
/// One row of the GST summary: a rate and the taxable value it applies to, CGST and SGST, and the tax on that rate.
/// </summary>
internal sealed record GstLine(string Rate, string Taxable, string Cgst, string Sgst, string Tax, bool Total = false);

/// <summary>
/// One line in the expense book as the expenses screen shows it. Held next to the row it came from so the editor can
/// still act on the original; the grid just asks for a title, a sub‑line and an amount.
/// </summary>
internal sealed class ExpenseLine
{
    /// <summary>
    /// The kind name is captured once here, so the Title and Sub lines keep showing it as it was
    /// when this line was built.
    /// </summary>
    public ExpenseLine(ExpenseRow e, string kindName) { Row = e; _kindName = kindName; }
    public ExpenseRow Row { get; }
    /// <summary>
    /// A blank or whitespace-only title falls back to the kind's name, so the grid never shows an
    /// empty title.
    /// </summary>
    public string Title => string.IsNullOrWhiteSpace(Row.Title) ? _kindName : Row.Title;
    /// <summary>
    /// Parts are joined with a spaced middle dot, and blank or whitespace-only parts are dropped
    /// first, so a row with no GST, no bill number and no note shows just kind, method and day,
    /// with no doubled separators.
    /// </summary>
    public string Sub => string.Join("  ·  ", new[] {
        _kindName, Fmt.Method(Row.Method), Fmt.Day(Row.Date),
        Row.Gst ? "GST " + Fmt.Pct(Row.GstRate) + "% " + Fmt.Rupees(Row.GstAmount) : "",
        Row.BillNo.Length > 0 ? "bill " + Row.BillNo : "",
        Row.Note }.Where(s => !string.IsNullOrWhiteSpace(s)));
    public string Amount => Fmt.Rupees(Row.Amount);
    private readonly string _kindName;
}
