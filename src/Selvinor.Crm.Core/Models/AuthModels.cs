/*
 * Immutable records describing a sign-in outcome and the user it returns.
 */
namespace Selvinor.Crm.Core.Models;

/// <summary>
/// Every field except MfaRequired is nullable.
/// </summary>
public sealed record LoginResult(
    bool MfaRequired,
    string? MfaToken,
    string? AccessToken,
    string? RefreshToken,
    ApiUser? User,
    ApiTenant? Tenant
);

public sealed record ApiUser(
    string Id,
    string Identifier,
    string FullName,
    string? Role,
    bool MustChangePassword
);
