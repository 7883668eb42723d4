/*
 * Stores birthday and anniversary events in a local SQLite file and converts rows to and from
 * StoredEvent objects. Each public method opens its own short-lived connection, but
 * InitializeDatabase must run first to create the folder, the Events table and any columns an
 * older file lacks. Every path that writes a month and day checks it first, and both add paths
 * call LicensingManager on the open connection before inserting. Popup reminders work as a pair:
 * GetDuePopupReminders picks events that fall on a date and are not yet marked for it, and
 * MarkPopupReminderShown records that date. ImportDatabase replaces the whole file after
 * ValidateImportDatabase accepts it, keeping a temporary copy to restore if installation fails.
 */
using System.IO;
using Microsoft.Data.Sqlite;

namespace VELSANOR;

/// <summary>
/// One row of the Events table as read by GetAllEvents, with the same column names.
/// </summary>
internal sealed class StoredEvent
{
    public long Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string EventType { get; set; } = string.Empty;
    public int Month { get; set; }
    public int Day { get; set; }
    /// <summary>
    /// Null when the row has no StartYear value.
    /// </summary>
    public int? StartYear { get; set; }
    public string Note { get; set; } = string.Empty;
    /// <summary>
    /// Read from an integer column: any nonzero value becomes true.
    /// </summary>
    public bool PopupReminder { get; set; }
    /// <summary>
    /// Holds the day a popup was last shown, in the "yyyy-MM-dd" form that MarkPopupReminderShown
    /// writes and GetDuePopupReminders compares against.
    /// </summary>
    public string? LastPopupReminderDate { get; set; }
}

internal static class DatabaseManager
{
    /// <summary>
    /// Per-user local application data folder; InitializeDatabase and ImportDatabase create it
    /// before they write the database file.
    /// </summary>
    internal static readonly string DataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VELSANOR");

    private static readonly string DatabasePath = Path.Combine(DataFolder, "VELSANOR.db");

    /// <summary>
    /// Pooling is off, so no connection keeps the live file open after its using ends:
    /// ImportDatabase copies a new file over it, and pooled connections would go on reading the old
    /// one.
    /// </summary>
    private static string ConnectionString => $"Data Source={DatabasePath};Pooling=False";

    /// <summary>
    /// CREATE TABLE IF NOT EXISTS leaves an existing table untouched, so the two Ensure calls that
    /// follow must run afterwards to add columns an older table was created without.
    /// </summary>
    public static void InitializeDatabase()
    {
        Directory.CreateDirectory(DataFolder);

        using var connection = new SqliteConnection(ConnectionString);
        connection.Open();

        using var command = connection.CreateCommand();
        command.CommandText = """
            CREATE TABLE IF NOT EXISTS Events
            (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                Name TEXT NOT NULL,
                EventType TEXT NOT NULL,
                Month INTEGER NOT NULL
                    CHECK (Month BETWEEN 1 AND 12),
                Day INTEGER NOT NULL
                    CHECK (Day BETWEEN 1 AND 31),
                StartYear INTEGER NULL,
                Note TEXT NOT NULL DEFAULT '',
                PopupReminder INTEGER NOT NULL DEFAULT 0,
                LastPopupReminderDate TEXT NULL,
                CreatedUtc TEXT NOT NULL
            );
            """;
        command.ExecuteNonQuery();
        EnsureStartYearColumn(connection);
        EnsurePopupReminderColumns(connection);
    }

    /// <summary>
    /// Reads the table layout and adds StartYear only when it is absent, so running this on every
    /// start changes nothing after the first time.
    /// </summary>
    private static void EnsureStartYearColumn(SqliteConnection connection)
    {
        var hasStartYearColumn = false;
        using (var pragmaCommand = connection.CreateCommand())
        {
            pragmaCommand.CommandText = "PRAGMA table_info(Events);";
            using var reader = pragmaCommand.ExecuteReader();
            while (reader.Read())
            {
                if (string.Equals(reader.GetString(1), "StartYear", StringComparison.OrdinalIgnoreCase))
                {
                    hasStartYearColumn = true;
                    break;
                }
            }
        }

        if (hasStartYearColumn)
        {
            return;
        }

        using var alterCommand = connection.CreateCommand();
        alterCommand.CommandText = "ALTER TABLE Events ADD COLUMN StartYear INTEGER NULL;";
        alterCommand.ExecuteNonQuery();
    }

