namespace Selvinor.Crm.Core.Models;

/// <summary>Erreur fonctionnelle renvoyée par l'API (HTTP non 2xx).</summary>
public sealed class ApiException(int status, string message, string? code = null) : Exception(message)
{
    public int Status { get; } = status;
    /// <summary>Code machine optionnel (MFA_INVALID, TENANT_NOT_FOUND, …).</summary>
    public string? Code { get; } = code;
    /// <summary>
    /// Only 401 counts as unauthorized; 403 and other codes remain ordinary functional errors.
    /// </summary>
    public bool IsUnauthorized => Status == 401;
}
