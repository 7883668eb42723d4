/*
 * Turns one of three period modes (a month, a calendar year or a custom date range) into an
 * inclusive start and end date plus a display label. The constructor fills the month and year
 * lists, defaults them to today and shows the panel for whichever radio is checked.
 * ContinueButton_Click validates the active mode's inputs and then sets StartDate, EndDate and
 * SelectionDescription before setting DialogResult. On invalid input it shows a warning and
 * returns, so the dialog stays open and those properties keep their earlier values
 * (DateTime.MinValue and an empty string if nothing succeeded yet).
 */
using System;
using System.Globalization;
using System.Windows;

namespace VELSANOR;

/// <summary>
/// Collects the monthly, annual or date-range period used by Reports and Print.
/// </summary>
public partial class ReportPeriodWindow : Window
{
    public DateTime StartDate { get; private set; }

    public DateTime EndDate { get; private set; }

    public string SelectionDescription { get; private set; } = string.Empty;

    public ReportPeriodWindow(string operationName)
    {
        InitializeComponent();
        Title = operationName;
        HeadingText.Text = operationName;

        DateTime today = DateTime.Today;
        for (int index = 1; index <= 12; index++)
        {
            MonthComboBox.Items.Add(CultureInfo.CurrentCulture.DateTimeFormat.GetMonthName(index));
        }
        // Years run from ten back to twenty ahead. They are stored as boxed ints, which the "is
        // not int" checks in ContinueButton_Click rely on.
        for (int year = today.Year - 10; year <= today.Year + 20; year++)
        {
            MonthYearComboBox.Items.Add(year);
            YearComboBox.Items.Add(year);
        }

        // SelectedIndex is zero-based and months are one-based; ContinueButton_Click adds the 1
        // back.
        MonthComboBox.SelectedIndex = today.Month - 1;
        MonthYearComboBox.SelectedItem = today.Year;
        YearComboBox.SelectedItem = today.Year;
        StartDatePicker.SelectedDate = today;
        EndDatePicker.SelectedDate = today.AddMonths(1);
        UpdateSelectionPanels();
    }

    private void SelectionMode_Checked(object sender, RoutedEventArgs e)
    {
        // Checked can be raised while InitializeComponent is still loading the XAML, before the
        // panel fields exist; the constructor's own UpdateSelectionPanels call sets the initial
        // state instead.
        if (!IsInitialized)
        {
            return;
        }

        UpdateSelectionPanels();
    }

    private void UpdateSelectionPanels()
    {
        // Each panel follows its own radio, and Collapsed rather than Hidden means an unselected
        // panel takes up no layout space.
        MonthPanel.Visibility = MonthRadio.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        YearPanel.Visibility = YearRadio.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        RangePanel.Visibility = RangeRadio.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
    }

    private void ContinueButton_Click(object sender, RoutedEventArgs e)
    {
        if (MonthRadio.IsChecked == true)
        {
            if (MonthComboBox.SelectedIndex < 0 || MonthYearComboBox.SelectedItem is not int monthYear)
            {
                ShowSelectionError("Please select a month and year.");
                return;
            }

            int month = MonthComboBox.SelectedIndex + 1;
            StartDate = new DateTime(monthYear, month, 1);
            // The end is the last day of the month, at midnight. For example, February 2024 gives
            // 2024-02-01, plus one month is 2024-03-01, minus one day is 2024-02-29.
            EndDate = StartDate.AddMonths(1).AddDays(-1);
            // The month label uses the current culture's month name, while the year-only label
            // below is formatted invariantly.
            SelectionDescription = StartDate.ToString("MMMM yyyy");
        }
        else if (YearRadio.IsChecked == true)
        {
            if (YearComboBox.SelectedItem is not int year)
            {
                ShowSelectionError("Please select a year.");
                return;
            }

            StartDate = new DateTime(year, 1, 1);
            EndDate = new DateTime(year, 12, 31);
            SelectionDescription = year.ToString(CultureInfo.InvariantCulture);
        }
        else
        {
            // Range mode is the fallback whenever neither the month nor the year radio is checked.
            if (StartDatePicker.SelectedDate is not DateTime start || EndDatePicker.SelectedDate is not DateTime end)
            {
                ShowSelectionError("Please select both a start date and an end date.");
                return;
            }

            // Only the date parts are compared, so equal dates pass and give a one-day range.
            if (end.Date < start.Date)
            {
                ShowSelectionError("The end date cannot be earlier than the start date.");
                return;
            }

            StartDate = start.Date;
            EndDate = end.Date;
            SelectionDescription = $"{StartDate:MMMM d, yyyy} through {EndDate:MMMM d, yyyy}";
        }

        // Setting DialogResult closes a window opened with ShowDialog and reports true to the
        // caller.
        DialogResult = true;
    }

    private void ShowSelectionError(string message)
    {
        MessageBox.Show(this, message, "Select Report Period", MessageBoxButton.OK, MessageBoxImage.Warning);
    }
}
