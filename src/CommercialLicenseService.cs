/*
 * Checks whether a key carries the commercial prefix and, if so, has OfflineLicenseKeyVerifier
 * verify it and hand back its payload. The payload is then read as JSON for a non-blank licence
 * ID. TryValidate fails when verification fails, when the JSON is unreadable, or when the ID is
 * missing or blank, and licenceId is left empty in each of those cases.
 */
using System.Text.Json;

namespace VELSANOR;

/// <summary>
/// Recognises and verifies offline commercial licence keys, whose payload is {"LicenseId":"..."}.
/// </summary>
internal static class CommercialLicenseService
{
    private const string KeyPrefix = "VELSANOR-C1-";

    public static bool IsCommercialLicenseKey(string? licenseKey)
    {
        return OfflineLicenseKeyVerifier.HasPrefix(licenseKey, KeyPrefix);
    }

    public static bool TryValidate(string? licenseKey, out string licenceId, out string validationError)
    {
        licenceId = string.Empty;

        if (!OfflineLicenseKeyVerifier.TryVerify(licenseKey, KeyPrefix, out var payload, out validationError))
        {
            return false;
        }

        try
        {
            licenceId = JsonSerializer.Deserialize<CommercialLicensePayload>(payload)?.LicenseId ?? string.Empty;
        }
        catch (JsonException)
        {
            validationError = "The licence key's contents could not be read.";
            return false;
        }

        if (string.IsNullOrWhiteSpace(licenceId))
        {
            // A whitespace-only ID is cleared, so a failed call only ever gives back an empty
            // licenceId.
            licenceId = string.Empty;
            validationError = "The licence key does not name a licence ID.";
            return false;
        }

        return true;
    }

    private sealed class CommercialLicensePayload
    {
        public string? LicenseId { get; init; }
    }
}
