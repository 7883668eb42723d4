/*
 * Turns a list of event occurrences, or a calendar month, into a landscape printable document. The
 * user sees it first in a preview window and prints it from there. Print and PrintCalendar build a
 * paginator at the default page size and open it in ReportPrintPreviewWindow as a modal dialog.
 * PrintFromPreview and PrintCalendarFromPreview ask for a printer and rebuild the paginator at
 * that printer's printable area. Every builder treats the page size the same way: an unusable
 * dimension falls back to its default, and a portrait size is swapped to landscape.
 */
using System;
using System.Collections.Generic;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace VELSANOR;

internal static class PrintReportService
{
    /// <summary>
    /// Fallback landscape page size in WPF device-independent units (1/96 inch). It is used for the
    /// preview and whenever a printer reports an unusable printable area.
    /// </summary>
    internal const double DefaultPageWidth = 1050;
    internal const double DefaultPageHeight = 720;

    public static void Print(Window owner, string selectionDescription, IReadOnlyList<ExcelExportOccurrence> occurrences)
    {
        // The preview is built at the default size because no printer has been chosen yet.
        var paginator = BuildPaginatedReport(
            selectionDescription,
            occurrences,
            DefaultPageWidth,
            DefaultPageHeight);

        var previewWindow = new ReportPrintPreviewWindow(selectionDescription, occurrences, paginator)
        {
            Owner = owner
        };

        // ShowDialog blocks until the preview closes, so Print returns only once the user is done
        // with it.
        previewWindow.ShowDialog();
    }

    internal static void PrintFromPreview(Window owner, string selectionDescription, IReadOnlyList<ExcelExportOccurrence> occurrences)
    {
        var dialog = new PrintDialog();
        // Landscape is set before the dialog opens so that it starts with that orientation
        // selected.
        ApplyLandscapeOrientation(dialog);

        // ShowDialog returns a nullable bool, and anything but true ends here without printing.
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        // Applied again after the dialog closes, because the user may have changed printer or
        // orientation. This forces landscape before the printable area is read.
        ApplyLandscapeOrientation(dialog);

        // The paginator is rebuilt from the chosen printer's printable area rather than reusing
        // the preview's default-sized one, so rows are split to fit that page.
        var paginator = BuildPaginatedReport(
            selectionDescription,
            occurrences,
            dialog.PrintableAreaWidth,
            dialog.PrintableAreaHeight);

        // The second argument is the job description shown in the print queue.
        dialog.PrintDocument(paginator, "VELSANOR - " + selectionDescription);
    }

    public static void PrintCalendar(Window owner, DateTime displayedMonth, IReadOnlyList<StoredEvent> events)
    {
        // The calendar preview follows the same flow as Print, using the calendar paginator at the
        // default size.
        var paginator = BuildCalendarPaginator(
            displayedMonth,
            events,
            DefaultPageWidth,
            DefaultPageHeight);

        var previewWindow = new ReportPrintPreviewWindow(displayedMonth, events, paginator)
        {
            Owner = owner
        };

        previewWindow.ShowDialog();
    }

    internal static void PrintCalendarFromPreview(Window owner, DateTime displayedMonth, IReadOnlyList<StoredEvent> events)
    {
        var dialog = new PrintDialog();
        ApplyLandscapeOrientation(dialog);

        if (dialog.ShowDialog() != true)
        {
            return;
        }

        ApplyLandscapeOrientation(dialog);

        var paginator = BuildCalendarPaginator(
            displayedMonth,
            events,
            dialog.PrintableAreaWidth,
            dialog.PrintableAreaHeight);

        // The format gives the month's full name and four-digit year in the current culture, for
        // example "VELSANOR Calendar - March 2025".
        dialog.PrintDocument(paginator, $"VELSANOR Calendar - {displayedMonth:MMMM yyyy}");
    }

