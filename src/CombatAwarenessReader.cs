/*
 * Estimates combat gauges from a captured game window. Read either captures the named process
 * itself or uses a supplied frame, scales the configured gauge rectangles to the screenshot size,
 * and reads each gauge. Colour gauges are measured from columns where enough pixels match the fill
 * colour. Gauges in MissingHpBackground mode instead look for columns showing the bar's empty
 * background, sampled at its right edge. The readings drive the alive observations and the
 * emergency flag, and are returned in one snapshot.
 */
using System.Drawing;

namespace GameAuto;

/// <summary>
/// Reads combat gauges from the current CapturedGameFrame only.
/// If the frame is unavailable, callers receive Unavailable.
/// </summary>
internal static class CombatAwarenessReader
{
    /// <summary>
    /// Capture failures become Unavailable snapshots rather than exceptions, and the frame captured
    /// here is disposed once it has been read.
    /// </summary>
    public static CombatAwarenessSnapshot Read(CombatAwarenessConfig config)
    {
        // Checked before any capture service is created, so a blank process name never reaches
        // TryCapture.
        if (string.IsNullOrWhiteSpace(config.ScreenProcessName))
        {
            return CombatAwarenessSnapshot.Unavailable("No screen process selected");
        }

        var capture = new ScreenCaptureService(null);
        if (!capture.TryCapture(config.ScreenProcessName, out var frame, out var reason))
        {
            return CombatAwarenessSnapshot.Unavailable(reason);
        }

        // The using block disposes the frame even if reading throws. The snapshot receives only
        // bools and decimals, so nothing from the frame outlives this block.
        using (frame)
        {
            return Read(config, frame);
        }
    }

    public static CombatAwarenessSnapshot Read(CombatAwarenessConfig config, CapturedGameFrame frame)
    {
        ArgumentNullException.ThrowIfNull(config);
        ArgumentNullException.ThrowIfNull(frame);

        var reader = frame.Pixels;
        var screenshotSize = frame.Size;
        // Every read below uses this scaled copy rather than config, so the rectangles line up
        // with the captured size.
        var scaled = config.ScaleToClient(screenshotSize);
        var playerHpPercent = ReadGaugePercent(reader, screenshotSize, scaled.PlayerHpGauge);
        var playerMpPercent = ReadResourceGaugePercent(reader, screenshotSize, scaled.PlayerMpGauge, "Blue");
        var playerSpPercent = ReadResourceGaugePercent(reader, screenshotSize, scaled.PlayerSpGauge, "Yellow");
        // The target uses ReadGauge directly because its alive check needs HasSignal as well as
        // Percent.
        var targetGaugeResult = ReadGauge(reader, screenshotSize, scaled.TargetHpGauge);
        var targetHpPercent = targetGaugeResult.Percent;
        var partyMemberHpPercents = scaled.PartyMemberHpGauges
            .Select(gauge => ReadGaugePercent(reader, screenshotSize, gauge))
            .ToArray();
        // FirstOrDefault passes a default gauge when no party gauges are configured.
        var isInParty = PartyStatusReader.Read(
            reader,
            screenshotSize,
            scaled.PartyIndicator,
            scaled.PartyMemberHpGauges.FirstOrDefault());
        // When the detector is off, the player is reported alive. When it is on, a missing reading
        // yields null rather than false.
        var playerIsAliveObservation = scaled.AliveDetectorEnabled
            ? GetPlayerAliveObservation(playerHpPercent, scaled.PlayerHpGauge.MinimumPercent)
            : (bool?)true;
        // The target counts as alive only when its gauge gave a signal and its percent is not
        // below MinimumPercent.
        var targetIsAliveObservation = scaled.TargetMonitorEnabled
            ? targetGaugeResult.HasSignal
                && (!targetHpPercent.HasValue || targetHpPercent.Value >= scaled.TargetHpGauge.MinimumPercent)
            : (bool?)true;

        // The comparison is inclusive, so with a threshold of 30, an HP reading of exactly 30
        // triggers. A missing HP reading never triggers.
        var emergencyTriggered = scaled.EmergencyEnabled
            && playerHpPercent.HasValue
            && playerHpPercent.Value <= scaled.EmergencyHpThresholdPercent;

        return new CombatAwarenessSnapshot(
            IsAvailable: true,
            HasTarget: targetIsAliveObservation,
            IsPlayerAlive: playerIsAliveObservation,
            PlayerHpPercent: playerHpPercent,
            TargetHpPercent: targetHpPercent,
            EmergencyActive: emergencyTriggered,
            Message: string.Empty)
        {
            PlayerMpPercent = playerMpPercent,
            PlayerSpPercent = playerSpPercent,
            IsInParty = isInParty,
            PartyMemberHpPercents = partyMemberHpPercents
        };
    }

