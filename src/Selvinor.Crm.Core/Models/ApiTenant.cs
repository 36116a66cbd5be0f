/*
 * Immutable records hold tenant identity, public preview and branding details, licence state and
 * SIP connection settings, with optional fields left nullable.
 */
namespace Selvinor.Crm.Core.Models;

public sealed record ApiTenant(
    string Id,
    string Code,
    string Name);

public sealed record TenantPreview(
    string Code,
    string Name,
    string? Tagline,
    string? LogoLightUrl,
    string? City,
    string? Country,
    string Status);

public sealed record TenantBranding(
    string Id,
    string Code,
    string Name,
    string? Tagline,
    string? LogoLightUrl,
    string? LogoDarkUrl);

public sealed record LicenceInfo(
    string Status,
    string? Pack,
    int Seats,
    DateTimeOffset? ExpiresAt,
    string? Token,
    int GraceHours)
{
    /// <summary>
    /// Exact, case-sensitive match, so "active" gives false; ExpiresAt and GraceHours are not
    /// considered here.
    /// </summary>
    public bool IsActive => Status == "ACTIVE";
}

/// <summary>
/// Every field but Port may be null.
/// </summary>
public sealed record SipBootstrap(
    string? Host,
    int Port,
    string? Transport,
    string? Pbx,
    string? Extension,
    string? AuthId,
    string? Password,
    string? DisplayName,
    string? Provision);
