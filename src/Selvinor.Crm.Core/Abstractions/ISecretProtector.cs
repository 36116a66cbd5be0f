namespace Selvinor.Crm.Core.Abstractions;

/// <summary>
/// Chiffrement des secrets stockés localement. En production Windows c'est DPAPI
/// (<c>System.Security.Cryptography.ProtectedData</c>), lié au compte utilisateur.
/// </summary>
public interface ISecretProtector
{
    string Protect(string plain);
    /// <summary>
    /// Expects the Base64 text that Protect returned, not plain text.
    /// </summary>
    string Unprotect(string protectedBase64);
}
