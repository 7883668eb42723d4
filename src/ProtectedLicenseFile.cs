using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace VELSANOR;

/// <summary>
/// Reads and writes the text of one licence file in the data folder, encrypted with ProtectedData for the
/// current Windows user. The licence stores share it.
/// </summary>
internal static class ProtectedLicenseFile
{
    /// <summary>
    /// No file gives false with an empty error. A file that cannot be read or decrypted gives false
    /// with the reason, never an exception.
    /// </summary>
    public static bool TryRead(string fileName, out string contents, out string storageError)
    {
        contents = string.Empty;
        storageError = string.Empty;

        var path = GetPath(fileName);
        if (!File.Exists(path))
        {
            return false;
        }

        try
        {
            var plainBytes = ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser);
            contents = Encoding.UTF8.GetString(plainBytes);
            return true;
        }
        catch (Exception exception)
        {
            storageError = exception.Message;
            return false;
        }
    }

    /// <summary>
    /// Failures are not caught, so the caller can report that the licence was not saved.
    /// </summary>
    public static void Write(string fileName, string contents)
    {
        var protectedContents = ProtectedData.Protect(Encoding.UTF8.GetBytes(contents), null, DataProtectionScope.CurrentUser);
        Directory.CreateDirectory(DatabaseManager.DataFolder);
        File.WriteAllBytes(GetPath(fileName), protectedContents);
    }

    /// <summary>
    /// Deleting a file that does not exist is not an error.
    /// </summary>
    public static void Delete(string fileName)
    {
        var path = GetPath(fileName);
        if (File.Exists(path))
        {
            File.Delete(path);
        }
    }

    private static string GetPath(string fileName) => Path.Combine(DatabaseManager.DataFolder, fileName);
}
