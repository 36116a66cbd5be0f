using Selvinor.Crm.App.Controls;

namespace Selvinor.Crm.App.Services;

public sealed partial class TelephonyCoordinator
{
    /// <summary>
    /// Tant qu'un appel sonne et que la console n'est pas au premier plan, une seule notification le présente :
    /// Décrocher répond, Refuser rejette l'appel.
    /// </summary>
    private void AfficherToastSiBesoin()
    {
        // Nothing is shown when there is no ringing call, a toast is already open, or the console
        // is in the foreground, so at most one toast exists.
        if (_sonnerie is not { } appel || _toast is not null || ConsoleAuPremierPlan())
        {
            return;
        }

        var toast = new IncomingCallWindow(_state, appel, Decrocher, _engine.Reject);
        toast.Closed += (_, _) =>
        {
            // Clear the field only if it still points at this window, so a late Closed event
            // cannot drop a newer toast.
            if (_toast == toast) _toast = null;
        };
        _toast = toast;
        toast.Show();
    }
}
