/*
 * Runs a movable sticky-note window that lists birthdays and anniversaries falling within the next
 * 7 or 30 days, or, when built with one event, shows only that event as due today in fixed orange
 * colors with the outlook buttons hidden. Size, position, outlook length and note color are stored
 * as JSON under the local application data folder. InitializeReminderWindow loads settings,
 * applies the color, fills the list and only then sets _settingsLoaded and hooks the size and
 * location handlers, so applying saved values never triggers a save. From then on, every resize,
 * move, outlook switch, color change and the Close button rewrite the settings file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace VELSANOR;

public partial class DesktopReminderWindow : Window
{
    private const double DefaultWidth = 340;
    private const double DefaultHeight = 430;
    private const int DefaultOutlookDays = 7;
    private const string DefaultColorName = "Yellow";

    /// <summary>
    /// Stays false until setup finishes; SaveSettings does nothing while it is false.
    /// </summary>
    private bool _settingsLoaded;
    /// <summary>
    /// Non-null puts the window in single-event mode, which changes the title, the colors and what
    /// LoadUpcomingEvents shows.
    /// </summary>
    private readonly StoredEvent? _singleReminderEvent;

    private int _outlookDays = DefaultOutlookDays;
    private string _colorName = DefaultColorName;

    public DesktopReminderWindow()
    {
        InitializeReminderWindow();
    }

    internal DesktopReminderWindow(
        StoredEvent reminderEvent)
    {
        _singleReminderEvent =
            reminderEvent;

        InitializeReminderWindow();
    }

    private void InitializeReminderWindow()
    {
        InitializeComponent();

        // Settings load before the color is applied and the list is filled, so both use the saved
        // outlook and color.
        LoadSettings();
        ApplyNoteColor();

        if (_singleReminderEvent is null)
        {
            UpdateOutlookControls();
        }
        else
        {
            ReminderTitleText.Text =
                "VELSANOR Event Reminder";

            OutlookControlsGrid.Visibility =
                Visibility.Collapsed;
        }

        LoadUpcomingEvents();

        _settingsLoaded = true;

        // Hooked after _settingsLoaded is set, so only user-driven changes save the settings.
        SizeChanged += DesktopReminderWindow_SizeChanged;

        LocationChanged +=
            DesktopReminderWindow_LocationChanged;
    }

    private static string SettingsFilePath
    {
        get
        {
            string appDataFolder =
                Environment.GetFolderPath(
                    Environment.SpecialFolder.LocalApplicationData);

            string settingsFolder =
                Path.Combine(
                    appDataFolder,
                    "DorveTra Software",
                    "VELSANOR");

            return Path.Combine(
                settingsFolder,
                "desktop-reminder-settings.json");
        }
    }

    /// <summary>
    /// A missing file, unreadable JSON or any other failure leaves the defaults in place; the
    /// failure is only traced. Values applied before the exception are kept.
    /// </summary>
    private void LoadSettings()
    {
        try
        {
            if (!File.Exists(
                SettingsFilePath))
            {
                return;
            }

            string json =
                File.ReadAllText(
                    SettingsFilePath);

            DesktopReminderSettings? settings =
                JsonSerializer.Deserialize<
                    DesktopReminderSettings>(json);

            if (settings is null)
            {
                return;
            }

            // NaN or infinite sizes are skipped, and finite sizes are raised to at least MinWidth
            // and MinHeight.
            if (double.IsFinite(settings.Width))
            {
                Width =
                    Math.Max(
                        MinWidth,
                        settings.Width);
            }

            // Height is set before the position check below, which reads Width and Height to judge
            // visibility.
            if (double.IsFinite(settings.Height))
            {
                Height =
                    Math.Max(
                        MinHeight,
                        settings.Height);
            }

            // Only 30 is kept; any other stored number falls back to 7.
            _outlookDays =
                settings.OutlookDays == 30
                    ? 30
                    : DefaultOutlookDays;

            // Unknown names, including "Yellow", map to the default, so only four colors can come
            // from the file.
            _colorName =
                settings.ColorName switch
                {
                    "Green" => "Green",
                    "Blue" => "Blue",
                    "Purple" => "Purple",
                    _ => DefaultColorName
                };

            // Both coordinates are needed, and the window must overlap the screen area; otherwise
            // it keeps its default startup placement.
            if (settings.Left.HasValue &&
                settings.Top.HasValue &&
                IsSavedPositionVisible(
                    settings.Left.Value,
                    settings.Top.Value))
            {
                // Manual placement is needed for Left and Top to take effect when the window is
                // first shown.
                WindowStartupLocation =
                    WindowStartupLocation.Manual;

                Left = settings.Left.Value;
                Top = settings.Top.Value;
            }
        }
        catch (Exception exception)
        {
            Trace.WriteLine(
                $"VELSANOR reminder settings load failed: {exception}");
        }
    }

    private void SaveSettings()
    {
        if (!_settingsLoaded)
        {
            return;
        }

        try
        {
            // The folder is created on every save, so the first save works even on a fresh
            // machine.
            string? settingsFolder =
                Path.GetDirectoryName(
                    SettingsFilePath);

            if (!string.IsNullOrWhiteSpace(
                settingsFolder))
            {
                Directory.CreateDirectory(
                    settingsFolder);
            }

            // ActualWidth and ActualHeight are zero before layout, so the requested size is stored
            // until the window has been measured.
            DesktopReminderSettings settings =
                new DesktopReminderSettings
                {
                    Width =
                        ActualWidth > 0
                            ? ActualWidth
                            : Width,

                    Height =
                        ActualHeight > 0
                            ? ActualHeight
                            : Height,

                    Left =
                        double.IsFinite(Left)
                            ? Left
                            : null,

                    Top =
                        double.IsFinite(Top)
                            ? Top
                            : null,

                    OutlookDays =
                        _outlookDays,

                    ColorName =
                        _colorName
                };

            string json =
                JsonSerializer.Serialize(
                    settings,
                    new JsonSerializerOptions
                    {
                        WriteIndented =
                            true
                    });

            // The whole file is overwritten each time, so dragging the note rewrites it on every
            // location change.
            File.WriteAllText(
                SettingsFilePath,
                json);
        }
        catch (Exception exception)
        {
            Trace.WriteLine(
                $"VELSANOR reminder settings save failed: {exception}");
        }
    }

    private void DesktopReminderWindow_SizeChanged(
        object sender,
        SizeChangedEventArgs e)
    {
        SaveSettings();
    }

    private void DesktopReminderWindow_LocationChanged(
        object? sender,
        EventArgs e)
    {
        SaveSettings();
    }

    /// <summary>
    /// Accepts a position only if at least 40 units of the window overlap the rectangle spanning
    /// all monitors on each side. With that rectangle from 0 to 1920 and a width of 340, left 1900
    /// fails because 1940 exceeds 1920, and left -320 fails because -320 + 340 - 40 = -20 is below
    /// 0.
    /// </summary>
    private bool IsSavedPositionVisible(
        double left,
        double top)
    {
        if (!double.IsFinite(left) ||
            !double.IsFinite(top))
        {
            return false;
        }

        // Falls back to the default size when Width or Height is NaN or not positive.
        double windowWidth =
            double.IsFinite(Width) && Width > 0
                ? Width
                : DefaultWidth;

        double windowHeight =
            double.IsFinite(Height) && Height > 0
                ? Height
                : DefaultHeight;

        double visibleLeft =
            SystemParameters.VirtualScreenLeft;

        double visibleTop =
            SystemParameters.VirtualScreenTop;

        double visibleRight =
            visibleLeft +
            SystemParameters.VirtualScreenWidth;

        double visibleBottom =
            visibleTop +
            SystemParameters.VirtualScreenHeight;

        const double minimumVisiblePortion = 40;

        bool leftEdgeVisible =
            left + minimumVisiblePortion <=
            visibleRight;

        bool topEdgeVisible =
            top + minimumVisiblePortion <=
            visibleBottom;

        bool rightEdgeVisible =
            left + windowWidth - minimumVisiblePortion >=
            visibleLeft;

        bool bottomEdgeVisible =
            top + windowHeight - minimumVisiblePortion >=
            visibleTop;

        return leftEdgeVisible &&
               topEdgeVisible &&
               rightEdgeVisible &&
               bottomEdgeVisible;
    }

    /// <summary>
    /// In single-event mode the list is left alone, so that note keeps showing its event as due
    /// today.
    /// </summary>
    internal void RefreshForDateChange()
    {
        if (_singleReminderEvent is null)
        {
            LoadUpcomingEvents();
        }
    }

    private void LoadUpcomingEvents()
    {
        UpcomingEventsPanel.Children.Clear();

        DateTime today =
            DateTime.Today;

        // The end date is inclusive: with a 7-day outlook starting on the 1st, an event on the 8th
        // still appears, giving eight calendar days including today.
        DateTime endDate =
            today.AddDays(_outlookDays);

        List<(
            StoredEvent Event,
            DateTime OccurrenceDate
        )> upcomingEvents;

        if (_singleReminderEvent is not null)
        {
            // The single event is always dated today, so it is labeled TODAY whatever its stored
            // month and day.
            upcomingEvents =
                new List<(
                    StoredEvent Event,
                    DateTime OccurrenceDate
                )>
                {
                    (
                        _singleReminderEvent,
                        today
                    )
                };
        }
        else
        {
            // Reads the database on every call. Events whose next date is DateTime.MaxValue never
            // pass the end-date filter, and events on the same date are ordered by name.
            upcomingEvents =
                DatabaseManager.GetAllEvents()
                    .Select(storedEvent => (
                        Event: storedEvent,
                        OccurrenceDate:
                            GetNextOccurrenceDate(
                                storedEvent,
                                today)))
                    .Where(item =>
                        item.OccurrenceDate <= endDate)
                    .OrderBy(item =>
                        item.OccurrenceDate)
                    .ThenBy(item =>
                        item.Event.Name)
                    .ToList();
        }

        // In single-event mode the list always holds one item, so this message only appears in
        // list mode.
        if (upcomingEvents.Count == 0)
        {
            UpcomingEventsPanel.Children.Add(
                new TextBlock
                {
                    Text =
                        $"No birthdays or anniversaries in the next {_outlookDays} days.",
                    Margin =
                        new Thickness(
                            0,
                            12,
                            0,
                            0),
                    FontSize = 14,
                    Foreground =
                        new SolidColorBrush(
                            Color.FromRgb(
                                76,
                                61,
                                20)),
                    TextWrapping =
                        TextWrapping.Wrap
                });

            return;
        }

        foreach (
            (StoredEvent storedEvent,
             DateTime occurrenceDate)
            in upcomingEvents)
        {
            AddUpcomingEvent(
                storedEvent,
                occurrenceDate,
                today);
        }
    }

    private void AddUpcomingEvent(
        StoredEvent storedEvent,
        DateTime occurrenceDate,
        DateTime today)
    {
        // Whole days between the dates, ignoring time of day; 0 and 1 get word labels.
        int daysUntil =
            (occurrenceDate.Date -
             today.Date).Days;

        string dateLabel =
            daysUntil switch
            {
                0 => "TODAY",
                1 => "TOMORROW",
                _ => occurrenceDate.ToString(
                    "ddd, MMM d")
            };

        Border itemBorder =
            new Border
            {
                BorderBrush =
                    new SolidColorBrush(
                        Color.FromRgb(
                            150,
                            140,
                            115)),

                BorderThickness =
                    new Thickness(
                        0,
                        0,
                        0,
                        1),

                Padding =
                    new Thickness(
                        0,
                        8,
                        0,
                        8)
            };

        StackPanel itemPanel =
            new StackPanel();

        itemPanel.Children.Add(
            new TextBlock
            {
                Text = dateLabel,
                FontSize = 11,
                FontWeight =
                    FontWeights.Bold,
                Foreground =
                    new SolidColorBrush(
                        Color.FromRgb(
                            82,
                            70,
                            45))
            });

        itemPanel.Children.Add(
            new TextBlock
            {
                Text =
                    storedEvent.Name,

                FontSize = 16,

                FontWeight =
                    FontWeights.SemiBold,

                Foreground =
                    new SolidColorBrush(
                        Color.FromRgb(
                            61,
                            50,
                            20)),

                TextWrapping =
                    TextWrapping.Wrap
            });

        itemPanel.Children.Add(
            new TextBlock
            {
                Text =
                    storedEvent.EventType,

                FontSize = 12,

                Foreground =
                    new SolidColorBrush(
                        Color.FromRgb(
                            86,
                            74,
                            49))
            });

        itemBorder.Child = itemPanel;

        UpcomingEventsPanel.Children
            .Add(itemBorder);
    }

    private void UpdateOutlookControls()
    {
        OutlookDescriptionText.Text =
            $"Birthdays & anniversaries in the next {_outlookDays} days";

        SevenDayButton.FontWeight =
            _outlookDays == 7
                ? FontWeights.Bold
                : FontWeights.Normal;

        ThirtyDayButton.FontWeight =
            _outlookDays == 30
                ? FontWeights.Bold
                : FontWeights.Normal;
    }

    /// <summary>
    /// Clicking the already-selected outlook does nothing; otherwise the buttons, the list and the
    /// settings file are updated in that order.
    /// </summary>
    private void SetOutlookDays(int days)
    {
        if (_outlookDays == days)
        {
            return;
        }

        _outlookDays = days;

        UpdateOutlookControls();
        LoadUpcomingEvents();
        SaveSettings();
    }

    private void SevenDayButton_Click(
        object sender,
        RoutedEventArgs e)
    {
        SetOutlookDays(7);
    }

    private void ThirtyDayButton_Click(
        object sender,
        RoutedEventArgs e)
    {
        SetOutlookDays(30);
    }

    private void ColorButton_Click(
        object sender,
        RoutedEventArgs e)
    {
        // The button's Tag supplies the color name; any string is accepted and saved, and unknown
        // ones render yellow.
        if (sender is not Button button ||
            button.Tag is not string colorName)
        {
            return;
        }

        _colorName = colorName;

        ApplyNoteColor();
        SaveSettings();
    }

    private void ApplyNoteColor()
    {
        string backgroundHex;
        string borderHex;

        // Single-event mode always uses orange, ignoring the chosen color, although the chosen
        // name is still saved.
        if (_singleReminderEvent is not null)
        {
            backgroundHex = "#FF9D24";
            borderHex = "#C96B00";
        }
        else
        {
            // Anything other than the three listed names, including "Yellow", gets the yellow
            // pair.
            backgroundHex =
                _colorName switch
                {
                    "Green" => "#CDECCF",
                    "Blue" => "#CDE4F5",
                    "Purple" => "#DDD0F0",
                    _ => "#FFD45B"
                };

            borderHex =
                _colorName switch
                {
                    "Green" => "#8DB68F",
                    "Blue" => "#8AA9C0",
                    "Purple" => "#A494BB",
                    _ => "#D3A92D"
                };
        }

        BrushConverter converter =
            new BrushConverter();

        NoteBorder.Background =
            (Brush)converter.ConvertFromString(
                backgroundHex)!;

        NoteBorder.BorderBrush =
            (Brush)converter.ConvertFromString(
                borderHex)!;
    }

    /// <summary>
    /// Returns the first valid calendar date on or after fromDate, ignoring the time of day. A 29
    /// February event skips non-leap years, so its next date can be several years away, but never
    /// more than eight. A date that never exists, such as month 13 or 30 February, gets
    /// DateTime.MaxValue, which lies past any outlook.
    /// </summary>
    private static DateTime GetNextOccurrenceDate(
        StoredEvent storedEvent,
        DateTime fromDate)
    {
        // Tries fromDate's year and the next eight, nine years in all.
        for (int year =
                 fromDate.Year;
             year <=
             fromDate.Year + 8;
             year++)
        {
            if (storedEvent.Month < 1 ||
                storedEvent.Month > 12)
            {
                continue;
            }

            if (storedEvent.Day < 1 ||
                storedEvent.Day >
                DateTime.DaysInMonth(
                    year,
                    storedEvent.Month))
            {
                continue;
            }

            DateTime occurrenceDate =
                new DateTime(
                    year,
                    storedEvent.Month,
                    storedEvent.Day);

            // In the starting year a date earlier than fromDate fails, so the next year is tried:
            // from 10 December 2024, a 5 January event yields 5 January 2025.
            if (occurrenceDate.Date >=
                fromDate.Date)
            {
                return occurrenceDate;
            }
        }

        return DateTime.MaxValue;
    }

    private void Note_MouseLeftButtonDown(
        object sender,
        MouseButtonEventArgs e)
    {
        // DragMove throws unless the left button is down, so the state is checked first.
        if (e.LeftButton ==
            MouseButtonState.Pressed)
        {
            DragMove();
        }
    }

    private void CloseButton_Click(
        object sender,
        RoutedEventArgs e)
    {
        // Saves before closing so the final size and position persist even without a later resize
        // or move.
        SaveSettings();
        Close();
    }

    /// <summary>
    /// JSON shape of the settings file. Properties missing from the file keep these defaults, and a
    /// null Left or Top means no saved position.
    /// </summary>
    private sealed class DesktopReminderSettings
    {
        public double Width { get; set; } =
            DefaultWidth;

        public double Height { get; set; } =
            DefaultHeight;

        public double? Left { get; set; }

        public double? Top { get; set; }

        public int OutlookDays { get; set; } =
            DefaultOutlookDays;

        public string ColorName { get; set; } =
            DefaultColorName;
    }
}
