using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using SIPSorcery.Media;
using SIPSorcery.Net;
using SIPSorcery.SIP;
using SIPSorcery.SIP.App;
using SIPSorceryMedia.Abstractions;
using SIPSorceryMedia.Windows;
using Selvinor.Crm.Core.Abstractions;
using Selvinor.Crm.Core.Models;
using Selvinor.Crm.Core.Telephony;

namespace Selvinor.Crm.Infrastructure.Telephony;

/// <summary>
/// Moteur SIP réel bâti sur SIPSorcery : enregistrement auprès du central
/// 3CX, appels entrants et sortants, DTMF, attente, micro en sourdine.
/// 
/// <para>
/// Chemin d'appel : SIPSorcery signale l'appel (<see cref="SIPUserAgent" />),
/// décroche avec un <see cref="VoIPMediaSession" /> fourni par l'application,
/// puis l'application pilote l'audio en direct via le point d'accès Windows
/// (WASAPI) : chaque trame PCM du micro est encodée G.711 et envoyée en RTP,
/// chaque paquet reçu est décodé et joué sur la sortie choisie.
/// </para>
/// <para>
/// Toutes les transitions de l'appel passent par la machine à états
/// <see cref="CallSession" />, qui protège les invariants (l'appel déjà terminé
/// reste terminé) et porte la règle de deuxième appel : un appel entrant
/// pendant une communication part en occupé (486) sans jamais écraser l'appel
/// en cours.
/// </para>
/// </summary>
public sealed class SipSorceryEngine : ISipEngine, IAsyncDisposable
{
    private readonly ILogger<SipSorceryEngine> _log;

    // --- État SIP (le verrou protège l'appel courant et l'invitation en attente) ---
    private readonly object _gate = new();
    private SIPTransport? _transport;
    private SIPRegistrationUserAgent? _registration;
    private SIPUserAgent? _ua;
    private VoIPMediaSession? _media;
    private WindowsAudioEndPoint? _audio;

    private SIPServerUserAgent? _pendingUas;
    private CancellationTokenSource? _cts;
    private Timer? _keepAlive;
    private Timer? _watchdog;

    // --- Paramètres de la session courante ---
    private SipAccountSettings _account = new();
    private AudioSettings _audioSettings = new();
    private string _password = string.Empty;

    private DateTimeOffset _lastRegistrationOk = DateTimeOffset.MinValue;
    private DateTimeOffset _lastFailure = DateTimeOffset.MinValue;

    // --- Niveaux audio (échantillonnages à l'émission et à la réception) ---
    private long _lastLevelTick;
    private double _tx;
    private double _rx;

    public SipEngineStatus Status { get; private set; } = new(RegistrationState.HorsLigne, null, DateTimeOffset.UtcNow);

    public CallSession? CurrentCall { get; private set; }

    public bool IsRunning => _transport is not null;

    public event EventHandler<SipEngineStatus>? StatusChanged;

    public event EventHandler<CallSession>? IncomingCall;

    public event EventHandler<CallSession?>? CallChanged;

    public event EventHandler<(double Micro, double HautParleur)>? AudioLevel;

    public SipSorceryEngine(ILogger<SipSorceryEngine>? log = null)
    {
        _log = log ?? NullLogger<SipSorceryEngine>.Instance;
    }

    // ------------------------------------------------------------------
    // Cycle de vie : démarrage et arrêt du moteur SIP
    // ------------------------------------------------------------------

