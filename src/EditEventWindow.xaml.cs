/*
 * Fills the add/edit form from an optional stored record and keeps the day list matched to the
 * chosen month. On Save it checks the input before passing it to DatabaseManager to add or update.
 * The month and day lists come from DeleteEntriesByDateRangeWindow's helpers, and each month item
 * carries its month number in Tag. A failed check or a save error shows a message and keeps the
 * window open; only a completed save sets DialogResult.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace VELSANOR;

/// <summary>
/// Adds a record when opened without one, or edits the record it is given. A successful save
/// closes the window with DialogResult true; Cancel saves nothing.
/// </summary>
public partial class EditEventWindow : Window
{
    /// <summary>
    /// Null in add mode.
    /// </summary>
    private readonly StoredEvent? _storedEvent;

    public EditEventWindow()
    {
        InitializeEditWindow();
    }

    /// <summary>
    /// The record is stored before InitializeEditWindow runs, because that method chooses add or
    /// edit mode from _storedEvent.
    /// </summary>
    internal EditEventWindow(StoredEvent storedEvent)
    {
        _storedEvent = storedEvent;

        InitializeEditWindow();
    }

    private void InitializeEditWindow()
    {
        InitializeComponent();

        // The month and day lists are filled as in the delete windows: February has 29 days.
        DeleteEntriesByDateRangeWindow.PopulateMonths(MonthComboBox);

        if (_storedEvent is null)
        {
            Title = "Add Person/Event";
            // The month list starts at index 0, so month 3 is index 2.
            MonthComboBox.SelectedIndex = DateTime.Today.Month - 1;
            DeleteEntriesByDateRangeWindow.PopulateDays(DayComboBox, DateTime.Today.Month, DateTime.Today.Day);
        }
        else
        {
            Title = "Edit Person/Event";
            NameTextBox.Text = _storedEvent.Name;
            // Any type other than Anniversary maps to index 0, the Birthday entry, matching how
            // Save maps index 1 back to Anniversary.
            EventTypeComboBox.SelectedIndex = _storedEvent.EventType == "Anniversary" ? 1 : 0;
            MonthComboBox.SelectedIndex = _storedEvent.Month - 1;
            DeleteEntriesByDateRangeWindow.PopulateDays(DayComboBox, _storedEvent.Month, _storedEvent.Day);
            // A record without a start year leaves the box blank, which Save reads back as null.
            StartYearTextBox.Text = _storedEvent.StartYear?.ToString() ?? string.Empty;
            NoteTextBox.Text = _storedEvent.Note;
            PopupReminderCheckBox.IsChecked = _storedEvent.PopupReminder;
        }

        HeadingText.Text = Title;
        NameTextBox.Focus();
    }

    private void MonthComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The constructor fills the day list itself once the first month is selected.
        if (MonthComboBox.SelectedItem is not ComboBoxItem monthItem || DayComboBox.Items.Count == 0)
        {
            return;
        }

        // The current day is passed as the preferred day so a month change keeps it where
        // PopulateDays can; with nothing selected, day 1 is asked for.
        int preferredDay = DayComboBox.SelectedItem is int currentDay ? currentDay : 1;
        DeleteEntriesByDateRangeWindow.PopulateDays(DayComboBox, (int)monthItem.Tag, preferredDay);
    }

    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        // The name is stored trimmed, and a name of only spaces is refused.
        string name = NameTextBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(name))
        {
            ShowMessage("A name or event name is required.", MessageBoxImage.Warning);
            return;
        }

        int? startYear = null;
        string yearText = StartYearTextBox.Text.Trim();
        // A blank box means no start year; other text must parse as a whole number, so "1990" is
        // kept and "19a0" is refused.
        if (yearText.Length > 0)
        {
            if (!int.TryParse(yearText, out int year))
            {
                ShowMessage("The birth / start year must be a whole number, or left blank.", MessageBoxImage.Warning);
                return;
            }

            startYear = year;
        }

        // The day items are ints, so an empty or unselected day list fails this check.
        if (MonthComboBox.SelectedItem is not ComboBoxItem monthItem || DayComboBox.SelectedItem is not int day)
        {
            ShowMessage("Please select a month and day.", MessageBoxImage.Warning);
            return;
        }

        int month = (int)monthItem.Tag;
        string eventType = EventTypeComboBox.SelectedIndex == 1 ? "Anniversary" : "Birthday";
        string note = NoteTextBox.Text;
        bool popupReminder = PopupReminderCheckBox.IsChecked == true;

        try
        {
            // Add mode inserts a new record; edit mode updates by the stored Id and treats a false
            // result as a missing record.
            if (_storedEvent is null)
            {
                DatabaseManager.AddEvent(name, eventType, month, day, note, startYear, popupReminder);
            }
            else if (!DatabaseManager.UpdateEvent(_storedEvent.Id, name, eventType, month, day, note, startYear, popupReminder))
            {
                ShowMessage("The record could not be saved because it was not found.", MessageBoxImage.Information);
                return;
            }
        }
        catch (InvalidOperationException exception)
        {
            // The trial limit: the window stays open so nothing typed is lost.
            ShowMessage(exception.Message, MessageBoxImage.Warning);
            return;
        }
        catch (Exception exception)
        {
            // Any other failure also keeps the window open, with the exception's text after a
            // fixed first line.
            ShowMessage("VELSANOR could not save the record.\n\n" + exception.Message, MessageBoxImage.Error);
            return;
        }

        // Setting DialogResult closes the dialog, and true is what tells
        // MainWindow.ShowDialogAndReload to reload.
        DialogResult = true;
    }

    private void ShowMessage(string message, MessageBoxImage image)
    {
        // Messages are owned by this window and use its title as the caption, so they read Add or
        // Edit to match the mode.
        MessageBox.Show(this, message, Title, MessageBoxButton.OK, image);
    }
}
