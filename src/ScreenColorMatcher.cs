/*
 * Decides whether a screen pixel matches a configured colour string. Empty or "Auto" defers to the
 * caller's automatic predicate, and a valid normalized colour is compared by luma-weighted RGB
 * distance. Any other text falls back to the automatic predicate or, without one, to a generic
 * brightness and saturation test.
 */
namespace GameAuto;

// Tests monitor/window pixels against a normalized accent. A legacy automatic
// matcher runs only when the configured color is empty or still uses its Auto
// sentinel, so the restored, Asta, and Custom respawn backends remain distinct.
internal static class ScreenColorMatcher
{
    public static bool IsMatch(
        Color color,
        string? expectedColor,
        int tolerancePercent,
        Func<Color, bool>? automaticMatcher = null)
    {
        var expected = expectedColor?.Trim() ?? string.Empty;
        if (automaticMatcher is not null &&
            (expected.Length == 0 || string.Equals(expected, "Auto", StringComparison.OrdinalIgnoreCase)))
        {
            return automaticMatcher(color);
        }

        var normalized = RespawnVisualDetectionConfig.NormalizeAccentColor(expected);
        // Only a seven-character normalized value is read as a colour; any other length takes the
        // fallback path.
        if (normalized.Length != 7)
        {
            return automaticMatcher is null
                ? IsDistinctAccent(color, tolerancePercent)
                : automaticMatcher(color);
        }

        var target = RespawnVisualDetectionConfig.FromNormalizedAccentColor(normalized);
        // Screen samples can contain renderer/compression variance even when
        // the operator chooses an exact monitor pixel. Treat 1% as a 1.65%
        // color-distance allowance, with 100% covering the whole RGB cube.
        var toleranceRatio = Math.Clamp(tolerancePercent, 1, 100) / 100.0;
        var deltaRed = color.R - target.R;
        var deltaGreen = color.G - target.G;
        var deltaBlue = color.B - target.B;
        var distance = Math.Sqrt(
            deltaRed * deltaRed * 0.3 +
            deltaGreen * deltaGreen * 0.59 +
            deltaBlue * deltaBlue * 0.11);
        return distance <= 255.0 * toleranceRatio * 1.65;
    }

    private static bool IsDistinctAccent(Color color, int tolerancePercent)
    {
        var strongestChannel = Math.Max(color.R, Math.Max(color.G, color.B));
        var weakestChannel = Math.Min(color.R, Math.Min(color.G, color.B));
        // Higher tolerance lowers both floors within their clamps. A tolerance of 0 needs
        // brightness 140 and spread 70, 20 needs 130 and 55, and 100 needs 55 and 18.
        var minimumBrightness = Math.Clamp(150 - tolerancePercent, 55, 140);
        var minimumSaturation = Math.Clamp(75 - tolerancePercent, 18, 70);
        return strongestChannel >= minimumBrightness &&
               (strongestChannel - weakestChannel) >= minimumSaturation;
    }
}
