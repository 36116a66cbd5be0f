namespace Selvinor.Crm.Core.Models;

/// <summary>Agent (poste de travail) tel que renvoyé par /auth/me.</summary>
public sealed class ApiUser
{
    public string Id { get; set; } = string.Empty;
    public string CompanyId { get; set; } = string.Empty;
    /// <summary>agent | team_lead | admin.</summary>
    public string Role { get; set; } = string.Empty;
    public string Username { get; set; } = string.Empty;
    public string FullName { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string? Extension { get; set; }
    public string PreferredLanguage { get; set; } = "fr";
    public string AccessScope { get; set; } = "team"; // team | company
    public string[] Permissions { get; set; } = [];
    /// <summary>Champs personnalisés de la liste agent.</summary>
    public Dictionary<string, string?> CustomFields { get; set; } = new();

    public bool IsAdminOrLead => Role == "admin" || Role == "team_lead";
    public bool IsAdmin => Role == "admin";
}

/// <summary>Identité visuelle du tenant (sous-ensemble utile au rail WPF).</summary>
public sealed class TenantBranding
{
    public string CompanyCode { get; set; } = string.Empty;
    public string CompanyName { get; set; } = string.Empty;
    public string LogoUrl { get; set; } = string.Empty;
    public string AccentPrimary { get; set; } = "#C026D3";
    public string AccentSecondary { get; set; } = "#9333EA";
    public string LogoMarkText { get; set; } = "S";
}

/// <summary>Serveur SIP (entrée du tableau dans /agent/config).</summary>
public sealed class SipServerConfig
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    /// <summary>threecx | grandstream | other.</summary>
    public string Provider { get; set; } = "other";
    public string Host { get; set; } = string.Empty;
    public int Port { get; set; } = 5060;
    /// <summary>udp | tcp | tls.</summary>
    public string Transport { get; set; } = "udp";
    public string? Username { get; set; }
    public string? AuthId { get; set; }
    public string? Domain { get; set; }
    public string? OutboundProxy { get; set; }
    public int RegisterExpiresSeconds { get; set; } = 120;
    public int KeepAliveSeconds { get; set; } = 25;
    public bool EnableClickToCall { get; set; } = true;
    public bool EnableScreenPop { get; set; } = true;
    public bool EnableCallRecording { get; set; } = false;
    public bool EnableWhisper { get; set; } = false;
    public bool EnableBargeIn { get; set; } = false;
}

/// <summary>Configuration téléphonique publiée par l'admin (/agent/config).</summary>
public sealed class SipBootstrap
{
    /// <summary>threecx | grandstream | other.</summary>
    public string PbxProvider { get; set; } = "other";
    public string Host { get; set; } = string.Empty;
    public int Port { get; set; } = 5060;
    public string Transport { get; set; } = "udp";
    public int RegisterExpiresSeconds { get; set; } = 120;
    public int KeepAliveSeconds { get; set; } = 25;
    public bool ClickToCallEnabled { get; set; }
    public bool ScreenPopEnabled { get; set; }
    public bool CallRecordingEnabled { get; set; }
    public bool WhisperEnabled { get; set; }
    public bool BargeInEnabled { get; set; }
    /// <summary>Extension SIP de l'agent (login SIP du poste de travail).</summary>
    public string? AgentExtension { get; set; }
    /// <summary>Retournés seulement par /sso/desktop — absents de /agent/config.</summary>
    public string? Username { get; set; }
    public string? PasswordHashMd5 { get; set; }
    /// <summary>Mot de passe SIP en clair, présent UNIQUEMENT du côté client (issu de /sso/desktop).</summary>
    public string? PlainPassword { get; set; }
    /// <summary>Configuration de replis (failover) côté agent — fournie seulement par /sso/desktop.</summary>
    public SipServerConfig[] FailoverConfigs { get; set; } = [];
}

/// <summary>Réponse agrégée de bootstrap post-login.</summary>
public sealed record BootstrapResult(
    ApiUser Agent,
    TenantBranding Tenant,
    LicenceInfo Licence,
    SipBootstrap Sip,
    ReleaseInfo? Release);

/// <summary>Métadonnées de la release desktop applicable à l'agent.</summary>
public sealed record ReleaseInfo(string Version, string FeedUrl, bool Mandatory, string? Notes);
