using System;

namespace Wellabex.Restro.Core;

/// <summary>
/// What a report of bills is narrowed by — a date range, a search text, a payment method, a bill
/// kind, and whether only cancelled bills are wanted.
/// </summary>
public sealed record BillFilter(string From, string To, string Q = "", string Method = "",
    string Kind = "", bool Cancelled = false)
{
    /// <summary>The tail of a report URL — no leading "?" or "&amp;".</summary>
    public string Query()
    {
        // From and To go in unescaped, so they must already be URL-safe text such as "yyyy-MM-dd".
        var q = "from=" + From + "&to=" + To;
        // Only the search text is trimmed and escaped; a blank or whitespace-only one is left out
        // entirely.
        if (!string.IsNullOrWhiteSpace(Q))      q += "&q=" + Uri.EscapeDataString(Q.Trim());
        // Method and Kind are sent as given, unescaped, so they must be plain keys like "upi" or
        // "dine".
        if (!string.IsNullOrWhiteSpace(Method)) q += "&method=" + Method;
        if (!string.IsNullOrWhiteSpace(Kind))   q += "&kind=" + Kind;
        // False adds nothing, so the server's default status applies rather than asking for billed
        // bills only.
        if (Cancelled)                          q += "&status=cancelled";
        return q;
    }

    /// <summary>Today to today, in India Standard Time.</summary>
    public static BillFilter ForToday()
    {
        // Fmt.TodayIst is the same day string for both ends, so the filter spans one whole day.
        var today = Fmt.TodayIst();
        return new(today, today);
    }
}
