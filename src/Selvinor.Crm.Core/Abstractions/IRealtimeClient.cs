namespace Selvinor.Crm.Core.Abstractions;

/// <summary>
/// Canal temps réel du logiciel desktop avec l'API desktop (gateway socket.io).
/// Reçoit uniquement les pushs concernant l'agent connecté (room privée).
/// </summary>
public interface IRealtimeClient : IAsyncDisposable
{
    bool IsConnected { get; }
    /// <summary>
    /// Raised with the new connection state.
    /// </summary>
    event EventHandler<bool>? ConnectionChanged;
    /// <summary>La licence active a changé côté serveur.</summary>
    event EventHandler<(string Status, string? Reason)>? LicenceChanged;
    /// <summary>Ce poste de travail a été déconnecté par une nouvelle session ailleurs.</summary>
    event EventHandler<string>? SessionRevoked;

    /// <summary>
    /// The token is read through a function, so each connection attempt uses the current token. It
    /// may be null.
    /// </summary>
    Task ConnectAsync(string apiBaseUrl, Func<string?> tokenProvider, CancellationToken ct = default);
    Task DisconnectAsync();
}
