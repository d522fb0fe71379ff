/*
 * Keeps per-backend runtime counters and picks backends by smooth weighted round robin.
 * RuntimeBackend exposes health and counters through atomic reads and writes, so the health
 * checker and request handlers can update them without a lock. LoadBalancer.Select changes the
 * running weights under its own lock.
 */
namespace rpGUARD.Engine;

using System;
using System.Collections.Generic;
using System.Threading;

/// <summary>Live backend state with smooth weighted round robin and health tracking.</summary>
public sealed class RuntimeBackend
{
    /// <summary>
    /// Stored as an int so Volatile can be used; 1 means healthy, so a backend is eligible before
    /// any probe runs.
    /// </summary>
    private int _healthy = 1;
    private int _currentWeight;            // guarded by LoadBalancer._lock
    private long _activeConns;
    private long _totalServed;

    public string Host { get; }
    public int Weight { get; }
    public string UpstreamName { get; }
    public bool Healthy => Volatile.Read(ref _healthy) == 1;
    public long ActiveConnections => Interlocked.Read(ref _activeConns);
    public long TotalServed => Interlocked.Read(ref _totalServed);
    public long Failures => Interlocked.Read(ref _failures);
    private long _failures;

    public RuntimeBackend(string host, int weight, string upstreamName)
    {
        Host = host;
        // Weights of 0 or below become 1, so a configured backend always takes part in selection
        // while healthy.
        Weight = Math.Max(1, weight);
        UpstreamName = upstreamName;
    }

    public void SetHealthy(bool value) => Volatile.Write(ref _healthy, value ? 1 : 0);
    /// <summary>
    /// TotalServed counts a request when it begins, not when it ends.
    /// </summary>
    public void BeginRequest() { Interlocked.Increment(ref _activeConns); Interlocked.Increment(ref _totalServed); }
    public void EndRequest() => Interlocked.Decrement(ref _activeConns);
    public void RecordFailure() => Interlocked.Increment(ref _failures);

    internal int CurrentWeight { get => _currentWeight; set => _currentWeight = value; }
}

/// <summary>Smooth weighted round robin over healthy backends of one upstream.</summary>
public sealed class LoadBalancer
{
    public string Name { get; }
    public IReadOnlyList<RuntimeBackend> Backends { get; }
    private readonly object _lock = new();

    public LoadBalancer(string name, IReadOnlyList<RuntimeBackend> backends)
    {
        Name = name;
        Backends = backends;
    }

    /// <summary>Returns the next healthy backend, or null if none is available.</summary>
    public RuntimeBackend? Select()
    {
        lock (_lock)
        {
            RuntimeBackend? best = null;
            int totalWeight = 0;
            foreach (var b in Backends)
            {
                // Unhealthy backends neither gain weight nor add to the total, so the healthy ones
                // share traffic by their own weights.
                if (!b.Healthy) continue;
                totalWeight += b.Weight;
                b.CurrentWeight += b.Weight;
                // Strict > means a tie goes to the backend listed earlier.
                if (best is null || b.CurrentWeight > best.CurrentWeight) best = b;
            }

            if (best is null) return null;
            // With weights A=5, B=1, C=1 and all healthy, successive calls give A A B A C A A,
            // after which all running weights are back at zero and the cycle repeats.
            best.CurrentWeight -= totalWeight;
            return best;
        }
    }
}
