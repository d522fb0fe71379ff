/*
 * Settable classes that mirror the proxy's YAML configuration and also serve as WPF binding
 * sources. Nullable members mark optional settings. The [YamlIgnore] wrappers in ListenConfig give
 * editors plain bool and string values over those settings, and YamlDotNet skips the wrappers.
 */
namespace rpGUARD.Models;

using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using YamlDotNet.Serialization;

public sealed class ListenConfig
{
    public int Port { get; set; } = 8080;
    public TlsConfig? Tls { get; set; }
    public bool? RedirectHttps { get; set; }

    /// <summary>
    /// Turning TLS on keeps any existing settings; turning it off drops the whole TlsConfig,
    /// including SNI entries and default certificate.
    /// </summary>
    [YamlIgnore] public bool TlsEnabled { get => Tls is not null; set { if (value) Tls ??= new TlsConfig(); else Tls = null; } }
    /// <summary>
    /// Writing a certificate, even an empty one, creates the TLS section, so editing this field
    /// also turns TLS on.
    /// </summary>
    [YamlIgnore] public string TlsCert { get => Tls?.Cert ?? ""; set { Tls ??= new TlsConfig(); Tls.Cert = value; } }
    [YamlIgnore] public string TlsKey { get => Tls?.Key ?? ""; set { Tls ??= new TlsConfig(); Tls.Key = value; } }
    /// <summary>
    /// A null value reads as false; any write replaces null with an explicit true or false.
    /// </summary>
    [YamlIgnore] public bool RedirectHttpsBool { get => RedirectHttps ?? false; set => RedirectHttps = value; }
}

public sealed class TlsConfig
{
    public string? Cert { get; set; }
    public string? Key { get; set; }
    public List<SniDomain>? Sni { get; set; }
    public string? DefaultCert { get; set; }
    public string? DefaultKey { get; set; }
}

public sealed class SniDomain
{
    public string Domain { get; set; } = "";
    public string Cert { get; set; } = "";
    public string Key { get; set; } = "";
}

public sealed class Upstream
{
    public string Name { get; set; } = "";
    /// <summary>
    /// ObservableCollection lets list editors see servers being added or removed without rebinding.
    /// </summary>
    public ObservableCollection<ServerEndpoint> Servers { get; set; } = new();
    public HealthCheck? HealthCheck { get; set; }
}

public sealed class ServerEndpoint
{
    public string Host { get; set; } = "";
    public int Weight { get; set; } = 1;
}

public sealed class HealthCheck
{
    public string Path { get; set; } = "/health";
    /// <summary>
    /// Read by HealthChecker.ParseInterval, which takes ms, s, m, h or a bare number of seconds.
    /// </summary>
    public string Interval { get; set; } = "10s";
}

public sealed class Route
{
    public string Host { get; set; } = "";
    public ObservableCollection<PathRoute> Paths { get; set; } = new();
}

public sealed class PathRoute
{
    public string Path { get; set; } = "/";
    public string Upstream { get; set; } = "";
    public string? RateLimit { get; set; }
}

public sealed class DDoSConfig
{
    public int? PerIpConnections { get; set; }
    public long? MemoryShedBytes { get; set; }
    public double? MemoryShedHighWater { get; set; }
    public int? MaxConcurrentStreams { get; set; }
    public int? MaxHeaderBytes { get; set; }
    public int? SlowlorisSeconds { get; set; }
    /// <summary>
    /// Unlike the nullable limits around it, this one is on unless the configuration turns it off.
    /// </summary>
    public bool EarlyDataReject { get; set; } = true;
    public int? JailCooldownSeconds { get; set; }
    public bool ReusePort { get; set; }
}

public sealed class GeoConfig
{
    public string Action { get; set; } = "block";
    public List<string> Countries { get; set; } = new();
    public List<string> AllowCidrs { get; set; } = new();
    public List<string> DenyCidrs { get; set; } = new();
}

public sealed class HoneypotConfig
{
    public bool Enabled { get; set; } = true;
    /// <summary>
    /// Trap paths present on every new instance.
    /// </summary>
    public List<string> Traps { get; set; } = new() { "/wp-admin", "/wp-login.php", "/.env", "/.git", "/phpmyadmin", "/admin.php", "/xmlrpc.php", "/vendor/", "/config.php" };
    public string Action { get; set; } = "block";
    public int TarpitSeconds { get; set; } = 20;
}

public sealed class WafConfig
{
    public bool Enabled { get; set; } = true;
    public string Mode { get; set; } = "block";
    public bool Sqli { get; set; } = true;
    public bool Xss { get; set; } = true;
    public bool PathTraversal { get; set; } = true;
    public bool RemoteFileInclusion { get; set; } = true;
    public bool ScannerUserAgents { get; set; } = true;
    public List<string> CustomPatterns { get; set; } = new();
}

public sealed class MlConfig
{
    /// <summary>
    /// ML detection is off by default, and once enabled it starts in log mode with a threshold on
    /// the same 0..1 scale as AnomalyScorer.Score.
    /// </summary>
    public bool Enabled { get; set; }
    public string Mode { get; set; } = "log";
    public double Threshold { get; set; } = 0.75;
}
