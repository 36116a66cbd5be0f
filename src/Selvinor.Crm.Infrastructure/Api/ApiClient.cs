/*
 * Wraps every call to the CRM server in one HttpClient and keeps the access and refresh tokens in
 * memory. Public methods go through SendAsync, which adds the bearer token, turns transport
 * failures into an ApiException coded "OFFLINE", and on a 401 refreshes once and replays the
 * request. RefreshAsync runs under a semaphore, rotates both tokens, and on 401 or 403 clears them
 * and raises SessionLost. EnsureSuccessAsync turns non-success responses into an ApiException
 * built from the server's error body. Login, MFA verification and resume set the tokens, while
 * logout clears them whether or not the server call succeeds.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Selvinor.Crm.Core.Abstractions;
using Selvinor.Crm.Core.Models;

namespace Selvinor.Crm.Infrastructure.Api;

/// <summary>
/// Client HTTP de l’API Selvinor CRM (préfixe global /api côté serveur).
/// Gère le jeton d’accès, le rafraîchissement transparent et l’amorçage.
/// </summary>
public sealed class ApiClient : IApiClient, IDisposable
{
    /// <summary>
    /// These options are shared by request bodies and responses. Web defaults read property names
    /// case-insensitively and write them in camelCase, nulls are left out when writing, and enums
    /// travel as camelCase strings.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new JsonSerializerOptions(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
    };

    private readonly HttpClient _http;
    private readonly ILogger<ApiClient> _log;
    /// <summary>
    /// This is a single-slot gate, so concurrent refresh attempts run one at a time instead of all
    /// sending the same refresh token.
    /// </summary>
    private readonly SemaphoreSlim _refreshLock = new(1, 1);

    public ApiClient(string baseUrl, ILogger<ApiClient>? log = null)
    {
        BaseUrl = baseUrl.TrimEnd('/');
        _log = log ?? NullLogger<ApiClient>.Instance;
        _http = new HttpClient
        {
            BaseAddress = new Uri(BaseUrl + "/"),
            Timeout = TimeSpan.FromSeconds(20),
        };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("Selvinor-crm/desktop");
    }

    public string BaseUrl { get; }

    /// <summary>
    /// These tokens are set only by login, MFA verification, resume and refresh, and are cleared by
    /// logout or by a rejected refresh.
    /// </summary>
    public string? AccessToken { get; private set; }
    public string? RefreshToken { get; private set; }

    /// <summary>True si une session est amorçable (refresh token détenu).</summary>
    public bool HasSession => RefreshToken is not null;

    /// <summary>Déclenché quand la session ne peut pas être rafraîchie.</summary>
    public event EventHandler? SessionLost;

    // ------------------------------------------------------------------
    // Authentification & session
    // ------------------------------------------------------------------
    public async Task<TenantPreview?> LookupTenantAsync(string companyCode, CancellationToken ct = default)
    {
        // The company code is trimmed and upper-cased before escaping, so " ab1 " becomes "AB1". A
        // 404 means the tenant is unknown and yields null instead of an exception.
        var r = await SendAsync(HttpMethod.Get, "public/tenants/" + Uri.EscapeDataString(companyCode.Trim().ToUpperInvariant()), null, auth: false, retry: false, ct);
        if (r.StatusCode == HttpStatusCode.NotFound) return null;
        await EnsureSuccessAsync(r, ct);
        return await r.Content.ReadFromJsonAsync<TenantPreview>(Json, ct);
    }

    public async Task<LoginResult> LoginAsync(string companyCode, string identifier, string password, string deviceName, string appVersion, CancellationToken ct = default)
    {
        var r = await SendAsync(HttpMethod.Post, "auth/login",
            new { companyCode, identifier, password, deviceName, appVersion },
            auth: false, retry: true, ct);
        return await ReadLoginAsync(r, ct);
    }

    public async Task<LoginResult> VerifyMfaAsync(string mfaToken, string code, CancellationToken ct = default)
    {
        var r = await SendAsync(HttpMethod.Post, "auth/2fa/verify",
            new { mfaToken, code }, auth: false, retry: true, ct);
        return await ReadLoginAsync(r, ct);
    }

    private async Task<LoginResult> ReadLoginAsync(HttpResponseMessage r, CancellationToken ct)
    {
        await EnsureSuccessAsync(r, ct);
        var p = await r.Content.ReadFromJsonAsync<LoginPayload>(Json, ct)
                ?? throw new ApiException(502, "Réponse de connexion vide.");

        // In the MFA branch only the MFA token is returned and the stored tokens stay untouched.
        // The caller must then finish with VerifyMfaAsync.
        if (p.MfaRequired == true)
            return new LoginResult(true, p.MfaToken, null, null, null, null);

        // Tokens are stored only on a completed login and are taken from the payload as is,
        // without a null check.
        AccessToken = p.AccessToken;
        RefreshToken = p.RefreshToken;
        return new LoginResult(false, null, p.AccessToken, p.RefreshToken, p.User, p.Tenant);
    }

    /// <summary>Amorce la session depuis un refresh token persisté.</summary>
    public async Task<bool> ResumeAsync(string refreshToken, CancellationToken ct = default)
    {
        // The access token is cleared before refreshing, so no stale token is sent. The result is
        // false if the server rejects the token or answers with an error, and network failures
        // throw instead.
        RefreshToken = refreshToken;
        AccessToken = null;
        return await RefreshAsync(ct);
    }

    public async Task LogoutAsync(CancellationToken ct = default)
    {
        try
        {
            // Logout is sent only while an access token is held. Any failure is logged and
            // swallowed, and the finally block clears both tokens in every case.
            if (AccessToken is not null)
                await SendAsync(HttpMethod.Post, "auth/logout", null, auth: true, retry: true, ct);
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "Déconnexion non transmise");
        }
        finally
        {
            AccessToken = null;
            RefreshToken = null;
        }
    }

    public async Task ChangePasswordAsync(string current, string next, CancellationToken ct = default)
    {
        var r = await SendAsync(HttpMethod.Post, "auth/password",
            new { currentPassword = current, newPassword = next }, auth: true, retry: true, ct);
        await EnsureSuccessAsync(r, ct);
    }

    // ------------------------------------------------------------------
    // Bureau dédié
    // ------------------------------------------------------------------
    public async Task<BootstrapResult> BootstrapAsync(CancellationToken ct = default)
    {
        var r = await SendAsync(HttpMethod.Get, "desktop/bootstrap", null, true, true, ct);
        await EnsureSuccessAsync(r, ct);
        return await r.Content.ReadFromJsonAsync<BootstrapResult>(Json, ct)
               ?? throw new ApiException(502, "Amorçage vide.");
    }

    public async Task<LicenceInfo> LicenceHeartbeatAsync(CancellationToken ct = default)
    {
        var r = await SendAsync(HttpMethod.Get, "desktop/licence", null, auth: true, retry: true, ct);
        await EnsureSuccessAsync(r, ct);
        var heartbeat = await r.Content.ReadFromJsonAsync<LicenceHeartbeat>(Json, ct)
                        ?? throw new ApiException(502, "Réponse de licence vide.");
        // Only the status, expiry and token come from the response. The remaining constructor
        // arguments are fixed values.
        return new LicenceInfo(heartbeat.Status, "", 0, heartbeat.ExpiresAt, heartbeat.Token, 72);
    }

    public async Task PresenceAsync(string state, string? reason, string appVersion, CancellationToken ct = default)
    {
        var r = await SendAsync(HttpMethod.Post, "desktop/presence",
            new { state, reason, appVersion }, auth: true, retry: true, ct);
        await EnsureSuccessAsync(r, ct);
    }

    // ------------------------------------------------------------------
    // Requêtes génériques
    // ------------------------------------------------------------------
    public async Task<T> GetAsync<T>(string path, CancellationToken ct = default)
    {
        var r = await SendAsync(HttpMethod.Get, path, null, true, true, ct);
        await EnsureSuccessAsync(r, ct);
        // A body that deserializes to null, such as the JSON literal null, is reported as a 502
        // ApiException.
        return await r.Content.ReadFromJsonAsync<T>(Json, ct) ?? throw new ApiException(502, "Réponse vide.");
    }

    public async Task<T> PostAsync<T>(string path, object? body, CancellationToken ct = default)
    {
        var r = await SendAsync(HttpMethod.Post, path, body, true, true, ct);
        await EnsureSuccessAsync(r, ct);
        return await r.Content.ReadFromJsonAsync<T>(Json, ct) ?? throw new ApiException(502, "Réponse vide.");
    }

    public async Task DeleteAsync(string path, CancellationToken ct = default)
    {
        var r = await SendAsync(HttpMethod.Delete, path, null, true, true, ct);
        await EnsureSuccessAsync(r, ct);
    }

    // ------------------------------------------------------------------
    // Cœur de requête
    // ------------------------------------------------------------------
    private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, object? body, bool auth = true, bool retry = true, CancellationToken ct = default)
    {
        // A new request is built on each call because an HttpRequestMessage cannot be sent twice.
        // The replay after a refresh therefore re-serializes the body from the original object.
        using var req = new HttpRequestMessage(method, path);
        if (body is not null)
            req.Content = JsonContent.Create(body, options: Json);
        if (auth && AccessToken is not null)
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", AccessToken);

        HttpResponseMessage r;
        try
        {
            r = await _http.SendAsync(req, ct);
        }
        catch (HttpRequestException)
        {
            throw new ApiException(0, "Serveur injoignable. Vérifiez la liaison Internet.", "OFFLINE");
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new ApiException(0, "Le serveur ne répond pas (délai dépassé).", "OFFLINE");
        }

        // The replay passes retry: false, so a second 401 cannot loop. If the refresh fails, the
        // original 401 response is returned and the caller's EnsureSuccessAsync raises it.
        if (r.StatusCode == HttpStatusCode.Unauthorized && auth && retry && RefreshToken is not null)
        {
            if (await RefreshAsync(ct))
            {
                r.Dispose();
                return await SendAsync(method, path, body, auth, retry: false, ct);
            }
        }
        return r;
    }

    private async Task<bool> RefreshAsync(CancellationToken ct)
    {
        // Waiting honours the caller's token. The finally block releases the gate even when the
        // refresh throws.
        await _refreshLock.WaitAsync(ct);
        try
        {
            // Another caller may have cleared the token while this one was waiting, for example
            // through logout or a rejected refresh.
            if (RefreshToken is null) return false;
            using var req = new HttpRequestMessage(HttpMethod.Post, "auth/refresh");
            req.Content = JsonContent.Create(new { refreshToken = RefreshToken }, options: Json);
            HttpResponseMessage sent;
            try
            {
                sent = await _http.SendAsync(req, ct);
            }
            catch (HttpRequestException)
            {
                throw new ApiException(0, "Serveur injoignable.", "OFFLINE");
            }
            catch (TaskCanceledException) when (!ct.IsCancellationRequested)
            {
                throw new ApiException(0, "Le serveur ne répond pas (délai dépassé).", "OFFLINE");
            }
            using var h = sent;
            // A 401 or 403 means the refresh token itself is refused, so the session is dropped
            // and subscribers are notified.
            if (h.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            {
                AccessToken = null;
                RefreshToken = null;
                SessionLost?.Invoke(this, EventArgs.Empty);
                return false;
            }
            // Other failures, such as a 500, return false but keep the tokens, so a later call can
            // try again.
            if (!h.IsSuccessStatusCode) return false;

            var p = await h.Content.ReadFromJsonAsync<LoginPayload>(Json, ct);
            // Both tokens are required. A partial payload leaves the previous pair in place.
            if (p?.AccessToken is null || p.RefreshToken is null) return false;
            AccessToken = p.AccessToken;
            RefreshToken = p.RefreshToken;
            return true;
        }
        finally
        {
            _refreshLock.Release();
        }
    }

    private static async Task EnsureSuccessAsync(HttpResponseMessage r, CancellationToken ct)
    {
        if (r.IsSuccessStatusCode) return;
        // This default, for example "Erreur 404", stays when the body is empty, is not JSON, or
        // has a message that is neither a string nor an array.
        var message = $"Erreur {(int)r.StatusCode}";
        string? code = null;
        try
        {
            var err = await r.Content.ReadFromJsonAsync<ErrorPayload>(Json, ct);
            if (err is not null)
            {
                code = err.Code;
                // An array of messages is joined with " · ", so ["a","b"] becomes "a · b".
                message = err.Message.ValueKind switch
                {
                    JsonValueKind.Array => string.Join(" · ", err.Message.EnumerateArray().Select(e => e.GetString())),
                    JsonValueKind.String => err.Message.GetString() ?? message,
                    _ => message,
                };
            }
        }
        catch (JsonException) { /* corps non JSON */ }
        // The exception carries the HTTP status and any server error code, so callers can tell
        // cases apart.
        throw new ApiException((int)r.StatusCode, message, code);
    }

    /// <summary>
    /// Disposing the client ends all later calls through this instance.
    /// </summary>
    public void Dispose() => _http.Dispose();

    // Types de réponse internes
    private sealed record LoginPayload(
        bool? MfaRequired, string? MfaToken,
        string? AccessToken, string? RefreshToken,
        ApiUser? User, ApiTenant? Tenant);

    private sealed record LicenceHeartbeat(string Status, DateTimeOffset? ExpiresAt, string? Token);
    /// <summary>
    /// Message is kept as a raw JsonElement because the server may send either a single string or
    /// an array of strings.
    /// </summary>
    private sealed record ErrorPayload(JsonElement Message, string? Code, string? Status);
}
