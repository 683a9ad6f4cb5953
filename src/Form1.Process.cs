/*
 * The main window's game-process picker: an editable list of the running processes that own a
 * visible window, shown as "name.exe - PID n", with Refresh. Its text, picked or typed, is the
 * target process that the settings saves, the run and the character name pass on.
 */
using System.Diagnostics;

namespace GameAuto;

internal sealed partial class Form1
{
    internal string SelectedProcessText => cboProcess.Text.Trim();

    private void InitializeProcessPicker()
    {
        btnRefreshProcesses.Click += (_, _) => RefreshProcesses();
        RefreshProcesses();
    }

    private void RefreshProcesses()
    {
        // Process.MainWindowHandle is always zero under Mono, so window ownership comes from the
        // window list itself.
        var withWindows = WindowHelper.ProcessIdsWithVisibleWindows();
        var selections = new List<ProcessSelection>();
        foreach (var process in Process.GetProcesses())
        {
            using (process)
            {
                if (withWindows.Contains(process.Id))
                {
                    selections.Add(ProcessSelection.FromProcess(process));
                }
            }
        }

        // The typed or picked text outlives the refill, so a refresh never loses the choice.
        var text = cboProcess.Text;
        cboProcess.BeginUpdate();
        cboProcess.Items.Clear();
        cboProcess.Items.AddRange(selections.OrderBy(selection => selection.DisplayText, StringComparer.OrdinalIgnoreCase).ToArray<object>());
        cboProcess.EndUpdate();
        cboProcess.Text = text;
    }
}
