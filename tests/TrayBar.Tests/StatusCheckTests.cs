using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace TrayBar.Tests;

public class StatusCheckTests
{
    /// <summary>
    /// The list is locked in the handler because timer-driven checks may raise the event off the
    /// test thread while the test reads it under the same lock.
    /// </summary>
    private static (StatusCheckService Service, SectionItem Item, List<ServiceStatus> Seen) ServiceFor(PingConfig ping)
    {
        var settings = TestDirs.Settings();
        var item = new SectionItem { Kind = ItemKind.Service, Name = "svc", Ping = ping };
        settings.Current.Sections.Add(new Section { Name = "s", Items = { item } });
        var service = new StatusCheckService(settings);
        var seen = new List<ServiceStatus>();
        service.StatusChanged += (_, id) => { if (id == item.Id) lock (seen) seen.Add(item.LastStatus); };
        return (service, item, seen);
    }

    /// <summary>
    /// Runs a single check on a fresh service and returns only the final status, dropping the
    /// recorded sequence.
    /// </summary>
    private static async Task<ServiceStatus> CheckAsync(PingConfig ping)
    {
        var (service, item, _) = ServiceFor(ping);
        await service.CheckNow(item.Id);
        return item.LastStatus;
    }

    [Fact]
    public async Task Saving_a_service_checks_it_at_once_Checking_then_Online_with_the_time()
    {
        // Port 0 lets the OS choose a free port; a started listener accepts connections, which is
        // all a TCP check needs.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        var (service, item, seen) = ServiceFor(new PingConfig { HostOrUrl = "127.0.0.1", Method = CheckMethod.TcpPort, Port = port });

        await service.CheckNow(item.Id);

        // Exactly two changes are expected: Checking while the check runs, then Online.
        Assert.Equal(new[] { ServiceStatus.Checking, ServiceStatus.Online }, seen);
        // LastCheckedUtc must be set to a time in the last five seconds.
        Assert.InRange(item.LastCheckedUtc!.Value, DateTime.UtcNow.AddSeconds(-5), DateTime.UtcNow);
        listener.Stop();
        // Once the listener is stopped the port refuses connections, so a new check of it ends
        // Offline.
        Assert.Equal(ServiceStatus.Offline, await CheckAsync(new PingConfig { HostOrUrl = "127.0.0.1", Method = CheckMethod.TcpPort, Port = port }));
    }

    [Fact]
    public async Task Http_check_sends_the_auth_header_and_needs_a_success_status()
    {
        using var server = new LocalHttpServer();
        // ServeAsync records each request before calling Respond, so Last() is the request being
        // answered.
        server.Respond = _ => server.Requests.Last().Authorization == "Bearer t0ken" ? (200, "") : (401, "");

        Assert.Equal(ServiceStatus.Online, await CheckAsync(new PingConfig { HostOrUrl = server.Url + "/health", Method = CheckMethod.HttpGet, AuthHeader = "Bearer t0ken" }));
        Assert.Equal(ServiceStatus.Offline, await CheckAsync(new PingConfig { HostOrUrl = server.Url + "/health", Method = CheckMethod.HttpGet }));
        // The recorded path is the URL path alone, without host or port.
        Assert.Equal("/health", server.Requests[0].Path);
        // FreePort releases its port, so nothing listens there and the connection fails.
        Assert.Equal(ServiceStatus.Offline, await CheckAsync(new PingConfig { HostOrUrl = $"http://127.0.0.1:{TestDirs.FreePort()}/", Method = CheckMethod.HttpGet }));
    }

    [Fact]
    public async Task Http_check_accepts_a_self_signed_certificate_only_when_told_to()
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using var cert = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var url = $"https://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/";
        // Accepts connections in the background for the rest of the test; the empty catch absorbs
        // handshakes the client aborts, so the loop keeps serving.
        _ = Task.Run(async () =>
        {
            while (true)
            {
                using var client = await listener.AcceptTcpClientAsync();
                try
                {
                    using var tls = new SslStream(client.GetStream());
                    await tls.AuthenticateAsServerAsync(cert);
                    await tls.ReadAsync(new byte[4096]);
                    // One read is taken as the request, and a fixed empty 200 reply with
                    // Connection: close is sent.
                    await tls.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"));
                }
                catch { }
            }
        });

        Assert.Equal(ServiceStatus.Offline, await CheckAsync(new PingConfig { HostOrUrl = url, Method = CheckMethod.HttpGet }));
        Assert.Equal(ServiceStatus.Online, await CheckAsync(new PingConfig { HostOrUrl = url, Method = CheckMethod.HttpGet, IgnoreCertificateErrors = true }));
        listener.Stop();
    }

    [Fact]
    public async Task Ping_check_is_online_for_this_machine_and_offline_for_an_unknown_host()
    {
        // No Method is set, so the default check method is used on both hosts.
        Assert.Equal(ServiceStatus.Online, await CheckAsync(new PingConfig { HostOrUrl = "127.0.0.1" }));
        Assert.Equal(ServiceStatus.Offline, await CheckAsync(new PingConfig { HostOrUrl = "no-such-host.invalid" }));
    }

    [Fact]
    public async Task A_check_that_gets_no_answer_ends_Offline_within_its_timeout()
    {
        // The server answers only after four seconds.
        using var server = new LocalHttpServer();
        // Thread.Sleep blocks the server's loop for four seconds before it replies.
        server.Respond = _ => { Thread.Sleep(4000); return (200, ""); };
        var watch = System.Diagnostics.Stopwatch.StartNew();

        Assert.Equal(ServiceStatus.Offline, await CheckAsync(new PingConfig { HostOrUrl = server.Url, Method = CheckMethod.HttpGet, TimeoutSeconds = 1 }));
        // An upper bound of 3 seconds shows the one-second timeout ended the check before the
        // four-second reply.
        Assert.InRange(watch.Elapsed.TotalSeconds, 0.9, 3);
    }

    [Fact]
    public async Task Started_checks_repeat_every_interval()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var (service, _, seen) = ServiceFor(new PingConfig { HostOrUrl = "127.0.0.1", Method = CheckMethod.TcpPort, Port = ((IPEndPoint)listener.LocalEndpoint).Port, IntervalSeconds = 1 });

        service.Start();
        // With a one-second interval, 3.5 seconds leaves room for at least two rounds after Start.
        await Task.Delay(3500);

        lock (seen) Assert.True(seen.Count(s => s == ServiceStatus.Online) >= 2, string.Join(",", seen));
        listener.Stop();
    }
}
