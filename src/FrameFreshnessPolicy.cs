/*
 * Decides whether a captured game frame is fit for an automation loop to act on, returning false
 * with a readable reason when it is not. Checks run in order: the frame must exist, its capture
 * time must not be after now, its age must be within the configuration's limit, and its capture
 * and preparation durations must be non-negative with its ready duration within the
 * configuration's limit. The shorter overload applies the standard capture configuration.
 */
namespace GameAuto;

/// <summary>
/// Shared freshness contract for automation loops: a captured frame must be
/// recent and must have been captured and prepared within the configured limits.
/// </summary>
internal static class FrameFreshnessPolicy
{
    internal const int MaximumFrameAgeMilliseconds = 250;
    internal const int MaximumCaptureDurationMilliseconds = 500;

    public static bool TryValidate(CapturedGameFrame? frame, DateTimeOffset now,
        out string failureReason) =>
        TryValidate(frame, now, CapturePerformanceConfig.Standard, out failureReason);

    public static bool TryValidate(CapturedGameFrame? frame, DateTimeOffset now,
        CapturePerformanceConfig performanceConfig, out string failureReason)
    {
        // The configuration is checked before the frame, so a null configuration throws even when
        // the frame is null.
        ArgumentNullException.ThrowIfNull(performanceConfig);
        if (frame is null)
        {
            failureReason = "A captured game frame is not available.";
            return false;
        }

        TimeSpan age = now - frame.CapturedAt;
        // A frame stamped in the future is rejected rather than counted as fresh.
        if (age < TimeSpan.Zero)
        {
            failureReason = "The captured frame timestamp is ahead of the automation clock.";
            return false;
        }
        // The limit is inclusive: with a 250 ms limit, a frame exactly 250 ms old passes and one
        // 251 ms old fails.
        if (age > TimeSpan.FromMilliseconds(performanceConfig.MaximumFrameAgeMilliseconds))
        {
            failureReason =
                $"The captured frame is stale ({age.TotalMilliseconds:0} ms old; " +
                $"{performanceConfig.DisplayName} limit: " +
                $"{performanceConfig.MaximumFrameAgeMilliseconds} ms).";
            return false;
        }

        // Negative capture or preparation durations fail here with the same duration message; only
        // the ready duration is compared with the limit.
        if (frame.CaptureDuration < TimeSpan.Zero ||
            frame.PreparationDuration < TimeSpan.Zero ||
            frame.FrameReadyDuration >
                TimeSpan.FromMilliseconds(performanceConfig
                    .MaximumFrameReadyDurationMilliseconds))
        {
            failureReason =
                $"Screen capture took {frame.FrameReadyDuration.TotalMilliseconds:0} ms " +
                $"including frame preparation " +
                $"(capture: {frame.CaptureDuration.TotalMilliseconds:0} ms, " +
                $"preparation: {frame.PreparationDuration.TotalMilliseconds:0} ms; " +
                $"{performanceConfig.DisplayName} limit: " +
                $"{performanceConfig.MaximumFrameReadyDurationMilliseconds} ms).";
            return false;
        }

        // The reason is set on every path and is empty on success.
        failureReason = string.Empty;
        return true;
    }
}
