using System;
using System.Globalization;

namespace Wellabex.Restro.Core;

/// <summary>
/// India Standard Time — no DST, fixed +05:30 — derived from DateTime.UtcNow, and the reporting
/// date ranges built on it.
/// </summary>
public static class Periods
{
    /// <summary>
    /// A fixed +05:30 zone made in code, so no system time-zone lookup is needed and there is no
    /// DST to handle.
    /// </summary>
    private static readonly TimeZoneInfo Ist =
        TimeZoneInfo.CreateCustomTimeZone("IST", TimeSpan.FromHours(5.5), "IST", "IST");

    /// <summary>Today, in India Standard Time.</summary>
    public static DateOnly Today() => DateOnly.FromDateTime(TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, Ist));

    /// <summary>"yyyy-MM-dd".</summary>
    public static string Of(DateOnly d) => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>The two dates a reporting key covers, as of today.</summary>
    public static (DateOnly From, DateOnly To) Range(string key, DateOnly? today = null)
    {
        // Passing a date lets callers and tests fix "today" instead of reading the clock.
        var t = today ?? Today();
        var monthStart = new DateOnly(t.Year, t.Month, 1);
        // First month of the quarter, e.g. August gives (8-1)/3*3+1 = 7, so the quarter starts 1
        // July.
        var quarterStart = new DateOnly(t.Year, (t.Month - 1) / 3 * 3 + 1, 1);
        // Any key not listed, including "today" and empty, gives today alone.
        return key switch
        {
            "yesterday" => (t.AddDays(-1), t.AddDays(-1)),
            "week" => (t.AddDays(-(((int)t.DayOfWeek + 6) % 7)), t),                // Monday = start, Sunday = 0
            "month" => (monthStart, t),
            "lastmonth" => (monthStart.AddMonths(-1), monthStart.AddDays(-1)),
            "quarter" => (quarterStart, t),
            "lastquarter" => (quarterStart.AddMonths(-3), quarterStart.AddDays(-1)),
            _ => (t, t),
        };
    }
}
