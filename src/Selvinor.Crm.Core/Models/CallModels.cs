namespace Selvinor.Crm.Core.Models;

/// <summary>Sens de l'appel.</summary>
public enum CallDirection
{
    /// <summary>
    /// Entrant is 0, so an unset Direction reads as incoming.
    /// </summary>
    Entrant,
    Sortant,
}

/// <summary>États d'un appel.</summary>
public enum CallState
{
    /// <summary>
    /// Aucun is 0, the value of any CallState never assigned.
    /// </summary>
    Aucun,
    Sonne,
    Appel,
    EnLigne,
    EnGarde,
    Transfert,
    Termine,
    Echec,
}

/// <summary>Contact CRM local. Le <see cref="PhoneNormalized"/> sert de clé de recherche pour le screen pop.</summary>
public sealed class Contact
{
    public string Id { get; set; } = string.Empty;
    public string FullName { get; set; } = string.Empty;
    /// <summary>
    /// Compared against ScreenPop.NumberNormalized; PhoneDisplay is for display.
    /// </summary>
    public string PhoneNormalized { get; set; } = string.Empty;
    public string PhoneDisplay { get; set; } = string.Empty;
    public string? Company { get; set; }
    public string? Email { get; set; }
    public string? City { get; set; }
    public string? Segment { get; set; }
    public string? Notes { get; set; }
    public bool Flagged { get; set; }
    public string? FlaggedReason { get; set; }
    /// <summary>
    /// Both timestamps default to UtcNow when the object is constructed.
    /// </summary>
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.UtcNow;
}

/// <summary>Trace d'un appel.</summary>
public sealed class CallRecord
{
    public string Id { get; set; } = string.Empty;
    public string ClientCallId { get; set; } = string.Empty;
    public CallDirection Direction { get; set; }
    public string RemoteNumber { get; set; } = string.Empty;
    public string? RemoteName { get; set; }
    /// <summary>
    /// Null when the caller matched no contact, as ScreenPop.Contact can be.
    /// </summary>
    public string? ContactId { get; set; }
    public DateTimeOffset StartedAt { get; set; }
    /// <summary>
    /// Stays null for an unanswered call, which also leaves TalkTime null.
    /// </summary>
    public DateTimeOffset? AnsweredAt { get; set; }
    /// <summary>
    /// Null while the call is open; answered 10:00:05 and ended 10:03:05 gives TalkTime 3 minutes.
    /// </summary>
    public DateTimeOffset? EndedAt { get; set; }
    public CallState FinalState { get; set; }
    public string? Outcome { get; set; }
    public string? Notes { get; set; }

    /// <summary>Durée de conversation réelle (après décrochage).</summary>
    public TimeSpan? TalkTime => AnsweredAt is { } a && EndedAt is { } e ? e - a : null;
}

/// <summary>Résultat d'une recherche d'appelant : le contact s'il est connu, et ses appels précédents.</summary>
public sealed record ScreenPop(
    Contact? Contact,
    IReadOnlyList<CallRecord> History,
    string NumberNormalized);