    /// <summary>
    /// Collects every existing column name in one pass, then adds each popup column that is
    /// missing; the NOT NULL column needs its DEFAULT 0 so rows that already exist get a value.
    /// </summary>
    private static void EnsurePopupReminderColumns(SqliteConnection connection)
    {
        var columns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using (var pragmaCommand = connection.CreateCommand())
        {
            pragmaCommand.CommandText = "PRAGMA table_info(Events);";
            using var reader = pragmaCommand.ExecuteReader();
            while (reader.Read())
            {
                columns.Add(reader.GetString(1));
            }
        }

        if (!columns.Contains("PopupReminder"))
        {
            using var command = connection.CreateCommand();
            command.CommandText = "ALTER TABLE Events ADD COLUMN PopupReminder INTEGER NOT NULL DEFAULT 0;";
            command.ExecuteNonQuery();
        }

        if (!columns.Contains("LastPopupReminderDate"))
        {
            using var command = connection.CreateCommand();
            command.CommandText = "ALTER TABLE Events ADD COLUMN LastPopupReminderDate TEXT NULL;";
            command.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Returns false without opening anything when the file is missing, because opening a
    /// connection would otherwise create an empty database file at that path.
    /// </summary>
    public static bool VerifyDatabase()
    {
        if (!File.Exists(DatabasePath))
        {
            return false;
        }

        using var connection = new SqliteConnection(ConnectionString);
        connection.Open();

        using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT COUNT(*)
            FROM sqlite_master
            WHERE type = 'table'
              AND name = 'Events';
            """;

        // COUNT(*) on sqlite_master is 1 only when a table named Events exists.
        return Convert.ToInt64(command.ExecuteScalar()) == 1;
    }

    /// <summary>
    /// Returns the new row's Id. Name, type and note are trimmed before storage, and a row added
    /// here has no LastPopupReminderDate until a popup is marked shown.
    /// </summary>
    public static long AddEvent(
        string name,
        string eventType,
        int month,
        int day,
        string note = "",
        int? startYear = null,
        bool popupReminder = false)
    {
        // Runs before any connection is opened, so an invalid date throws without touching the
        // file.
        ValidateEventDate(month, day);

        using var connection = new SqliteConnection(ConnectionString);
        connection.Open();
        // Called with a count of 1 on the same connection, before the insert is attempted.
        LicensingManager.EnsureCanAddRecords(connection, 1);

        using var command = connection.CreateCommand();
        // One batch with two statements: the INSERT returns no rows, so ExecuteScalar yields the
        // value from the SELECT, which is the rowid of the row just inserted on this connection.
        command.CommandText = """
            INSERT INTO Events
                (Name, EventType, Month, Day, StartYear, Note, PopupReminder, CreatedUtc)
            VALUES
                ($name, $eventType, $month, $day, $startYear, $note, $popupReminder, $createdUtc);

            SELECT last_insert_rowid();
            """;

        command.Parameters.AddWithValue("$name", name.Trim());
        command.Parameters.AddWithValue("$eventType", eventType.Trim());
        command.Parameters.AddWithValue("$month", month);
        command.Parameters.AddWithValue("$day", day);
        command.Parameters.AddWithValue("$startYear", startYear.HasValue ? startYear.Value : DBNull.Value);
        command.Parameters.AddWithValue("$note", note.Trim());
        command.Parameters.AddWithValue("$popupReminder", popupReminder ? 1 : 0);
        // Round-trip "O" format keeps the full UTC timestamp as sortable text.
        command.Parameters.AddWithValue("$createdUtc", DateTime.UtcNow.ToString("O"));

        return Convert.ToInt64(command.ExecuteScalar());
    }

    /// <summary>
    /// Inserts a batch as a unit and returns the number of rows written; an empty list returns 0
    /// without opening the database.
    /// </summary>
    public static int AddEvents(IReadOnlyList<(string Name, string EventType, int Month, int Day, string Note, int? StartYear)> events)
    {
        ArgumentNullException.ThrowIfNull(events);

        if (events.Count == 0)
        {
            return 0;
        }

        // Every record is checked before the connection opens, so one bad record rejects the whole
        // batch and nothing is written. The type must match "Birthday" or "Anniversary" exactly,
        // with no trimming or case folding.
        foreach (var evt in events)
        {
            if (string.IsNullOrWhiteSpace(evt.Name))
            {
                throw new ArgumentException("Every imported record requires a name or event name.", nameof(events));
            }

            if (evt.EventType != "Birthday" && evt.EventType != "Anniversary")
            {
                throw new ArgumentException("Every imported record type must be Birthday or Anniversary.", nameof(events));
            }

            ValidateEventDate(evt.Month, evt.Day);
        }

        using var connection = new SqliteConnection(ConnectionString);
        connection.Open();
        // Called once with the whole batch size, not once per row.
        LicensingManager.EnsureCanAddRecords(connection, events.Count);

        // The transaction makes the batch all-or-nothing: a failure on any row rolls back the rows
        // already inserted.
        using var transaction = connection.BeginTransaction();
        try
        {
            var inserted = 0;
            foreach (var evt in events)
            {
                using var command = connection.CreateCommand();
                command.Transaction = transaction;
                // PopupReminder and LastPopupReminderDate are not listed, so imported rows get the
                // table defaults of 0 and NULL.
                command.CommandText = """
                    INSERT INTO Events
                        (Name, EventType, Month, Day, StartYear, Note, CreatedUtc)
                    VALUES
                        ($name, $eventType, $month, $day, $startYear, $note, $createdUtc);
                    """;

                command.Parameters.AddWithValue("$name", evt.Name.Trim());
                command.Parameters.AddWithValue("$eventType", evt.EventType.Trim());
                command.Parameters.AddWithValue("$month", evt.Month);
                command.Parameters.AddWithValue("$day", evt.Day);
                command.Parameters.AddWithValue("$startYear", evt.StartYear.HasValue ? evt.StartYear.Value : DBNull.Value);
                command.Parameters.AddWithValue("$note", evt.Note.Trim());
                command.Parameters.AddWithValue("$createdUtc", DateTime.UtcNow.ToString("O"));
                // ExecuteNonQuery returns 1 for each successful single-row insert, so inserted
                // ends equal to the list's count.
                inserted += command.ExecuteNonQuery();
            }

            transaction.Commit();
            return inserted;
        }
        catch
        {
            transaction.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Loads every row into memory, sorted by month, day and then name, so a list comes out in
    /// calendar order without the year.
    /// </summary>
    public static List<StoredEvent> GetAllEvents()
    {
        var events = new List<StoredEvent>();

        using var connection = new SqliteConnection(ConnectionString);
        connection.Open();

        using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT
                Id,
                Name,
                EventType,
                Month,
                Day,
                StartYear,
                Note,
                PopupReminder,
                LastPopupReminderDate
            FROM Events
            ORDER BY Month, Day, Name;
            """;

        using var reader = command.ExecuteReader();

        while (reader.Read())
        {
            // Reader ordinals follow the SELECT list order; StartYear and LastPopupReminderDate
            // are nullable, so they are checked with IsDBNull before reading.
            events.Add(new StoredEvent
            {
                Id = reader.GetInt64(0),
                Name = reader.GetString(1),
                EventType = reader.GetString(2),
                Month = reader.GetInt32(3),
                Day = reader.GetInt32(4),
                StartYear = reader.IsDBNull(5) ? null : reader.GetInt32(5),
                Note = reader.GetString(6),
                PopupReminder = reader.GetInt32(7) != 0,
                LastPopupReminderDate = reader.IsDBNull(8) ? null : reader.GetString(8)
            });
        }

        return events;
    }

    /// <summary>
    /// Rewrites the editable fields of one row and returns true only when exactly one row matched
    /// the Id; an unknown Id returns false. CreatedUtc and LastPopupReminderDate are left
    /// unchanged.
    /// </summary>
    public static bool UpdateEvent(
        long id,
        string name,
        string eventType,
        int month,
        int day,
        string note = "",
        int? startYear = null,
        bool popupReminder = false)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            throw new ArgumentException("A name or event name is required.", nameof(name));
        }

        // Unlike name and note, eventType is stored as passed, so it must already match one of the
        // two values exactly.
        if (eventType is not "Birthday" and not "Anniversary")
        {
            throw new ArgumentException("Event type must be Birthday or Anniversary.", nameof(eventType));
        }

        ValidateEventDate(month, day);

        using var connection = new SqliteConnection(ConnectionString);
        connection.Open();

        using var command = connection.CreateCommand();
        command.CommandText = """
            UPDATE Events
            SET
                Name = $name,
                EventType = $eventType,
                Month = $month,
                Day = $day,
                StartYear = $startYear,
                Note = $note,
                PopupReminder = $popupReminder
            WHERE Id = $id;
            """;

        command.Parameters.AddWithValue("$name", name.Trim());
        command.Parameters.AddWithValue("$eventType", eventType);
        command.Parameters.AddWithValue("$month", month);
        command.Parameters.AddWithValue("$day", day);
        command.Parameters.AddWithValue("$startYear", startYear.HasValue ? startYear.Value : DBNull.Value);
        command.Parameters.AddWithValue("$note", note.Trim());
        command.Parameters.AddWithValue("$popupReminder", popupReminder ? 1 : 0);
        command.Parameters.AddWithValue("$id", id);

        return command.ExecuteNonQuery() == 1;
    }

