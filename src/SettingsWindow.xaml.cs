/*
 * Lets the user turn starting with Windows on or off. If the current state cannot be read, the box
 * shows unchecked. Saving writes the choice and closes with a true result; on failure it shows the
 * error and stays open.
 */
using System.Windows;

namespace VELSANOR;

public partial class SettingsWindow : Window
{
    public SettingsWindow()
    {
        InitializeComponent();

        try
        {
            StartWithWindowsCheckBox.IsChecked = StartupManager.IsEnabled();
        }
        catch
        {
            StartWithWindowsCheckBox.IsChecked = false;
        }
    }

    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            StartupManager.SetEnabled(StartWithWindowsCheckBox.IsChecked == true);
            DialogResult = true;
            Close();
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                this,
                "VELSANOR could not update the Windows startup setting.\n\n" + ex.Message,
                "VELSANOR Settings",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }
}
