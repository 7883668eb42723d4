using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace VELSANOR;

/// <summary>
/// Opens the database, the theme and the licence state, plays the splash, then shows the main
/// window. Started with --startup (the Windows Run key), the splash is skipped and the main window
/// opens minimized.
/// </summary>
public partial class App : Application
{
    private async void Application_Startup(object sender, StartupEventArgs e)
    {
        try
        {
            DatabaseManager.InitializeDatabase();
        }
        catch (Exception exception)
        {
            MessageBox.Show(
                "VELSANOR could not open its database.\n\n" + exception.Message,
                "VELSANOR",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            Shutdown(1);
            return;
        }

        ThemeManager.Initialize();
        // The licence check runs while the splash plays; the main window waits for both.
        Task licensing = LicensingManager.InitializeAsync();

        bool startedWithWindows = e.Args.Contains(StartupManager.StartupArgument);
        if (!startedWithWindows)
        {
            var splashClosed = new TaskCompletionSource();
            var splash = new SplashWindow();
            splash.Closed += (_, _) => splashClosed.SetResult();
            splash.Show();
            await splashClosed.Task;
        }

        await licensing;

        var mainWindow = new MainWindow();
        MainWindow = mainWindow;
        // Set only now, so the splash closing does not end the program; closing the main window
        // does.
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        if (startedWithWindows)
        {
            mainWindow.WindowState = WindowState.Minimized;
        }

        mainWindow.Show();
    }
}
