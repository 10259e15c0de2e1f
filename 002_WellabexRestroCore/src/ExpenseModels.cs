using System.Collections.Generic;

namespace Wellabex.Restro.Core;

/// <summary>One expense — money spent that isn't a purchase bill.</summary>
public sealed class ExpenseRow
{
    /// <summary>
    /// Empty until the row has been saved.
    /// </summary>
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    /// <summary>
    /// One of the Kinds keys; ExpensesAnswer.ByKind sums amounts under this key.
    /// </summary>
    public string Kind { get; set; } = "other";
    public string Category { get; set; } = "";
    public double Amount { get; set; }
    public string Method { get; set; } = "cash";
    public string Note { get; set; } = "";
    /// <summary>
    /// No default, so a new row starts with Date null until it is set.
    /// </summary>
    public string Date { get; set; }        // "YYYY-MM-DD"
    public bool Gst { get; set; }
    /// <summary>
    /// GstRate and GstAmount only matter when Gst is true.
    /// </summary>
    public double GstRate { get; set; }
    public double GstAmount { get; set; }
    public string VendorGstin { get; set; } = "";
    public string BillNo { get; set; } = "";
}

/// <summary>One kind of expense — its key and label.</summary>
public sealed class ExpenseKind
{
    public string Key { get; set; } = "";
    public string Label { get; set; } = "";
}

/// <summary>The expenses of a range, with their totals by kind and by method.</summary>
public sealed class ExpensesAnswer
{
    /// <summary>
    /// When false the lists and totals keep their defaults.
    /// </summary>
    public bool Success { get; set; }
    public string From { get; set; } = "";
    public string To { get; set; } = "";
    public double Total { get; set; }
    public double Gst { get; set; }
    public Dictionary<string, double> ByKind { get; set; } = new();     // amount summed by kind key
    public Dictionary<string, double> ByMethod { get; set; } = new();   // amount summed by payment method
    /// <summary>
    /// The kinds an expense may take, each giving the label for a key used in ByKind.
    /// </summary>
    public List<ExpenseKind> Kinds { get; set; } = new();
    public List<ExpenseRow> Expenses { get; set; } = new();
}

/// <summary>The answer to saving an expense — success and the saved row.</summary>
public sealed class ExpenseAnswer
{
    public bool Success { get; set; }
    /// <summary>
    /// The row as saved, with its Id set; may be null when Success is false.
    /// </summary>
    public ExpenseRow? Expense { get; set; }
}
