/*
 * Lists the stored events whose month and day fall inside a chosen calendar range and deletes all
 * of them after a confirmation. Month and day combo boxes set the start and end of the range, and
 * the range wraps past the year's end when the start comes after the end. The constructor sets
 * both dates to today and loads every event once from DatabaseManager. After that, each selection
 * change refilters that cached list in memory. Deleting works through the current matches, reloads
 * the events from the database, and sets RecordsChanged for the opener to read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace VELSANOR
{
    public partial class DeleteEntriesByDateRangeWindow : Window
    {
        /// <summary>
        /// In-memory copy of every event, filtered on each selection change without a database
        /// query; it is replaced after a delete.
        /// </summary>
        private List<StoredEvent> _allEvents = new List<StoredEvent>();
        /// <summary>
        /// The filtered, range-sorted entries on screen; the delete handler acts on exactly this
        /// list, so RefreshResults must keep it in step with the selections.
        /// </summary>
        private List<StoredEvent> _matches = new List<StoredEvent>();
        /// <summary>
        /// Stays true while the constructor sets the selections, so DateSelectionChanged ignores
        /// the events those assignments raise before _allEvents is loaded.
        /// </summary>
        private bool _initializing = true;
        /// <summary>
        /// Becomes true once any single delete succeeds and is never reset, so it stays false if
        /// nothing was removed.
        /// </summary>
        public bool RecordsChanged { get; private set; }

        public DeleteEntriesByDateRangeWindow()
        {
            InitializeComponent();
            PopulateMonths(StartMonthComboBox);
            PopulateMonths(EndMonthComboBox);
            DateTime today = DateTime.Today;
            // Months were added January first, so index 0 is January and today's month sits at
            // Month - 1.
            StartMonthComboBox.SelectedIndex = today.Month - 1;
            EndMonthComboBox.SelectedIndex = today.Month - 1;
            PopulateDays(StartDayComboBox, today.Month, today.Day);
            PopulateDays(EndDayComboBox, today.Month, today.Day);
            _allEvents = DatabaseManager.GetAllEvents();
            _initializing = false;
            // The first filter runs only after the events are loaded and _initializing is cleared.
            RefreshResults();
        }

        /// <summary>
        /// Tag holds the month number 1–12, which the handlers cast back to int; Content is the
        /// month name formatted in the current culture.
        /// </summary>
        internal static void PopulateMonths(ComboBox comboBox)
        {
            comboBox.Items.Clear();
            for (int month = 1; month <= 12; month++)
            {
                comboBox.Items.Add(new ComboBoxItem { Content = new DateTime(2000, month, 1).ToString("MMMM"), Tag = month });
            }
        }

        internal static void PopulateDays(ComboBox comboBox, int month, int preferredDay)
        {
            comboBox.Items.Clear();
            // Year 2000 is a leap year, so February lists 29 days and February 29 can be chosen.
            int days = DateTime.DaysInMonth(2000, month);
            for (int day = 1; day <= days; day++)
            {
                // Items are boxed ints, so the SelectedItem assignment below and the "is int"
                // checks elsewhere match them by value.
                comboBox.Items.Add(day);
            }
            // Clamps to the month's length: a preferred day of 31 becomes 30 when April is chosen.
            comboBox.SelectedItem = Math.Min(preferredDay, days);
        }

        private void DateSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Skips calls made before the constructor finishes or before all four combo boxes are
            // assigned.
            if (_initializing || StartMonthComboBox == null || StartDayComboBox == null || EndMonthComboBox == null || EndDayComboBox == null)
            {
                return;
            }

            if (sender == StartMonthComboBox && StartMonthComboBox.SelectedItem is ComboBoxItem startItem)
            {
                // Keeps the day already chosen across a month change and falls back to 1 when no
                // day is selected.
                int startPreferredDay = StartDayComboBox.SelectedItem is int startDay ? startDay : 1;
                PopulateDays(StartDayComboBox, (int)startItem.Tag, startPreferredDay);
            }
            else if (sender == EndMonthComboBox && EndMonthComboBox.SelectedItem is ComboBoxItem endItem)
            {
                int endPreferredDay = EndDayComboBox.SelectedItem is int endDay ? endDay : 1;
                PopulateDays(EndDayComboBox, (int)endItem.Tag, endPreferredDay);
            }

            RefreshResults();
        }

        /// <summary>
        /// Packs a date into one sortable number, for example March 5 → 305. Because a day is
        /// always below 100, comparing keys matches calendar order within a year.
        /// </summary>
        private static int CalendarKey(int month, int day)
        {
            return month * 100 + day;
        }

        private static bool IsWithinRange(int month, int day, int startMonth, int startDay, int endMonth, int endDay)
        {
            int value = CalendarKey(month, day);
            int start = CalendarKey(startMonth, startDay);
            int end = CalendarKey(endMonth, endDay);

            // A start after the end means a wrapping range. For December 20 → January 10 (1220 →
            // 110), 1225 matches through the first test, 105 through the second, and 601 through
            // neither. Equal keys select a single day.
            return start <= end
                ? value >= start && value <= end
                : value >= start || value <= end;
        }

        private void RefreshResults()
        {
            if (ResultsPanel == null || ResultStatusText == null || DeleteAllButton == null)
            {
                return;
            }

            // Returns and keeps the previous results when any selection is missing, such as while
            // a day list is being refilled.
            if (!(StartMonthComboBox.SelectedItem is ComboBoxItem startMonthItem) ||
                !(StartDayComboBox.SelectedItem is int startDay) ||
                !(EndMonthComboBox.SelectedItem is ComboBoxItem endMonthItem) ||
                !(EndDayComboBox.SelectedItem is int endDay))
            {
                return;
            }

            int startMonth = (int)startMonthItem.Tag;
            int endMonth = (int)endMonthItem.Tag;

            // Orders by days from the start date, so a wrapping range lists December entries
            // before January ones. Ties fall back to name, then event type.
            _matches = _allEvents
                .Where(storedEvent => IsWithinRange(storedEvent.Month, storedEvent.Day, startMonth, startDay, endMonth, endDay))
                .OrderBy(storedEvent => RangeSortKey(storedEvent.Month, storedEvent.Day, startMonth, startDay))
                .ThenBy(storedEvent => storedEvent.Name)
                .ThenBy(storedEvent => storedEvent.EventType)
                .ToList();

            ResultsPanel.Children.Clear();
            DeleteAllButton.IsEnabled = _matches.Count > 0;

            // Year 2000 is used so that February 29 can be formatted.
            string startText = new DateTime(2000, startMonth, startDay).ToString("MMMM d");
            string endText = new DateTime(2000, endMonth, endDay).ToString("MMMM d");
            // Uses the same key comparison as IsWithinRange to tell when the range wraps.
            bool crossesYearBoundary = CalendarKey(startMonth, startDay) > CalendarKey(endMonth, endDay);
            string rangeText = startText + " through " + endText + (crossesYearBoundary ? " (crosses New Year)" : "");

            if (_matches.Count == 0)
            {
                ResultStatusText.Text = "No entries recorded from " + rangeText + ".";
                ResultsPanel.Children.Add(new TextBlock
                {
                    Text = "Nothing will be deleted.",
                    FontSize = 15,
                    Foreground = ThemeManager.GetBrush("ThemeBrush5D6D7E"),
                    Margin = new Thickness(10)
                });
                return;
            }

            ResultStatusText.Text = _matches.Count == 1
                ? "1 entry recorded from " + rangeText
                : _matches.Count + " entries recorded from " + rangeText;

            foreach (StoredEvent storedEvent in _matches)
            {
                ResultsPanel.Children.Add(CreateResultCard(storedEvent));
            }
        }

        /// <summary>
        /// Counts days from the start date to the given date, pushing dates before the start into
        /// the next year. With a start of December 20, December 25 gives 5 and January 5 gives 16.
        /// AddYears turns February 29 into February 28 of 2001.
        /// </summary>
        private static int RangeSortKey(int month, int day, int startMonth, int startDay)
        {
            DateTime start = new DateTime(2000, startMonth, startDay);
            DateTime current = new DateTime(2000, month, day);
            if (current < start)
            {
                current = current.AddYears(1);
            }

            return (current - start).Days;
        }

        /// <summary>
        /// Builds one result card: the name, the date with the event type, and a year line. The
        /// label is "Birth year" only for the "Birthday" type, and a missing StartYear shows as
        /// "Unknown".
        /// </summary>
        private static Border CreateResultCard(StoredEvent storedEvent)
        {
            Border border = new Border
            {
                Background = ThemeManager.GetBrush("ThemeBrushF8FBFF"),
                BorderBrush = ThemeManager.GetBrush("ThemeBrushD7DFE8"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(5),
                Margin = new Thickness(0, 0, 0, 8),
                Padding = new Thickness(12)
            };

            StackPanel panel = new StackPanel();
            panel.Children.Add(new TextBlock
            {
                Text = storedEvent.Name,
                FontSize = 16,
                FontWeight = FontWeights.SemiBold,
                Foreground = ThemeManager.GetBrush("ThemeBrush17202A"),
                TextWrapping = TextWrapping.Wrap
            });

            DateTime displayDate = new DateTime(2000, storedEvent.Month, storedEvent.Day);
            panel.Children.Add(new TextBlock
            {
                Text = displayDate.ToString("MMMM d") + "  •  " + storedEvent.EventType,
                FontSize = 14,
                Foreground = ThemeManager.GetBrush("ThemeBrush5D6D7E"),
                Margin = new Thickness(0, 4, 0, 0)
            });

            string yearLabel = storedEvent.EventType == "Birthday" ? "Birth year" : "Starting year";
            string yearValue = storedEvent.StartYear.HasValue ? storedEvent.StartYear.Value.ToString() : "Unknown";
            panel.Children.Add(new TextBlock
            {
                Text = yearLabel + ": " + yearValue,
                FontSize = 13,
                Foreground = ThemeManager.GetBrush("ThemeBrush5D6D7E"),
                Margin = new Thickness(0, 4, 0, 0)
            });

            border.Child = panel;
            return border;
        }

        private void DeleteAllButton_Click(object sender, RoutedEventArgs e)
        {
            // Reads the selections again so the dialog text describes the range actually on
            // screen.
            if (_matches.Count == 0 ||
                !(StartMonthComboBox.SelectedItem is ComboBoxItem startMonthItem) ||
                !(StartDayComboBox.SelectedItem is int startDay) ||
                !(EndMonthComboBox.SelectedItem is ComboBoxItem endMonthItem) ||
                !(EndDayComboBox.SelectedItem is int endDay))
            {
                return;
            }

            int startMonth = (int)startMonthItem.Tag;
            int endMonth = (int)endMonthItem.Tag;
            string startText = new DateTime(2000, startMonth, startDay).ToString("MMMM d");
            string endText = new DateTime(2000, endMonth, endDay).ToString("MMMM d");
            // Lists every match, one line each, so the user sees exactly what will be removed.
            string itemList = string.Join("\n", _matches.Select(item => "• " + new DateTime(2000, item.Month, item.Day).ToString("MMM d") + " — " + item.Name + " (" + item.EventType + ")"));
            // No is the default button, so pressing Enter does not confirm the deletion.
            MessageBoxResult choice = MessageBox.Show(
                "Permanently delete ALL " + _matches.Count + " listed entr" + (_matches.Count == 1 ? "y" : "ies") + " from " + startText + " through " + endText + "?\n\n" + itemList + "\n\nThis cannot be undone.",
                "Confirm Delete Entries by Date Range",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning,
                MessageBoxResult.No);

            if (choice != MessageBoxResult.Yes)
            {
                return;
            }

            try
            {
                int deletedCount = 0;
                foreach (StoredEvent storedEvent in _matches.ToList())
                {
                    // Deletes by Id. A false return is neither counted nor removed from the cache.
                    if (DatabaseManager.DeleteEvent(storedEvent.Id))
                    {
                        deletedCount++;
                        // Set at once, and the entry dropped from the list, so a later failure
                        // still leaves the opener and this window knowing of it.
                        RecordsChanged = true;
                        _allEvents.Remove(storedEvent);
                    }
                }

                // Reloads from the database, so the next filter reflects what is really stored;
                // the refreshed list then shows whatever could not be deleted.
                _allEvents = DatabaseManager.GetAllEvents();
                RefreshResults();
                MessageBox.Show(deletedCount == 1 ? "1 entry was deleted." : deletedCount + " entries were deleted.", "Delete Entries by Date Range", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                // The cache already lacks the entries removed before the failure, so this refresh
                // shows what remains without reading the database again.
                RefreshResults();
                MessageBox.Show("VELSANOR could not complete the deletion.\n\n" + ex.Message, "Delete Entries by Date Range Failed", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // Closing is the only exit; the opener reads RecordsChanged afterward.
            Close();
        }
    }
}
