/*
 * Keeps one Socket.IO connection to the /realtime namespace and turns its connection, licence and
 * session messages into .NET events. ConnectAsync first awaits DisconnectAsync, then builds a
 * WebSocket-only socket with automatic reconnection, wires its handlers, stores it in _socket and
 * connects. DisconnectAsync clears _socket before it disconnects and disposes the old socket. The
 * token provider is called at connect time and again on each reconnect attempt, so a token renewed
 * in between is sent.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using SocketIOClient;
using SocketIOClient.Transport;
using Selvinor.Crm.Core.Abstractions;

namespace Selvinor.Crm.Infrastructure.Realtime;

/// <summary>
/// Canal temps réel de l'agent sur l'espace <c>/realtime</c>. Le jeton est transmis à la connexion et relu à chaque tentative de
/// reconnexion. Un échec de connexion au démarrage n'est pas bloquant : il est seulement journalisé.
/// </summary>
public sealed class SocketIoRealtimeClient(ILogger<SocketIoRealtimeClient>? log = null) : IRealtimeClient
{
    private readonly ILogger _log = log ?? NullLogger<SocketIoRealtimeClient>.Instance;
    private SocketIO? _socket;

    /// <summary>
    /// Returns false when no socket exists, including after DisconnectAsync.
    /// </summary>
    public bool IsConnected => _socket?.Connected ?? false;

    public event EventHandler<bool>? ConnectionChanged;

    public event EventHandler<(string Status, string? Reason)>? LicenceChanged;

    public event EventHandler<string>? SessionRevoked;

    public async Task ConnectAsync(string apiBaseUrl, Func<string?> tokenProvider, CancellationToken ct = default)
    {
        await DisconnectAsync();

        var socket = new SocketIO(apiBaseUrl.TrimEnd('/') + "/realtime", new SocketIOOptions
        {
            // Transport WebSocket uniquement.
            Auth = new { token = tokenProvider() ?? string.Empty },
            Transport = TransportProtocol.WebSocket,
            Reconnection = true,
            ReconnectionDelay = 2000,
            ReconnectionDelayMax = 15000,
            ConnectionTimeout = TimeSpan.FromSeconds(15),
        });

        socket.OnConnected += (_, _) => ConnectionChanged?.Invoke(this, true);
        socket.OnDisconnected += (_, _) => ConnectionChanged?.Invoke(this, false);

        // Rafraîchit le jeton à chaque reconnexion.
        socket.OnReconnectAttempt += (_, _) => socket.Options.Auth = new { token = tokenProvider() ?? string.Empty };

        socket.OnError += (_, e) => _log.LogWarning("Temps réel : {Erreur}", e);

        // A missing status becomes an empty string and a missing reason stays null. For example,
        // {"status":"x"} raises ("x", null).
        socket.On("licence.changed", response =>
        {
            var data = response.GetValue<System.Text.Json.JsonElement>();
            LicenceChanged?.Invoke(this, (
                data.TryGetProperty("status", out var status) ? status.GetString() ?? "" : "",
                data.TryGetProperty("reason", out var reason) ? reason.GetString() : null));
        });

        socket.On("session.revoked", response =>
        {
            var data = response.GetValue<System.Text.Json.JsonElement>();
            SessionRevoked?.Invoke(this, data.TryGetProperty("reason", out var reason) ? reason.GetString() ?? "Session révoquée." : "Session révoquée.");
        });

        // The socket is stored before connecting, so a failed or cancelled connect still leaves it
        // for the next DisconnectAsync to dispose.
        _socket = socket;
        try
        {
            // WaitAsync stops only the wait on cancellation. The resulting exception is caught
            // below like any other connect failure.
            await socket.ConnectAsync().WaitAsync(ct);
        }
        catch (Exception ex)
        {
            // Pas bloquant : l'échec est seulement journalisé.
            _log.LogWarning(ex, "Liaison temps réel non établie au démarrage");
        }
    }

    public async Task DisconnectAsync()
    {
        if (_socket is null)
            return;

        var socket = _socket;
        // _socket is cleared before the await, so a repeated call during disconnection finds null
        // and returns instead of disposing the same socket twice.
        _socket = null;
        try
        {
            await socket.DisconnectAsync();
        }
        catch
        {
            // Déconnexion sur socket déjà morte : sans importance.
        }

        socket.Dispose();
    }

    public async ValueTask DisposeAsync() => await DisconnectAsync();
}
