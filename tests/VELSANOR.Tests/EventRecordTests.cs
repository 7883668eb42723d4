/*
 * Tests for adding, listing, editing, deleting and counting event records through DatabaseManager.
 * Each test derives from DatabaseTest and expects to start with an empty store and no licence:
 * single-record assertions and the trial count of thirty rely on that. Together the tests pin down
 * the list order, the validation an edit must pass, the false results for unknown ids, and the
 * trial cap on new records.
 */
using Xunit;

namespace VELSANOR.Tests;

public class EventRecordTests : DatabaseTest
{
    [Fact]
    public void AddedEventsAreListedByMonthDayAndName()
    {
        DatabaseManager.AddEvent("Zoe", "Birthday", 3, 5, "cake", 1990, popupReminder: true);
        DatabaseManager.AddEvent("Adam", "Anniversary", 3, 5);
        DatabaseManager.AddEvent("Mia", "Birthday", 1, 20);

        var events = DatabaseManager.GetAllEvents();

        // The list is sorted by month, then day, then name: Mia (1/20) comes first, and Adam sorts
        // before Zoe because both fall on 3/5.
        Assert.Equal(new[] { "Mia", "Adam", "Zoe" }, events.Select(item => item.Name));
        // Index 2 is Zoe only because of the name tie-break on 3/5.
        var zoe = events[2];
        Assert.Equal(("Birthday", 3, 5, 1990, "cake", true), (zoe.EventType, zoe.Month, zoe.Day, zoe.StartYear, zoe.Note, zoe.PopupReminder));
    }

    [Fact]
    public void EditChangesTheRecordAndKeepsItsLastReminderDate()
    {
        var id = DatabaseManager.AddEvent("Ann", "Birthday", 6, 1, popupReminder: true);
        // This sets a last reminder date that the edit below must leave alone.
        DatabaseManager.MarkPopupReminderShown(id, new DateTime(2026, 6, 1));

        // February 29 counts as a valid day for an edit.
        Assert.True(DatabaseManager.UpdateEvent(id, "Ann and Bob", "Anniversary", 2, 29, "wedding", 2001, popupReminder: true));

        var edited = Assert.Single(DatabaseManager.GetAllEvents());
        Assert.Equal(("Ann and Bob", "Anniversary", 2, 29, 2001, "wedding"), (edited.Name, edited.EventType, edited.Month, edited.Day, edited.StartYear, edited.Note));
        // The date is read back as text in year-month-day form, unchanged by the edit.
        Assert.Equal("2026-06-01", edited.LastPopupReminderDate);
    }

    /// <summary>
    /// The three cases are a blank name, an event type that is not accepted, and a day that does
    /// not exist (February 30). ThrowsAny also accepts subclasses of ArgumentException.
    /// </summary>
    [Theory]
    [InlineData(" ", "Birthday", 6, 1)]
    [InlineData("Ann", "Wedding", 6, 1)]
    [InlineData("Ann", "Birthday", 2, 30)]
    public void EditRefusesAnInvalidRecord(string name, string eventType, int month, int day)
    {
        var id = DatabaseManager.AddEvent("Ann", "Birthday", 6, 1);

        Assert.ThrowsAny<ArgumentException>(() => DatabaseManager.UpdateEvent(id, name, eventType, month, day));

        // A refused edit must leave the stored record exactly as it was.
        Assert.Equal(("Ann", 6, 1), DatabaseManager.GetAllEvents().Select(item => (item.Name, item.Month, item.Day)).Single());
    }

    [Fact]
    public void EditOfAnUnknownRecordReportsNotFound()
    {
        var id = DatabaseManager.AddEvent("Ann", "Birthday", 6, 1);

        // An id that matches no row gives false instead of an exception.
        Assert.False(DatabaseManager.UpdateEvent(id + 1, "Bob", "Birthday", 6, 2));
    }

    [Fact]
    public void DeleteRemovesTheRecordOnce()
    {
        var id = DatabaseManager.AddEvent("Ann", "Birthday", 6, 1);

        Assert.True(DatabaseManager.DeleteEvent(id));
        // A second delete of the same id finds nothing and reports false.
        Assert.False(DatabaseManager.DeleteEvent(id));
        Assert.Empty(DatabaseManager.GetAllEvents());
    }

    [Fact]
    public void TheTrialAllowsThirtyRecordsUntilLicensed()
    {
        // These 29 records plus the one on the next line fill the trial to exactly 30.
        AddBirthdays(29);
        DatabaseManager.AddEvent("Thirtieth", "Birthday", 2, 2);

        var refused = Assert.Throws<InvalidOperationException>(() => DatabaseManager.AddEvent("Thirty-first", "Birthday", 2, 3));
        Assert.Contains("30 of the maximum 30 records", refused.Message);
        Assert.Contains("0 trial slots remain", refused.Message);
        // The refused add must not have stored anything, so the count stays at 30.
        Assert.Equal(30, DatabaseManager.GetAllEvents().Count);

        // A licence lifts the cap, so the same add that failed now succeeds.
        LicensingManager.SetLicensedState(true, VELSANORLicenseSource.DorveTraCommercial);
        DatabaseManager.AddEvent("Thirty-first", "Birthday", 2, 3);
        Assert.Equal(31, DatabaseManager.GetAllEvents().Count);
    }
}
