/*
 * Stands in for the WinRT stream interface (Windows.Storage.Streams.IRandomAccessStream) as the
 * OCR callers use it: only named, passed to BitmapDecoder and disposed. On Windows the Windows SDK
 * contracts take its place.
 */
using System;

namespace Windows.Storage.Streams;

public interface IRandomAccessStream : IDisposable
{
}
