namespace Wellabex.Restro.Core;

/// <summary>
/// Where the access and refresh tokens live between launches.
/// </summary>
public interface ITokenStore
{
    string? Access { get; }
    string? Refresh { get; }
    /// <summary>
    /// Both tokens are always saved together as one pair.
    /// </summary>
    void Save(string access, string refresh);
    void Clear();
}
