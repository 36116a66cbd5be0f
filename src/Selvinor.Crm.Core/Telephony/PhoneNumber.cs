namespace Selvinor.Crm.Core.Telephony;

using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

/// <summary>
/// Normalisation des numéros de téléphone, sans dépendance native.
/// libphonenumber serait plus rigoureux, mais embarquer son binaire sur
/// Windows/macOS/Linux complique le packaging ; la mise en forme à la
/// française et la comparaison en milieu de numérotation suffisent pour l'usage.
/// </summary>
public static partial class PhoneNumber
{
    [GeneratedRegex(@"[^\d+]")]
    private static partial Regex NonDigits();

    [GeneratedRegex(@"^(sips?:)?(?<user>[^@;]+)")]
    private static partial Regex SipUser();

    /// <summary>
    /// Forme canonique : "33612345678", uniquement des chiffres, indicatif compris, sans "+".
    /// Un numéro SIP "sip:+336...@serveur" rend juste "336...".
    /// </summary>
    public static string Normalize(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return string.Empty;
        }

        var value = raw.Trim();
        var sip = SipUser().Match(value);
        if (sip.Success)
        {
            value = sip.Groups["user"].Value;
        }

        value = NonDigits().Replace(value, string.Empty);
        if (value.StartsWith("00", StringComparison.Ordinal))
        {
            value = "+" + value[2..];
        }

        return value.StartsWith('+') ? value[1..] : value;
    }

    public static bool IsAnonymous(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return true;
        }

        var value = raw.Trim().ToLowerInvariant();
        return value.Contains("anonymous") ||
               value.Contains("unknown") ||
               value.Contains("restricted") ||
               Normalize(raw).Length == 0;
    }

    /// <summary>Affichage lisible : E.164 pour l'international, groupé par deux chiffres pour la France.</summary>
    public static string Format(string? raw)
    {
        var digits = Normalize(raw);
        if (digits.Length == 0)
        {
            return "Numéro masqué";
        }

        var builder = new StringBuilder();
        if (digits.Length >= 11)
        {
            builder.Append('+');
            var rest = digits.Length - 9;
            builder.Append(digits, 0, rest).Append(' ');
            digits = digits[rest..];
        }

        var groupSize = digits.Length % 3 == 0 ? 3 : 2;
        for (var i = 0; i < digits.Length; i++)
        {
            if (i > 0 && i % groupSize == 0)
            {
                builder.Append(' ');
            }

            builder.Append(digits[i]);
        }

        return builder.ToString();
    }

    /// <summary>
    /// Comparaison souple : "0612345678" et "+33612345678" désignent la même
    /// ligne, mais "0180000000" et "+33180000000" aussi. On compare donc sur
    /// les derniers chiffres significatifs quand l'un est court.
    /// </summary>
    public static bool SameLine(string? a, string? b)
    {
        var left = Normalize(a);
        var right = Normalize(b);
        if (left.Length == 0 || right.Length == 0)
        {
            return false;
        }

        if (left == right)
        {
            return true;
        }

        var keep = Math.Min(Math.Min(left.Length, right.Length), 9);
        return keep >= 7 && left[^keep..] == right[^keep..];
    }

    /// <summary>
    /// Clé de recherche : les 9 derniers chiffres, qui couvrent aussi bien
    /// "0612345678" que "+33612345678" sans dépendre du pays d'origine.
    /// </summary>
    public static string SearchKey(string? raw)
    {
        var digits = Normalize(raw);
        return digits.Length <= 9 ? digits : digits[^9..];
    }

    /// <summary>Vrai si la saisie ressemble à un numéro qu'on peut composer.</summary>
    public static bool IsDialable(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return false;
        }

        var value = raw.Trim();
        return value.All(c => char.IsDigit(c) || c is '+' or ' ' or '-' or '(' or ')' or '#' or '*') &&
               value.Any(char.IsDigit);
    }
}
