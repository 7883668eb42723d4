/*
 * Draws a single printable page showing one month as a Monday-first grid of six rows by seven
 * columns, listing each day's stored events inside its cell. GetPage answers only page 0, building
 * a DrawingVisual through DrawCalendar; the page count and page size are fixed when the paginator
 * is created. Events are matched by month and day only, ignoring the year, so recurring entries
 * appear in every year and show an age computed from StartYear. All positions derive from the page
 * size: a header band, a grid filling the remaining height, and a legend placed inside the bottom
 * padding.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace VELSANOR;

/// <summary>
/// A simple WPF document paginator that prints the displayed month as a 7-column calendar.
/// </summary>
internal sealed class VELSANORCalendarPaginator : DocumentPaginator
{
    private const double HorizontalPadding = 22;
    private const double TopPadding = 18;
    private const double BottomPadding = 18;
    private const double DayHeadingHeight = 25;

    private readonly DateTime _month;
    private readonly IReadOnlyList<StoredEvent> _events;
    private readonly Size _pageSize;
    /// <summary>
    /// The Monday-first order must match the column mapping computed for firstColumn in
    /// DrawCalendar.
    /// </summary>
    private readonly string[] _dayHeadings = { "Monday", "Tuesday", "Wednesday", "Thursday", "Friday", "Saturday", "Sunday" };

    public VELSANORCalendarPaginator(DateTime displayedMonth, IReadOnlyList<StoredEvent> events, double pageWidth, double pageHeight)
    {
        // Normalized to the first of the month, because the column offset in DrawCalendar is taken
        // from this date's weekday.
        _month = new DateTime(displayedMonth.Year, displayedMonth.Month, 1);
        _events = events;
        _pageSize = new Size(pageWidth, pageHeight);
    }

    public override bool IsPageCountValid => true;

    public override int PageCount => 1;

    public override Size PageSize
    {
        get => _pageSize;
        // Assignments are ignored, so the page size always stays the one passed to the
        // constructor.
        set { }
    }

    public override IDocumentPaginatorSource? Source => null;

    public override DocumentPage GetPage(int pageNumber)
    {
        // Only page 0 exists; any other number returns DocumentPage.Missing.
        if (pageNumber != 0)
        {
            return DocumentPage.Missing;
        }

        var visual = new DrawingVisual();
        using (DrawingContext dc = visual.RenderOpen())
        {
            DrawCalendar(dc);
        }

        Rect bounds = new Rect(new Point(0, 0), _pageSize);
        return new DocumentPage(visual, _pageSize, bounds, bounds);
    }

    private void DrawCalendar(DrawingContext dc)
    {
        dc.DrawRectangle(Brushes.White, null, new Rect(new Point(0, 0), _pageSize));

        Typeface titleTypeface = CreateTypeface(FontWeights.Bold);
        Typeface regularTypeface = CreateTypeface(FontWeights.Normal);
        Typeface mediumTypeface = CreateTypeface(FontWeights.SemiBold);

        FormattedText appTitle = CreateText("VELSANOR - Birthday & Anniversary Tracker", titleTypeface, 12, null);
        dc.DrawText(appTitle, new Point(HorizontalPadding, TopPadding));

        string monthText = _month.ToString("MMMM yyyy");
        FormattedText monthTitle = CreateText(monthText, titleTypeface, 23, null);
        // The title is centred, but if it is wider than the page it is pinned to the left padding
        // instead of starting at a negative x.
        double monthX = Math.Max(HorizontalPadding, (_pageSize.Width - monthTitle.Width) / 2);
        dc.DrawText(monthTitle, new Point(monthX, TopPadding));

        FormattedText printedDate = CreateText($"Printed: {DateTime.Now:MMMM d, yyyy}", regularTypeface, 8, new SolidColorBrush(Color.FromRgb(93, 109, 126)));
        // Right-aligns the printed date against the right padding, with the same clamp as the
        // title.
        dc.DrawText(printedDate, new Point(Math.Max(HorizontalPadding, _pageSize.Width - HorizontalPadding - printedDate.Width), TopPadding + 2));

        double tableTop = TopPadding + monthTitle.Height + 12;
        // The width is never below 700. For example, a page 816 wide gives 772 and columns of
        // about 110.3, while a page narrower than 744 lets the grid run past the right padding.
        double tableWidth = Math.Max(700, _pageSize.Width - (HorizontalPadding * 2));
        double tableHeight = _pageSize.Height - tableTop - BottomPadding;
        double columnWidth = tableWidth / 7.0;
        // Six rows always suffice: the worst case is a 31-day month starting on Sunday (column 6),
        // which fills positions 6 to 36, and 36 / 7 puts the last day in row 5.
        double rowHeight = (tableHeight - DayHeadingHeight) / 6.0;

        Brush headerBrush = new SolidColorBrush(Color.FromRgb(220, 234, 247));
        Pen gridPen = new Pen(new SolidColorBrush(Color.FromRgb(180, 191, 202)), 0.8);

        for (int col = 0; col < 7; col++)
        {
            double x = HorizontalPadding + (col * columnWidth);
            dc.DrawRectangle(headerBrush, gridPen, new Rect(x, tableTop, columnWidth, DayHeadingHeight));
            FormattedText heading = CreateText(_dayHeadings[col], mediumTypeface, 9, null);
            dc.DrawText(heading, new Point(x + Math.Max(4, (columnWidth - heading.Width) / 2), tableTop + Math.Max(2, (DayHeadingHeight - heading.Height) / 2)));
        }

        int daysInMonth = DateTime.DaysInMonth(_month.Year, _month.Month);
        // DayOfWeek counts Sunday as 0, so adding 6 modulo 7 maps Monday to 0 and Sunday to 6.
        int firstColumn = ((int)_month.DayOfWeek + 6) % 7;

        for (int row = 0; row < 6; row++)
        {
            for (int col = 0; col < 7; col++)
            {
                double x = HorizontalPadding + (col * columnWidth);
                double y = tableTop + DayHeadingHeight + (row * rowHeight);
                // Columns 5 and 6 are Saturday and Sunday, which get the grey shading.
                Brush cellBrush = col >= 5 ? new SolidColorBrush(Color.FromRgb(247, 247, 247)) : Brushes.White;
                dc.DrawRectangle(cellBrush, gridPen, new Rect(x, y, columnWidth, rowHeight));
            }
        }

        for (int day = 1; day <= daysInMonth; day++)
        {
            // For example, in a month starting on Wednesday firstColumn is 2, so day 10 lands at
            // position 11, which is row 1, column 4 (Friday).
            int position = firstColumn + day - 1;
            int row = position / 7;
            int col = position % 7;
            double x = HorizontalPadding + (col * columnWidth);
            double y = tableTop + DayHeadingHeight + (row * rowHeight);

            FormattedText dayNumber = CreateText(day.ToString(CultureInfo.CurrentCulture), titleTypeface, 10, null);
            dc.DrawText(dayNumber, new Point(x + 5, y + 4));

            // Because only month and day are compared, a February 29 entry appears only in leap
            // years, since shorter months never reach day 29.
            List<StoredEvent> eventsForDay = _events
                .Where(item => item.Month == _month.Month && item.Day == day)
                .OrderBy(item => item.Name)
                .ToList();

            double textY = y + dayNumber.Height + 6;
            double bottomLimit = y + rowHeight - 4;
            foreach (StoredEvent item in eventsForDay)
            {
                if (textY >= bottomLimit)
                {
                    break;
                }

                // Any EventType other than exactly "Birthday" is labelled as an anniversary.
                string prefix = item.EventType == "Birthday" ? "B" : "A";
                string eventText = prefix + ": " + item.Name;
                // The age is the number of years since StartYear. For example, 1990 shown in a
                // 2025 month gives (35), the same year gives (0), and a later StartYear omits the
                // number.
                if (item.StartYear.HasValue && item.StartYear.Value <= _month.Year)
                {
                    int age = _month.Year - item.StartYear.Value;
                    eventText += $" ({age})";
                }

                FormattedText entryText = CreateWrappedText(eventText, regularTypeface, 9.4, Math.Max(20, columnWidth - 10));
                // The first entry that does not fit is replaced by an ellipsis and the rest of
                // that day's entries are skipped. The ellipsis sits at the cell bottom but never
                // above the first entry line.
                if (textY + entryText.Height > bottomLimit)
                {
                    FormattedText overflow = CreateText("…", mediumTypeface, 8, null);
                    dc.DrawText(overflow, new Point(x + 5, Math.Max(y + dayNumber.Height + 6, bottomLimit - overflow.Height)));
                    break;
                }

                dc.DrawText(entryText, new Point(x + 5, textY));
                textY += entryText.Height + 1;
            }
        }

        FormattedText legend = CreateText("B = Birthday     A = Anniversary", regularTypeface, 7.5, new SolidColorBrush(Color.FromRgb(93, 109, 126)));
        // The legend is drawn inside the bottom padding, 3 units below the grid's lower edge.
        dc.DrawText(legend, new Point(HorizontalPadding, _pageSize.Height - BottomPadding + 3));
    }

    private static Typeface CreateTypeface(FontWeight weight)
    {
        return new Typeface(new FontFamily("Segoe UI"), FontStyles.Normal, weight, FontStretches.Normal);
    }

    private static FormattedText CreateWrappedText(string text, Typeface typeface, double fontSize, double maximumWidth)
    {
        FormattedText formattedText = CreateText(text, typeface, fontSize, null);
        // Limits wrapping to at least one unit of width and two lines, so any text beyond the
        // second line is not drawn.
        formattedText.MaxTextWidth = Math.Max(1, maximumWidth);
        formattedText.MaxLineCount = 2;
        return formattedText;
    }

    private static FormattedText CreateText(string text, Typeface typeface, double fontSize, Brush? foreground = null)
    {
        // Null text becomes empty, and a missing foreground defaults to black.
        return new FormattedText(text ?? string.Empty, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, typeface, fontSize, foreground ?? Brushes.Black, 1.0);
    }
}
