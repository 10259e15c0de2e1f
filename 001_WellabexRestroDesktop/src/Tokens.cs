using System.IO;
using System.Security.Cryptography;
using System.Text;
using Wellabex.Restro.Core;

namespace Wellabex.Restro.Desktop;

/// <summary>The demo's tokens: in memory, never real.</summary>
internal sealed class MemoryTokens : ITokenStore
{
    public string? Access { get; private set; }
    public string? Refresh { get; private set; }
    public void Save(string access, string refresh) { Access = access; Refresh = refresh; }
    public void Clear() { Access = null; Refresh = null; }
}

/// <summary>The till's tokens, sealed with DPAPI for this Windows user in tokens.bin: no other user, and
/// no other PC, can read them. Read once at start; a file that cannot be read means signed out.</summary>
internal sealed class SealedTokens : ITokenStore
{
    private readonly object gate = new();   // the api's refresh may save from the thread pool
    private string? access, refresh;

    private static string TokenFile => Paths.Of("tokens.bin");

    public SealedTokens()
    {
        try
        {
            var pair = Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(TokenFile), null, DataProtectionScope.CurrentUser)).Split('\n');
            if (pair.Length == 2) (access, refresh) = (pair[0], pair[1]);
        }
        catch { }
    }

    public string? Access { get { lock (gate) return access; } }
    public string? Refresh { get { lock (gate) return refresh; } }

    public void Save(string access, string refresh)
    {
        lock (gate)
        {
            (this.access, this.refresh) = (access, refresh);
            try { File.WriteAllBytes(TokenFile, ProtectedData.Protect(Encoding.UTF8.GetBytes(access + "\n" + refresh), null, DataProtectionScope.CurrentUser)); }
            catch (Exception e) { Log.Write("tokens not saved", e); }
        }
    }

    public void Clear()
    {
        lock (gate)
        {
            access = refresh = null;
            try { File.Delete(TokenFile); }
            catch (Exception e) { Log.Write("tokens not deleted", e); }
        }
    }
}
