/*
 * Holds a subscription snapshot as settable properties with no defaults. Plan, EndDate, Name and
 * Platforms stay null until assigned.
 */
namespace Wellabex.Restro.Core;

/// <summary>A snapshot of the subscription.</summary>
public sealed class SubState
{
    public string Plan { get; set; }
    public bool Active { get; set; }
    public string EndDate { get; set; }
    public int DaysLeft { get; set; }
    public bool Trial { get; set; }
    public string Name { get; set; }
    public List<string> Platforms { get; set; }
    public bool Covers { get; set; }
    public int Price { get; set; }
    public int GstPct { get; set; }
    public int PriceWithGst { get; set; }
}
