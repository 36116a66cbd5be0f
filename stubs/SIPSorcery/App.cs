// Doublure (stand-in) de SIPSorcery.SIP.App : l'agent d'appel et l'enregistrement du poste, sur StandInPbx.
using SIPSorcery.Media;

namespace SIPSorcery.SIP.App;

/// <summary>Enregistrement (REGISTER) du compte : le central de la doublure répond sur un autre thread.</summary>
public sealed class SIPRegistrationUserAgent(
    SIPTransport transport, SIPURI? outboundProxy, SIPURI sipAccountAOR, string authUsername, string password,
    string? realm, string registrarHost, SIPURI contactURI, int expiry, string[]? customHeaders,
    int registerFailureRetryInterval, int maxRegistrationAttemptTimeout, int maxRegisterAttempts, bool exitOnUnequivocalFailure)
{
    public bool IsRegistered { get; private set; }

    public event Action<SIPURI, SIPResponse>? RegistrationSuccessful;
    public event Action<SIPURI, SIPResponse?, string?>? RegistrationFailed;
    public event Action<SIPURI, SIPResponse?, string?>? RegistrationTemporaryFailure;
    public event Action<SIPURI, SIPResponse>? RegistrationRemoved;

    public void Start() => Task.Run(() =>
    {
        // Sans mot de passe, le défi digest échoue : 401 comme sur un vrai central.
        if (string.IsNullOrEmpty(password))
        {
            RegistrationFailed?.Invoke(sipAccountAOR, new SIPResponse(SIPResponseStatusCodesEnum.Unauthorised, "Unauthorised"), null);
            return;
        }

        StandInPbx.Enregistrer(sipAccountAOR.User ?? authUsername, transport);
        IsRegistered = true;
        RegistrationSuccessful?.Invoke(sipAccountAOR, new SIPResponse(SIPResponseStatusCodesEnum.Ok, "OK"));
    });

    /// <summary>
    /// Stop ignores sendZeroExpiryRegister and sends nothing, it only removes the account from
    /// StandInPbx, whereas SIPSorcery sends a zero-expiry REGISTER when the flag is true.
    /// </summary>
    public void Stop(bool sendZeroExpiryRegister)
    {
        if (IsRegistered) StandInPbx.Retirer(sipAccountAOR.User ?? authUsername, transport);
        IsRegistered = false;
    }
}

/// <summary>Côté serveur d'une invitation reçue : décrochée par l'agent ou refusée avec un statut.</summary>
public sealed class SIPServerUserAgent
{
    internal SIPServerUserAgent(StandInCall appel) => Appel = appel;

    internal StandInCall Appel { get; }

    /// <summary>
    /// This stub sends no SIP response and ignores reason: it only stores the status on the call,
    /// while SIPSorcery answers the INVITE with that status.
    /// </summary>
    public void Reject(SIPResponseStatusCodesEnum status, string? reason, string[]? customHeaders)
    {
        Appel.Refus = status;
        Appel.Termine = true;
    }
}

/// <summary>Agent d'appel du poste : un appel à la fois, l'autre bout étant joué par StandInPbx.</summary>
public sealed class SIPUserAgent
{
    private readonly SIPTransport _transport;

    public SIPUserAgent(SIPTransport transport, SIPURI? outboundProxy)
    {
        _transport = transport;
        transport.Agents.Add(this);
    }

    internal StandInCall? Appel { get; private set; }

    public event Action<SIPUserAgent, SIPRequest>? OnIncomingCall;
    public event Action<SIPRequest>? OnCallHungup;
    public event Action<SIPServerUserAgent, SIPRequest>? ServerCallCancelled;
    public event Action<SIPServerUserAgent>? ServerCallRingTimeout;
    public event Action<SIPUserAgent, SIPResponse>? ClientCallAnswered;
    public event Action<SIPUserAgent, string, SIPResponse?>? ClientCallFailed;
    public event Action? RemotePutOnHold;
    public event Action? RemoteTookOffHold;

    internal void Recevoir(SIPRequest invite) => OnIncomingCall?.Invoke(this, invite);

    internal void RaccrocheParLeCorrespondant(SIPRequest bye) => OnCallHungup?.Invoke(bye);

    internal void AnnuleParLeCorrespondant(SIPServerUserAgent uas, SIPRequest cancel) => ServerCallCancelled?.Invoke(uas, cancel);

    internal void GardeDuCorrespondant(bool enGarde)
    {
        if (enGarde) RemotePutOnHold?.Invoke();
        else RemoteTookOffHold?.Invoke();
    }

    public SIPServerUserAgent AcceptCall(SIPRequest request) => request.Appel!.Invitation!;

    public Task<bool> Answer(SIPServerUserAgent uas, VoIPMediaSession media)
    {
        uas.Appel.Decroche = true;
        uas.Appel.Media = media;
        Appel = uas.Appel;
        return Task.FromResult(true);
    }

    /// <summary>Appel sortant : répondu depuis un poste enregistré, refusé sinon.</summary>
    public Task<bool> Call(string destination, string? username, string? password, VoIPMediaSession media)
    {
        var uri = SIPURI.ParseSIPURIRelaxed(destination);
        var appel = StandInPbx.Composer(this, uri.User ?? destination);
        if (!StandInPbx.EstEnregistre(_transport))
        {
            appel.Termine = true;
            ClientCallFailed?.Invoke(this, "Poste non enregistré sur le central", new SIPResponse(SIPResponseStatusCodesEnum.Forbidden, "Forbidden"));
            return Task.FromResult(false);
        }

        appel.Decroche = true;
        appel.Media = media;
        Appel = appel;
        ClientCallAnswered?.Invoke(this, new SIPResponse(SIPResponseStatusCodesEnum.Ok, "OK"));
        return Task.FromResult(true);
    }

    public void Cancel() => Finir();

    public void Hangup() => Finir();

    public void PutOnHold() => Appel!.EnGarde = true;

    public void TakeOffHold() => Appel!.EnGarde = false;

    /// <summary>
    /// This stub ignores timeout and ct and returns at once, while SIPSorcery sends a REFER and
    /// waits for the transfer outcome.
    /// </summary>
    public Task<bool> BlindTransfer(SIPURI destination, TimeSpan timeout, CancellationToken ct)
    {
        if (Appel is not { Termine: false } appel) return Task.FromResult(false);
        appel.TransfereVers = destination.User;
        appel.Termine = true;
        Appel = null;
        return Task.FromResult(true);
    }

    public Task SendDtmf(byte evt)
    {
        Appel?.Dtmf.Add(evt);
        return Task.CompletedTask;
    }

    public void Close()
    {
        Finir();
        _transport.Agents.Remove(this);
    }

    private void Finir()
    {
        if (Appel is { } appel) appel.Termine = true;
        Appel = null;
    }
}
