/*
 * The main window's calibration part. Calibrate captures the picked game's client area, opens the
 * calibration form on it and stores what the form returns. With nothing calibrated yet, the
 * first-run step (before the form opens and before a run) applies the shared calibration that
 * best fits the game's client size. The accuracy tracker follows the saved regions per process and
 * size: the run feeds it what it sees and clicks, each stopped run counts as a confirmed exit, and
 * an eligible calibration is published to the library once per set of ratings.
 */
using System.Reflection;

namespace GameAuto;

internal sealed partial class Form1
{
    private CalibrationAccuracyTracker _accuracyTracker = null!;
    /// <summary>What the tracker was last synchronized with; a run's exit counts under it.</summary>
    private (string ProcessName, Size ClientSize)? _trackedCalibration;

    private void InitializeCalibration()
    {
        _accuracyTracker = new CalibrationAccuracyTracker();
        // The tracker locks its own state, so the loop thread may feed it directly.
        _automationService.CalibrationObservationAvailable += (_, observation) =>
            _accuracyTracker.Observe(observation.Awareness, observation.RespawnWindowVisible, observation.PartyInvitationVisible);
        _automationService.CalibrationActionAttempted += (_, regionId) => _accuracyTracker.MarkActionAttempt(regionId);
        btnCalibrate.Click += (_, _) => Calibrate();
    }

    private async void Calibrate()
    {
        var process = SelectedProcessText;
        if (process.Length == 0)
        {
            ShowCalibrationStatus("Pick the game process first.", FuturisticPalette.Danger);
            return;
        }

        // The screen copy takes whatever covers the game, so this window steps aside until the
        // game has repainted the area it covered.
        btnCalibrate.Enabled = false;
        Hide();
        await Task.Delay(400);
        CapturedGameFrame? frame;
        string failureReason;
        try
        {
            new ScreenCaptureService().TryCapture(process, out frame, out failureReason);
        }
        finally
        {
            Show();
            btnCalibrate.Enabled = true;
        }

        if (frame is null)
        {
            ShowCalibrationStatus(failureReason, FuturisticPalette.Danger);
            return;
        }

        using (frame)
        {
            var processName = ProcessSelection.Parse(process).ProcessName;
            var size = frame.Size;
            if (await ApplyFirstRunCalibrationAsync(processName, size) is { } firstRunMessage)
            {
                ShowCalibrationStatus(firstRunMessage, FuturisticPalette.Text);
            }

            using var form = new CombatCalibrationForm(
                frame.Bitmap,
                CombatAwarenessConfig.Load(),
                AutoSkillRotationConfig.Load(),
                AutoPotionConfig.Load(),
                AutoPartyInviteConfig.Load(),
                AutoRespawnConfig.Load(),
                _activationSession,
                _accuracyTracker.GetRatings(),
                processName,
                _activationController);
            if (form.ShowDialog(this) != DialogResult.OK)
            {
                return;
            }

            // The form works in screenshot pixels, so that size becomes the calibration size; the
            // skill slots, which the form does not edit, are brought to that size with it.
            using (UserConfigurationStore.DeferWrites())
            {
                CombatAwarenessConfig.SaveCalibration(
                    form.PlayerHpGauge, form.PlayerMpGauge, form.PlayerSpGauge, form.TargetHpGauge, form.PartyIndicator,
                    CombatAwarenessConfig.Load().ScaleToClient(size).SkillSlots, size, form.PartyMemberHpGauges, form.AttackButton);
                AutoPartyInviteConfig.Save(AutoPartyInviteConfig.Load().WithCalibration(
                    form.PartyApproveButton, form.PartyDeclineButton, size, form.PartyInvitationPresence));
                AutoRespawnConfig.Save(AutoRespawnConfig.Load().WithCalibration(
                    form.RespawnWindow, form.RespawnInPartyButton, form.LeaderButton, form.RespawnNotInPartyButton,
                    form.ReturnSpot, form.ReturnWaypoints, size, form.RespawnVisualDetection));
            }
            // Copied regions bring another player's measurements, not this computer's evidence.
            _accuracyTracker.ResetRegions(form.CopiedRegionIds);
            SynchronizeAccuracyTracker(processName, size);
            ShowCalibrationStatus($"Calibration saved for {size.Width}x{size.Height}.", FuturisticPalette.Success);
        }
    }

