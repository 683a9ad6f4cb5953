/*
 * Reads combat state from a frame through CombatAwarenessReader and stamps the resulting snapshot
 * with observation and frame timing.
 */
namespace GameAuto;

internal interface IGameStateProvider
{
    CombatAwarenessSnapshot Read(
        CapturedGameFrame frame,
        CombatAwarenessConfig config,
        DateTimeOffset observedAt);
}

internal sealed class GameStateProvider : IGameStateProvider
{
    public CombatAwarenessSnapshot Read(
        CapturedGameFrame frame,
        CombatAwarenessConfig config,
        DateTimeOffset observedAt)
    {
        return CombatAwarenessReader.Read(
            config,
            frame) with
        {
            ObservedAt = observedAt,
            FrameCapturedAt = frame.CapturedAt,
            FrameAge = observedAt >= frame.CapturedAt
                ? observedAt - frame.CapturedAt
                : TimeSpan.Zero,
            CaptureDuration = frame.CaptureDuration
        };
    }
}
