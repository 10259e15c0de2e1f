using System.Text.Json.Serialization;

namespace Wellabex.Restro.Core;

/// <summary>A table on the floor with whatever is on it now.</summary>
public sealed class TableOrderBrief
{
    public string Id { get; set; } = "";
    public int No { get; set; }
    public string Waiter { get; set; } = "";
    public double Food { get; set; }
    /// <summary>
    /// A double, since line quantities are doubles and may be fractional.
    /// </summary>
    public double Items { get; set; }
    public string Since { get; set; }
    public int Guests { get; set; }
    public int KotsPending { get; set; }
    public bool GuestWaiting { get; set; }
    /// <summary>What the owner typed for it.</summary>
    public string Label { get; set; } = "";
}

public sealed class TablesAnswer
{
    public bool Success { get; set; }
    /// <summary>
    /// Holds FloorTable rows, not TableOrderBrief.
    /// </summary>
    public List<FloorTable> Tables { get; set; } = new();
}