    internal static decimal? ReadGaugePercent(BitmapPixelReader reader, Size screenshotSize, ScreenGaugeConfig gauge)
    {
        return ReadGauge(reader, screenshotSize, gauge).Percent;
    }

    /// <summary>
    /// Null keeps "no reading" distinct from "dead". The minimum is clamped to 1..100: a configured
    /// 0 becomes 1, so a 0% reading counts as dead, and 150 becomes 100.
    /// </summary>
    internal static bool? GetPlayerAliveObservation(decimal? playerHpPercent, int minimumPercent)
    {
        if (!playerHpPercent.HasValue)
        {
            return null;
        }

        return playerHpPercent.Value >= Math.Clamp(minimumPercent, 1, 100);
    }

    /// <summary>
    /// If the configured colour finds nothing and differs from the fallback (ignoring case), the
    /// gauge is read once more with the fallback colour. For example, an MP gauge set to "Red" that
    /// finds no fill is retried as "Blue". The retry uses a with-copy, so the caller's gauge is
    /// unchanged.
    /// </summary>
    internal static decimal? ReadResourceGaugePercent(
        BitmapPixelReader reader,
        Size screenshotSize,
        ScreenGaugeConfig gauge,
        string fallbackColor)
    {
        var percent = ReadGaugePercent(reader, screenshotSize, gauge);
        if (percent.HasValue
            || string.Equals(gauge.Color, fallbackColor, StringComparison.OrdinalIgnoreCase))
        {
            return percent;
        }

        return ReadGaugePercent(reader, screenshotSize, gauge with { Color = fallbackColor });
    }
    internal static bool HasGaugeSignal(BitmapPixelReader reader, Size screenshotSize, ScreenGaugeConfig gauge)
    {
        return ReadGauge(reader, screenshotSize, gauge).HasSignal;
    }

    /// <summary>
    /// The rectangle is clipped to the screenshot first. An empty intersection, or the default
    /// detection mode with no colour set, yields Empty.
    /// </summary>
    private static GaugeReadResult ReadGauge(BitmapPixelReader reader, Size screenshotSize, ScreenGaugeConfig gauge)
    {
        var bar = Rectangle.Intersect(
            gauge.ToRectangle(),
            new Rectangle(0, 0, screenshotSize.Width, screenshotSize.Height));
        if (bar.Width <= 0 || bar.Height <= 0 || (gauge.DetectionMode == default(ScreenGaugeDetectionMode) && string.IsNullOrWhiteSpace(gauge.Color)))
        {
            return GaugeReadResult.Empty;
        }

        if (gauge.DetectionMode == ScreenGaugeDetectionMode.MissingHpBackground)
        {
            return ReadMissingBackgroundGauge(reader, bar);
        }

        // A column counts as fill when at least a quarter of its rows match, e.g. 2 of 10 rows.
        // Bars under 4 pixels tall need 1.
        var minimumMatchingRows = Math.Max(1, bar.Height / 4);
        var firstFillColumn = -1;
        var lastFillColumn = -1;
        var matchedColumns = 0;
        var currentRun = 0;
        var longestRun = 0;

        for (var x = bar.Left; x < bar.Right; x++)
        {
            var colorCount = 0;
            for (var y = bar.Top; y < bar.Bottom; y++)
            {
                if (IsFillColor(reader.GetPixel(x, y), gauge.Color, gauge.ColorTolerancePercent))
                {
                    colorCount++;
                }
            }

            if (colorCount >= minimumMatchingRows)
            {
                firstFillColumn = firstFillColumn < 0 ? x - bar.Left : firstFillColumn;
                lastFillColumn = x - bar.Left;
                matchedColumns++;
                currentRun++;
                longestRun = Math.Max(longestRun, currentRun);
            }
            else
            {
                currentRun = 0;
            }
        }

        // Readings are rejected when there are too few matched columns (width/40, at least 2), no
        // contiguous run of width/50 (at least 2), or a first fill column beyond a third of the
        // width (at least 3). The percent is the first-to-last fill span over the width remaining
        // after the first fill column. For example, width 200 with fill in columns 5..104 gives
        // 100/195*100 ≈ 51.28.
        return firstFillColumn < 0
            || matchedColumns < Math.Max(2, bar.Width / 40)
            || longestRun < Math.Max(2, bar.Width / 50)
            || firstFillColumn > Math.Max(3, bar.Width / 3)
            ? GaugeReadResult.Empty
            : new GaugeReadResult(
                true,
                Math.Clamp((lastFillColumn - firstFillColumn + 1) / (decimal)(bar.Width - firstFillColumn) * 100, 0, 100));
    }

