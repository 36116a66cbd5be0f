/*
 * Drives a phone station screen: keypad input becomes either the number to dial or DTMF tones, and
 * call controls forward to the engine held by the telephony coordinator. The view model follows
 * the shared AppState through OnStateChanged. A new or changed call opens the contact card with a
 * blank qualification, a new Fiche reloads the contact and past calls, and a lost connection
 * closes the card. The card stays open after a call ends until CloreFiche runs. A one-second timer
 * recomputes the elapsed-time display. Qualifying saves a call record and can append timestamped
 * notes to the contact.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Selvinor.Crm.App.Services;
using Selvinor.Crm.Core.Abstractions;
using Selvinor.Crm.Core.Models;
using Selvinor.Crm.Core.Telephony;
using System.Windows.Threading;

namespace Selvinor.Crm.App.ViewModels;

/// <summary>
/// Poste téléphonique : clavier, appel en cours, fiche, antécédents, qualification.
/// Raccrocher, muet, mise en garde, transfert.
/// Fiche d'un appelant inconnu, qualification optionnelle.
/// </summary>
public sealed partial class PosteViewModel : ObservableObject
{
    /// <summary>Motifs d'appel proposés pour qualifier l'appel.</summary>
    public static readonly string[] Motifs =
    [
        "Demande d'information", "Réclamation", "Suivi de dossier", "Prise de rendez-vous",
        "Vente / devis", "Support technique", "Erreur de numéro", "Sans objet"
    ];

    private readonly TelephonyCoordinator _telephony;
    private readonly IContactRepository _contacts;
    private readonly ICallHistoryRepository _history;
    private readonly DispatcherTimer _minuteur;

    /// <summary>
    /// Any change to Numero re-evaluates AppelerCommand, because PeutAppeler depends on whether the
    /// number is dialable.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(AppelerCommand))]
    private string _numero = string.Empty;

    [ObservableProperty] private string _chrono = "00:00";
    [ObservableProperty] private string _chronoLibelle = string.Empty;
    [ObservableProperty] private bool _transfertOuvert;
    [ObservableProperty] private string _destination = string.Empty;
    [ObservableProperty] private string? _message;

    /// <summary>La fiche contact illustre-t-elle l'appel ou reste-t-elle après la fin ?</summary>
    [ObservableProperty] private bool _ficheOuverte;

    /// <summary>Fiche contact liée à l'appel en cours (déjà en base).</summary>
    [ObservableProperty] private Contact? _contact;

    /// <summary>Appelant non reconnu : fiche à créer à la volée.</summary>
    [ObservableProperty] private string _nouveauNom = string.Empty;
    [ObservableProperty] private string _nouvelleSociete = string.Empty;

    [ObservableProperty] private string? _motif;
    [ObservableProperty] private string _notes = string.Empty;
    [ObservableProperty] private bool _qualificationEnregistree;

    public ObservableCollection<CallRecord> Antecedents { get; } = [];

    public PosteViewModel(AppState state, TelephonyCoordinator telephony,
        IContactRepository contacts, ICallHistoryRepository history)
    {
        State = state;
        _telephony = telephony;
        _contacts = contacts;
        _history = history;

        // The timer is started here and runs even with no call; RafraichirChrono then just resets
        // the display to 00:00.
        _minuteur = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromSeconds(1) };
        _minuteur.Tick += (_, _) => RafraichirChrono();
        _minuteur.Start();

        // Every later update of the card, call, SIP, blocking or connection state reaches this
        // view model through this subscription.
        State.PropertyChanged += OnStateChanged;
    }

    public AppState State { get; }

    /// <summary>
    /// False when there is no call at all, not only when the call is still running.
    /// </summary>
    public bool AppelTermine => State.Appel is { IsFinal: true };

    /// <summary>Appelant reconnu mais encore absent de la base : fiche à créer.</summary>
    public bool ContactInconnu => FicheOuverte && Contact is null;

    /// <summary>Numéro affiché, ou « Numéro masqué » si l'appelant le cache.</summary>
    public string NumeroAffiche => State.Appel is { } a
        ? (a.IsAnonymous ? "Numéro masqué" : PhoneNumber.Format(a.RemoteNumber))
        : "—";

    /// <summary>Libellé de l'appelant.</summary>
    public string? NomAffiche => Contact?.FullName ?? State.Appel?.RemoteName;

    /// <summary>Le micro est-il coupé (reflet du soft phone).</summary>
    public bool Muet => State.Appel?.Muted ?? false;

    // ---------- Clavier ----------
    [RelayCommand]
    private void Touche(string t)
    {
        // While a call is live or on hold, only the first character of the key is sent as a tone
        // and Numero is left untouched.
        if (State.EnLigne || State.EnGarde)
        {
            // En communication, les touches de l'écran envoient des DTMF.
            _telephony.Engine.SendDtmf(t[0]);
            return;
        }

        // Outside a call the key is appended, which through Numero re-evaluates AppelerCommand.
        Numero += t;
    }

    [RelayCommand]
    private void Effacer()
    {
        // The guard keeps the range below from running on an empty string.
        if (Numero.Length > 0)
        {
            Numero = Numero[..^1];
        }
    }

    /// <summary>
    /// All four conditions must hold: registered station, no active call, licence not blocked and a
    /// dialable number.
    /// </summary>
    private bool PeutAppeler() =>
        State.PosteEnregistre && !State.AppelActif && !State.LicenceBloquee && PhoneNumber.IsDialable(Numero);

    [RelayCommand(CanExecute = nameof(PeutAppeler))]
    private async Task AppelerAsync()
    {
        // Clears any earlier message so a stale error is not shown next to a new attempt.
        Message = null;
        // A null result from DialAsync is treated as a failed dial.
        if (await _telephony.Engine.DialAsync(Numero) is null)
        {
            Message = "Appel impossible : le poste n'est pas prêt.";
        }
    }

    /// <summary>Composer depuis un contact ou un antécédent ; plus de 10 chiffres → préfixe « + », appel auto.</summary>
    public async Task ComposerAsync(string numero)
    {
        var normalise = PhoneNumber.Normalize(numero);
        // If Normalize yields 33612345678 (11 characters), Numero becomes +33612345678. A
        // 10-character result is kept as is, and an empty result falls back to the raw input.
        Numero = normalise.Length > 10 ? "+" + normalise : normalise.Length > 0 ? normalise : numero;
        // Dialing happens automatically only when the same check as the command passes; otherwise
        // the number just stays in the keypad.
        if (PeutAppeler())
        {
            await AppelerAsync();
        }
    }

    // ---------- Communication ----------
    [RelayCommand]
    private async Task DecrocherAsync() => await _telephony.Engine.AnswerAsync();

    [RelayCommand]
    private void Refuser() => _telephony.Engine.Reject();

    /// <summary>Raccrocher.</summary>
    [RelayCommand]
    private async Task RaccrocherAsync() => await _telephony.Engine.HangupAsync();

    /// <summary>Couper/rétablir le micro.</summary>
    [RelayCommand]
    private void BasculerMuet()
    {
        // Muet is read from the call state, so the new value is the inverse of what the engine
        // last reported.
        _telephony.Engine.SetMute(!Muet);
        // Raised by hand because Muet is computed from State.Appel and has no backing field of its
        // own.
        OnPropertyChanged(nameof(Muet));
    }

    /// <summary>Mettre en garde / reprendre.</summary>
    [RelayCommand]
    private async Task BasculerGardeAsync()
    {
        // The current hold state picks the action, so the same command both holds and resumes.
        if (State.EnGarde)
        {
            await _telephony.Engine.ResumeAsync();
        }
        else
        {
            await _telephony.Engine.HoldAsync();
        }
    }

    /// <summary>Afficher/masquer le panneau de transfert.</summary>
    [RelayCommand]
    private void OuvrirTransfert() => TransfertOuvert = !TransfertOuvert;

    /// <summary>Transfert aveugle vers un numéro ou une extension.</summary>
    [RelayCommand]
    private async Task TransfererAsync()
    {
        if (string.IsNullOrWhiteSpace(Destination))
        {
            Message = "Indiquez le numéro ou l'extension vers qui transférer.";
            return;
        }

        // The trimmed destination is both sent to the engine and shown in the success message.
        var ok = await _telephony.Engine.BlindTransferAsync(Destination.Trim());
        Message = ok ? $"Appel transféré vers {Destination.Trim()}." : "Le transfert a été refusé par le central.";
        // The panel is closed and the field cleared whether the engine accepted the transfer or
        // not.
        TransfertOuvert = false;
        Destination = string.Empty;
    }

    /// <summary>Créer la fiche d'un appelant inconnu, puis poursuivre sur la même fiche.</summary>
    [RelayCommand]
    private async Task CreerContactAsync()
    {
        // Without a call there is no remote number to attach to the new contact.
        if (State.Appel is null)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(NouveauNom))
        {
            Message = "Le nom est obligatoire pour créer la fiche.";
            return;
        }

        Message = null;
        try
        {
            // The new contact takes the caller's number, and a blank company is stored as null.
            var contact = await _contacts.UpsertAsync(new Contact
            {
                FullName = NouveauNom.Trim(),
                Company = string.IsNullOrWhiteSpace(NouvelleSociete) ? null : NouvelleSociete.Trim(),
                PhoneNormalized = State.Appel.RemoteNumberNormalized,
                PhoneDisplay = PhoneNumber.Format(State.Appel.RemoteNumber)
            });
            Contact = contact;
            // Replaces the card with one pointing at the new contact while keeping the history
            // already loaded for that number.
            State.Fiche = new ScreenPop(Contact, State.Fiche?.History ?? Array.Empty<CallRecord>(), State.Appel.RemoteNumberNormalized);
            NouveauNom = string.Empty;
            NouvelleSociete = string.Empty;
        }
        catch (ApiException e)
        {
            Message = e.Message;
        }

        // Raised even when the save failed, so the display always matches the current Contact.
        OnPropertyChanged(nameof(ContactInconnu));
        OnPropertyChanged(nameof(NomAffiche));
    }

    /// <summary>Enregistrer la qualification (motif + notes), optionnelle.</summary>
    [RelayCommand]
    private async Task EnregistrerQualificationAsync()
    {
        var appel = State.Appel;
        if (appel is null)
        {
            return;
        }

        // The record is built from the live call, then given the contact, the chosen motive and
        // the trimmed notes (null when blank).
        var record = appel.ToRecord();
        record.ContactId = Contact?.Id;
        record.Outcome = Motif;
        record.Notes = string.IsNullOrWhiteSpace(Notes) ? null : Notes.Trim();

        try
        {
            await _history.UpsertAsync(record);
            // The id is read from the record after the upsert and stored on the call.
            appel.HistoryId = record.Id;

            // Notes are copied to the contact only when a contact is linked and notes were typed.
            // Each entry is prefixed with the local time as dd/MM/yyyy HH:mm and goes on a new
            // line after any existing notes.
            if (Contact is not null && !string.IsNullOrWhiteSpace(Notes))
            {
                var horodatage = DateTime.Now.ToString("dd/MM/yyyy HH:mm");
                Contact.Notes = string.IsNullOrWhiteSpace(Contact.Notes)
                    ? $"[{horodatage}] {Notes.Trim()}"
                    : $"{Contact.Notes}\n[{horodatage}] {Notes.Trim()}";
                await _contacts.UpsertAsync(Contact);
            }

            // Set only after both saves succeed; a failure leaves it unchanged and shows the error
            // instead.
            QualificationEnregistree = true;
        }
        catch (ApiException e)
        {
            Message = $"Qualification non enregistrée : {e.Message}";
        }
    }

    /// <summary>Clore la fiche : à l'initiative de l'utilisateur (jamais par le système).</summary>
    [RelayCommand]
    private void CloreFiche()
    {
        // Resets every card field so the next call starts from a blank card.
        FicheOuverte = false;
        Contact = null;
        Motif = null;
        Notes = string.Empty;
        QualificationEnregistree = false;
        Antecedents.Clear();

        // A call that is still running stays in the shared state; only a finished call is dropped.
        if (State.Appel is { IsFinal: true })
        {
            State.Appel = null;
        }

        State.Fiche = null;
        Message = null;
        // These properties are computed from State and Contact, so their change is raised
        // explicitly.
        OnPropertyChanged(nameof(AppelTermine));
        OnPropertyChanged(nameof(ContactInconnu));
        OnPropertyChanged(nameof(NumeroAffiche));
        OnPropertyChanged(nameof(NomAffiche));
    }

    // ---------- Suivi de l'état ----------
    private void OnStateChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(AppState.Fiche):
                // The antecedents list is rebuilt from the new card, and becomes empty when the
                // card is cleared.
                Contact = State.Fiche?.Contact;
                Antecedents.Clear();
                foreach (var rec in State.Fiche?.History ?? Array.Empty<CallRecord>())
                {
                    Antecedents.Add(rec);
                }
                OnPropertyChanged(nameof(ContactInconnu));
                OnPropertyChanged(nameof(NomAffiche));
                break;

            case nameof(AppState.Appel):
            case nameof(AppState.AppelVersion):
                // Only a closed card is reset, so later updates of the same call do not wipe a
                // qualification being typed.
                if (State.Appel is not null && !FicheOuverte)
                {
                    // Un appel ouvre la fiche si elle est fermée, avec une qualification vierge.
                    FicheOuverte = true;
                    Motif = null;
                    Notes = string.Empty;
                    QualificationEnregistree = false;
                }

                // A finished call closes the transfer panel.
                if (State.Appel is { IsFinal: true })
                {
                    // Plus de transfert possible sur un appel terminé.
                    TransfertOuvert = false;
                }

                // An active incoming call clears whatever was being typed on the keypad.
                if (State.Appel is { Direction: CallDirection.Entrant, IsActive: true })
                {
                    Numero = string.Empty;
                }

                // A call starting or ending changes AppState.AppelActif, one of the conditions in
                // PeutAppeler.
                AppelerCommand.NotifyCanExecuteChanged();
                RafraichirChrono();
                OnPropertyChanged(nameof(AppelTermine));
                OnPropertyChanged(nameof(NumeroAffiche));
                OnPropertyChanged(nameof(NomAffiche));
                OnPropertyChanged(nameof(Muet));
                OnPropertyChanged(nameof(ContactInconnu));
                break;

            // SIP and blocking changes only affect whether a call can be placed.
            case nameof(AppState.Sip):
            case nameof(AppState.Blocage):
                AppelerCommand.NotifyCanExecuteChanged();
                break;

            case nameof(AppState.Connecte):
                // Losing the connection closes the card as if the user had done it.
                if (!State.Connecte)
                {
                    CloreFiche();
                }
                break;
        }
    }

    private void RafraichirChrono()
    {
        // Without a call the display goes back to 00:00 with no label.
        if (State.Appel is not { } a)
        {
            Chrono = "00:00";
            ChronoLibelle = string.Empty;
            return;
        }

        // Time is counted from the answer when there is one, otherwise from the start of ringing
        // or dialing.
        var debut = a.AnsweredAt ?? a.StartedAt;
        // Before an answer the label follows the call state; after an answer it tells a running
        // call from a finished one.
        ChronoLibelle = a.AnsweredAt is null
            ? a.State switch
            {
                CallState.Sonne => "en attente de décrochage",
                CallState.Appel => "appel en cours",
                _ => "sans réponse"
            }
            : a.IsFinal ? "durée de communication" : "communication";

        // A finished call shows a frozen duration; a running one is measured against the current
        // UTC time.
        var ecoule = (a.EndedAt ?? DateTimeOffset.UtcNow) - debut;
        // A start later than the reference time would give a negative duration, so it is shown as
        // zero.
        if (ecoule < TimeSpan.Zero)
        {
            ecoule = TimeSpan.Zero;
        }

        // Hours appear only from one hour onward: 3725 s shows 1:02:05, while 125 s shows 02:05.
        Chrono = ecoule.TotalHours >= 1
            ? $"{(int)ecoule.TotalHours}:{ecoule.Minutes:00}:{ecoule.Seconds:00}"
            : $"{ecoule.Minutes:00}:{ecoule.Seconds:00}";
    }
}