    /// <summary>
    /// Changes only the note of one row; returns false when no row has that Id.
    /// </summary>
    public static bool UpdateEventNote(long id, string note)
    {
        using var connection = new SqliteConnection(ConnectionString);
        connection.Open();

        using var command = connection.CreateCommand();
        command.CommandText = """
            UPDATE Events
            SET Note = $note
            WHERE Id = $id;
            """;

        command.Parameters.AddWithValue("$note", note.Trim());
        command.Parameters.AddWithValue("$id", id);

        return command.ExecuteNonQuery() == 1;
    }

    /// <summary>
    /// Changes only month and day; the same date rules as AddEvent apply, and LastPopupReminderDate
    /// is left unchanged.
    /// </summary>
    public static bool UpdateEventDate(long id, int month, int day)
    {
        ValidateEventDate(month, day);

        using var connection = new SqliteConnection(ConnectionString);
        connection.Open();

        using var command = connection.CreateCommand();
        command.CommandText = """
            UPDATE Events
            SET
                Month = $month,
                Day = $day
            WHERE Id = $id;
            """;

        command.Parameters.AddWithValue("$month", month);
        command.Parameters.AddWithValue("$day", day);
        command.Parameters.AddWithValue("$id", id);

        return command.ExecuteNonQuery() == 1;
    }

