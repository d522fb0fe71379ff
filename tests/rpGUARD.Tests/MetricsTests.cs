/*
 * Checks the requests-per-second figure of Metrics: it tracks a closed window and falls back below
 * one when traffic stops, and two threads rolling the same expired window must not publish a
 * near-zero rate.
 */
using rpGUARD.Telemetry;

namespace rpGUARD.Tests;

public sealed class MetricsTests
{
    [Fact]
    public async Task RateFallsToZeroWhenTrafficStops()
    {
        var metrics = new Metrics();
        for (var i = 0; i < 10; i++) metrics.RecordRequest();
        await Task.Delay(1100);
        metrics.RecordRequest();
        // After a window with ten requests, the published rate must lie between 5 and 15.
        Assert.InRange(metrics.RequestsPerSecond, 5, 15);

        await Task.Delay(1100);
        // A further second without requests must bring it below 1.
        Assert.True(metrics.RequestsPerSecond < 1, metrics.RequestsPerSecond.ToString());
    }

    [Fact]
    public async Task ConcurrentRollsPublishTheWindowsRealRate()
    {
        var metrics = new Metrics();
        var until = DateTime.UtcNow.AddSeconds(3.3);
        var lowest = double.MaxValue;
        var sampler = Task.Run(async () =>
        {
            await Task.Delay(1200);
            while (DateTime.UtcNow < until)
            {
                lowest = Math.Min(lowest, metrics.RequestsPerSecond);
                await Task.Delay(20);
            }
        });
        // Two threads find each expired window at once.
        Parallel.For(0, 2, _ => { while (DateTime.UtcNow < until) metrics.RecordRequest(); });
        await sampler;
        // Two tight loops give far more than 1000 requests a second, so any lower sample shows a
        // mis-published window.
        Assert.True(lowest > 1000, lowest.ToString());
    }
}
