using System.Collections.Concurrent;

namespace rpGUARD.Telemetry;

/// <summary>
/// Lock-free counters and a small sliding window for live requests/second. Every method is
/// safe to call from any number of concurrent request threads; readers never take a lock.
/// </summary>
public sealed class Metrics
{
    private long _totalRequests;
    private long _forwarded;
    private long _blocked;
    private readonly ConcurrentDictionary<string, long> _blocksByReason = new();

    // Sliding one-second window for the rate gauge: counts requests seen in the current
    // window and publishes the previous window's total once per second.
    private long _windowStartTicks = DateTime.UtcNow.Ticks;
    private long _windowCount;
    private double _rps;

    public long TotalRequests => Interlocked.Read(ref _totalRequests);
    public long Forwarded => Interlocked.Read(ref _forwarded);
    public long Blocked => Interlocked.Read(ref _blocked);
    /// <summary>
    /// Rolls only happen when a request arrives, so once the window is over a second old the gauge
    /// reads what a roll would publish now, and falls to zero when traffic stops.
    /// </summary>
    public double RequestsPerSecond
    {
        get
        {
            var elapsed = TimeSpan.FromTicks(DateTime.UtcNow.Ticks - Volatile.Read(ref _windowStartTicks));
            return elapsed.TotalSeconds >= 1.0
                ? Interlocked.Read(ref _windowCount) / elapsed.TotalSeconds
                : Volatile.Read(ref _rps);
        }
    }
    public DateTime? StartedAtUtc { get; set; }

    public void RecordRequest()
    {
        Interlocked.Increment(ref _totalRequests);
        Interlocked.Increment(ref _windowCount);

        // The window start is read without a lock, so several threads can see an expired window at
        // once; only the one whose compare-exchange moves the start rolls it and publishes.
        var startTicks = Volatile.Read(ref _windowStartTicks);
        var nowTicks = DateTime.UtcNow.Ticks;
        var elapsed = TimeSpan.FromTicks(nowTicks - startTicks);
        if (elapsed.TotalSeconds >= 1.0 && Interlocked.CompareExchange(ref _windowStartTicks, nowTicks, startTicks) == startTicks)
        {
            // Roll the window: publish this window's count, then start counting fresh.
            // A request racing the reset simply lands in the new window — acceptable noise
            // for a gauge.
            var count = Interlocked.Exchange(ref _windowCount, 0);
            // The rate divides by the real elapsed time rather than one second, because a quiet
            // period stretches the window, for example 30 requests over 3 seconds gives 10 per
            // second.
            Volatile.Write(ref _rps, count / Math.Max(0.001, elapsed.TotalSeconds));
        }
    }

    public void RecordForwarded() => Interlocked.Increment(ref _forwarded);

    public void RecordBlocked(string reason)
    {
        Interlocked.Increment(ref _blocked);
        // Reasons are stored exactly as passed, so the same reason with different spelling or case
        // gets its own counter.
        _blocksByReason.AddOrUpdate(reason, 1, static (_, v) => v + 1);
    }

    public long BlocksFor(string reason) => _blocksByReason.TryGetValue(reason, out var v) ? v : 0;

    public void Reset()
    {
        Interlocked.Exchange(ref _totalRequests, 0);
        Interlocked.Exchange(ref _forwarded, 0);
        Interlocked.Exchange(ref _blocked, 0);
        Interlocked.Exchange(ref _windowCount, 0);
        Volatile.Write(ref _windowStartTicks, DateTime.UtcNow.Ticks);
        Volatile.Write(ref _rps, 0);
        _blocksByReason.Clear();
    }
}
