using ClosedXML.Excel;

namespace VELSANOR;

/// <summary>
/// Builds the occurrences of a report period and writes them to an Excel workbook with the same
/// title, period line and columns as the printed report.
/// </summary>
internal static class ExcelExportService
{
    private static readonly string[] Headings = { "Date", "Name / Event", "Type", "Years", "Birth / Start Year", "Note" };

    /// <summary>
    /// One occurrence per event for each year whose date of it falls in the period, both ends
    /// included. A 29 February event occurs in leap years only, and a date that never exists in none.
    /// Years is that year less StartYear, and null for a later or unknown start year.
    /// </summary>
    public static List<ExcelExportOccurrence> BuildOccurrences(IEnumerable<StoredEvent> events, DateTime startDate, DateTime endDate)
    {
        var occurrences = new List<ExcelExportOccurrence>();

        foreach (var storedEvent in events)
        {
            for (int year = startDate.Year; year <= endDate.Year; year++)
            {
                if (storedEvent.Month is < 1 or > 12 || storedEvent.Day < 1 || storedEvent.Day > DateTime.DaysInMonth(year, storedEvent.Month))
                {
                    continue;
                }

                var date = new DateTime(year, storedEvent.Month, storedEvent.Day);
                if (date < startDate.Date || date > endDate.Date)
                {
                    continue;
                }

                occurrences.Add(new ExcelExportOccurrence
                {
                    Date = date,
                    Name = storedEvent.Name,
                    EventType = storedEvent.EventType,
                    Years = storedEvent.StartYear <= year ? year - storedEvent.StartYear : null,
                    StartYear = storedEvent.StartYear,
                    Note = storedEvent.Note
                });
            }
        }

        return occurrences
            .OrderBy(occurrence => occurrence.Date)
            .ThenBy(occurrence => occurrence.Name)
            .ToList();
    }

    /// <summary>
    /// Writes one worksheet: the title in A1, the period in A2, headings in row 4 and one row per
    /// occurrence from row 5. A missing number is left blank.
    /// </summary>
    public static void Export(string path, string selectionDescription, IReadOnlyList<ExcelExportOccurrence> occurrences)
    {
        using var workbook = new XLWorkbook();
        var worksheet = workbook.Worksheets.Add("VELSANOR Report");

        worksheet.Cell(1, 1).Value = "VELSANOR - Birthday & Anniversary Tracker";
        worksheet.Cell(1, 1).Style.Font.Bold = true;
        worksheet.Cell(2, 1).Value = "Report period: " + selectionDescription;

        for (int column = 0; column < Headings.Length; column++)
        {
            worksheet.Cell(4, column + 1).Value = Headings[column];
        }

        worksheet.Row(4).Style.Font.Bold = true;

        for (int index = 0; index < occurrences.Count; index++)
        {
            var occurrence = occurrences[index];
            var row = worksheet.Row(index + 5);

            row.Cell(1).Value = occurrence.Date;
            row.Cell(1).Style.DateFormat.Format = "mmm d, yyyy";
            row.Cell(2).Value = occurrence.Name;
            row.Cell(3).Value = occurrence.EventType;
            if (occurrence.Years is int years)
            {
                row.Cell(4).Value = years;
            }

            if (occurrence.StartYear is int startYear)
            {
                row.Cell(5).Value = startYear;
            }

            row.Cell(6).Value = occurrence.Note;
        }

        workbook.SaveAs(path);
    }
}
