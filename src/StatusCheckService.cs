using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace TrayBar;

/// <summary>
/// Checks every service item of the config on its <see cref="PingConfig"/>: once at the start,
/// then again every IntervalSeconds. Each check sets LastStatus to Checking, then to Online or
/// Offline with LastCheckedUtc, and raises StatusChanged after each change. Listeners marshal to
/// their own dispatcher.
/// </summary>
public sealed class StatusCheckService
{
    private static readonly HttpClient StrictHttp = new() { Timeout = Timeout.InfiniteTimeSpan };
    private static readonly HttpClient LenientHttp = new(new HttpClientHandler
    {
        ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator,
    }) { Timeout = Timeout.InfiniteTimeSpan };

    private readonly TrayBarSettingsService _settings;
    /// <summary>Items whose check is running, so a due item is never checked twice at once.</summary>
    private readonly HashSet<Guid> _running = new();
    private bool _started;

    public StatusCheckService(TrayBarSettingsService settings) => _settings = settings;

    /// <summary>The item's id, after each change of its LastStatus.</summary>
    public event EventHandler<Guid>? StatusChanged;

    /// <summary>
    /// Looks for due services once a second. Started on the UI thread, the loop and the status
    /// writes stay on it, so the config is never read from two threads.
    /// </summary>
    public async void Start()
    {
        if (_started) return;
        _started = true;
        while (true)
        {
            try
            {
                var now = DateTime.UtcNow;
                foreach (var item in Services().ToList())
                    if (item.LastCheckedUtc is not { } at || (now - at).TotalSeconds >= item.Ping!.IntervalSeconds)
                        _ = CheckAsync(item);
            }
            catch (Exception ex)
            {
                AppLog.Warn("Status check round failed: " + ex.Message);
            }
            await Task.Delay(1000);
        }
    }

    /// <summary>Checks one item at once, e.g. right after it was saved.</summary>
    public Task CheckNow(Guid itemId) =>
        Services().FirstOrDefault(i => i.Id == itemId) is { } item ? CheckAsync(item) : Task.CompletedTask;

    private IEnumerable<SectionItem> Services() =>
        _settings.Current.Sections.SelectMany(s => s.Items).Where(i => i.Kind == ItemKind.Service && i.Ping is not null);

    private async Task CheckAsync(SectionItem item)
    {
        lock (_running)
            if (!_running.Add(item.Id)) return;
        try
        {
            Set(item, ServiceStatus.Checking);
            var online = await ProbeAsync(item.Ping!);
            item.LastCheckedUtc = DateTime.UtcNow;
            Set(item, online ? ServiceStatus.Online : ServiceStatus.Offline);
        }
        finally
        {
            lock (_running) _running.Remove(item.Id);
        }
    }

    private void Set(SectionItem item, ServiceStatus status)
    {
        item.LastStatus = status;
        StatusChanged?.Invoke(this, item.Id);
    }

    /// <summary>True when the target answers within the timeout; any failure is Offline.</summary>
    private static async Task<bool> ProbeAsync(PingConfig ping)
    {
        var limit = TimeSpan.FromSeconds(Math.Max(1, ping.TimeoutSeconds));
        using var timeout = new CancellationTokenSource(limit);
        try
        {
            switch (ping.Method)
            {
                case CheckMethod.HttpGet:
                    var url = ping.HostOrUrl.Contains("://") ? ping.HostOrUrl : "https://" + ping.HostOrUrl;
                    using (var request = new HttpRequestMessage(HttpMethod.Get, url))
                    {
                        if (!string.IsNullOrWhiteSpace(ping.AuthHeader))
                            request.Headers.TryAddWithoutValidation("Authorization", ping.AuthHeader);
                        var http = ping.IgnoreCertificateErrors ? LenientHttp : StrictHttp;
                        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
                        return response.IsSuccessStatusCode;
                    }
                case CheckMethod.TcpPort:
                    using (var client = new TcpClient())
                    {
                        await client.ConnectAsync(HostOf(ping.HostOrUrl), ping.Port ?? 0, timeout.Token);
                        return true;
                    }
                default:
                    using (var icmp = new Ping())
                    {
                        var reply = await icmp.SendPingAsync(HostOf(ping.HostOrUrl), limit, cancellationToken: timeout.Token);
                        return reply.Status == IPStatus.Success;
                    }
            }
        }
        catch
        {
            return false;
        }
    }

    /// <summary>The host of a URL, or the text itself when it is a plain host name.</summary>
    private static string HostOf(string hostOrUrl) =>
        hostOrUrl.Contains("://") && Uri.TryCreate(hostOrUrl.Trim(), UriKind.Absolute, out var uri) ? uri.Host : hostOrUrl.Trim();
}
