/*
 * Searches stored events by name and lists each match as a card with a button that opens an edit
 * dialog. All events are read once at construction; every text change filters and sorts that list
 * in memory and rebuilds the result panel. Confirming an edit reloads the events, refreshes the
 * results under the current search text, and sets RecordsChanged for the caller to read.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace VELSANOR;

public partial class SearchEventWindow : Window
{
    /// <summary>
    /// Snapshot of every stored event, replaced only after an edit dialog returns true.
    /// </summary>
    private List<StoredEvent> _allEvents;

    /// <summary>
    /// Becomes true after any confirmed edit and is never set back to false by this window.
    /// </summary>
    public bool RecordsChanged { get; private set; }

    public SearchEventWindow()
    {
        InitializeComponent();

        _allEvents = DatabaseManager.GetAllEvents();
        RefreshResults();

        SearchTextBox.Focus();
    }

    private void SearchTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        RefreshResults();
    }

    private void RefreshResults()
    {
        // Returns without doing anything while any of the three named controls is still null, for
        // example if the handler runs before they are assigned.
        if (ResultsPanel is null ||
            ResultStatusText is null ||
            SearchTextBox is null)
        {
            return;
        }

        string searchText = SearchTextBox.Text.Trim();

        // An empty or whitespace-only search matches every event; otherwise the name must contain
        // the trimmed text, ignoring case, so "ann" matches both "Joanna" and "ANN". Results are
        // ordered by name, then month, then day.
        List<StoredEvent> matches = _allEvents
            .Where(storedEvent =>
                string.IsNullOrWhiteSpace(searchText) ||
                storedEvent.Name.Contains(searchText, StringComparison.OrdinalIgnoreCase))
            .OrderBy(storedEvent => storedEvent.Name)
            .ThenBy(storedEvent => storedEvent.Month)
            .ThenBy(storedEvent => storedEvent.Day)
            .ToList();

        // The panel is rebuilt from scratch on each refresh, so old cards and the no-results
        // message never pile up.
        ResultsPanel.Children.Clear();

        if (matches.Count == 0)
        {
            ResultStatusText.Text = "No matching records found.";

            TextBlock noResults = new()
            {
                Text = "No person or event matches your search.",
                FontSize = 15,
                Foreground = new SolidColorBrush(Color.FromRgb(90, 104, 117)),
                Margin = new Thickness(10),
                TextWrapping = TextWrapping.Wrap
            };

            ResultsPanel.Children.Add(noResults);
            return;
        }

        ResultStatusText.Text = matches.Count == 1
            ? "1 matching record"
            : $"{matches.Count} matching records";

        foreach (StoredEvent storedEvent in matches)
        {
            ResultsPanel.Children.Add(CreateResultCard(storedEvent));
        }
    }

    private Border CreateResultCard(StoredEvent storedEvent)
    {
        Border card = new()
        {
            Background = ThemeManager.GetBrush("ThemeBrushF8FBFF"),
            BorderBrush = ThemeManager.GetBrush("ThemeBrushD7DFE8"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(5),
            Margin = new Thickness(0, 0, 0, 8),
            Padding = new Thickness(12)
        };

        Grid grid = new();
        grid.ColumnDefinitions.Add(new ColumnDefinition
        {
            Width = new GridLength(1, GridUnitType.Star)
        });
        grid.ColumnDefinitions.Add(new ColumnDefinition
        {
            Width = GridLength.Auto
        });

        StackPanel textPanel = new();

        TextBlock nameText = new()
        {
            Text = storedEvent.Name,
            FontSize = 16,
            FontWeight = FontWeights.SemiBold,
            Foreground = ThemeManager.GetBrush("ThemeBrush17202A"),
            TextWrapping = TextWrapping.Wrap
        };

        TextBlock eventTypeText = new()
        {
            Text = storedEvent.EventType + " — " +
                   FormatRecurringDate(storedEvent.Month, storedEvent.Day),
            FontSize = 14,
            Foreground = ThemeManager.GetBrush("ThemeBrush5D6D7E"),
            Margin = new Thickness(0, 4, 0, 0)
        };

        textPanel.Children.Add(nameText);
        textPanel.Children.Add(eventTypeText);

        Grid.SetColumn(textPanel, 0);
        grid.Children.Add(textPanel);

        // Only an exact, case-sensitive "Birthday" gets the birth-year label; a missing StartYear
        // shows "Unknown".
        string startYearLabel = storedEvent.EventType == "Birthday"
            ? "Birth year"
            : "Starting year";

        string startYearValue = storedEvent.StartYear.HasValue
            ? storedEvent.StartYear.Value.ToString()
            : "Unknown";

        TextBlock startYearText = new()
        {
            Text = startYearLabel + ": " + startYearValue,
            FontSize = 13,
            Foreground = ThemeManager.GetBrush("ThemeBrush5D6D7E"),
            Margin = new Thickness(0, 0, 0, 8),
            VerticalAlignment = VerticalAlignment.Top
        };

        StackPanel actionPanel = new()
        {
            Margin = new Thickness(18, 2, 0, 0),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right
        };

        actionPanel.Children.Add(startYearText);

        // The Tag carries the event so that one shared click handler can tell which record to
        // open.
        Button editButton = new()
        {
            Content = "View / Edit",
            Width = 100,
            Height = 30,
            FontSize = 13,
            Tag = storedEvent
        };

        editButton.Click += EditButton_Click;

        actionPanel.Children.Add(editButton);

        Grid.SetColumn(actionPanel, 1);
        grid.Children.Add(actionPanel);

        card.Child = grid;
        return card;
    }

    private void EditButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button ||
            button.Tag is not StoredEvent storedEvent)
        {
            return;
        }

        var editWindow = new EditEventWindow(storedEvent)
        {
            Owner = this
        };

        // ShowDialog blocks until the edit window closes. A false or null result leaves the list
        // and RecordsChanged unchanged.
        bool? result = editWindow.ShowDialog();

        if (result == true)
        {
            RecordsChanged = true;

            _allEvents = DatabaseManager.GetAllEvents();
            RefreshResults();
        }
    }

    /// <summary>
    /// Uses year 2000, a leap year, so February 29 formats without error; month 4, day 5 gives
    /// "April 5" in an English culture. An out-of-range month or day makes the DateTime constructor
    /// throw.
    /// </summary>
    private static string FormatRecurringDate(int month, int day)
    {
        DateTime date = new(2000, month, day);
        return date.ToString("MMMM d");
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
