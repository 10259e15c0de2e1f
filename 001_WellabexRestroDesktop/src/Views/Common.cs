using System;
using System.Collections;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Data;

namespace Wellabex.Restro.Desktop.Views;

public sealed class Not : IValueConverter
{
    /// <summary>
    /// Anything that is not exactly true, including null, converts to true, both ways.
    /// </summary>
    public object Convert(object v, Type t, object p, CultureInfo c) => !(v is true);
    public object ConvertBack(object v, Type t, object p, CultureInfo c) => !(v is true);
}

public sealed class Hide : IValueConverter
{
    /// <summary>
    /// Only a boxed true hides; null and false show.
    /// </summary>
    public object Convert(object v, Type t, object p, CultureInfo c) => v is true ? Visibility.Collapsed : Visibility.Visible;
    public object ConvertBack(object v, Type t, object p, CultureInfo c) => throw new NotSupportedException();
}

/// <summary>bool/empty → visibility (param "not" inverts).</summary>
public sealed class Has : IValueConverter
{
    public object Convert(object v, Type t, object p, CultureInfo c)
    {
        // A double within 0.0001 of zero counts as empty, so 0.00005 collapses; unlisted types,
        // such as a non-empty object, count as present.
        var has = v switch
        {
            null => false,
            string s => !string.IsNullOrWhiteSpace(s),
            int i => i != 0,
            double d => Math.Abs(d) > 0.0001,
            bool b => b,
            ICollection col => col.Count > 0,
            _ => true,
        };
        // Only the exact lowercase "not" inverts.
        if (p is string s2 && s2 == "not") has = !has;
        return has ? Visibility.Visible : Visibility.Collapsed;
    }
    public object ConvertBack(object v, Type t, object p, CultureInfo c) => throw new NotSupportedException();
}

/// <summary>
/// Equality against the parameter as text, usable both ways — visibility, or a boolean
/// property such as a radio's <c>IsChecked</c>. A "!" prefix on the parameter inverts.
/// Back, a checked radio yields the literal; an unchecked one leaves the source alone.
/// </summary>
public sealed class Is : IValueConverter
{
    public object Convert(object v, Type t, object p, CultureInfo c)
    {
        string raw = p as string ?? "";
        bool neg = raw.StartsWith('!');
        if (neg) raw = raw.Substring(1);
        // Both sides are compared as invariant text ignoring case, so an enum value Paid matches
        // "paid" and the number 1.5 matches "1.5".
        bool on = string.Equals(System.Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture), raw, StringComparison.OrdinalIgnoreCase);
        // A target of bool, bool? or object gets the boolean itself; any other target gets a
        // visibility.
        if (t == typeof(bool) || t == typeof(bool?) || t == typeof(object)) return on ^ neg;
        return (on ^ neg) ? Visibility.Visible : Visibility.Collapsed;
    }
    public object ConvertBack(object v, Type t, object p, CultureInfo c)
        => v is true ? (p as string ?? "").TrimStart('!') : Binding.DoNothing;   // an unchecked radio writes nothing back
}

public sealed class AllShow : IMultiValueConverter
{
    public object Convert(object[] v, Type t, object p, CultureInfo c)
        => v.All(x => x is true) ? Visibility.Visible : Visibility.Collapsed;
    public object[] ConvertBack(object v, Type[] t, object p, CultureInfo c) => throw new NotSupportedException();
}

/// <summary>
/// Visible when the value is strictly greater than the numeric parameter; a missing or
/// unreadable parameter reads as zero.
/// </summary>
public sealed class Above : IValueConverter
{
    public object Convert(object v, Type t, object p, CultureInfo c)
    {
        // Throws when the value cannot convert to a number; null reads as zero.
        double a = System.Convert.ToDouble(v ?? 0, System.Globalization.CultureInfo.InvariantCulture);
        double b = p is string s && double.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : 0;
        return a > b ? Visibility.Visible : Visibility.Collapsed;
    }
    public object ConvertBack(object v, Type t, object p, CultureInfo c) => throw new NotSupportedException();
}

public sealed class Same : IMultiValueConverter
{
    /// <summary>
    /// Reference equality on the boxed values, so two separately boxed equal numbers do not match;
    /// a null first value never matches.
    /// </summary>
    public object Convert(object[] v, Type t, object p, CultureInfo c) => v.Length >= 2 && v[0] != null && v[0] == v[1];
    public object[] ConvertBack(object v, Type[] t, object p, CultureInfo c) => throw new NotSupportedException();
}
