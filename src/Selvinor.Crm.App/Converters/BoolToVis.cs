/*
 * One-way WPF converters that map booleans, null or blank values, percentages and enum values to
 * Visibility, bool or GridLength. Several of them accept a text parameter that reverses or
 * complements the result. InverseBool and EnumEquals also convert back, so they can be used
 * two-way, for example with a check box or a radio button.
 */
namespace Selvinor.Crm.App.Converters;

using System.Globalization;
using System.Windows;
using System.Windows.Data;

/// <summary>true → visible ; paramètre "inverse" pour l'inverse.</summary>
public sealed class BoolToVis : IValueConverter
{
    public object Convert(object value, Type t, object p, CultureInfo c)
    {
        // Null or any non-bool value counts as false.
        var b = value is bool v && v;
        // "inverse" is matched case-insensitively. Any other parameter is ignored.
        if (p is string s && s.Equals("inverse", StringComparison.OrdinalIgnoreCase)) b = !b;
        return b ? Visibility.Visible : Visibility.Collapsed;
    }
    public object ConvertBack(object v, Type t, object p, CultureInfo c) => throw new NotSupportedException();
}

/// <summary>null ou vide → caché. "inverse" possible.</summary>
public sealed class NotNullToVis : IValueConverter
{
    public object Convert(object value, Type t, object p, CultureInfo c)
    {
        // && binds tighter than ||. A non-null value that is not a string is present, and a string
        // is present only if it is not whitespace. So 0 is Visible, while "  " and null are
        // Collapsed.
        var present = value is not null && value is not string || (value is string str && !string.IsNullOrWhiteSpace(str));
        if (p is string s && s.Equals("inverse", StringComparison.OrdinalIgnoreCase)) present = !present;
        return present ? Visibility.Visible : Visibility.Collapsed;
    }
    public object ConvertBack(object v, Type t, object p, CultureInfo c) => throw new NotSupportedException();
}

public sealed class NotNullToBool : IValueConverter
{
    public object Convert(object value, Type t, object p, CultureInfo c)
        => value is not null && value is not string || (value is string str && !string.IsNullOrWhiteSpace(str));
    public object ConvertBack(object v, Type t, object p, CultureInfo c) => throw new NotSupportedException();
}

/// <summary>
/// N pourcent (0–100, double) en valeur de GridLength * pour dimensionner une jauge.
/// Le paramètre "reste" donne l'autre côté de la jauge (100 − n) sans avoir à doubler la liaison.
/// </summary>
public sealed class PourcentEnEtoile : IValueConverter
{
    public object Convert(object value, Type t, object p, CultureInfo c)
    {
        // Only a boxed double is read; an int or a string gives 0. Values are clamped, so 120
        // becomes 100 and "reste" then gives 0.
        var n = value is double d ? Math.Clamp(d, 0, 100) : 0;
        if (p is string s && s.Equals("reste", StringComparison.OrdinalIgnoreCase)) n = 100 - n;
        // Keeps the star weight strictly positive, so n = 0 yields 0.0001* rather than 0*.
        return new GridLength(Math.Max(n, 0.0001), GridUnitType.Star);
    }
    public object ConvertBack(object v, Type t, object p, CultureInfo c) => throw new NotSupportedException();
}

public sealed class InverseBool : IValueConverter
{
    public object Convert(object value, Type t, object p, CultureInfo c) => !(value is bool v && v);
    /// <summary>
    /// ConvertBack also inverts, so the converter works in two-way bindings. A non-bool value
    /// converts to true in both directions.
    /// </summary>
    public object ConvertBack(object value, Type t, object p, CultureInfo c) => !(value is bool v && v);
}

/// <summary>true ⇄ valeur de l'enum passée en paramètre.</summary>
public sealed class EnumEquals : IValueConverter
{
    /// <summary>
    /// Compares the value's name with the parameter, ignoring case. For example, the parameter
    /// "enligne" matches CallState.EnLigne.
    /// </summary>
    public object Convert(object value, Type t, object p, CultureInfo c)
        => value is not null && p is not null && string.Equals(value.ToString(), p.ToString(), StringComparison.OrdinalIgnoreCase);

    public object ConvertBack(object value, Type t, object p, CultureInfo c)
    {
        // Only true writes back. False or null returns Binding.DoNothing, so unchecking one option
        // leaves the source as it is. Enum.Parse throws if the parameter names no member of the
        // target type t.
        if (value is not true || p is null) return Binding.DoNothing;
        return Enum.Parse(t, p.ToString()!, ignoreCase: true);
    }
}

/// <summary>
/// Shows the element when the value's name equals any '|'-separated entry of the parameter, after
/// trimming and ignoring case. With the parameter "Page1 | Page2", either value is Visible. A null
/// value or parameter gives Collapsed.
/// </summary>
public sealed class EnumToVis : IValueConverter
{
    /// <summary>
    /// Paramètre « Page1|Page2 » : plusieurs valeurs acceptées séparées par '|'.
    /// </summary>
    public object Convert(object value, Type t, object p, CultureInfo c)
        => value is not null && p is not null
           && p.ToString()!.Split('|').Any(w => string.Equals(value.ToString(), w.Trim(), StringComparison.OrdinalIgnoreCase))
            ? Visibility.Visible : Visibility.Collapsed;
    public object ConvertBack(object v, Type t, object p, CultureInfo c) => throw new NotSupportedException();
}
