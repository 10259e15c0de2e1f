/*
 * Data shapes for an outlet's table QR codes, its own menu domain and its audit log, read and
 * written as JSON. Members marked with JsonIgnore are computed here and are not serialized.
 */
using System.Text.Json.Serialization;

namespace Wellabex.Restro.Core;

public sealed record TableEdit(string Id, string Name, string Zone, int Seats);

public sealed class TableQr
{
    public string Id { get; set; } = "";
    public int No { get; set; }
    public string Name { get; set; } = "";
    /// <summary>
    /// When the name is blank, the label falls back to the table number, e.g. "Table 4".
    /// </summary>
    [JsonIgnore] public string Label => string.IsNullOrWhiteSpace(Name) ? $"Table {No}" : Name;
    public string Url { get; set; } = "";
}

/// The DNS record the outlet adds for its own domain.
public sealed class DnsRecord
{
    /// <summary>
    /// The record type defaults to "A" unless set otherwise.
    /// </summary>
    public string Type { get; set; } = "A";
    public string Host { get; set; } = "";
    public string Value { get; set; } = "";
}

public sealed class DomainState
{
    public string Name { get; set; } = "";
    public string Status { get; set; } = "";
    public string Note { get; set; } = "";
    public DnsRecord? Record { get; set; }
    public string Url { get; set; } = "";
    public string? At { get; set; }
    public string? LiveAt { get; set; }
    /// <summary>
    /// The domain counts as live only when the status is exactly "live"; any other value, including
    /// a different case, does not.
    /// </summary>
    [JsonIgnore] public bool Live => Status == "live";
}

public sealed class QrInfo
{
    public bool Success { get; set; }
    public string Slug { get; set; } = "";
    public string Name { get; set; } = "";
    public string MenuUrl { get; set; } = "";
    public string WellabexUrl { get; set; } = "";
    public DomainState Domain { get; set; } = new();
    public List<TableQr> Tables { get; set; } = [];
}

public sealed class DomainAnswer
{
    public bool Success { get; set; }
    public DomainState Domain { get; set; } = new();
    public Me? Me { get; set; }
    public string? Message { get; set; }
}

public sealed class AuditBy
{
    public string Name { get; set; } = "";
    public string Role { get; set; } = "";
}

public sealed class AuditRow
{
    public string Id { get; set; } = "";
    public string? At { get; set; }
    public string Kind { get; set; } = "";
    public string What { get; set; } = "";
    public AuditBy By { get; set; } = new();
    public string Ref { get; set; } = "";
    public string No { get; set; } = "";
    /// <summary>
    /// Amount is null for entries that carry no sum.
    /// </summary>
    public double? Amount { get; set; }
}
