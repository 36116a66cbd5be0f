namespace Selvinor.Crm.App.Services;

using Microsoft.Extensions.Logging;
using Velopack;
using Velopack.Sources;

/// <summary>
/// Mises à jour du poste par Velopack : vérifie un flux statique à intervalle régulier,
/// télécharge la nouvelle version et l'applique avec redémarrage.
/// </summary>
public sealed class UpdateService
{
    /// <summary>Flux par défaut, utilisé si aucune URL n'est fournie.</summary>
    public const string FluxParDefaut = "https://api.updates.example/releases/stable/";

    private readonly AppState _state;
    private readonly ILogger<UpdateService> _log;
    private readonly System.Windows.Threading.DispatcherTimer _timer;
    private UpdateManager? _mgr;
    private UpdateInfo? _pret;
    private bool _enCours;

    public UpdateService(AppState state, ILogger<UpdateService> log)
    {
        _state = state;
        _log = log;
        // Background priority runs ticks on the UI thread after input and rendering; one check
        // every six hours.
        _timer = new(System.Windows.Threading.DispatcherPriority.Background)
            { Interval = TimeSpan.FromHours(6) };
        _timer.Tick += async (_, _) => await VerifierAsync();
    }

    /// <summary>Vrai si le poste a été installé par Velopack.</summary>
    public bool Installe => _mgr?.IsInstalled ?? false;

    public string? FluxUrl { get; private set; }

    /// <summary>Démarre la surveillance périodique ; sans effet hors installation Velopack.</summary>
    public void Demarrer(string? fluxUrl, bool obligatoire)
    {
        // A blank or whitespace URL falls back to the default feed.
        FluxUrl = string.IsNullOrWhiteSpace(fluxUrl) ? FluxParDefaut : fluxUrl;
        _state.MiseAJourObligatoire = obligatoire;

        // A construction failure is logged and leaves _mgr null, so Installe stays false and
        // VerifierAsync returns at once.
        try
        {
            _mgr = new UpdateManager(new SimpleWebSource(FluxUrl));
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Gestionnaire de mise à jour indisponible");
            return;
        }

        if (!_mgr.IsInstalled)
        {
            _log.LogInformation("Poste non installé par Velopack : mises à jour ignorées (version {Version})", SessionService.AppVersion);
            return;
        }

        _timer.Start();
        // First check runs now instead of after six hours; the task is discarded, errors are
        // logged inside.
        _ = VerifierAsync();
    }

    public void Arreter() => _timer.Stop();

    /// <summary>Vérifie le flux ; télécharge la version si une nouvelle est disponible. N'applique rien seul : voir <see cref="Appliquer"/>.</summary>
    public async Task VerifierAsync()
    {
        // _enCours stops a tick from starting a second check while a long download is still
        // running.
        if (_mgr is null || !_mgr.IsInstalled || _enCours) return;
        _enCours = true;
        try
        {
            var info = await _mgr.CheckForUpdatesAsync();
            if (info is null) { _log.LogInformation("Poste à jour ({Version})", _mgr.CurrentVersion); return; }

            _log.LogInformation("Mise à jour disponible : {Version}", info.TargetFullRelease.Version);
            await _mgr.DownloadUpdatesAsync(info, p => _state.MiseAJourProgression = p);
            // Kept for Appliquer: the downloaded release waits here until applied.
            _pret = info;
            _state.MiseAJourVersion = info.TargetFullRelease.Version.ToString();

            // Une mise à jour obligatoire s'applique dès qu'aucun appel n'est en cours.
            if (_state.MiseAJourObligatoire && !_state.AppelActif) Appliquer();
        }
        catch (Exception ex) { _log.LogWarning(ex, "Vérification des mises à jour impossible"); }
        finally { _enCours = false; }
    }

    public void Appliquer()
    {
        // Does nothing until a check has downloaded a release.
        if (_mgr is null || _pret is null) return;
        _log.LogInformation("Application de la mise à jour {Version} et redémarrage", _pret.TargetFullRelease.Version);
        _mgr.ApplyUpdatesAndRestart(_pret);
    }
}