    /// <summary>
    /// Only the middle rows are examined, with a quarter of the height trimmed from top and bottom.
    /// A bar 12 pixels tall uses rows 3..8.
    /// </summary>
    private static GaugeReadResult ReadMissingBackgroundGauge(BitmapPixelReader reader, Rectangle bar)
    {
        var insetVertical = bar.Height / 4;
        var bodyTop = bar.Top + insetVertical;
        var bodyBottom = bar.Bottom - insetVertical;
        if (bodyBottom <= bodyTop)
        {
            bodyTop = bar.Top;
            bodyBottom = bar.Bottom;
        }

        // The inset is height/6 clamped to 1..3, and never more than half of width-4. For example,
        // height 12 and width 100 give an inset of 2.
        var backgroundProbeInset = Math.Min(Math.Max(0, (bar.Width - 4) / 2), Math.Min(3, Math.Max(1, bar.Height / 6)));
        var backgroundProbeWidth = Math.Min(2, bar.Width);
        var leftBackground = ReadMedianColor(reader, bar.Left, bar.Left + backgroundProbeWidth, bodyTop, bodyBottom);
        var rightBackground = ReadMedianColor(reader, bar.Right - backgroundProbeWidth, bar.Right, bodyTop, bodyBottom);
        // When both edge probes show similar colours, the inference area is narrowed by that inset
        // on each side. Otherwise the whole clipped bar is used.
        var backgroundProbeColumnInset = IsSimilarColor(leftBackground, rightBackground) ? backgroundProbeInset : 0;
        var inferenceBar = new Rectangle(
            bar.Left + backgroundProbeColumnInset,
            bar.Top,
            bar.Width - backgroundProbeColumnInset * 2,
            bar.Height);

        // The rightmost two columns of the inference area, across the body rows, supply the median
        // colour that counts as empty background.
        var backgroundSampleWidth = Math.Min(2, inferenceBar.Width);
        var backgroundSampleRight = inferenceBar.Right;
        var backgroundSampleLeft = Math.Max(inferenceBar.Left, backgroundSampleRight - backgroundSampleWidth);
        var expectedBackground = ReadMedianColor(reader, backgroundSampleLeft, backgroundSampleRight, bodyTop, bodyBottom);
        // Gray or black backgrounds use the looser neutral-tone comparison and a rounded-up
        // quarter of the body height. For a body height of 6, that threshold is 2 rather than 1.
        var grayOrBlackBackground = IsGrayOrBlackBackground(expectedBackground);
        var bodyHeight = Math.Max(1, bodyBottom - bodyTop);
        var minimumMissingRows = grayOrBlackBackground
            ? Math.Max(1, (bodyHeight + 3) / 4)
            : Math.Max(1, bodyHeight / 4);
        var missingBackgroundByColumn = new bool[inferenceBar.Width];
        for (var x = inferenceBar.Left; x < inferenceBar.Right; x++)
        {
            var missingCount = 0;
            for (var y = bodyTop; y < bodyBottom; y++)
            {
                var pixel = reader.GetPixel(x, y);
                var sameBackground = grayOrBlackBackground
                    ? IsSimilarBackgroundColor(pixel, expectedBackground)
                    : IsSimilarColor(pixel, expectedBackground);
                if (sameBackground)
                {
                    missingCount++;
                }
            }

            // Each entry records whether enough body rows in that column match the sampled
            // background.
            missingBackgroundByColumn[x - inferenceBar.Left] = missingCount >= minimumMissingRows;
        }

        // Gray or black backgrounds are measured by scanning from the right. Other backgrounds
        // fall through to the same span rules used for colour gauges, applied to the columns
        // that are not background: the HP that is left.
        if (grayOrBlackBackground)
        {
            return ReadGaugeFromRightSideMissingBackground(missingBackgroundByColumn);
        }

        var firstFillColumn = -1;
        var lastFillColumn = -1;
        var fillColumns = 0;
        var currentRun = 0;
        var longestRun = 0;
        for (var index = 0; index < missingBackgroundByColumn.Length; index++)
        {
            if (!missingBackgroundByColumn[index])
            {
                firstFillColumn = firstFillColumn < 0 ? index : firstFillColumn;
                lastFillColumn = index;
                fillColumns++;
                currentRun++;
                longestRun = Math.Max(longestRun, currentRun);
            }
            else
            {
                currentRun = 0;
            }
        }

        // The same rejection limits as colour gauges apply here, to those fill columns, measured
        // against the inference width.
        return firstFillColumn < 0
            || fillColumns < Math.Max(2, inferenceBar.Width / 40)
            || longestRun < Math.Max(2, inferenceBar.Width / 50)
            || firstFillColumn > Math.Max(3, inferenceBar.Width / 3)
            ? GaugeReadResult.Empty
            : new GaugeReadResult(
                true,
                Math.Clamp((lastFillColumn - firstFillColumn + 1) / (decimal)(inferenceBar.Width - firstFillColumn) * 100, 0, 100));
    }

