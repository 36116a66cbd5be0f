namespace Selvinor.Crm.Core.Models;

/// <summary>Aperçu public d'un tenant (sélecteur de code entreprise au login).</summary>
public sealed class TenantPreview
{
    public string CompanyCode { get; set; } = string.Empty;
    public string CompanyName { get; set; } = string.Empty;
    public string LogoUrl { get; set; } = string.Empty;
}

/// <summary>Résultat de connexion : session ou étape MFA.</summary>
public sealed class LoginResult
{
    public bool RequiresMfa { get; set; }
    public string? MfaToken { get; set; }

    // Session (renseignée quand RequiresMfa = false)
    public string? AccessToken { get; set; }
    public string? RefreshToken { get; set; }
    public int ExpiresIn { get; set; }
    public string? DeviceSessionId { get; set; }
    public long DeviceSessionVersion { get; set; }
    public ApiUser? Agent { get; set; }
    public TenantBranding? Tenant { get; set; }
}

/// <summary>Session licence — réponses /license/activate et /license/status.</summary>
public sealed class LicenceInfo
{
    public string? LicenceKey { get; set; }
    public string Plan { get; set; } = string.Empty;
    public int MaxWorkstations { get; set; }
    public int ActiveWorkstations { get; set; }
    public int ActiveAgentWorkstations { get; set; }
    public bool HasActiveSlot { get; set; }
    /// <summary>active | expired | revoked | trial | none.</summary>
    public string Status { get; set; } = "none";
    public DateTimeOffset? ExpiresAt { get; set; }
    /// <summary>Jours avant expiration — null si permanente.</summary>
    public int? DaysRemaining { get; set; }
    public int GraceDays { get; set; } = 7;
    /// <summary>Alerte d'expiration avancée : '1month'|'1week'|'expired'|null.</summary>
    public string? ExpiryWarning { get; set; }
    public string? ExpiryWarningMessage { get; set; }

    public bool CanUse => Status is "active" or "trial" || (Status == "none" && !Lost);

    /// <summary>Clé invalide / non trouvée côté serveur ?</summary>
    public bool Lost => Plan == "none" && Status == "none";
}

/// <summary>Erreur fonctionnelle renvoyée par l'API (HTTP non 2xx).</summary>
public sealed class ApiException(int status, string message, string? code = null) : Exception(message)
{
    public int Status { get; } = status;
    /// <summary>Code machine optionnel (MFA_INVALID, TENANT_NOT_FOUND, …).</summary>
    public string? Code { get; } = code;
    public bool IsUnauthorized => Status == 401;
}
