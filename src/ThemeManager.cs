/*
 * Holds the WPF application's light or dark theme. Initialize registers a Loaded handler for every
 * Window once, reads a saved flag from a JSON file under the user's local application data folder,
 * and applies it without saving it again. Apply writes IsDarkMode, then replaces named
 * SolidColorBrush entries in Application.Current.Resources, so elements that look them up by key
 * get the new colors. It also sets the DWM dark title bar attribute on each open window and can
 * save the choice. Windows that load later get the same title bar through the Loaded handler,
 * which reads the shared IsDarkMode.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Interop;
using MediaBrush = System.Windows.Media.Brush;
using MediaColor = System.Windows.Media.Color;
using MediaColorConverter = System.Windows.Media.ColorConverter;
using MediaSolidColorBrush = System.Windows.Media.SolidColorBrush;

namespace VELSANOR;

internal static class ThemeManager
{
    /// <summary>
    /// RegisterClassHandler adds a new handler on every call, so without this flag each extra
    /// Initialize would run ApplyWindowChrome one more time for each window.
    /// </summary>
    private static bool _windowChromeHandlerRegistered;
    private static readonly string SettingsFolder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "VELSANOR");
    private static readonly string SettingsPath = Path.Combine(SettingsFolder, "theme-settings.json");
    /// <summary>
    /// This is the DWM attribute id for the dark title bar. A value of 1 turns it on and 0 turns it
    /// off.
    /// </summary>
    private const int DwmwaUseImmersiveDarkMode = 20;

    /// <summary>
    /// The HRESULT this returns is thrown away by the caller.
    /// </summary>
    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int dwAttribute, ref int pvAttribute, int cbAttribute);

    /// <summary>
    /// Holds the last value passed to Apply. ApplyWindowChrome reads it for every window, including
    /// windows that load later.
    /// </summary>
    public static bool IsDarkMode { get; private set; }

    public static void Initialize()
    {
        if (!_windowChromeHandlerRegistered)
        {
            EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent, new RoutedEventHandler(Window_Loaded));
            _windowChromeHandlerRegistered = true;
        }

        // Falls back to light mode when the file is missing, can't be read, or holds JSON that
        // deserializes to null. The empty catch swallows every error here.
        var saved = false;
        try
        {
            if (File.Exists(SettingsPath))
            {
                saved = JsonSerializer.Deserialize<ThemeSettings>(File.ReadAllText(SettingsPath))?.DarkMode ?? false;
            }
        }
        catch
        {
        }

        // save: false keeps startup from writing back the file it just read. It also avoids
        // creating the file on first run.
        Apply(saved, save: false);
    }

    public static void Apply(bool dark, bool save = true)
    {
        // This must be set before ApplyWindowChrome runs below, because that method reads
        // IsDarkMode and not the dark parameter.
        IsDarkMode = dark;

        // Each key names its light color, and the dark branch maps it to another color. For
        // example, ThemeBrushFFFFFF is #FFFFFF in light mode and #20262D in dark mode, so the key
        // no longer matches the color shown.
        SetBrush("ThemeBrush17202A", dark ? "#F3F5F7" : "#17202A");
        SetBrush("ThemeBrush1F2D3D", dark ? "#F3F5F7" : "#1F2D3D");
        SetBrush("ThemeBrush1F4E79", dark ? "#8CC7FF" : "#1F4E79");
        SetBrush("ThemeBrush34495E", dark ? "#D7DEE5" : "#34495E");
        SetBrush("ThemeBrush394957", dark ? "#D7DEE5" : "#394957");
        SetBrush("ThemeBrush5D6D7E", dark ? "#AEB9C4" : "#5D6D7E");
        SetBrush("ThemeBrush607080", dark ? "#AEB9C4" : "#607080");
        SetBrush("ThemeBrush7B8A97", dark ? "#9CA8B3" : "#7B8A97");
        SetBrush("ThemeBrush9DB8D3", dark ? "#59738C" : "#9DB8D3");
        SetBrush("ThemeBrushC8EFD4", dark ? "#263A2D" : "#C8EFD4");
        SetBrush("ThemeBrushC9D3DE", dark ? "#465361" : "#C9D3DE");
        SetBrush("ThemeBrushD7DFE8", dark ? "#3A4652" : "#D7DFE8");
        SetBrush("ThemeBrushD92F3A", dark ? "#B92531" : "#D92F3A");
        SetBrush("ThemeBrushE1E7EE", dark ? "#3A4652" : "#E1E7EE");
        SetBrush("ThemeBrushE5323E", dark ? "#C72D38" : "#E5323E");
        SetBrush("ThemeBrushE6E8EB", dark ? "#2B3035" : "#E6E8EB");
        SetBrush("ThemeBrushE7F1FB", dark ? "#303C48" : "#E7F1FB");
        SetBrush("ThemeBrushE8F2FC", dark ? "#242E38" : "#E8F2FC");
        SetBrush("ThemeBrushE93643", dark ? "#D93643" : "#E93643");
        SetBrush("ThemeBrushEDD3ED", dark ? "#2B3038" : "#EDD3ED");
        SetBrush("ThemeBrushF43F4B", dark ? "#D93643" : "#F43F4B");
        SetBrush("ThemeBrushF4F7FB", dark ? "#161A1F" : "#F4F7FB");
        SetBrush("ThemeBrushF4F9FF", dark ? "#29343F" : "#F4F9FF");
        SetBrush("ThemeBrushF7F9FB", dark ? "#252C33" : "#F7F9FB");
        SetBrush("ThemeBrushF8FBFF", dark ? "#202830" : "#F8FBFF");
        SetBrush("ThemeBrushFCF9FF", dark ? "#28242D" : "#FCF9FF");
        SetBrush("ThemeBrushFFCCA9", dark ? "#252B33" : "#FFCCA9");
        SetBrush("ThemeBrushFFF9D7", dark ? "#1C2228" : "#FFF9D7");
        SetBrush("ThemeBrushFFFFFF", dark ? "#20262D" : "#FFFFFF");
        SetBrush("ThemeBrushBLACK", dark ? "#F3F5F7" : "#000000");
        SetBrush("ThemeBrushWHITE", dark ? "#20262D" : "#FFFFFF");
        // This brush stays white in both modes, unlike ThemeBrushWHITE.
        SetBrush("ThemeBrushPUREWHITE", "#FFFFFF");
        SetBrush("ThemeDateWatermarkBrush", dark ? "#555B63" : "#E3E3E3");
        SetBrush("ThemeCalendarWeekendBrush", dark ? "#252B33" : "#F9D7D3");
        SetBrush("ThemeCalendarWeekdayBrush", dark ? "#20262D" : "#FFF9D7");
        SetBrush("ThemeCalendarTodayBrush", dark ? "#244B43" : "#D5EFD9");
        SetBrush("ThemeCalendarTodayBorderBrush", dark ? "#56B89B" : "#38865B");
        SetBrush("ThemeBirthdayBadgeBrush", dark ? "#263542" : "#E8F2FC");
        SetBrush("ThemeAnniversaryBadgeBrush", dark ? "#332E40" : "#F0ECFA");
        SetBrush("ThemeBadgeBorderBrush", dark ? "#465361" : "#CDD7E2");
        SetBrush("ThemeMoreLinkBrush", dark ? "#FFB35C" : "#B45A00");
        SetBrush("ThemeFlagSelectedBrush", dark ? "#294132" : "#C8EFD4");
        SetBrush("ThemeFlagSelectedBorderBrush", dark ? "#5F9C70" : "#408052");
        SetBrush("ThemeToggleTrackOffBrush", dark ? "#4A535C" : "#C8CDD2");
        SetBrush("ThemeToggleTrackOnBrush", dark ? "#65717D" : "#5E6872");
        SetBrush("ThemeToggleBorderBrush", dark ? "#76818B" : "#8A9299");
        SetBrush("ThemeToggleThumbBrush", dark ? "#F2F4F6" : "#3B3F43");
        SetBrush("MenuItem.Highlight.Background", dark ? "#3A4652" : "#CFE8FA");
        SetBrush("MenuItem.Highlight.Border", dark ? "#3A4652" : "#70C0E7");
        SetBrush("MenuItem.Selected.Background", dark ? "#343E47" : "#E5F3FF");
        SetBrush("MenuItem.Selected.Border", dark ? "#343E47" : "#70C0E7");
        SetBrush("MenuItem.Pressed.Background", dark ? "#404B55" : "#CCE8FF");
        SetBrush("MenuItem.Pressed.Border", dark ? "#404B55" : "#99D1FF");
        SetBrush("Menu.Static.Background", dark ? "#2B333B" : "#F0F0F0");
        SetBrush("Menu.Static.Foreground", dark ? "#F3F5F7" : "#000000");
        SetBrush("Menu.Disabled.Foreground", dark ? "#89939D" : "#6D6D6D");
        SetBrush("MenuItem.Disabled.Foreground", dark ? "#89939D" : "#6D6D6D");

        // In dark mode these control and input brushes are fixed colors. In light mode they are
        // the SystemColors brushes, so they follow the Windows color settings.
        if (dark)
        {
            SetBrush("ThemeControlBackgroundBrush", "#2B333B");
            SetBrush("ThemeControlForegroundBrush", "#F3F5F7");
            SetBrush("ThemeControlBorderBrush", "#66727D");
            SetBrush("ThemeControlHeaderBackgroundBrush", "#343E47");
            SetBrush("ThemeInputBackgroundBrush", "#20262D");
            SetBrush("ThemeInputForegroundBrush", "#F3F5F7");
        }
        else
        {
            Application.Current.Resources["ThemeControlBackgroundBrush"] = SystemColors.ControlBrush;
            Application.Current.Resources["ThemeControlForegroundBrush"] = SystemColors.ControlTextBrush;
            Application.Current.Resources["ThemeControlBorderBrush"] = SystemColors.ActiveBorderBrush;
            Application.Current.Resources["ThemeControlHeaderBackgroundBrush"] = SystemColors.ControlBrush;
            Application.Current.Resources["ThemeInputBackgroundBrush"] = SystemColors.WindowBrush;
            Application.Current.Resources["ThemeInputForegroundBrush"] = SystemColors.WindowTextBrush;
        }

        // Only covers windows that are open now. Windows opened later are handled by
        // Window_Loaded.
        foreach (Window window in Application.Current.Windows)
        {
            ApplyWindowChrome(window);
        }

        if (save)
        {
            // CreateDirectory does nothing if the folder already exists. IO errors here propagate
            // to the caller, unlike the read in Initialize.
            Directory.CreateDirectory(SettingsFolder);
            File.WriteAllText(SettingsPath, JsonSerializer.Serialize(new ThemeSettings { DarkMode = dark }));
        }
    }

    /// <summary>
    /// Because this is a class handler on Window, it runs for the Loaded event of every Window in
    /// the app.
    /// </summary>
    private static void Window_Loaded(object sender, RoutedEventArgs e)
    {
        if (sender is Window window)
        {
            ApplyWindowChrome(window);
        }
    }

    private static void ApplyWindowChrome(Window window)
    {
        try
        {
            var handle = new WindowInteropHelper(window).Handle;
            // A window with no native handle yet is skipped. Its Loaded event applies the title
            // bar later.
            if (handle == IntPtr.Zero)
            {
                return;
            }

            var enabled = IsDarkMode ? 1 : 0;
            // The HRESULT is ignored, and the surrounding catch swallows exceptions from the
            // native call.
            _ = DwmSetWindowAttribute(handle, DwmwaUseImmersiveDarkMode, ref enabled, sizeof(int));
        }
        catch
        {
        }
    }

    internal static MediaBrush GetBrush(string key)
    {
        // Returns null for a key that is not in the dictionary. It throws InvalidCastException if
        // the resource is not a Brush.
        return (MediaBrush)Application.Current.Resources[key];
    }

    private static void SetBrush(string key, string color)
    {
        // Every call stores a new brush object instead of changing the old one. A color string
        // that cannot be parsed throws.
        Application.Current.Resources[key] = new MediaSolidColorBrush((MediaColor)MediaColorConverter.ConvertFromString(color));
    }

    /// <summary>
    /// Serialized as {"DarkMode":true} or {"DarkMode":false}.
    /// </summary>
    private sealed class ThemeSettings
    {
        public bool DarkMode { get; set; }
    }
}
