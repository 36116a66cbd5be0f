using System.Security.Cryptography;
using System.Text;
using Selvinor.Crm.Core.Abstractions;

namespace Selvinor.Crm.Infrastructure.Settings;

/// <summary>Chiffrement au repos des secrets (mot de passe SIP, clé API) via DPAPI, liée au compte Windows.</summary>
public sealed class DpapiSecretProtector : ISecretProtector
{
    /// <summary>
    /// This entropy must stay unchanged: with any other value, existing stored secrets fail to
    /// decrypt and Unprotect returns empty.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Selvinor-crm/sip/v1");

    public string Protect(string plain)
    {
        // An empty secret maps to an empty string in both directions without calling DPAPI.
        if (string.IsNullOrEmpty(plain))
            return string.Empty;

        var bytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(plain), Entropy, DataProtectionScope.CurrentUser);
        return Convert.ToBase64String(bytes);
    }

    public string Unprotect(string protectedBase64)
    {
        if (string.IsNullOrEmpty(protectedBase64))
            return string.Empty;

        try
        {
            var bytes = ProtectedData.Unprotect(Convert.FromBase64String(protectedBase64), Entropy,
                DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(bytes);
        }
        catch (CryptographicException)
        {
            // Déchiffrement impossible (autre compte Windows / copie d'un poste) : on repart à vide.
            return string.Empty;
        }
        catch (FormatException)
        {
            // A stored value that is not valid Base64 is treated like a failed decryption.
            return string.Empty;
        }
    }
}
