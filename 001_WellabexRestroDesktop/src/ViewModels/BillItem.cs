/*
 * Wraps one bill row for display, formatting its fields as strings and adding an observable flag.
 */
using System.Linq;
using System.Windows;
using Wellabex.Restro.Core;

namespace Wellabex.Restro.Desktop.ViewModels;

internal sealed partial class BillItem : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
    public BillItem(BillRow r) { Row = r; }
    public BillRow Row { get; }

    public string No => Row.BillNo;
    public string Title => Row.Title;
    public string Time => Fmt.Time(Row.At);
    public string Total => Fmt.Short(Row.Total);
    /// <summary>
    /// Cancellation takes precedence over the payment method.
    /// </summary>
    public string Method => Row.Cancelled ? "Cancelled" : Fmt.Method(Row.Method);
    /// <summary>
    /// Joins customer and phone with a middle dot, skipping blank values; if both are blank, the
    /// result is an empty string.
    /// </summary>
    public string Who => string.Join(" · ", new[] { Row.Customer, Row.Phone }.Where(s => !string.IsNullOrWhiteSpace(s)));
    public bool Cancelled => Row.Cancelled;

    /// <summary>
    /// The toolkit generates a public On property that raises change notifications.
    /// </summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private bool on;
}
