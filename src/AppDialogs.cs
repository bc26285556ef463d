using System.Diagnostics;
using System.Windows;

namespace TrayBar;

/// <summary>
/// The About box and the result of a manual update check.
/// </summary>
public static class AppDialogs
{
    private const string Title = "TrayBar";

    public static void ShowAbout(string installId) =>
        MessageBox.Show($"TrayBar\nVersion {AnalyticsService.AppVersion} (build {BuildInfo.Number})\nInstall id: {installId}",
            "About TrayBar", MessageBoxButton.OK, MessageBoxImage.Information);

    /// <summary>Runs the watcher's check and tells the user what it found.</summary>
    public static async Task CheckForUpdates(string serverBaseUrl)
    {
        var result = await UpdateWatcher.CheckAsync(serverBaseUrl);
        if (!result.Success)
        {
            MessageBox.Show("Could not check for updates. Try again later.", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        if (!UpdateWatcher.IsNewer(result))
        {
            MessageBox.Show($"TrayBar {AnalyticsService.AppVersion} is up to date.", Title, MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        var page = result.DownloadUrl ?? result.ReleaseNotesUrl;
        if (page is null)
        {
            MessageBox.Show($"TrayBar {result.Latest} is available.", Title, MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        if (MessageBox.Show($"TrayBar {result.Latest} is available. Open its download page?", Title,
                MessageBoxButton.YesNo, MessageBoxImage.Information) != MessageBoxResult.Yes)
            return;
        try { Process.Start(new ProcessStartInfo(page) { UseShellExecute = true }); }
        catch (Exception ex) { AppLog.Warn("Opening the download page failed: " + ex.Message); }
    }
}
