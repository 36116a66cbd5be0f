/*
 * Exposes the in-memory AppSettings and a data directory, with asynchronous load and save.
 */
using Selvinor.Crm.Core.Models;

namespace Selvinor.Crm.Core.Abstractions;

public interface ISettingsStore
{
    AppSettings Current { get; }
    string DataDirectory { get; }
    Task LoadAsync(CancellationToken ct = default);
    Task SaveAsync(CancellationToken ct = default);
}
