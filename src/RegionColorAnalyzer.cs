/*
 * Samples a screen region on a grid, keeps only pixels that are bright and saturated enough, and
 * sorts them into 30 circular hue bins weighted by saturation and brightness. The strongest
 * three-bin hue window picks the supporting samples. Their weighted average gives the color, and
 * their 90th-percentile spread gives the tolerance. A score built from share, saturation,
 * dominance over the next separate hue window, and spatial coverage gives the confidence. Any
 * stage with too few samples, or a confidence under 55, returns an unsuccessful result with a
 * message.
 */
using System.Drawing;

namespace GameAuto;

/// <summary>Extracts the dominant accent color from a user-selected screen region.</summary>
internal static class RegionColorAnalyzer
{
    /// <summary>
    /// Each bin spans 12 degrees of hue, so a hue of 200° falls in bin 16.
    /// </summary>
    private const int HueBinCount = 30;
    private const int HorizontalCellCount = 12;
    private const int VerticalCellCount = 8;
    /// <summary>
    /// Caps the grid size: the sampling step grows so that roughly this many pixels are read,
    /// whatever the region's size.
    /// </summary>
    private const int MaximumSampleCount = 30_000;
    private const double MinimumSaturation = 0.18;
    private const int MinimumBrightness = 55;
    private const int MinimumConfidencePercent = 55;

    public static RegionColorAnalysisResult Analyze(
        BitmapPixelReader reader,
        Size screenshotSize,
        Rectangle configuredRegion,
        bool preferHorizontalContinuity = false)
    {
        ArgumentNullException.ThrowIfNull(reader);

        // Clips the region to the screenshot, so the reader is only asked for coordinates inside
        // the captured image.
        var region = Rectangle.Intersect(configuredRegion, new Rectangle(Point.Empty, screenshotSize));
        if (region.Width <= 1 || region.Height <= 1)
        {
            return RegionColorAnalysisResult.Failure("The selected region is outside the captured image.");
        }

        // Example: a 400x300 region has 120,000 pixels, and √(120,000/30,000) = 2, so every second
        // pixel in both directions is read, about 30,000 samples.
        var step = Math.Max(1, (int)Math.Ceiling(Math.Sqrt((double)region.Width * region.Height / MaximumSampleCount)));
        var accentSamples = new List<ColorSample>();
        var hueWeights = new double[HueBinCount];
        var totalSamples = 0;

        for (var y = region.Top; y < region.Bottom; y += step)
        {
            for (var x = region.Left; x < region.Right; x += step)
            {
                totalSamples++;
                var color = reader.GetPixel(x, y);
                var maximum = Math.Max(color.R, Math.Max(color.G, color.B));
                var minimum = Math.Min(color.R, Math.Min(color.G, color.B));
                // Uses HSV-style saturation (max−min)/max, guarding against division by zero for
                // pure black.
                var saturation = maximum <= 0 ? 0 : (maximum - minimum) / (double)maximum;
                if (maximum < MinimumBrightness || saturation < MinimumSaturation)
                {
                    continue;
                }

                var hueBin = GetHueBin(color.GetHue());
                // Brighter pixels count more: saturation 0.5 at full brightness 255 weighs 0.5 ×
                // (0.55 + 0.5) = 0.525.
                var weight = saturation * (0.55 + (maximum / 510d));
                accentSamples.Add(new ColorSample(color, x, y, hueBin, saturation, weight));
                hueWeights[hueBin] += weight;
            }
        }

        // Requires at least 6 accent samples, or one per thousand grid samples when that is larger
        // (30 for 30,000).
        if (accentSamples.Count < Math.Max(6, totalSamples / 1_000))
        {
            return RegionColorAnalysisResult.Failure(
                "No reliable accent color was found. Display the HUD element and try again.");
        }

        // Scores each bin together with both neighbours, wrapping around the hue circle, so a
        // color split across a bin edge is not underrated.
        var bestHueBin = 0;
        var bestScore = double.MinValue;
        for (var hueBin = 0; hueBin < HueBinCount; hueBin++)
        {
            var score = hueWeights[WrapHueBin(hueBin - 1)]
                + hueWeights[hueBin]
                + hueWeights[WrapHueBin(hueBin + 1)];
            if (score > bestScore)
            {
                bestScore = score;
                bestHueBin = hueBin;
            }
        }

        // Only windows centred more than 3 bins away are compared, so the runner-up window never
        // shares a bin with the winning window. If none remains, 0 is used.
        var secondBestScore = Enumerable.Range(0, HueBinCount)
            .Where(hueBin => CircularHueDistance(hueBin, bestHueBin) > 3)
            .Select(hueBin => hueWeights[WrapHueBin(hueBin - 1)] + hueWeights[hueBin] + hueWeights[WrapHueBin(hueBin + 1)])
            .DefaultIfEmpty(0)
            .Max();

        // Keeps the samples whose bins fall inside the winning three-bin window, where a bin
        // distance of 1 includes wrapping from 29 to 0.
        var supportingSamples = accentSamples
            .Where(sample => CircularHueDistance(sample.HueBin, bestHueBin) <= 1)
            .ToList();
        var minimumSupportingSamples = Math.Max(6, totalSamples / 1_000);
        if (supportingSamples.Count < minimumSupportingSamples)
        {
            return RegionColorAnalysisResult.Failure(
                "The strongest color covers too little of the selected region.");
        }

        var totalWeight = supportingSamples.Sum(sample => sample.Weight);
        var detectedColor = Color.FromArgb(
            red: WeightedChannelAverage(supportingSamples, totalWeight, color => color.R),
            green: WeightedChannelAverage(supportingSamples, totalWeight, color => color.G),
            blue: WeightedChannelAverage(supportingSamples, totalWeight, color => color.B));
        var tolerance = CalculateTolerance(supportingSamples, detectedColor);
        var confidence = CalculateConfidence(
            accentSamples,
            supportingSamples,
            region,
            bestScore,
            secondBestScore,
            preferHorizontalContinuity);

        // A low-confidence result still carries the color, tolerance and counts, so the caller can
        // show what was found.
        if (confidence < MinimumConfidencePercent)
        {
            return new RegionColorAnalysisResult(
                Success: false,
                DetectedColor: detectedColor,
                SuggestedTolerancePercent: tolerance,
                ConfidencePercent: confidence,
                SupportingPixelCount: supportingSamples.Count,
                Message: "The selected area contains several competing colors. Tighten the region and try again.");
        }

        var hex = $"#{detectedColor.R:X2}{detectedColor.G:X2}{detectedColor.B:X2}";
        return new RegionColorAnalysisResult(
            Success: true,
            DetectedColor: detectedColor,
            SuggestedTolerancePercent: tolerance,
            ConfidencePercent: confidence,
            SupportingPixelCount: supportingSamples.Count,
            Message: $"Detected {hex} with {tolerance}% tolerance ({confidence}% confidence).");
    }

