/*
 * One-way WPF converters that format values from the core models for display: initials, state
 * labels and status tones, images, plurals, durations, relative dates and phone numbers. A
 * multi-value converter bundles several bindings into one command parameter. Most of them return
 * "—" for null or unexpected input instead of throwing.
 */
namespace Selvinor.Crm.App.Converters;

using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media.Imaging;
using Selvinor.Crm.Core.Models;
using Selvinor.Crm.Core.Telephony;

public sealed class Initiales : IValueConverter
{
    public object Convert(object value, Type t, object p, CultureInfo c)
    {
        // Trimmed, then split on spaces, with empty entries dropped. "alpha beta gamma" gives
        // "AG", a single word gives its first letter in upper case, and null or blank input gives
        // "—".
        var nom = (value as string)?.Trim();
        if (string.IsNullOrEmpty(nom)) return "—";
        var mots = nom.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return mots.Length > 1 ? (mots[0][..1] + mots[^1][..1]).ToUpperInvariant() : mots[0][..1].ToUpperInvariant();
    }
    public object ConvertBack(object v, Type t, object p, CultureInfo c) => throw new NotSupportedException();
}

/// <summary>
/// Libellé d'état : état d'appel, direction, présence de l'agent, connexion au central
/// ou type de central.
/// </summary>
public sealed class EtatLabel : IValueConverter
{
    /// <summary>
    /// CallState labels come from CallStateMachine.Label. For the other enums, any member not
    /// listed falls back to its ToString, and an unknown type gives its ToString.
    /// </summary>
    public object Convert(object value, Type t, object p, CultureInfo c)
        => value switch
        {
            CallState v => CallStateMachine.Label(v),
            CallDirection d => d switch
            {
                CallDirection.Entrant => "Entrant",
                CallDirection.Sortant => "Sortant",
                _ => value.ToString() ?? "—",
            },
            AgentPresence pr => pr switch
            {
                AgentPresence.Disponible => "Disponible",
                AgentPresence.EnAppel => "En appel",
                AgentPresence.Pause => "En pause",
                AgentPresence.HorsLigne => "Hors ligne",
                _ => value.ToString() ?? "—",
            },
            RegistrationState r => r switch
            {
                RegistrationState.HorsLigne => "Poste hors ligne",
                RegistrationState.Connexion => "Connexion au central…",
                RegistrationState.Enregistre => "Poste prêt",
                RegistrationState.Erreur => "Poste en erreur",
                _ => value.ToString() ?? "—",
            },
            PbxKind k => k switch
            {
                PbxKind.ThreeCx => "3CX",
                PbxKind.GrandstreamUcm => "Grandstream UCM",
                PbxKind.Autre => "Autre central SIP",
                _ => value.ToString() ?? "—",
            },
            null => "—",
            _ => value.ToString() ?? "—",
        };
    public object ConvertBack(object v, Type t, object p, CultureInfo c) => throw new NotSupportedException();
}

/// <summary>ton de la pastille d'état — sonnerie en danger, appel établi en ok.</summary>
public sealed class EtatTon : IValueConverter
{
    /// <summary>
    /// One switch covers three enum types through typed constant patterns. Sonne and Echec both
    /// give "danger". Anything unmatched, including the HorsLigne members and null, gives "neutre".
    /// </summary>
    public object Convert(object value, Type t, object p, CultureInfo c)
        => value switch
        {
            CallState.Sonne => "danger",
            CallState.Appel or CallState.Termine or RegistrationState.Connexion or AgentPresence.EnAppel => "info",
            CallState.EnLigne or RegistrationState.Enregistre or AgentPresence.Disponible => "ok",
            CallState.EnGarde or AgentPresence.Pause => "alerte",
            CallState.Echec or RegistrationState.Erreur => "danger",
            _ => "neutre",
        };
    public object ConvertBack(object v, Type t, object p, CultureInfo c) => throw new NotSupportedException();
}

/// <summary>
/// Chemin local existant ou URL http(s) → image chargée en mémoire ; null si introuvable ou illisible.
/// </summary>
public sealed class CheminImage : IValueConverter
{
    public object Convert(object value, Type t, object p, CultureInfo c)
    {
        // Returns null for a blank value or a non-string value.
        if (value is not string chemin || string.IsNullOrWhiteSpace(chemin)) return null!;
        var distant = chemin.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                      || chemin.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
        // Existence is checked only for local paths. A relative path fails the absolute Uri
        // constructor below and is caught, returning null.
        if (!distant && !File.Exists(chemin)) return null!;
        // Any exception while loading, such as a malformed URI or an unreadable file, makes the
        // converter return null.
        try
        {
            var source = new BitmapImage();
            source.BeginInit();
            source.CacheOption = BitmapCacheOption.OnLoad; // pas de verrou sur le fichier source
            source.UriSource = new Uri(chemin, UriKind.Absolute);
            source.EndInit();
            if (!source.IsDownloading) source.Freeze(); // une image http(s) encore en téléchargement ne peut pas être figée
            return source;
        }
        catch { return null!; }
    }
    public object ConvertBack(object v, Type t, object p, CultureInfo c) => throw new NotSupportedException();
}

