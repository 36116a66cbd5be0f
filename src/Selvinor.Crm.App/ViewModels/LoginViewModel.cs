/*
 * Drives a two-step agent sign-in. The first step checks that company code, identifier and
 * password are filled, then calls SessionService.ConnecterAsync. A non-null result is kept in
 * MfaToken, which switches the same command to the second step, where the trimmed MFA code is
 * verified against that token. Every service call goes through Executer, which toggles EnCours and
 * turns exceptions into the Erreur message. Company code and identifier come from saved settings,
 * while the password is read from the PasswordBox only at the moment the command runs.
 */
using System.Windows.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Selvinor.Crm.App.Services;
using Selvinor.Crm.Core.Abstractions;
using Selvinor.Crm.Core.Models;

namespace Selvinor.Crm.App.ViewModels;

/// <summary>
/// Connexion de l'agent : code entreprise + identifiant + mot de passe, avec étape MFA optionnelle.
/// Le mot de passe n'est jamais mémorisé.
/// </summary>
public sealed partial class LoginViewModel : ObservableObject
{
    private readonly SessionService _session;
    private readonly AppState _state;

    public LoginViewModel(SessionService session, AppState state, ISettingsStore settings)
    {
        _session = session;
        _state = state;
        _companyCode = settings.Current.Agent.CompanyCode;
        _identifier = settings.Current.Agent.Identifier;
    }

    public AppState State => _state;

    [ObservableProperty] private string _companyCode;
    [ObservableProperty] private string _identifier;

    /// <summary>Code MFA saisi à l'étape 2.</summary>
    [ObservableProperty] private string _code = string.Empty;

    /// <summary>Jeton passerelle : si non null, l'étape MFA est active.</summary>
    [ObservableProperty] private string? _mfaToken;

    [ObservableProperty] private string? _erreur;
    [ObservableProperty] private bool _enCours;

    public bool MfaRequis => MfaToken is not null;

    /// <summary>
    /// MfaRequis is computed, so its change is announced by hand whenever MfaToken changes;
    /// otherwise the view would not switch steps.
    /// </summary>
    partial void OnMfaTokenChanged(string? value) => OnPropertyChanged(nameof(MfaRequis));

    /// <summary>Affiche le message de reprise d'une expiration de session.</summary>
    public void AfficherMessageAuRetour()
    {
        if (_session.MessageAuRetour is { } message) Erreur = message;
    }

    [RelayCommand]
    private async Task ConnecterAsync(PasswordBox? mdp)
    {
        Erreur = null;

        if (MfaRequis)
        {
            // While a token is held, the password box is ignored and only the code is sent.
            await Executer(async () => await _session.VerifierCodeAsync(MfaToken!, Code.Trim()));
            return;
        }

        string password = mdp?.Password ?? string.Empty;
        if (string.IsNullOrWhiteSpace(CompanyCode) || string.IsNullOrWhiteSpace(Identifier) || password.Length == 0)
        {
            Erreur = "Code entreprise, identifiant et mot de passe sont requis.";
            return;
        }

        await Executer(async () =>
        {
            string? jeton = await _session.ConnecterAsync(CompanyCode, Identifier, password);
            if (jeton is not null)
                MfaToken = jeton;
            else
                mdp?.Clear();
        });
    }

    [RelayCommand]
    private void Recommencer() { MfaToken = null; Code = string.Empty; Erreur = null; }

    private async Task Executer(Func<Task> action)
    {
        EnCours = true;
        try
        {
            await action();
        }
        catch (ApiException ex)
        {
            // Any other ApiException keeps the token, so the agent can type the code again without
            // starting over.
            Erreur = ex.Code == "OFFLINE"
                ? "Serveur injoignable. Vérifiez la liaison Internet du poste."
                : ex.Message;
            // Jeton MFA expiré ou déjà consommé : retour à l'étape 1 obligatoire.
            if (MfaRequis && ex.IsUnauthorized && ex.Message.Contains("recommencez", StringComparison.OrdinalIgnoreCase))
                MfaToken = null;
        }
        catch (Exception ex)
        {
            // Non-API failures get a fixed prefix before the exception message.
            Erreur = "Connexion impossible : " + ex.Message;
        }
        finally
        {
            EnCours = false;
        }
    }
}
