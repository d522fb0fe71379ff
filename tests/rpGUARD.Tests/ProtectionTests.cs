/*
 * Drives each protection through the running engine and checks the status answered, the Metrics
 * block count under its reason and the logged event. Covers WAF block and log modes, the three
 * honeypot actions, jailing after strikes, the per-IP connection cap, early data, memory shedding,
 * oversized headers, geo deny and allow lists, global and per-path rate limits, and the anomaly
 * scorer. Between variants the test edits the shared configuration and calls Start again, which
 * stops the previous run and rebinds the same port. The backend hit count shows that refused
 * requests never reached it.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using rpGUARD.Models;
using rpGUARD.Telemetry;

namespace rpGUARD.Tests;

public sealed class ProtectionTests
{
    /// <summary>
    /// Matches the fingerprint's shape as logged: two letters, two digits, c or n, r or n, two
    /// digits, four word characters, an underscore and twelve hex digits.
    /// </summary>
    private static readonly Regex Ja4hPattern = new(@"ja4h=[a-z]{2}\d{2}[cn][rn]\d{2}\w{4}_[0-9a-f]{12}");

    [Fact]
    public async Task WafBlocksInjectionAndScannersButOnlyWarnsInLogMode()
    {
        await using var backend = await TestBackend.StartAsync("a");
        using var proxy = new Proxy();
        proxy.Configure(backend);
        proxy.Start();
        const string attack = "/?id=1 UNION SELECT password FROM users";

        Assert.Equal(HttpStatusCode.Forbidden, (await proxy.GetAsync(attack)).StatusCode);
        Assert.Equal(1, proxy.Metrics.BlocksFor("waf"));
        Assert.Contains(proxy.Events, e => e.Level == LogLevel.Block && e.Category == "waf" && Ja4hPattern.IsMatch(e.Message));
        var scanner = new HttpRequestMessage(HttpMethod.Get, $"http://127.0.0.1:{proxy.Port}/");
        // A scanner User-Agent on a clean path is enough for the WAF.
        scanner.Headers.UserAgent.ParseAdd("sqlmap/1.8");
        Assert.Equal(HttpStatusCode.Forbidden, (await proxy.Client.SendAsync(scanner)).StatusCode);
        Assert.Equal(0, backend.Hits);

        proxy.State.Config.Waf = new WafConfig { Mode = "log" };
        // Start rebuilds the WAF from the edited configuration.
        proxy.Start();
        Assert.Equal(HttpStatusCode.OK, (await proxy.GetAsync(attack)).StatusCode);
        // In log mode the matching request is forwarded.
        Assert.Equal(1, backend.Hits);
        Assert.Contains(proxy.Events, e => e.Level == LogLevel.Warn && e.Category == "waf");
    }

    [Fact]
    public async Task HoneypotBlocksTarpitsOrLeadsIntoTheLabyrinth()
    {
        await using var backend = await TestBackend.StartAsync("a");
        using var proxy = new Proxy();
        proxy.Configure(backend);
        proxy.Start();
        // With the default honeypot action, "/.env" answers 403.
        Assert.Equal(HttpStatusCode.Forbidden, (await proxy.GetAsync("/.env")).StatusCode);
        Assert.Equal(1, proxy.Metrics.BlocksFor("honeypot"));
        Assert.Contains(proxy.Events, e => e.Category == "honeypot" && e.Message.Contains("/.env") && Ja4hPattern.IsMatch(e.Message));

        proxy.State.Config.Honeypot = new HoneypotConfig { Action = "labyrinth" };
        proxy.Start();
        var maze = await proxy.GetAsync("/.env");
        Assert.Equal(HttpStatusCode.OK, maze.StatusCode);
        Assert.Equal("text/html", maze.Content.Headers.ContentType!.MediaType);
        // The labyrinth's links lead deeper under the trapped path.
        Assert.Contains("href=\"/.env/", await maze.Content.ReadAsStringAsync());

        proxy.State.Config.Honeypot = new HoneypotConfig { Action = "tarpit", TarpitSeconds = 1 };
        proxy.Start();
        var clock = Stopwatch.StartNew();
        Assert.Equal(HttpStatusCode.Forbidden, (await proxy.GetAsync("/.env")).StatusCode);
        // 0.9 s leaves room for timer precision on a one-second tarpit.
        Assert.True(clock.Elapsed >= TimeSpan.FromSeconds(0.9), clock.Elapsed.ToString());
        Assert.Equal(0, backend.Hits);
    }

    [Fact]
    public async Task TenStrikesJailTheIp()
    {
        await using var backend = await TestBackend.StartAsync("a");
        using var proxy = new Proxy();
        proxy.Configure(backend);
        proxy.Start();

        // Each request matches the WAF and adds one strike; the tenth jails the loopback IP.
        for (var i = 0; i < 10; i++) await proxy.GetAsync("/?q=<script>");
        // The clean path is refused by the jail check in HandleAsync, on a connection already
        // open.
        Assert.Equal(HttpStatusCode.Forbidden, (await proxy.GetAsync("/clean")).StatusCode);
        Assert.Equal(1, proxy.Metrics.BlocksFor("ddos-jail"));
        // The jail message carries the 300 s cooldown.
        Assert.Contains(proxy.Events, e => e.Category == "ddos" && e.Message.Contains("300s"));
        // A new connection from the jailed IP is closed before any request.
        using var fresh = new HttpClient();
        // AdmitAsync closes the new connection before any HTTP exchange.
        await Assert.ThrowsAsync<HttpRequestException>(() => fresh.GetAsync($"http://127.0.0.1:{proxy.Port}/clean"));
        // The client retries a connection closed before any answer, so each try counts.
        Assert.True(proxy.Metrics.BlocksFor("ddos-jail") > 1);
        Assert.Equal(0, backend.Hits);
    }

    [Fact]
    public async Task ConnectionCapRefusesASecondConnectionUntilTheFirstEnds()
    {
        await using var backend = await TestBackend.StartAsync("a");
        using var proxy = new Proxy();
        proxy.Configure(backend).Ddos = new DDoSConfig { PerIpConnections = 1 };
        proxy.Start();

        var first = new TcpClient();
        await first.ConnectAsync(IPAddress.Loopback, proxy.Port);
        var stream = first.GetStream();
        // A raw keep-alive request holds the first connection open, and reading its answer
        // confirms it was admitted.
        await stream.WriteAsync(Encoding.ASCII.GetBytes("GET / HTTP/1.1\r\nHost: 127.0.0.1\r\n\r\n"));
        Assert.True(await stream.ReadAsync(new byte[256]) > 0);

        // The client's second connection from the same IP is closed at admission.
        await Assert.ThrowsAsync<HttpRequestException>(() => proxy.GetAsync("/"));
        Assert.NotEqual(0, proxy.Metrics.BlocksFor("conn-limit"));

        first.Dispose();
        HttpResponseMessage? after = null;
        // The count may be released a little after the socket closes, so the request is retried
        // for up to 2 s.
        for (var i = 0; i < 20 && after is null; i++)
        {
            try { after = await proxy.GetAsync("/"); }
            catch (HttpRequestException) { await Task.Delay(100); }
        }
        Assert.Equal(HttpStatusCode.OK, after?.StatusCode);
    }

    [Fact]
    public async Task EarlyDataMemoryPressureAndOversizedHeadersAreRefused()
    {
        await using var backend = await TestBackend.StartAsync("a");
        using var proxy = new Proxy();
        proxy.Configure(backend);
        proxy.Start();
        var early = new HttpRequestMessage(HttpMethod.Get, $"http://127.0.0.1:{proxy.Port}/");
        early.Headers.Add("Early-Data", "1");
        Assert.Equal((HttpStatusCode)425, (await proxy.Client.SendAsync(early)).StatusCode);

        // A one-byte memory_shed limit makes the next request shed with 503.
        proxy.State.Config.Ddos = new DDoSConfig { MemoryShedBytes = 1 };
        proxy.Start();
        Assert.Equal(HttpStatusCode.ServiceUnavailable, (await proxy.GetAsync("/")).StatusCode);
        Assert.Equal(1, proxy.Metrics.BlocksFor("memory-shed"));

        proxy.State.Config.Ddos = new DDoSConfig { MaxHeaderBytes = 512 };
        proxy.Start();
        var oversized = new HttpRequestMessage(HttpMethod.Get, $"http://127.0.0.1:{proxy.Port}/");
        // A 1024-character header against a 512-byte limit gets 431 from Kestrel, before
        // HandleAsync runs.
        oversized.Headers.Add("X-Pad", new string('x', 1024));
        Assert.Equal(HttpStatusCode.RequestHeaderFieldsTooLarge, (await proxy.Client.SendAsync(oversized)).StatusCode);
        Assert.Equal(0, backend.Hits);
    }

    [Fact]
    public async Task DeniedCidrIsRefusedUnlessAllowed()
    {
        await using var backend = await TestBackend.StartAsync("a");
        using var proxy = new Proxy();
        // Loopback falls in the denied range, so the test client is refused.
        proxy.Configure(backend).Geo = new GeoConfig { DenyCidrs = ["127.0.0.0/8"] };
        proxy.Start();
        Assert.Equal(HttpStatusCode.Forbidden, (await proxy.GetAsync("/")).StatusCode);
        Assert.Equal(1, proxy.Metrics.BlocksFor("geo"));

        proxy.State.Config.Geo!.AllowCidrs.Add("127.0.0.1");
        proxy.Start();
        Assert.Equal(HttpStatusCode.OK, (await proxy.GetAsync("/")).StatusCode);
    }

    [Fact]
    public async Task GlobalAndPathRateLimitsRefuseTheExcess()
    {
        await using var backend = await TestBackend.StartAsync("a");
        using var proxy = new Proxy();
        var cfg = proxy.Configure(backend);
        cfg.RateLimit = "3/min";
        cfg.Routes[0].Paths.Add(new PathRoute { Path = "/limited", Upstream = "app", RateLimit = "2/min" });
        proxy.Start();

        for (var i = 0; i < 3; i++) Assert.Equal(HttpStatusCode.OK, (await proxy.GetAsync("/a")).StatusCode);
        // The fourth request within the minute exceeds 3/min.
        Assert.Equal(HttpStatusCode.TooManyRequests, (await proxy.GetAsync("/a")).StatusCode);
        Assert.Equal(1, proxy.Metrics.BlocksFor("rate-limit"));
        // The test expects /limited to pass the global limit after /a is exhausted, and its own
        // 2/min rule to refuse the third request.
        for (var i = 0; i < 2; i++) Assert.Equal(HttpStatusCode.OK, (await proxy.GetAsync("/limited")).StatusCode);
        Assert.Equal(HttpStatusCode.TooManyRequests, (await proxy.GetAsync("/limited")).StatusCode);
        Assert.Equal(1, proxy.Metrics.BlocksFor("rate-limit-path"));
    }

    [Fact]
    public async Task AnomalyScorerBlocksASymbolHeavyQuery()
    {
        await using var backend = await TestBackend.StartAsync("a");
        using var proxy = new Proxy();
        proxy.Configure(backend).Ml = new MlConfig { Enabled = true, Mode = "block", Threshold = 0.5 };
        proxy.Start();

        // Sixty parameters full of punctuation make a long, symbol-heavy query.
        var noisy = "/?" + string.Concat(Enumerable.Range(0, 60).Select(i => $"k{i}=!~*$,;:@&"));
        Assert.Equal(HttpStatusCode.Forbidden, (await proxy.GetAsync(noisy)).StatusCode);
        Assert.Equal(1, proxy.Metrics.BlocksFor("ml"));
        // An ordinary search stays below the 0.5 threshold.
        Assert.Equal(HttpStatusCode.OK, (await proxy.GetAsync("/search?q=shoes")).StatusCode);
    }
}
