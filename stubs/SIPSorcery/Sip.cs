// Doublure (stand-in) de SIPSorcery.SIP : seulement les types et membres qu'emploie SipSorceryEngine.
// Rien ne part sur le réseau : StandInPbx joue le central et l'autre bout, dans le processus.
using System.Net;
using System.Security.Cryptography.X509Certificates;

namespace SIPSorcery.SIP;

public enum SIPSchemesEnum { sip, sips }

public enum SIPProtocolsEnum { udp, tcp, tls }

public enum SIPMethodsEnum { INVITE, OPTIONS }

public enum SIPResponseStatusCodesEnum
{
    Ok = 200,
    Unauthorised = 401,
    Forbidden = 403,
    NotFound = 404,
    ProxyAuthenticationRequired = 407,
    RequestTimeout = 408,
    BusyHere = 486,
    ServiceUnavailable = 503,
    Decline = 603,
}

/// <summary>
/// These channels bind no socket, unlike SIPSorcery, whose channels open one on the given end point
/// when they are built.
/// </summary>
public abstract class SIPChannel(IPEndPoint endPoint);

public sealed class SIPUDPChannel(IPEndPoint endPoint) : SIPChannel(endPoint);

public sealed class SIPTCPChannel(IPEndPoint endPoint) : SIPChannel(endPoint);

public sealed class SIPTLSChannel(X509Certificate2 certificate, IPEndPoint endPoint) : SIPChannel(endPoint);

/// <summary>Transport du poste : ses canaux et les agents qui l'écoutent.</summary>
public sealed class SIPTransport
{
    internal List<SIPChannel> Channels { get; } = [];
    internal List<App.SIPUserAgent> Agents { get; } = [];

    public void AddSIPChannel(SIPChannel channel) => Channels.Add(channel);

    /// <summary>Le central de la doublure ne répond pas aux OPTIONS : la requête est seulement acceptée.</summary>
    public Task SendRequestAsync(SIPRequest request, bool waitForDns) => Task.CompletedTask;

    public void Shutdown()
    {
        Channels.Clear();
        StandInPbx.Oublier(this);
    }
}

public sealed class SIPURI(string? user, string host, string? paramsAndHeaders, SIPSchemesEnum scheme, SIPProtocolsEnum protocol)
{
    public string? User { get; } = user;

    /// <summary>« sip:user@hôte:port », « user@hôte » ou « hôte:port ».</summary>
    public static SIPURI ParseSIPURIRelaxed(string text)
    {
        var scheme = text.StartsWith("sips:", StringComparison.OrdinalIgnoreCase) ? SIPSchemesEnum.sips : SIPSchemesEnum.sip;
        var rest = text.StartsWith(scheme + ":", StringComparison.OrdinalIgnoreCase) ? text[(scheme.ToString().Length + 1)..] : text;
        var at = rest.IndexOf('@');
        return at < 0
            ? new SIPURI(null, rest, null, scheme, SIPProtocolsEnum.udp)
            : new SIPURI(rest[..at], rest[(at + 1)..], null, scheme, SIPProtocolsEnum.udp);
    }
}

public sealed class SIPFromHeader(string? fromName, SIPURI fromURI)
{
    public string? FromName { get; } = fromName;
    public SIPURI FromURI { get; } = fromURI;
}

public sealed class SIPHeader(SIPFromHeader from)
{
    public SIPFromHeader From { get; } = from;
}

public sealed class SIPRequest(SIPMethodsEnum method, SIPURI uri, SIPHeader header)
{
    public SIPHeader Header { get; } = header;

    /// <summary>L'appel de la doublure que porte cette invitation.</summary>
    internal StandInCall? Appel { get; init; }

    public static SIPRequest GetRequest(SIPMethodsEnum method, SIPURI uri) =>
        new(method, uri, new SIPHeader(new SIPFromHeader(null, uri)));
}

public sealed class SIPResponse(SIPResponseStatusCodesEnum status, string reasonPhrase)
{
    public SIPResponseStatusCodesEnum Status { get; } = status;
    public string ReasonPhrase { get; } = reasonPhrase;
}
