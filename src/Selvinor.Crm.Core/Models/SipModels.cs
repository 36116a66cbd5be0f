namespace Selvinor.Crm.Core.Models;

/// <summary>Types de PBX compatible.</summary>
public enum PbxKind
{
    ThreeCx,
    GrandstreamUcm,
    Autre,
}

/// <summary>Transport SIP vers le PBX.</summary>
public enum SipTransportKind
{
    Udp,
    Tcp,
    Tls,
}

/// <summary>État d'enregistrement du compte SIP.</summary>
public enum RegistrationState
{
    HorsLigne,
    Connexion,
    Enregistre,
    Erreur,
}

/// <summary>Configuration du compte SIP. Le mot de passe est stocké à part.</summary>
public sealed class SipAccountSettings
{
    public PbxKind Pbx { get; set; } = PbxKind.ThreeCx;
    public string Server { get; set; } = string.Empty;
    /// <summary>
    /// 5060 is the standard SIP port for UDP and TCP; TLS conventionally uses 5061.
    /// </summary>
    public int Port { get; set; } = 5060;
    /// <summary>
    /// Unset means Udp, the first member, matching the default port.
    /// </summary>
    public SipTransportKind Transport { get; set; }
    public string Extension { get; set; } = string.Empty;
    /// <summary>Identifiant d'authentification si différent de l'extension (fréquent sur 3CX).</summary>
    public string? AuthId { get; set; }
    public string DisplayName { get; set; } = string.Empty;
    /// <summary>
    /// Seconds; with a 25-second keep-alive about four keep-alives fit in one 120-second
    /// registration.
    /// </summary>
    public int RegistrationExpirySeconds { get; set; } = 120;
    public int KeepAliveSeconds { get; set; } = 25;
}
