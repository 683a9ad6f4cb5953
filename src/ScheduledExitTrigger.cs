/*
 * Fires a scheduled exit at most once per armed cycle, however often it is polled.
 */
namespace GameAuto;

// Owns the one edge-trigger decision used by the UI. Callers may poll as often
// as needed; the target action fires once per armed cycle, and only Rearm
// starts a new one.
internal sealed class ScheduledExitTrigger
{
    public bool HasTriggered { get; private set; }

    public bool TryTrigger(ScheduledExitConfig config, DateTimeOffset now)
    {
        // A disabled schedule or a time not yet reached leaves the trigger armed. Once it fires,
        // it stays spent until Rearm, even if the schedule changes.
        if (HasTriggered || !config.Enabled || now < config.ScheduledTime)
        {
            return false;
        }

        HasTriggered = true;
        return true;
    }

    public void Rearm() => HasTriggered = false;
}
