using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Wellabex.Restro.Core;

/// <summary>
/// A counter's UPI. A `upi://pay` link is nothing but a URL the operating
/// system already knows how to open: the customer's payment app takes it
/// from there, straight to the counter's account.
/// </summary>
public static partial class Upi
{
    // VPA: the part before "@" is anything a handle allows (letters,
    // digits, dots, dashes, underscores); the provider part starts with a
    // letter. Kept looser than "a valid PSP must accept" — we are checking
    // the operator typed something that LOOKS like a handle, for their own
    // benefit.
    [GeneratedRegex(@"^[a-z0-9][a-z0-9._-]{1,255}@[a-z][a-z0-9.-]{1,63}$")]
    private static partial Regex Vpa();

    [GeneratedRegex(@"[^A-Za-z0-9 ]")]
    private static partial Regex NotPlain();

    /// <summary>
    /// Collapses the spaces left by NotPlain, so "Tea ☕ x2!" becomes "Tea x2".
    /// </summary>
    [GeneratedRegex(@"\s+")]
    private static partial Regex Spaces();

    /// <summary>Is this a UPI handle, as far as we can tell offline.</summary>
    public static bool Valid(string vpa) => Vpa().IsMatch(vpa.Trim().ToLowerInvariant());

    private static string Take(string s, int n) => s.Length > n ? s[..n] : s;

    /// <summary>
    /// Build a pay link: payee VPA, display name, and — optionally — a
    /// pinned amount and a tag. When no amount is pinned the customer's
    /// app asks what to send; with one, the app fills it in.
    /// </summary>
    public static string Link(string vpa, string? name, double? amount, string? note)
    {
        // Lowercased as Valid checks it, so the link carries the same handle that passed.
        var q = $"upi://pay?pa={Uri.EscapeDataString(vpa.Trim().ToLowerInvariant())}";
        if (!string.IsNullOrWhiteSpace(name))
            q += $"&pn={Uri.EscapeDataString(Take(name.Trim(), 50))}";
        // Null, zero and negative amounts are all left out. The invariant culture keeps a dot
        // separator, so 12.5 becomes "12.50".
        if (amount is > 0)
            q += $"&am={amount.Value.ToString("0.00", CultureInfo.InvariantCulture)}";
        q += "&cu=INR";
        if (!string.IsNullOrWhiteSpace(note))
        {
            // NPCI's note: alphanumerics and spaces only, short. Mangling
            // an emoji in our own text is fine; failing the payment over
            // it is not.
            var cleaned = Spaces().Replace(NotPlain().Replace(note, " "), " ").Trim();
            // A note made only of symbols cleans down to nothing, and then tn is left out.
            if (cleaned.Length > 0)
                q += $"&tn={Uri.EscapeDataString(Take(cleaned, 50))}";
        }
        return q;
    }

    /// <summary>
    /// The outlet's pay link, or null when it has no usable VPA.
    /// </summary>
    public static string? Of(Outlet? o, double? amount, string? note)
    {
        // A null outlet or a missing handle becomes "", which fails Valid, so the result is null.
        var vpa = o?.Upi?.Trim() ?? "";
        if (!Valid(vpa)) return null;
        // o cannot be null here, because an empty handle never passes Valid. A blank UpiName falls
        // back to the outlet's Name.
        return Link(vpa, string.IsNullOrWhiteSpace(o!.UpiName) ? o.Name : o.UpiName, amount, note);
    }
}
