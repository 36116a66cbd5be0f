using CommunityToolkit.Mvvm.ComponentModel;
using Selvinor.Crm.Core.Abstractions;
using Selvinor.Crm.Core.Models;
using Selvinor.Crm.Core.Telephony;

namespace Selvinor.Crm.App.Services;

/// <summary>
/// État partagé de la console : session, licence, poste SIP, appel en cours et sa fiche, présence,
/// mises à jour. Les vues et les view models s'y lient ; les services l'alimentent depuis le thread UI.
/// </summary>
public sealed partial class AppState : ObservableObject
{
    /// <summary>
    /// A single offline status shared by the initial value and Effacer, so both start from the same
    /// state.
    /// </summary>
    private static readonly SipEngineStatus PosteHorsLigne = new(RegistrationState.HorsLigne, string.Empty, DateTimeOffset.MinValue);

    // ---------- Appel en cours ----------
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AppelActif), nameof(Sonne), nameof(EnLigne), nameof(EnGarde))]
    private CallSession? _appel;

    /// <summary>Incrémenté quand l'appel courant change sur place (même <see cref="CallSession"/>).</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AppelActif), nameof(Sonne), nameof(EnLigne), nameof(EnGarde))]
    private int _appelVersion;

    [ObservableProperty] private ScreenPop? _fiche;
    [ObservableProperty] private double _niveauTx;
    [ObservableProperty] private double _niveauRx;

    /// <summary>Appels manqués depuis le dernier affichage du téléphone.</summary>
    [ObservableProperty] private int _manques;

    /// <summary>
    /// These four flags read Appel, so they are re-notified both when the instance changes and when
    /// AppelVersion moves.
    /// </summary>
    public bool AppelActif => Appel is { IsActive: true };
    public bool Sonne => Appel?.State == CallState.Sonne;
    public bool EnLigne => Appel?.State == CallState.EnLigne;
    public bool EnGarde => Appel?.State == CallState.EnGarde;

    /// <summary>L'appel courant a changé d'état sans changer d'instance : les vues se remettent à jour.</summary>
    public void NotifierAppel()
    {
        // The increment re-notifies the four derived flags through NotifyPropertyChangedFor. Like
        // the other setters, this must run on the UI thread.
        AppelVersion++;
        // Les liaisons qui passent par l'appel (son état, le muet) se relisent.
        OnPropertyChanged(nameof(Appel));
    }

    // ---------- Poste SIP ----------
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PosteEnregistre))]
    private SipEngineStatus _sip = PosteHorsLigne;

    public bool PosteEnregistre => Sip.State == RegistrationState.Enregistre;

    // ---------- Présence ----------
    [ObservableProperty] private AgentPresence _presence = AgentPresence.HorsLigne;
    [ObservableProperty] private AgentPresence _presenceAvantAppel = AgentPresence.Disponible;
    [ObservableProperty] private string? _presenceMotif;

    // ---------- Session et licence ----------
    [ObservableProperty] private bool _connecte;

    /// <summary>Motif de blocage de la licence : non nul, la console est coupée.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(LicenceBloquee))]
    private string? _blocage;

    [ObservableProperty] private bool _serveurJoignable = true;
    [ObservableProperty] private bool _tempsReel;
    [ObservableProperty] private string _apiBaseUrl = string.Empty;
    [ObservableProperty] private bool _mustChangePassword;
    [ObservableProperty] private string _companyName = string.Empty;
    [ObservableProperty] private ApiUser? _agent;
    [ObservableProperty] private TenantBranding? _tenant;
    [ObservableProperty] private LicenceInfo? _licence;
    [ObservableProperty] private ReleaseInfo? _release;

    /// <summary>
    /// Any non-null text counts as blocked, even an empty one.
    /// </summary>
    public bool LicenceBloquee => Blocage is not null;

    // ---------- Mises à jour ----------
    [ObservableProperty] private bool _miseAJourObligatoire;

    /// <summary>Téléchargement de la mise à jour, en pour cent.</summary>
    [ObservableProperty] private int _miseAJourProgression;

    [ObservableProperty] private string? _miseAJourVersion;

    /// <summary>Garde ce que l'amorçage a renvoyé pour les vues.</summary>
    public void Appliquer(BootstrapResult bootstrap)
    {
        // Tenant and Agent are dereferenced, so the bootstrap must carry both.
        Agent = bootstrap.Agent;
        Tenant = bootstrap.Tenant;
        Licence = bootstrap.Licence;
        Release = bootstrap.Release;
        CompanyName = bootstrap.Tenant.Name;
        MustChangePassword = bootstrap.Agent.MustChangePassword;
    }

    /// <summary>Retour à l'état déconnecté.</summary>
    public void Effacer()
    {
        Appel = null;
        Fiche = null;
        NiveauTx = 0;
        NiveauRx = 0;
        Manques = 0;
        Sip = PosteHorsLigne;
        Presence = AgentPresence.HorsLigne;
        PresenceMotif = null;
        Blocage = null;
        TempsReel = false;
        MustChangePassword = false;
        CompanyName = string.Empty;
        Agent = null;
        Tenant = null;
        Licence = null;
        Release = null;
        Connecte = false;
    }
}
