/*
 * Captures the selected process's client area into a new 24-bit bitmap and wraps it with timing
 * data. TryCapture returns false with the helper's reason when the client bounds can't be found. A
 * failure during the screen copy itself disposes the bitmap and rethrows instead of returning
 * false. On success the caller owns the returned frame and must dispose it.
 */
namespace GameAuto;

internal interface IScreenCaptureService
{
    bool TryCapture(
        string targetProcess,
        out CapturedGameFrame? frame,
        out string failureReason);
}

internal sealed class ScreenCaptureService(TimeProvider? timeProvider = null)
    : IScreenCaptureService
{
    /// <summary>
    /// Injectable clock, used only for the timestamps taken before and after the copy.
    /// </summary>
    private readonly TimeProvider _timeProvider = timeProvider ?? TimeProvider.System;

    public bool TryCapture(
        string targetProcess,
        out CapturedGameFrame? frame,
        out string failureReason)
    {
        frame = null;
        if (!WindowHelper.TryGetProcessClientBounds(
                targetProcess,
                out Rectangle bounds,
                out failureReason))
        {
            return false;
        }

        DateTimeOffset before = _timeProvider.GetUtcNow();
        Bitmap capture = new(
            bounds.Width,
            bounds.Height,
            System.Drawing.Imaging.PixelFormat.Format24bppRgb);
        try
        {
            using Graphics graphics = Graphics.FromImage(capture);
            graphics.CopyFromScreen(
                bounds.Left,
                bounds.Top,
                0,
                0,
                capture.Size,
                CopyPixelOperation.SourceCopy);

            // The frame is stamped with the time after the copy, and its capture duration spans
            // both bitmap allocation and CopyFromScreen.
            DateTimeOffset after = _timeProvider.GetUtcNow();
            frame = new CapturedGameFrame(
                targetProcess,
                bounds,
                after,
                after - before,
                capture);
            failureReason = string.Empty;
            return true;
        }
        catch
        {
            capture.Dispose();
            throw;
        }
    }
}
