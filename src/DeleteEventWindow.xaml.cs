/*
 * Shows every stored event in a searchable list and lets the user delete one after confirming it.
 * The constructor loads all events once into _allEvents, and each keystroke reruns RefreshResults,
 * which filters and sorts that in-memory list and rebuilds the result cards. Each card's Delete
 * button carries its StoredEvent in Tag, so DeleteButton_Click can confirm, call
 * DatabaseManager.DeleteEvent, reload the list from the database and redraw. RecordsChanged stays
 * false unless a deletion reports success, so whoever opened the window can read it afterwards to
 * learn whether stored data changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace VELSANOR;

public partial class DeleteEventWindow : Window
{
    /// <summary>
    /// Snapshot of the database taken when the window opens and again after each delete attempt;
    /// searching only filters this list and never queries the database.
    /// </summary>
    private List<StoredEvent> _allEvents;

    public bool RecordsChanged { get; private set; }

    public DeleteEventWindow()
    {
        InitializeComponent();

        _allEvents = DatabaseManager.GetAllEvents();

        // Fills the list before the user types, so the window opens showing every record.
        RefreshResults();
        SearchTextBox.Focus();
    }

    private void SearchTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        RefreshResults();
    }

    private void RefreshResults()
    {
        // TextChanged can fire while InitializeComponent is still building the tree, before these
        // named elements are assigned; returning early avoids touching them.
        if (ResultsPanel == null || ResultStatusText == null || SearchTextBox == null)
        {
            return;
        }

        // Trimming makes a search of only spaces count as empty, which matches every record.
        string searchText = SearchTextBox.Text.Trim();

        // Matching is a case-insensitive substring test on Name only, so "ann" matches "Joanna".
        // Records with the same name are ordered by month, then by day.
        List<StoredEvent> results = _allEvents
            .Where(storedEvent =>
                string.IsNullOrWhiteSpace(searchText) ||
                storedEvent.Name.Contains(
                    searchText,
                    StringComparison.OrdinalIgnoreCase))
            .OrderBy(storedEvent => storedEvent.Name)
            .ThenBy(storedEvent => storedEvent.Month)
            .ThenBy(storedEvent => storedEvent.Day)
            .ToList();

        // Cards are rebuilt from scratch on every refresh, so nothing from the previous search
        // remains.
        ResultsPanel.Children.Clear();

        if (results.Count == 0)
        {
            ResultStatusText.Text =
                "No matching records found.";

            ResultsPanel.Children.Add(
                new TextBlock
                {
                    Text =
                        "No person or event matches your search.",
                    FontSize = 15,
                    Margin = new Thickness(
                        10),
                    Foreground =
                        ThemeManager.GetBrush("ThemeBrush5D6D7E"),
                    TextWrapping =
                        TextWrapping.Wrap
                });

            return;
        }

        // The count wording is singular only for exactly one match.
        ResultStatusText.Text =
            results.Count == 1
                ? "1 matching record"
                : $"{results.Count} matching records";

        foreach (StoredEvent storedEvent in results)
        {
            ResultsPanel.Children
                .Add(CreateResultCard(storedEvent));
        }
    }

    private Border CreateResultCard(
        StoredEvent storedEvent)
    {
        Border card = new Border
        {
            Background =
                ThemeManager.GetBrush("ThemeBrushF8FBFF"),
            BorderBrush =
                ThemeManager.GetBrush("ThemeBrushD7DFE8"),
            BorderThickness =
                new Thickness(1),
            CornerRadius =
                new CornerRadius(5),
            Margin = new Thickness(
                0,
                0,
                0,
                8),
            Padding = new Thickness(
                12)
        };

        Grid grid = new Grid();

        grid.ColumnDefinitions.Add(
            new ColumnDefinition
            {
                Width =
                    new GridLength(
                        1,
                        GridUnitType.Star)
            });

        grid.ColumnDefinitions.Add(
            new ColumnDefinition
            {
                Width =
                    GridLength.Auto
            });

        StackPanel contentPanel =
            new StackPanel();

        contentPanel.Children.Add(
            new TextBlock
            {
                Text =
                    storedEvent.Name,
                FontSize = 16,
                FontWeight =
                    FontWeights.SemiBold,
                Foreground =
                    ThemeManager.GetBrush("ThemeBrush17202A"),
                TextWrapping =
                    TextWrapping.Wrap
            });

        contentPanel.Children.Add(
            new TextBlock
            {
                Text =
                    $"{storedEvent.EventType} — {FormatRecurringDate(storedEvent.Month, storedEvent.Day)}",
                FontSize = 14,
                Margin = new Thickness(
                    0,
                    4,
                    0,
                    0),
                Foreground =
                    ThemeManager.GetBrush("ThemeBrush5D6D7E")
            });

        // The label needs an exact, case-sensitive "Birthday"; every other event type reads
        // "Starting year".
        string startingYearLabel =
            storedEvent.EventType == "Birthday"
                ? "Birth year"
                : "Starting year";

        // A record without a StartYear shows "Unknown" instead of a number.
        string startingYearText =
            storedEvent.StartYear.HasValue
                ? storedEvent.StartYear.Value
                    .ToString()
                : "Unknown";

        contentPanel.Children.Add(
            new TextBlock
            {
                Text =
                    $"{startingYearLabel}: {startingYearText}",
                FontSize = 13,
                Margin = new Thickness(
                    0,
                    4,
                    0,
                    0),
                Foreground =
                    ThemeManager.GetBrush("ThemeBrush5D6D7E")
            });

        Grid.SetColumn(
            contentPanel,
            0);

        grid.Children.Add(contentPanel);

        // Tag ties the button to its record; DeleteButton_Click reads it back to know what to
        // delete.
        Button deleteButton = new Button
        {
            Content = "Delete",
            Width = 100,
            Height = 32,
            FontSize = 13,
            Margin = new Thickness(
                18,
                0,
                0,
                0),
            VerticalAlignment =
                VerticalAlignment.Center,
            Tag = storedEvent
        };

        deleteButton.Click +=
            DeleteButton_Click;

        Grid.SetColumn(
            deleteButton,
            1);

        grid.Children.Add(deleteButton);

        card.Child = grid;

        return card;
    }

    private void DeleteButton_Click(
        object sender,
        RoutedEventArgs e)
    {
        // Ignores the click unless it comes from a button whose Tag holds a StoredEvent, as built
        // in CreateResultCard.
        if (sender is not Button button ||
            button.Tag is not StoredEvent storedEvent)
        {
            return;
        }

        // Builds the same year line as the card, so the dialog repeats what the user clicked on.
        string startingYearLabel =
            storedEvent.EventType == "Birthday"
                ? "Birth year"
                : "Starting year";

        string startingYearText =
            storedEvent.StartYear.HasValue
                ? storedEvent.StartYear.Value
                    .ToString()
                : "Unknown";

        // No is the default result, so pressing Enter in the dialog does not delete.
        MessageBoxResult confirmation =
            MessageBox.Show(
                $"Permanently delete this record?\n\n" +
                $"{storedEvent.Name}\n" +
                $"{storedEvent.EventType} — {FormatRecurringDate(storedEvent.Month, storedEvent.Day)}\n" +
                $"{startingYearLabel}: {startingYearText}\n\n" +
                $"This cannot be undone.",
                "Confirm Delete Person/Event",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning,
                MessageBoxResult.No);

        // Answering No or closing the dialog leaves everything unchanged.
        if (confirmation != MessageBoxResult.Yes)
        {
            return;
        }

        try
        {
            bool deleted =
                DatabaseManager.DeleteEvent(
                    storedEvent.Id);

            // False means no row with this Id was found; the list is still reloaded so the stale
            // card disappears, and RecordsChanged is left unchanged.
            if (!deleted)
            {
                MessageBox.Show(
                    "The record could not be deleted because it was not found.",
                    "Delete Person/Event",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                _allEvents =
                    DatabaseManager.GetAllEvents();

                RefreshResults();
                return;
            }

            // Set before the reload, so if reloading throws, the window still reports that a
            // record was removed.
            RecordsChanged = true;

            _allEvents =
                DatabaseManager.GetAllEvents();

            RefreshResults();

            MessageBox.Show(
                "The record was deleted.",
                "Delete Person/Event",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        catch (Exception exception)
        {
            // Any exception from the delete or the reload lands here; the window stays open and
            // the list keeps its current cards.
            MessageBox.Show(
                "VELSANOR could not delete the record.\n\n" +
                exception.Message,
                "Delete Person/Event Failed",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    private static string FormatRecurringDate(
        int month,
        int day)
    {
        // 2000 is a leap year, so 29 February can be formatted. A month or day that does not exist
        // in 2000 makes this constructor throw ArgumentOutOfRangeException.
        DateTime date =
            new DateTime(
                2000,
                month,
                day);

        // Full month name followed by the day without a leading zero, using the current culture,
        // for example "March 7".
        return date.ToString("MMMM d");
    }

    private void CloseButton_Click(
        object sender,
        RoutedEventArgs e)
    {
        Close();
    }
}