    /// <summary>
    /// The scan runs right to left. Each background column moves the boundary to its index and
    /// resets the counter. The scan stops after Count/40 (at least 2) consecutive non-background
    /// columns. For example, with 100 columns where 60..99 are background, the scan stops at index
    /// 58 with the boundary at 60, giving 60%.
    /// </summary>
    private static GaugeReadResult ReadGaugeFromRightSideMissingBackground(IReadOnlyList<bool> missingColumns)
    {
        var requiredContinuousColumns = Math.Max(2, missingColumns.Count / 40);
        var firstMissingColumn = missingColumns.Count;
        var consecutiveFillColumns = 0;
        var foundBoundary = false;

        for (var index = missingColumns.Count - 1; index >= 0; index--)
        {
            if (missingColumns[index])
            {
                firstMissingColumn = index;
                consecutiveFillColumns = 0;
                continue;
            }

            consecutiveFillColumns++;
            if (consecutiveFillColumns >= requiredContinuousColumns)
            {
                foundBoundary = true;
                break;
            }
        }

        // If no background column is found, the boundary stays at Count and the result is 100%.
        // Reaching the left edge without enough consecutive non-background columns gives Empty, as
        // with a fully background bar.
        if (!foundBoundary || firstMissingColumn <= 0)
        {
            return GaugeReadResult.Empty;
        }

        // The percent is the share of columns left of the boundary.
        var percent = Math.Clamp(firstMissingColumn / (decimal)missingColumns.Count * 100, 0, 100);
        return new GaugeReadResult(true, percent);
    }

    /// <summary>
    /// Each channel's median is taken independently, so the result may be a colour that no single
    /// pixel has. For even counts the upper middle value is used, e.g. element 2 of 4. An empty
    /// range returns Color.Empty.
    /// </summary>
    private static Color ReadMedianColor(BitmapPixelReader reader, int left, int right, int top, int bottom)
    {
        var count = Math.Max(0, right - left) * Math.Max(0, bottom - top);
        var reds = new byte[count];
        var greens = new byte[count];
        var blues = new byte[count];
        var index = 0;
        for (var x = left; x < right; x++)
        {
            for (var y = top; y < bottom; y++)
            {
                var pixel = reader.GetPixel(x, y);
                reds[index] = pixel.R;
                greens[index] = pixel.G;
                blues[index] = pixel.B;
                index++;
            }
        }

        if (index == 0)
        {
            return Color.Empty;
        }

        Array.Sort(reds, 0, index);
        Array.Sort(greens, 0, index);
        Array.Sort(blues, 0, index);
        var median = index / 2;
        return Color.FromArgb(reds[median], greens[median], blues[median]);
    }

