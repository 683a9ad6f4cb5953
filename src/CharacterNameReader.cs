/*
 * Reads a character name from the target game's window by screenshotting its client area, cropping
 * at most the top-left 520×180 pixels, scaling that crop up fourfold and reducing it to white text
 * on black before passing it to Windows OCR. TryRead drives the whole path: PrepareTextImage
 * crops, scales and calls ThresholdTextImage, RecognizeTextLines returns the raw OCR lines, and
 * CleanCandidate plus IsLikelyCharacterName filter them. The only shared state is the lazily
 * created OCR engine. On any failure TryRead returns false with a user-facing reason and an empty
 * name.
 */
#pragma warning disable CA1416 // This project currently targets Windows.

using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Windows.Media.Ocr;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;

namespace GameAuto;

internal static class CharacterNameReader
{
    /// <summary>
    /// Created once on first use; if no profile language has OCR support the null result is cached
    /// as well, so every later read yields no lines and fails with the no-name message.
    /// </summary>
    private static readonly Lazy<OcrEngine?> CachedOcrEngine = new(OcrEngine.TryCreateFromUserProfileLanguages);

    public static bool TryRead(string targetProcess, out string characterName, out string failureReason)
    {
        characterName = string.Empty;
        failureReason = string.Empty;

        if (string.IsNullOrWhiteSpace(targetProcess))
        {
            failureReason = "Select a game process first.";
            return false;
        }

        // The helper fills failureReason itself, so it is passed through unchanged.
        if (!WindowHelper.TryGetProcessClientBounds(targetProcess, out var bounds, out failureReason))
        {
            return false;
        }

        using var screenshot = new Bitmap(bounds.Width, bounds.Height, PixelFormat.Format32bppArgb);
        using (var graphics = Graphics.FromImage(screenshot))
        {
            // Copies screen pixels, so whatever overlaps the game window at that moment is
            // captured too.
            graphics.CopyFromScreen(
                bounds.Left,
                bounds.Top,
                0,
                0,
                screenshot.Size,
                CopyPixelOperation.SourceCopy);
        }

        // Example: a 1920×1080 client gives a 520×180 region, while a 400×100 window gives the
        // whole 400×100.
        var textRegion = Rectangle.Intersect(
            new Rectangle(
                0,
                0,
                Math.Min(520, screenshot.Width),
                Math.Min(180, screenshot.Height)),
            new Rectangle(0, 0, screenshot.Width, screenshot.Height));

        if (textRegion.Width <= 0 || textRegion.Height <= 0)
        {
            failureReason = "The game window is too small to scan.";
            return false;
        }

        using var preparedText = PrepareTextImage(screenshot, textRegion);
        var lines = RecognizeTextLines(preparedText);
        // LINQ ordering is stable, so among equally long candidates the line OCR reported first
        // wins.
        characterName = lines
            .Select(CleanCandidate)
            .Where(IsLikelyCharacterName)
            .OrderByDescending(candidate => candidate.Length)
            .FirstOrDefault() ?? string.Empty;

        if (string.IsNullOrWhiteSpace(characterName))
        {
            failureReason = "No likely character name was found in the upper-left game UI. TODO: add configurable name-region calibration if this game's UI places the name elsewhere.";
            return false;
        }

        return true;
    }

    private static Bitmap PrepareTextImage(Bitmap screenshot, Rectangle textRegion)
    {
        using var cropped = screenshot.Clone(textRegion, PixelFormat.Format32bppArgb);
        // The caller owns the returned bitmap; a 520×180 crop becomes 2080×720.
        var upscaled = new Bitmap(cropped.Width * 4, cropped.Height * 4, PixelFormat.Format32bppArgb);
        using (var graphics = Graphics.FromImage(upscaled))
        {
            graphics.Clear(Color.Black);
            // Nearest-neighbour scaling keeps glyph edges hard, so the threshold does not see
            // blended grey pixels.
            graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
            graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
            graphics.DrawImage(
                cropped,
                new Rectangle(0, 0, upscaled.Width, upscaled.Height));
        }

        ThresholdTextImage(upscaled);
        return upscaled;
    }

