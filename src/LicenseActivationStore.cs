using System.Text.Json;

namespace VELSANOR;

/// <summary>
/// Keeps the online activation (licence key, instance ID and instance name) as protected JSON in
/// activation.dat.
/// </summary>
internal static class LicenseActivationStore
{
    private const string FileName = "activation.dat";

    public static bool TryLoad(out LicenseActivation activation, out string storageError)
    {
        activation = new LicenseActivation();

        if (!ProtectedLicenseFile.TryRead(FileName, out var json, out storageError))
        {
            return false;
        }

        try
        {
            // A file holding the JSON literal null parses, but carries no activation.
            if (JsonSerializer.Deserialize<LicenseActivation>(json) is not { } saved)
            {
                storageError = "The saved activation file holds no activation.";
                return false;
            }

            activation = saved;
            return true;
        }
        catch (JsonException exception)
        {
            storageError = "The saved activation file could not be read. " + exception.Message;
            return false;
        }
    }

    public static void Save(string licenseKey, string instanceId, string instanceName)
    {
        var activation = new LicenseActivation
        {
            LicenseKey = licenseKey,
            InstanceId = instanceId,
            InstanceName = instanceName
        };

        ProtectedLicenseFile.Write(FileName, JsonSerializer.Serialize(activation));
    }

    public static void Delete()
    {
        ProtectedLicenseFile.Delete(FileName);
    }
}
