/*
 * Holds the process-wide licensed flag and its source, and enforces a trial cap on rows in the
 * Events table. InitializeAsync resets that state, then checks saved credentials in a fixed order:
 * an online activation first, then a commercial key, then a developer key. It stops at the first
 * one that is accepted and deletes each saved credential that is rejected. SetLicensedState lets
 * the licensing window change the same state after activation or deactivation. EnsureCanAddRecords
 * and ValidateReplacementDatabase count rows through GetRecordCount and are skipped entirely while
 * licensed.
 */
using Microsoft.Data.Sqlite;

namespace VELSANOR;

internal static class LicensingManager
{
    /// <summary>
    /// Trial cap on rows in Events. The message in EnsureCanAddRecords also contains the literal
    /// 30, so the two must change together.
    /// </summary>
    public const int TrialRecordLimit = 30;

    private static bool _isLicensed;

    public static bool IsLicensed => _isLicensed;

    /// <summary>
    /// Stays None whenever _isLicensed is false, in both InitializeAsync and SetLicensedState.
    /// </summary>
    public static VELSANORLicenseSource LicenseSource { get; private set; }

    public static async Task InitializeAsync()
    {
        _isLicensed = false;
        LicenseSource = VELSANORLicenseSource.None;

        // The saved activation is trusted before the online check. The flag is set first, so when
        // ValidateAsync reports Unavailable the early return keeps the app licensed without a
        // network answer.
        if (LicenseActivationStore.TryLoad(out var savedActivation, out _))
        {
            _isLicensed = true;
            LicenseSource = VELSANORLicenseSource.LemonSqueezy;

            var validation = await LemonSqueezyActivationService.ValidateAsync(
                savedActivation.LicenseKey,
                savedActivation.InstanceId);

            // Any failure kind other than Unavailable counts as a rejection. The state is reset
            // and the activation removed, and the commercial and developer keys are still tried
            // below.
            if (validation.Success || validation.FailureKind == LemonSqueezyFailureKind.Unavailable)
            {
                return;
            }

            _isLicensed = false;
            LicenseSource = VELSANORLicenseSource.None;

            try
            {
                LicenseActivationStore.Delete();
            }
            catch
            {
                // Removing the rejected activation must not block startup.
            }
        }

        // Reached only when no activation was saved or the saved one was rejected.
        if (CommercialLicenseStore.TryLoad(out var commercialLicenseKey, out _))
        {
            if (CommercialLicenseService.TryValidate(
                    commercialLicenseKey,
                    out _,
                    out _))
            {
                _isLicensed = true;
                LicenseSource = VELSANORLicenseSource.DorveTraCommercial;
                return;
            }

            // A saved key that fails local verification is removed so the
            // application returns to Trial mode.
            try
            {
                CommercialLicenseStore.Delete();
            }
            catch
            {
                // Leave the invalid key in place rather than blocking startup.
            }
        }

        // Reaching this point means neither earlier source licensed the app, so returning leaves
        // Trial mode with source None.
        if (!DeveloperLicenseStore.TryLoad(out var developerLicenseKey, out _))
        {
            return;
        }

        if (DeveloperLicenseService.TryValidate(
                developerLicenseKey,
                out _,
                out _))
        {
            _isLicensed = true;
            LicenseSource = VELSANORLicenseSource.DorveTraDeveloper;
            return;
        }

        // An invalid developer licence should not leave stale local key
        // material behind.
        try
        {
            DeveloperLicenseStore.Delete();
        }
        catch
        {
            // Leave the invalid key in place rather than blocking startup.
        }
    }

    /// <summary>
    /// The source is discarded when isLicensed is false, so SetLicensedState(false) always yields
    /// None.
    /// </summary>
    internal static void SetLicensedState(
        bool isLicensed,
        VELSANORLicenseSource source = VELSANORLicenseSource.None)
    {
        _isLicensed = isLicensed;
        LicenseSource = isLicensed ? source : VELSANORLicenseSource.None;
    }

    /// <summary>
    /// Throws rather than returning a result, so callers must call it before inserting and let the
    /// message reach the user. Example: with 28 rows, adding 2 passes (30 &lt;= 30), but adding 3
    /// throws with remainingCapacity 2.
    /// </summary>
    public static void EnsureCanAddRecords(SqliteConnection connection, int recordsToAdd)
    {
        if (connection is null)
        {
            throw new ArgumentNullException(nameof(connection));
        }

        if (recordsToAdd < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(recordsToAdd));
        }

        if (IsLicensed || recordsToAdd == 0)
        {
            return;
        }

        int currentRecordCount = GetRecordCount(connection);

        // The long cast keeps a very large recordsToAdd from overflowing int and wrapping to a
        // small or negative sum that would pass.
        if ((long)currentRecordCount + recordsToAdd <= TrialRecordLimit)
        {
            return;
        }

        // Clamped for databases already over the cap: 35 rows gives 0 rather than -5.
        int remainingCapacity = Math.Max(0, TrialRecordLimit - currentRecordCount);

        throw new InvalidOperationException(
            $"Your VELSANOR trial currently contains {currentRecordCount:N0} of the maximum {TrialRecordLimit:N0} records. " +
            $"This operation would add {recordsToAdd:N0} record{(recordsToAdd == 1 ? string.Empty : "s")} and exceed the trial limit. " +
            $"{remainingCapacity:N0} trial slot{(remainingCapacity == 1 ? string.Empty : "s")} remain. " +
            "Activate VELSANOR to remove the 30-record limit.");
    }

    /// <summary>
    /// Returns false with a message instead of throwing, for checking another database before it
    /// replaces the current one. Exactly 30 rows is accepted, and 31 is rejected while unlicensed.
    /// </summary>
    public static bool ValidateReplacementDatabase(
        SqliteConnection candidateConnection,
        out string validationError)
    {
        validationError = string.Empty;

        if (candidateConnection is null)
        {
            throw new ArgumentNullException(nameof(candidateConnection));
        }

        if (IsLicensed)
        {
            return true;
        }

        int recordCount = GetRecordCount(candidateConnection);

        if (recordCount <= TrialRecordLimit)
        {
            return true;
        }

        validationError =
            $"The selected database contains {recordCount:N0} records. " +
            $"An unlicensed VELSANOR installation can contain a maximum of {TrialRecordLimit:N0} records. " +
            "The database has not been changed. Activate VELSANOR before importing this database.";

        return false;
    }

    /// <summary>
    /// The connection must already be open; it is neither opened nor closed here. COUNT(*) comes
    /// back as a 64-bit integer, which Convert.ToInt32 narrows.
    /// </summary>
    private static int GetRecordCount(SqliteConnection connection)
    {
        using var command = connection.CreateCommand();

        command.CommandText = "SELECT COUNT(*) FROM Events;";

        return Convert.ToInt32(command.ExecuteScalar());
    }
}
