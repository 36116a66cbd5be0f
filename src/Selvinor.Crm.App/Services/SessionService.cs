/*
 * Drives the session lifecycle: it resumes from a stored refresh token or logs in, with an
 * optional MFA step, then opens the session. Opening fetches the bootstrap, applies it to the
 * shared state, and starts telephony, presence, the realtime link, the 30-minute licence heartbeat
 * and the update checker. Licence pushes, heartbeat results, revocations and refresh failures all
 * lead to AppliquerLicence or FermerAsync, which either block the station or tear the session
 * down. Events from the API and realtime clients are posted to the UI dispatcher before they touch
 * AppState. The refresh token is kept encrypted in settings and erased whenever the session ends
 * by logout or forced closure.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.Logging;
using Selvinor.Crm.Core.Abstractions;
using Selvinor.Crm.Core.Models;

namespace Selvinor.Crm.App.Services;

/// <summary>
/// Orchestre la vie d'une session : ouverture, battement de licence, réaction aux
/// événements poussés et aux opérations demandées par l'interface. C'est le point où les
/// trois canaux <c>api</c>, <c>realtime</c>, <c>sip</c> se rencontrent.
/// </summary>
public sealed class SessionService : IAsyncDisposable
{
    /// <summary>
    /// Three-part version (major.minor.build) of the running assembly, sent at login and with every
    /// presence update; it falls back to 0.0.0 when the assembly has no version.
    /// </summary>
    public static readonly string AppVersion =
        System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0";

    private readonly IApiClient _api;
    private readonly IRealtimeClient _realtime;
    private readonly ISettingsStore _settings;
    private readonly ISecretProtector _secrets;
    private readonly AppState _state;
    private readonly TelephonyCoordinator _telephony;
    private readonly UpdateService _updates;
    private readonly ILogger<SessionService> _log;
    private readonly System.Windows.Threading.DispatcherTimer _battement;
    /// <summary>
    /// Captured in the constructor, so the service must be built while Application.Current exists;
    /// every event handler below re-enters through it.
    /// </summary>
    private readonly System.Windows.Threading.Dispatcher _ui = Application.Current.Dispatcher;
    /// <summary>
    /// Starts at MinValue, so until a bootstrap sets it the grace period counts as already over.
    /// </summary>
    private DateTimeOffset _graceJusqua = DateTimeOffset.MinValue;

    public SessionService(IApiClient api, IRealtimeClient realtime, ISettingsStore settings,
        ISecretProtector secrets, AppState state, TelephonyCoordinator telephony, UpdateService updates, ILogger<SessionService> log)
    {
        _updates = updates;
        _api = api;
        _realtime = realtime;
        _settings = settings;
        _secrets = secrets;
        _state = state;
        _telephony = telephony;
        _log = log;
        _state.ApiBaseUrl = api.BaseUrl;

        // A refused token refresh ends the session, discards the stored token and leaves a message
        // for the login screen.
        _api.SessionLost += (_, _) => _ui.BeginInvoke(() =>
        {
            _log.LogWarning("Session perdue (rafraîchissement refusé)");
            FermerAsync("Votre session a expiré ou a été révoquée. Reconnectez-vous.", conserverJeton: false);
        });

        _realtime.ConnectionChanged += (_, ok) => _ui.BeginInvoke(() => _state.TempsReel = ok);
        _realtime.LicenceChanged += (_, e) => _ui.BeginInvoke(() => AppliquerLicence(e.Status, e.Reason));
        _realtime.SessionRevoked += (_, motif) => _ui.BeginInvoke(() => _ = FermerAsync(motif, conserverJeton: false));

        // A DispatcherTimer ticks on the UI thread, so BattementAsync runs there; only OuvrirAsync
        // starts it, and FermerAsync or DisposeAsync stop it.
        _battement = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMinutes(30) };
        _battement.Tick += async (_, _) => await BattementAsync();
    }

    /// <summary>
    /// Ré-amorçage silencieux au démarrage. Renvoie <c>true</c> si la session a repris ;
    /// <c>false</c> redemande le mot de passe sans message d'erreur.
    /// </summary>
    public async Task<bool> ReprendreAsync()
    {
        var chiffre = _settings.Current.ProtectedRefreshToken;
        // An empty or unreadable protected token means there is nothing to resume, so the caller
        // shows the password form.
        if (string.IsNullOrEmpty(chiffre))
        {
            return false;
        }

        var jeton = _secrets.Unprotect(chiffre);
        if (string.IsNullOrEmpty(jeton))
        {
            return false;
        }

        try
        {
            if (!await _api.ResumeAsync(jeton))
            {
                return false;
            }
            await OuvrirAsync();
            return true;
        }
        catch (ApiException ex) when (ex.Code == "OFFLINE")
        {
            // When the server is offline the stored token is kept so a later start can resume; any
            // other API refusal erases it.
            _state.ServeurJoignable = false;
            return false;
        }
        catch (ApiException ex)
        {
            _log.LogWarning("Reprise refusée : {Message}", ex.Message);
            await OublierJetonAsync();
            return false;
        }
    }

    /// <summary>Retourne l'identifiant MFA quand le code à six chiffres est requis pour terminer.</summary>
    public async Task<string?> ConnecterAsync(string companyCode, string identifier, string password)
    {
        // Spaces are trimmed, the company code is upper-cased and the identifier lower-cased, e.g.
        // ' ab12 ' becomes AB12; the password is sent as typed.
        var login = await _api.LoginAsync(
            companyCode.Trim().ToUpperInvariant(),
            identifier.Trim().ToLowerInvariant(),
            password, _settings.Current.DeviceName, AppVersion);

        if (login.MfaRequired)
        {
            // A non-null return tells the caller to collect the code and pass this token to
            // VerifierCodeAsync.
            return login.MfaToken;
        }

        await OuvrirAsync();
        return null;
    }

    public async Task VerifierCodeAsync(string mfaToken, string code)
    {
        await _api.VerifyMfaAsync(mfaToken, code);
        await OuvrirAsync();
    }

    private async Task OuvrirAsync()
    {
        BootstrapResult bootstrap;
        try
        {
            bootstrap = await _api.BootstrapAsync();
        }
        catch (ApiException ex) when (ex.Code is "LICENCE_INACTIVE" or "TENANT_SUSPENDED" or "NO_EXTENSION")
        {
            // A licence, suspension or missing-extension refusal still counts as connected: the
            // token is kept and the blocking message is shown, but telephony, realtime and the
            // heartbeat are not started.
            await MemoriserJetonAsync();
            _state.Connecte = true;
            _state.Blocage = ex.Message;
            return;
        }

        await MemoriserJetonAsync();
        _state.Appliquer(bootstrap);
        _state.ServeurJoignable = true;
        _state.Connecte = true;
        // The deadline is now plus the bootstrap's hours, e.g. GraceHours 72 tolerates three days
        // of server silence in BattementAsync.
        _graceJusqua = DateTimeOffset.UtcNow.AddHours(bootstrap.Licence.GraceHours);

        _settings.Current.Agent.CompanyCode = bootstrap.Tenant.Code;
        _settings.Current.Agent.Identifier = bootstrap.Agent.Identifier;
        await _settings.SaveAsync();

        // Une présence « Appel » mémorisée dans les paramètres locaux repart en Disponible
        // à l'ouverture ; les autres sont restaurées telles quelles.
        var presence = _settings.Current.Agent.LastPresence == AgentPresence.EnAppel
            ? AgentPresence.Disponible
            : _settings.Current.Agent.LastPresence;
        _state.Presence = presence;
        _state.PresenceAvantAppel = presence;

        // The SIP engine starts before presence is published, and realtime receives a getter so
        // every reconnect reads the current access token.
        await _telephony.DemarrerAsync(bootstrap.Sip);
        await _telephony.PublierPresenceAsync();
        await _realtime.ConnectAsync(_api.BaseUrl, () => _api.AccessToken);
        _battement.Start();
        _updates.Demarrer(bootstrap.Release?.FeedUrl, bootstrap.Release?.Mandatory ?? false);
    }

    /// <summary>
    /// Battement de licence toutes les 30 minutes. Une réponse négative coupe le poste ;
    /// un serveur injoignable au-delà de la période de grâce aussi.
    /// </summary>
    private async Task BattementAsync()
    {
        if (!_state.Connecte)
        {
            return;
        }
        try
        {
            var info = await _api.LicenceHeartbeatAsync();
            _state.ServeurJoignable = true;
            // The grace deadline only moves when the server returns a licence token; a heartbeat
            // without one leaves it unchanged.
            if (info.Token is not null)
            {
                _graceJusqua = DateTimeOffset.UtcNow.AddHours(info.GraceHours);
            }
            AppliquerLicence(info.Status, null);
        }
        catch (ApiException ex) when (ex.Code == "OFFLINE")
        {
            _state.ServeurJoignable = false;
            // Inside the grace window, offline only marks the server unreachable; past the
            // deadline the station is blocked as OFFLINE.
            if (DateTimeOffset.UtcNow > _graceJusqua)
            {
                AppliquerLicence("OFFLINE", "Le serveur est injoignable depuis plus de trois jours : la licence ne peut plus être vérifiée.");
            }
        }
        catch (ApiException ex)
        {
            _log.LogWarning("Battement de licence : {Message}", ex.Message);
        }
    }

    private void AppliquerLicence(string status, string? reason)
    {
        _log.LogInformation("Licence : {Statut} {Motif}", status, reason);
        if (status == "ACTIVE")
        {
            // ACTIVE after a block lifts it and reruns the whole opening sequence through the
            // dispatcher; ACTIVE with no block changes nothing.
            if (_state.Blocage is not null)
            {
                _state.Blocage = null;
                _ui.BeginInvoke(async () =>
                {
                    try { await OuvrirAsync(); }
                    catch (Exception ex) { _log.LogWarning(ex, "Ré-amorçage après réactivation"); }
                });
            }
            return;
        }

        var message = status switch
        {
            "SUSPENDED" => "La licence de votre entreprise est suspendue.",
            "EXPIRED" => "La licence de votre entreprise a expiré.",
            "REVOKED" => "La licence de votre entreprise a été révoquée.",
            "OFFLINE" => "Poste coupé : licence non vérifiable.",
            _ => "La licence de votre entreprise n'est pas active.",
        };
        var detail = string.IsNullOrWhiteSpace(reason) ? message : message + " Motif : " + reason + ".";
        _state.Blocage = detail + " Contactez Selvinor.";
        // Telephony is stopped without awaiting, while realtime and the heartbeat stay up, so a
        // later ACTIVE can lift the block.
        _ = _telephony.ArreterAsync();
    }

    public async Task ChangerMotDePasseAsync(string actuel, string nouveau)
    {
        await _api.ChangePasswordAsync(actuel, nouveau);
        _state.MustChangePassword = false;
    }

    public async Task DeconnecterAsync()
    {
        _log.LogInformation("Déconnexion demandée. Pile : {Pile}", Environment.StackTrace);
        try
        {
            await _telephony.PublierPresenceAsync(AgentPresence.HorsLigne);
        }
        catch
        {
            // La présence hors ligne est publiée au mieux.
        }
        // Offline presence is sent before teardown stops telephony; the server logout call comes
        // after the local session is cleared.
        await FermerAsync(null, conserverJeton: false);
        await _api.LogoutAsync();
    }

    private async Task FermerAsync(string? message, bool conserverJeton)
    {
        // Teardown order is heartbeat, realtime, telephony, then the token; MessageAuRetour is set
        // before AppState is cleared so the login screen can read it.
        _log.LogInformation("Fermeture de session ({Motif}), jeton conservé : {Conserve}", message ?? "volontaire", conserverJeton);
        _battement.Stop();
        await _realtime.DisconnectAsync();
        await _telephony.ArreterAsync();
        if (!conserverJeton)
        {
            await OublierJetonAsync();
        }
        MessageAuRetour = message;
        _state.Effacer();
    }

    /// <summary>Motif affiché à l'écran de connexion après une coupure forcée ou une déconnexion.</summary>
    public string? MessageAuRetour { get; private set; }

    private async Task MemoriserJetonAsync()
    {
        // Saves nothing when the API client holds no refresh token, leaving any previously stored
        // value in place.
        if (_api.RefreshToken is null)
        {
            return;
        }
        _settings.Current.ProtectedRefreshToken = _secrets.Protect(_api.RefreshToken);
        await _settings.SaveAsync();
    }

    private async Task OublierJetonAsync()
    {
        _settings.Current.ProtectedRefreshToken = string.Empty;
        await _settings.SaveAsync();
    }

    public async ValueTask DisposeAsync()
    {
        // On shutdown the token is saved rather than erased, so the next start can resume through
        // ReprendreAsync.
        _battement.Stop();
        if (_api.RefreshToken is not null)
        {
            await MemoriserJetonAsync();
        }
        await _realtime.DisconnectAsync();
    }
}
