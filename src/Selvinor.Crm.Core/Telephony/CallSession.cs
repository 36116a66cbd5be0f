namespace Selvinor.Crm.Core.Telephony;

using Selvinor.Crm.Core.Models;

/// <summary>
/// Appel en cours : le coeur de ce que l'onglet Téléphone affiche.
/// </summary>
public sealed class CallSession
{
    /// <summary>
    /// Guards State, AnsweredAt, EndedAt and FailureReason together, so a transition is atomic
    /// across engine threads.
    /// </summary>
    private readonly object _gate = new();

    public Guid Id { get; } = Guid.NewGuid();

    public CallSession(CallDirection direction, string remoteNumber, string? remoteName = null)
    {
        Direction = direction;
        RemoteNumber = remoteNumber;
        // Normalized once at construction; RemoteNumber keeps the raw form.
        RemoteNumberNormalized = PhoneNumber.Normalize(remoteNumber);
        RemoteName = remoteName;
        StartedAt = DateTimeOffset.UtcNow;
        State = CallState.Aucun;
    }

    public CallDirection Direction { get; }
    public string RemoteNumber { get; }
    public string RemoteNumberNormalized { get; }
    public string? RemoteName { get; }
    public DateTimeOffset StartedAt { get; }
    public DateTimeOffset? AnsweredAt { get; private set; }
    public DateTimeOffset? EndedAt { get; private set; }
    public CallState State { get; private set; }
    public string? FailureReason { get; private set; }

    /// <summary>Micro coupé pendant l'appel.</summary>
    public bool Muted { get; set; }

    /// <summary>L'appelant a un avis de mise en garde (On hold).</summary>
    public bool RemoteOnHold { get; set; }

    /// <summary>Identifiant de l'écriture d'historique associée, une fois l'appel connu côté API.</summary>
    public string? HistoryId { get; set; }

    public bool IsAnonymous => PhoneNumber.IsAnonymous(RemoteNumber);

    public bool IsActive => CallStateMachine.IsActive(State);

    public bool IsFinal => CallStateMachine.IsFinal(State);

    public event EventHandler<CallState>? StateChanged;

    /// <summary>Applique une transition. Idempotent : la même cible deux fois ne rejoue pas l'événement.</summary>
    public bool Transition(CallState to, string? reason = null)
    {
        lock (_gate)
        {
            // Repeating the current state returns true without raising StateChanged, so callers
            // cannot tell a repeat from a real change.
            if (State == to)
            {
                return true;
            }

            if (!CallStateMachine.CanTransition(State, to))
            {
                return false;
            }

            State = to;
            // Only the first EnLigne sets this, so returning from EnGarde or Transfert keeps the
            // original answer time.
            if (to == CallState.EnLigne && AnsweredAt is null)
            {
                AnsweredAt = DateTimeOffset.UtcNow;
            }

            if (CallStateMachine.IsFinal(to))
            {
                EndedAt = DateTimeOffset.UtcNow;
                // The reason is kept only on a final state; reasons passed with any other target
                // are dropped.
                FailureReason = reason;
            }
        }

        // Raised outside the lock so handlers do not block other threads; a handler may already
        // see a later State than 'to'.
        StateChanged?.Invoke(this, to);
        return true;
    }

    /// <summary>L'entrée d'historique que cet appel produit, une fois terminé.</summary>
    public CallRecord ToRecord()
    {
        // Id stays empty until HistoryId is known. ClientCallId uses "N" format, which is 32 hex
        // digits without hyphens. The raw number is used when normalization yields an empty
        // string.
        return new CallRecord
        {
            Id = HistoryId ?? string.Empty,
            ClientCallId = Id.ToString("N"),
            Direction = Direction,
            RemoteNumber = string.IsNullOrEmpty(RemoteNumberNormalized)
                ? RemoteNumber
                : RemoteNumberNormalized,
            RemoteName = RemoteName,
            StartedAt = StartedAt,
            AnsweredAt = AnsweredAt,
            EndedAt = EndedAt,
            FinalState = State
        };
    }
}
