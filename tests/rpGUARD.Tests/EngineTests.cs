/*
 * Runs the engine against local test backends whose response body is their name, and checks
 * forwarding, weighted sharing, health checks taking a server out, 404 and 503 for unrouted
 * requests, a port clash faulting the engine, and SNI certificate choice with the HTTPS redirect.
 * MakePem writes self-signed PEM pairs and ServedSubject reads the certificate a listener presents
 * for a given server name.
 */
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using rpGUARD.Engine;
using rpGUARD.Models;
using rpGUARD.Telemetry;

namespace rpGUARD.Tests;

public sealed class EngineTests
{
    [Fact]
    public async Task RequestIsForwardedToTheBackend()
    {
        await using var backend = await TestBackend.StartAsync("a");
        using var proxy = new Proxy();
        proxy.Configure(backend);
        proxy.Start();
        Assert.Equal(EngineState.Running, proxy.State.Engine.State);

        var resp = await proxy.GetAsync("/hello");

        Assert.Equal("a", await resp.Content.ReadAsStringAsync());
        Assert.Equal(1, backend.Hits);
        Assert.Equal(1, proxy.Metrics.Forwarded);
        // The backend's TotalServed count is checked along with its own hit count.
        Assert.Equal(1, proxy.State.Engine.Upstreams["app"].Backends[0].TotalServed);
    }

    [Fact]
    public async Task WeightsShareTheTraffic()
    {
        await using var a = await TestBackend.StartAsync("a");
        await using var b = await TestBackend.StartAsync("b");
        using var proxy = new Proxy();
        // The asserted 4 to 2 split over six requests matches weights of 2 and 1.
        proxy.Configure(a, b).Upstreams[0].Servers[0].Weight = 2;
        proxy.Start();

        for (var i = 0; i < 6; i++) (await proxy.GetAsync("/")).EnsureSuccessStatusCode();

        Assert.Equal(4, a.Hits);
        Assert.Equal(2, b.Hits);
    }

    [Fact]
    public async Task FailingHealthCheckTakesTheServerOutOfRotation()
    {
        await using var sick = await TestBackend.StartAsync("sick");
        await using var well = await TestBackend.StartAsync("well");
        sick.HealthStatus = 500;
        using var proxy = new Proxy();
        proxy.Configure(sick, well).Upstreams[0].HealthCheck = new HealthCheck { Path = "/health", Interval = "100ms" };
        proxy.Start();

        var down = proxy.State.Engine.Upstreams["app"].Backends[0];
        // Waits up to 50 × 100 ms = 5 s for the health checker to mark the server down.
        for (var i = 0; i < 50 && down.Healthy; i++) await Task.Delay(100);
        for (var i = 0; i < 4; i++) Assert.Equal("well", await (await proxy.GetAsync("/")).Content.ReadAsStringAsync());

        Assert.False(down.Healthy);
        Assert.Equal(0, sick.Hits);
        // The health checker logs the transition as a Warn containing "DOWN".
        Assert.Contains(proxy.Events, e => e.Level == LogLevel.Warn && e.Message.Contains("DOWN"));
    }

    [Fact]
    public async Task UnroutedRequestsAreRefused()
    {
        await using var backend = await TestBackend.StartAsync("a");
        using var proxy = new Proxy();
        var cfg = proxy.Configure(backend);
        // "none" names no upstream, so the lookup in Upstreams fails.
        cfg.Routes[0].Paths.Add(new PathRoute { Path = "/empty", Upstream = "none" });
        proxy.Start();

        var unknownHost = new HttpRequestMessage(HttpMethod.Get, $"http://127.0.0.1:{proxy.Port}/");
        // A Host that no route names gives 404.
        unknownHost.Headers.Host = "unknown.test";
        Assert.Equal(HttpStatusCode.NotFound, (await proxy.Client.SendAsync(unknownHost)).StatusCode);
        // The longest prefix wins, and an upstream with no backend answers 503.
        Assert.Equal(HttpStatusCode.ServiceUnavailable, (await proxy.GetAsync("/empty/x")).StatusCode);
        Assert.Equal(0, backend.Hits);
        // The proxy's warning for the missing upstream.
        Assert.Contains(proxy.Events, e => e.Level == LogLevel.Warn);
    }

    [Fact]
    public void PortInUseFaultsTheEngine()
    {
        using var proxy = new Proxy();
        // Holds the port on loopback so the engine's bind on all interfaces fails.
        var taken = new TcpListener(IPAddress.Loopback, proxy.Port);
        taken.Start();
        try
        {
            proxy.Configure();
            proxy.Start();
        }
        finally { taken.Stop(); }

        Assert.Equal(EngineState.Faulted, proxy.State.Engine.State);
        // The catch in Start logs the exception under "engine".
        Assert.Contains(proxy.Events, e => e.Level == LogLevel.Error && e.Category == "engine");
    }

    [Fact]
    public async Task TlsListenerPicksCertificateBySniAndPlainListenerRedirects()
    {
        await using var backend = await TestBackend.StartAsync("a");
        using var proxy = new Proxy();
        var cfg = proxy.Configure(backend);
        cfg.Listen[0].RedirectHttps = true;
        var tlsPort = Proxy.FreePort();
        var (aCert, aKey) = MakePem(proxy.Dir, "a.test");
        var (dCert, dKey) = MakePem(proxy.Dir, "default");
        cfg.Listen.Add(new ListenConfig
        {
            Port = tlsPort,
            Tls = new TlsConfig { Sni = [new SniDomain { Domain = "a.test", Cert = aCert, Key = aKey }], DefaultCert = dCert, DefaultKey = dKey },
        });
        proxy.Start();

        // Upper-case "A.test" still gets a.test's certificate.
        Assert.Equal("CN=a.test", await ServedSubject(tlsPort, "A.test"));
        // A name outside the SNI list gets the default certificate.
        Assert.Equal("CN=default", await ServedSubject(tlsPort, "other.test"));
        using var https = new HttpClient(new SocketsHttpHandler
        {
            SslOptions = { RemoteCertificateValidationCallback = (_, _, _, _) => true },
        });
        Assert.Equal("a", await https.GetStringAsync($"https://127.0.0.1:{tlsPort}/x"));
        var redirect = await proxy.GetAsync("/x?y=1");
        Assert.Equal(HttpStatusCode.MovedPermanently, redirect.StatusCode);
        // The redirect keeps the request's host and query and uses the TLS listener's port.
        Assert.Equal($"https://127.0.0.1:{tlsPort}/x?y=1", redirect.Headers.Location!.ToString());
    }

    private static (string Cert, string Key) MakePem(string dir, string name)
    {
        // A P-256 key and a certificate valid from a day before to a day after now, written as PEM
        // certificate and PKCS#8 key files.
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var cert = new CertificateRequest($"CN={name}", key, HashAlgorithmName.SHA256)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        var paths = (Path.Combine(dir, name + ".crt"), Path.Combine(dir, name + ".key"));
        File.WriteAllText(paths.Item1, cert.ExportCertificatePem());
        File.WriteAllText(paths.Item2, key.ExportPkcs8PrivateKeyPem());
        return paths;
    }

    private static async Task<string> ServedSubject(int port, string serverName)
    {
        using var tcp = new TcpClient();
        await tcp.ConnectAsync(IPAddress.Loopback, port);
        // Accepts any certificate, since only the subject presented is read.
        await using var ssl = new SslStream(tcp.GetStream(), false, (_, _, _, _) => true);
        await ssl.AuthenticateAsClientAsync(serverName);
        return ssl.RemoteCertificate!.Subject;
    }
}
