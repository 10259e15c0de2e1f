using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Wellabex.Restro.Core;

/// <summary>A staff login — waiter, kitchen, cashier or manager.</summary>
public sealed class StaffMember
{
    /// <summary>
    /// The list arrives with its id under "_id", so the name is pinned here.
    /// </summary>
    [JsonPropertyName("_id")] public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Phone { get; set; } = "";
    public bool IsActive { get; set; } = true;
    public string Role { get; set; } = "staff";
    /// <summary>
    /// Empty rather than null when the list carries none, so callers can test membership directly.
    /// </summary>
    public List<string> Permissions { get; set; } = new();
    public int? DiscountMax { get; set; }
}

/// <summary>Wire shape of the staff list.</summary>
public sealed class StaffList
{
    public List<StaffMember> Staff { get; set; } = new();
    public bool Success { get; set; }
}