    public async Task StartAsync(SipAccountSettings account, string password, AudioSettings audio, CancellationToken ct = default)
    {
        // A restart first releases the previous transport, timers and registration, so only one
        // engine instance is ever registered.
        await StopAsync();

        _account = account;
        // The password is kept for the session. It answers the digest challenge both for REGISTER
        // and for outgoing calls.
        _password = password;
        _audioSettings = audio;
        _cts = new CancellationTokenSource();

        SetStatus(RegistrationState.Connexion, $"Enregistrement de {account.Extension} sur {account.Server}…");

        try
        {
            _transport = new SIPTransport();
            _transport.AddSIPChannel(CreateChannel(account.Transport));

            _ua = new SIPUserAgent(_transport, null);
            _ua.OnIncomingCall += OnIncomingInvite;
            // When the remote side hangs up after a local hangup, this second end event is dropped
            // by EndCall because the call is already final.
            _ua.OnCallHungup += _ => EndCall(CallState.Termine, "Raccroché");
            _ua.ServerCallCancelled += (_, _) => EndCall(CallState.Termine, "Appel abandonné par l'appelant");
            _ua.ServerCallRingTimeout += _ => EndCall(CallState.Termine, "Sonnerie sans réponse");
            _ua.ClientCallAnswered += (_, _) => TransitionCurrent(CallState.EnLigne);
            _ua.ClientCallFailed += (_, reason, _) => EndCall(CallState.Echec, reason);
            _ua.RemotePutOnHold += () => SetRemoteHold(true);
            _ua.RemoteTookOffHold += () => SetRemoteHold(false);

            StartRegistration();

            // A value of 0 or less turns the OPTIONS keep-alive off.
            if (account.KeepAliveSeconds > 0)
            {
                var every = TimeSpan.FromSeconds(account.KeepAliveSeconds);
                _keepAlive = new Timer(_ => SendKeepAlive(), null, every, every);
            }

            // Every 30 seconds the watchdog checks whether registration has stalled after a
            // failure.
            _watchdog = new Timer(_ => Watchdog(), null, TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(30));
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Démarrage du moteur SIP impossible");
            // StopAsync sets the status to HorsLigne. Erreur is set after it, so the error stays
            // visible.
            await StopAsync();
            SetStatus(RegistrationState.Erreur, ex.Message);
            throw;
        }
    }

    public async Task StopAsync()
    {
        // The timers are stopped first, so neither keep-alive nor watchdog can restart a
        // registration during teardown.
        _keepAlive?.Dispose();
        _keepAlive = null;
        _watchdog?.Dispose();
        _watchdog = null;

        // The token is cancelled before the registration stops. The RegistrationRemoved handler
        // then stays silent instead of announcing a reconnection.
        _cts?.Cancel();

        // An active call is ended while the user agent still exists, so BYE or CANCEL can still be
        // sent.
        if (CurrentCall is { IsActive: true })
        {
            try { await HangupAsync(); } catch { /* on coupe de toute façon */ }
        }

        try { _registration?.Stop(true); } catch { }
        _registration = null;

        if (_ua is not null)
        {
            try { _ua.Close(); } catch { }
            _ua = null;
        }

        DisposeMedia();

        if (_transport is not null)
        {
            try { _transport.Shutdown(); } catch { }
            _transport = null;
        }

        _cts?.Dispose();
        _cts = null;

        SetStatus(RegistrationState.HorsLigne, null);
    }

    public async ValueTask DisposeAsync() => await StopAsync();

    // ------------------------------------------------------------------
    // Enregistrement (REGISTER) auprès du central
    // ------------------------------------------------------------------

