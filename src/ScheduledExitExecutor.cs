/*
 * Ends the selected process by asking its main window to close, waits up to five seconds, then
 * kills its whole process tree. ShutdownComputer runs shutdown.exe for an immediate power-off.
 */
using System.Diagnostics;

namespace GameAuto;

// Closes one process through its ordinary application message pump first. A
// bounded forced fallback keeps deadlined exits recoverable instead of waiting
// forever behind an unresponsive dialog.
internal static class ScheduledExitExecutor
{
    private static readonly TimeSpan GracefulExitTimeout = TimeSpan.FromSeconds(5);

    public static async Task<bool> CloseTargetAsync(
        ProcessSelection? selection,
        CancellationToken cancellationToken = default)
    {
        using var process = selection?.TryGetProcess();
        if (process is null || process.HasExited)
        {
            return false;
        }

        // CloseMainWindow returns false when there is no main window to send the close request to,
        // and the code then goes straight to killing the process.
        if (process.CloseMainWindow())
        {
            try
            {
                // A timeout is swallowed so that the kill below runs, while a cancellation
                // propagates to the caller.
                await process.WaitForExitAsync(cancellationToken).WaitAsync(GracefulExitTimeout, cancellationToken);
            }
            catch (TimeoutException)
            {
                // The fallback handles a window that ignores the polite close request.
            }
        }

        if (!process.HasExited)
        {
            process.Kill(entireProcessTree: true);
            await process.WaitForExitAsync(cancellationToken);
        }

        // Returns true whenever a running process was found, whichever path ended it.
        return true;
    }

    public static ProcessStartInfo CreateShutdownStartInfo() => new()
    {
        FileName = "shutdown.exe",
        Arguments = "/s /t 0",
        CreateNoWindow = true,
        UseShellExecute = false
    };

    public static void ShutdownComputer() => Process.Start(CreateShutdownStartInfo());
}