    private static void ThresholdTextImage(Bitmap bitmap)
    {
        var bounds = new Rectangle(0, 0, bitmap.Width, bitmap.Height);
        var data = bitmap.LockBits(bounds, ImageLockMode.ReadWrite, bitmap.PixelFormat);

        try
        {
            // Stride is negative for bottom-up bitmaps, and rows may include padding, so pixels
            // are addressed by stride rather than by width times four.
            var stride = Math.Abs(data.Stride);
            var bytesPerPixel = Image.GetPixelFormatSize(bitmap.PixelFormat) / 8;
            var buffer = new byte[stride * bitmap.Height];
            System.Runtime.InteropServices.Marshal.Copy(data.Scan0, buffer, 0, buffer.Length);

            for (var y = 0; y < bitmap.Height; y++)
            {
                for (var x = 0; x < bitmap.Width; x++)
                {
                    var index = y * stride + x * bytesPerPixel;
                    var blue = buffer[index];
                    var green = buffer[index + 1];
                    var red = buffer[index + 2];
                    // Memory order is blue, green, red, alpha; alpha is left unchanged.
                    var value = IsTextPixel(red, green, blue) ? (byte)255 : (byte)0;
                    buffer[index] = value;
                    buffer[index + 1] = value;
                    buffer[index + 2] = value;
                }
            }

            System.Runtime.InteropServices.Marshal.Copy(buffer, 0, data.Scan0, buffer.Length);
        }
        finally
        {
            bitmap.UnlockBits(data);
        }
    }

    private static string[] RecognizeTextLines(Bitmap bitmap)
    {
        var engine = CachedOcrEngine.Value;
        if (engine == null)
        {
            return Array.Empty<string>();
        }

        using var memory = new MemoryStream();
        bitmap.Save(memory, ImageFormat.Png);
        memory.Position = 0;

        using var randomAccessStream = memory.AsRandomAccessStream();
        var decoder = BitmapDecoder.CreateAsync(randomAccessStream).AsTask().GetAwaiter().GetResult();
        using var softwareBitmap = decoder.GetSoftwareBitmapAsync(
            BitmapPixelFormat.Bgra8,
            BitmapAlphaMode.Premultiplied).AsTask().GetAwaiter().GetResult();

        var result = engine.RecognizeAsync(softwareBitmap).AsTask().GetAwaiter().GetResult();
        return result.Lines
            .Select(line => line.Text)
            .ToArray();
    }

    private static string CleanCandidate(string value)
    {
        // Example: "  Aria   Moon: " becomes "Aria Moon".
        return Regex.Replace(value.Trim(), @"\s+", " ")
            .Trim(':', '-', '|', '/', '\\', '.', ',', ' ');
    }

    private static bool IsLikelyCharacterName(string value)
    {
        if (value.Length is < 3 or > 24)
        {
            return false;
        }

        // Rejects runs of two or more digits, such as "Hero12", while "Hero1" passes.
        if (Regex.IsMatch(value, @"\d{2,}"))
        {
            return false;
        }

        // A letter first, then 2 to 23 letters, digits, spaces, underscores, apostrophes or
        // hyphens, matching the 3 to 24 length check.
        if (!Regex.IsMatch(value, "^[A-Za-z][A-Za-z0-9 _'\\-]{2,23}$"))
        {
            return false;
        }

        var normalized = value.ToUpperInvariant();
        // Only whole-string matches are rejected, so "Party Leader" still passes.
        return !new[] { "HP", "MP", "SP", "EXP", "LEVEL", "LVL", "MENU", "QUEST", "SKILL", "TARGET", "PARTY", "INVENTORY" }
            .Any(word => string.Equals(normalized, word, StringComparison.OrdinalIgnoreCase));
    }

    private static bool IsTextPixel(byte red, byte green, byte blue)
    {
        // A pixel must be both bright and near-white: (200,180,150) has minimum 150 and sum 530,
        // so it becomes white, while (140,140,140) has sum 420 and becomes black.
        var dimmestChannel = Math.Min(red, Math.Min(green, blue));
        return dimmestChannel >= 135 && red + green + blue >= 500;
    }

}
