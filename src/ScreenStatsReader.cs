/*
 * Turns one captured frame of the game window into health, mana and stamina percentages, each left
 * null when it cannot be read. Each stat is first read from its configured rectangle, either as
 * coloured bar columns or as OCR of a current/maximum fraction. Only when a stat is still missing
 * does the reader scan the top-left of the frame for the bar colour, then OCR that corner for
 * fractions taken in order as HP, MP and SP. Results are merged per stat, and an earlier source
 * always wins over a later one.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage.Streams;

namespace GameAuto;

internal static class ScreenStatsReader
{
    /// <summary>
    /// Created on first use and then shared by every OCR call. It holds null when no recognizer
    /// exists for the user's profile languages, and then every text read returns nothing.
    /// </summary>
    private static readonly Lazy<OcrEngine?> CachedOcrEngine = new(OcrEngine.TryCreateFromUserProfileLanguages);

    /// <summary>
    /// Captures the named process window on each call and disposes the frame after reading. A
    /// missing process name or a failed capture is thrown as an InvalidOperationException that
    /// carries the capture message.
    /// </summary>
    public static PlayerStats Read(AutoPotionConfig config)
    {
        if (string.IsNullOrWhiteSpace(config.ScreenProcessName))
        {
            throw new InvalidOperationException("Auto-potion screen source requires ScreenProcess in the config.");
        }

        var capture = new ScreenCaptureService(null);
        if (!capture.TryCapture(config.ScreenProcessName, out var frame, out var message))
        {
            throw new InvalidOperationException(message);
        }

        using (frame)
        {
            return Read(config, frame);
        }
    }

    public static PlayerStats Read(AutoPotionConfig config, CapturedGameFrame frame)
    {
        ArgumentNullException.ThrowIfNull(config);
        ArgumentNullException.ThrowIfNull(frame);

        var screenshot = frame.Bitmap;
        var reader = frame.Pixels;

        // The auto fallback below runs only when at least one of these three is null, and
        // MergeStats keeps every value already found here.
        var fixedStats = new PlayerStats(
            ReadBarPercent(screenshot, reader, config.HpScreen, config.ScreenFallbackToBars),
            ReadBarPercent(screenshot, reader, config.MpScreen, config.ScreenFallbackToBars),
            ReadBarPercent(screenshot, reader, config.SpScreen, config.ScreenFallbackToBars));
        if (AllStatsAvailable(fixedStats))
        {
            return fixedStats;
        }

        var autoStats = ReadAutoFallbackStats(screenshot, reader, config);
        return MergeStats(fixedStats, autoStats);
    }

    private static PlayerStats ReadAutoFallbackStats(
        Bitmap screenshot,
        BitmapPixelReader reader,
        AutoPotionConfig config)
    {
        var barStats = new PlayerStats(
            ReadAutoLocatedBarPercent(screenshot, reader, config.HpScreen),
            ReadAutoLocatedBarPercent(screenshot, reader, config.MpScreen),
            ReadAutoLocatedBarPercent(screenshot, reader, config.SpScreen));
        if (AllStatsAvailable(barStats))
        {
            return barStats;
        }

        var textStats = ReadAutoTextStats(screenshot);
        return MergeStats(barStats, textStats);
    }

    private static PlayerStats ReadAutoTextStats(Bitmap screenshot)
    {
        // Covers the top-left corner: at most 460 pixels wide, and half the frame tall but no less
        // than 220 rows, both capped to the frame. A 1920x1080 frame gives 460x540.
        var searchRegion = Rectangle.Intersect(
            new Rectangle(0, 0, Math.Min(screenshot.Width, 460), Math.Min(screenshot.Height, Math.Max(220, screenshot.Height / 2))),
            new Rectangle(0, 0, screenshot.Width, screenshot.Height));
        if (searchRegion.Width <= 0 || searchRegion.Height <= 0)
        {
            return PlayerStats.Empty;
        }

        using var textImage = PrepareTextImage(screenshot, searchRegion);
        var recognizedLines = RecognizeTextLines(textImage);
        var values = new List<decimal>();
        foreach (var line in recognizedLines)
        {
            foreach (var value in ReadFractionPercents(line))
            {
                values.Add(value);
                // Fractions are assigned by reading order across all lines, so the first three
                // become HP, MP and SP. If only two are found, SP stays null.
                if (values.Count == 3)
                {
                    return new PlayerStats(values[0], values[1], values[2]);
                }
            }
        }

        return new PlayerStats(
            values.Count > 0 ? values[0] : null,
            values.Count > 1 ? values[1] : null,
            values.Count > 2 ? values[2] : null);
    }

    /// <summary>
    /// With allowBarFallback set, the configured bar is read first and OCR of the text rectangle is
    /// the fallback. When it is clear, only the text is read.
    /// </summary>
    private static decimal? ReadBarPercent(Bitmap screenshot, BitmapPixelReader reader, ScreenStatConfig stat, bool allowBarFallback)
    {
        if (allowBarFallback)
        {
            var barPercent = ReadConfiguredBarPercent(screenshot, reader, stat);
            if (barPercent.HasValue)
            {
                return barPercent;
            }
        }

        return ReadTextPercent(screenshot, stat);
    }

    /// <summary>
    /// A column of the clipped rectangle counts as filled when at least a quarter of its rows match
    /// the colour. The result is the position of the rightmost filled column, not the count of
    /// filled columns, so gaps inside the fill do not lower it. Example: a 200x12 region needs 3
    /// matching rows per column, and filled columns 0 to 119 give (119 + 1) / 200 * 100 = 60.
    /// </summary>
    internal static decimal? ReadConfiguredBarPercent(Bitmap screenshot, BitmapPixelReader reader, ScreenStatConfig stat)
    {
        var fillRegion = Rectangle.Intersect(new Rectangle(stat.X, stat.Y, stat.Width, stat.Height), new Rectangle(0, 0, screenshot.Width, screenshot.Height));
        if (fillRegion.Width <= 0 || fillRegion.Height <= 0)
        {
            return null;
        }

        // A blank colour means no bar is configured. An unrecognised name matches no pixels and
        // ends as null below.
        if (string.IsNullOrWhiteSpace(stat.Color))
        {
            return null;
        }

        var minimumFilledRows = Math.Max(1, fillRegion.Height / 4);
        var firstFilledColumn = -1;
        var lastFilledColumn = -1;
        var filledColumnCount = 0;
        // Offsets are relative to the region's left edge. Each unfilled column folds the current
        // run of consecutive filled columns into the best run.
        var currentRunStart = -1;
        var currentRunLength = 0;
        var bestRunStart = -1;
        var bestRunLength = 0;
        for (var column = fillRegion.Left; column < fillRegion.Right; column++)
        {
            var filledPixels = 0;
            for (var row = fillRegion.Top; row < fillRegion.Bottom; row++)
            {
                if (IsFillColor(reader.GetPixel(column, row), stat.Color))
                {
                    filledPixels++;
                }
            }

            if (filledPixels >= minimumFilledRows)
            {
                if (firstFilledColumn < 0)
                {
                    firstFilledColumn = column - fillRegion.Left;
                }

                lastFilledColumn = column - fillRegion.Left;
                filledColumnCount++;
                if (currentRunStart < 0)
                {
                    currentRunStart = column - fillRegion.Left;
                }

                currentRunLength++;
            }
            else
            {
                TrackBestRun(currentRunStart, currentRunLength, ref bestRunStart, ref bestRunLength);
                currentRunStart = -1;
                currentRunLength = 0;
            }
        }

        // Closes a run that reaches the right edge, which a full bar always does.
        TrackBestRun(currentRunStart, currentRunLength, ref bestRunStart, ref bestRunLength);
        // Returning null here lets ReadBarPercent fall back to reading text.
        if (lastFilledColumn < 0 || !IsPlausibleConfiguredBarRead(
                fillRegion.Width,
                firstFilledColumn,
                lastFilledColumn,
                filledColumnCount,
                bestRunStart,
                bestRunLength))
        {
            return null;
        }

        return Math.Clamp((decimal)(lastFilledColumn + 1) / fillRegion.Width * 100m, 0m, 100m);
    }

    /// <summary>
    /// Accepts only a fill that starts near the left edge, has a long enough unbroken run and is
    /// not mostly gaps. For a 200-column bar, the fill and the longest run must start within max(3,
    /// 8) = 8 columns. The run and the filled count must reach min(max(8, 6), span) = 8, and at
    /// least a third of the span must be filled.
    /// </summary>
    private static bool IsPlausibleConfiguredBarRead(
        int barWidth,
        int firstFilledColumn,
        int lastFilledColumn,
        int filledColumnCount,
        int bestRunStart,
        int bestRunLength)
    {
        if (barWidth <= 0 || firstFilledColumn < 0 || lastFilledColumn < firstFilledColumn || bestRunStart < 0)
        {
            return false;
        }

        var maximumStartGap = Math.Max(3, barWidth / 25);
        if (firstFilledColumn > maximumStartGap || bestRunStart > maximumStartGap)
        {
            return false;
        }

        var filledSpan = lastFilledColumn - firstFilledColumn + 1;
        // Capping at the span lets a nearly empty bar with 5 filled columns still pass with a run
        // of 5.
        var minimumRunLength = Math.Min(Math.Max(8, barWidth / 30), filledSpan);
        if (filledColumnCount < minimumRunLength || bestRunLength < minimumRunLength)
        {
            return false;
        }

        return filledColumnCount >= Math.Max(1, filledSpan / 3);
    }

    /// <summary>
    /// Ignores the configured position and scans rows of a top-left area up to 520 pixels wide for
    /// the longest single-row run of the colour. The run is measured against the configured width,
    /// so a 150-pixel run with Width 200 reads as 75. Runs shorter than 8 pixels count as no bar.
    /// </summary>
    private static decimal? ReadAutoLocatedBarPercent(Bitmap screenshot, BitmapPixelReader reader, ScreenStatConfig stat)
    {
        var searchRegion = Rectangle.Intersect(
            new Rectangle(0, 0, Math.Min(screenshot.Width, 520), Math.Min(screenshot.Height, Math.Max(220, screenshot.Height / 2))),
            new Rectangle(0, 0, screenshot.Width, screenshot.Height));
        if (searchRegion.Width <= 0 || searchRegion.Height <= 0)
        {
            return null;
        }

        var bestRunStart = -1;
        var bestRunLength = 0;
        for (var row = searchRegion.Top; row < searchRegion.Bottom; row++)
        {
            var runStart = -1;
            var runLength = 0;
            for (var column = searchRegion.Left; column < searchRegion.Right; column++)
            {
                if (IsFillColor(reader.GetPixel(column, row), stat.Color))
                {
                    if (runStart < 0)
                    {
                        runStart = column;
                    }

                    runLength++;
                    continue;
                }

                TrackBestRun(runStart, runLength, ref bestRunStart, ref bestRunLength);
                runStart = -1;
                runLength = 0;
            }

            TrackBestRun(runStart, runLength, ref bestRunStart, ref bestRunLength);
        }

        if (bestRunStart < 0 || bestRunLength < 8)
        {
            return null;
        }

        return Math.Clamp((decimal)bestRunLength / stat.Width * 100m, 0m, 100m);
    }

    /// <summary>
    /// Only a strictly longer run replaces the best one, so of two equal runs the first found is
    /// kept. A start of -1 means no run is open.
    /// </summary>
    private static void TrackBestRun(int runStart, int runLength, ref int bestRunStart, ref int bestRunLength)
    {
        if (runStart < 0 || runLength <= bestRunLength)
        {
            return;
        }

        bestRunStart = runStart;
        bestRunLength = runLength;
    }

    private static decimal? ReadTextPercent(Bitmap screenshot, ScreenStatConfig stat)
    {
        var textRegion = Rectangle.Intersect(
            new Rectangle(stat.TextX, stat.TextY, stat.TextWidth, stat.TextHeight),
            new Rectangle(0, 0, screenshot.Width, screenshot.Height));
        if (textRegion.Width <= 0 || textRegion.Height <= 0)
        {
            return null;
        }

        using var textImage = PrepareTextImage(screenshot, textRegion);
        return TryParseFractionPercent(RecognizeText(textImage), out var percent) ? percent : null;
    }

    /// <summary>
    /// Enlarges the crop sixfold with nearest-neighbour sampling, which keeps glyph edges sharp,
    /// then makes it white on black for OCR. The caller disposes the returned bitmap.
    /// </summary>
    private static Bitmap PrepareTextImage(Bitmap screenshot, Rectangle textRegion)
    {
        using var crop = screenshot.Clone(textRegion, PixelFormat.Format32bppArgb);
        var output = new Bitmap(crop.Width * 6, crop.Height * 6, PixelFormat.Format32bppArgb);
        using (var graphics = Graphics.FromImage(output))
        {
            graphics.Clear(Color.Black);
            graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
            graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
            graphics.DrawImage(crop, new Rectangle(0, 0, output.Width, output.Height));
        }

        ThresholdTextImage(output);
        return output;
    }

    /// <summary>
    /// Edits pixels through a locked byte copy. In 32bpp ARGB memory each pixel's bytes run blue,
    /// green, red, alpha, and alpha is left unchanged.
    /// </summary>
    private static void ThresholdTextImage(Bitmap bitmap)
    {
        var rectangle = new Rectangle(0, 0, bitmap.Width, bitmap.Height);
        var bitmapData = bitmap.LockBits(rectangle, ImageLockMode.ReadWrite, bitmap.PixelFormat);
        try
        {
            var stride = Math.Abs(bitmapData.Stride);
            var bytesPerPixel = Image.GetPixelFormatSize(bitmap.PixelFormat) / 8;
            var bytes = new byte[stride * bitmap.Height];
            Marshal.Copy(bitmapData.Scan0, bytes, 0, bytes.Length);

            for (var y = 0; y < bitmap.Height; y++)
            {
                for (var x = 0; x < bitmap.Width; x++)
                {
                    var index = y * stride + x * bytesPerPixel;
                    var blue = bytes[index];
                    var green = bytes[index + 1];
                    var red = bytes[index + 2];
                    var white = IsTextPixel(red, green, blue) ? (byte)255 : (byte)0;
                    bytes[index] = white;
                    bytes[index + 1] = white;
                    bytes[index + 2] = white;
                }
            }

            Marshal.Copy(bytes, 0, bitmapData.Scan0, bytes.Length);
        }
        finally
        {
            bitmap.UnlockBits(bitmapData);
        }
    }

    private static string RecognizeText(Bitmap bitmap)
    {
        return string.Join(Environment.NewLine, RecognizeTextLines(bitmap));
    }

    /// <summary>
    /// The Windows OCR engine takes a SoftwareBitmap, so the bitmap is round-tripped through an
    /// in-memory PNG. The async WinRT calls are waited on synchronously, which blocks the calling
    /// thread until recognition ends.
    /// </summary>
    private static string[] RecognizeTextLines(Bitmap bitmap)
    {
        var engine = CachedOcrEngine.Value;
        if (engine is null)
        {
            return Array.Empty<string>();
        }

        using var stream = new MemoryStream();
        bitmap.Save(stream, ImageFormat.Png);
        stream.Position = 0;

        using var randomAccessStream = stream.AsRandomAccessStream();
        using var softwareBitmap = BitmapDecoder.CreateAsync(randomAccessStream)
            .AsTask()
            .GetAwaiter()
            .GetResult()
            .GetSoftwareBitmapAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied)
            .AsTask()
            .GetAwaiter()
            .GetResult();

        var result = engine.RecognizeAsync(softwareBitmap).AsTask().GetAwaiter().GetResult();
        return result.Lines.Select(line => line.Text).ToArray();
    }

    /// <summary>
    /// Uses only the first match of one to seven digits on each side. "345 / 500" gives 69, a zero
    /// maximum fails, and a current above the maximum is clamped to 100.
    /// </summary>
    private static bool TryParseFractionPercent(string text, out decimal percent)
    {
        percent = 0m;
        var match = Regex.Match(text, @"(?<current>\d{1,7})\s*/\s*(?<maximum>\d{1,7})");
        if (!match.Success)
        {
            return false;
        }

        if (!decimal.TryParse(match.Groups["current"].Value, out var current))
        {
            return false;
        }

        if (!decimal.TryParse(match.Groups["maximum"].Value, out var maximum) || maximum <= 0)
        {
            return false;
        }

        percent = Math.Clamp(current / maximum * 100m, 0m, 100m);
        return true;
    }

    private static IEnumerable<decimal> ReadFractionPercents(string text)
    {
        var matches = Regex.Matches(text, @"(?<current>\d{1,7})\s*/\s*(?<maximum>\d{1,7})");
        foreach (Match match in matches)
        {
            if (decimal.TryParse(match.Groups["current"].Value, out var current)
                && decimal.TryParse(match.Groups["maximum"].Value, out var maximum)
                && maximum > 0)
            {
                yield return Math.Clamp(current / maximum * 100m, 0m, 100m);
            }
        }
    }

    private static PlayerStats MergeStats(PlayerStats primary, PlayerStats fallback)
    {
        return new PlayerStats(
            primary.HpPercent ?? fallback.HpPercent,
            primary.MpPercent ?? fallback.MpPercent,
            primary.SpPercent ?? fallback.SpPercent);
    }

    private static bool AllStatsAvailable(PlayerStats stats)
    {
        return stats.HpPercent.HasValue && stats.MpPercent.HasValue && stats.SpPercent.HasValue;
    }

    /// <summary>
    /// A pixel counts as text only when it is bright and near white: every channel at least 145 and
    /// a sum of at least 520. (200, 190, 180) passes, while (255, 140, 140) fails on its minimum.
    /// </summary>
    private static bool IsTextPixel(byte red, byte green, byte blue)
    {
        var min = Math.Min(red, Math.Min(green, blue));
        return min >= 145 && red + green + blue >= 520;
    }

    /// <summary>
    /// Compares the colour name after trimming and ignoring case, testing channel limits plus a
    /// dominance margin. For RED, (200, 60, 50) passes because 200 - 60 = 140 is at least 35.
    /// </summary>
    private static bool IsFillColor(Color color, string expectedColor)
    {
        return expectedColor.Trim().ToUpperInvariant() switch
        {
            "RED" => color.R >= 120 && color.G <= 130 && color.B <= 130 && color.R - Math.Max(color.G, color.B) >= 35,
            "YELLOW" => color.R >= 130 && color.G >= 110 && color.B <= 150 && color.R + color.G - (color.B * 2) >= 100,
            "BLUE" => color.B >= 110 && color.R <= 140 && color.G <= 170 && color.B - color.R >= 35,
            _ => false
        };
    }
}
