using System.Net.Http;
using System.Net.Http.Json;

namespace TrayBar;

/// <summary>
/// Asks {ServerBaseUrl}/api/update for the latest release a minute after the start and then twice
/// a day; when it is newer than this build, sets Available and raises UpdateAvailable (on a pool
/// thread). <see cref="CheckAsync"/> is the check the "Check for updates" button runs too.
/// </summary>
public sealed class UpdateWatcher
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    private readonly TrayBarSettingsService _settings;

    public UpdateWatcher(TrayBarSettingsService settings) => _settings = settings;

    public event EventHandler? UpdateAvailable;

    /// <summary>The newer release once found, else null.</summary>
    public UpdateCheckResult? Available { get; private set; }

    /// <summary>The download page of the newer release, else its release notes.</summary>
    public string? TargetUrl => Available?.DownloadUrl ?? Available?.ReleaseNotesUrl;

    public void Start() => Task.Run(async () =>
    {
        await Task.Delay(TimeSpan.FromMinutes(1));
        while (Available is null)
        {
            var result = await CheckAsync(_settings.Current.ServerBaseUrl);
            if (IsNewer(result))
            {
                Available = result;
                UpdateAvailable?.Invoke(this, EventArgs.Empty);
            }
            await Task.Delay(TimeSpan.FromHours(12));
        }
    });

    /// <summary>The latest release the server names; Success is false when it cannot be asked.</summary>
    public static async Task<UpdateCheckResult> CheckAsync(string serverBaseUrl)
    {
        try
        {
            var latest = await Http.GetFromJsonAsync<LatestRelease>(serverBaseUrl.TrimEnd('/') + "/api/update");
            return new UpdateCheckResult(true, Version.Parse(latest!.Version), latest.DownloadUrl, latest.ReleaseNotesUrl);
        }
        catch (Exception ex)
        {
            AppLog.Warn("Update check failed: " + ex.Message);
            return new UpdateCheckResult(false, null, null, null);
        }
    }

    /// <summary>True when the result names a version above this build's.</summary>
    public static bool IsNewer(UpdateCheckResult result) =>
        result.Success && result.Latest is { } latest && latest > Version.Parse(AnalyticsService.AppVersion);

    private sealed record LatestRelease(string Version, string? DownloadUrl, string? ReleaseNotesUrl);
}
