namespace rpGUARD.Engine;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.AspNetCore.Server.Kestrel.Https;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using rpGUARD.Models;
using rpGUARD.Telemetry;
using Yarp.ReverseProxy.Forwarder;

/// <summary>
/// The proxy: Kestrel listeners, host and path routing, and forwarding to a load-balanced backend
/// through YARP's forwarder.
/// </summary>
public sealed class ProxyEngine
{
    private readonly EventLog _log;
    // The backend's answer is relayed as it is: no redirects followed, no cookies kept, nothing
    // decompressed.
    private readonly HttpMessageInvoker _client = new(new SocketsHttpHandler
    {
        UseProxy = false,
        AllowAutoRedirect = false,
        AutomaticDecompression = DecompressionMethods.None,
        UseCookies = false,
    });
    private ProxyConfig _cfg = new();
    private WebApplication? _app;
    private IHttpForwarder? _forwarder;
    private HealthChecker? _health;
    private CancellationTokenSource? _healthStop;

    public ProxyEngine(EventLog log) => _log = log;

    public EngineState State { get; private set; }
    public Metrics Metrics { get; } = new();
    /// <summary>Upstream name to its balancer, as routes name them.</summary>
    public IReadOnlyDictionary<string, LoadBalancer> Upstreams { get; private set; } = new Dictionary<string, LoadBalancer>();

    public void Start(ProxyConfig cfg)
    {
        // A second start on the same ports would fault, so a running engine restarts instead.
        Stop();
        _cfg = cfg;
        Metrics.Reset();
        Metrics.StartedAtUtc = DateTime.UtcNow;
        _health = new HealthChecker(_log);
        _healthStop = new CancellationTokenSource();
        var pools = new Dictionary<string, LoadBalancer>();
        foreach (var up in cfg.Upstreams)
        {
            var lb = new LoadBalancer(up.Name, up.Servers.Select(s => new RuntimeBackend(s.Host, s.Weight, up.Name)).ToList());
            pools[up.Name] = lb;
            _health.Start(up, lb, _healthStop.Token);
        }
        Upstreams = pools;

        try
        {
            var builder = WebApplication.CreateBuilder();
            // Events go to the engine's own log; Kestrel's console output has no reader in a window.
            builder.Logging.ClearProviders();
            builder.Services.AddHttpForwarder();
            builder.WebHost.ConfigureKestrel(k => ConfigureKestrel(k, cfg));
            _app = builder.Build();
            _app.Run(HandleAsync);
            _forwarder = _app.Services.GetRequiredService<IHttpForwarder>();
            // Off the caller's thread, so a window's dispatcher cannot deadlock on the binding.
            Task.Run(() => _app.StartAsync()).GetAwaiter().GetResult();
            State = EngineState.Running;
            _log.Info("engine", $"listening on {string.Join(", ", cfg.Listen.Select(l => l.Port))}");
        }
        catch (Exception ex)
        {
            Stop();
            State = EngineState.Faulted;
            _log.Error("engine", ex.Message);
        }
    }

    public void Stop()
    {
        _healthStop?.Cancel();
        _health?.Dispose();
        if (_app is { } app)
            Task.Run(async () => { await app.StopAsync(); await app.DisposeAsync(); }).GetAwaiter().GetResult();
        _app = null;
        _health = null;
        _healthStop = null;
        State = EngineState.Stopped;
    }

    private static void ConfigureKestrel(KestrelServerOptions k, ProxyConfig cfg)
    {
        var ddos = cfg.Ddos ?? new DDoSConfig();
        if (ddos.MaxConcurrentStreams is { } streams) k.Limits.Http2.MaxStreamsPerConnection = streams;
        if (ddos.MaxHeaderBytes is { } headerBytes) k.Limits.MaxRequestHeadersTotalSize = headerBytes;
        if (ddos.SlowlorisSeconds is { } seconds) k.Limits.RequestHeadersTimeout = TimeSpan.FromSeconds(seconds);
        foreach (var listen in cfg.Listen)
        {
            k.ListenAnyIP(listen.Port, lo =>
            {
                if (listen.Tls is { } tls) lo.UseHttps(Https(tls));
            });
        }
    }

    private static HttpsConnectionAdapterOptions Https(TlsConfig tls)
    {
        if (tls.Sni is not { Count: > 0 } sni) return new() { ServerCertificate = LoadPem(tls.Cert!, tls.Key) };
        var byName = sni.ToDictionary(d => d.Domain, d => LoadPem(d.Cert, d.Key), StringComparer.OrdinalIgnoreCase);
        var fallback = tls.DefaultCert is null ? null : LoadPem(tls.DefaultCert, tls.DefaultKey);
        return new()
        {
            ServerCertificateSelector = (_, name) => name is not null && byName.TryGetValue(name, out var c) ? c : fallback,
        };
    }

    /// <summary>
    /// Windows' TLS stack refuses a PEM key that lives only in memory, so the pair goes through
    /// PKCS#12 once.
    /// </summary>
    private static X509Certificate2 LoadPem(string cert, string? key)
    {
        using var pem = X509Certificate2.CreateFromPemFile(cert, key);
        return X509CertificateLoader.LoadPkcs12(pem.Export(X509ContentType.Pkcs12), null);
    }

    private async Task HandleAsync(HttpContext ctx)
    {
        Metrics.RecordRequest();
        var req = ctx.Request;

        var listener = _cfg.Listen.FirstOrDefault(l => l.Port == ctx.Connection.LocalPort);
        if (listener is { Tls: null, RedirectHttps: true })
        {
            var tlsPort = _cfg.Listen.FirstOrDefault(l => l.Tls is not null)?.Port ?? 443;
            ctx.Response.Redirect(UriHelper.BuildAbsolute("https", new HostString(req.Host.Host, tlsPort), req.PathBase, req.Path, req.QueryString), permanent: true);
            return;
        }

        var path = req.Path.Value ?? "/";
        var route = _cfg.Routes.FirstOrDefault(r => string.Equals(r.Host, req.Host.Host, StringComparison.OrdinalIgnoreCase));
        // The longest matching prefix wins, so "/api/v2" takes precedence over "/api" and "/".
        var rule = route?.Paths.Where(p => path.StartsWith(p.Path, StringComparison.Ordinal)).MaxBy(p => p.Path.Length);
        if (rule is null)
        {
            ctx.Response.StatusCode = StatusCodes.Status404NotFound;
            return;
        }

        if (!Upstreams.TryGetValue(rule.Upstream, out var lb) || lb.Select() is not { } backend)
        {
            ctx.Response.StatusCode = StatusCodes.Status503ServiceUnavailable;
            _log.Warn("proxy", $"no healthy backend in '{rule.Upstream}' for {req.Host.Host}{path}");
            return;
        }

        backend.BeginRequest();
        try
        {
            var error = await _forwarder!.SendAsync(ctx, $"http://{backend.Host}", _client);
            if (error == ForwarderError.None)
            {
                Metrics.RecordForwarded();
                return;
            }
            backend.RecordFailure();
            if (!ctx.Response.HasStarted) ctx.Response.StatusCode = StatusCodes.Status502BadGateway;
            _log.Error("proxy", $"{backend.Host} ({lb.Name}): {error} {ctx.GetForwarderErrorFeature()?.Exception?.Message}");
        }
        finally
        {
            backend.EndRequest();
        }
    }
}
