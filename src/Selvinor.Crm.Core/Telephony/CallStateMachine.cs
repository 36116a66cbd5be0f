namespace Selvinor.Crm.Core.Telephony;

using Selvinor.Crm.Core.Models;

/// <summary>
/// Machine d'états SIP. Logique pure, sans moteur ni UI : les transitions
/// invalides sont ignorées plutôt que crasher, parce que le téléphone les
/// notifie sur des threads variés.
/// </summary>
public static class CallStateMachine
{
    // Sonne/Appel : sortant ou entrant. EnLigne : décroché. EnGarde : mis en
    // attente. Transfert : cible en cours d'appel. Termine/Echec : terminal.
    private static readonly IReadOnlyDictionary<CallState, CallState[]> Allowed = new Dictionary<CallState, CallState[]>
    {
        [CallState.Aucun] = [CallState.Sonne, CallState.Appel],
        [CallState.Sonne] = [CallState.EnLigne, CallState.Termine, CallState.Echec],
        [CallState.Appel] = [CallState.EnLigne, CallState.Termine, CallState.Echec],
        [CallState.EnLigne] = [CallState.EnGarde, CallState.Transfert, CallState.Termine, CallState.Echec],
        [CallState.EnGarde] = [CallState.EnLigne, CallState.Transfert, CallState.Termine, CallState.Echec],
        [CallState.Transfert] = [CallState.EnLigne, CallState.EnGarde, CallState.Termine, CallState.Echec],
        [CallState.Termine] = [],
        [CallState.Echec] = []
    };

    /// <summary>
    /// A state missing from the table returns false instead of throwing. For example, Sonne to
    /// EnGarde is rejected, because the call must pass through EnLigne first.
    /// </summary>
    public static bool CanTransition(CallState from, CallState to)
    {
        return Allowed.TryGetValue(from, out var targets) && targets.Contains(to);
    }

    /// <summary>
    /// Aucun is neither active nor final; it is the state of a newly created session.
    /// </summary>
    public static bool IsActive(CallState s)
    {
        return s is CallState.Sonne or CallState.Appel or CallState.EnLigne or CallState.EnGarde or CallState.Transfert;
    }

    public static bool IsFinal(CallState s)
    {
        return s is CallState.Termine or CallState.Echec;
    }

    /// <summary>
    /// Any value without a label falls back to its enum name.
    /// </summary>
    public static string Label(CallState s)
    {
        return s switch
        {
            CallState.Aucun => "Aucun appel",
            CallState.Sonne => "Appel entrant",
            CallState.Appel => "Appel en cours",
            CallState.EnLigne => "En communication",
            CallState.EnGarde => "En attente",
            CallState.Transfert => "Transfert",
            CallState.Termine => "Terminé",
            CallState.Echec => "Échec",
            _ => s.ToString()
        };
    }
}
