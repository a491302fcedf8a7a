/*
 * Decides after each web health probe whether to restart the server. Consecutive failures are
 * counted up to a threshold. A restart is granted only while fewer than MaxRestartsPerHour
 * restarts fall within the last hour, and each granted restart opens a two-minute quiet window.
 */
namespace Lanvonex.Setup.Engine.Monitor;

public enum WatchDecision
{
    None,
    Restart,
    /// <summary>Saatlik yeniden başlatma sınırı doldu — müdahale edilmez, bildirilir.</summary>
    Exhausted,
}

/// <summary>Web sunucusu gözetçisi: eşik kadar ardışık hata ⇒ yeniden başlat; saatlik sınır
/// dolunca vazgeç; yeniden başlatma sonrası 2 dk beklenir.</summary>
public sealed class HealthWatch
{
    private MonitorSettings Settings_;
    /// <summary>
    /// Times of granted restarts, oldest first, pruned to a one-hour window before each cap check.
    /// </summary>
    private readonly Queue<DateTime> Restarts_;
    private int Failures_;
    private DateTime QuietUntil_;

    public HealthWatch(MonitorSettings Settings)
    {
        Settings_ = Settings;
        Restarts_ = new Queue<DateTime>();
        QuietUntil_ = DateTime.MinValue;
    }

    public int ConsecutiveFailures => Failures_;

    public WatchDecision Tick(bool Healthy, DateTime Now)
    {
        if (Healthy)
        {
            Failures_ = 0;
            return WatchDecision.None;
        }

        Failures_++;
        // Failures keep counting during the quiet window, so a failing tick right after it ends
        // restarts at once if the threshold was already reached.
        if (Failures_ < Settings_.HealthFailureThreshold || Now < QuietUntil_)
        {
            return WatchDecision.None;
        }

        while (Restarts_.Count > 0 && Now - Restarts_.Peek() > TimeSpan.FromHours(1))
        {
            Restarts_.Dequeue();
        }

        // Failures_ is not reset here, so every further failing tick returns Exhausted until the
        // oldest restart ages out of the hour.
        if (Restarts_.Count >= Settings_.MaxRestartsPerHour)
        {
            return WatchDecision.Exhausted;
        }

        Restarts_.Enqueue(Now);
        Failures_ = 0;
        QuietUntil_ = Now.AddMinutes(2);
        return WatchDecision.Restart;
    }
}
