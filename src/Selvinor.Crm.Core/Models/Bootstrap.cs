/*
 * Defines the post-login bootstrap payload. It covers one SIP server entry from the agent config
 * array, with its transport, timing and feature flags. It also covers the aggregated bootstrap
 * record and the desktop release metadata.
 */
namespace Selvinor.Crm.Core.Models;

/// <summary>Serveur SIP (entrée du tableau dans /agent/config).</summary>
public sealed class SipServerConfig
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    /// <summary>threecx | grandstream | other.</summary>
    public string Provider { get; set; } = "other";
    public string Host { get; set; } = string.Empty;
    /// <summary>
    /// The default 5060 is the standard SIP port for UDP and TCP.
    /// </summary>
    public int Port { get; set; } = 5060;
    /// <summary>udp | tcp | tls.</summary>
    public string Transport { get; set; } = "udp";
    public string? Username { get; set; }
    /// <summary>
    /// Kept apart from Username, like SipAccountSettings.AuthId.
    /// </summary>
    public string? AuthId { get; set; }
    public string? Domain { get; set; }
    public string? OutboundProxy { get; set; }
    /// <summary>
    /// These are in seconds. The defaults of 120 and 25 match
    /// SipAccountSettings.RegistrationExpirySeconds and KeepAliveSeconds.
    /// </summary>
    public int RegisterExpiresSeconds { get; set; } = 120;
    public int KeepAliveSeconds { get; set; } = 25;
    public bool EnableClickToCall { get; set; } = true;
    public bool EnableScreenPop { get; set; } = true;
    /// <summary>
    /// Recording, whisper and barge-in default to off, while click-to-call and screen pop default
    /// to on.
    /// </summary>
    public bool EnableCallRecording { get; set; } = false;
    public bool EnableWhisper { get; set; } = false;
    public bool EnableBargeIn { get; set; } = false;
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
