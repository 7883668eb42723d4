/*
 * Turns launch at sign-in on or off through a per-user Run registry value; enabling stores the
 * quoted executable path followed by the startup argument, and disabling deletes that value.
 */
using System;
using Microsoft.Win32;

namespace VELSANOR;

internal static class StartupManager
{
    internal const string StartupArgument = "--startup";

    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "VELSANOR";

    internal static bool IsEnabled()
    {
        using RegistryKey? key = Registry.CurrentUser.OpenSubKey(RunKeyPath);
        // A missing key or value gives false; any non-blank string counts as enabled, whatever
        // path it holds.
        return key?.GetValue(ValueName) is string value && !string.IsNullOrWhiteSpace(value);
    }

    internal static void SetEnabled(bool enabled)
    {
        using RegistryKey key = Registry.CurrentUser.CreateSubKey(RunKeyPath)
            ?? throw new InvalidOperationException("VELSANOR could not open the Windows startup registry key.");

        if (!enabled)
        {
            // An absent value is ignored, so disabling twice does not throw.
            key.DeleteValue(ValueName, throwOnMissingValue: false);
            return;
        }

        string executable = Environment.ProcessPath
            ?? throw new InvalidOperationException("VELSANOR could not determine its executable path.");
        // Quoting keeps paths with spaces intact, e.g. "…\VELSANOR.exe" --startup.
        string command = "\"" + executable + "\" " + StartupArgument;
        key.SetValue(ValueName, command, RegistryValueKind.String);
    }
}
