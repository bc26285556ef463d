using System.IO;

namespace TrayBar;

/// <summary>
/// Appends warnings to traybar.log beside the config file. Logging never throws, so a failure to
/// write the log cannot stop the caller.
/// </summary>
public static class AppLog
{
    private static readonly object Gate = new();

    /// <summary>Set by <see cref="TrayBarSettingsService"/>; while null nothing is written.</summary>
    public static string? FilePath { get; set; }

    public static void Warn(string message)
    {
        if (FilePath is not { } path) return;
        try
        {
            lock (Gate)
                File.AppendAllText(path, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} WARN {message}{Environment.NewLine}");
        }
        catch { }
    }
}