/// <summary>« 1 contact » / « 3 contacts » — paramètre = singulier.</summary>
public sealed class Pluriel : IValueConverter
{
    public object Convert(object value, Type t, object p, CultureInfo c)
    {
        // A non-int value counts as 0. Both 0 and 1 stay singular, and "élément" is used when no
        // word is given. With 3 and "contact" the result is "3 contacts"; only an "s" is ever
        // added.
        var n = value is int v ? v : 0;
        var mot = p as string ?? "élément";
        return n <= 1 ? $"{n} {mot}" : $"{n} {mot}s";
    }
    public object ConvertBack(object v, Type t, object p, CultureInfo c) => throw new NotSupportedException();
}

/// <summary>Durée → « 00:42 » / « 1:05:09 ». Accepte TimeSpan, ou des secondes en int ou double ; sinon « — ».</summary>
public sealed class DureeFormat : IValueConverter
{
    public object Convert(object value, Type t, object p, CultureInfo c)
    {
        // 42 seconds gives "00:42". 3909 seconds gives TotalHours ≈ 1.09, so the result is
        // "1:05:09". Hours come from TotalHours, so durations past 24 hours are not wrapped.
        TimeSpan? duree = value switch { TimeSpan x => x, int n => TimeSpan.FromSeconds(n), double d => TimeSpan.FromSeconds(d), _ => null };
        if (duree is not TimeSpan ts) return "—";
        return ts.TotalHours >= 1 ? $"{(int)ts.TotalHours}:{ts.Minutes:00}:{ts.Seconds:00}" : $"{ts.Minutes:00}:{ts.Seconds:00}";
    }
    public object ConvertBack(object v, Type t, object p, CultureInfo c) => throw new NotSupportedException();
}

/// <summary>« aujourd'hui 14:02 » / « hier 9:41 » / « 03/06 10:15 »</summary>
public sealed class DateRelative : IValueConverter
{
    public object Convert(object value, Type t, object p, CultureInfo c)
    {
        if (value is not DateTimeOffset d) return "—";
        // Converts to the machine's local time before comparing with DateTime.Today. A time from
        // yesterday gives "hier 09:41". An earlier date in the current year omits the year, and
        // any other date, including a future one, falls through to a plain date format.
        var local = d.ToLocalTime();
        var aujourdhui = DateTime.Today;
        if (local.Date == aujourdhui) return $"aujourd'hui {local:HH:mm}";
        if (local.Date == aujourdhui.AddDays(-1)) return $"hier {local:HH:mm}";
        return local.Year == aujourdhui.Year ? local.ToString("dd/MM HH:mm") : local.ToString("dd/MM/yyyy HH:mm");
    }
    public object ConvertBack(object v, Type t, object p, CultureInfo c) => throw new NotSupportedException();
}

public sealed class PhoneFormat : IValueConverter
{
    /// <summary>
    /// A non-string value reaches PhoneNumber.Format as null.
    /// </summary>
    public object Convert(object value, Type t, object p, CultureInfo c)
        => PhoneNumber.Format(value as string);
    public object ConvertBack(object v, Type t, object p, CultureInfo c) => throw new NotSupportedException();
}

/// <summary>Plusieurs liaisons → un tableau : plusieurs éléments passés ensemble en paramètre de commande.</summary>
public sealed class TableauDeValeurs : IMultiValueConverter
{
    /// <summary>
    /// Returns a shallow copy of the values array, so the command parameter is a separate array
    /// from the one passed in.
    /// </summary>
    public object Convert(object[] values, Type t, object p, CultureInfo c) => values.Clone();
    public object[] ConvertBack(object v, Type[] t, object p, CultureInfo c) => throw new NotSupportedException();
}

public sealed class PositifToVis : IValueConverter
{
    /// <summary>
    /// Only a boxed int above zero shows the element. A long or a double gives Collapsed.
    /// </summary>
    public object Convert(object value, Type t, object p, CultureInfo c)
        => value is int n && n > 0 ? Visibility.Visible : Visibility.Collapsed;
    public object ConvertBack(object v, Type t, object p, CultureInfo c) => throw new NotSupportedException();
}
