/*
 * Shows one month as a grid of 42 day cells with a mark for each stored event on that day. Every
 * menu command is routed to a dialog, a DatabaseManager call, an import or export service, or the
 * print service. All events are held in _events, which ReloadEvents refreshes after any change,
 * and each render filters that list by month and day. A one-minute timer notices when the date
 * changes, then redraws, refreshes open desktop notes and shows the pop-up reminders due that day.
 * Dialogs opened through ShowDialogAndReload report changes back through DialogResult or a
 * RecordsChanged flag.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;

namespace VELSANOR;

/// <summary>
/// The month calendar and the menu that opens every other window. Colours come from ThemeManager's
/// keys by resource reference, so a theme switch repaints the calendar without a rebuild.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Always the first day of the shown month.
    /// </summary>
    private DateTime _displayedMonth = new(DateTime.Today.Year, DateTime.Today.Month, 1);

    /// <summary>
    /// Loaded from the database by ReloadEvents; moving between months only redraws from this list.
    /// </summary>
    private List<StoredEvent> _events = new();

    /// <summary>
    /// The day the calendar and reminders were last brought up to date; the timer compares it
    /// with DateTime.Today once a minute.
    /// </summary>
    private DateTime _currentDay = DateTime.Today;

    private readonly DispatcherTimer _dayChangeTimer = new() { Interval = TimeSpan.FromMinutes(1) };

    /// <summary>
    /// The list-mode desktop note opened from the View menu, while it is open.
    /// </summary>
    private DesktopReminderWindow? _desktopReminderWindow;

    public MainWindow()
    {
        InitializeComponent();
        DarkModeMenuItem.IsChecked = ThemeManager.IsDarkMode;
        // Events are loaded and drawn before the window appears; pop-up reminders wait for Loaded.
        ReloadEvents();
        // Only the handler is attached here; the timer first runs once MainWindow_Loaded starts
        // it.
        _dayChangeTimer.Tick += DayChangeTimer_Tick;
    }

    /// <summary>
    /// Also runs when the program starts minimized with --startup.
    /// </summary>
    private void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        // The tick does nothing until the date changes, so without this call the reminders due on
        // the start day would not appear until the next day.
        ShowDuePopupReminders();
        _dayChangeTimer.Start();
    }

    private void DayChangeTimer_Tick(object? sender, EventArgs e)
    {
        // Most ticks end here; work is done only on the first tick after the date has changed.
        if (DateTime.Today == _currentDay)
        {
            return;
        }

        // Updated first, so later ticks on the new day return early.
        _currentDay = DateTime.Today;
        RenderCalendar();
        // Every open DesktopReminderWindow is refreshed, both the list note and the single-event
        // pop-ups opened by ShowDuePopupReminders.
        foreach (DesktopReminderWindow reminderWindow in Application.Current.Windows.OfType<DesktopReminderWindow>())
        {
            reminderWindow.RefreshForDateChange();
        }

        ShowDuePopupReminders();
    }

    /// <summary>
    /// Each event due today opens in its own pop-up and is marked as shown, so it shows once a day.
    /// </summary>
    private static void ShowDuePopupReminders()
    {
        DateTime today = DateTime.Today;
        foreach (StoredEvent storedEvent in DatabaseManager.GetDuePopupReminders(today))
        {
            new DesktopReminderWindow(storedEvent).Show();
            DatabaseManager.MarkPopupReminderShown(storedEvent.Id, today);
        }
    }

    private void ReloadEvents()
    {
        _events = DatabaseManager.GetAllEvents();
        RenderCalendar();
        // The open list note, if any, is refreshed as well, so changes made through a dialog reach
        // it.
        _desktopReminderWindow?.RefreshForDateChange();
    }

    private void RenderCalendar()
    {
        MonthTitleText.Text = _displayedMonth.ToString("MMMM yyyy");
        DayGrid.Children.Clear();

        // DayOfWeek has Sunday as 0; adding 6 mod 7 makes Monday column 0, as in the printed
        // calendar.
        int firstColumn = ((int)_displayedMonth.DayOfWeek + 6) % 7;
        int daysInMonth = DateTime.DaysInMonth(_displayedMonth.Year, _displayedMonth.Month);

        // Six rows of seven are always drawn: a 31-day month that starts on a Sunday begins in
        // column 6 and needs 37 cells.
        for (int position = 0; position < 42; position++)
        {
            // With firstColumn 2, positions 0 and 1 give days -1 and 0, which become blank cells,
            // and position 2 is day 1.
            int day = position - firstColumn + 1;
            // Columns 5 and 6 are Saturday and Sunday because column 0 is Monday; blank cells in
            // those columns get the weekend shade too.
            bool weekend = position % 7 >= 5;
            DateTime? date = day >= 1 && day <= daysInMonth
                ? new DateTime(_displayedMonth.Year, _displayedMonth.Month, day)
                : null;
            DayGrid.Children.Add(CreateDayCell(date, weekend));
        }
    }

    /// <summary>
    /// A null date is a blank cell before or after the month. Only the shown year's dates exist, so
    /// a 29 February event appears in leap years alone.
    /// </summary>
    private Border CreateDayCell(DateTime? date, bool weekend)
    {
        // A null date never equals today, so blank cells are never marked as today.
        bool isToday = date == DateTime.Today;
        var cell = new Border
        {
            BorderThickness = new Thickness(isToday ? 2 : 0.5),
            Padding = new Thickness(4)
        };
        // Today's brush wins over the weekend brush, so today keeps its highlight on a Saturday or
        // Sunday.
        cell.SetResourceReference(
            Border.BackgroundProperty,
            isToday ? "ThemeCalendarTodayBrush" : weekend ? "ThemeCalendarWeekendBrush" : "ThemeCalendarWeekdayBrush");
        cell.SetResourceReference(
            Border.BorderBrushProperty,
            isToday ? "ThemeCalendarTodayBorderBrush" : "ThemeBadgeBorderBrush");

        if (date is not DateTime cellDate)
        {
            return cell;
        }

        var panel = new StackPanel();
        var dayNumber = new TextBlock
        {
            Text = cellDate.Day.ToString(CultureInfo.CurrentCulture),
            FontWeight = FontWeights.Bold
        };
        dayNumber.SetResourceReference(TextBlock.ForegroundProperty, "ThemeBrush17202A");
        panel.Children.Add(dayNumber);

        // Events match on month and day alone, so each one recurs every year; the marks in a cell
        // are sorted by name.
        foreach (StoredEvent storedEvent in _events
                     .Where(item => item.Month == cellDate.Month && item.Day == cellDate.Day)
                     .OrderBy(item => item.Name))
        {
            panel.Children.Add(CreateEventMark(storedEvent, cellDate.Year));
        }

        // A day with more marks than fit can be scrolled instead of cut off.
        cell.Child = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = panel
        };
        return cell;
    }

    private Border CreateEventMark(StoredEvent storedEvent, int year)
    {
        bool isBirthday = storedEvent.EventType == "Birthday";
        string text = (isBirthday ? "B: " : "A: ") + storedEvent.Name;
        // The years reached in the shown year, as the printed calendar shows them; a later start
        // year adds nothing.
        if (storedEvent.StartYear is int startYear && startYear <= year)
        {
            text += $" ({year - startYear})";
        }

        var label = new TextBlock
        {
            Text = text,
            FontSize = 12,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        label.SetResourceReference(TextBlock.ForegroundProperty, "ThemeBrush17202A");

        // The tooltip repeats the full text for labels trimmed with an ellipsis, and Tag carries
        // the record to the click handler.
        var mark = new Border
        {
            Child = label,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(3),
            Padding = new Thickness(4, 1, 4, 1),
            Margin = new Thickness(0, 2, 0, 0),
            Cursor = Cursors.Hand,
            ToolTip = storedEvent.EventType + ": " + text,
            Tag = storedEvent
        };
        mark.SetResourceReference(
            Border.BackgroundProperty,
            isBirthday ? "ThemeBirthdayBadgeBrush" : "ThemeAnniversaryBadgeBrush");
        mark.SetResourceReference(Border.BorderBrushProperty, "ThemeBadgeBorderBrush");
        mark.MouseLeftButtonUp += EventMark_MouseLeftButtonUp;
        return mark;
    }

    private void EventMark_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // The property pattern ignores any sender that is not a mark carrying a record.
        if (sender is Border { Tag: StoredEvent storedEvent })
        {
            ShowDialogAndReload(new EditEventWindow(storedEvent));
        }
    }

    /// <summary>
    /// Opens a window as a dialog of this one and reloads the calendar when it reports a change:
    /// DialogResult true, or its RecordsChanged flag.
    /// </summary>
    private void ShowDialogAndReload(Window window, Func<bool>? recordsChanged = null)
    {
        window.Owner = this;
        // The flag is read only after ShowDialog returns, so a window closed without DialogResult
        // true still causes a reload if it changed records.
        if (window.ShowDialog() == true || recordsChanged?.Invoke() == true)
        {
            ReloadEvents();
        }
    }

    private void PreviousMonthButton_Click(object sender, RoutedEventArgs e)
    {
        // AddMonths on the first of a month always lands on a first, which keeps _displayedMonth's
        // rule.
        _displayedMonth = _displayedMonth.AddMonths(-1);
        RenderCalendar();
    }

    private void NextMonthButton_Click(object sender, RoutedEventArgs e)
    {
        _displayedMonth = _displayedMonth.AddMonths(1);
        RenderCalendar();
    }

    private void TodayButton_Click(object sender, RoutedEventArgs e)
    {
        _displayedMonth = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        RenderCalendar();
    }

    private void AddEventMenuItem_Click(object sender, RoutedEventArgs e)
    {
        ShowDialogAndReload(new EditEventWindow());
    }

    private void SearchMenuItem_Click(object sender, RoutedEventArgs e)
    {
        var window = new SearchEventWindow();
        ShowDialogAndReload(window, () => window.RecordsChanged);
    }

    private void DeleteEventMenuItem_Click(object sender, RoutedEventArgs e)
    {
        var window = new DeleteEventWindow();
        ShowDialogAndReload(window, () => window.RecordsChanged);
    }

    private void DeleteEntriesByDateMenuItem_Click(object sender, RoutedEventArgs e)
    {
        var window = new DeleteEntriesByDateWindow();
        ShowDialogAndReload(window, () => window.RecordsChanged);
    }

    private void DeleteEntriesByDateRangeMenuItem_Click(object sender, RoutedEventArgs e)
    {
        var window = new DeleteEntriesByDateRangeWindow();
        ShowDialogAndReload(window, () => window.RecordsChanged);
    }

    private void DeleteAllEntriesMenuItem_Click(object sender, RoutedEventArgs e)
    {
        // The count comes from the database rather than _events, so the prompt shows the stored
        // total.
        int count = DatabaseManager.GetAllEvents().Count;
        if (count == 0)
        {
            ShowMessage("There are no entries to delete.", "Delete All Entries", MessageBoxImage.Information);
            return;
        }

        // A count of 1 reads "entry" and any other count reads "entries".
        if (!ConfirmWarning(
                $"Permanently delete ALL {count} entr{(count == 1 ? "y" : "ies")}?\n\nThis cannot be undone.",
                "Confirm Delete All Entries"))
        {
            return;
        }

        try
        {
            // The message uses the number DeleteAllEvents returns, not the count shown in the
            // prompt.
            int deleted = DatabaseManager.DeleteAllEvents();
            ReloadEvents();
            ShowMessage(deleted == 1 ? "1 entry was deleted." : $"{deleted} entries were deleted.", "Delete All Entries", MessageBoxImage.Information);
        }
        catch (Exception exception)
        {
            ShowMessage("VELSANOR could not complete the deletion.\n\n" + exception.Message, "Delete All Entries Failed", MessageBoxImage.Error);
        }
    }

    private void ImportRecordsMenuItem_Click(object sender, RoutedEventArgs e)
    {
        var openDialog = new OpenFileDialog
        {
            Title = "Import Records from Excel",
            Filter = "Excel workbook (*.xlsx)|*.xlsx"
        };
        if (openDialog.ShowDialog(this) != true)
        {
            return;
        }

        try
        {
            // AddEvents checks every record and the trial limit before it writes, and writes all
            // of them or none.
            int imported = DatabaseManager.AddEvents(ExcelImportService.ReadEvents(openDialog.FileName));
            ReloadEvents();
            ShowMessage(imported == 1 ? "1 record was imported." : $"{imported} records were imported.", "Import Records from Excel", MessageBoxImage.Information);
        }
        catch (Exception exception)
        {
            // The exception's own message is shown; for a bad cell, ExcelImportService names the
            // row and column, such as "Row 3" and "Month".
            ShowMessage(exception.Message, "Import Records from Excel", MessageBoxImage.Warning);
        }
    }

    private void ImportDatabaseMenuItem_Click(object sender, RoutedEventArgs e)
    {
        var openDialog = new OpenFileDialog
        {
            Title = "Import Database",
            Filter = "VELSANOR database (*.db)|*.db"
        };
        if (openDialog.ShowDialog(this) != true)
        {
            return;
        }

        // Asked only after a file is chosen, so the prompt can name it.
        if (!ConfirmWarning(
                "All current records will be replaced by the records in\n" + openDialog.FileName + "\n\nThis cannot be undone. Import this database?",
                "Confirm Import Database"))
        {
            return;
        }

        try
        {
            DatabaseManager.ImportDatabase(openDialog.FileName);
            ReloadEvents();
            ShowMessage("The database was imported.", "Import Database", MessageBoxImage.Information);
        }
        catch (Exception exception)
        {
            // A refused or failed import leaves the current database as it was.
            ShowMessage(exception.Message, "Import Database Failed", MessageBoxImage.Warning);
        }
    }

    private void BackUpDatabaseMenuItem_Click(object sender, RoutedEventArgs e)
    {
        var saveDialog = new SaveFileDialog
        {
            Title = "Back Up Database",
            Filter = "VELSANOR database (*.db)|*.db",
            DefaultExt = ".db",
            FileName = $"VELSANOR Backup {DateTime.Today:yyyy-MM-dd}"
        };
        if (saveDialog.ShowDialog(this) != true)
        {
            return;
        }

        try
        {
            // Copies the database file as it stands, replacing the chosen file if it exists.
            File.Copy(DatabaseManager.GetDatabasePath(), saveDialog.FileName, overwrite: true);
            ShowMessage("The database was backed up to " + saveDialog.FileName + ".", "Back Up Database", MessageBoxImage.Information);
        }
        catch (Exception exception)
        {
            ShowMessage("VELSANOR could not back up the database.\n\n" + exception.Message, "Back Up Database Failed", MessageBoxImage.Error);
        }
    }

    private void ExcelReportMenuItem_Click(object sender, RoutedEventArgs e)
    {
        // The period window supplies StartDate and EndDate, plus the description used in both the
        // file name and the report.
        var periodWindow = new ReportPeriodWindow("Excel Report") { Owner = this };
        if (periodWindow.ShowDialog() != true)
        {
            return;
        }

        var saveDialog = new SaveFileDialog
        {
            Title = "Save Excel Report",
            Filter = "Excel workbook (*.xlsx)|*.xlsx",
            DefaultExt = ".xlsx",
            FileName = "VELSANOR Report - " + periodWindow.SelectionDescription
        };
        if (saveDialog.ShowDialog(this) != true)
        {
            return;
        }

        try
        {
            // Occurrences are built only after a file is chosen, from a fresh read of the
            // database.
            var occurrences = ExcelExportService.BuildOccurrences(
                DatabaseManager.GetAllEvents(),
                periodWindow.StartDate,
                periodWindow.EndDate);
            ExcelExportService.Export(saveDialog.FileName, periodWindow.SelectionDescription, occurrences);

            ShowMessage(
                (occurrences.Count == 1 ? "1 event occurrence was" : $"{occurrences.Count} event occurrences were") +
                " saved to " + saveDialog.FileName + ".",
                "Excel Report",
                MessageBoxImage.Information);
        }
        catch (Exception exception)
        {
            ShowMessage("VELSANOR could not save the Excel report.\n\n" + exception.Message, "Excel Report", MessageBoxImage.Error);
        }
    }

    private void PrintReportMenuItem_Click(object sender, RoutedEventArgs e)
    {
        var periodWindow = new ReportPeriodWindow("Print Report") { Owner = this };
        if (periodWindow.ShowDialog() != true)
        {
            return;
        }

        // Built the same way as for the Excel report, then handed to the print service instead of
        // written to a file.
        var occurrences = ExcelExportService.BuildOccurrences(
            DatabaseManager.GetAllEvents(),
            periodWindow.StartDate,
            periodWindow.EndDate);
        PrintReportService.Print(this, periodWindow.SelectionDescription, occurrences);
    }

    private void PrintCalendarMenuItem_Click(object sender, RoutedEventArgs e)
    {
        // Prints the month being shown, which may not be the current month.
        PrintReportService.PrintCalendar(this, _displayedMonth, DatabaseManager.GetAllEvents());
    }

    /// <summary>
    /// The note sits on the desktop: it is not modal and has no owner.
    /// </summary>
    private void DesktopReminderMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (_desktopReminderWindow is null)
        {
            _desktopReminderWindow = new DesktopReminderWindow();
            // Clearing the field on close lets the next click open a new note.
            _desktopReminderWindow.Closed += (_, _) => _desktopReminderWindow = null;
            _desktopReminderWindow.Show();
        }

        // A second click brings the note that is already open to the front instead of opening
        // another.
        _desktopReminderWindow.Activate();
    }

    private void DarkModeMenuItem_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            ThemeManager.Apply(!ThemeManager.IsDarkMode);
        }
        catch (Exception exception)
        {
            // Apply switches the brushes before it saves, so only the saved choice is lost.
            ShowMessage("VELSANOR could not save the theme setting.\n\n" + exception.Message, "Dark Mode", MessageBoxImage.Warning);
        }

        // Read back after the attempt, so the tick mark follows the theme actually in force.
        DarkModeMenuItem.IsChecked = ThemeManager.IsDarkMode;
    }

    private void SettingsMenuItem_Click(object sender, RoutedEventArgs e)
    {
        // Settings and Licensing report changes only through DialogResult.
        ShowDialogAndReload(new SettingsWindow());
    }

    private void LicensingMenuItem_Click(object sender, RoutedEventArgs e)
    {
        ShowDialogAndReload(new LicensingWindow());
    }

    private void ExitMenuItem_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// No is the default, so pressing Enter on the warning changes nothing.
    /// </summary>
    private bool ConfirmWarning(string message, string caption)
    {
        return MessageBox.Show(this, message, caption, MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) == MessageBoxResult.Yes;
    }

    private void ShowMessage(string message, string caption, MessageBoxImage image)
    {
        MessageBox.Show(this, message, caption, MessageBoxButton.OK, image);
    }
}
