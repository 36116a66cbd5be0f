/*
 * Three one-way WPF converters that turn a bound value into display text. A call direction or a
 * boolean becomes one of two fixed icon-font characters, and a boolean becomes one of two
 * configurable strings. Each ConvertBack throws NotSupportedException, so bindings that use these
 * converters must be one-way.
 */
namespace Selvinor.Crm.App.Controls;

using System.Globalization;
using System.Windows.Data;
using Selvinor.Crm.Core.Models;

/// <summary>Direction d'appel → glyphe d'icône.</summary>
public sealed class DirectionGlyph : IValueConverter
{
    /// <summary>
    /// Only CallDirection.Sortant gives the first glyph. Any other value, including null or an
    /// object that is not a CallDirection, gets the second.
    /// </summary>
    public object Convert(object value, Type t, object p, CultureInfo c)
        => value is CallDirection d && d == CallDirection.Sortant ? "\uE8D3" : "\uE8D2";
    public object ConvertBack(object v, Type t, object p, CultureInfo c) => throw new NotSupportedException();
}

public sealed class RailGlyph : IValueConverter
{
    public object Convert(object value, Type t, object p, CultureInfo c)
        => value is true ? "\uE76C" : "\uE76B"; // ChevronRight / ChevronLeft
    public object ConvertBack(object v, Type t, object p, CultureInfo c) => throw new NotSupportedException();
}

/// <summary>Bool → texte : <see cref="Vrai"/> ou <see cref="Faux"/>.</summary>
public sealed class TexteSelonBool : IValueConverter
{
    /// <summary>
    /// Both texts default to empty, so a converter declared without Vrai or Faux shows nothing for
    /// that case.
    /// </summary>
    public string Vrai { get; set; } = string.Empty;
    public string Faux { get; set; } = string.Empty;

    /// <summary>
    /// Only a boxed true picks Vrai. False, null or any non-bool value gives Faux.
    /// </summary>
    public object Convert(object value, Type t, object p, CultureInfo c) => value is true ? Vrai : Faux;
    public object ConvertBack(object v, Type t, object p, CultureInfo c) => throw new NotSupportedException();
}
