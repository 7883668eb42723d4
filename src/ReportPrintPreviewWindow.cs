/*
 * Shows a paginated report one page at a time and offers printing from the preview. Either
 * constructor stores the data and paginator and builds a toolbar above a padded Viewbox host; the
 * first page is drawn once the window has loaded. From then on, each Previous or Next click moves
 * _currentPageIndex and calls RefreshPage. RefreshPage asks the paginator for that page and paints
 * its visual onto a page-sized rectangle inside the Viewbox. The Print button sends either the
 * calendar data or the occurrence list to PrintReportService, depending on which constructor was
 * used.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;

namespace VELSANOR;

internal sealed class ReportPrintPreviewWindow : Window
{
    private readonly string _selectionDescription;
    private readonly IReadOnlyList<ExcelExportOccurrence> _occurrences;
    private readonly DocumentPaginator _paginator;
    private readonly DateTime? _calendarMonth;
    private readonly IReadOnlyList<StoredEvent>? _calendarEvents;
    private readonly Viewbox _viewbox;

    /// <summary>
    /// CreateToolbar assigns these three controls, and both constructors call it before Loaded can
    /// run RefreshPage, so they are set whenever RefreshPage or a click handler reads them.
    /// </summary>
    private TextBlock _pageStatus = null!;
    private Button _previousButton = null!;
    private Button _nextButton = null!;
    /// <summary>
    /// Zero-based index of the page on screen; the buttons move it by one, and RefreshPage pulls it
    /// back if it points past the last page.
    /// </summary>
    private int _currentPageIndex;

    public ReportPrintPreviewWindow(string selectionDescription, IReadOnlyList<ExcelExportOccurrence> occurrences, DocumentPaginator paginator)
    {
        _selectionDescription = selectionDescription;
        _occurrences = occurrences;
        _paginator = paginator;
        // Pagination is forced once here; GetPageCount calls ComputePageCount again before every
        // later read of PageCount.
        _paginator.ComputePageCount();

        Title = "VELSANOR - Print Preview";
        Width = 1180;
        Height = 820;
        MinWidth = 900;
        MinHeight = 650;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = new SolidColorBrush(Color.FromRgb(235, 239, 244));

        Grid root = new();
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        Border toolbar = CreateToolbar();
        root.Children.Add(toolbar);

        Border viewerHost = new()
        {
            Background = new SolidColorBrush(Color.FromRgb(214, 220, 227)),
            Padding = new Thickness(24)
        };

        // With DownOnly, a page larger than the host area shrinks to fit, while a smaller page
        // stays at its natural size and is not enlarged.
        _viewbox = new Viewbox
        {
            Stretch = Stretch.Uniform,
            StretchDirection = StretchDirection.DownOnly,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        };

        viewerHost.Child = _viewbox;
        Grid.SetRow(viewerHost, 1);
        root.Children.Add(viewerHost);

        Content = root;
        // The first page is drawn only on Loaded, after the toolbar and the Viewbox exist.
        Loaded += (_, _) => RefreshPage();
    }

    /// <summary>
    /// Builds the same layout for a calendar month. The description becomes the month name and
    /// four-digit year, and the occurrence list is empty. Setting _calendarMonth and
    /// _calendarEvents is what sends the Print button down the calendar path.
    /// </summary>
    public ReportPrintPreviewWindow(DateTime calendarMonth, IReadOnlyList<StoredEvent> events, DocumentPaginator paginator)
    {
        _selectionDescription = calendarMonth.ToString("MMMM yyyy");
        _occurrences = Array.Empty<ExcelExportOccurrence>();
        _calendarMonth = calendarMonth;
        _calendarEvents = events;
        _paginator = paginator;
        _paginator.ComputePageCount();

        Title = "VELSANOR - Calendar Print Preview";
        Width = 1180;
        Height = 820;
        MinWidth = 900;
        MinHeight = 650;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = new SolidColorBrush(Color.FromRgb(235, 239, 244));

        Grid root = new();
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        Border toolbar = CreateToolbar();
        root.Children.Add(toolbar);

        Border viewerHost = new()
        {
            Background = new SolidColorBrush(Color.FromRgb(214, 220, 227)),
            Padding = new Thickness(24)
        };

        _viewbox = new Viewbox
        {
            Stretch = Stretch.Uniform,
            StretchDirection = StretchDirection.DownOnly,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        };

        viewerHost.Child = _viewbox;
        Grid.SetRow(viewerHost, 1);
        root.Children.Add(viewerHost);

        Content = root;
        Loaded += (_, _) => RefreshPage();
    }

    private Border CreateToolbar()
    {
        Border toolbar = new()
        {
            Background = Brushes.White,
            BorderBrush = new SolidColorBrush(Color.FromRgb(205, 215, 226)),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(14, 10, 14, 10)
        };

        Grid grid = new();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        _previousButton = new Button
        {
            Content = "Previous Page",
            Width = 110,
            Height = 34,
            Margin = new Thickness(0, 0, 8, 0)
        };
        _previousButton.Click += (_, _) =>
        {
            // On the first page the click does nothing; RefreshPage also disables this button
            // there.
            if (_currentPageIndex > 0)
            {
                _currentPageIndex--;
                RefreshPage();
            }
        };
        grid.Children.Add(_previousButton);

        _nextButton = new Button
        {
            Content = "Next Page",
            Width = 110,
            Height = 34
        };
        _nextButton.Click += (_, _) =>
        {
            // GetPageCount is read again at each click, so the upper limit follows the paginator's
            // current count.
            if (_currentPageIndex < GetPageCount() - 1)
            {
                _currentPageIndex++;
                RefreshPage();
            }
        };
        Grid.SetColumn(_nextButton, 1);
        grid.Children.Add(_nextButton);

        _pageStatus = new TextBlock
        {
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            FontSize = 14,
            FontWeight = FontWeights.SemiBold
        };
        Grid.SetColumn(_pageStatus, 2);
        grid.Children.Add(_pageStatus);

        Button printButton = new()
        {
            Content = "Print...",
            Width = 100,
            Height = 34,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(8, 0, 8, 0)
        };
        printButton.Click += (_, _) =>
        {
            try
            {
                // Only the calendar constructor sets both fields, so a preview built from
                // occurrences always goes to PrintFromPreview.
                if (_calendarMonth.HasValue && _calendarEvents is not null)
                {
                    PrintReportService.PrintCalendarFromPreview(this, _calendarMonth.Value, _calendarEvents);
                }
                else
                {
                    PrintReportService.PrintFromPreview(this, _selectionDescription, _occurrences);
                }
            }
            catch (Exception ex)
            {
                // Any exception from printing is shown with its message, and the preview stays
                // open so the user can try again.
                MessageBox.Show(this, "VELSANOR could not print the report.\n\n" + ex.Message, "Print / Save as PDF", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        };
        Grid.SetColumn(printButton, 3);
        grid.Children.Add(printButton);

        Button closeButton = new()
        {
            Content = "Close",
            Width = 90,
            Height = 34
        };
        closeButton.Click += (_, _) => Close();
        Grid.SetColumn(closeButton, 4);
        grid.Children.Add(closeButton);

        toolbar.Child = grid;
        return toolbar;
    }

    /// <summary>
    /// Recomputes pagination on every call and never returns less than 1. This keeps the clamped
    /// index at zero or above and the status text at least "Page 1 of 1".
    /// </summary>
    private int GetPageCount()
    {
        _paginator.ComputePageCount();
        return Math.Max(1, _paginator.PageCount);
    }

    private void RefreshPage()
    {
        int pageCount = GetPageCount();

        // If the paginator now reports 3 pages while the index is 5, the index becomes 2, the
        // status reads "Page 3 of 3", and Next is disabled.
        if (_currentPageIndex >= pageCount)
        {
            _currentPageIndex = pageCount - 1;
        }

        DocumentPage page = _paginator.GetPage(_currentPageIndex);

        double pageWidth = page.Size.Width;
        double pageHeight = page.Size.Height;

        // A page that reports NaN, infinite or non-positive dimensions gets the default 1050 x 720
        // page size, so the Viewbox always has a finite rectangle to scale.
        if (double.IsNaN(pageWidth) || double.IsInfinity(pageWidth) || pageWidth <= 0)
        {
            pageWidth = PrintReportService.DefaultPageWidth;
        }

        if (double.IsNaN(pageHeight) || double.IsInfinity(pageHeight) || pageHeight <= 0)
        {
            pageHeight = PrintReportService.DefaultPageHeight;
        }

        Rectangle pageRectangle = new()
        {
            Width = pageWidth,
            Height = pageHeight,
            Fill = Brushes.White,
            Stroke = new SolidColorBrush(Color.FromRgb(175, 183, 192)),
            StrokeThickness = 1
        };

        if (page.Visual is not null)
        {
            // With no stretch and top-left alignment, the page visual is drawn at its own size
            // from the rectangle's corner. A page whose Visual is null stays a plain white sheet
            // with a grey border.
            pageRectangle.Fill = new VisualBrush(page.Visual)
            {
                Stretch = Stretch.None,
                AlignmentX = System.Windows.Media.AlignmentX.Left,
                AlignmentY = System.Windows.Media.AlignmentY.Top
            };
        }

        _viewbox.Child = pageRectangle;
        // The status text is one-based, while the stored index is zero-based.
        _pageStatus.Text = $"Page {_currentPageIndex + 1} of {pageCount}";
        _previousButton.IsEnabled = _currentPageIndex > 0;
        _nextButton.IsEnabled = _currentPageIndex < pageCount - 1;
    }
}
