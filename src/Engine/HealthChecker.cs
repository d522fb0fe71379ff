/*
 * Runs one background polling loop for each upstream that has a health check. Each loop probes
 * every backend of its LoadBalancer over plain HTTP and sets RuntimeBackend.Healthy, which Select
 * reads to skip dead backends. Start is called per upstream, and all loops share one HttpClient; a
 * loop runs until its token is cancelled. Only changes of state are logged, so a backend that
 * stays up or stays down writes no log lines.
 */
namespace rpGUARD.Engine;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using rpGUARD.Models;
using rpGUARD.Telemetry;

/// <summary>Periodically probes each backend and toggles its healthy flag (highly available load balancing).</summary>
public sealed class HealthChecker
{
    private readonly HttpClient _client;
    private readonly EventLog _log;
    private readonly List<Task> _loops = new();

    public HealthChecker(EventLog log)
    {
        _log = log;
        // One shared client with a 5 s timeout; a backend that sends no response headers within
        // that time counts as down.
        _client = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
    }

    public void Start(Upstream upstream, LoadBalancer lb, CancellationToken token)
    {
        // Without a health check no loop starts, and the backends keep their current Healthy
        // state, which starts as healthy.
        if (upstream.HealthCheck is null) return;
        var interval = ParseInterval(upstream.HealthCheck.Interval);
        string path = upstream.HealthCheck.Path;
        // Loop tasks are kept in _loops but not awaited, so Start returns at once.
        _loops.Add(Task.Run(() => LoopAsync(lb, path, interval, token), token));
    }

    private async Task LoopAsync(LoadBalancer lb, string path, TimeSpan interval, CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            foreach (var backend in lb.Backends)
            {
                // Backends are probed one after another, so a round with three unresponsive
                // backends can take about 15 s before the interval delay even begins.
                bool ok = await ProbeAsync(backend.Host, path, token).ConfigureAwait(false);
                // Comparing first means the state is written and logged only on a transition.
                if (backend.Healthy != ok)
                {
                    backend.SetHealthy(ok);
                    if (ok) _log.Info("health", $"{backend.Host} UP ({lb.Name})");
                    else _log.Warn("health", $"{backend.Host} DOWN ({lb.Name})");
                }
            }

            // Cancellation during the wait ends the loop instead of letting the exception escape.
            try { await Task.Delay(interval, token).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }
    }

    private async Task<bool> ProbeAsync(string host, string path, CancellationToken token)
    {
        try
        {
            string url = $"http://{host}{(path.StartsWith('/') ? path : "/" + path)}";
            // ResponseHeadersRead lets the call return once headers arrive, since only the status
            // code is used.
            using var resp = await _client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);
            // Any status below 500 counts as up, so 404 or 401 still mark the backend healthy
            // while 503 marks it down.
            return (int)resp.StatusCode < 500;
        }
        catch (Exception)
        {
            // Connection errors, timeouts and malformed URLs all count as down.
            return false;
        }
    }

    public static TimeSpan ParseInterval(string interval)
    {
        if (string.IsNullOrWhiteSpace(interval)) return TimeSpan.FromSeconds(10);
        string s = interval.Trim().ToLowerInvariant();
        try
        {
            // "ms" must be tested before the single 's', because "500ms" also ends in 's'.
            if (s.EndsWith("ms")) return TimeSpan.FromMilliseconds(double.Parse(s[..^2], CultureInfo.InvariantCulture));
            if (s.EndsWith('s')) return TimeSpan.FromSeconds(double.Parse(s[..^1], CultureInfo.InvariantCulture));
            // Fractions work for every unit: "1.5m" gives 90 s.
            if (s.EndsWith('m')) return TimeSpan.FromMinutes(double.Parse(s[..^1], CultureInfo.InvariantCulture));
            if (s.EndsWith('h')) return TimeSpan.FromHours(double.Parse(s[..^1], CultureInfo.InvariantCulture));
            // A bare number means seconds; "30" gives 30 s. Parsing uses the invariant culture, so
            // "0.5s" reads the same on a French system.
            return TimeSpan.FromSeconds(double.Parse(s, CultureInfo.InvariantCulture));
        }
        catch (Exception)
        {
            // Unparseable text such as "fast" falls back to the same 10 s as an empty value.
            return TimeSpan.FromSeconds(10);
        }
    }

    public void Dispose() => _client.Dispose();
}
