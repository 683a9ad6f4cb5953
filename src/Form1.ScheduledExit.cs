/*
 * The main window's scheduled-exit group: on/off, the date and time, and "shut down the computer",
 * kept in ScheduledExitConfig. A one-second timer asks ScheduledExitTrigger whether the time has
 * come; when it has, the run stops, the game in the process picker is closed, and the computer is
 * shut down when asked.
 */
namespace GameAuto;

internal sealed partial class Form1
{
    private readonly ScheduledExitTrigger _exitTrigger = new();
    private ScheduledExitConfig _exitConfig = null!;

    private void InitializeScheduledExit()
    {
        _exitConfig = ScheduledExitConfig.Load();
        chkScheduledExit.Checked = _exitConfig.Enabled;
        dtpExitTime.Value = _exitConfig.ScheduledTime.LocalDateTime;
        chkShutdownPc.Checked = _exitConfig.ShutdownComputer;
        // Joined after the controls are filled, so that showing the saved schedule does not save it.
        chkScheduledExit.CheckedChanged += (_, _) => SaveScheduledExit();
        dtpExitTime.ValueChanged += (_, _) => SaveScheduledExit();
        chkShutdownPc.CheckedChanged += (_, _) => SaveScheduledExit();
        scheduleTimer.Tick += async (_, _) =>
        {
            if (_exitTrigger.TryTrigger(_exitConfig, DateTimeOffset.Now))
            {
                await RunScheduledExitAsync();
            }
        };
        scheduleTimer.Start();
    }

    private void SaveScheduledExit()
    {
        _exitConfig = new ScheduledExitConfig(
            chkScheduledExit.Checked,
            ScheduledExitConfig.FromLocalDateTime(dtpExitTime.Value),
            chkShutdownPc.Checked);
        _exitConfig.Save();
        _exitTrigger.Rearm();
    }

    private async Task RunScheduledExitAsync()
    {
        var config = _exitConfig;
        // Turned off before anything else: a saved schedule still on with its time past would fire
        // again at the next start, and after a shutdown that start is the next boot.
        chkScheduledExit.Checked = false;
        if (IsRunActive)
        {
            StopRun();
        }

        var closed = await ScheduledExitExecutor.CloseTargetAsync(ProcessSelection.Parse(SelectedProcessText));
        lblScheduledExitStatus.Text = closed
            ? $"Closed the game at {DateTime.Now:HH:mm}."
            : "The game process in the picker was not found.";
        if (config.ShutdownComputer)
        {
            ScheduledExitExecutor.ShutdownComputer();
        }
    }
}
