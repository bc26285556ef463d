/*
 * Checks UpdateWatcher and AnalyticsService against a LocalHttpServer. The update tests serve JSON
 * from /api/update, with 404 for any other path. They require that a higher version is reported as
 * newer with its download and notes links, that the app's own version is not newer, and that an
 * HTTP error or an unparsable version gives a result whose Success is false. The analytics tests
 * require that Track sends nothing until AnalyticsEnabled is set and then POSTs one event to
 * /api/events, and that a send that fails is logged rather than thrown.
 */
using System.Text.Json;

namespace TrayBar.Tests;

public class UpdateAndAnalyticsTests
{
    [Fact]
    public async Task Update_check_reports_a_newer_release_and_not_the_current_one()
    {
        using var server = new LocalHttpServer();
        var latest = "99.1.0";
        // The lambda captures latest, so assigning it later changes what later requests receive.
        server.Respond = path => path == "/api/update"
            ? (200, $$"""{"version":"{{latest}}","downloadUrl":"https://dl.example/tb.msi","releaseNotesUrl":"https://dl.example/notes"}""")
            : (404, "");

        var newer = await UpdateWatcher.CheckAsync(server.Url + "/");
        Assert.True(UpdateWatcher.IsNewer(newer));
        Assert.Equal(new Version(99, 1, 0), newer.Latest);
        Assert.Equal("https://dl.example/tb.msi", newer.DownloadUrl);
        Assert.Equal("https://dl.example/notes", newer.ReleaseNotesUrl);

        latest = AnalyticsService.AppVersion;
        // The base URL is given here without the trailing slash used above, and it must still
        // reach /api/update.
        var same = await UpdateWatcher.CheckAsync(server.Url);
        Assert.True(same.Success);
        Assert.False(UpdateWatcher.IsNewer(same));
    }

    [Fact]
    public async Task Update_check_that_fails_is_not_a_success()
    {
        using var server = new LocalHttpServer();
        server.Respond = _ => (500, "");
        var failed = await UpdateWatcher.CheckAsync(server.Url);
        Assert.False(failed.Success);
        // A failed result is never reported as newer.
        Assert.False(UpdateWatcher.IsNewer(failed));

        // A 200 reply whose version cannot be parsed must still count as a failure.
        server.Respond = _ => (200, """{"version":"not a version"}""");
        Assert.False((await UpdateWatcher.CheckAsync(server.Url)).Success);
    }

    [Fact]
    public async Task Usage_events_are_sent_only_while_enabled()
    {
        using var server = new LocalHttpServer();
        var settings = TestDirs.Settings(server.Url);
        var analytics = new AnalyticsService(settings);

        // Analytics starts disabled in fresh settings, so no request may reach the server.
        await analytics.Track("update_check", null);
        Assert.Empty(server.Requests);

        settings.Current.AnalyticsEnabled = true;
        await analytics.Track("update_check", new Dictionary<string, string> { ["from"] = "settings" });

        // Exactly one request must have been sent, from the enabled call alone.
        var (method, path, _, body) = Assert.Single(server.Requests);
        Assert.Equal(("POST", "/api/events"), (method, path));
        using var json = JsonDocument.Parse(body);
        Assert.Equal("update_check", json.RootElement.GetProperty("name").GetString());
        // The body carries the same install id the service exposes.
        Assert.Equal(analytics.InstallId, json.RootElement.GetProperty("installId").GetString());
        Assert.Equal(AnalyticsService.AppVersion, json.RootElement.GetProperty("version").GetString());
        Assert.Equal("settings", json.RootElement.GetProperty("properties").GetProperty("from").GetString());
        // The install id is made once and kept.
        Assert.Equal(analytics.InstallId, new AnalyticsService(settings).InstallId);
    }

    [Fact]
    public async Task A_usage_event_that_cannot_be_sent_is_logged_not_thrown()
    {
        // Nothing listens on this port, so the send cannot connect.
        var settings = TestDirs.Settings($"http://127.0.0.1:{TestDirs.FreePort()}");
        settings.Current.AnalyticsEnabled = true;

        // Awaited without a try, so the test fails if Track throws.
        await new AnalyticsService(settings).Track("update_check", null);

        Assert.Contains("'update_check' was not sent", File.ReadAllText(Path.Combine(settings.ConfigDirectory, "traybar.log")));
    }
}
