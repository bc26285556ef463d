using System.IO;
using System.Net.Http;
using System.Net.Http.Json;

namespace TrayBar;

/// <summary>
/// Anonymous usage statistics: while the config's AnalyticsEnabled is on, each event is posted to
/// {ServerBaseUrl}/api/events with the install id and the app version; while it is off nothing is
/// sent. A failure is logged, never shown.
/// </summary>
public sealed class AnalyticsService
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

    private readonly TrayBarSettingsService _settings;

    public AnalyticsService(TrayBarSettingsService settings)
    {
        _settings = settings;
        InstallId = LoadOrCreateInstallId(Path.Combine(settings.ConfigDirectory, "install-id"));
    }

    /// <summary>The program's version, from the assembly (the project's Version).</summary>
    public static string AppVersion { get; } = typeof(AnalyticsService).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    /// <summary>A random id made at the first start and kept, so it names no person.</summary>
    public string InstallId { get; }

    public async Task Track(string name, IReadOnlyDictionary<string, string>? properties)
    {
        var config = _settings.Current;
        if (!config.AnalyticsEnabled) return;
        try
        {
            var body = new { name, installId = InstallId, version = AppVersion, properties };
            using var response = await Http.PostAsJsonAsync(config.ServerBaseUrl.TrimEnd('/') + "/api/events", body);
            response.EnsureSuccessStatusCode();
        }
        catch (Exception ex)
        {
            AppLog.Warn($"Usage event '{name}' was not sent: {ex.Message}");
        }
    }

    private static string LoadOrCreateInstallId(string path)
    {
        try
        {
            if (File.Exists(path) && Guid.TryParse(File.ReadAllText(path).Trim(), out var kept)) return kept.ToString("N");
            var id = Guid.NewGuid().ToString("N");
            File.WriteAllText(path, id);
            return id;
        }
        catch (Exception ex)
        {
            AppLog.Warn("Install id could not be kept: " + ex.Message);
            return Guid.NewGuid().ToString("N");
        }
    }
}
