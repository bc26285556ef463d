using System.Net;
using System.Net.Sockets;
using System.Text;

// One test at a time: AppLog's file is process-wide, and several tests read it.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace TrayBar.Tests;

internal static class TestDirs
{
    public static string New()
    {
        var dir = Path.Combine(Path.GetTempPath(), "traybar-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>A settings service in a fresh folder, pointed at a server of the test's.</summary>
    public static TrayBarSettingsService Settings(string? serverBaseUrl = null)
    {
        var svc = new TrayBarSettingsService(New());
        if (serverBaseUrl is not null) svc.Current.ServerBaseUrl = serverBaseUrl;
        return svc;
    }

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>Waits up to five seconds for what a started process or a timer writes.</summary>
    public static async Task WaitUntilAsync(Func<bool> done)
    {
        for (var i = 0; i < 50 && !done(); i++) await Task.Delay(100);
    }
}

/// <summary>
/// An HTTP server on 127.0.0.1 that records each request and answers it through
/// <see cref="Respond"/>.
/// </summary>
internal sealed class LocalHttpServer : IDisposable
{
    private readonly HttpListener _listener = new();

    public LocalHttpServer()
    {
        Url = $"http://127.0.0.1:{TestDirs.FreePort()}";
        _listener.Prefixes.Add(Url + "/");
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public string Url { get; }
    public List<(string Method, string Path, string? Authorization, string Body)> Requests { get; } = new();
    public Func<string, (int Status, string Body)> Respond { get; set; } = _ => (200, "");

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch { return; }
            var body = await new StreamReader(context.Request.InputStream).ReadToEndAsync();
            var path = context.Request.Url!.AbsolutePath;
            lock (Requests) Requests.Add((context.Request.HttpMethod, path, context.Request.Headers["Authorization"], body));
            var (status, reply) = Respond(path);
            context.Response.StatusCode = status;
            var bytes = Encoding.UTF8.GetBytes(reply);
            context.Response.ContentType = "application/json";
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}
