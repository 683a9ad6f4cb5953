/*
 * Holds one captured bitmap together with where and when it was taken, plus a pixel reader built
 * over it. Construction takes ownership of the bitmap. Disposing the frame disposes the reader
 * first and then the bitmap, and repeat calls do nothing.
 */
namespace GameAuto;
using System.Diagnostics;

internal sealed class CapturedGameFrame : IDisposable
{
    private bool _disposed;

    public CapturedGameFrame(
        string targetProcess,
        Rectangle clientBounds,
        DateTimeOffset capturedAt,
        TimeSpan captureDuration,
        Bitmap bitmap,
        TimeSpan? preparationDuration = null)
    {
        ArgumentNullException.ThrowIfNull(bitmap);
        TargetProcess = targetProcess;
        ClientBounds = clientBounds;
        CapturedAt = capturedAt;
        CaptureDuration = captureDuration;
        Bitmap = bitmap;
        // Unless the caller supplies a preparation time, it is measured as the time taken to build
        // the pixel reader.
        long preparationStartedAt = Stopwatch.GetTimestamp();
        Pixels = new BitmapPixelReader(bitmap);
        PreparationDuration = preparationDuration ??
            Stopwatch.GetElapsedTime(preparationStartedAt);
    }

    public string TargetProcess { get; }
    public Rectangle ClientBounds { get; }
    public DateTimeOffset CapturedAt { get; }
    public TimeSpan CaptureDuration { get; }
    public TimeSpan PreparationDuration { get; }
    /// <summary>
    /// Total time from capture start to a readable frame; for example, 12 ms of capture plus 3 ms
    /// of preparation gives 15 ms.
    /// </summary>
    public TimeSpan FrameReadyDuration =>
        CaptureDuration + PreparationDuration;
    public Bitmap Bitmap { get; }
    public BitmapPixelReader Pixels { get; }
    public Size Size => Bitmap.Size;

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        Pixels.Dispose();
        Bitmap.Dispose();
    }
}
