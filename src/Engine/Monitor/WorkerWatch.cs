/*
 * Decides each tick whether LanvonexWorker needs a start or restart. A stopped service or a
 * heartbeat older than WorkerStaleMinutes triggers one, under the same hourly cap and two-minute
 * quiet window as the web watcher. Nothing is done while the worker has no config.
 */
namespace Lanvonex.Setup.Engine.Monitor;

/// <summary>LanvonexWorker gözetçisi: yapılandırma varken servis çalışmıyor ya da heartbeat
/// eskiyse ⇒ yeniden başlat; saatlik sınır aynı. Yapılandırma yoksa dokunulmaz.</summary>
public sealed class WorkerWatch
{
    private MonitorSettings Settings_;
    private readonly Queue<DateTime> Restarts_;
    private DateTime QuietUntil_;

    public WorkerWatch(MonitorSettings Settings)
    {
        Settings_ = Settings;
        Restarts_ = new Queue<DateTime>();
        QuietUntil_ = DateTime.MinValue;
    }

    public WatchDecision Tick(bool ConfigExists, bool ServiceRunning, DateTime? Heartbeat, DateTime Now)
    {
        // During the quiet window every state is ignored, giving a restarted service time to come
        // up and write a fresh heartbeat.
        if (!ConfigExists || Now < QuietUntil_)
        {
            return WatchDecision.None;
        }

        if (!ServiceRunning)
        {
            if (!Allow(Now))
            {
                return WatchDecision.Exhausted;
            }

            return WatchDecision.Restart;
        }

        // With 5 minutes, a heartbeat at 10:00:00 is still fresh at 10:05:00 but stale at
        // 10:05:01. A null heartbeat on a running service counts as stale.
        if (Heartbeat is not null && Now - Heartbeat.Value <= TimeSpan.FromMinutes(Settings_.WorkerStaleMinutes))
        {
            return WatchDecision.None;
        }

        if (!Allow(Now))
        {
            return WatchDecision.Exhausted;
        }

        return WatchDecision.Restart;
    }

    /// <summary>
    /// Drops restarts older than an hour. Only if the cap is not reached does it record this
    /// restart and open the quiet window.
    /// </summary>
    private bool Allow(DateTime Now)
    {
        while (Restarts_.Count > 0 && Now - Restarts_.Peek() > TimeSpan.FromHours(1))
        {
            Restarts_.Dequeue();
        }

        if (Restarts_.Count >= Settings_.MaxRestartsPerHour)
        {
            return false;
        }

        Restarts_.Enqueue(Now);
        QuietUntil_ = Now.AddMinutes(2);
        return true;
    }
}