    /// <summary>
    /// Returns true when a row with that Id existed and was removed.
    /// </summary>
    public static bool DeleteEvent(long id)
    {
        using var connection = new SqliteConnection(ConnectionString);
        connection.Open();

        using var command = connection.CreateCommand();
        command.CommandText = """
            DELETE FROM Events
            WHERE Id = $id;
            """;

        command.Parameters.AddWithValue("$id", id);
        return command.ExecuteNonQuery() == 1;
    }

    /// <summary>
    /// Returns the number of rows removed; the table stays in place. With AUTOINCREMENT, later
    /// inserts do not reuse the deleted Ids.
    /// </summary>
    public static int DeleteAllEvents()
    {
        using var connection = new SqliteConnection(ConnectionString);
        connection.Open();

        using var command = connection.CreateCommand();
        command.CommandText = "DELETE FROM Events;";
        return command.ExecuteNonQuery();
    }

    /// <summary>
    /// Filters in memory after GetAllEvents. An event is due when its reminder is on, its month and
    /// day match the date, and it has not already been marked with that exact date. For example, an
    /// event on the 5th of March last marked a year earlier has a different stored key, so it is
    /// due on this year's 5th of March until MarkPopupReminderShown stores today's key. An event
    /// stored as the 29th of February matches only in years that have that day.
    /// </summary>
    public static List<StoredEvent> GetDuePopupReminders(DateTime date)
    {
        var occurrenceKey = date.ToString("yyyy-MM-dd");
        return GetAllEvents()
            .Where(storedEvent =>
                storedEvent.PopupReminder &&
                storedEvent.Month == date.Month &&
                storedEvent.Day == date.Day &&
                !string.Equals(storedEvent.LastPopupReminderDate, occurrenceKey, StringComparison.Ordinal))
            .ToList();
    }