    /// <summary>The run's share: the first-run step and the tracker, for the game's current size.</summary>
    private void PrepareRunCalibration(string process)
    {
        // Without a client area the run itself reports why it cannot read the game.
        if (!WindowHelper.TryGetProcessClientBounds(process, out var bounds, out _))
        {
            _trackedCalibration = null;
            return;
        }

        var processName = ProcessSelection.Parse(process).ProcessName;
        // The start path is synchronous; the library calls run off the UI thread meanwhile.
        if (Task.Run(() => ApplyFirstRunCalibrationAsync(processName, bounds.Size)).GetAwaiter().GetResult() is { } message)
        {
            ShowCalibrationStatus(message, FuturisticPalette.Text);
        }

        SynchronizeAccuracyTracker(processName, bounds.Size);
    }

    /// <summary>Null when the step does not apply; otherwise what happened, for the status line.</summary>
    private static async Task<string?> ApplyFirstRunCalibrationAsync(string processName, Size clientSize)
    {
        if (!FirstRunCalibrationBootstrap.IsEligible(CombatAwarenessConfig.Load(), AutoRespawnConfig.Load(), AutoPartyInviteConfig.Load()))
        {
            return null;
        }

        var client = CalibrationLibraryClient.CreateDefault();
        try
        {
            var best = FirstRunCalibrationBootstrap.SelectBest(
                await client.BrowseAsync(null, CancellationToken.None), clientSize, processName);
            // Nothing fits yet: the step stays open for a later try, when the library may have one.
            if (best is null)
            {
                return null;
            }

            var count = FirstRunCalibrationApplicator.Apply(await client.GetAsync(best.Id, CancellationToken.None), clientSize);
            FirstRunCalibrationBootstrap.MarkCompleted();
            return $"First run: {count} shared regions applied from \"{best.Name}\".";
        }
        catch (Exception exception) when (exception is InvalidOperationException or CalibrationLibraryContractException)
        {
            return "First-run calibration postponed: " + exception.Message;
        }
        finally
        {
            (client as IDisposable)?.Dispose();
        }
    }

    private void SynchronizeAccuracyTracker(string processName, Size clientSize)
    {
        _trackedCalibration = (processName, clientSize);
        _accuracyTracker.Synchronize(processName, clientSize, SavedRegions(clientSize));
    }

    /// <summary>A stopped run counts as a confirmed exit; then an eligible calibration is published.</summary>
    private async void RecordRunExit()
    {
        if (_trackedCalibration is not var (processName, size))
        {
            return;
        }

        _accuracyTracker.RecordConfirmedExit(processName, size, SavedRegions(size));
        if (!_accuracyTracker.IsEligibleForAutomaticUpload ||
            _accuracyTracker.WasUploadedAtCurrentRatings() ||
            !_activationSession.TryGetCalibrationAccessToken(out var accessToken))
        {
            return;
        }

        var client = CalibrationLibraryClient.CreateDefault();
        try
        {
            await client.PublishAutomaticAsync(
                new CalibrationLibrarySubmission
                {
                    Name = $"{processName} {size.Width}x{size.Height} (automatic)",
                    Description = "Published automatically after its local accuracy was confirmed.",
                    SourceClientWidth = size.Width,
                    SourceClientHeight = size.Height,
                    CreatedWithVersion = (Assembly.GetExecutingAssembly().GetName().Version ?? new Version(1, 0, 0)).ToString(3),
                    ProcessName = processName,
                    Regions = SavedRegions(size, _accuracyTracker.GetRatings()),
                },
                accessToken,
                CancellationToken.None);
            _accuracyTracker.MarkUploaded();
        }
        catch (Exception exception) when (exception is InvalidOperationException or NotSupportedException)
        {
            // Not marked uploaded, so the next eligible exit tries again.
        }
        finally
        {
            (client as IDisposable)?.Dispose();
        }
    }

    /// <summary>The saved regions as they fall on a client of this size.</summary>
    private static IReadOnlyList<SharedCalibrationRegion> SavedRegions(Size clientSize, IReadOnlyDictionary<string, decimal>? ratings = null) =>
        CalibrationRegionSnapshotFactory.Create(
            CombatAwarenessConfig.Load().ScaleToClient(clientSize),
            AutoPartyInviteConfig.Load().ScaleToClient(clientSize),
            AutoRespawnConfig.Load().ScaleToClient(clientSize),
            ratings);

    private void ShowCalibrationStatus(string message, Color color)
    {
        lblCalibrationStatus.ForeColor = color;
        lblCalibrationStatus.Text = message;
    }
}
