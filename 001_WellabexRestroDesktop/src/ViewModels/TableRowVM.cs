/*
 * Holds one table's name, zone and seat count as editable text, and detects edits by comparing the
 * current trimmed values with a snapshot taken once the fields are set.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Wellabex.Restro.Core;

namespace Wellabex.Restro.Desktop.ViewModels;

/// <summary>One table's line as it is being typed. <c>was</c> remembers how it came in, so Save can see what changed.</summary>
internal sealed partial class TableRowVM : ObservableObject
{
    public string Id { get; }
    public int No { get; }
    public bool Busy { get; }
    private readonly string was;

    [ObservableProperty] private string name;
    [ObservableProperty] private string zone;
    [ObservableProperty] private string seats;

    public TableRowVM(FloorTable t)
    {
        Id = t.Id;
        No = t.No;
        Busy = t.Status != "free";
        name = t.Name;
        zone = t.Zone;
        seats = t.Seats.ToString(CultureInfo.InvariantCulture);
        was = Key;
    }

    /// <summary>
    /// Fields are joined by a control character, so name "A" with zone "BC" never equals name "AB"
    /// with zone "C"; spaces alone don't count as a change.
    /// </summary>
    private string Key => $"{Name.Trim()}\u0001{Zone.Trim()}\u0001{Seats.Trim()}";
    public bool Changed => Key != was;
    public int SeatsNo => int.TryParse(Seats.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : 0;
}
