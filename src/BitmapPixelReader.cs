/*
 * Copies a bitmap's raw pixel bytes once into a managed array, so that many later GetPixel calls
 * read plain memory instead of going through GDI+ for each pixel. The constructor locks, copies
 * and unlocks the bitmap before it returns, and the reader keeps only the byte array. Dispose only
 * sets a flag so that later reads throw.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace GameAuto;

/// <summary>Read-only cached access to a captured screenshot for repeated gauge sampling.</summary>
internal sealed class BitmapPixelReader : IDisposable
{
    private readonly byte[] _pixels;
    private readonly int _stride;
    private readonly int _bytesPerPixel;
    private bool _disposed;

    public BitmapPixelReader(Bitmap bitmap)
    {
        Rectangle area = new(0, 0, bitmap.Width, bitmap.Height);
        BitmapData data = bitmap.LockBits(area, ImageLockMode.ReadOnly, bitmap.PixelFormat);

        try
        {
            // Row length in bytes, padding included; rows are addressed by this value, not by
            // width times pixel size.
            _stride = Math.Abs(data.Stride);
            _bytesPerPixel = Image.GetPixelFormatSize(bitmap.PixelFormat) / 8;
            _pixels = new byte[_stride * bitmap.Height];
            Marshal.Copy(data.Scan0, _pixels, 0, _pixels.Length);
        }
        finally
        {
            bitmap.UnlockBits(data);
        }
    }

    public Color GetPixel(int x, int y)
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(nameof(BitmapPixelReader));
        }

        // Example: with stride 7680 and 4 bytes per pixel, pixel (10, 2) starts at 2*7680 + 10*4 =
        // 15400.
        int offset = y * _stride + x * _bytesPerPixel;
        // Bytes are read in blue, green, red order, which is the GDI+ 24- and 32-bit layout; any
        // alpha byte is ignored and the returned color is opaque.
        byte blue = _pixels[offset];
        byte green = _pixels[offset + 1];
        byte red = _pixels[offset + 2];
        return Color.FromArgb(red, green, blue);
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // BitmapData instances and UnlockBits calls end within the constructor's try/finally.
        _disposed = true;
    }
}
