/*
 * Runs the reverse proxy that the window starts and stops: Start discards any previous run, builds
 * a load balancer and health checks for each upstream, rebuilds every protection from the
 * configuration, then starts a Kestrel host whose only request handler is HandleAsync. Each
 * connection first passes AdmitAsync, which refuses jailed IPs and IPs over their connection cap
 * before any TLS work. Each request then meets the HTTPS redirect, the jail, memory shedding,
 * early data, geo, the global rate limit, the honeypot, the WAF and the anomaly score, in that
 * order. Only then come host and longest-prefix routing, the per-path limit, backend selection and
 * forwarding. The protection fields, routes and Upstreams are replaced on every Start and read by
 * the handlers, while Metrics and the event log record the refusals.
 */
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
using Microsoft.AspNetCore.Connections;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.AspNetCore.Server.Kestrel.Https;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using rpGUARD.Ml;
using rpGUARD.Models;
using rpGUARD.Security;
using rpGUARD.Telemetry;
using Yarp.ReverseProxy.Forwarder;

/// <summary>
/// The proxy: Kestrel listeners, host and path routing, and forwarding to a load-balanced backend
/// through YARP's forwarder. The protections run before routing, cheapest first.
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
    /// <summary>
    /// Each protection starts with its class's default settings, so the handlers never see a null
    /// before the first Start, which replaces them all.
    /// </summary>
    private DDoSGuard _ddos = new(new DDoSConfig());
    private bool _earlyDataReject;
    private GeoService _geo = new(new GeoConfig());
    /// <summary>
    /// Null when RateSpec.Parse yields nothing for the configured text, and then no global limit
    /// applies.
    /// </summary>
    private RateLimiter? _rateLimit;
    /// <summary>
    /// Keyed by the rule objects taken from the routes, so HandleAsync looks up the limiter of the
    /// exact rule it matched; a rule gets an entry only when its rate text parses.
    /// </summary>
    private Dictionary<PathRoute, RateLimiter> _pathLimits = new();
    private Honeypot _honeypot = new(new HoneypotConfig());
    private WafEngine _waf = new(new WafConfig());
    /// <summary>
    /// Cached from waf.Mode at Start; when false, a WAF match is only logged as a warning and the
    /// request goes on.
    /// </summary>
    private bool _wafBlocks;
    private MlConfig _ml = new();

    public ProxyEngine(EventLog log) => _log = log;

    /// <summary>
    /// Only Start and Stop change it.
    /// </summary>
    public EngineState State { get; private set; }
    public Metrics Metrics { get; } = new();
    /// <summary>Upstream name to its balancer, as routes name them.</summary>
    public IReadOnlyDictionary<string, LoadBalancer> Upstreams { get; private set; } = new Dictionary<string, LoadBalancer>();

    public void Start(ProxyConfig cfg)
    {
        // A second start on the same ports would fault, so a running engine restarts instead.
        Stop();
        _cfg = cfg;
        // Counters are cleared on each start, so the dashboard shows one run at a time.
        Metrics.Reset();
        Metrics.StartedAtUtc = DateTime.UtcNow;
        _health = new HealthChecker(_log);
        _healthStop = new CancellationTokenSource();
        // Built aside and published in one assignment to Upstreams once every pool exists.
        var pools = new Dictionary<string, LoadBalancer>();
        foreach (var up in cfg.Upstreams)
        {
            var lb = new LoadBalancer(up.Name, up.Servers.Select(s => new RuntimeBackend(s.Host, s.Weight, up.Name)).ToList());
            // A repeated upstream name replaces the earlier balancer in the map, though a health
            // check was started for each.
            pools[up.Name] = lb;
            // All health loops share one token, which Stop cancels.
            _health.Start(up, lb, _healthStop.Token);
        }
        Upstreams = pools;

        // A section missing from the file runs with its class's defaults.
        var ddos = cfg.Ddos ?? new DDoSConfig();
        _ddos = new DDoSGuard(ddos);
        _earlyDataReject = ddos.EarlyDataReject;
        _geo = new GeoService(cfg.Geo ?? new GeoConfig());
        // The "is { } rate" pattern makes the limiter only when Parse returns a value.
        _rateLimit = RateSpec.Parse(cfg.RateLimit) is { } rate ? new RateLimiter(rate) : null;
        _pathLimits = new Dictionary<PathRoute, RateLimiter>();
        // Covers every path rule of every host.
        foreach (var rule in cfg.Routes.SelectMany(r => r.Paths))
            if (RateSpec.Parse(rule.RateLimit) is { } spec) _pathLimits[rule] = new RateLimiter(spec);
        _honeypot = new Honeypot(cfg.Honeypot ?? new HoneypotConfig());
        var waf = cfg.Waf ?? new WafConfig();
        _waf = new WafEngine(waf);
        _wafBlocks = IsBlockMode(waf.Mode);
        _ml = cfg.Ml ?? new MlConfig();

        try
        {
            var builder = WebApplication.CreateBuilder();
            // Events go to the engine's own log; Kestrel's console output has no reader in a window.
            builder.Logging.ClearProviders();
            builder.Services.AddHttpForwarder();
            builder.WebHost.ConfigureKestrel(k => ConfigureKestrel(k, cfg.Listen, ddos));
            _app = builder.Build();
            // HandleAsync becomes the terminal handler for every request on every listener.
            _app.Run(HandleAsync);
            // Resolved from the built host, since the forwarder is registered only through
            // AddHttpForwarder above.
            _forwarder = _app.Services.GetRequiredService<IHttpForwarder>();
            // Off the caller's thread, so a window's dispatcher cannot deadlock on the binding.
            Task.Run(() => _app.StartAsync()).GetAwaiter().GetResult();
            // Set only once StartAsync has returned, so a bind failure never shows Running.
            State = EngineState.Running;
            _log.Info("engine", $"listening on {string.Join(", ", cfg.Listen.Select(l => l.Port))}");
        }
        catch (Exception ex)
        {
            // Stop tears down what was built so far and sets Stopped, so Faulted must be assigned
            // after it.
            Stop();
            State = EngineState.Faulted;
            _log.Error("engine", ex.Message);
        }
    }

    public void Stop()
    {
        // Works on an engine that never started, since every step is null-guarded, which Start
        // relies on when it calls Stop first.
        _healthStop?.Cancel();
        _health?.Dispose();
        if (_app is { } app)
            Task.Run(async () => { await app.StopAsync(); await app.DisposeAsync(); }).GetAwaiter().GetResult();
        _app = null;
        _health = null;
        _healthStop = null;
        State = EngineState.Stopped;
    }

    private void ConfigureKestrel(KestrelServerOptions k, IEnumerable<ListenConfig> listeners, DDoSConfig ddos)
    {
        // Only the limits set in the file override Kestrel's defaults; for example
        // slowloris_seconds 10 gives a 10 s RequestHeadersTimeout.
        if (ddos.MaxConcurrentStreams is { } streams) k.Limits.Http2.MaxStreamsPerConnection = streams;
        if (ddos.MaxHeaderBytes is { } headerBytes) k.Limits.MaxRequestHeadersTotalSize = headerBytes;
        if (ddos.SlowlorisSeconds is { } seconds) k.Limits.RequestHeadersTimeout = TimeSpan.FromSeconds(seconds);
        foreach (var listen in listeners)
        {
            // Binds every interface on the port, not only loopback.
            k.ListenAnyIP(listen.Port, lo =>
            {
                // Before TLS, so a refused connection costs no handshake.
                lo.Use(next => conn => AdmitAsync(conn, next));
                // Registered after the admission middleware, so admission runs first and the
                // handshake happens only for an admitted connection.
                if (listen.Tls is { } tls) lo.UseHttps(Https(tls));
            });
        }
    }

    private static HttpsConnectionAdapterOptions Https(TlsConfig tls)
    {
        // With no SNI list, one certificate comes from Cert and Key, and Cert must be set.
        if (tls.Sni is not { Count: > 0 } sni) return new() { ServerCertificate = LoadPem(tls.Cert!, tls.Key) };
        // Names match case-insensitively, so "A.test" gets a.test's certificate; a domain listed
        // twice makes ToDictionary throw.
        var byName = sni.ToDictionary(d => d.Domain, d => LoadPem(d.Cert, d.Key), StringComparer.OrdinalIgnoreCase);
        // With no default certificate, the fallback is null, so an unknown name or a handshake
        // without SNI gets no certificate.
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
        // The PKCS#12 export carries no password, and the reloaded copy outlives the disposed PEM
        // certificate.
        return X509CertificateLoader.LoadPkcs12(pem.Export(X509ContentType.Pkcs12), null);
    }

    private async Task AdmitAsync(ConnectionContext conn, ConnectionDelegate next)
    {
        // An endpoint that is not an IPEndPoint yields "", so all such connections share one key.
        var ip = (conn.RemoteEndPoint as IPEndPoint)?.Address.ToString() ?? "";
        // The jail is checked first; TryBeginConnection both tests the cap and counts the
        // connection when it admits it.
        var refusal = _ddos.IsJailed(ip) ? "ddos-jail" : _ddos.TryBeginConnection(ip) ? null : "conn-limit";
        if (refusal is not null)
        {
            // Returning without calling next closes the connection.
            Metrics.RecordBlocked(refusal);
            _log.Block(refusal, $"{ip} connection closed");
            return;
        }
        // EndConnection runs only for admitted connections, and the finally releases the count
        // however the connection ends.
        try { await next(conn); }
        finally { _ddos.EndConnection(ip); }
    }

    private async Task HandleAsync(HttpContext ctx)
    {
        // Counted before any check, so redirects and refusals count as requests too.
        Metrics.RecordRequest();
        var req = ctx.Request;

        var listener = _cfg.Listen.FirstOrDefault(l => l.Port == ctx.Connection.LocalPort);
        if (listener is { Tls: null, RedirectHttps: true })
        {
            var tlsPort = _cfg.Listen.FirstOrDefault(l => l.Tls is not null)?.Port ?? 443;
            // permanent: true gives 301, and the path base, path and query are kept.
            ctx.Response.Redirect(UriHelper.BuildAbsolute("https", new HostString(req.Host.Host, tlsPort), req.PathBase, req.Path, req.QueryString), permanent: true);
            return;
        }

        var path = req.Path.Value ?? "/";
        var ip = ctx.Connection.RemoteIpAddress;
        var ipText = ip?.ToString() ?? "";
        var userAgent = req.Headers.UserAgent.ToString();
        // An IP can be jailed while its connection is already open.
        if (_ddos.IsJailed(ipText))
        {
            Refuse(ctx, StatusCodes.Status403Forbidden, "ddos-jail", "jailed");
            return;
        }
        if (_ddos.ShouldShed())
        {
            Refuse(ctx, StatusCodes.Status503ServiceUnavailable, "memory-shed", "working set");
            return;
        }
        if (_earlyDataReject && req.Headers["Early-Data"] == "1")
        {
            // A replayable request: the client sends it again once its handshake is complete.
            ctx.Response.StatusCode = 425; // Too Early
            // Set without Refuse, so a 425 is neither counted as blocked nor logged.
            return;
        }
        // Skipped when the remote address is unknown.
        if (ip is not null && _geo.IsBlocked(ip))
        {
            Refuse(ctx, StatusCodes.Status403Forbidden, "geo", "cidr");
            return;
        }
        // The global limiter keys on the IP and on RateLimiter.PathClass of the path, not on the
        // whole path.
        if (_rateLimit is not null && !_rateLimit.Allow(ipText, RateLimiter.PathClass(path)))
        {
            Refuse(ctx, StatusCodes.Status429TooManyRequests, "rate-limit", _cfg.RateLimit!);
            return;
        }

        var trap = _honeypot.Evaluate(path, out var matchedTrap);
        if (trap != HoneypotResult.Pass)
        {
            // The labyrinth answers 200, so a crawler keeps following its links.
            Refuse(ctx, trap == HoneypotResult.Labyrinth ? StatusCodes.Status200OK : StatusCodes.Status403Forbidden, "honeypot", $"trap {matchedTrap}");
            // Every trap hit, whatever the action, adds a strike toward the IP's jail.
            Strike(ipText);
            if (trap == HoneypotResult.Labyrinth)
            {
                ctx.Response.ContentType = "text/html";
                await ctx.Response.WriteAsync(Honeypot.LabyrinthBody(path));
            }
            else if (trap == HoneypotResult.Tarpit)
            {
                // The delay ends early if the client aborts; the 403 status is already set.
                await Task.Delay(TimeSpan.FromSeconds(_honeypot.TarpitSeconds), ctx.RequestAborted);
            }
            return;
        }

        // The WAF sees the path with its query string, the User-Agent and the Referer.
        var verdict = _waf.Inspect(path + req.QueryString, userAgent, req.Headers.Referer.ToString());
        if (verdict.Matched)
        {
            // The strike is given in log mode too, so warned matches still lead to a jail.
            Strike(ipText);
            if (_wafBlocks)
            {
                Refuse(ctx, StatusCodes.Status403Forbidden, "waf", verdict.Rule);
                return;
            }
            _log.Warn("waf", Describe(ctx, verdict.Rule));
        }

        if (_ml.Enabled)
        {
            var score = AnomalyScorer.Score(FeatureExtractor.Extract(req.Method, path, req.QueryString.Value ?? "", req.Headers.Count, userAgent));
            // The threshold is inclusive: a score of 0.50 under a threshold of 0.5 triggers.
            if (score >= _ml.Threshold)
            {
                // The ML mode is read on every request, unlike the WAF's flag cached at Start.
                if (IsBlockMode(_ml.Mode))
                {
                    Refuse(ctx, StatusCodes.Status403Forbidden, "ml", $"score {score:0.00}");
                    return;
                }
                _log.Warn("ml", Describe(ctx, $"score {score:0.00}"));
            }
        }

        // Host.Host carries no port, so a route matches on any listener; the first route with that
        // host wins.
        var route = _cfg.Routes.FirstOrDefault(r => string.Equals(r.Host, req.Host.Host, StringComparison.OrdinalIgnoreCase));
        // The longest matching prefix wins, so "/api/v2" takes precedence over "/api" and "/".
        var rule = route?.Paths.Where(p => path.StartsWith(p.Path, StringComparison.Ordinal)).MaxBy(p => p.Path.Length);
        // An unknown host or a path with no matching prefix answers 404, uncounted as a block.
        if (rule is null)
        {
            ctx.Response.StatusCode = StatusCodes.Status404NotFound;
            return;
        }

        if (_pathLimits.TryGetValue(rule, out var limiter) && !limiter.Allow(ipText, rule.Path))
        {
            Refuse(ctx, StatusCodes.Status429TooManyRequests, "rate-limit-path", $"{rule.Path} {rule.RateLimit}");
            return;
        }

        // An upstream name missing from Upstreams, or a balancer that returns no backend, answers
        // 503.
        if (!Upstreams.TryGetValue(rule.Upstream, out var lb) || lb.Select() is not { } backend)
        {
            ctx.Response.StatusCode = StatusCodes.Status503ServiceUnavailable;
            _log.Warn("proxy", $"no healthy backend in '{rule.Upstream}' for {req.Host.Host}{path}");
            return;
        }

        // The finally pairs EndRequest with this call, so the backend's in-flight count falls even
        // when forwarding throws.
        backend.BeginRequest();
        try
        {
            // Backends are always reached over plain HTTP, with their Host as the authority.
            var error = await _forwarder!.SendAsync(ctx, $"http://{backend.Host}", _client);
            if (error == ForwarderError.None)
            {
                Metrics.RecordForwarded();
                return;
            }
            backend.RecordFailure();
            // Once the backend's answer has begun streaming, the status can no longer change.
            if (!ctx.Response.HasStarted) ctx.Response.StatusCode = StatusCodes.Status502BadGateway;
            _log.Error("proxy", $"{backend.Host} ({lb.Name}): {error} {ctx.GetForwarderErrorFeature()?.Exception?.Message}");
        }
        finally
        {
            backend.EndRequest();
        }
    }

    /// <summary>
    /// Only "block", in any case, blocks; any other mode, such as "log", only warns.
    /// </summary>
    private static bool IsBlockMode(string mode) => string.Equals(mode, "block", StringComparison.OrdinalIgnoreCase);

    /// <summary>Counts the refusal under its dashboard reason, logs it and sets the answer's status.</summary>
    private void Refuse(HttpContext ctx, int status, string reason, string rule)
    {
        Metrics.RecordBlocked(reason);
        _log.Block(reason, Describe(ctx, rule));
        ctx.Response.StatusCode = status;
    }

    /// <summary>Who, what and which rule, with the request's JA4H fingerprint.</summary>
    private static string Describe(HttpContext ctx, string rule)
    {
        var req = ctx.Request;
        // Computed only when an event is described, from the method, protocol, all headers and
        // Accept-Language.
        var ja4h = Ja4h.Compute(req.Method, req.Protocol,
            req.Headers.Select(h => KeyValuePair.Create(h.Key, h.Value.ToString())), req.Headers.AcceptLanguage.ToString());
        return $"{ctx.Connection.RemoteIpAddress} {req.Path}{req.QueryString} {rule} ja4h={ja4h}";
    }

    /// <summary>A strike that jails the IP is logged with the jail's length.</summary>
    private void Strike(string ip)
    {
        // Strike returns true only for the strike that jails the IP.
        if (_ddos.Strike(ip)) _log.Block("ddos", $"{ip} jailed for {_ddos.JailCooldown.TotalSeconds:0}s");
    }
}
