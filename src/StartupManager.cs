/*
 * Writes or removes a per-user Run registry value holding the current executable's path, so the
 * app starts at sign-in; any registry failure reads as disabled or is ignored.
 */
using Microsoft.Win32;

namespace TrayBar;

/// <summary>
/// Toggles launching TrayBar at Windows sign-in, via the per-user Run registry key.
/// </summary>
public static class StartupManager
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "TrayBar";

    public static bool IsEnabled()
    {
        try
        {
            using RegistryKey? key = Registry.CurrentUser.OpenSubKey(RunKeyPath);
            // Only a string value counts as enabled; a missing key or value, or a value of another
            // kind, reads as disabled.
            return key?.GetValue(ValueName) is string;
        }
        catch
        {
            return false;
        }
    }

    public static void SetEnabled(bool enabled)
    {
        try
        {
            using RegistryKey key = Registry.CurrentUser.CreateSubKey(RunKeyPath);
            if (enabled)
            {
                string? exePath = Environment.ProcessPath;
                // With no known process path nothing is written; the quotes keep a path containing
                // spaces as one command.
                if (!string.IsNullOrWhiteSpace(exePath))
                    key.SetValue(ValueName, $"\"{exePath}\"");
            }
            else
            {
                key.DeleteValue(ValueName, throwOnMissingValue: false);
            }
        }
        catch
        {
            // Registry write can fail under policies; ignore silently.
        }
    }
}