    private static DocumentPaginator BuildCalendarPaginator(DateTime displayedMonth, IReadOnlyList<StoredEvent> events, double printableWidth, double printableHeight)
    {
        // Width and height are checked separately, so only the unusable one is replaced by its
        // default.
        double usableWidth = IsUsableDimension(printableWidth)
            ? printableWidth
            : DefaultPageWidth;

        double usableHeight = IsUsableDimension(printableHeight)
            ? printableHeight
            : DefaultPageHeight;

        // Swapping keeps width as the larger side, for example 816 by 1056 becomes 1056 by 816.
        if (usableWidth < usableHeight)
        {
            (usableWidth, usableHeight) = (usableHeight, usableWidth);
        }

        return new VELSANORCalendarPaginator(displayedMonth, events, usableWidth, usableHeight);
    }

    private static void ApplyLandscapeOrientation(PrintDialog printDialog)
    {
        // The dialog's existing ticket is reused when there is one, so its other settings are kept
        // and only the orientation changes. Assigning it back makes a newly created ticket take
        // effect.
        PrintTicket printTicket = printDialog.PrintTicket ?? new PrintTicket();
        printTicket.PageOrientation = PageOrientation.Landscape;
        printDialog.PrintTicket = printTicket;
    }

    private static DocumentPaginator BuildPaginatedReport(string selectionDescription, IReadOnlyList<ExcelExportOccurrence> occurrences, double printableWidth, double printableHeight)
    {
        // A NaN, infinite, zero or negative dimension falls back to its default, for example width
        // 0 with height 500 gives 1050 by 500.
        double usableWidth = IsUsableDimension(printableWidth)
            ? printableWidth
            : DefaultPageWidth;

        double usableHeight = IsUsableDimension(printableHeight)
            ? printableHeight
            : DefaultPageHeight;

        if (usableWidth < usableHeight)
        {
            (usableWidth, usableHeight) = (usableHeight, usableWidth);
        }

        return new VELSANORReportPaginator(selectionDescription, occurrences, usableWidth, usableHeight);
    }

    /// <summary>
    /// This FlowDocument layout uses the same column proportions, paddings and texts as
    /// VELSANORReportPaginator. Keep both in step if either changes.
    /// </summary>
    private static FlowDocument BuildDocument(string selectionDescription, IReadOnlyList<ExcelExportOccurrence> occurrences, double printableWidth, double printableHeight)
    {
        // The page size is normalised exactly as in BuildPaginatedReport.
        double usableWidth = IsUsableDimension(printableWidth)
            ? printableWidth
            : DefaultPageWidth;

        double usableHeight = IsUsableDimension(printableHeight)
            ? printableHeight
            : DefaultPageHeight;

        if (usableWidth < usableHeight)
        {
            (usableWidth, usableHeight) = (usableHeight, usableWidth);
        }

        // The table fills the width inside the 20-unit side padding but never drops below 600. For
        // example, a 1050 page gives 1010, and any page narrower than 640 gets a table wider than
        // the padded area.
        double tableWidth = Math.Max(600, usableWidth - 40);

        // An infinite column width with no gap keeps the flow document to a single column across
        // the page.
        var document = new FlowDocument
        {
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = 9,
            Foreground = new SolidColorBrush(Color.FromRgb(0x17, 0x20, 0x2A)),
            PageWidth = usableWidth,
            PageHeight = usableHeight,
            PagePadding = new Thickness(20, 18, 20, 18),
            ColumnGap = 0,
            ColumnWidth = double.PositiveInfinity
        };

        // KeepWithNext on the three heading paragraphs keeps them on the same page as the table
        // that follows.
        var titleParagraph = new Paragraph(new Run("VELSANOR - Birthday & Anniversary Tracker"))
        {
            FontSize = 17,
            FontWeight = FontWeights.Bold,
            Margin = new Thickness(0, 0, 0, 2),
            KeepWithNext = true
        };
        document.Blocks.Add(titleParagraph);

        var periodParagraph = new Paragraph(new Run("Report period: " + selectionDescription))
        {
            FontSize = 10.5,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 1),
            KeepWithNext = true
        };
        document.Blocks.Add(periodParagraph);

        var generatedParagraph = new Paragraph(new Run($"Generated: {DateTime.Now:MMMM d, yyyy h:mm tt}"))
        {
            FontSize = 8,
            Foreground = new SolidColorBrush(Color.FromRgb(0x5D, 0x6D, 0x7E)),
            Margin = new Thickness(0, 0, 0, 8),
            KeepWithNext = true
        };
        document.Blocks.Add(generatedParagraph);

