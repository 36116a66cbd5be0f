/*
 * Shows a popup for an incoming call. The caller's number is filled in at construction. The name
 * and call history come from the shared AppState's Fiche, which may arrive after the window opens.
 * The window subscribes to AppState.PropertyChanged and re-runs Rafraichir each time Fiche
 * changes, then unsubscribes in OnClosed. The answer and refuse buttons only invoke the callbacks
 * passed to the constructor and bring the main window forward.
 */
namespace Selvinor.Crm.App.Controls;

using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Selvinor.Crm.App.Services;
using Selvinor.Crm.Core.Telephony;

/// <summary>
/// Notification d'appel entrant : s'affiche par-dessus tout, ne vole pas le focus de saisie.
/// </summary>
public partial class IncomingCallWindow : Window
{
    private readonly AppState _state;
    private readonly CallSession _call;
    private readonly Action _onDecrocher;
    private readonly Action _onRefuser;

    public IncomingCallWindow(AppState state, CallSession call, Action onDecrocher, Action onRefuser)
    {
        _state = state;
        _call = call;
        _onDecrocher = onDecrocher;
        _onRefuser = onRefuser;
        InitializeComponent();

        marque.Text = state.CompanyName.ToUpperInvariant();
        numero.Text = call.IsAnonymous ? "Numéro masqué" : PhoneNumber.Format(call.RemoteNumber);

        Rafraichir();
        // Rafraichir runs once before subscribing so the window shows the current Fiche state. The
        // handler must be removed in OnClosed; otherwise the shared state would keep this window
        // referenced and refreshing after it closes.
        state.PropertyChanged += OnStateChanged;

        // Positionnée tôt pour que la première image soit — déjà — à bonne place.
        Loaded += (_, _) =>
        {
            var work = SystemParameters.WorkArea;
            // Puts the window in the bottom-right corner of the work area with a 16-pixel margin.
            // ActualWidth and ActualHeight are only meaningful once the window has loaded.
            Left = work.Right - ActualWidth - 16;
            Top = work.Bottom - ActualHeight - 16;
        };
    }

    private void OnStateChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Changes to other AppState properties are ignored.
        if (e.PropertyName == nameof(AppState.Fiche)) Rafraichir();
    }

    private void Rafraichir()
    {
        var pop = _state.Fiche;
        var contact = pop?.Contact;
        if (contact is not null)
        {
            nom.Text = string.IsNullOrWhiteSpace(contact.Company) ? contact.FullName : contact.FullName + " · " + contact.Company;
            var n = pop!.History.Count;
            // With n = 1 this reads "Correspondant connu · 1 appel précédent". With n = 3 both
            // words take an "s", and with n = 0 it reads "premier appel".
            antecedents.Text = n > 0 ? $"Correspondant connu · {n} appel{(n > 1 ? "s" : "")} précédent{(n > 1 ? "s" : "")}" : "Correspondant connu · premier appel";
            if (contact.Flagged) antecedents.Text += "\nSignalé : " + (contact.FlaggedReason ?? "motif non précisé");
        }
        else
        {
            // Pas de contact : nom annoncé par l'appel, s'il y en a un.
            nom.Text = _call.RemoteName ?? string.Empty;
            // A null Fiche means the lookup has not answered yet. A Fiche with no Contact means
            // the number is unknown to the CRM.
            antecedents.Text = pop is null ? "Recherche de la fiche…" : "Inconnu du CRM";
        }
        // Hides the name line when neither the contact nor the call gives any text.
        nom.Visibility = string.IsNullOrEmpty(nom.Text) ? Visibility.Collapsed : Visibility.Visible;
    }

    private void Decrocher_Click(object sender, RoutedEventArgs e)
    {
        _onDecrocher();
        // Activates the main window after the answer callback runs; if there is no main window,
        // nothing is activated.
        Application.Current.MainWindow?.Activate();
    }

    private void Refuser_Click(object sender, RoutedEventArgs e) => _onRefuser();

    protected override void OnClosed(EventArgs e)
    {
        _state.PropertyChanged -= OnStateChanged;
        base.OnClosed(e);
    }
}
