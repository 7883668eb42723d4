/*
 * Draws the occurrence report as fixed landscape pages, working as a WPF DocumentPaginator. The
 * constructor stamps the generation time and builds a page map up front. BuildPageMap measures
 * each row's wrapped height and packs consecutive occurrences into PageSlice ranges that fit below
 * the header repeated on every page. GetPage then renders one slice on demand: the header, the
 * column headings, the rows and, on the last page only, the total count. Measuring and drawing
 * share the same table width, column proportions, cell strings and font helpers, so the heights
 * used for pagination match the drawn rows.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace VELSANOR;

internal sealed class VELSANORReportPaginator : DocumentPaginator
{
    /// <summary>
    /// Side padding sets where the table starts horizontally, and bottom padding is the limit rows
    /// must stay above.
    /// </summary>
    private const double HorizontalPadding = 20;
    private const double TopPadding = 18;
    private const double BottomPadding = 18;
    private const double HeaderGap = 8;
    private const double ColumnHeaderHeight = 22;
    private const double CellHorizontalPadding = 4;
    private const double CellVerticalPadding = 3;
    /// <summary>
    /// Floor on a row's height, applied even when every cell's text is shorter.
    /// </summary>
    private const double MinimumRowHeight = 20;

    private readonly string _selectionDescription;
    private readonly IReadOnlyList<ExcelExportOccurrence> _occurrences;
    private readonly Size _pageSize;
    /// <summary>
    /// Formatted once so every page shows the same time, and so that GetColumnHeaderTop measures
    /// exactly the text DrawReportHeader draws.
    /// </summary>
    private readonly string _generatedText;
    /// <summary>
    /// Filled by BuildPageMap, which always leaves at least one slice, so PageCount is never zero.
    /// </summary>
    private readonly List<PageSlice> _pages = new();
    /// <summary>
    /// Column width fractions that match _headings by index. They sum to 1.0, so together the
    /// columns span the table width.
    /// </summary>
    private readonly double[] _proportions = { 0.14, 0.22, 0.12, 0.08, 0.16, 0.28 };
    private readonly string[] _headings = { "Date", "Name / Event", "Type", "Years", "Birth / Start Year", "Note" };

    public VELSANORReportPaginator(string selectionDescription, IReadOnlyList<ExcelExportOccurrence> occurrences, double pageWidth, double pageHeight)
    {
        _selectionDescription = selectionDescription;
        _occurrences = occurrences;
        _pageSize = new Size(pageWidth, pageHeight);
        _generatedText = $"Generated: {DateTime.Now:MMMM d, yyyy h:mm tt}";
        // Called last because measuring the header needs _pageSize, _selectionDescription and
        // _generatedText to be set already.
        BuildPageMap();
    }

    /// <summary>
    /// The page map is complete once the constructor returns, so the count is final from the start.
    /// </summary>
    public override bool IsPageCountValid => true;

    public override int PageCount => _pages.Count;

    public override Size PageSize
    {
        get => _pageSize;
        set
        {
            // The print document supplies one fixed landscape page. Ignore WPF's suggested
            // wide page size so the custom page layout always matches the printable area.
        }
    }

    public override IDocumentPaginatorSource? Source => null;

    public override DocumentPage GetPage(int pageNumber)
    {
        // An out-of-range page number returns DocumentPage.Missing instead of throwing.
        if (pageNumber < 0 || pageNumber >= _pages.Count)
        {
            return DocumentPage.Missing;
        }

        // Each call renders a new DrawingVisual, and nothing is cached between calls.
        var visual = new DrawingVisual();
        using (DrawingContext dc = visual.RenderOpen())
        {
            DrawPage(dc, pageNumber, _pages[pageNumber]);
        }

        // The page, bleed and content boxes all cover the full page, since the margins are drawn
        // into the visual itself.
        Rect pageBounds = new Rect(new Point(0, 0), _pageSize);
        return new DocumentPage(visual, _pageSize, pageBounds, pageBounds);
    }

    private void BuildPageMap()
    {
        _pages.Clear();

        // Every page repeats the same header, so one row height budget applies to all pages.
        double tableHeight = _pageSize.Height - GetBodyTop() - BottomPadding;
        // Greedy packing adds rows until the next one would exceed tableHeight. For example, with
        // tableHeight 600 and 20-unit rows, 65 occurrences give pages of 30, 30 and 5.
        int start = 0;

        while (start < _occurrences.Count)
        {
            double used = 0;
            int count = 0;

            while (start + count < _occurrences.Count)
            {
                double rowHeight = MeasureRowHeight(_occurrences[start + count]);
                // The count > 0 guard always puts at least one row on a page. A row taller than
                // the whole table still gets its own page, and start keeps advancing.
                if (count > 0 && used + rowHeight > tableHeight)
                {
                    break;
                }

                used += rowHeight;
                count++;
            }

            if (count == 0)
            {
                count = 1;
            }

            _pages.Add(new PageSlice
            {
                StartIndex = start,
                Count = count
            });

            start += count;
        }

        // With no occurrences, one empty slice is added so the report still has a page with its
        // header and a "0 event occurrences" line.
        if (_pages.Count == 0)
        {
            _pages.Add(new PageSlice { StartIndex = 0, Count = 0 });
        }
    }

    private void DrawPage(DrawingContext dc, int pageNumber, PageSlice page)
    {
        // The whole page is painted white before anything else is drawn on it.
        dc.DrawRectangle(Brushes.White, null, new Rect(new Point(0, 0), _pageSize));

        DrawReportHeader(dc, pageNumber);

        double y = GetBodyTop();
        for (int i = 0; i < page.Count; i++)
        {
            var occurrence = _occurrences[page.StartIndex + i];
            // Heights are measured again with the same method BuildPageMap used, so each page's
            // rows end where the page map expected.
            double rowHeight = MeasureRowHeight(occurrence);
            DrawDataRow(dc, occurrence, y, rowHeight);
            y += rowHeight;
        }

        // The total appears only on the last page, 6 units below its final row.
        if (pageNumber == _pages.Count - 1)
        {
            DrawOccurrenceCount(dc, y + 6);
        }
    }

    private void DrawReportHeader(DrawingContext dc, int pageNumber)
    {
        var titleTypeface = CreateTypeface(FontWeights.Bold);
        var metaTypeface = CreateTypeface(FontWeights.SemiBold);
        var bodyTypeface = CreateTypeface(FontWeights.Normal);

        var titleText = CreateText("VELSANOR - Birthday & Anniversary Tracker", titleTypeface, 17);
        dc.DrawText(titleText, new Point(HorizontalPadding, TopPadding));

        var periodText = CreateText("Report period: " + _selectionDescription, metaTypeface, 10.5);
        // Each line is placed at the previous line's measured height plus a gap of 2 or 1 units.
        // GetColumnHeaderTop repeats this arithmetic, so both must change together.
        double periodY = TopPadding + titleText.Height + 2;
        dc.DrawText(periodText, new Point(HorizontalPadding, periodY));

        var generatedText = CreateText(_generatedText, bodyTypeface, 8, new SolidColorBrush(Color.FromRgb(0x5D, 0x6D, 0x7E)));
        double generatedY = periodY + periodText.Height + 1;
        dc.DrawText(generatedText, new Point(HorizontalPadding, generatedY));

        var pageText = CreateText($"Page {pageNumber + 1} of {_pages.Count}", metaTypeface, 8);
        // The page number is right-aligned to the side padding. Math.Max stops it starting left of
        // the padding when the text is too wide.
        dc.DrawText(pageText, new Point(Math.Max(HorizontalPadding, _pageSize.Width - HorizontalPadding - pageText.Width), TopPadding));

        DrawColumnHeader(dc, GetColumnHeaderTop());
    }

    private void DrawColumnHeader(DrawingContext dc, double y)
    {
        double tableWidth = GetTableWidth();
        var headerBrush = new SolidColorBrush(Color.FromRgb(0xDC, 0xEA, 0xF7));
        var headerPen = CreateBorderPen();

        // One filled, bordered rectangle spans the full table width for the heading band, with no
        // vertical dividers between headings.
        dc.DrawRectangle(headerBrush, headerPen, new Rect(HorizontalPadding, y, tableWidth, ColumnHeaderHeight));

        var typeface = CreateTypeface(FontWeights.Bold);
        double x = HorizontalPadding;
        for (int i = 0; i < _headings.Length; i++)
        {
            double columnWidth = tableWidth * _proportions[i];
            // Heading text wraps to the column width minus 4 units of padding on each side.
            var text = CreateWrappedText(_headings[i], typeface, 8.5, columnWidth - (CellHorizontalPadding * 2));
            dc.DrawText(text, new Point(x + CellHorizontalPadding, y + CellVerticalPadding));
            x += columnWidth;
        }
    }

    private void DrawDataRow(DrawingContext dc, ExcelExportOccurrence occurrence, double y, double rowHeight)
    {
        // These strings must stay identical to those in MeasureRowHeight, or drawn rows would no
        // longer match the heights used for pagination.
        string[] cells =
        {
            occurrence.Date.ToString("MMM d, yyyy"),
            occurrence.Name,
            occurrence.EventType,
            occurrence.Years?.ToString() ?? "—",
            occurrence.StartYear?.ToString() ?? "—",
            occurrence.Note
        };

        double tableWidth = GetTableWidth();
        var borderPen = CreateBorderPen();
        var typeface = CreateTypeface(FontWeights.Normal);
        double x = HorizontalPadding;

        for (int i = 0; i < cells.Length; i++)
        {
            double columnWidth = tableWidth * _proportions[i];
            // Each cell gets its own bordered rectangle at the full row height, so a row's cells
            // line up even when only one of them wraps.
            dc.DrawRectangle(Brushes.Transparent, borderPen, new Rect(x, y, columnWidth, rowHeight));

            var text = CreateWrappedText(cells[i], typeface, 8, columnWidth - (CellHorizontalPadding * 2));
            dc.DrawText(text, new Point(x + CellHorizontalPadding, y + CellVerticalPadding));
            x += columnWidth;
        }
    }

    /// <summary>
    /// The row height is the tallest wrapped cell plus 3 units above and below, with a floor of 20.
    /// For example, text 32 units high gives 38, and text 11 units high gives 20.
    /// </summary>
    private double MeasureRowHeight(ExcelExportOccurrence occurrence)
    {
        string[] cells =
        {
            occurrence.Date.ToString("MMM d, yyyy"),
            occurrence.Name,
            occurrence.EventType,
            occurrence.Years?.ToString() ?? "—",
            occurrence.StartYear?.ToString() ?? "—",
            occurrence.Note
        };

        double tableWidth = GetTableWidth();
        var typeface = CreateTypeface(FontWeights.Normal);
        double maxHeight = 0;

        for (int i = 0; i < cells.Length; i++)
        {
            double columnWidth = tableWidth * _proportions[i];
            var text = CreateWrappedText(cells[i], typeface, 8, columnWidth - (CellHorizontalPadding * 2));
            maxHeight = Math.Max(maxHeight, text.Height);
        }

        return Math.Max(MinimumRowHeight, maxHeight + (CellVerticalPadding * 2));
    }

    private void DrawOccurrenceCount(DrawingContext dc, double y)
    {
        // The count line needs 14 units. It is skipped if that would pass the bottom padding,
        // because pagination reserved no room for it after the last row.
        if (y + 14 > _pageSize.Height - BottomPadding)
        {
            return;
        }

        // An italic typeface is built inline because CreateTypeface only makes upright faces.
        var text = CreateText($"{_occurrences.Count} event occurrence{(_occurrences.Count == 1 ? string.Empty : "s")}", new Typeface(new FontFamily("Segoe UI"), FontStyles.Italic, FontWeights.Normal, FontStretches.Normal), 8, new SolidColorBrush(Color.FromRgb(0x5D, 0x6D, 0x7E)));
        dc.DrawText(text, new Point(HorizontalPadding, y));
    }

    /// <summary>
    /// Measures the same three header lines DrawReportHeader draws and returns where the column
    /// band starts. The brush is left out because colour does not affect size.
    /// </summary>
    private double GetColumnHeaderTop()
    {
        var titleTypeface = CreateTypeface(FontWeights.Bold);
        var metaTypeface = CreateTypeface(FontWeights.SemiBold);
        var bodyTypeface = CreateTypeface(FontWeights.Normal);

        var titleText = CreateText("VELSANOR - Birthday & Anniversary Tracker", titleTypeface, 17);
        var periodText = CreateText("Report period: " + _selectionDescription, metaTypeface, 10.5);
        var generatedText = CreateText(_generatedText, bodyTypeface, 8);

        return TopPadding + titleText.Height + 2 + periodText.Height + 1 + generatedText.Height + HeaderGap;
    }

    private double GetBodyTop()
    {
        return GetColumnHeaderTop() + ColumnHeaderHeight;
    }

    private double GetTableWidth()
    {
        // Uses the same 600-unit floor as the flow-document table width, so narrow pages get a
        // table wider than the padded area.
        return Math.Max(600, _pageSize.Width - (HorizontalPadding * 2));
    }

    private static Typeface CreateTypeface(FontWeight weight)
    {
        return new Typeface(new FontFamily("Segoe UI"), FontStyles.Normal, weight, FontStretches.Normal);
    }

    private static Pen CreateBorderPen()
    {
        return new Pen(new SolidColorBrush(Color.FromRgb(0xCD, 0xD7, 0xE2)), 0.6);
    }

    private static FormattedText CreateWrappedText(string text, Typeface typeface, double fontSize, double maximumWidth)
    {
        var formattedText = CreateText(text, typeface, fontSize);
        // The wrap width is clamped to at least 1 so it is always positive.
        formattedText.MaxTextWidth = Math.Max(1, maximumWidth);
        return formattedText;
    }

    private static FormattedText CreateText(string text, Typeface typeface, double fontSize, Brush? foreground = null)
    {
        // Null text becomes empty, so a missing Name or Note draws an empty cell. The foreground
        // defaults to black, and pixelsPerDip is fixed at 1.0.
        return new FormattedText(
            text ?? string.Empty,
            CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight,
            typeface,
            fontSize,
            foreground ?? Brushes.Black,
            1.0);
    }

    /// <summary>
    /// A run of consecutive occurrence indexes drawn on one page. Count is 0 only for the single
    /// page of an empty report.
    /// </summary>
    private sealed class PageSlice
    {
        public int StartIndex { get; init; }
        public int Count { get; init; }
    }
}
