/*
 * Relays SIP engine events onto the UI dispatcher and turns them into AppState changes: the
 * current call, the contact screen pop, microphone and speaker levels, the missed-call count and
 * agent presence. An incoming call starts the ringtone, runs the toast check and looks up the
 * caller. Later changes stop the ringing once the call leaves the ringing state, and a final
 * change writes the call to local history once. While a call is live the presence becomes on-call
 * and returns to the previous value afterwards. Presence is republished every 30 seconds between
 * DemarrerAsync and ArreterAsync.
 */
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.Logging;
using Selvinor.Crm.App.Controls;
using Selvinor.Crm.Core.Abstractions;
using Selvinor.Crm.Core.Models;
using Selvinor.Crm.Core.Telephony;

namespace Selvinor.Crm.App.Services;

/// <summary>
/// Chef d'orchestre du poste : reçoit les appels de la téléphonie, alimente l'état visible,
/// déclenche la fiche contact, joue la sonnerie et journalise dans l'historique local.
/// Tout passage par lui reste côté thread UI ; les rappels du moteur sont relayés.
/// </summary>
public sealed partial class TelephonyCoordinator : IAsyncDisposable
{
    private readonly ISipEngine _engine;
    private readonly IApiClient _api;
    private readonly ISettingsStore _settings;
    private readonly IContactRepository _contacts;
    private readonly ICallHistoryRepository _history;
    private readonly AppState _state;
    private readonly RingtonePlayer _ring;
    private readonly ILogger<TelephonyCoordinator> _log;
    private readonly System.Windows.Threading.Dispatcher _ui;
    private readonly System.Windows.Threading.DispatcherTimer _battementPresence;

    private IncomingCallWindow? _toast;
    private CallSession? _journalise;            // dernier appel déjà écrit dans l'historique
    private CallSession? _sonnerie;
    private bool _fenetreSurveillee;

    public TelephonyCoordinator(
        ISipEngine engine,
        IApiClient api,
        ISettingsStore settings,
        IContactRepository contacts,
        ICallHistoryRepository history,
        AppState state,
        RingtonePlayer ring,
        ILogger<TelephonyCoordinator> log)
    {
        _engine = engine;
        _api = api;
        _settings = settings;
        _contacts = contacts;
        _history = history;
        _state = state;
        _ring = ring;
        _log = log;
        _ui = Application.Current.Dispatcher;

        // Every engine callback is posted to the dispatcher because AppState feeds the UI; audio
        // levels use Background priority so frequent meter updates give way to other dispatcher
        // work.
        _engine.StatusChanged += (_, s) => _ui.BeginInvoke(() => _state.Sip = s);
        _engine.IncomingCall += (_, call) => _ui.BeginInvoke(() => _ = OnIncomingAsync(call));
        _engine.CallChanged += (_, call) => _ui.BeginInvoke(() => OnCallChanged(call));
        _engine.AudioLevel += (_, lv) => _ui.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.Background, () =>
            {
                _state.NiveauTx = lv.Micro;
                _state.NiveauRx = lv.HautParleur;
            });