    /// <summary>
    /// Weights 55% for the supporting share of accent samples, 20% for mean saturation, 20% for
    /// dominance and 5% for coverage. Example: 0.8, 0.6, 0.6 and 1.0 give 44 + 12 + 12 + 5 = 73.
    /// </summary>
    private static int CalculateConfidence(
        IReadOnlyList<ColorSample> allSamples,
        IReadOnlyList<ColorSample> supportingSamples,
        Rectangle region,
        double bestScore,
        double secondBestScore,
        bool preferHorizontalContinuity)
    {
        var share = supportingSamples.Count / (double)allSamples.Count;
        var averageSaturation = supportingSamples.Average(sample => sample.Saturation);
        // Dominance is the winning score's margin over the runner-up: a best of 10 against a
        // runner-up of 4 gives 0.6.
        var dominance = bestScore <= 0 ? 0 : Math.Clamp((bestScore - Math.Max(0, secondBestScore)) / bestScore, 0, 1);

        var columns = new HashSet<int>();
        var cells = new HashSet<int>();
        foreach (var sample in supportingSamples)
        {
            // Maps each sample into a 12x8 grid over the region, clamped so edge pixels stay in
            // range.
            var column = Math.Clamp((sample.X - region.Left) * HorizontalCellCount / Math.Max(1, region.Width), 0, HorizontalCellCount - 1);
            var row = Math.Clamp((sample.Y - region.Top) * VerticalCellCount / Math.Max(1, region.Height), 0, VerticalCellCount - 1);
            columns.Add(column);
            cells.Add(row * HorizontalCellCount + column);
        }

        // In horizontal mode, coverage is the fraction of the 12 columns reached. Otherwise it is
        // the occupied cells measured against one cell per 8 samples (at least 4), capped at 1:
        // 200 samples in 20 cells give 20/25 = 0.8.
        var coverage = preferHorizontalContinuity
            ? columns.Count / (double)HorizontalCellCount
            : Math.Min(1, cells.Count / (double)Math.Max(4, supportingSamples.Count / 8));

        var score = share * 55 + averageSaturation * 20 + dominance * 20 + coverage * 5;
        return Math.Clamp((int)Math.Round(score), 0, 100);
    }

    private static int CalculateTolerance(List<ColorSample> samples, Color detectedColor)
    {
        var distances = samples
            .Select(sample => PerceptualDistance(sample.Color, detectedColor))
            .OrderBy(distance => distance)
            .ToArray();
        // Nearest-rank 90th percentile: with 50 distances, index ceil(45) − 1 = 44.
        var index = Math.Clamp((int)Math.Ceiling(distances.Length * 0.90d) - 1, 0, distances.Length - 1);
        var percentile90 = distances[index];
        // Converts the distance to a percentage, adds a margin of 3 and clamps to 5–35. A distance
        // of 42.075 gives ceil(10) + 3 = 13.
        return Math.Clamp((int)Math.Ceiling(percentile90 / 420.75d * 100) + 3, 5, 35);
    }

    /// <summary>
    /// Euclidean RGB distance with the channels weighted 0.30/0.59/0.11, so green differences count
    /// most.
    /// </summary>
    private static double PerceptualDistance(Color left, Color right)
    {
        var red = left.R - right.R;
        var green = left.G - right.G;
        var blue = left.B - right.B;
        return Math.Sqrt((red * red * 0.30) + (green * green * 0.59) + (blue * blue * 0.11));
    }

    private static int WeightedChannelAverage(
        IReadOnlyList<ColorSample> samples,
        double totalWeight,
        Func<Color, byte> selector)
    {
        // With no usable weight, falls back to the first sample's channel. The caller always
        // passes a non-empty list, because the minimum-sample check comes first.
        if (totalWeight <= 0)
        {
            return selector(samples[0].Color);
        }

        return Math.Clamp((int)Math.Round(samples.Sum(sample => selector(sample.Color) * sample.Weight) / totalWeight), 0, 255);
    }

    private static int GetHueBin(float hue)
    {
        return WrapHueBin((int)Math.Floor((hue / 360d) * HueBinCount));
    }

    private static int WrapHueBin(int hueBin)
    {
        // Double modulo maps negative bins back into range: −1 becomes 29.
        return ((hueBin % HueBinCount) + HueBinCount) % HueBinCount;
    }

    private static int CircularHueDistance(int left, int right)
    {
        var distance = Math.Abs(left - right);
        return Math.Min(distance, HueBinCount - distance);
    }

    private readonly record struct ColorSample(
        Color Color,
        int X,
        int Y,
        int HueBin,
        double Saturation,
        double Weight);
}
