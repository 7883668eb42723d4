using System.IO;
using System.Text.Json;

namespace VELSANOR;

/// <summary>
/// Recognises and verifies offline developer licence keys, which are issued for one installation
/// and may expire. The payload holds the members of DeveloperLicenseDetails.
/// </summary>
internal static class DeveloperLicenseService
{
    private const string KeyPrefix = "VELSANOR-D1-";
    private const string InstallationIdFileName = "installation-id";

    /// <summary>
    /// A GUID made on first use and kept as plain text in the data folder, so a developer key can
    /// be issued for this installation.
    /// </summary>
    public static string GetInstallationId()
    {
        var path = Path.Combine(DatabaseManager.DataFolder, InstallationIdFileName);
        if (File.Exists(path))
        {
            var savedId = File.ReadAllText(path).Trim();
            if (savedId.Length > 0)
            {
                return savedId;
            }
        }

        var installationId = Guid.NewGuid().ToString("D");
        Directory.CreateDirectory(DatabaseManager.DataFolder);
        File.WriteAllText(path, installationId);
        return installationId;
    }

    public static bool IsDeveloperLicenseKey(string? licenseKey)
    {
        return OfflineLicenseKeyVerifier.HasPrefix(licenseKey, KeyPrefix);
    }

    public static bool TryValidate(string? licenseKey, out DeveloperLicenseDetails details, out string validationError)
    {
        details = new DeveloperLicenseDetails();

        if (!OfflineLicenseKeyVerifier.TryVerify(licenseKey, KeyPrefix, out var payload, out validationError))
        {
            return false;
        }

        DeveloperLicenseDetails? issued = null;
        try
        {
            issued = JsonSerializer.Deserialize<DeveloperLicenseDetails>(payload);
        }
        catch (JsonException)
        {
            // Handled with a null result below.
        }

        if (issued is null)
        {
            validationError = "The licence key's contents could not be read.";
            return false;
        }

        if (!string.Equals(issued.InstallationId, GetInstallationId(), StringComparison.OrdinalIgnoreCase))
        {
            validationError = "This licence was issued for another installation of VELSANOR.";
            return false;
        }

        if (issued.ExpiresUtc is { } expiresUtc && expiresUtc <= DateTimeOffset.UtcNow)
        {
            validationError = $"This licence expired on {expiresUtc.LocalDateTime:d}.";
            return false;
        }

        details = issued;
        return true;
    }
}
