/*
 * Reports whether the player appears to be in a party: null when the regions are uncalibrated,
 * false when no marker is seen, and true only for a gold, dark-backed marker plus a live member-1
 * HP gauge. It first scans the indicator region for gold pixels and records which rows and columns
 * they occupy and their bounding box. It then counts dark background pixels inside that box and
 * requires a minimum marker span. The gold and background tests are mutually exclusive, because
 * gold needs a channel sum of at least 165 and background needs less than 165.
 */
using System;
using System.Drawing;

namespace GameAuto;

internal static class PartyStatusReader
{
    /// <summary>
    /// Reads the live party window's own yellow membership indicator instead of cropping
    /// a fixed split from the processed gauge ROI. The member-1 HP gauge is retained as an
    /// additional proof that the detected party UI belongs to a living game session.
    /// </summary>
    public static bool? Read(
        BitmapPixelReader reader,
        Size screenshotSize,
        ScreenRegionConfig configuredIndicator,
        ScreenGaugeConfig configuredPartyMember1Hp)
    {
        // Null separates "cannot be judged" from false, which means the region was read and showed
        // no marker.
        if (configuredIndicator.Width <= 1 ||
            configuredIndicator.Height <= 1 ||
            configuredPartyMember1Hp is null ||
            configuredPartyMember1Hp.Width <= 1 ||
            configuredPartyMember1Hp.Height <= 1)
        {
            return null;
        }

        var region = Rectangle.Intersect(
            configuredIndicator.ToRectangle(),
            new Rectangle(Point.Empty, screenshotSize));
        if (region.Width <= 1 || region.Height <= 1)
        {
            return null;
        }

        var matchedPixels = 0;
        var matchedRows = new System.Collections.Generic.HashSet<int>();
        var matchedColumns = new System.Collections.Generic.HashSet<int>();
        // The minimum and maximum trackers start inverted, so the first match sets all four of
        // them.
        var minimumMatchedX = region.Right;
        var minimumMatchedY = region.Bottom;
        var maximumMatchedX = region.Left - 1;
        var maximumMatchedY = region.Top - 1;

        for (var y = region.Top; y < region.Bottom; y++)
        {
            for (var x = region.Left; x < region.Right; x++)
            {
                // The configured colour and tolerance are passed to the matcher together with the
                // gold predicate.
                if (!ScreenColorMatcher.IsMatch(
                    reader.GetPixel(x, y),
                    configuredIndicator.Color,
                    configuredIndicator.ColorTolerancePercent,
                    IsPartyIndicatorGold))
                {
                    continue;
                }

                matchedPixels++;
                matchedRows.Add(y);
                matchedColumns.Add(x);
                minimumMatchedX = Math.Min(minimumMatchedX, x);
                minimumMatchedY = Math.Min(minimumMatchedY, y);
                maximumMatchedX = Math.Max(maximumMatchedX, x);
                maximumMatchedY = Math.Max(maximumMatchedY, y);
            }
        }

        // Rows plus columns distinguishes the vertical/horizontal marker from gold UI text.
        if (matchedPixels < 12 || matchedRows.Count < 2 || matchedColumns.Count < 8)
        {
            return false;
        }

        // FromLTRB takes exclusive right and bottom edges, hence the +1 that includes the last
        // matched column and row.
        var matchedBounds = Rectangle.FromLTRB(
            minimumMatchedX,
            minimumMatchedY,
            maximumMatchedX + 1,
            maximumMatchedY + 1);
        matchedBounds = Rectangle.Intersect(matchedBounds, region);
        var backgroundPixels = 0;
        // Dark pixels are counted across the whole bounding box of the matches, not only next to
        // each match.
        for (var y = matchedBounds.Top; y < matchedBounds.Bottom; y++)
        {
            for (var x = matchedBounds.Left; x < matchedBounds.Right; x++)
            {
                if (IsPartyIndicatorBackground(reader.GetPixel(x, y)))
                {
                    backgroundPixels++;
                }
            }
        }

        var boundsArea = matchedBounds.Width * matchedBounds.Height;
        // Example: bounds of 30×10 meet the horizontal span and need at least max(8, 300/8) = 37
        // dark pixels. Alternatively, matches spread over at least 4 rows and 12 columns meet the
        // span whatever their box size.
        var hasHorizontalIndicatorSpan = matchedBounds.Width >= 24 && matchedBounds.Height >= 8;
        var hasVerticalIndicatorSpan = matchedRows.Count >= 4 && matchedColumns.Count >= 12;
        var hasDarkBackedMarker = (hasHorizontalIndicatorSpan || hasVerticalIndicatorSpan) &&
            backgroundPixels >= Math.Max(8, boundsArea / 8);
        // The HP gauge check runs only after the marker has passed.
        return hasDarkBackedMarker &&
            CombatAwarenessReader.HasGaugeSignal(reader, screenshotSize, configuredPartyMember1Hp);
    }

    /// <summary>
    /// Gold means R &gt; G &gt; B with margins and enough brightness: (180,130,60) passes, since
    /// 180 ≥ 136, 130 ≥ 68, the spread is 120 and the sum is 370.
    /// </summary>
    private static bool IsPartyIndicatorGold(Color color)
    {
        var maximum = Math.Max(color.R, Math.Max(color.G, color.B));
        var minimum = Math.Min(color.R, Math.Min(color.G, color.B));
        return color.R >= 80 &&
            color.G >= 45 &&
            color.B <= 135 &&
            color.R >= color.G + 6 &&
            color.G >= color.B + 8 &&
            maximum - minimum >= 20 &&
            color.R + color.G + color.B >= 165;
    }

    /// <summary>
    /// Background means a dark, warm pixel whose red is no more than 5 below its green.
    /// </summary>
    private static bool IsPartyIndicatorBackground(Color color)
    {
        return color.R is >= 12 and <= 115 &&
            color.G is >= 10 and <= 90 &&
            color.B <= 75 &&
            color.R + color.G + color.B < 165 &&
            color.R + 5 >= color.G;
    }
}
