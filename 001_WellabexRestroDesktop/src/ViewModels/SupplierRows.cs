/*
 * These rows wrap Supplier and SupplierBill records for the suppliers page and turn amounts, GST
 * and payments into display text through Fmt and the SuppliersVM helpers. A due within 0.004 of
 * zero counts as settled, so leftovers from rounding do not show as owed. Only SupplierRow.On
 * raises change notices; every other value is worked out from the wrapped record each time it is
 * read.
 */
using System.Collections.Generic;
using System.Linq;
using Wellabex.Restro.Core;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Wellabex.Restro.Desktop.ViewModels;

/// <summary>One supplier in the left panel and what they are owed.</summary>
internal sealed partial class SupplierRow : ObservableObject
{
    public SupplierRow(Supplier s) => Item = s;

    public Supplier Item { get; }
    public string Name => Item.Name;

    public string Sub
    {
        get
        {
            const string sep = "  ·  ";
            string supplies = Item.Supplies;
            string phone = Item.Phone;
            // A count of 1 gives "1 bill" and 3 gives "3 bills"; zero or less leaves this part
            // out.
            string bills = Item.Bills <= 0 ? "" : $"{Item.Bills} {(Item.Bills == 1 ? "bill" : "bills")}";
            // Empty parts are dropped, so no separator is doubled. With no phone and 2 bills, the
            // text is the supplies, then "  ·  2 bills".
            return string.Join(sep, new[] { supplies, phone, bills }.Where(x => x.Length > 0));
        }
    }

    /// <summary>True while money is still owed to this supplier.</summary>
    public bool Red => Item.Due > 0.004;
    /// <summary>
    /// A due of 0.003 reads "Settled", and OwedWord is then empty.
    /// </summary>
    public string Owed => !Red ? "Settled" : Fmt.Rupees(Item.Due);
    public string OwedWord => !Red ? "" : "owed";

    [ObservableProperty] private bool on;
}

/// <summary>One supplier bill as shown on the right-hand page.</summary>
internal sealed class SupplierBillRow
{
    private readonly SupplierBill b;
    private readonly bool withSupplier;
    public SupplierBillRow(SupplierBill b, bool withSupplier) { this.b = b; this.withSupplier = withSupplier; Bill = b; }

    public SupplierBill Bill { get; }

    public bool ShowSupplier => withSupplier && b.Supplier.Length > 0;
    public string SupplierName => b.Supplier;
    /// <summary>
    /// An opening entry reads "Old dues" whatever its number. Otherwise the title is "Bill 12", or
    /// just "Bill" when there is no number.
    /// </summary>
    public string Title => b.Opening ? "Old dues" : b.BillNo.Length > 0 ? "Bill " + b.BillNo : "Bill";
    public string Amount => Fmt.Rupees(b.Amount);
    public string Sub
    {
        get
        {
            const string sep = "  ·  ";
            string day = SuppliersVM.DayText(b.Date);
            // The rate is added only when it is above zero, e.g. GST 90 at rate 18 reads "GST "
            // then the amount, then " at 18%".
            string tax = b.Gst > 0 ? "GST " + Fmt.Rupees(b.Gst) + (b.GstRate is > 0 and var r ? " at " + Fmt.Pct(r) + "%" : "") : "";
            string items = b.Items.Count == 0 ? "" : $"{b.Items.Count} {(b.Items.Count == 1 ? "item" : "items")}";
            return string.Join(sep, new[] { day, tax, items }.Where(x => x.Length > 0));
        }
    }

    public bool Paid => b.Due <= 0.004;
    /// <summary>
    /// Three cases: a due within 0.004 reads "Paid"; some payment made with money still due reads
    /// "Owed" and the due; nothing paid reads "Not paid".
    /// </summary>
    public string Status => Paid ? "Paid" : b.Paid > 0 ? "Owed " + Fmt.Rupees(b.Due) : "Not paid";
    /// <summary>The GST split on the bill and whether it can be claimed.</summary>
    public string GstLine => b.Gst <= 0 || b.Opening ? "" : (b.Igst > 0 ? "IGST " + Fmt.Rupees(b.Igst) : "CGST " + Fmt.Rupees(b.Cgst) + " + SGST " + Fmt.Rupees(b.Sgst)) + "  ·  " + (b.GstReady ? "ready to claim" : b.SupplierGstin.Length == 0 ? "no GSTIN, cannot be claimed" : "add their bill number to claim");
    /// <summary>
    /// Follows GstReady alone, so it is also true for old dues and for bills without GST, for which
    /// GstLine is empty.
    /// </summary>
    public bool GstWarn => !b.GstReady;
    public string ItemsLine => string.Join(", ", b.Items.Select(i => i.Name + " " + Fmt.Qty(i.Qty) + (i.Unit.Length > 0 ? " " + i.Unit : "")));
    public IReadOnlyList<string> PaymentLines => b.Payments.Select(p => $"Paid {Fmt.Rupees(p.Amount)} by {SuppliersVM.MethodText(p.Method)} on {SuppliersVM.DayText(p.Date)}").ToList();
}
