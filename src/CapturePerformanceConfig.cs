/*
 * How often the run loop captures and reads the game, and how fresh and how quickly made a frame
 * must be before the loop acts on it. Standard is the one preset; its limits are the ones
 * FrameFreshnessPolicy names.
 */
namespace GameAuto;

internal sealed record CapturePerformanceConfig(
    string DisplayName,
    int CombatObservationIntervalMilliseconds,
    int PotionObservationIntervalMilliseconds,
    int MaximumFrameAgeMilliseconds,
    int MaximumFrameReadyDurationMilliseconds)
{
    /// <summary>
    /// Combat state is read every 50 ms; potions, which have their own cooldown, every 100 ms.
    /// </summary>
    public static CapturePerformanceConfig Standard { get; } = new(
        "Standard",
        50,
        100,
        FrameFreshnessPolicy.MaximumFrameAgeMilliseconds,
        FrameFreshnessPolicy.MaximumCaptureDurationMilliseconds);
}
