/*
 * Tests for which events GetDuePopupReminders returns for a given date. An event is due only when
 * its popup flag is set, its month and day match the date, and no reminder has been marked as
 * shown for that date. Marking a reminder shown with MarkPopupReminderShown suppresses it for the
 * rest of that day only.
 */
using Xunit;

namespace VELSANOR.Tests;

public class PopupReminderTests : DatabaseTest
{
    /// <summary>
    /// This reduces the due reminders to their ids so they can be compared with the ids that
    /// AddEvent returned.
    /// </summary>
    private static long[] DueOn(DateTime date)
    {
        return DatabaseManager.GetDuePopupReminders(date).Select(item => item.Id).ToArray();
    }

    [Fact]
    public void AReminderIsDueOnceADayAndAgainTheNextYear()
    {
        var today = new DateTime(2026, 12, 15);
        var id = DatabaseManager.AddEvent("Ann", "Birthday", 12, 15, popupReminder: true);

        Assert.Equal(new[] { id }, DueOn(today));

        // Once the reminder is marked shown on this date, the same date returns nothing, but the
        // same day a year later is due again.
        DatabaseManager.MarkPopupReminderShown(id, today);

        Assert.Empty(DueOn(today));
        Assert.Equal(new[] { id }, DueOn(today.AddYears(1)));
    }

    [Fact]
    public void OnlyFlaggedEventsOnThatDayAreDue()
    {
        var due = DatabaseManager.AddEvent("Flagged", "Birthday", 12, 15, popupReminder: true);
        DatabaseManager.AddEvent("Not flagged", "Birthday", 12, 15);
        // Of the three events, only the first has both the flag set and the matching day.
        DatabaseManager.AddEvent("Other day", "Anniversary", 12, 16, popupReminder: true);

        Assert.Equal(new[] { due }, DueOn(new DateTime(2026, 12, 15)));
    }

    [Fact]
    public void ATwentyNinthOfFebruaryReminderIsDueInLeapYearsOnly()
    {
        var id = DatabaseManager.AddEvent("Leap", "Birthday", 2, 29, popupReminder: true);

        Assert.Equal(new[] { id }, DueOn(new DateTime(2028, 2, 29)));
        // In a common year a February 29 event is not moved to February 28 or March 1. It simply
        // does not come up.
        Assert.Empty(DueOn(new DateTime(2027, 2, 28)));
        Assert.Empty(DueOn(new DateTime(2027, 3, 1)));
    }
}
