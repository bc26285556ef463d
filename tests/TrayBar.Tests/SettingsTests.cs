/*
 * Tests TrayBarSettingsService through its folder. In the first test, one instance edits Current
 * and flushes, and a second instance on the same folder must read the values back, except the live
 * service status. A corrupt config.json must give the defaults and log a warning. NotifyChanged
 * must raise Changed at once and save the file on its own soon after.
 */
namespace TrayBar.Tests;

public class SettingsTests
{
    [Fact]
    public void Config_is_saved_and_restored_at_the_next_start()
    {
        var dir = TestDirs.New();
        var first = new TrayBarSettingsService(dir);
        first.Current.FlyoutColumns = 6;
        first.Current.SettingsWindowPlacement = new WindowPlacement { Left = 10, Top = 20, Width = 800, Height = 600, SplitterWidth = 250 };
        first.Current.Sections.Add(new Section
        {
            Name = "Work",
            Items = { new SectionItem { Kind = ItemKind.Service, Name = "API", Ping = new PingConfig { HostOrUrl = "api.local", Method = CheckMethod.TcpPort, Port = 8443 }, LastStatus = ServiceStatus.Online } },
        });
        // The second instance reads the folder right away, so Flush must have written config.json
        // by the time it returns.
        first.Flush();

        var second = new TrayBarSettingsService(dir).Current;

        Assert.Equal(6, second.FlyoutColumns);
        Assert.Equal(250, second.SettingsWindowPlacement!.SplitterWidth);
        var item = Assert.Single(Assert.Single(second.Sections).Items);
        // The generated Id must survive the round trip and not be made afresh on load.
        Assert.Equal(first.Current.Sections[0].Items[0].Id, item.Id);
        Assert.Equal(8443, item.Ping!.Port);
        Assert.Equal(CheckMethod.TcpPort, item.Ping.Method);
        // The live status is not saved.
        Assert.Equal(ServiceStatus.Unknown, item.LastStatus);
    }

    [Fact]
    public void A_corrupt_config_gives_the_defaults_and_a_warning()
    {
        var dir = TestDirs.New();
        // The broken file is in place before the service is created, so the first read fails.
        File.WriteAllText(Path.Combine(dir, "config.json"), "{ not json");

        var config = new TrayBarSettingsService(dir).Current;

        Assert.Empty(config.Sections);
        // A column count of 4 is the default the failed read must fall back to.
        Assert.Equal(4, config.FlyoutColumns);
        Assert.Contains("could not be read", File.ReadAllText(Path.Combine(dir, "traybar.log")));
    }

    [Fact]
    public async Task A_change_is_saved_shortly_after_without_a_flush()
    {
        var dir = TestDirs.New();
        var svc = new TrayBarSettingsService(dir);
        var changed = 0;
        svc.Changed += (_, _) => changed++;

        svc.Current.AnalyticsEnabled = true;
        svc.NotifyChanged();

        // Changed has already fired once, before NotifyChanged returned.
        Assert.Equal(1, changed);
        var path = Path.Combine(dir, "config.json");
        // Nothing is flushed, so the test polls until the delayed save creates the file.
        await TestDirs.WaitUntilAsync(() => File.Exists(path));
        Assert.True(new TrayBarSettingsService(dir).Current.AnalyticsEnabled);
    }
}
