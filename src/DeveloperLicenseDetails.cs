/*
 * Carries a developer license's identifier, recipient, installation identifier, issue time and an
 * optional expiry; every property is init-only.
 */
using System;
using System.Security.Cryptography;
using System.Text.Json;

namespace VELSANOR;

internal sealed class DeveloperLicenseDetails
{
    public string LicenseId { get; init; } = string.Empty;
    public string IssuedTo { get; init; } = string.Empty;
    public string InstallationId { get; init; } = string.Empty;
    public DateTimeOffset IssuedUtc { get; init; }
    public DateTimeOffset? ExpiresUtc { get; init; }
}
