namespace Wellabex.Restro.Core;

/// <summary>The day so far, so the desk opens on a number instead of a screen to compute one.</summary>
public sealed class Today
{
    /// <summary>
    /// Money taken on the day's bills; Bills counts them.
    /// </summary>
    public double Sales { get; set; }
    public int Bills { get; set; }
    public int OpenTables { get; set; }
    public int OpenOrders { get; set; }
    public int Tables { get; set; }
    public int KotsPending { get; set; }
    public int QrOrders { get; set; }
    /// <summary>
    /// Count of stock items under their low mark, not a quantity.
    /// </summary>
    public int LowStock { get; set; }
}

public sealed class TodayAnswer { public bool Success { get; set; } public Today Today { get; set; } = new(); }
