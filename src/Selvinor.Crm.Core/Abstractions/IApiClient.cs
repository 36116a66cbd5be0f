/*
 * Declares the client contract for the CRM API: tenant lookup by company code, login with a
 * possible MFA step, session resumption from a refresh token, logout and password change, then the
 * post-login bootstrap, licence heartbeat and presence reporting.
 */
using Selvinor.Crm.Core.Models;

namespace Selvinor.Crm.Core.Abstractions;

public interface IApiClient
{
    string BaseUrl { get; }
    bool HasSession { get; }
    string? AccessToken { get; }
    event EventHandler? SessionLost;

    Task<TenantPreview?> LookupTenantAsync(string companyCode, CancellationToken ct = default);
    Task<LoginResult> LoginAsync(string companyCode, string identifier, string password, string deviceName, string appVersion, CancellationToken ct = default);
    Task<LoginResult> VerifyMfaAsync(string mfaToken, string code, CancellationToken ct = default);
    /// <summary>
    /// Takes a refresh token, such as the one exposed by RefreshToken, and reports through its bool
    /// whether the session was restored.
    /// </summary>
    Task<bool> ResumeAsync(string refreshToken, CancellationToken ct = default);
    Task LogoutAsync(CancellationToken ct = default);
    Task ChangePasswordAsync(string current, string next, CancellationToken ct = default);
    string? RefreshToken { get; }
    Task<BootstrapResult> BootstrapAsync(CancellationToken ct = default);
    Task<LicenceInfo> LicenceHeartbeatAsync(CancellationToken ct = default);
    Task PresenceAsync(string state, string? reason, string appVersion, CancellationToken ct = default);
}
