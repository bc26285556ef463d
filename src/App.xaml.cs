using System.Windows;
using WinForms = System.Windows.Forms;

namespace TrayBar;

/// <summary>
/// The start: one instance per executable, the services, the tray icon and its flyout. The app
/// lives in the tray, so closing a window never ends it; only the tray menu's Exit does.
/// </summary>
public partial class App : Application
{
    private TrayBarSettingsService? _settings;
    private StatusCheckService? _status;
    private AnalyticsService? _analytics;
    private UpdateWatcher? _updates;
    private SettingsWindow? _settingsWindow;
    private WinForms.NotifyIcon? _tray;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // A second launch has already asked the running instance to show its flyout.
        if (!SingleInstance.TryAcquire()) { Shutdown(); return; }

        _settings = new TrayBarSettingsService();
        _status = new StatusCheckService(_settings);
        _analytics = new AnalyticsService(_settings);
        _updates = new UpdateWatcher(_settings);
        IconCache.SweepOrphans(_settings.Current, _settings.IconCacheDirectory);

        var flyout = new FlyoutWindow(_settings, _status);
        var menu = new WinForms.ContextMenuStrip();
        menu.Items.Add("Settings", null, (_, _) => OpenSettings());
        menu.Items.Add("Exit", null, (_, _) => Shutdown());
        // The system's application icon stands in until TrayBar has art of its own.
        _tray = new WinForms.NotifyIcon
        {
            Icon = System.Drawing.SystemIcons.Application,
            Text = "TrayBar",
            ContextMenuStrip = menu,
            Visible = true,
        };
        _tray.MouseClick += (_, args) =>
        {
            if (args.Button == WinForms.MouseButtons.Left) flyout.Toggle();
        };
        // Show requests arrive on a background thread.
        SingleInstance.ListenForShowRequests(() => Dispatcher.BeginInvoke(flyout.ShowFlyout));

        _status.Start();
        _updates.Start();
    }

    /// <summary>One settings window at a time; asking again brings it to the front.</summary>
    private void OpenSettings()
    {
        if (_settingsWindow is null)
        {
            _settingsWindow = new SettingsWindow(_settings!, _status!, _analytics, _updates);
            _settingsWindow.Closed += (_, _) => _settingsWindow = null;
        }
        _settingsWindow.Show();
        _settingsWindow.Activate();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _settings?.Flush();
        // Without Dispose the icon stays in the tray until the pointer passes over it.
        _tray?.Dispose();
        base.OnExit(e);
    }
}