    /// <summary>
    /// Stores the date in the same "yyyy-MM-dd" form GetDuePopupReminders builds, so the string
    /// comparison there excludes this event for the rest of that day.
    /// </summary>
    public static bool MarkPopupReminderShown(long id, DateTime date)
    {
        using var connection = new SqliteConnection(ConnectionString);
        connection.Open();

        using var command = connection.CreateCommand();
        command.CommandText = """
            UPDATE Events
            SET LastPopupReminderDate = $date
            WHERE Id = $id;
            """;

        command.Parameters.AddWithValue("$date", date.ToString("yyyy-MM-dd"));
        command.Parameters.AddWithValue("$id", id);

        return command.ExecuteNonQuery() == 1;
    }

    /// <summary>
    /// Year 2000 is a leap year, so February allows 29 days. For example, month 2 gives a limit of
    /// 29, so day 29 passes and day 30 throws; month 4 gives a limit of 30.
    /// </summary>
    private static void ValidateEventDate(int month, int day)
    {
        if (month is < 1 or > 12)
        {
            throw new ArgumentOutOfRangeException(nameof(month));
        }

        var daysInMonth = DateTime.DaysInMonth(2000, month);
        if (day < 1 || day > daysInMonth)
        {
            throw new ArgumentOutOfRangeException(nameof(day));
        }
    }

