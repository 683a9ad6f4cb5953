/*
 * Identifies a target process by name and optional PID, and converts between that and the text
 * shown in a picker: DisplayText formats it, Parse reads it back, and TryGetProcess resolves it to
 * a live Process. TryGetProcess tries the PID first and falls back to the name. Names are kept
 * without an .exe suffix, matching Process.ProcessName.
 */
using System.Diagnostics;

namespace GameAuto;

internal sealed class ProcessSelection
{
    public ProcessSelection(string processName, int? processId = null, string? windowTitle = null)
    {
        ProcessName = processName;
        ProcessId = processId;
        WindowTitle = windowTitle ?? string.Empty;
    }

    public string ProcessName { get; }

    public int? ProcessId { get; }

    public string WindowTitle { get; }

    public string DisplayText => ProcessId is { } processId
        ? $"{ProcessName}.exe - PID {processId}"
        : ProcessName;

    public override string ToString()
    {
        return DisplayText;
    }

    public static ProcessSelection FromProcess(Process process)
    {
        return new ProcessSelection(
            process.ProcessName,
            process.Id,
            SafeRead(() => process.MainWindowTitle));
    }

    public static ProcessSelection Parse(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return new ProcessSelection(string.Empty);
        }

        var text = value.Trim();
        // The last "PID " marker is used. For example, "notepad.exe - PID 1234" gives pidText
        // "1234" and the name part "notepad.exe -", which is trimmed and normalized to "notepad".
        var pidMarkerIndex = text.LastIndexOf("PID ", StringComparison.OrdinalIgnoreCase);
        if (pidMarkerIndex < 0)
        {
            return new ProcessSelection(NormalizeProcessName(text));
        }

        var pidText = text[(pidMarkerIndex + "PID ".Length)..].Trim();
        // A marker without a number, such as "tool PID x", keeps the whole text as the name.
        if (!int.TryParse(pidText, out var processId))
        {
            return new ProcessSelection(NormalizeProcessName(text));
        }

        var processName = text[..pidMarkerIndex].Trim().TrimEnd('-', '|').Trim();
        return new ProcessSelection(NormalizeProcessName(processName), processId);
    }

    public Process? TryGetProcess()
    {
        if (ProcessId is { } processId)
        {
            try
            {
                var process = Process.GetProcessById(processId);
                // PIDs are reused by the OS, so the process name must also match unless none was
                // stored. On a mismatch the handle is disposed and the name lookup below is tried.
                if (string.IsNullOrWhiteSpace(ProcessName) ||
                    string.Equals(process.ProcessName, ProcessName, StringComparison.OrdinalIgnoreCase))
                {
                    return process;
                }

                process.Dispose();
            }
            catch
            {
                // If the PID lookup throws, for example because the process has exited, the name
                // lookup below is tried, so a restarted target is still found.
            }
        }

        if (string.IsNullOrWhiteSpace(ProcessName))
        {
            return null;
        }

        return Process.GetProcessesByName(ProcessName).FirstOrDefault();
    }

    private static string NormalizeProcessName(string value)
    {
        var normalized = value.Trim();
        return normalized.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
            ? normalized[..^4]
            : normalized;
    }

    private static string SafeRead(Func<string> read)
    {
        try
        {
            return read();
        }
        catch
        {
            return string.Empty;
        }
    }
}
