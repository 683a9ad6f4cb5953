/*
 * Stands in for System.WindowsRuntimeSystemExtensions.AsTask from System.Runtime.WindowsRuntime,
 * part of the WinRT OCR API surface; on Windows the Windows SDK contracts take its place.
 */
using System.Threading.Tasks;
using Windows.Foundation;

namespace System;

public static class WindowsRuntimeSystemExtensions
{
    public static Task<TResult> AsTask<TResult>(this IAsyncOperation<TResult> source)
    {
        // Every operation handed out by this library is a TaskOperation.
        return ((TaskOperation<TResult>)source).Task;
    }
}
