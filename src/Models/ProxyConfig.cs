using System.Collections.ObjectModel;

namespace rpGUARD.Models;

/// <summary>
/// The persisted proxy configuration. Every screen edits these objects directly and
/// save/load simply mirror the whole tree.
/// </summary>
public sealed class ProxyConfig
{
    /// <summary>
    /// Version describes the file layout so a loader can recognise older files.
    /// </summary>
    public int Version { get; set; } = 1;

    /// <summary>Base rate spec, e.g. "10/min".</summary>
    public string? RateLimit { get; set; }

    public ObservableCollection<ListenConfig> Listen { get; set; } = [];
    public ObservableCollection<Upstream> Upstreams { get; set; } = [];
    public ObservableCollection<Route> Routes { get; set; } = [];
    /// <summary>
    /// Sections left out of the file load as null, so each consumer has to handle a missing section
    /// itself.
    /// </summary>
    public DDoSConfig? Ddos { get; set; }
    public GeoConfig? Geo { get; set; }
    public HoneypotConfig? Honeypot { get; set; }
    public WafConfig? Waf { get; set; }
    public MlConfig? Ml { get; set; }
}