        // La présence est republiée toutes les 30 s tant que le poste est démarré.
        _battementPresence = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(30),
        };
        _battementPresence.Tick += (_, _) => PublierPresenceAsync();
    }

    public ISipEngine Engine => _engine;

    /// <summary>Branche le compte reçu du bootstrap sur le moteur ; sans poste SIP, l'application reste utilisable.</summary>
    public async Task<bool> DemarrerAsync(SipBootstrap sip)
    {
        // Any PBX other than GRANDSTREAM_UCM maps to Autre and any transport other than TLS or TCP
        // to UDP; a blank auth ID, or one equal to the extension (e.g. 201 and 201), becomes null.
        var compte = new SipAccountSettings
        {
            Pbx = sip.Pbx == "GRANDSTREAM_UCM" ? PbxKind.GrandstreamUcm : PbxKind.Autre,
            Server = sip.Host,
            Port = sip.Port,
            Transport = sip.Transport switch
            {
                "TLS" => SipTransportKind.Tls,
                "TCP" => SipTransportKind.Tcp,
                _ => SipTransportKind.Udp,
            },
            Extension = sip.Extension,
            AuthId = string.IsNullOrWhiteSpace(sip.AuthId) || sip.AuthId == sip.Extension ? null : sip.AuthId,
            DisplayName = sip.DisplayName,
        };

        try
        {
            await _engine.StartAsync(compte, sip.Password, _settings.Current.Audio);
            // The presence timer only runs once the engine has started; on failure the status
            // shows Erreur with the exception message and the caller carries on without telephony.
            _battementPresence.Start();
            return true;
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Démarrage du poste impossible");
            _state.Sip = new SipEngineStatus(RegistrationState.Erreur, ex.Message, DateTimeOffset.UtcNow);
            return false;
        }
    }

    public Task ArreterAsync()
    {
        // Silences the ringtone and closes the toast locally, then returns the engine's stop task
        // for the caller to await.
        _battementPresence.Stop();
        _sonnerie = null;
        _ring.Stop();
        FermerToast();
        return _engine.StopAsync();
    }

    /// <summary>Publie la présence au CRM ; sans argument, la présence courante est publiée.</summary>
    public async Task PublierPresenceAsync(AgentPresence? forcer = null)
    {
        var presence = forcer ?? _state.Presence;
        // Every presence other than the three listed, including HorsLigne, is sent as OFFLINE; the
        // pause reason is only sent for Pause.
        var code = presence switch
        {
            AgentPresence.Disponible => "AVAILABLE",
            AgentPresence.EnAppel => "ON_CALL",
            AgentPresence.Pause => "PAUSE",
            _ => "OFFLINE",
        };
        try
        {
            await _api.PresenceAsync(code, presence == AgentPresence.Pause ? _state.PresenceMotif : null, SessionService.AppVersion);
        }
        catch (Exception ex)
        {
            // Failures are logged at Debug and not retried here; the timer publishes again on its
            // next tick.
            _log.LogDebug(ex, "Présence non publiée");
        }
    }

    private async Task OnIncomingAsync(CallSession call)
    {
        _journalise = null;
        _state.Appel = call;
        _state.NotifierAppel();
        _state.Fiche = null;

        _sonnerie = call;
        _ring.Start(_settings.Current.Audio.OutputDeviceIndex, _settings.Current.Audio.RingVolume);

        SurveillerFenetre();
        AfficherToastSiBesoin();
        var fiche = await ChercherFicheAsync(call);
        // The lookup may finish after another call has replaced this one, so the pop is applied
        // only if this call is still current.
        if (_state.Appel?.Id == call.Id) _state.Fiche = fiche;
    }

    private void OnCallChanged(CallSession call)
    {
        // A change for a call that is not current makes it current and starts a lookup; the
        // continuation runs off the UI thread, so it posts back and rechecks the call id.
        if (_state.Appel is null || _state.Appel.Id != call.Id)
        {
            _state.Appel = call;
            _state.Fiche = null;
            ChercherFicheAsync(call).ContinueWith(t =>
            {
                if (t.IsCompletedSuccessfully)
                {
                    _ui.BeginInvoke(() => { if (_state.Appel?.Id == call.Id) _state.Fiche = t.Result; });
                }
            });
        }

        _state.NotifierAppel();
        AjusterPresence(call);

        // Any state other than ringing, whether answered or ended, silences the ringtone and
        // closes the toast.
        if (call.State != CallState.Sonne)
        {
            _sonnerie = null;
            _ring.Stop();
            FermerToast();
        }

        if (call.IsFinal)
        {
            JournaliserAsync(call);
            // Appel terminé : plus personne ne parle, on repasse l'afficheur à zéro pour qu'un
            // fragment trop tardif ne laisse pas une dernière mesure dans le bandeau.
            _state.NiveauTx = 0;
            _state.NiveauRx = 0;
            // Only an inbound call that has no AnsweredAt and ends in Termine raises the missed
            // count.
            if (call.Direction == CallDirection.Entrant && call.AnsweredAt is null && call.State == CallState.Termine)
            {
                _state.Manques++;
            }
        }
    }

    private void AjusterPresence(CallSession call)
    {
        // The presence is saved only on entering a live state; e.g. Pause, then EnLigne, then
        // EnGarde still restores Pause at the end.
        if (call.State is CallState.EnLigne or CallState.EnGarde or CallState.Transfert)
        {
            if (_state.Presence == AgentPresence.EnAppel)
            {
                return;
            }
            _state.PresenceAvantAppel = _state.Presence;
            _state.Presence = AgentPresence.EnAppel;
            PublierPresenceAsync();
            return;
        }

        if (call.IsFinal && _state.Presence == AgentPresence.EnAppel)
        {
            // If the saved presence was itself EnAppel, Disponible is restored instead.
            _state.Presence = _state.PresenceAvantAppel == AgentPresence.EnAppel
                ? AgentPresence.Disponible
                : _state.PresenceAvantAppel;
            PublierPresenceAsync();
        }
    }

    private async Task<ScreenPop> ChercherFicheAsync(CallSession call)
    {
        try
        {
            return await _contacts.LookupAsync(call.RemoteNumber);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Remontée de fiche impossible");
            // A failed lookup yields an empty pop carrying the normalised number, so callers
            // always get a value.
            return new ScreenPop(null, [], call.RemoteNumberNormalized);
        }
    }

    private async Task JournaliserAsync(CallSession call)
    {
        // Stops a call from being written twice when several final changes arrive for it.
        if (_journalise?.Id == call.Id)
        {
            return;
        }
        _journalise = call;
        try
        {
            var record = call.ToRecord();
            // Reuses the screen pop already shown; otherwise it looks the contact up again to link
            // the record.
            record.ContactId = (_state.Fiche ?? await ChercherFicheAsync(call)).Contact?.Id;
            await _history.UpsertAsync(record);
            call.HistoryId = record.Id;
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Journalisation de l'appel impossible");
        }
    }

    /// <summary>Le toast n'est affiché que lorsque la console n'est pas au premier plan.</summary>
    private static bool ConsoleAuPremierPlan()
    {
        var main = Application.Current?.MainWindow;
        return main is not null && main.IsVisible && main.IsActive && main.WindowState != WindowState.Minimized;
    }

    private void SurveillerFenetre()
    {
        // The window handlers are attached once only, on the first incoming call after a main
        // window exists.
        if (_fenetreSurveillee)
        {
            return;
        }
        var main = Application.Current?.MainWindow;
        if (main is null)
        {
            return;
        }

        // Activating the console closes the toast; deactivating it reruns the toast check through
        // the dispatcher.
        main.Activated += (_, _) => FermerToast();
        main.Deactivated += (_, _) => _ui.BeginInvoke(AfficherToastSiBesoin);
        _fenetreSurveillee = true;
    }

    private void FermerToast()
    {
        if (_toast is null)
        {
            return;
        }
        try { _toast.Close(); } catch { }
        _toast = null;
    }

    private void Decrocher()
    {
        _engine.AnswerAsync();
    }

    public async ValueTask DisposeAsync()
    {
        _battementPresence.Stop();
        _sonnerie = null;
        _ring.Stop();
        FermerToast();
        await _engine.StopAsync();
    }
}
