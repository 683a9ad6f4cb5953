/*
 * Stands in for the WinRT asynchronous operation interface (Windows.Foundation.IAsyncOperation<T>);
 * on Windows the Windows SDK contracts take its place. Callers only turn it into a Task with
 * AsTask, so here it simply wraps one.
 */
using System.Threading.Tasks;

namespace Windows.Foundation;

public interface IAsyncOperation<TResult>
{
}

internal sealed class TaskOperation<TResult>(Task<TResult> task) : IAsyncOperation<TResult>
{
    public Task<TResult> Task { get; } = task;
}
