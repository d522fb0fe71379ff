using System.Collections.Concurrent;
using System.Globalization;

namespace rpGUARD.Security;

/// <summary>Parsed rate spec: <c>"10/min"</c> style strings become a count per window.</summary>
public sealed class RateSpec
{
    public double Count { get; }
    public double WindowSeconds { get; }
    public double RatePerSecond => Count / WindowSeconds;

    public RateSpec(double count, double windowSeconds)
    {
        Count = count;
        WindowSeconds = windowSeconds;
    }

    /// <summary>
    /// Accepts "5/s", "5/sec", "10/min", "200/hour" (case-insensitive). Returns null on an
    /// unrecognised unit rather than guessing, because a silently-wrong limit is the worst
    /// outcome for a security control.
    /// </summary>
    public static RateSpec? Parse(string? spec)
    {
        if (string.IsNullOrWhiteSpace(spec)) return null;
        var parts = spec.Split('/', StringSplitOptions.TrimEntries);
        if (parts.Length != 2) return null;
        // The invariant culture reads "1.5/s" the same on every system, whatever its decimal
        // separator.
        if (!double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var count) || count <= 0) return null;
        double windowSeconds = parts[1].ToLowerInvariant() switch
        {
            "s" or "sec" or "second" or "seconds" => 1,
            "m" or "min" or "minute" or "minutes" => 60,
            "h" or "hour" or "hours" => 3600,
            _ => -1,
        };
        if (windowSeconds <= 0) return null;
        return new RateSpec(count, windowSeconds);
    }
}

/// <summary>
/// Per-client token bucket keyed by <c>clientIp|pathClass</c>.
///
/// The bucket refills continuously, so two bursts landing either side of a window edge
/// cannot double the effective rate.
///
/// The path class is derived from the first segment (<c>"/api"</c> for <c>/api/users</c>), because
/// keying on the raw path would let an attacker dodge a per-client cap by varying the URL while
/// still inflating the dictionary toward unbounded memory.
/// </summary>
public sealed class RateLimiter
{
    private readonly ConcurrentDictionary<string, Bucket> _buckets = new();
    private readonly RateSpec _spec;
    private int _ops;

    public RateLimiter(RateSpec spec) => _spec = spec;

    public bool Allow(string clientIp, string pathClass)
    {
        var key = clientIp + "|" + pathClass;
        var now = DateTime.UtcNow;
        // A new bucket starts full, so a first-time client can send a full Count burst straight
        // away; for example 10/min allows 10 at once and then one every 6 seconds.
        var bucket = _buckets.GetOrAdd(key, _ => new Bucket { Tokens = _spec.Count, LastRefill = now });

        bool allowed;
        // Each bucket is locked separately so clients with different keys never block each other.
        lock (bucket)
        {
            var elapsed = (now - bucket.LastRefill).TotalSeconds;
            // A clock step backwards gives a negative elapsed time, which is skipped rather than
            // taking tokens away.
            if (elapsed > 0)
            {
                bucket.Tokens = Math.Min(_spec.Count, bucket.Tokens + elapsed * _spec.RatePerSecond);
                bucket.LastRefill = now;
            }
            if (bucket.Tokens >= 1)
            {
                bucket.Tokens -= 1;
                allowed = true;
            }
            else allowed = false;
        }

        // Prune on a slow cadence rather than per request: enumerating the dictionary under
        // load costs more than letting a handful of idle buckets linger briefly.
        if ((Interlocked.Increment(ref _ops) & 1023) == 0) Prune(now);
        return allowed;
    }

    private void Prune(DateTime now)
    {
        foreach (var kv in _buckets)
        {
            // A bucket idle for over 10 minutes is full again anyway, so dropping it loses no rate
            // state.
            if ((now - kv.Value.LastRefill).TotalMinutes > 10)
                _buckets.TryRemove(kv.Key, out _);
        }
    }

    /// <summary>Collapses a request path to its first segment so the bucket key is bounded.</summary>
    public static string PathClass(string path)
    {
        if (string.IsNullOrEmpty(path) || path == "/") return "/";
        // All leading slashes are trimmed, so "//api/x" and "/api/x" land in the same class.
        var trimmed = path.TrimStart('/');
        var slash = trimmed.IndexOf('/');
        return "/" + (slash >= 0 ? trimmed[..slash] : trimmed);
    }

    private sealed class Bucket
    {
        public double Tokens;
        public DateTime LastRefill;
    }
}
