/*
 * Turns launch at logon on or off by writing or deleting a GarteRio value under the current user's
 * Windows Run key. The value holds the quoted executable path followed by the autostart flag, so
 * AutostartLaunchHelper can recognise such launches.
 */
using Microsoft.Win32;

namespace GarteRio.App.Services;

public static class AutostartService
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "GarteRio";

    public static bool IsEnabled()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: false);
        return key?.GetValue(ValueName) is string;
    }

    public static void SetEnabled(bool enabled)
    {
        // Creates the Run key if it is missing, even when only disabling.
        using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: true)
                        ?? Registry.CurrentUser.CreateSubKey(RunKeyPath, writable: true);

        if (!enabled)
        {
            key.DeleteValue(ValueName, throwOnMissingValue: false);
            return;
        }

        var exePath = Environment.ProcessPath;
        if (string.IsNullOrEmpty(exePath))
            exePath = Path.Combine(AppContext.BaseDirectory, "GarteRio.exe");

        key.SetValue(ValueName, $"\"{exePath}\" {AutostartLaunchHelper.AutostartArgument}");
    }
}
