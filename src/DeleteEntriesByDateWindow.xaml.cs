/*
 * Lists the stored events recorded on one chosen month and day and deletes all of them after a
 * confirmation. The constructor selects today and loads every event once from DatabaseManager.
 * After that, each month or day change refilters that cached list in memory, and a month change
 * first refills the day list. Deleting works through the current matches, reloads the events from
 * the database, and sets RecordsChanged so the opener can tell the stored records changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace VELSANOR
{
    public partial class DeleteEntriesByDateWindow : Window
    {
        /// <summary>
        /// In-memory copy of every event, filtered on each selection change without a database
        /// query.
        /// </summary>
        private List<StoredEvent> _allEvents = new List<StoredEvent>();
        /// <summary>
        /// The entries on screen for the chosen date; the delete handler removes exactly these, so
        /// RefreshResults must keep them in step with the selections.
        /// </summary>
        private List<StoredEvent> _matches = new List<StoredEvent>();
        /// <summary>
        /// Stays true until the events are loaded, so the selection changes made by the constructor
        /// do not trigger a refresh early.
        /// </summary>
        private bool _initializing = true;
        /// <summary>
        /// Becomes true after the first successful delete and is never reset.
        /// </summary>
        public bool RecordsChanged { get; private set; }

        public DeleteEntriesByDateWindow()
        {
            InitializeComponent();
            PopulateMonths();
            // Month items are added January first, so today's month is at index Month - 1.
            MonthComboBox.SelectedIndex = DateTime.Today.Month - 1;
            PopulateDays(DateTime.Today.Month, DateTime.Today.Day);
            _allEvents = DatabaseManager.GetAllEvents();
            _initializing = false;
            RefreshResults();
        }

        private void PopulateMonths()
        {
            MonthComboBox.Items.Clear();
            for (int month = 1; month <= 12; month++)
            {
                MonthComboBox.Items.Add(new ComboBoxItem { Content = new DateTime(2000, month, 1).ToString("MMMM"), Tag = month });
            }
        }

        private void PopulateDays(int month, int preferredDay)
        {
            DayComboBox.Items.Clear();
            // Year 2000 is a leap year, so February offers day 29.
            int days = DateTime.DaysInMonth(2000, month);
            for (int day = 1; day <= days; day++)
            {
                DayComboBox.Items.Add(day);
            }
            // Clamps the preferred day to the month's length; day 31 becomes 30 for June.
            DayComboBox.SelectedItem = Math.Min(preferredDay, days);
        }

        private void DateSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_initializing || MonthComboBox == null || DayComboBox == null)
            {
                return;
            }

            if (sender == MonthComboBox && MonthComboBox.SelectedItem is ComboBoxItem monthItem)
            {
                // Keeps the chosen day when the month changes, or uses 1 if none is selected.
                int preferredDay = DayComboBox.SelectedItem is int currentDay ? currentDay : 1;
                PopulateDays((int)monthItem.Tag, preferredDay);
            }

            RefreshResults();
        }

        private void RefreshResults()
        {
            if (ResultsPanel == null || ResultStatusText == null || DeleteAllButton == null)
            {
                return;
            }

            // Returns with the old results still shown when either selection is missing, such as
            // during a day-list refill.
            if (!(MonthComboBox.SelectedItem is ComboBoxItem monthItem) || !(DayComboBox.SelectedItem is int day))
            {
                return;
            }

            int month = (int)monthItem.Tag;
            // Matches month and day exactly and ignores the year, sorted by name and then event
            // type.
            _matches = _allEvents
                .Where(storedEvent => storedEvent.Month == month && storedEvent.Day == day)
                .OrderBy(storedEvent => storedEvent.Name)
                .ThenBy(storedEvent => storedEvent.EventType)
                .ToList();

            ResultsPanel.Children.Clear();
            DeleteAllButton.IsEnabled = _matches.Count > 0;

            // Year 2000 allows February 29 to be formatted.
            string dateText = new DateTime(2000, month, day).ToString("MMMM d");
            if (_matches.Count == 0)
            {
                ResultStatusText.Text = "No entries recorded on " + dateText + ".";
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
                ? "1 entry recorded on " + dateText
                : _matches.Count + " entries recorded on " + dateText;

            foreach (StoredEvent storedEvent in _matches)
            {
                ResultsPanel.Children.Add(CreateResultCard(storedEvent));
            }
        }

        /// <summary>
        /// Builds a card with the name, the event type and a year line. The date is left off
        /// because every match shares it, "Birthday" gets a "Birth year" label, and a missing year
        /// reads "Unknown".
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

            panel.Children.Add(new TextBlock
            {
                Text = storedEvent.EventType,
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
            if (_matches.Count == 0 ||
                !(MonthComboBox.SelectedItem is ComboBoxItem monthItem) ||
                !(DayComboBox.SelectedItem is int day))
            {
                return;
            }

            int month = (int)monthItem.Tag;
            string dateText = new DateTime(2000, month, day).ToString("MMMM d");
            // One line per match, so the confirmation names each entry to be removed.
            string itemList = string.Join("\n", _matches.Select(item => "• " + item.Name + " (" + item.EventType + ")"));
            MessageBoxResult choice = MessageBox.Show(
                "Permanently delete ALL " + _matches.Count + " listed entr" + (_matches.Count == 1 ? "y" : "ies") + " for " + dateText + "?\n\n" + itemList + "\n\nThis cannot be undone.",
                "Confirm Delete Entries by Date",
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
                    // Deletes by Id. Failed deletes are not counted and stay in the cache.
                    if (DatabaseManager.DeleteEvent(storedEvent.Id))
                    {
                        deletedCount++;
                        // Set at once, and the entry dropped from the list, so a later failure
                        // still leaves the opener and this window knowing of it.
                        RecordsChanged = true;
                        _allEvents.Remove(storedEvent);
                    }
                }

                // Reloads from the database so the refreshed list shows only what is really still
                // stored.
                _allEvents = DatabaseManager.GetAllEvents();
                RefreshResults();
                MessageBox.Show(deletedCount == 1 ? "1 entry was deleted." : deletedCount + " entries were deleted.", "Delete Entries by Date", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                // Entries deleted before the exception are already gone from the cache, so this
                // refresh shows the remaining ones.
                RefreshResults();
                MessageBox.Show("VELSANOR could not complete the deletion.\n\n" + ex.Message, "Delete Entries by Date Failed", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
