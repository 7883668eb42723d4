using System.Globalization;
using System.IO;
using ClosedXML.Excel;

namespace VELSANOR;

/// <summary>
/// Reads the records of an import workbook for DatabaseManager.AddEvents. The first worksheet's
/// row 1 holds headings; from row 2 the columns are Name | Type | Month | Day | Birth / Start Year
/// | Note. The name, type and date rules stay AddEvents' own.
/// </summary>
internal static class ExcelImportService
{
    public static List<(string Name, string EventType, int Month, int Day, string Note, int? StartYear)> ReadEvents(string path)
    {
        var events = new List<(string Name, string EventType, int Month, int Day, string Note, int? StartYear)>();

        using var workbook = new XLWorkbook(path);
        var worksheet = workbook.Worksheet(1);
        int lastRow = worksheet.LastRowUsed()?.RowNumber() ?? 1;

        for (int rowNumber = 2; rowNumber <= lastRow; rowNumber++)
        {
            var row = worksheet.Row(rowNumber);
            // A wholly blank row, such as a gap between records, is skipped.
            if (Enumerable.Range(1, 6).All(column => string.IsNullOrWhiteSpace(row.Cell(column).GetString())))
            {
                continue;
            }

            events.Add((
                row.Cell(1).GetString(),
                row.Cell(2).GetString(),
                ReadWholeNumber(row.Cell(3), rowNumber, "Month") ?? throw NotAWholeNumber(rowNumber, "Month"),
                ReadWholeNumber(row.Cell(4), rowNumber, "Day") ?? throw NotAWholeNumber(rowNumber, "Day"),
                row.Cell(6).GetString(),
                ReadWholeNumber(row.Cell(5), rowNumber, "Birth / Start Year")));
        }

        return events;
    }

    /// <summary>
    /// A blank cell gives null; a number cell or text that is not a whole number throws.
    /// </summary>
    private static int? ReadWholeNumber(IXLCell cell, int rowNumber, string columnName)
    {
        if (cell.Value.IsNumber)
        {
            double number = cell.Value.GetNumber();
            if (number == Math.Floor(number) && number >= int.MinValue && number <= int.MaxValue)
            {
                return (int)number;
            }

            throw NotAWholeNumber(rowNumber, columnName);
        }

        string text = cell.GetString().Trim();
        if (text.Length == 0)
        {
            return null;
        }

        return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsed)
            ? parsed
            : throw NotAWholeNumber(rowNumber, columnName);
    }

    private static InvalidDataException NotAWholeNumber(int rowNumber, string columnName)
    {
        return new InvalidDataException($"Row {rowNumber} of the workbook: {columnName} must be a whole number. No records have been imported.");
    }
}