    private void StartRegistration()
    {
        if (_transport is null) return;

        var serverAddress = BuildServerAddress();

        // L'« ID d'authentification » 3CX distingue le login du numéro de
        // poste : c'est lui qui sert pour le défi digest quand il est fourni.
        var authUsername = string.IsNullOrWhiteSpace(_account.AuthId) ? _account.Extension : _account.AuthId;
        var serverHost = _account.Server.Trim();

        var scheme = _account.Transport == SipTransportKind.Tls ? SIPSchemesEnum.sips : SIPSchemesEnum.sip;
        var protocol = _account.Transport switch
        {
            SipTransportKind.Tcp => SIPProtocolsEnum.tcp,
            SipTransportKind.Tls => SIPProtocolsEnum.tls,
            _ => SIPProtocolsEnum.udp
        };

        // La requête part vers le comptoir du serveur (et non vers
        // l'extension), exactement comme un poste Zoiper.
        var serverUri = new SIPURI(_account.Extension, serverHost, null, scheme, protocol);

        var contact = new SIPURI(_account.Extension, IPAddress.Any.ToString(), null, scheme, protocol);

        _registration = new SIPRegistrationUserAgent(
            _transport,
            null,
            serverUri,
            authUsername,
            _password,
            null,
            serverAddress,
            contact,
            Math.Max(60, _account.RegistrationExpirySeconds),
            null,
            10,
            15,
            3,
            false);

        _registration.RegistrationSuccessful += (_, _) =>
        {
            _lastRegistrationOk = DateTimeOffset.UtcNow;
            SetStatus(RegistrationState.Enregistre, $"Poste {_account.Extension} enregistré sur {_account.Server}");
        };
        _registration.RegistrationFailed += (_, resp, msg) =>
        {
            _lastFailure = DateTimeOffset.UtcNow;
            SetStatus(RegistrationState.Erreur, Describe(resp, msg));
        };
        _registration.RegistrationTemporaryFailure += (_, resp, msg) =>
        {
            _lastFailure = DateTimeOffset.UtcNow;
            SetStatus(RegistrationState.Connexion, "Nouvelle tentative : " + Describe(resp, msg));
        };
        _registration.RegistrationRemoved += (_, _) =>
        {
            // Removal is reported only while the engine is running. A removal caused by StopAsync
            // is not reported.
            if (_cts is not null && !_cts.IsCancellationRequested)
            {
                SetStatus(RegistrationState.Connexion, "Enregistrement retiré par le central, reconnexion…");
            }
        };

        _registration.Start();
    }

    /// <summary>
    /// Construit l'adresse du central au format attendu par SIPSorcery :
    /// <c>host:port</c> en UDP, <c>sip:host:port;transport=tcp</c> en TCP,
    /// ou une URI <c>sips:host:port</c> pour TLS.
    /// </summary>
    private string BuildServerAddress()
    {
        var server = _account.Server.Trim();
        // A port of 0 or less falls back to 5061 for TLS and 5060 otherwise. Example: TCP, "host",
        // port 0 gives "sip:host:5060;transport=tcp".
        var port = _account.Port > 0 ? _account.Port : (_account.Transport == SipTransportKind.Tls ? 5061 : 5060);

        return _account.Transport switch
        {
            SipTransportKind.Tcp => $"sip:{server}:{port};transport=tcp",
            SipTransportKind.Tls => $"sips:{server}:{port}",
            _ => $"{server}:{port}"
        };
    }

    private static string Describe(SIPResponse? resp, string? msg)
    {
        // With no SIP response, there was no answer at all, so the library message or a default
        // text is shown.
        if (resp is null) return string.IsNullOrWhiteSpace(msg) ? "Le central ne répond pas." : msg;

        return resp.Status switch
        {
            SIPResponseStatusCodesEnum.Unauthorised or
            SIPResponseStatusCodesEnum.Forbidden or
            SIPResponseStatusCodesEnum.ProxyAuthenticationRequired =>
                "Identifiants refusés par le central (vérifiez l'extension, l'ID d'authentification et le mot de passe).",
            SIPResponseStatusCodesEnum.NotFound => "Extension inconnue du central.",
            SIPResponseStatusCodesEnum.RequestTimeout => "Le central ne répond pas (délai dépassé).",
            SIPResponseStatusCodesEnum.ServiceUnavailable => "Central indisponible (503).",
            _ => $"{(int)resp.Status} {resp.ReasonPhrase}"
        };
    }

    /// <summary>
    /// Chien de garde : périodiquement, on relance le REGISTER s'il a cessé
    /// d'être enregistré depuis trop longtemps après un échec - même logique
    /// que les postes SIP classiques.
    /// </summary>
    private void Watchdog()
    {
        if (_cts is null || _cts.IsCancellationRequested || _transport is null) return;

        var now = DateTimeOffset.UtcNow;
        var registered = _registration?.IsRegistered == true;

        // A relaunch happens only if the last event was a failure and that failure is more than 60
        // seconds old. A successful registration after the failure prevents it.
        if (!registered && _lastFailure > _lastRegistrationOk && now - _lastFailure > TimeSpan.FromSeconds(60))
        {
            _log.LogWarning("Chien de garde : relance de l'enregistrement SIP");
            try { _registration?.Stop(true); } catch { }
            // The watchdog ticks every 30 seconds, while the new attempt may take longer to
            // answer.
            _lastFailure = now; // évite de relancer en boucle pendant l'attente de la réponse
            StartRegistration();
        }
    }

