/*
 * Tests DatabaseManager's whole-file operations: importing a database file, importing an Excel
 * workbook, and deleting all records. The helpers build their inputs in TestDataFolder.Root as an
 * SQLite file with a chosen table layout and rows, a plain text file, or a workbook with a heading
 * row. Each refused import is checked for its message and for the current records being left as
 * they were. The workbook cases check that a bad record, or a batch that goes over the trial
 * limit, writes nothing.
 */
using System.IO;
using ClosedXML.Excel;
using Microsoft.Data.Sqlite;
using Xunit;

namespace VELSANOR.Tests;

public class BulkRecordTests : DatabaseTest
{
    /// <summary>
    /// Has no StartYear, PopupReminder or LastPopupReminderDate columns, which the first test
    /// expects the import to add.
    /// </summary>
    private const string OlderLayout = """
        CREATE TABLE Events (
            Id INTEGER PRIMARY KEY AUTOINCREMENT, Name TEXT NOT NULL, EventType TEXT NOT NULL,
            Month INTEGER NOT NULL, Day INTEGER NOT NULL, Note TEXT NOT NULL DEFAULT '', CreatedUtc TEXT NOT NULL);
        """;

    [Fact]
    public void ImportingAnOlderDatabaseReplacesTheRecordsAndAddsTheNewerColumns()
    {
        // This record is in the current database, and the import must replace it.
        DatabaseManager.AddEvent("Current", "Birthday", 1, 1);
        var path = MakeDatabase(OlderLayout, ("Ann", 4, 30), ("Bob", 12, 31));

        DatabaseManager.ImportDatabase(path);

        // GetAllEvents reads StartYear, PopupReminder and LastPopupReminderDate, so it fails
        // unless the import added them.
        Assert.Equal(new[] { ("Ann", 4, 30), ("Bob", 12, 31) }, DatabaseManager.GetAllEvents().Select(item => (item.Name, item.Month, item.Day)));
        // Adding with a start year and a pop-up reminder shows that the newer columns exist and
        // keep their values after the import.
        var id = DatabaseManager.AddEvent("Cleo", "Birthday", 3, 3, startYear: 2000, popupReminder: true);
        Assert.Contains(DatabaseManager.GetAllEvents(), item => item.Id == id && item.StartYear == 2000 && item.PopupReminder);
    }

    /// <summary>
    /// Each case name picks an input in the switch below, and the second value is a fragment of the
    /// expected message.
    /// </summary>
    public static TheoryData<string, string> RefusedDatabases => new()
    {
        { "missing", "does not exist" },
        { "not SQLite", "could not be validated" },
        { "no Note column", "not a compatible VELSANOR database" },
        { "31 April", "invalid event date" },
        { "31 records", "contains 31 records" }
    };

    [Theory]
    [MemberData(nameof(RefusedDatabases))]
    public void ARefusedDatabaseLeavesTheCurrentOneUnchanged(string candidate, string expectedMessage)
    {
        DatabaseManager.AddEvent("Current", "Birthday", 1, 1);
        // 31 April fails the date check; 31 rows is over the trial limit, as the workbook test
        // below shows, where 29 stored records leave only 1 slot.
        var path = candidate switch
        {
            "missing" => Path.Combine(TestDataFolder.Root, "missing.db"),
            "not SQLite" => WriteText("not-sqlite.db", "This is not a database."),
            "no Note column" => MakeDatabase("CREATE TABLE Events (Id INTEGER PRIMARY KEY, Name TEXT, EventType TEXT, Month INTEGER, Day INTEGER, CreatedUtc TEXT);"),
            "31 April" => MakeDatabase(OlderLayout, ("Ann", 4, 31)),
            _ => MakeDatabase(OlderLayout, Enumerable.Range(1, 31).Select(day => ($"Person {day}", 1, day)).ToArray())
        };

        var refused = Assert.Throws<InvalidDataException>(() => DatabaseManager.ImportDatabase(path));

        Assert.Contains(expectedMessage, refused.Message);
        // A single record still named Current shows that nothing was replaced.
        Assert.Equal("Current", Assert.Single(DatabaseManager.GetAllEvents()).Name);
    }

    [Fact]
    public void AWorkbookIsImportedWhole()
    {
        // The all-blank middle row is skipped, and the third row's month and day, given as text,
        // are still read as numbers, so 2 records are imported.
        var path = MakeWorkbook(
            new object?[] { "Ann", "Birthday", 4, 30, 1990, "Cake" },
            new object?[] { null, null, null, null, null, null },
            new object?[] { "Bob and Cleo", "Anniversary", "2", "29", null, null });

        var imported = DatabaseManager.AddEvents(ExcelImportService.ReadEvents(path));

        Assert.Equal(2, imported);
        // The expected order puts the February record first, though it was added second; a blank
        // year reads back as null and a blank note as empty.
        Assert.Equal(
            new[] { ("Bob and Cleo", "Anniversary", 2, 29, (int?)null, ""), ("Ann", "Birthday", 4, 30, 1990, "Cake") },
            DatabaseManager.GetAllEvents().Select(item => (item.Name, item.EventType, item.Month, item.Day, item.StartYear, item.Note)));
    }

