using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace Wellabex.Restro.Core;

/// <summary>One GST rate's output — taxable value and CGST/SGST/IGST.</summary>
public sealed class GstrRate
{
    public double Rate { get; set; }
    public double Taxable { get; set; }
    public double Cgst { get; set; }
    public double Sgst { get; set; }
    /// <summary>
    /// IGST is kept apart from CGST and SGST for each rate.
    /// </summary>
    public double Igst { get; set; }
}

/// <summary>One document series — its first and last numbers, issued, cancelled and net counts.</summary>
public sealed class GstrDocs
{
    public string From { get; set; } = "";
    public string To { get; set; } = "";
    public int Issued { get; set; }
    public int Cancelled { get; set; }
    /// <summary>
    /// Net is Issued less Cancelled, e.g. 120 issued and 3 cancelled give 117.
    /// </summary>
    public int Net { get; set; }
}

/// <summary>The summary of a GST return — totals by rate and the document series.</summary>
public sealed class GstrSummary
{
    public List<GstrRate> ByRate { get; set; } = new();
    public double Taxable { get; set; }
    public double Cgst { get; set; }
    public double Sgst { get; set; }
    public double Igst { get; set; }
    public double Tax { get; set; }
    /// <summary>
    /// Value billed at no tax, kept out of Taxable.
    /// </summary>
    public double Untaxed { get; set; }
    public List<GstrDocs> Documents { get; set; } = new();
}

/// <summary>A built GST return for a period — its summary, issues, and the GSTR-1 and GSTR-3B data; or a message when it failed.</summary>
public sealed class GstrAnswer
{
    /// <summary>
    /// When false, Message says why and the return data is not to be used.
    /// </summary>
    public bool Success { get; set; }
    public string Message { get; set; } = "";
    public bool Registered { get; set; }
    public string Gstin { get; set; } = "";
    public string Period { get; set; } = "";
    public string Kind { get; set; } = "";
    public string Label { get; set; } = "";
    public int Bills { get; set; }
    public int Cancelled { get; set; }
    public GstrSummary Summary { get; set; } = new();
    /// <summary>
    /// Problems found while building the return.
    /// </summary>
    public List<string> Issues { get; set; } = new();
    public JsonNode? Gstr1 { get; set; }    // the GSTR-1 return, as the server sent it
    public JsonNode? Gstr3b { get; set; }   // the GSTR-3B summary, as the server sent it
}
