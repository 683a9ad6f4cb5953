/*
 * Finds the game's window and answers the window questions the automation loop asks: where the
 * game's client area is on screen, and whether the game or Game Auto itself is in the foreground
 * or under the pointer. A target is "name", "name.exe" or ProcessSelection's "name.exe - PID n".
 * The loop and the dispatcher call these without a try/catch, so none of them throws: a failure
 * gives false and a reason.
 */
using System.Diagnostics;
using GameAuto;

namespace GameAutoSkill;

internal static class WindowHelper
{
    public static bool TryGetProcessClientBounds(
        string targetProcess,
        out Rectangle screenBounds,
        out string failureReason)
    {
        screenBounds = Rectangle.Empty;
        try
        {
            var processIds = FindProcessIds(targetProcess);
            if (processIds.Count == 0)
            {
                failureReason = $"'{targetProcess}' is not running.";
                return false;
            }

            // The first visible window in Z order that is not minimized stands for the game, as a
            // minimized window has no client area to read.
            var sawMinimized = false;
            foreach (var window in VisibleWindows())
            {
                if (!processIds.Contains(window.ProcessId))
                {
                    continue;
                }

                if (User32.IsIconic(window.Handle))
                {
                    sawMinimized = true;
                    continue;
                }

                var origin = new User32.NativePoint();
                if (User32.GetClientRect(window.Handle, out var client) &&
                    client.Right > 0 && client.Bottom > 0 &&
                    User32.ClientToScreen(window.Handle, ref origin))
                {
                    screenBounds = new Rectangle(origin.X, origin.Y, client.Right, client.Bottom);
                    failureReason = string.Empty;
                    return true;
                }
            }

            failureReason = sawMinimized
                ? $"The '{targetProcess}' window is minimized."
                : $"'{targetProcess}' has no visible window.";
            return false;
        }
        catch (Exception exception)
        {
            failureReason = $"The '{targetProcess}' window could not be read: {exception.Message}";
            return false;
        }
    }

    public static bool IsProcessInForeground(string targetProcess)
    {
        try
        {
            return FindProcessIds(targetProcess).Contains(ForegroundProcessId());
        }
        catch (Exception)
        {
            return false;
        }
    }

    public static bool IsCurrentProcessInForeground()
    {
        try
        {
            return ForegroundProcessId() == CurrentProcessId;
        }
        catch (Exception)
        {
            return false;
        }
    }

    public static bool IsCursorOverCurrentProcessWindow()
    {
        try
        {
            if (!User32.GetCursorPos(out var cursor))
            {
                return false;
            }

            // WindowFromPoint gives the innermost control; its root is the top-level window.
            var window = User32.GetAncestor(User32.WindowFromPoint(cursor), User32.GetAncestorRoot);
            return window != IntPtr.Zero &&
                   User32.IsWindowVisible(window) &&
                   ProcessIdOf(window) == CurrentProcessId;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// The ids of processes that own a visible top-level window. Process.MainWindowHandle can't
    /// tell this under Mono (it is always zero there), so the process picker asks here.
    /// </summary>
    public static HashSet<int> ProcessIdsWithVisibleWindows()
    {
        try
        {
            return [.. VisibleWindows().Select(window => window.ProcessId)];
        }
        catch (Exception)
        {
            return [];
        }
    }

    /// <summary>
    /// The ids of the processes a target names: the one PID it carries (if that process still
    /// runs under the same name), or every process of that name. Empty when none runs.
    /// </summary>
    public static HashSet<int> FindProcessIds(string targetProcess)
    {
        var selection = ProcessSelection.Parse(targetProcess);
        if (selection.ProcessId is not null)
        {
            using var process = selection.TryGetProcess();
            return process is null ? [] : [process.Id];
        }

        if (selection.ProcessName.Length == 0)
        {
            return [];
        }

        var processes = Process.GetProcessesByName(selection.ProcessName);
        var ids = processes.Select(process => process.Id).ToHashSet();
        foreach (var process in processes)
        {
            process.Dispose();
        }

        return ids;
    }

    private static int CurrentProcessId { get; } = Process.GetCurrentProcess().Id;

    private static int ForegroundProcessId()
    {
        var window = User32.GetForegroundWindow();
        return window == IntPtr.Zero ? 0 : ProcessIdOf(window);
    }

    private static int ProcessIdOf(IntPtr window)
    {
        User32.GetWindowThreadProcessId(window, out var processId);
        return (int)processId;
    }

    private static List<(IntPtr Handle, int ProcessId)> VisibleWindows()
    {
        var windows = new List<(IntPtr Handle, int ProcessId)>();
        User32.EnumWindows(
            (handle, _) =>
            {
                if (User32.IsWindowVisible(handle))
                {
                    windows.Add((handle, ProcessIdOf(handle)));
                }

                return true;
            },
            IntPtr.Zero);
        return windows;
    }
}