    /// <summary>
    /// A colour qualifies as gray or black when its brightest channel is at most 190 and its
    /// channels differ by at most 28.
    /// </summary>
    private static bool IsGrayOrBlackBackground(Color color)
    {
        var maxChannel = Math.Max(color.R, Math.Max(color.G, color.B));
        var minChannel = Math.Min(color.R, Math.Min(color.G, color.B));
        return maxChannel <= 190 && maxChannel - minChannel <= 28;
    }
    /// <summary>
    /// Pixels that fail the close-colour test still match when both colours are low-saturation, the
    /// pixel is not bright, and their channel averages are within 85. This lets shading changes
    /// across a gray bar still count as background.
    /// </summary>
    private static bool IsSimilarBackgroundColor(Color color, Color expected)
    {
        if (IsSimilarColor(color, expected))
        {
            return true;
        }

        var colorMax = Math.Max(color.R, Math.Max(color.G, color.B));
        var colorMin = Math.Min(color.R, Math.Min(color.G, color.B));
        var expectedMax = Math.Max(expected.R, Math.Max(expected.G, expected.B));
        var expectedMin = Math.Min(expected.R, Math.Min(expected.G, expected.B));
        var colorAverage = (color.R + color.G + color.B) / 3;
        var expectedAverage = (expected.R + expected.G + expected.B) / 3;
        return colorMax <= 190
            && colorMax - colorMin <= 32
            && expectedMax - expectedMin <= 32
            && Math.Abs(colorAverage - expectedAverage) <= 85;
    }

    /// <summary>
    /// Every channel must be within 26, and the three differences together within 60. Differences
    /// of 20, 20, 20 pass; 26, 26, 10 fail on the sum.
    /// </summary>
    private static bool IsSimilarColor(Color color, Color expected)
    {
        var redDistance = Math.Abs(color.R - expected.R);
        var greenDistance = Math.Abs(color.G - expected.G);
        var blueDistance = Math.Abs(color.B - expected.B);
        return Math.Max(redDistance, Math.Max(greenDistance, blueDistance)) <= 26
            && redDistance + greenDistance + blueDistance <= 60;
    }

    /// <summary>
    /// The lambda gives channel rules for the four named colours, matched after trimming and
    /// upper-casing. For example, (200, 80, 60) passes "Red" because R is 120 or more, G and B are
    /// at most 135, and 200 minus 80 is at least 35. Any other name defers to ScreenColorMatcher
    /// with an empty colour name.
    /// </summary>
    private static bool IsFillColor(Color color, string expectedColor, int tolerancePercent = 18)
    {
        return ScreenColorMatcher.IsMatch(color, expectedColor, tolerancePercent, candidate => expectedColor.Trim().ToUpperInvariant() switch
        {
            "RED" => candidate.R >= 120 && candidate.G <= 135 && candidate.B <= 135 && candidate.R - Math.Max(candidate.G, candidate.B) >= 35,
            "GREEN" => candidate.G >= 95 && candidate.R <= 150 && candidate.B <= 150 && candidate.G - Math.Max(candidate.R, candidate.B) >= 20,
            "YELLOW" => candidate.R >= 130 && candidate.G >= 110 && candidate.B <= 150 && candidate.R + candidate.G - candidate.B * 2 >= 100,
            "BLUE" => candidate.B >= 110 && candidate.R <= 140 && candidate.G <= 170 && candidate.B - candidate.R >= 35,
            _ => ScreenColorMatcher.IsMatch(candidate, string.Empty, tolerancePercent, null)
        });
    }

    /// <summary>
    /// Empty pairs a false HasSignal with a null Percent. Every signal result built in this class
    /// carries a clamped 0..100 percent.
    /// </summary>
    private readonly record struct GaugeReadResult(bool HasSignal, decimal? Percent)
    {
        public static GaugeReadResult Empty { get; } = new(false, null);
    }
}
