namespace VELSANOR;

/// <summary>
/// Keeps the offline commercial licence key as protected text in commercial-licence.dat.
/// </summary>
internal static class CommercialLicenseStore
{
    private const string FileName = "commercial-licence.dat";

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
