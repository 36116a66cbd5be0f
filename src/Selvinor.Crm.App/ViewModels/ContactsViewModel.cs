/*
 * A WPF view model keeps a searchable contact list and an edit form in sync with an
 * IContactRepository. Changes to the search text are debounced and then run ChargerAsync, which
 * replaces the list and keeps the current selection by Id. RemplirFormulaire copies a contact into
 * the Form fields, and saving builds a new Contact from them, upserts it, reloads the list and
 * reselects the saved entry. Calls are not placed here: AppelDemande is raised with the contact's
 * normalized number. ApiException failures are shown through Erreur rather than rethrown.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Selvinor.Crm.Core.Abstractions;
using Selvinor.Crm.Core.Models;
using Selvinor.Crm.Core.Telephony;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;

namespace Selvinor.Crm.App.ViewModels;

/// <summary>
/// CRM — gestion des fiches (contacts) :
///   - Recherche par texte libre
///   - Creation, modification et suppression d'une fiche
///   - Signalement d'une fiche avec son motif
///   - Appel depuis une fiche
/// </summary>
public sealed partial class ContactsViewModel : ObservableObject
{
    private readonly IContactRepository _contacts;

    /// <summary>Clic 'Appeler' dans le CRM — la vue bascule sur la Ligne avec ce numero pre-compose.</summary>
    public event Action<string>? AppelDemande;

    public ContactsViewModel(IContactRepository contacts)
    {
        _contacts = contacts;
    }

    // ── Liste ─────────────────────────────────────────────────────────

    public ObservableCollection<Contact> Contacts { get; } = [];

    [ObservableProperty] private string _recherche = string.Empty;
    [ObservableProperty] private Contact? _selection;
    [ObservableProperty] private bool _edition;
    [ObservableProperty] private bool _chargement;
    [ObservableProperty] private int _total;
    [ObservableProperty] private string? _erreur;

    // Recherche-as-you-type, antirebond 250 ms.
    private CancellationTokenSource? _rechercheCts;
    /// <summary>
    /// Each keystroke cancels the pending delay and starts a new one, so typing "du" then "dup"
    /// within 250 ms loads only once, for "dup".
    /// </summary>
    partial void OnRechercheChanged(string value)
    {
        _rechercheCts?.Cancel();
        var cts = _rechercheCts = new CancellationTokenSource();
        _ = Task.Delay(250, cts.Token).ContinueWith(t =>
        {
            // The continuation runs on the thread pool, so the reload is sent back through the
            // dispatcher before it touches bound collections.
            if (!t.IsCanceled)
                Application.Current.Dispatcher.BeginInvoke(() => ChargerAsync());
        }, TaskScheduler.Default);
    }

    // ── Fiche en cours d'edition (formulaire) ─────────────────────────

    [ObservableProperty] private string _formId = string.Empty;   // vide = creation
    [ObservableProperty] private string _formNom = string.Empty;
    [ObservableProperty] private string _formSociete = string.Empty;
    [ObservableProperty] private string _formTelephone = string.Empty;
    [ObservableProperty] private string _formEmail = string.Empty;
    [ObservableProperty] private string _formVille = string.Empty;
    [ObservableProperty] private string _formSegment = string.Empty;
    [ObservableProperty] private string _formNotes = string.Empty;
    [ObservableProperty] private bool _formSignale;
    [ObservableProperty] private string _formMotifSignalement = string.Empty;
    /// <summary>
    /// This is derived from FormId and has no notification of its own, so RemplirFormulaire raises
    /// it by hand.
    /// </summary>
    public bool FormNouveau => FormId.Length == 0;

    // ── Commandes ─────────────────────────────────────────────────────

    public async Task ChargerAsync()
    {
        Chargement = true;
        Erreur = null;
        try
        {
            IReadOnlyList<Contact> page;
            try
            {
                // The search text is captured before the await so the result can be checked
                // against the text that is current when it arrives.
                var texte = Recherche;
                page = await _contacts.SearchAsync(texte);
                // Returning still runs the finally block, so Chargement is reset even when a stale
                // page is discarded.
                if (texte != Recherche) return; // une recherche plus récente fait foi
                // The Id is taken before Clear so the same contact can be reselected in the new
                // page; if it is absent from the results, Selection becomes null.
                var selId = Selection?.Id;
                Contacts.Clear();
                foreach (var c in page) Contacts.Add(c);
                Total = page.Count;
                Selection = Contacts.FirstOrDefault(c => c.Id == selId);
            }
            catch (ApiException ex)
            {
                // The OFFLINE code gets a fixed message, and any other code shows the exception's
                // own message.
                Erreur = ex.Code == "OFFLINE"
                    ? "Serveur injoignable : les fiches ne peuvent pas être lues."
                    : ex.Message;
            }
        }
        finally
        {
            Chargement = false;
        }
    }

    [RelayCommand]
    private void Nouveau()
    {
        Selection = null;
        // An empty Contact leaves FormId empty, which makes FormNouveau true and marks the save as
        // a creation.
        RemplirFormulaire(new Contact());
        Edition = true;
    }

    [RelayCommand]
    private void Modifier()
    {
        if (Selection is null) return;
        RemplirFormulaire(Selection);
        Edition = true;
    }

    [RelayCommand]
    private void Annuler() => Edition = false;

    [RelayCommand]
    private async Task EnregistrerAsync()
    {
        Erreur = null;
        if (string.IsNullOrWhiteSpace(FormNom))
        {
            Erreur = "Le nom est obligatoire.";
            return;
        }
        // The number is checked in normalized form, so a value that normalizes to fewer than six
        // characters is rejected even if the typed text is longer.
        var normalized = PhoneNumber.Normalize(FormTelephone);
        if (normalized.Length < 6)
        {
            Erreur = "Le numéro de téléphone est obligatoire : c'est la clé de remontée de fiche.";
            return;
        }

        try
        {
            // The reason is sent only when the flag is set. An empty Id asks the repository to
            // create, and its returned Id is used below.
            var saved = await _contacts.UpsertAsync(new Contact
            {
                Id = FormId,
                FullName = FormNom,
                Company = FormSociete,
                PhoneNormalized = normalized,
                PhoneDisplay = FormTelephone,
                Email = FormEmail,
                City = FormVille,
                Segment = FormSegment,
                Notes = FormNotes,
                Flagged = FormSignale,
                FlaggedReason = FormSignale ? FormMotifSignalement : null,
            });
            Edition = false;
            // The reload keeps the previously selected Id, which for a new contact is null, so the
            // saved contact is selected explicitly afterwards.
            await ChargerAsync();
            Selection = Contacts.FirstOrDefault(x => x.Id == saved.Id);
        }
        catch (ApiException ex)
        {
            Erreur = "Enregistrement impossible : " + ex.Message;
        }
    }

    [RelayCommand]
    private async Task SupprimerAsync()
    {
        if (Selection is null) return;
        // Any answer other than Yes, including closing the box, cancels the deletion.
        if (MessageBox.Show($"Supprimer la fiche de {Selection.FullName} ? Les appels journalisés sont conservés.",
            "Supprimer la fiche", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;
        try
        {
            await _contacts.DeleteAsync(Selection.Id);
            // The selection is cleared once the delete has succeeded. If DeleteAsync throws, the
            // selection and form stay as they were.
            Selection = null;
            Edition = false;
            await ChargerAsync();
        }
        catch (ApiException ex) { Erreur = ex.Message; }
    }

    /// <summary>Compose depuis la fiche : demande l'appel du numero de la fiche donnee ou selectionnee.</summary>
    [RelayCommand]
    private void Appeler(Contact? c)
    {
        // An explicit command parameter takes precedence over the list selection.
        var target = c ?? Selection;
        if (target is null) return;
        AppelDemande?.Invoke(target.PhoneNormalized);
    }

    private void RemplirFormulaire(Contact c)
    {
        // Optional fields that are null become empty strings for the text boxes. The phone field
        // is filled with the display form, and EnregistrerAsync normalizes it again on save.
        FormId = c.Id;
        FormNom = c.FullName;
        FormSociete = c.Company ?? string.Empty;
        FormTelephone = c.PhoneDisplay;
        FormEmail = c.Email ?? string.Empty;
        FormVille = c.City ?? string.Empty;
        FormSegment = c.Segment ?? string.Empty;
        FormNotes = c.Notes ?? string.Empty;
        FormSignale = c.Flagged;
        FormMotifSignalement = c.FlaggedReason ?? string.Empty;
        // This is raised after FormId is set, so the view sees the new creation or edit state.
        OnPropertyChanged(nameof(FormNouveau));
    }
}

/// <summary>
/// Ligne d'historique : un <see cref="CallRecord"/> pre-mis en forme pour la liste
/// (nom, numero, duree, etat).
/// </summary>
public sealed record AppelLigne(CallRecord Appel)
{
    /// <summary>Numero mis en forme pour l'affichage.</summary>
    public string Numero => PhoneNumber.Format(Appel.RemoteNumber);

    /// <summary>Nom du correspondant, ou "Inconnu".</summary>
    public string Nom => Appel.RemoteName ?? "Inconnu";

    /// <summary>Entrant qui n'a pas ete pris.</summary>
    public bool Manque => Appel.Direction == CallDirection.Entrant && Appel.AnsweredAt is null;

    /// <summary>Duree conversation au format MM:SS (ou H:MM:SS au-dela d'1 h).</summary>
    public string Duree => Appel.TalkTime is { } t
        ? (t.TotalHours >= 1 ? $"{(int)t.TotalHours}:{t:mm\\:ss}" : $"{t:mm\\:ss}")
        : "—";

    /// <summary>Couleur semantique du numero dans la liste.</summary>
    public string Ton => Manque ? "danger" : (Appel.FinalState == CallState.Echec ? "alerte" : "neutre");

    /// <summary>Etat final en francais.</summary>
    public string Etat => Manque ? "Manqué" : (Appel.FinalState == CallState.Echec ? "Échec" : "Terminé");
}
