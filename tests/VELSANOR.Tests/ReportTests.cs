/*
 * Tests for ExcelExportService on in-memory StoredEvent values, with no database involved.
 * BuildOccurrences turns each event's month and day into the dates that fall within a period,
 * including both ends. It drops dates that do not exist, counts years from the start year, and
 * sorts by date and then name. Export writes those occurrences to a worksheet, and the last test
 * reads the file back with ClosedXML to check the title, period, header row and data cells.
 */
using System.IO;
using ClosedXML.Excel;
using Xunit;

namespace VELSANOR.Tests;

public class ReportTests
{
    /// <summary>
    /// By default an event is a Birthday with no start year and an empty note.
    /// </summary>
    private static StoredEvent Event(string name, int month, int day, int? startYear = null, string eventType = "Birthday", string note = "")
    {
        return new StoredEvent { Name = name, EventType = eventType, Month = month, Day = day, StartYear = startYear, Note = note };
    }

    [Theory]
    [InlineData(2024, true)]
    [InlineData(2025, false)]
    public void TwentyNinthOfFebruaryOccursInLeapYearsOnly(int year, bool expected)
    {
        // A whole-year period yields one occurrence on February 29 in 2024 and none in 2025.
        var occurrences = ExcelExportService.BuildOccurrences(
            new[] { Event("Leap", 2, 29) },
            new DateTime(year, 1, 1),
            new DateTime(year, 12, 31));

        Assert.Equal(expected ? 1 : 0, occurrences.Count);
        Assert.All(occurrences, occurrence => Assert.Equal((2, 29), (occurrence.Date.Month, occurrence.Date.Day)));
    }

    [Fact]
    public void AnEventWhoseDateNeverExistsIsLeftOutOfTheReport()
    {
        // Month 13 and day 0 can never form a date, so they are left out without an exception.
        var occurrences = ExcelExportService.BuildOccurrences(
            new[] { Event("Month 13", 13, 1), Event("Day 0", 3, 0), Event("Real", 3, 1) },
            new DateTime(2026, 1, 1),
            new DateTime(2026, 12, 31));

        Assert.Equal(new[] { "Real" }, occurrences.Select(occurrence => occurrence.Name));
    }

    [Fact]
    public void YearsAreCountedFromTheStartYear()
    {
        // Years is the occurrence year minus the start year: 2026 - 1990 = 36, and 2026 - 2026 =
        // 0. A start year after the occurrence, or no start year, gives null. StartYear is passed
        // through unchanged in every case.
        var occurrences = ExcelExportService.BuildOccurrences(
            new[] { Event("Older", 5, 1, 1990), Event("Newborn", 5, 2, 2026), Event("Future", 5, 3, 2030), Event("Unknown", 5, 4) },
            new DateTime(2026, 1, 1),
            new DateTime(2026, 12, 31));

        Assert.Equal(new int?[] { 36, 0, null, null }, occurrences.Select(occurrence => occurrence.Years));
        Assert.Equal(new int?[] { 1990, 2026, 2030, null }, occurrences.Select(occurrence => occurrence.StartYear));
    }

    [Fact]
    public void APeriodAcrossNewYearListsDecemberFirstAndIncludesBothEnds()
    {
        // The period runs from 2026-12-20 to 2027-01-10. December events get 2026 and January
        // events get 2027, so December sorts first. Before (12/19) and After (1/11) fall just
        // outside the ends. Al sorts before Bea on the shared date because of the name tie-break.
        var occurrences = ExcelExportService.BuildOccurrences(
            new[] { Event("January end", 1, 10), Event("Before", 12, 19), Event("December start", 12, 20), Event("After", 1, 11), Event("Bea", 12, 25), Event("Al", 12, 25) },
            new DateTime(2026, 12, 20),
            new DateTime(2027, 1, 10));

        Assert.Equal(
            new[] { ("December start", new DateTime(2026, 12, 20)), ("Al", new DateTime(2026, 12, 25)), ("Bea", new DateTime(2026, 12, 25)), ("January end", new DateTime(2027, 1, 10)) },
            occurrences.Select(occurrence => (occurrence.Name, occurrence.Date)));
    }

    [Fact]
    public void TheExportedWorkbookHoldsTheReport()
    {
        // The workbook is written under TestDataFolder.Root.
        var path = Path.Combine(TestDataFolder.Root, "report.xlsx");
        var occurrences = ExcelExportService.BuildOccurrences(
            new[] { Event("Ann and Bob", 6, 14, 2001, "Anniversary", "Silver soon"), Event("Cleo", 6, 20) },
            new DateTime(2026, 6, 1),
            new DateTime(2026, 6, 30));

        // The label text is printed as given, after a "Report period: " prefix.
        ExcelExportService.Export(path, "June 2026", occurrences);

        using var workbook = new XLWorkbook(path);
        var worksheet = workbook.Worksheet("VELSANOR Report");
        // The layout is a title in A1, the period in A2, headers in row 4, and data from row 5 on.
        Assert.Equal("VELSANOR - Birthday & Anniversary Tracker", worksheet.Cell("A1").GetString());
        Assert.Equal("Report period: June 2026", worksheet.Cell("A2").GetString());
        Assert.Equal(
            new[] { "Date", "Name / Event", "Type", "Years", "Birth / Start Year", "Note" },
            Enumerable.Range(1, 6).Select(column => worksheet.Cell(4, column).GetString()));

        // The date is stored as a real date value, not as text.
        Assert.Equal(new DateTime(2026, 6, 14), worksheet.Cell("A5").GetDateTime());
        // Years is numeric: 2026 - 2001 = 25.
        Assert.Equal(("Ann and Bob", "Anniversary", 25.0, 2001.0, "Silver soon"),
            (worksheet.Cell("B5").GetString(), worksheet.Cell("C5").GetString(), worksheet.Cell("D5").GetDouble(), worksheet.Cell("E5").GetDouble(), worksheet.Cell("F5").GetString()));
        // Cleo has no start year, so both the Years cell and the start year cell stay blank.
        Assert.True(worksheet.Cell("D6").IsEmpty());
        Assert.True(worksheet.Cell("E6").IsEmpty());
        // A blank A7 shows that exactly two data rows were written.
        Assert.True(worksheet.Cell("A7").IsEmpty());
    }
}
