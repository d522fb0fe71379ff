using System.Collections.Concurrent;
using rpGUARD.Models;

namespace rpGUARD.Security;

/// <summary>
/// Transport-level DDoS controls: offender jailing, per-IP connection caps and memory
/// load-shedding.
/// </summary>
public sealed class DDoSGuard
{
    private readonly ConcurrentDictionary<string, int> _activeConns = new();
    private readonly ConcurrentDictionary<string, int> _strikes = new();
    private readonly ConcurrentDictionary<string, DateTime> _jail = new();
    private readonly DDoSConfig _cfg;
    private readonly int _perIp;
    private readonly TimeSpan _jailCooldown;
    private const int JailThreshold = 10;

    public DDoSGuard(DDoSConfig cfg)
    {
        _cfg = cfg;
        // A missing or non-positive PerIpConnections turns the cap off; connections are still
        // counted so EndConnection stays balanced.
        _perIp = cfg.PerIpConnections ?? 0;
        _jailCooldown = TimeSpan.FromSeconds(cfg.JailCooldownSeconds ?? 300);
    }

    public TimeSpan JailCooldown => _jailCooldown;

    /// <summary>True while the source IP is parked. Checked before any routing so the
    /// packet is dropped as early and cheaply as possible; expired jails self-heal.</summary>
    public bool IsJailed(string ip)
    {
        if (!_jail.TryGetValue(ip, out var until)) return false;
        // A jail is lifted lazily on the next lookup, and the strikes are wiped with it, so a
        // released IP needs ten fresh strikes before it is jailed again.
        if (DateTime.UtcNow >= until)
        {
            _jail.TryRemove(ip, out _);
            _strikes.TryRemove(ip, out _);
            return false;
        }
        return true;
    }

    /// <summary>Records a misbehaviour (WAF hit, scanner fingerprint). Returns true when the
    /// strike pushes the IP over the line and into the jail.</summary>
    public bool Strike(string ip)
    {
        var n = _strikes.AddOrUpdate(ip, 1, static (_, v) => v + 1);
        // Strikes never decay while the IP is not jailed, so ten offences spread over any length
        // of time will jail it.
        if (n >= JailThreshold)
        {
            // Every strike past the threshold pushes the release time out again.
            _jail[ip] = DateTime.UtcNow.Add(_jailCooldown);
            return true;
        }
        return false;
    }

    /// <summary>Admits a connection against the per-IP cap. The caller owns pairing every
    /// successful admit with an <see cref="EndConnection"/> in a finally block — leaking a
    /// count would permanently throttle a well-behaved client behind that address.</summary>
    public bool TryBeginConnection(string ip)
    {
        if (_perIp <= 0)
        {
            _activeConns.AddOrUpdate(ip, 1, static (_, v) => v + 1);
            return true;
        }

        var ok = true;
        // The update delegate can run more than once under contention, so ok is assigned on both
        // paths and the last run decides.
        _activeConns.AddOrUpdate(ip, 1, (_, v) =>
        {
            // At the cap the count is left unchanged, so a refused connection must not call
            // EndConnection.
            if (v >= _perIp) { ok = false; return v; }
            ok = true;
            return v + 1;
        });
        return ok;
    }

    public void EndConnection(string ip) =>
        _activeConns.AddOrUpdate(ip, 0, static (_, v) => v > 0 ? v - 1 : 0);

    /// <summary>True when working set has crossed the high-water mark and the caller should
    /// refuse new work.</summary>
    public bool ShouldShed()
    {
        var shed = _cfg.MemoryShedBytes ?? 0;
        if (shed <= 0) return false;
        // For example MemoryShedBytes of 1,000,000,000 with the default 0.9 high-water mark sheds
        // from a working set of 900,000,000 bytes.
        var trigger = (long)(shed * (_cfg.MemoryShedHighWater ?? 0.9));
        return Environment.WorkingSet >= trigger;
    }
}
