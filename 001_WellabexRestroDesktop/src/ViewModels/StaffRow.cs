/*
 * Wraps a StaffMember for a staff list, exposing its name, a one-line summary and an observable On
 * flag.
 */
using Wellabex.Restro.Core;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Wellabex.Restro.Desktop.ViewModels;

internal sealed partial class StaffRow : ObservableObject
{
    public StaffRow(StaffMember s) => Item = s;
    public StaffMember Item { get; }
    public string Name => Item.Name;
    public bool Off => !Item.IsActive;

    public string Sub
    {
        get
        {
            var parts = new[]
            {
                Jobs.Label(Item.Role),
                Item.Phone.Length > 0 ? "+91 " + Item.Phone : "",
                Item.Role == "waiter" && !Item.Permissions.Contains("billing") ? "no bills" : "",
                Item.Role == "kitchen" ? "" : (Item.DiscountMax is { } d ? d == 0 ? "no discount" : $"discount up to {d}%" : ""),
                Off ? "switched off" : "",
            };
            // Empty parts are dropped so no separators are doubled.
            return string.Join("  ·  ", parts.Where(x => x.Length > 0));
        }
    }

    [ObservableProperty] private bool on;
}