    [Fact]
    public void AWorkbookWithABadTypeOrTooManyRecordsWritesNothing()
    {
        var badType = MakeWorkbook(new object?[] { "Ann", "Birthday", 1, 2, null, null }, new object?[] { "Bob", "Wedding", 1, 3, null, null });
        // Wedding is not an accepted type, so the whole call throws and even Ann's valid row is
        // not stored.
        Assert.Throws<ArgumentException>(() => DatabaseManager.AddEvents(ExcelImportService.ReadEvents(badType)));
        Assert.Empty(DatabaseManager.GetAllEvents());

        // 29 stored records leave one slot, so a two-record workbook is refused without adding the
        // one record that would fit.
        AddBirthdays(29);
        var twoMore = MakeWorkbook(new object?[] { "Ann", "Birthday", 1, 2, null, null }, new object?[] { "Bob", "Birthday", 1, 3, null, null });
        var refused = Assert.Throws<InvalidOperationException>(() => DatabaseManager.AddEvents(ExcelImportService.ReadEvents(twoMore)));
        Assert.Contains("1 trial slot remain", refused.Message);
        Assert.Equal(29, DatabaseManager.GetAllEvents().Count);
    }

    [Fact]
    public void AMonthThatIsNotANumberNamesItsRow()
    {
        // Bob is the second data row, which is sheet row 3 because row 1 holds the headings.
        var path = MakeWorkbook(new object?[] { "Ann", "Birthday", 1, 2, null, null }, new object?[] { "Bob", "Birthday", "March", 3, null, null });

        var refused = Assert.Throws<InvalidDataException>(() => ExcelImportService.ReadEvents(path));

        Assert.Contains("Row 3", refused.Message);
        Assert.Contains("Month", refused.Message);
    }

    [Fact]
    public void DeleteAllReportsHowManyWereRemoved()
    {
        AddBirthdays(3);

        Assert.Equal(3, DatabaseManager.DeleteAllEvents());
        // A second delete on an empty table reports 0 rather than failing.
        Assert.Equal(0, DatabaseManager.DeleteAllEvents());
    }

    private static string MakeDatabase(string createTable, params (string Name, int Month, int Day)[] rows)
    {
        // A new name for each call keeps the databases of different tests apart.
        var path = Path.Combine(TestDataFolder.Root, Guid.NewGuid().ToString("N") + ".db");
        // Pooling is off, so no pooled connection keeps the file open once this method's
        // connection is disposed.
        using var connection = new SqliteConnection($"Data Source={path};Pooling=False");
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = createTable;
        command.ExecuteNonQuery();

        // One transaction for all rows, as a program that writes a whole file at once would.
        using var transaction = connection.BeginTransaction();
        command.Transaction = transaction;
        foreach (var row in rows)
        {
            command.CommandText = "INSERT INTO Events (Name, EventType, Month, Day, Note, CreatedUtc) VALUES ($name, 'Birthday', $month, $day, '', '2026-01-01');";
            // The command is reused for every row, so its parameters are cleared each time.
            command.Parameters.Clear();
            command.Parameters.AddWithValue("$name", row.Name);
            command.Parameters.AddWithValue("$month", row.Month);
            command.Parameters.AddWithValue("$day", row.Day);
            command.ExecuteNonQuery();
        }

        transaction.Commit();
        return path;
    }

    private static string WriteText(string fileName, string text)
    {
        var path = Path.Combine(TestDataFolder.Root, fileName);
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>
    /// Headings in row 1, then one row per array: Name, Type, Month, Day, Birth / Start Year, Note.
    /// </summary>
    private static string MakeWorkbook(params object?[][] rows)
    {
        var path = Path.Combine(TestDataFolder.Root, Guid.NewGuid().ToString("N") + ".xlsx");
        using var workbook = new XLWorkbook();
        var worksheet = workbook.Worksheets.Add("Records");
        // InsertData with a single inner array writes the headings across row 1.
        worksheet.Cell(1, 1).InsertData(new[] { new[] { "Name", "Type", "Month", "Day", "Birth / Start Year", "Note" } });
        for (var row = 0; row < rows.Length; row++)
        {
            for (var column = 0; column < rows[row].Length; column++)
            {
                // Data rows start at sheet row 2; ints and strings are written as they are, and
                // null becomes a blank cell.
                worksheet.Cell(row + 2, column + 1).Value = rows[row][column] switch
                {
                    int number => number,
                    string text => text,
                    _ => Blank.Value
                };
            }
        }

        workbook.SaveAs(path);
        return path;
    }
}
