/*
 * The main window's run part: Start/Stop with its status line, and the one start path that the
 * button, the tray menu and the start/stop hotkey share. A run needs an activated session; it
 * saves the settings, validates them and starts the automation on the picked process, then hides
 * this window behind the compact live window, which the service's events keep current. Stop (here,
 * in the live window or in the tray) and an "Error:" status end the run and bring this window back.
 */
namespace GameAuto;

internal sealed partial class Form1
{
    private AutoSkillService _automationService = null!;
    private LiveRunStateForm? _liveRunForm;

    internal bool IsRunActive => _liveRunForm is not null;

    internal static string FormatDashboardPlayerStats(AutomationDashboardSnapshot snapshot) =>
        $"HP {snapshot.PlayerHp}   MP {snapshot.PlayerMp}   SP {snapshot.PlayerSp}";

    internal void ToggleRun()
    {
        if (IsRunActive)
        {
            StopRun();
        }
        else
        {
            StartRun();
        }
    }

    internal void StartRun()
    {
        // A stop that is still winding down would make the service ignore this start.
        if (IsRunActive || _automationService.IsRunning)
        {
            return;
        }

        if (!_activationSession.IsActivated)
        {
            ShowRunStatus("Not activated: enter your activation code in the Activation group before starting.", FuturisticPalette.Danger);
            return;
        }

        var process = SelectedProcessText;
        if (process.Length == 0)
        {
            ShowRunStatus("Pick the game process first.", FuturisticPalette.Danger);
            return;
        }

        if (!SaveSettings())
        {
            ShowRunStatus("Not started: " + lblSettingsStatus.Text, FuturisticPalette.Danger);
            return;
        }

        var skill = AutoSkillRotationConfig.Load();
        var potion = AutoPotionConfig.Load();
        var respawn = AutoRespawnConfig.Load();
        var invite = AutoPartyInviteConfig.Load();
        var awareness = CombatAwarenessConfig.Load();
        if (!AutomationConfigurationValidator.TryValidate(skill, potion, respawn, awareness, out var error))
        {
            ShowRunStatus(error, FuturisticPalette.Danger);
            return;
        }

        _activationSession.DemandActivated();
        _automationService.Start(skill, process, true, potion, respawn, invite, awareness);
        _liveRunForm = new LiveRunStateForm();
        _liveRunForm.StopRequested += (_, _) => StopRun();
        _liveRunForm.MoveToTrayRequested += (_, _) => _liveRunForm?.Hide();
        _liveRunForm.Show();
        trayStartStopMenuItem.Text = btnStartStop.Text = "Stop";
        // The run pauses while Game Auto has the focus or the pointer, so this window steps aside.
        Hide();
    }

    internal void StopRun()
    {
        _automationService.Stop();
        EndRunInUi();
    }

    private void InitializeRun()
    {
        _automationService = new AutoSkillService();
        _automationService.StatusChanged += (_, status) => OnUiThread(() => OnRunStatus(status));
        _automationService.DashboardChanged += (_, snapshot) => OnUiThread(() => _liveRunForm?.ApplySnapshot(snapshot));
        btnStartStop.Click += (_, _) => ToggleRun();
        trayStartStopMenuItem.Click += (_, _) => ToggleRun();
        FormClosing += (_, _) =>
        {
            _automationService.Stop();
            _liveRunForm?.CloseForAutomationStop();
            _liveRunForm = null;
        };
        Disposed += (_, _) => _automationService.Dispose();
        ShowRunStatus("Stopped.", FuturisticPalette.TextMuted);
    }

    /// <summary>During a run the live window stands for Game Auto; false when there is none.</summary>
    private bool ShowLiveRunWindow()
    {
        if (_liveRunForm is null)
        {
            return false;
        }

        // Minimizing sent it to the tray; it comes back as it was.
        _liveRunForm.WindowState = FormWindowState.Normal;
        _liveRunForm.Show();
        return true;
    }

    private void OnRunStatus(string status)
    {
        // A tick that was still running when the run ended may report after it: that is stale.
        if (!IsRunActive)
        {
            return;
        }

        if (status.StartsWith("Error:", StringComparison.Ordinal))
        {
            // The service has already ended the run by itself.
            EndRunInUi();
            ShowRunStatus(status, FuturisticPalette.Danger);
            return;
        }

        _liveRunForm?.UpdateStatus(status);
        ShowRunStatus(status, FuturisticPalette.Success);
    }

    private void EndRunInUi()
    {
        _liveRunForm?.CloseForAutomationStop();
        _liveRunForm = null;
        trayStartStopMenuItem.Text = btnStartStop.Text = "Start";
        ShowRunStatus("Stopped.", FuturisticPalette.TextMuted);
        RestoreAfterSecondInstanceLaunch();
    }

    private void ShowRunStatus(string message, Color color)
    {
        lblRunStatus.ForeColor = color;
        lblRunStatus.Text = message;
    }

    /// <summary>The service reports from its loop thread; a window already gone drops the report.</summary>
    private void OnUiThread(Action action)
    {
        try
        {
            if (!IsDisposed && IsHandleCreated)
            {
                BeginInvoke(action);
            }
        }
        catch (InvalidOperationException)
        {
        }
    }
}
