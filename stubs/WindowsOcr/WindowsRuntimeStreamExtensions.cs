/*
 * Stands in for System.IO.WindowsRuntimeStreamExtensions.AsRandomAccessStream from
 * System.Runtime.WindowsRuntime, part of the WinRT OCR API surface; on Windows the Windows SDK
 * contracts take its place. The returned stream just wraps the .NET stream for BitmapDecoder.
 */
using Windows.Storage.Streams;

namespace System.IO;

public static class WindowsRuntimeStreamExtensions
{
    public static IRandomAccessStream AsRandomAccessStream(this Stream stream)
    {
        return new RandomAccessStreamAdapter(stream);
    }
}

internal sealed class RandomAccessStreamAdapter(Stream stream) : IRandomAccessStream
{
    private readonly Stream _stream = stream;

    // Every IRandomAccessStream handed out by this library is an adapter.
    internal static Stream Unwrap(IRandomAccessStream stream) => ((RandomAccessStreamAdapter)stream)._stream;

    // The caller owns the wrapped stream through this adapter, so disposing one disposes both.
    public void Dispose()
    {
        _stream.Dispose();
    }
}
