using System.Text.Json.Serialization;

namespace Wellabex.Restro.Core;

/// <summary>The signed-in user: the account, its restaurant, its plan and what this login may do.</summary>
public sealed class Me
{
    /// <summary>For a staff login this is the owner's account; the staff member's own name is StaffName.</summary>
    public MeUser User { get; set; } = new();
    /// <summary>Null for an owner who has no restaurant yet.</summary>
    public Outlet? Outlet { get; set; }
    public SubState Subscription { get; set; } = new();
    public string Role { get; set; } = "";
    public List<string> Perms { get; set; } = new();
    public string StaffName { get; set; } = "";
    /// <summary>The largest discount in per cent: null means no limit, 0 none at all.</summary>
    public double? DiscountMax { get; set; }
    /// <summary>The partner who runs the plan, when one does.</summary>
    public Managed? ManagedBy { get; set; }

    [JsonIgnore] public bool IsOwner => Role == "owner";
    [JsonIgnore] public bool IsManaged => ManagedBy is not null;

    /// <summary>The owner may do everything; staff what their permissions list.</summary>
    public bool Can(string perm) => IsOwner || Perms.Contains(perm);
}

public sealed class MeUser
{
    [JsonPropertyName("_id")] public string Uid { get; set; } = "";
    public string Name { get; set; } = "";
    public string Phone { get; set; } = "";
    /// <summary>The restaurant's name as typed at sign-up.</summary>
    public string ShopName { get; set; } = "";
}