        var table = new Table
        {
            CellSpacing = 0
        };

        // The six proportions sum to 1.0 and match the six header cells by index. At a table width
        // of 1010 the Date column gets 141.4 units.
        double[] proportions = { 0.14, 0.22, 0.12, 0.08, 0.16, 0.28 };
        foreach (double proportion in proportions)
        {
            table.Columns.Add(new TableColumn { Width = new GridLength(tableWidth * proportion) });
        }

        var rowGroup = new TableRowGroup();
        table.RowGroups.Add(rowGroup);

        var headerRow = new TableRow
        {
            Background = new SolidColorBrush(Color.FromRgb(0xDC, 0xEA, 0xF7)),
            FontWeight = FontWeights.Bold
        };
        AddCell(headerRow, "Date", isHeader: true);
        AddCell(headerRow, "Name / Event", isHeader: true);
        AddCell(headerRow, "Type", isHeader: true);
        AddCell(headerRow, "Years", isHeader: true);
        AddCell(headerRow, "Birth / Start Year", isHeader: true);
        AddCell(headerRow, "Note", isHeader: true);
        rowGroup.Rows.Add(headerRow);

        // Rows keep the order of occurrences as passed in, since nothing here sorts them.
        foreach (var occurrence in occurrences)
        {
            var row = new TableRow();
            AddCell(row, occurrence.Date.ToString("MMM d, yyyy"));
            AddCell(row, occurrence.Name);
            AddCell(row, occurrence.EventType);
            // A null Years or StartYear is shown as an em dash rather than an empty cell.
            AddCell(row, occurrence.Years?.ToString() ?? "—");
            AddCell(row, occurrence.StartYear?.ToString() ?? "—");
            AddCell(row, occurrence.Note);
            rowGroup.Rows.Add(row);
        }

        document.Blocks.Add(table);

        // The count is pluralised, so 1 gives "1 event occurrence" and 0 or 2 gives "0 event
        // occurrences" or "2 event occurrences".
        var countParagraph = new Paragraph(new Run($"{occurrences.Count} event occurrence{(occurrences.Count == 1 ? string.Empty : "s")}"))
        {
            FontSize = 8,
            FontStyle = FontStyles.Italic,
            Foreground = new SolidColorBrush(Color.FromRgb(0x5D, 0x6D, 0x7E)),
            Margin = new Thickness(0, 6, 0, 0)
        };
        document.Blocks.Add(countParagraph);

        return document;
    }

    /// <summary>
    /// NaN fails the comparison anyway, but positive infinity would pass value &gt; 0, so it is
    /// excluded explicitly.
    /// </summary>
    private static bool IsUsableDimension(double value) => !double.IsNaN(value) && !double.IsInfinity(value) && value > 0;

    private static void AddCell(TableRow row, string text, bool isHeader = false)
    {
        // Only the bottom edge is drawn, 0.6 units thick, which gives horizontal rules between
        // rows and no vertical lines.
        var container = new Border
        {
            BorderBrush = new SolidColorBrush(Color.FromRgb(0xCD, 0xD7, 0xE2)),
            BorderThickness = new Thickness(0, 0, 0, 0.6)
        };

        // Wrapping lets long names and notes grow the row height instead of running past the fixed
        // column width.
        var textBlock = new TextBlock
        {
            Text = text,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(4, 3, 4, 3),
            VerticalAlignment = VerticalAlignment.Top,
            FontSize = isHeader ? 8.5 : 8
        };

        if (isHeader)
        {
            textBlock.FontWeight = FontWeights.Bold;
        }

        container.Child = textBlock;

        // The Border and TextBlock sit in a BlockUIContainer inside the cell. Cell padding is zero
        // because the TextBlock's 4 by 3 margin already provides the inset.
        var cell = new TableCell(new BlockUIContainer(container))
        {
            Padding = new Thickness(0)
        };

        row.Cells.Add(cell);
    }
}
