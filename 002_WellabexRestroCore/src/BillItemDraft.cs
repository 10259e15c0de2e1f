namespace Wellabex.Restro.Core;

/// <summary>
/// One row of a bill being entered. <c>GstRate</c> is <c>null</c> when no rate is given.
/// </summary>
public sealed record BillItemDraft(string Name, double Qty, string Unit, double Price, double? GstRate = null);
