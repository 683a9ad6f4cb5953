/*
 * Stands in for the WinRT OCR engine (Windows.Media.Ocr: OcrEngine, OcrResult, OcrLine); on Windows
 * the Windows SDK contracts take its place. Recognition runs Debian's `tesseract` on the image,
 * reduced first, and returns one line per non-blank line of its output.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Graphics.Imaging;

namespace Windows.Media.Ocr;

public sealed class OcrEngine
{
    private OcrEngine()
    {
    }

    /// <summary>Null when no tesseract is on PATH, as Windows gives null when no language is installed.</summary>
    public static OcrEngine? TryCreateFromUserProfileLanguages()
    {
        var path = Environment.GetEnvironmentVariable("PATH") ?? string.Empty;
        return path.Split(Path.PathSeparator)
            .Where(directory => directory.Length > 0)
            .Any(directory => File.Exists(Path.Combine(directory, "tesseract")))
            ? new OcrEngine()
            : null;
    }

    public IAsyncOperation<OcrResult> RecognizeAsync(SoftwareBitmap bitmap)
    {
        return new TaskOperation<OcrResult>(Task.Run(() => Recognize(bitmap)));
    }

    private static OcrResult Recognize(SoftwareBitmap bitmap)
    {
        // tesseract reads only files, so the image goes through a temporary PNG.
        var imagePath = Path.Combine(Path.GetTempPath(), $"ocr-{Guid.NewGuid():N}.png");
        try
        {
            using (var smoothed = Smooth(bitmap.Bitmap))
            {
                smoothed.Save(imagePath, ImageFormat.Png);
            }

            var startInfo = new ProcessStartInfo("tesseract", $"\"{imagePath}\" stdout")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                // tesseract writes UTF-8 whatever the current locale says.
                StandardOutputEncoding = Encoding.UTF8,
            };
            using var process = Process.Start(startInfo)!;
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();

            var lines = output.Split('\n')
                .Select(line => line.Trim())
                .Where(line => line.Length > 0)
                .Select(line => new OcrLine(line))
                .ToArray();
            return new OcrResult(lines);
        }
        finally
        {
            File.Delete(imagePath);
        }
    }

    /// <summary>
    /// The readers scale their crops up four- to sixfold with hard pixel steps, and on glyphs that
    /// large tesseract's line recogniser doubles digits ("709/1000" came back as "7093/1000").
    /// Reduced smoothly to a third, the text comes back near its on-screen size, which it reads well.
    /// </summary>
    private static Bitmap Smooth(Bitmap source)
    {
        var smoothed = new Bitmap(Math.Max(1, source.Width / 3), Math.Max(1, source.Height / 3), PixelFormat.Format32bppArgb);
        using var graphics = System.Drawing.Graphics.FromImage(smoothed);
        graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
        graphics.DrawImage(source, new Rectangle(0, 0, smoothed.Width, smoothed.Height));
        return smoothed;
    }
}

public sealed class OcrResult
{
    // As on Windows, only the engine makes results.
    internal OcrResult(IReadOnlyList<OcrLine> lines)
    {
        Lines = lines;
    }

    public IReadOnlyList<OcrLine> Lines { get; }
}

public sealed class OcrLine
{
    internal OcrLine(string text)
    {
        Text = text;
    }

    public string Text { get; }
}
