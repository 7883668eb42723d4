using System.IO;
using System.Runtime.CompilerServices;
using Xunit;

// The tests share one database file and the licence state, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VELSANOR.Tests;

/// <summary>
/// Points the data folder (LocalApplicationData, which follows XDG_DATA_HOME on Linux) at a new
/// temporary folder before any VELSANOR class reads it. The folder is made first, because
/// GetFolderPath gives an empty string for a folder that does not exist.
/// </summary>
internal static class TestDataFolder
{
    public static string Root { get; private set; } = string.Empty;

    [ModuleInitializer]
    internal static void Initialize()
    {
        Root = Path.Combine(Path.GetTempPath(), "velsanor-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Root);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Root);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Directory.Delete(Root, recursive: true);
    }
}

/// <summary>
/// Each test starts from a new, empty database, unlicensed.
/// </summary>
public abstract class DatabaseTest
{
    protected DatabaseTest()
    {
        Directory.CreateDirectory(DatabaseManager.DataFolder);
        File.Delete(DatabaseManager.GetDatabasePath());
        DatabaseManager.InitializeDatabase();
        LicensingManager.SetLicensedState(false);
    }

    protected static void AddBirthdays(int count)
    {
        for (var index = 0; index < count; index++)
        {
            DatabaseManager.AddEvent($"Person {index:D2}", "Birthday", 1, 1);
        }
    }
}
