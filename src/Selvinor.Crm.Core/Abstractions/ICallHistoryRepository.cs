/*
 * Stores call records by upsert, returning the saved record, and lists recent calls.
 */
using Selvinor.Crm.Core.Models;

namespace Selvinor.Crm.Core.Abstractions;

public interface ICallHistoryRepository
{
    Task<CallRecord> UpsertAsync(CallRecord record, CancellationToken ct = default);
    Task<IReadOnlyList<CallRecord>> RecentAsync(CancellationToken ct = default);
}
