namespace rpGUARD;

using System.IO;
using rpGUARD.Engine;
using rpGUARD.Models;
using rpGUARD.Telemetry;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

/// <summary>
/// What the window shares between its views: the configuration file, the event log and the engine.
/// Holds no WPF type, so the engine and the configuration run without a window.
/// </summary>
public sealed class AppState
{
    public static AppState Instance { get; } = new(Path.Combine(AppContext.BaseDirectory, "config.yaml"));

    private static readonly ISerializer Writer = new SerializerBuilder()
        .WithNamingConvention(UnderscoredNamingConvention.Instance)
        .ConfigureDefaultValuesHandling(DefaultValuesHandling.OmitNull)
        .Build();
    private static readonly IDeserializer Reader = new DeserializerBuilder()
        .WithNamingConvention(UnderscoredNamingConvention.Instance)
        .Build();

    private readonly string _path;

    public AppState(string path)
    {
        _path = path;
        Engine = new ProxyEngine(Log);
        Config = Load();
    }

    public ProxyConfig Config { get; private set; }
    public EventLog Log { get; } = new();
    public ProxyEngine Engine { get; }

    public void Save() => File.WriteAllText(_path, Writer.Serialize(Config));

    /// <summary>Drops unsaved edits: the views must be built again on the new tree.</summary>
    public void Reload() => Config = Load();

    /// <summary>Creates the sections a file may leave out, so the editing views can dereference them.</summary>
    public void EnsureSections()
    {
        Config.Ddos ??= new DDoSConfig();
        Config.Geo ??= new GeoConfig();
        Config.Honeypot ??= new HoneypotConfig();
        Config.Waf ??= new WafConfig();
        Config.Ml ??= new MlConfig();
    }

    // An empty file deserializes to null, which reads as a new configuration too.
    private ProxyConfig Load() =>
        File.Exists(_path) ? Reader.Deserialize<ProxyConfig?>(File.ReadAllText(_path)) ?? new ProxyConfig() : new ProxyConfig();
}
