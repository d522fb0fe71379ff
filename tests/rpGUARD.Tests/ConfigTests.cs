/*
 * Round-trips a configuration through config.yaml: every section is filled in, saved with the
 * underscored YAML naming, edited without saving, then reloaded. A second test checks that a
 * missing file gives an empty configuration with its optional sections null.
 */
using rpGUARD.Models;

namespace rpGUARD.Tests;

public sealed class ConfigTests
{
    [Fact]
    public void SavedConfigurationReadsBackWhole()
    {
        using var proxy = new Proxy();
        var cfg = proxy.State.Config;
        cfg.RateLimit = "100/min";
        cfg.Listen.Add(new ListenConfig { Port = 80, RedirectHttps = true });
        cfg.Listen.Add(new ListenConfig
        {
            Port = 443,
            Tls = new TlsConfig { Cert = "c.pem", Key = "k.pem", Sni = [new SniDomain { Domain = "a.test", Cert = "a.pem", Key = "ak.pem" }], DefaultCert = "d.pem" },
        });
        cfg.Upstreams.Add(new Upstream { Name = "app", Servers = { new ServerEndpoint { Host = "h:1", Weight = 3 } }, HealthCheck = new HealthCheck { Path = "/up", Interval = "5s" } });
        cfg.Routes.Add(new Route { Host = "a.test", Paths = { new PathRoute { Path = "/api", Upstream = "app", RateLimit = "2/s" } } });
        // The nested sections are null on a fresh configuration, so they are created before their
        // fields are set.
        proxy.State.EnsureSections();
        cfg.Ddos!.PerIpConnections = 7;
        cfg.Geo!.DenyCidrs.Add("10.0.0.0/8");
        cfg.Honeypot!.Action = "tarpit";
        cfg.Waf!.Mode = "log";
        cfg.Ml!.Threshold = 0.5;
        proxy.State.Save();

        var text = File.ReadAllText(Path.Combine(proxy.Dir, "config.yaml"));
        // None of these keys may appear in the written YAML, while the snake_case
        // per_ip_connections must.
        Assert.DoesNotContain("tls_enabled", text);
        Assert.DoesNotContain("tls_cert", text);
        Assert.DoesNotContain("redirect_https_bool", text);
        Assert.Contains("per_ip_connections: 7", text);

        // Reload, as the window's button does, drops the unsaved edit.
        cfg.RateLimit = "unsaved";
        proxy.State.Reload();
        var back = proxy.State.Config;
        Assert.True(back.Listen[0].RedirectHttps);
        // The first listener had no TLS; nulls are omitted on save and read back as null.
        Assert.Null(back.Listen[0].Tls);
        Assert.Equal("a.pem", back.Listen[1].Tls!.Sni![0].Cert);
        Assert.Equal("d.pem", back.Listen[1].Tls!.DefaultCert);
        Assert.Equal(3, back.Upstreams[0].Servers[0].Weight);
        Assert.Equal("/up", back.Upstreams[0].HealthCheck!.Path);
        Assert.Equal("2/s", back.Routes[0].Paths[0].RateLimit);
        // The unsaved "unsaved" value is gone after Reload.
        Assert.Equal("100/min", back.RateLimit);
        Assert.Equal(7, back.Ddos!.PerIpConnections);
        Assert.Equal("10.0.0.0/8", back.Geo!.DenyCidrs[0]);
        Assert.Equal("tarpit", back.Honeypot!.Action);
        Assert.Equal("log", back.Waf!.Mode);
        Assert.Equal(0.5, back.Ml!.Threshold);
    }

    [Fact]
    public void MissingFileGivesDefaultConfiguration()
    {
        using var proxy = new Proxy();
        Assert.Empty(proxy.State.Config.Listen);
        // Without EnsureSections, the optional sections stay null.
        Assert.Null(proxy.State.Config.Waf);
    }
}