    /// <summary>
    /// OPTIONS de maintien : juste une requête vers le central, pour que les
    /// éventuels NAT ou boîtiers intermédiaires gardent la connexion ouverte.
    /// </summary>
    private void SendKeepAlive()
    {
        if (_transport is null || _cts is null || _cts.IsCancellationRequested) return;

        try
        {
            // The scheme prefix is stripped, so the relaxed parser receives the "host:port" form.
            var uri = SIPURI.ParseSIPURIRelaxed(BuildServerAddress().Replace("sip:", "").Replace("sips:", ""));
            var options = SIPRequest.GetRequest(SIPMethodsEnum.OPTIONS, uri);
            _transport.SendRequestAsync(options, false);
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "OPTIONS de maintien non envoyé");
        }
    }

    // ------------------------------------------------------------------
    // Appels entrants
    // ------------------------------------------------------------------

    private void OnIncomingInvite(SIPUserAgent ua, SIPRequest request)
    {
        lock (_gate)
        {
            // Un deuxième appel ne doit jamais écraser le premier : on le
            // rejette proprement (occupé) en laissant l'appel en cours intact.
            if (CurrentCall is { IsActive: true })
            {
                // The second INVITE still needs a server agent to be able to answer 486.
                // CurrentCall and _pendingUas stay untouched.
                ua.AcceptCall(request).Reject(SIPResponseStatusCodesEnum.BusyHere, null, null);
                return;
            }

            // The agent is kept until AnswerAsync or Reject takes it. Taking it clears the field,
            // so it is used at most once.
            _pendingUas = ua.AcceptCall(request);

            var fromHeader = request.Header.From;
            var userUri = fromHeader?.FromURI?.User ?? string.Empty;
            var displayName = fromHeader?.FromName;

            // Certains postes envoient `From: "123" <sip:123@...>` : nom = user.
            if (!string.IsNullOrWhiteSpace(displayName) && displayName.Trim('"') == userUri)
            {
                // When the display name only repeats the number, it is dropped, so the caller
                // shows the number alone.
                displayName = null;
            }

            var session = new CallSession(CallDirection.Entrant, userUri, displayName?.Trim('"'));
            session.Transition(CallState.Sonne);
            CurrentCall = session;
        }

        // The events are raised after the lock is released, so subscribers never run while holding
        // _gate.
        IncomingCall?.Invoke(this, CurrentCall!);
        CallChanged?.Invoke(this, CurrentCall);
    }

    public async Task<bool> AnswerAsync()
    {
        SIPServerUserAgent? uas;
        lock (_gate)
        {
            // Taking and clearing under the lock ensures a simultaneous answer and reject cannot
            // both use the same agent.
            uas = _pendingUas;
            _pendingUas = null;
        }

        // A call that was already cancelled or refused has no pending agent left, so answering is
        // refused.
        if (uas is null || _ua is null || CurrentCall is null) return false;

        try
        {
            var media = CreateMedia();
            // The media is created before answering, so the SDP answer describes a live audio
            // endpoint.
            var answered = await _ua.Answer(uas, media);

            if (answered)
            {
                TransitionCurrent(CallState.EnLigne);
            }
            else
            {
                DisposeMedia();
                EndCall(CallState.Echec, "Le décroché a échoué");
            }

            return answered;
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Décroché impossible");
            DisposeMedia();
            EndCall(CallState.Echec, ex.Message);
            return false;
        }
    }

    public void Reject()
    {
        SIPServerUserAgent? uas;
        lock (_gate)
        {
            uas = _pendingUas;
            _pendingUas = null;
        }

        try
        {
            uas?.Reject(SIPResponseStatusCodesEnum.Decline, null, null);
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "Refus non transmis");
        }

        EndCall(CallState.Termine, "Refusé");
    }

    // ------------------------------------------------------------------
    // Appels sortants
    // ------------------------------------------------------------------

    public async Task<CallSession?> DialAsync(string number)
    {
        if (_ua is null || _transport is null) return null;

        // Spaces and hyphens are removed before dialling: "06 12-34" becomes "061234".
        var destination = number.Trim().Replace(" ", "").Replace("-", "");
        var session = new CallSession(CallDirection.Sortant, destination);
        session.Transition(CallState.Appel);

        lock (_gate)
        {
            // A second outgoing call is refused while one is active. The prepared session is
            // simply discarded and no event is raised.
            if (CurrentCall is { IsActive: true }) return null;
            CurrentCall = session;
        }

        CallChanged?.Invoke(this, session);

        try
        {
            var media = CreateMedia();
            var authUsername = string.IsNullOrWhiteSpace(_account.AuthId) ? _account.Extension : _account.AuthId;
            var destinationUri = $"sip:{destination}@{_account.Server.Trim()}";

            var ok = await _ua.Call(destinationUri, authUsername, _password, media);

            // If ClientCallFailed has already ended the session, it is not ended a second time.
            if (!ok && session.IsActive)
            {
                DisposeMedia();
                EndCall(CallState.Echec, "Appel refusé ou sans réponse");
            }
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Appel sortant impossible");
            DisposeMedia();
            EndCall(CallState.Echec, ex.Message);
        }

        // The session is returned even after a failure. Its final state and reason tell the caller
        // what happened.
        return session;
    }

    public Task HangupAsync()
    {
        var call = CurrentCall;

        if (call is null)
        {
            _log.LogInformation("Raccroché demandé alors qu'aucun appel n'est en cours");
            return Task.CompletedTask;
        }

        _log.LogInformation("Raccroché demandé (appel {Etat})", call.State);

        try
        {
            // An inbound call that was never answered is declined, not hung up.
            if (call.State == CallState.Sonne)
            {
                Reject();
                return Task.CompletedTask;
            }

            if (call.State == CallState.Appel)
            {
                // An outgoing call not yet answered is cancelled. Only an established call gets a
                // BYE.
                _ua?.Cancel();
            }
            else
            {
                _ua?.Hangup();
            }
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Raccroché non transmis au central : la ligne est peut-être restée ouverte");
        }

        // The local call ends even when the signalling failed, so the interface is never stuck on
        // a dead call.
        EndCall(CallState.Termine, "Raccroché");
        return Task.CompletedTask;
    }

    // ------------------------------------------------------------------
    // Attente, reprise, transfert
    // ------------------------------------------------------------------

    public async Task<bool> HoldAsync()
    {
        if (_ua is null || CurrentCall?.State != CallState.EnLigne) return false;

        try
        {
            _ua.PutOnHold();
            TransitionCurrent(CallState.EnGarde);
            return true;
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Mise en attente impossible");
            return false;
        }
    }

    public async Task<bool> ResumeAsync()
    {
        if (_ua is null || CurrentCall?.State != CallState.EnGarde) return false;

        try
        {
            _ua.TakeOffHold();
            TransitionCurrent(CallState.EnLigne);
            return true;
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Reprise impossible");
            return false;
        }
    }

    public async Task<bool> BlindTransferAsync(string destination)
    {
        if (_ua is null || CurrentCall is null || !CurrentCall.IsActive) return false;

        var previous = CurrentCall.State;
        // Keeping the prior state lets a failed transfer return to hold or to the conversation.
        TransitionCurrent(CallState.Transfert);

        try
        {
            var target = SIPURI.ParseSIPURIRelaxed($"{destination.Trim()}@{_account.Server.Trim()}");
            var ok = await _ua.BlindTransfer(
                target,
                TimeSpan.FromSeconds(20),
                CancellationToken.None);

            if (ok)
            {
                EndCall(CallState.Termine, $"Transféré vers {destination}");
                return true;
            }

            // Le transfert a échoué : la conversation avec l'appelant continue.
            CurrentCall?.Transition(previous == CallState.EnGarde ? CallState.EnGarde : CallState.EnLigne);
            CallChanged?.Invoke(this, CurrentCall);
            return false;
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Transfert impossible");
            CurrentCall?.Transition(previous == CallState.EnGarde ? CallState.EnGarde : CallState.EnLigne);
            if (CurrentCall is not null)
            {
                CallChanged?.Invoke(this, CurrentCall);
            }

            return false;
        }
    }

    // ------------------------------------------------------------------
    // DTMF
    // ------------------------------------------------------------------

    public void SendDtmf(char digit)
    {
        // DTMF is sent only on an established call that is not on hold. Characters other than 0-9,
        // * and # are ignored.
        if (_ua is null || CurrentCall?.State != CallState.EnLigne) return;

        // SIPSorcery (DtmfEvent) attend l'octet de l'événement : 0-9 pour les
        // chiffres, 10 pour « * » et 11 pour « # ».
        byte evt = digit switch
        {
            >= '0' and <= '9' => (byte)(digit - '0'),
            '*' => 10,
            '#' => 11,
            _ => byte.MaxValue
        };

        if (evt == byte.MaxValue) return;

        _ua.SendDtmf(evt);
    }

    // ------------------------------------------------------------------
    // Micro en sourdine
    // ------------------------------------------------------------------

    public void SetMute(bool muted)
    {
        // Mute needs a live audio endpoint, so it has no effect before the answer or after the
        // end.
        if (_audio is null || CurrentCall is null) return;

        try
        {
            // On suspend réellement l'acquisition micro (WASAPI) : on n'envoie
            // plus rien, ce qui évite aussi de capter les bruits ambiants.
            if (muted) _audio.PauseAudio();
            else _audio.ResumeAudio();
            // The flag changes only once the pause or resume has succeeded, so the interface never
            // shows mute that did not happen.
            CurrentCall.Muted = muted;
            CallChanged?.Invoke(this, CurrentCall);
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "Bascule du micro impossible");
        }
    }

    // ------------------------------------------------------------------
    // Média audio en direct (WASAPI <-> G.711 <-> RTP)
    // ------------------------------------------------------------------

    private VoIPMediaSession CreateMedia()
    {
        // Any previous endpoint is released first, so the microphone and speaker are never held
        // twice.
        DisposeMedia();

        var encoder = new AudioEncoder(false, true);

        _audio = new WindowsAudioEndPoint(
            encoder,
            _audioSettings.OutputDeviceIndex,
            _audioSettings.InputDeviceIndex,
            disableSource: false,
            disableSink: false);

        _audio.OnAudioSourceRawSample += OnMicSample;

        var endPoints = _audio.ToMediaEndPoints();
        _media = new VoIPMediaSession(endPoints);
        // RTP is accepted only from the endpoint negotiated in the SDP, not from any source that
        // sends packets.
        _media.AcceptRtpFromAny = false;
        _media.OnRtpPacketReceived += OnRtpReceived;

        return _media;
    }

    private void DisposeMedia()
    {
        if (_audio is not null)
        {
            // Handlers are detached before closing, so late frames no longer reach the level
            // meters.
            _audio.OnAudioSourceRawSample -= OnMicSample;
            try { _audio.CloseAudio(); } catch { }
            try { _audio.CloseAudioSink(); } catch { }
            _audio = null;
        }

        if (_media is not null)
        {
            _media.OnRtpPacketReceived -= OnRtpReceived;
            try { _media.Close("fin"); } catch { }
            _media = null;
        }
    }

    /// <summary>Trame PCM du micro : niveau, puis encodage RTP par SIPSorcery.</summary>
    private void OnMicSample(AudioSamplingRatesEnum rate, uint durationMilliseconds, short[] sample)
    {
        // En sourdine le flux RTP est suspendu (PauseAudio) : on affiche 0.
        _tx = CurrentCall?.Muted == true ? 0 : G711.RmsLevel(sample);
        PublishLevels();
    }

    /// <summary>Paquet RTP reçu : mesure du niveau de réception.</summary>
    private void OnRtpReceived(IPEndPoint ep, SDPMediaTypesEnum media, RTPPacket packet)
    {
        if (media != SDPMediaTypesEnum.audio) return;

        // Niveau mesuré sur la charge utile ; la lecture reste assurée par le
        // point d'accès de sortie (WASAPI).
        var level = G711.RmsLevel(packet.Payload, packet.Header.PayloadType);
        // An unsupported codec gets a fixed level of 0.35, so the speaker meter still shows
        // activity.
        _rx = level < 0 ? 0.35 : level;
        PublishLevels();
    }

    // ------------------------------------------------------------------
    // États, niveaux, appel terminé
    // ------------------------------------------------------------------

    /// <summary>Publie les niveaux d'entrée et de sortie, au plus ~25 fois par seconde.</summary>
    private void PublishLevels()
    {
        var now = Environment.TickCount64;
        // Levels are published at most every 40 ms, which is about 25 times per second. Frames in
        // between only update _tx and _rx.
        if (now - Interlocked.Read(ref _lastLevelTick) < 40) return;

        Interlocked.Exchange(ref _lastLevelTick, now);
        AudioLevel?.Invoke(this, (_tx, _rx));
    }

    private void SetStatus(RegistrationState state, string? detail)
    {
        Status = new SipEngineStatus(state, detail, DateTimeOffset.UtcNow);
        StatusChanged?.Invoke(this, Status);
    }

    private void TransitionCurrent(CallState to)
    {
        var call = CurrentCall;
        if (call is null) return;

        if (call.Transition(to))
        {
            CallChanged?.Invoke(this, call);
        }
    }

    private void SetRemoteHold(bool onHold)
    {
        var call = CurrentCall;
        if (call is null) return;

        // Le central met l'appel en attente (re-INVITE) : l'état reste actif,
        // seul l'indicateur signale la situation au poste.
        call.RemoteOnHold = onHold;
        CallChanged?.Invoke(this, call);
    }

    private void EndCall(CallState final, string? reason)
    {
        CallSession? call;
        lock (_gate)
        {
            call = CurrentCall;
            // Any pending invitation is dropped with the call, so a late AnswerAsync finds nothing
            // to answer.
            _pendingUas = null;

            // A call that is already final stays final. Repeated end events, such as a hangup
            // followed by a BYE, stop here.
            if (call is null || call.IsFinal) return;

            var before = call.State;
            if (!call.Transition(final, reason))
            {
                _log.LogWarning("Fin d'appel refusée par la machine à états : {Depuis} vers {Vers}", before, final);
            }
        }

        DisposeMedia();
        _tx = _rx = 0;
        // The zero levels bypass the 40 ms throttle, so the meters always drop at the end of a
        // call.
        AudioLevel?.Invoke(this, (0, 0));
        CallChanged?.Invoke(this, call);
    }

    // ------------------------------------------------------------------
    // Canaux SIP
    // ------------------------------------------------------------------

    /// <summary>
    /// Crée le canal SIP. Le TLS réclame un certificat : un auto-signé
    /// jetable suffit pour le transport, l'authentification restant assurée
    /// par le mot de passe des postes (ce chiffrement protège la signalisation
    /// mais pas l'audio, qui reste en RTP simple).
    /// </summary>
    private static SIPChannel CreateChannel(SipTransportKind kind)
    {
        // Port 0 lets the system pick a free local port on all interfaces.
        var endpoint = new IPEndPoint(IPAddress.Any, 0);

        return kind switch
        {
            SipTransportKind.Tcp => new SIPTCPChannel(endpoint),
            SipTransportKind.Tls => new SIPTLSChannel(CreateEphemeralCertificate(), endpoint),
            _ => new SIPUDPChannel(endpoint)
        };
    }

    private static X509Certificate2 CreateEphemeralCertificate()
    {
        // The key can be disposed at the end because the returned certificate holds its own key
        // from the PFX import.
        using var rsa = RSA.Create(2048);
        var request = new CertificateRequest("CN=Selvinor-crm", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // The certificate is valid from one day back, so a clock running slightly behind still
        // accepts it.
        var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(5));

        // Export/import PKCS#12 : assure la liaison de la clé privée.
        return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null);
    }
}
