/*
 * Turns amounts, quantities, payment methods and timestamps into display text. Money uses Indian
 * digit grouping, and times are shown at a fixed +05:30 offset. Timestamps are parsed from strings
 * that fall back to the current time when blank or unparseable.
 */
using System.Globalization;

namespace Wellabex.Restro.Core;

/// Money is INR, with the comma grouping a reader expects.
public static class Fmt
{
    /// <summary>
    /// A fixed offset of 5 h 30 min with no daylight-saving changes.
    /// </summary>
    public static readonly TimeSpan Ist = TimeSpan.FromMinutes(330);
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public static string Amount(double v)
    {
        var neg = v < 0;
        // The sign is handled separately, so the rounding to paise is symmetric, away from zero.
        var cents = (long)Math.Round(Math.Abs(v) * 100, MidpointRounding.AwayFromZero);
        var whole = (cents / 100).ToString(Inv);
        var frac = (cents % 100).ToString(Inv).PadLeft(2, '0');
        string grouped;
        if (whole.Length <= 3) grouped = whole;
        else
        {
            var rest = whole[..^3];
            var parts = new List<string>();
            // Pairs of digits are taken from the right of the part above the thousands, so
            // 12345678.9 gives "1,23,45,678.90".
            while (rest.Length > 2) { parts.Insert(0, rest[^2..]); rest = rest[..^2]; }
            if (rest.Length > 0) parts.Insert(0, rest);
            grouped = string.Join(",", parts) + "," + whole[^3..];
        }
        return (neg ? "-" : "") + grouped + "." + frac;
    }

    public static string Rupees(double v) => "₹" + Amount(v);
    public static string Short(double v)
    {
        var s = Amount(v);
        return "₹" + (s.EndsWith(".00", StringComparison.Ordinal) ? s[..^3] : s);
    }

    /// <summary>
    /// Whole quantities print without a decimal point, so 2.0 gives "2".
    /// </summary>
    public static string Qty(double q) => q % 1 == 0 ? ((long)q).ToString(Inv) : q.ToString(Inv);
    public static string Pct(double r) => Qty(r);

    /// <summary>
    /// Any unrecognised method code is shown as cash.
    /// </summary>
    public static string Method(string m) => m switch
    {
        "upi" => "UPI", "card" => "Card", "split" => "Cash + UPI", "credit" => "Udhaar",
        "bank" => "Bank", _ => "Cash",
    };

    /// <summary>
    /// A string without an offset is read as UTC.
    /// </summary>
    public static DateTimeOffset At(string? iso)
        => string.IsNullOrWhiteSpace(iso) ? DateTimeOffset.UtcNow
         : DateTimeOffset.TryParse(iso, Inv, DateTimeStyles.AssumeUniversal, out var d) ? d : DateTimeOffset.UtcNow;

    public static DateTimeOffset InIst(DateTimeOffset t) => t.ToOffset(Ist);

    public static string Day(string? iso) => InIst(At(iso)).ToString("d MMM yyyy", Inv);
    public static string Time(string? iso) => InIst(At(iso)).ToString("HH:mm", Inv);
    public static string TodayIst() => InIst(DateTimeOffset.UtcNow).ToString("yyyy-MM-dd", Inv);
    public static string NowIso() => DateTimeOffset.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", Inv);

    /// The time since something started, coarse on purpose — "2 min" and "1 h 5 min" are what
    /// a kitchen reads.
    public static string Since(string? iso)
    {
        if (string.IsNullOrWhiteSpace(iso)) return "";
        // Future times clamp to zero and so read "just now".
        var mins = (int)Math.Max(0, (DateTimeOffset.UtcNow - At(iso)).TotalMinutes);
        if (mins < 1) return "just now";
        if (mins < 60) return $"{mins} min";
        var h = mins / 60;
        // For example, 125 minutes gives "2 h 5 min", and 120 gives "2 h".
        return mins % 60 == 0 ? $"{h} h" : $"{h} h {mins % 60} min";
    }
}
