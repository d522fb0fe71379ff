using System.Globalization;
using rpGUARD.Engine;
using rpGUARD.Models;
using rpGUARD.Security;

namespace rpGUARD.Tests;

public sealed class SecurityTests
{
    [Fact]
    public void ConcurrentConnectionsNeverLeakASlot()
    {
        var guard = new DDoSGuard(new DDoSConfig { PerIpConnections = 1 });
        Parallel.For(0, 2, new ParallelOptions { MaxDegreeOfParallelism = 2 }, _ =>
        {
            for (var i = 0; i < 2_000_000; i++)
                if (guard.TryBeginConnection("ip")) guard.EndConnection("ip");
        });
        Assert.True(guard.TryBeginConnection("ip"));
        Assert.False(guard.TryBeginConnection("ip"));
    }

    [Fact]
    public void WafDecodesTheReferer()
    {
        var waf = new WafEngine(new WafConfig());
        var verdict = waf.Inspect("/", "Mozilla/5.0", "http://example.test/?q=%3Cscript%3E");
        Assert.True(verdict.Matched);
        Assert.Equal("XSS", verdict.Rule);
    }

    [Fact]
    public void HoneypotReportsEachCallsOwnTrap()
    {
        var honeypot = new Honeypot(new HoneypotConfig());
        Assert.Equal(HoneypotResult.Block, honeypot.Evaluate("/.env", out var first));
        Assert.Equal(HoneypotResult.Pass, honeypot.Evaluate("/index.html", out var second));
        Assert.Equal("/.env", first);
        Assert.Null(second);
    }

    [Fact]
    public void Ja4hFlagsCookieAndRefererWithoutCountingOrHashingThem()
    {
        static KeyValuePair<string, string>[] Headers(params string[] names) => names.Select(n => KeyValuePair.Create(n, "v")).ToArray();
        var bare = Ja4h.Compute("GET", "HTTP/1.1", Headers("Host", "Accept"), "");
        var flagged = Ja4h.Compute("GET", "HTTP/1.1", Headers("Host", "Cookie", "Referer", "Accept"), "");
        Assert.StartsWith("ge11nn020000_", bare);
        Assert.Equal("ge11cr020000_" + bare[13..], flagged);
    }

    [Fact]
    public void DecimalSettingsReadTheSameOnAFrenchSystem()
    {
        var saved = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo("fr-FR");
        try
        {
            Assert.Equal(1.5, RateSpec.Parse("1.5/s")!.Count);
            Assert.Equal(TimeSpan.FromMilliseconds(500), HealthChecker.ParseInterval("0.5s"));
        }
        finally { CultureInfo.CurrentCulture = saved; }
    }
}
