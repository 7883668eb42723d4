namespace VELSANOR;

/// <summary>
/// Keeps the offline developer licence key as protected text in developer-licence.dat.
/// </summary>
internal static class DeveloperLicenseStore
{
    private const string FileName = "developer-licence.dat";

    public static bool TryLoad(out string licenseKey, out string storageError)
    {
        return ProtectedLicenseFile.TryRead(FileName, out licenseKey, out storageError);
    }

    public static void Save(string licenseKey)
    {
        ProtectedLicenseFile.Write(FileName, licenseKey);
    }

    public static void Delete()
    {
        ProtectedLicenseFile.Delete(FileName);
    }
}
