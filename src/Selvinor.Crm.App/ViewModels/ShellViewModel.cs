using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Selvinor.Crm.App.Services;
using Selvinor.Crm.Core.Abstractions;
using Selvinor.Crm.Core.Models;

namespace Selvinor.Crm.App.ViewModels;

/// <summary>
/// ViewModel racine : un rail latéral replié ou déplié selon l'état choisi et une zone centrale
/// qui affiche la page en cours. Le téléphone est la page d'accueil ; un appel qui sonne
/// y ramène l'agent.
/// </summary>
public sealed partial class ShellViewModel : ObservableObject
{
    public static readonly string[] MotifsPause =
        { "Déjeuner", "Réunion", "Formation", "Pause", "Tâche administrative" };

    private readonly ISettingsStore _settings;
    private readonly SessionService _session;
    private readonly TelephonyCoordinator _telephony;
    private readonly PosteViewModel _poste;
    private readonly ContactsViewModel _contacts;
    private readonly HistoriqueViewModel _historique;
    private readonly ParametresViewModel _parametres;
    private readonly UpdateService _updates;

    [ObservableProperty] private object _page;
    [ObservableProperty] private string _pageCle;
    [ObservableProperty] private bool _replie;
    [ObservableProperty] private bool _menuPresenceOuvert;
    [ObservableProperty] private bool _motifDemande;

    public AppState State { get; }
    public LoginViewModel Login { get; }
    public BienvenueViewModel Bienvenue { get; }

    public ShellViewModel(AppState state, ISettingsStore settings, SessionService session,
        TelephonyCoordinator telephony, PosteViewModel poste, ContactsViewModel contacts,
        HistoriqueViewModel historique, ParametresViewModel parametres, LoginViewModel login,
        BienvenueViewModel bienvenue, UpdateService updates)
    {
        _updates = updates;
        Bienvenue = bienvenue;
        State = state;
        _settings = settings;
        _session = session;
        _telephony = telephony;
        _poste = poste;
        _contacts = contacts;
        _historique = historique;
        _parametres = parametres;
        Login = login;

        // Backing fields are set directly so OnReplieChanged does not run and save the settings
        // again during construction.
        _replie = settings.Current.Agent.RailCollapsed;
        _page = poste;
        _pageCle = "poste";

        _contacts.AppelDemande += NumeroDemande;
        _historique.AppelDemande += NumeroDemande;
        State.PropertyChanged += OnStateChanged;
    }

    [RelayCommand]
    private void Naviguer(string cle)
    {
        PageCle = cle;
        // Any key other than the three listed shows the phone page.
        Page = cle switch
        {
            "contacts" => _contacts,
            "historique" => _historique,
            "parametres" => _parametres,
            _ => _poste
        };
        // Loads are started without being awaited, so the page appears before its data arrives.
        if (cle == "historique") _historique.ChargerAsync();
        if (cle == "contacts") _contacts.ChargerAsync();
        // Every navigation that is not to the settings page stops the microphone monitor, even if
        // it was already stopped.
        if (cle == "parametres") _parametres.Recharger();
        else _parametres.ArreterMicro();
        // Opening the phone page clears the missed-call counter.
        if (cle == "poste") State.Manques = 0;
    }

    [RelayCommand]
    private void BasculerRail() => Replie = !Replie;

    /// <summary>
    /// Demande à Velopack d'appliquer la mise à jour et de redémarrer. Si un appel est en
    /// cours, l'agent doit d'abord confirmer, car la ligne sera raccrochée.
    /// </summary>
    [RelayCommand]
    private void MettreAJour()
    {
        if (State.AppelActif)
        {
            // The agent is only asked to confirm while a call is active; otherwise the update is
            // applied at once.
            var quitter = MessageBox.Show(
                "Vous êtes en communication. Mettre à jour maintenant raccrochera la ligne.\n\nContinuer ?",
                "Mise à jour", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (quitter != MessageBoxResult.Yes) return;
        }
        _updates.Appliquer();
    }

    [RelayCommand]
    private void ChoisirPresence(string valeur)
    {
        // Unknown presence values are ignored, so nothing changes and the menu stays open.
        if (!Enum.TryParse<AgentPresence>(valeur, out var p)) return;

        // Pause est le seul état qui exige un motif : l'agent le choisit dans la liste.
        if (p == AgentPresence.Pause) { MotifDemande = true; return; }
        AppliquerPresence(p, null);
    }

    [RelayCommand]
    private void ChoisirMotifPause(string motif)
        => AppliquerPresence(AgentPresence.Pause, motif);

    private void AppliquerPresence(AgentPresence p, string? motif)
    {
        State.Presence = p;
        State.PresenceMotif = motif;
        // Kept equal to the chosen presence, so it follows the agent's last explicit choice.
        State.PresenceAvantAppel = p;
        MenuPresenceOuvert = false;
        MotifDemande = false;

        // Mémorisée pour le prochain démarrage.
        _settings.Current.Agent.LastPresence = p;
        // Saving and publishing are not awaited, so the menu closes without waiting for the disk
        // or the server.
        _ = _settings.SaveAsync();

        _ = _telephony.PublierPresenceAsync();
    }

    [RelayCommand]
    private async Task DeconnecterAsync()
    {
        if (State.AppelActif)
        {
            var quitter = MessageBox.Show(
                "Vous êtes en communication. Fermer la session raccrochera la ligne.\n\nFermer quand même ?",
                "Fermer la session", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (quitter != MessageBoxResult.Yes) return;
        }

        // The session is fully closed before the login message and the return to the phone page.
        await _session.DeconnecterAsync();
        Login.AfficherMessageAuRetour();
        Naviguer("poste");
    }

    /// <summary>Un appel demandé depuis les contacts ou l'historique ramène sur le téléphone et compose le numéro.</summary>
    private void NumeroDemande(string numero)
    {
        Naviguer("poste");
        _ = _poste.ComposerAsync(numero);
    }

    private void OnStateChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Un appel qui sonne ramène sur le téléphone.
        if (e.PropertyName is nameof(AppState.Appel) or nameof(AppState.AppelVersion)
            && State.Sonne && PageCle != "poste")
        {
            // Only runs when another page is showing, so repeated ringing notifications do not
            // repeat Naviguer's side effects such as clearing Manques.
            Naviguer("poste");
        }

        if (e.PropertyName == nameof(AppState.Connecte) && !State.Connecte)
        {
            // A lost connection is handled the same way as a logout chosen by the agent.
            Login.AfficherMessageAuRetour();
            Naviguer("poste");
        }
    }

    // L'état replié du rail est mémorisé dans les réglages.
    partial void OnReplieChanged(bool value)
    {
        _settings.Current.Agent.RailCollapsed = value;
        _ = _settings.SaveAsync();
    }

    /// <summary>
    /// Opening or closing the presence menu cancels any pending pause-reason prompt.
    /// </summary>
    partial void OnMenuPresenceOuvertChanged(bool value) => MotifDemande = false;
}
