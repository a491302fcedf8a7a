/*
 * Drives the two watch rules tick by tick with explicit timestamps. The tests pin down when each
 * rule returns None, Restart or Exhausted: the failure threshold, a quiet period after each
 * restart, and a limit on restarts in a rolling hour.
 */
using Lanvonex.Setup.Engine.Monitor;

namespace TormeRia.Tests;

public class MonitorRulesTests
{
    /// <summary>
    /// Every tick time is an offset from this fixed moment, so the hour window is exact.
    /// </summary>
    private static readonly DateTime Start = new(2026, 1, 1, 12, 0, 0);

    [Fact]
    public void HealthWatchRestartsAtTheThresholdThenWaitsAndStopsAtTheHourlyLimit()
    {
        // With a threshold of 2, two failing ticks in a row trigger a restart. Two restarts are
        // allowed per hour.
        var Watch = new HealthWatch(new MonitorSettings { HealthFailureThreshold = 2, MaxRestartsPerHour = 2 });

        Assert.Equal(WatchDecision.None, Watch.Tick(false, Start));
        // A healthy tick resets the count, so the next failure is the first again.
        Assert.Equal(WatchDecision.None, Watch.Tick(true, Start));
        Assert.Equal(WatchDecision.None, Watch.Tick(false, Start));
        // The second consecutive failure reaches the threshold.
        Assert.Equal(WatchDecision.Restart, Watch.Tick(false, Start));

        // Two quiet minutes after a restart.
        Assert.Equal(WatchDecision.None, Watch.Tick(false, Start.AddMinutes(1)));
        // Both failures here fall within two minutes of the restart, so nothing happens.
        Assert.Equal(WatchDecision.None, Watch.Tick(false, Start.AddMinutes(1)));
        // Three minutes after the first restart, one more failure restarts at once.
        Assert.Equal(WatchDecision.Restart, Watch.Tick(false, Start.AddMinutes(3)));

        Assert.Equal(WatchDecision.None, Watch.Tick(false, Start.AddMinutes(6)));
        // Two restarts (at 0 and 3 minutes) already fill the hourly limit, so reaching the
        // threshold now gives Exhausted.
        Assert.Equal(WatchDecision.Exhausted, Watch.Tick(false, Start.AddMinutes(6)));
        // An hour after the first restart one restart is allowed again.
        Assert.Equal(WatchDecision.Restart, Watch.Tick(false, Start.AddMinutes(61)));
    }

    [Fact]
    public void WorkerWatchRestartsAStoppedOrStaleWorkerWithinTheHourlyLimit()
    {
        var Watch = new WorkerWatch(new MonitorSettings { WorkerStaleMinutes = 5, MaxRestartsPerHour = 2 });

        // Each row gives a different pair of flags and a last-seen time.
        Assert.Equal(WatchDecision.None, Watch.Tick(false, false, null, Start));
        // A last-seen time four minutes old is under the five-minute limit, so no restart.
        Assert.Equal(WatchDecision.None, Watch.Tick(true, true, Start.AddMinutes(-4), Start));
        // This flag combination restarts the worker without any last-seen time.
        Assert.Equal(WatchDecision.Restart, Watch.Tick(true, false, null, Start));
        // Quiet for two minutes after a restart.
        Assert.Equal(WatchDecision.None, Watch.Tick(true, false, null, Start.AddMinutes(1)));
        // After the quiet period, a last-seen time 13 minutes old exceeds the five-minute limit
        // and restarts.
        Assert.Equal(WatchDecision.Restart, Watch.Tick(true, true, Start.AddMinutes(-10), Start.AddMinutes(3)));
        // Restarts at 0 and 3 minutes already fill the limit of 2.
        Assert.Equal(WatchDecision.Exhausted, Watch.Tick(true, false, null, Start.AddMinutes(6)));
    }
}
