/*
 * Serves contacts from the server API. LookupAsync normalizes a phone number before querying.
 * SearchAsync turns search text into an optional query parameter. UpsertAsync posts a flat object,
 * and DeleteAsync targets an id path. Responses are read into private payload records, and lookup
 * history entries become call records through ToRecord.
 */
using Selvinor.Crm.Core.Abstractions;
using Selvinor.Crm.Core.Models;
using Selvinor.Crm.Core.Telephony;

namespace Selvinor.Crm.Infrastructure.Api;

/// <summary>
/// Dépôt des contacts, servi par l'API du serveur.
/// </summary>
public sealed class ApiContactRepository : IContactRepository
{
    private readonly ApiClient _api;
    public ApiContactRepository(ApiClient api) => _api = api;

    public async Task<ScreenPop> LookupAsync(string number, CancellationToken ct = default)
    {
        var normalized = PhoneNumber.Normalize(number);
        // An empty normalized number sends no request and returns a screen pop with no contact and
        // an empty history.
        if (normalized.Length == 0)
            return new ScreenPop(null, Array.Empty<CallRecord>(), normalized);

        var data = await _api.GetAsync<LookupPayload>(
            $"desktop/contacts/lookup?number={Uri.EscapeDataString(normalized)}", ct);
        return new ScreenPop(data.Contact,
            data.History.Select(ToRecord).ToList(), normalized);
    }

    public async Task<IReadOnlyList<Contact>> SearchAsync(string query, CancellationToken ct = default)
    {
        // A null, empty or whitespace query lists contacts with no q parameter; otherwise the
        // trimmed text is escaped, so "  Dupont " is sent as q=Dupont.
        var path = string.IsNullOrWhiteSpace(query) ? "desktop/contacts"
            : $"desktop/contacts?q={Uri.EscapeDataString(query.Trim())}";
        var data = await _api.GetAsync<SearchPayload>(path, ct);
        return data.Items;
    }

    /// <summary>
    /// An empty Id is passed as null. The phone uses the normalized form, or the display form when
    /// the normalized one is empty.
    /// </summary>
    public Task<Contact> UpsertAsync(Contact c, CancellationToken ct = default) =>
        _api.PostAsync<Contact>("desktop/contacts", new
        {
            id = string.IsNullOrEmpty(c.Id) ? null : c.Id,
            fullName = c.FullName, company = c.Company,
            phone = c.PhoneNormalized.Length > 0 ? c.PhoneNormalized : c.PhoneDisplay,
            email = c.Email, city = c.City, segment = c.Segment, notes = c.Notes,
            flagged = c.Flagged, flaggedReason = c.FlaggedReason
        }, ct);

    public Task DeleteAsync(string id, CancellationToken ct = default) =>
        _api.DeleteAsync($"desktop/contacts/{id}", ct);

    private sealed record LookupPayload(Contact? Contact, List<HistoryPayload> History);
    private sealed record SearchPayload(List<Contact> Items, int Total);
    private sealed record HistoryPayload(
        string Id, string Direction, DateTimeOffset StartedAt,
        DateTimeOffset? AnsweredAt, DateTimeOffset? EndedAt,
        string FinalState, string? Outcome);

    /// <summary>
    /// Any direction other than "OUTBOUND" becomes Entrant. "COMPLETED", "TRANSFERRED" and "MISSED"
    /// all map to Termine, and every other state maps to Echec.
    /// </summary>
    private static CallRecord ToRecord(HistoryPayload h) => new()
    {
        Id = h.Id,
        Direction = h.Direction == "OUTBOUND" ? CallDirection.Sortant : CallDirection.Entrant,
        StartedAt = h.StartedAt, AnsweredAt = h.AnsweredAt, EndedAt = h.EndedAt,
        FinalState = h.FinalState == "COMPLETED" || h.FinalState == "TRANSFERRED"
            ? CallState.Termine : h.FinalState == "MISSED" ? CallState.Termine : CallState.Echec,
        Outcome = h.Outcome,
    };
}
