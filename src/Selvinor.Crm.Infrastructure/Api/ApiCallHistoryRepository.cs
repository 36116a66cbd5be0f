/*
 * Sends call records to the central server's desktop/calls endpoint and reads recent calls back
 * from it, translating between CallRecord's enums and the server's upper-case string codes.
 * UpsertAsync posts one record and copies the server's Id onto it, while RecentAsync builds new
 * records from the same CallPayload shape.
 */
using System.Text.Json;
using Selvinor.Crm.Core.Abstractions;
using Selvinor.Crm.Core.Models;

namespace Selvinor.Crm.Infrastructure.Api;

/// <summary>
/// Enregistrement des appels passés et reçus sur le serveur central (desktop/calls).
/// Le journal des appels est lu par ce même canal.
/// </summary>
public sealed class ApiCallHistoryRepository : ICallHistoryRepository
{
    private readonly ApiClient _api;

    public ApiCallHistoryRepository(ApiClient api) => _api = api;

    public async Task<CallRecord> UpsertAsync(CallRecord r, CancellationToken ct = default)
    {
        // FinalState is chosen in order: Echec gives FAILED; otherwise an inbound call with no
        // AnsweredAt gives MISSED; anything else, including an unanswered outbound call, gives
        // COMPLETED.
        var resp = await _api.PostAsync<CallPayload>(
            "desktop/calls",
            new
            {
                ClientCallId = r.ClientCallId,
                Direction    = r.Direction == CallDirection.Sortant ? "OUTBOUND" : "INBOUND",
                RemoteNumber = r.RemoteNumber,
                RemoteName   = r.RemoteName,
                ContactId    = r.ContactId,
                StartedAt    = r.StartedAt,
                AnsweredAt   = r.AnsweredAt,
                EndedAt      = r.EndedAt,
                FinalState   = r.FinalState == CallState.Echec ? "FAILED"
                              : (r.AnsweredAt is null && r.Direction == CallDirection.Entrant) ? "MISSED"
                              : "COMPLETED",
                Outcome      = r.Outcome,
                Notes        = r.Notes
            }, ct);

        // The caller's own record is modified and returned, so the caller holds the
        // server-assigned Id.
        r.Id = resp.Id;
        return r;
    }

    public async Task<IReadOnlyList<CallRecord>> RecentAsync(CancellationToken ct = default)
    {
        var calls = await _api.GetAsync<List<CallPayload>>("desktop/calls", ct);
        // Reading is lossy: any FinalState other than FAILED, MISSED included, becomes Termine,
        // and any Direction other than OUTBOUND becomes Entrant. A missed call is still
        // recognizable as inbound with a null AnsweredAt.
        return calls.Select(c => new CallRecord
        {
            Id           = c.Id,
            ClientCallId = c.ClientCallId ?? string.Empty,
            Direction    = c.Direction == "OUTBOUND" ? CallDirection.Sortant : CallDirection.Entrant,
            RemoteNumber = c.RemoteNumber,
            RemoteName   = c.Contact?.FullName ?? c.RemoteName, // nom actuel du contact s'il existe, sinon le dernier nom connu
            ContactId    = c.ContactId,
            StartedAt    = c.StartedAt,
            AnsweredAt   = c.AnsweredAt,
            EndedAt      = c.EndedAt,
            FinalState   = c.FinalState == "FAILED" ? CallState.Echec : CallState.Termine,
            Outcome      = c.Outcome,
            Notes        = c.Notes
        }).ToList();
    }

    private sealed record CallPayload(
        string Id,
        string? ClientCallId,
        string Direction,
        string RemoteNumber,
        string? RemoteName,
        string? ContactId,
        DateTimeOffset StartedAt,
        DateTimeOffset? AnsweredAt,
        DateTimeOffset? EndedAt,
        string FinalState,
        string? Outcome,
        string? Notes,
        ContactMini? Contact);

    /// <summary>
    /// Only FullName is read, when the server embeds the linked contact.
    /// </summary>
    private sealed record ContactMini(string Id, string FullName, string? Company);
}