    /// <summary>
    /// Returns true only when every check passes; otherwise it returns false with validationError
    /// set for display and never throws, because any exception is turned into a message.
    /// </summary>
    public static bool ValidateImportDatabase(string? candidatePath, out string validationError)
    {
        validationError = string.Empty;

        if (string.IsNullOrWhiteSpace(candidatePath) || !File.Exists(candidatePath))
        {
            validationError = "The selected database file does not exist.";
            return false;
        }

        try
        {
            // Opened read-only so checking a file cannot change it, and without pooling so no
            // connection keeps the file open for the copy that follows in ImportDatabase.
            var builder = new SqliteConnectionStringBuilder
            {
                DataSource = candidatePath,
                Mode = SqliteOpenMode.ReadOnly,
                Pooling = false
            };

            using var connection = new SqliteConnection(builder.ToString());
            connection.Open();

            using (var integrityCommand = connection.CreateCommand())
            {
                integrityCommand.CommandText = "PRAGMA integrity_check;";
                // integrity_check returns the single text "ok" when no problems are found;
                // anything else is treated as damage.
                var integrity = Convert.ToString(integrityCommand.ExecuteScalar());
                if (!string.Equals(integrity, "ok", StringComparison.OrdinalIgnoreCase))
                {
                    validationError = "The selected file failed SQLite integrity checking.";
                    return false;
                }
            }

            // StartYear and the popup columns are not required, because InitializeDatabase adds
            // them after import.
            var requiredColumns = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "Id",
                "Name",
                "EventType",
                "Month",
                "Day",
                "Note",
                "CreatedUtc"
            };

            using (var pragmaCommand = connection.CreateCommand())
            {
                pragmaCommand.CommandText = "PRAGMA table_info(Events);";
                using var reader = pragmaCommand.ExecuteReader();
                while (reader.Read())
                {
                    requiredColumns.Remove(reader.GetString(1));
                }
            }

            if (requiredColumns.Count > 0)
            {
                validationError = "The selected file is not a compatible VELSANOR database.";
                return false;
            }

            using (var dateCommand = connection.CreateCommand())
            {
                // Applies the same day limits as ValidateEventDate, including 29 for February, and
                // also rejects values stored as text or other non-integer types. LIMIT 1 stops at
                // the first bad row so its Id can be reported.
                dateCommand.CommandText = """
                    SELECT Id, Month, Day
                    FROM Events
                    WHERE Month IS NULL OR Day IS NULL
                       OR typeof(Month) != 'integer' OR typeof(Day) != 'integer'
                       OR Month NOT BETWEEN 1 AND 12
                       OR Day NOT BETWEEN 1 AND
                          CASE Month
                              WHEN 2 THEN 29
                              WHEN 4 THEN 30
                              WHEN 6 THEN 30
                              WHEN 9 THEN 30
                              WHEN 11 THEN 30
                              ELSE 31
                          END
                    LIMIT 1;
                    """;

                using var reader = dateCommand.ExecuteReader();
                if (reader.Read())
                {
                    validationError = $"The selected database contains an invalid event date (record ID {reader.GetValue(0)}). " +
                        "No records have been imported. Please correct the source database before trying again.";
                    return false;
                }
            }

            // This call sets validationError itself when it returns false, so the message from
            // LicensingManager is passed through unchanged.
            if (!LicensingManager.ValidateReplacementDatabase(connection, out validationError))
            {
                return false;
            }

            return true;
        }
        catch (Exception ex)
        {
            validationError = $"The selected file could not be validated as a VELSANOR database.\n\n{ex.Message}";
            return false;
        }
    }

    /// <summary>
    /// Throws InvalidDataException with the validation message before any file is touched if the
    /// source fails ValidateImportDatabase.
    /// </summary>
    public static void ImportDatabase(string? sourcePath)
    {
        if (!ValidateImportDatabase(sourcePath, out var validationError))
        {
            throw new InvalidDataException(validationError);
        }

        Directory.CreateDirectory(DataFolder);
        // A fresh Guid in "N" form (32 hex digits, no hyphens) gives a backup name that does not
        // collide with an earlier file in the folder.
        var backupPath = Path.Combine(DataFolder, $"VELSANOR_import_rollback_{Guid.NewGuid():N}.db");

        var destinationExisted = File.Exists(DatabasePath);
        try
        {
            if (destinationExisted)
            {
                File.Copy(DatabasePath, backupPath, overwrite: true);
            }

            // The null-forgiving operator holds because validation already returned false for a
            // null or blank path.
            File.Copy(sourcePath!, DatabasePath, overwrite: true);
            // Adds any StartYear or popup columns the imported file lacks, then confirms the
            // Events table is present.
            InitializeDatabase();
            if (!VerifyDatabase())
            {
                throw new InvalidDataException("The imported database could not be verified after installation.");
            }
        }
        catch
        {
            // On failure, an old database is restored from the backup; if there was none before,
            // the partly installed file is deleted so no half-imported database remains.
            if (destinationExisted && File.Exists(backupPath))
            {
                File.Copy(backupPath, DatabasePath, overwrite: true);
            }
            else if (!destinationExisted && File.Exists(DatabasePath))
            {
                File.Delete(DatabasePath);
            }

            throw;
        }
        finally
        {
            // Runs on both success and failure, so the backup copy is always removed once the
            // import finishes.
            if (File.Exists(backupPath))
            {
                File.Delete(backupPath);
            }
        }
    }

    /// <summary>
    /// Exposes the fixed database file path inside DataFolder.
    /// </summary>
    public static string GetDatabasePath()
    {
        return DatabasePath;
    }
}
