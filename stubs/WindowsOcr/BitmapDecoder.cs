/*
 * Stands in for the WinRT imaging types the OCR callers use (Windows.Graphics.Imaging:
 * BitmapDecoder, SoftwareBitmap, BitmapPixelFormat, BitmapAlphaMode); on Windows the Windows SDK
 * contracts take its place. Decoding is done by System.Drawing, and a SoftwareBitmap just holds
 * the decoded System.Drawing bitmap.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Graphics.Imaging;

public enum BitmapPixelFormat
{
    Bgra8,
}

public enum BitmapAlphaMode
{
    Premultiplied,
}

public sealed class BitmapDecoder
{
    // The encoded bytes are copied so that decoding does not depend on the caller's stream
    // staying open or positioned.
    private readonly byte[] _encoded;

    private BitmapDecoder(byte[] encoded)
    {
        _encoded = encoded;
    }

    public static IAsyncOperation<BitmapDecoder> CreateAsync(IRandomAccessStream stream)
    {
        var source = RandomAccessStreamAdapter.Unwrap(stream);
        using var copy = new MemoryStream();
        source.CopyTo(copy);
        return new TaskOperation<BitmapDecoder>(Task.FromResult(new BitmapDecoder(copy.ToArray())));
    }

    public IAsyncOperation<SoftwareBitmap> GetSoftwareBitmapAsync(BitmapPixelFormat pixelFormat, BitmapAlphaMode alphaMode)
    {
        return new TaskOperation<SoftwareBitmap>(Task.Run(() => Decode(pixelFormat, alphaMode)));
    }

    private SoftwareBitmap Decode(BitmapPixelFormat pixelFormat, BitmapAlphaMode alphaMode)
    {
        // Bgra8 with premultiplied alpha is the only combination the enums offer; GDI+ calls it
        // 32bpp PArgb.
        _ = pixelFormat;
        _ = alphaMode;
        using var encoded = new MemoryStream(_encoded);
        using var image = Image.FromStream(encoded);
        var bitmap = new Bitmap(image.Width, image.Height, PixelFormat.Format32bppPArgb);
        using (var graphics = System.Drawing.Graphics.FromImage(bitmap))
        {
            graphics.DrawImage(image, new Rectangle(0, 0, image.Width, image.Height));
        }

        return new SoftwareBitmap(bitmap);
    }
}

public sealed class SoftwareBitmap : IDisposable
{
    internal SoftwareBitmap(Bitmap bitmap)
    {
        Bitmap = bitmap;
    }

    internal Bitmap Bitmap { get; }

    public void Dispose()
    {
        Bitmap.Dispose();
    }
}
