/*
 * Stands in for the WinRT OCR engine (Windows.Media.Ocr: OcrEngine, OcrResult, OcrLine); on Windows
 * the Windows SDK contracts take its place. Recognition runs Debian's `tesseract` on the image and
 * returns one line per non-blank line of its output.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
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
            bitmap.Bitmap.Save(imagePath, ImageFormat.Png);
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
