/*
 * Runs one background automation loop that reads frames captured from the game window and sends
 * keys and clicks to the game through an input dispatcher. Start launches RunAsync on a 10 ms
 * periodic timer. Each tick first pauses if this helper's own window has the pointer or focus, or
 * if the target process is not in the foreground. It then optionally captures one shared frame,
 * builds a combat awareness snapshot from it, and works through a fixed order: death, emergency,
 * auto respawn, potions, the post-respawn return route, party invites, buffs, targeting and the
 * skill rotation. Loop locals hold the per-run combat state, while instance fields hold throttle
 * timestamps that ResetRuntimeCooldowns clears on every start. A CombatWorkflowStateMachine gates
 * which input kinds are allowed, and an AutomationHealthMonitor defers features whose reads fail
 * or throw.
 */
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Drawing;
using System.Windows.Forms;

namespace GameAuto;

/// <summary>
/// Runs at most one automation session at a time. A non-null _cancellationTokenSource is what marks
/// a session as active, and it is guarded by _syncRoot together with _automationTask. Dispose only
/// calls Stop, so it returns before the loop has actually finished.
/// </summary>
internal sealed class AutoSkillService : IDisposable
{
    /// <summary>
    /// The loop wakes every 10 ms. The other intervals below are compared against stored timestamps
    /// rather than awaited, so any interval shorter than this tick effectively rounds up to the
    /// next tick.
    /// </summary>
    private const int CombatLoopTickMilliseconds = 10;
    private const int CombatStateCheckIntervalMilliseconds = 50;
    /// <summary>
    /// Serves three purposes. It is the delay between an attack input and the follow-up target
    /// read. It is the minimum gap before the next combat step after an attack. It is also the
    /// lower bound of GetTargetAcquireDelay.
    /// </summary>
    private const int TargetCheckAfterAttackMilliseconds = 40;
    /// <summary>
    /// Upper cap for the configured target-acquire delay. Together with
    /// TargetCheckAfterAttackMilliseconds, it confines that delay to the range 40–80 ms.
    /// </summary>
    private const int TargetAcquireRetryMilliseconds = 80;
    /// <summary>
    /// Once a target has been reported missing for this long after the first acquire input,
    /// ShouldActivateOptimisticTargetLease lets the loop assume a target anyway.
    /// </summary>
    private const int TargetAcquisitionGraceMilliseconds = 220;
    /// <summary>
    /// For this long after the lease starts, ApplyOptimisticTargetLease turns "no target" readings
    /// into "has target", so the skill rotation is not interrupted by detector misses.
    /// </summary>
    private const int OptimisticTargetLeaseMilliseconds = 1500;
    private const int PartyInviteCheckIntervalMilliseconds = 250;
    /// <summary>
    /// General 50 ms back-off used after utility actions and after most failed dispatches, so a
    /// failing step is retried a few ticks later instead of on every tick.
    /// </summary>
    private const int ShortUtilityActionPauseMilliseconds = 50;
    /// <summary>
    /// Minimum spacing between buff casts. GetNextBuffCastAt only ever lengthens the spacing with a
    /// rule's cast delay and never shortens it below this value.
    /// </summary>
    private const int BuffCastRecoveryMilliseconds = 1750;
    /// <summary>
    /// Delay after the post-respawn Esc reset before combat resumes, or before the first respawn
    /// buff when buffs are configured.
    /// </summary>
    private const int PostRespawnTargetResetMilliseconds = 250;
    /// <summary>
    /// Wait after pressing the map key before the route stage acts on the map.
    /// </summary>
    private const int PostRespawnMapOpenMilliseconds = 500;
    private const int PostRespawnMapCloseMilliseconds = 250;
    private const int PostRespawnMarkerConfirmationMilliseconds = 50;
    private const int EmergencyMovementHoldMilliseconds = 400;
    /// <summary>
    /// Delay before entering the emergency state when no target was seen recently.
    /// UpdateEmergencyEntrySchedule switches to the longer post-combat clearance if a target was
    /// seen within the recent-combat window.
    /// </summary>
    private const int EmergencyNoTargetConfirmationMilliseconds = 500;
    private const int EmergencyPostCombatClearanceMilliseconds = 2000;
    private const int EmergencyRecentCombatWindowMilliseconds = 2000;
    /// <summary>
    /// Dashboard snapshots are published at most once per this interval. The action text from a
    /// PublishDashboard call is kept for DashboardActionHoldMilliseconds before the dashboard falls
    /// back to a generic waiting text.
    /// </summary>
    private const int DashboardRefreshIntervalMilliseconds = 250;
    private const int DashboardActionHoldMilliseconds = 500;
    private const int NetworkConnectionCheckIntervalMilliseconds = 1000;
    /// <summary>
    /// Number of consecutive "no target" readings needed after a target was seen before
    /// AcceptOptimisticTargetObservation accepts that the target is lost.
    /// </summary>
    private const int ConfirmedTargetLossSampleCount = 2;
    private const int SupportScanIntervalMilliseconds = 50;
    /// <summary>
    /// Key in the user configuration store under which remembered buff cast times are saved, so
    /// buffs still active are not recast after a restart.
    /// </summary>
    private const string BuffLastUseStoreKey = "AutoSkill.BuffLastUses";
    /// <summary>
    /// These feature names are keys into the health monitor, and they also appear in the status
    /// text of ReportUtilityWarning.
    /// </summary>
    private const string ScreenCaptureFeature = "Screen capture";
    private const string CombatAwarenessFeature = "Combat awareness";
    private const string AutoRespawnFeature = "Auto respawn";
    private const string PartyInviteFeature = "Party invite";
    private const string AutoPotionFeature = "Auto potion";
    private const string AutoPotionStatsFeature = "Auto potion stats";
    private const string FrameFreshnessFeature = "Frame freshness";

    /// <summary>
    /// Runtime record for one configured buff. NextUse starts from the remembered last cast.
    /// CastBuff moves it forward by the rule's duration, and ClearBuffCooldownsAfterDeath sets it
    /// back to MinValue so that every buff is due again.
    /// </summary>
    internal sealed class BuffRuntimeState
    {
        public BuffRuntimeState(BuffRule rule, string signature, DateTimeOffset nextUse)
        {
            Rule = rule;
            Signature = signature;
            NextUse = nextUse;
        }

        public BuffRule Rule { get; }
        /// <summary>
        /// Built by GetBuffSignature from the key and the duration, so two rules with the same key
        /// and duration share one remembered cast time.
        /// </summary>
        public string Signature { get; }
        /// <summary>
        /// Compared with the current time by IsBuffIntervalComplete; any moment at or after this
        /// value means the buff is due.
        /// </summary>
        public DateTimeOffset NextUse { get; set; }
    }

    /// <summary>
    /// Stages of the walk back to the hunting spot after a respawn, advanced by the switch in
    /// RunAsync. Any value other than None holds combat through
    /// ShouldPauseCombatForPostRespawnReturn until the Complete stage resets the target and returns
    /// to None.
    /// </summary>
    internal enum PostRespawnReturnStage
    {
        None,
        /// <summary>
        /// Presses the mount key, then opens the map 250 ms later.
        /// </summary>
        Mount,
        OpenMap,
        /// <summary>
        /// Waits for a frame captured after the last map key press, so that a frame taken before
        /// the map opened is not read as the open map.
        /// </summary>
        WaitForMapFrame,
        /// <summary>
        /// Only used when marker arrival validation is configured. It looks for the player marker
        /// inside the current route target and waits for the arrival tracker to confirm it.
        /// </summary>
        CheckArrival,
        /// <summary>
        /// Presses the map key again to close the map, then advances the route to the next target
        /// or finishes it.
        /// </summary>
        CloseMapAfterArrival,
        /// <summary>
        /// Clicks the centre of the current route target on the open map.
        /// </summary>
        ClickSpot,
        /// <summary>
        /// After the move interval, loops back to OpenMap so that the next arrival check works on a
        /// freshly opened map.
        /// </summary>
        WaitForNextCommand,
        /// <summary>
        /// Sends the Esc target reset. The stage stays Complete until that key is dispatched, and
        /// then becomes None.
        /// </summary>
        Complete
    }

    /// <summary>
    /// The dependencies below are injected so that capture, frame reading, input and time can be
    /// replaced. The time provider also drives the PeriodicTimer.
    /// </summary>
    private readonly IScreenCaptureService _screenCaptureService;
    private readonly IGameStateProvider _gameStateProvider;
    private readonly IInputDispatcher _inputDispatcher;
    private readonly IProcessNetworkConnectionProbe _networkConnectionProbe;
    private readonly TimeProvider _timeProvider;
    /// <summary>
    /// Guards only _cancellationTokenSource and _automationTask. The throttle fields below are read
    /// and written by the loop and its helpers without taking this lock.
    /// </summary>
    private readonly object _syncRoot = new();
    private readonly PotionCoordinator _potionCoordinator = new();
    private readonly PartyInviteLifecycleGate _partyInviteLifecycle = new();
    private readonly AutomationHealthMonitor _healthMonitor = new();
    /// <summary>
    /// Loaded once, when the service is constructed. CreateBuffRuntimeStates uses it to delay buffs
    /// that are still active, CastBuff updates it and saves it after each cast, and a confirmed
    /// death clears the entries for the configured buffs.
    /// </summary>
    private readonly Dictionary<string, DateTimeOffset> _lastBuffUseBySignature =
        LoadBuffLastUses();
    private CancellationTokenSource? _cancellationTokenSource;
    private Task? _automationTask;
    /// <summary>
    /// All of these "last" timestamps start at MinValue, so the first comparison of each throttle
    /// always passes. ResetRuntimeCooldowns sets them back to MinValue at every Start.
    /// </summary>
    private DateTimeOffset _lastAutoRespawnUse = DateTimeOffset.MinValue;
    private DateTimeOffset _lastPartyInviteUse = DateTimeOffset.MinValue;
    private DateTimeOffset _lastEmergencyUse = DateTimeOffset.MinValue;
    private DateTimeOffset _lastAttackActionUse = DateTimeOffset.MinValue;
    private DateTimeOffset _lastPotionStatusUpdate = DateTimeOffset.MinValue;
    private DateTimeOffset _lastPotionCheck = DateTimeOffset.MinValue;
    private DateTimeOffset _lastCombatStateCheck = DateTimeOffset.MinValue;
    private DateTimeOffset _lastRespawnCheck = DateTimeOffset.MinValue;
    private DateTimeOffset _lastPartyInviteCheck = DateTimeOffset.MinValue;
    private DateTimeOffset _lastPauseStatusUpdate = DateTimeOffset.MinValue;
    private DateTimeOffset _lastActionStatusUpdate = DateTimeOffset.MinValue;
    private DateTimeOffset _lastDashboardStatusUpdate = DateTimeOffset.MinValue;
    private DateTimeOffset _lastDashboardActionUpdate = DateTimeOffset.MinValue;
    private DateTimeOffset _lastNetworkConnectionCheck = DateTimeOffset.MinValue;
    /// <summary>
    /// The action text the dashboard shows. PublishDashboard replaces it whenever a non-blank
    /// action is given, even when the snapshot itself is throttled.
    /// </summary>
    private string _lastDashboardAction = "Starting";
    private readonly ProcessNetworkConnectionTracker _networkConnectionTracker = new();
    /// <summary>
    /// Stays Checking until UpdateNetworkConnectionStatus runs its first probe of the target
    /// process.
    /// </summary>
    private ServerConnectionState _serverConnectionState = ServerConnectionState.Checking;
    /// <summary>
    /// True from the moment the W KeyDown is dispatched until the emergency key is pressed or
    /// ReleaseEmergencyMovementKey runs. The ReleaseAll call happens only while this is true.
    /// </summary>
    private bool _emergencyMovementKeyHeld;
    /// <summary>
    /// The last respawn-window and party-invite visibility readings, republished with every
    /// calibration observation.
    /// </summary>
    private bool _lastObservedRespawnWindowVisible;
    private bool _lastObservedPartyInvitationVisible;
    /// <summary>
    /// Earliest time at which TryUseEmergencyAction may release W and press the emergency key. It
    /// is null whenever W is not held.
    /// </summary>
    private DateTimeOffset? _emergencyKeyPressAt;

    /// <summary>
    /// Raised from PublishDashboard each time a dashboard snapshot passes the throttle, carrying
    /// the awareness snapshot and the two visibility flags.
    /// </summary>
    internal event EventHandler<CalibrationRuntimeObservation>?
        CalibrationObservationAvailable;
    /// <summary>
    /// Raised after specific clicks and presses with short tags such as "attack_button", "leader"
    /// or "party_accept".
    /// </summary>
    internal event EventHandler<string>? CalibrationActionAttempted;
    /// <summary>
    /// The loop continues with ConfigureAwait(false), so this event and DashboardChanged are
    /// usually raised on a thread-pool thread. Windows Forms handlers must marshal back to the UI
    /// thread.
    /// </summary>
    public event EventHandler<string>? StatusChanged;
    public event EventHandler<AutomationDashboardSnapshot>? DashboardChanged;

    /// <summary>
    /// Production wiring: screen capture, game state reading and foreground input for the Windows
    /// platform, plus the system clock and a Windows network probe.
    /// </summary>
    public AutoSkillService()
        : this(new ScreenCaptureService(null), new GameStateProvider(), new ForegroundInputDispatcher(),
            TimeProvider.System, new WindowsProcessNetworkConnectionProbe())
    {
    }

    /// <summary>
    /// Every dependency except the network probe must be non-null. A missing probe falls back to
    /// the Windows implementation instead of throwing.
    /// </summary>
    internal AutoSkillService(
        IScreenCaptureService screenCaptureService,
        IGameStateProvider gameStateProvider,
        IInputDispatcher inputDispatcher,
        TimeProvider timeProvider,
        IProcessNetworkConnectionProbe? networkConnectionProbe = null)
    {
        _screenCaptureService = screenCaptureService ??
                                throw new ArgumentNullException(nameof(screenCaptureService));
        _gameStateProvider = gameStateProvider ??
                             throw new ArgumentNullException(nameof(gameStateProvider));
        _inputDispatcher = inputDispatcher ??
                           throw new ArgumentNullException(nameof(inputDispatcher));
        _networkConnectionProbe = networkConnectionProbe ??
                                  new WindowsProcessNetworkConnectionProbe();
        _timeProvider = timeProvider ?? throw new ArgumentNullException(nameof(timeProvider));
    }

    /// <summary>
    /// Reads the token source under the lock. It stays true after Stop until ClearRunningState runs
    /// on completion of the loop.
    /// </summary>
    public bool IsRunning
    {
        get
        {
            lock (_syncRoot)
            {
                return _cancellationTokenSource is not null;
            }
        }
    }

    /// <summary>
    /// Starts a session unless one is already running. A second call while running is silently
    /// ignored, and the configuration arguments are captured for the whole run.
    /// </summary>
    public void Start(AutoSkillRotationConfig skillConfig, string targetProcess,
        bool foregroundOnly, AutoPotionConfig autoPotionConfig, AutoRespawnConfig autoRespawnConfig,
        AutoPartyInviteConfig autoPartyInviteConfig, CombatAwarenessConfig combatAwarenessConfig,
        CapturePerformanceConfig? capturePerformanceConfig = null)
    {
        // Cheap early exit. The same check is repeated inside the lock, because another caller can
        // start a session between the two checks.
        if (IsRunning)
        {
            return;
        }

        var cancellationTokenSource = new CancellationTokenSource();
        var cancellationToken = cancellationTokenSource.Token;
        lock (_syncRoot)
        {
            // Lost the race to a concurrent Start. The unused token source is disposed and nothing
            // else changes.
            if (_cancellationTokenSource is not null)
            {
                cancellationTokenSource.Dispose();
                return;
            }

            _cancellationTokenSource = cancellationTokenSource;
            // Cooldowns are reset and the input session begun before RunAsync is called, so that
            // its first tick sees clean throttles. RunAsync runs synchronously only up to its
            // first await, which is just local setup, while the lock is still held.
            ResetRuntimeCooldowns();
            _inputDispatcher.BeginSession();
            // The task is kept so that Stop and StopAsync can wait for the loop or chain onto it.
            _automationTask = RunAsync(skillConfig, targetProcess, foregroundOnly, autoPotionConfig,
                autoRespawnConfig, autoPartyInviteConfig, combatAwarenessConfig,
                capturePerformanceConfig ?? CapturePerformanceConfig.Standard,
                cancellationTokenSource, cancellationToken);
        }

        StatusChanged?.Invoke(this, "Running");
    }

    private async Task RunAsync(AutoSkillRotationConfig skillConfig, string targetProcess,
        bool foregroundOnly, AutoPotionConfig autoPotionConfig,
        AutoRespawnConfig autoRespawnConfig, AutoPartyInviteConfig autoPartyInviteConfig,
        CombatAwarenessConfig combatAwarenessConfig,
        CapturePerformanceConfig capturePerformanceConfig,
        CancellationTokenSource cancellationTokenSource, CancellationToken cancellationToken)
    {
        // Set when preparing the input target reports an error or when an unexpected exception
        // escapes. A non-null value ends the run with an "Error:" status.
        string? errorMessage = null;
        // Ticks come from the injected TimeProvider, so a fake clock can drive the loop one tick
        // at a time.
        using var timer = new PeriodicTimer(
            TimeSpan.FromMilliseconds(CombatLoopTickMilliseconds), _timeProvider);

        var now = _timeProvider.GetUtcNow();
        var activeSkills = skillConfig.ActiveSkills;
        // In support mode the rotation heals party members, so target acquisition is never
        // required.
        var supportMode = skillConfig.CombatMode == CombatMode.Support;
        var buffs = CreateBuffRuntimeStates(skillConfig.ActiveBuffs, now);
        // Acquisition is needed when an attack action exists to pick targets, or when the target
        // monitor is on to judge them.
        var targetAcquisitionRequired = !supportMode &&
                                        (skillConfig.HasActiveAttackAction ||
                                         combatAwarenessConfig.TargetMonitorEnabled);
        var workflow = new CombatWorkflowStateMachine();
        // Tells the workflow whether an opening buff pass is due. The same flag starts
        // respawnBuffWindowActive below, so startup buffs reuse the respawn buff path.
        workflow.Start(buffs.Count > 0, targetAcquisitionRequired, now);
        var skillIndex = 0;
        // Kept parallel to activeSkills, one ready time per skill. MinValue makes every skill
        // ready on the first tick.
        var nextSkillUse = Enumerable.Repeat(DateTimeOffset.MinValue, activeSkills.Count).ToArray();
        var shouldAcquireTarget = skillConfig.HasActiveAttackAction;
        // nextCombatAction is the earliest time of the next combat step. nextCombatInputAllowedAt
        // is a harder gate, set after buffs and skills, that also blocks the buff steps.
        // nextSkillAction is when the earliest skill becomes ready, and attack fillers are used
        // until then.
        var nextCombatAction = DateTimeOffset.MinValue;
        var nextCombatInputAllowedAt = DateTimeOffset.MinValue;
        var nextSkillAction = DateTimeOffset.MinValue;
        // Set after an attack when the target monitor is on. When it comes due, the target is read
        // again and the dashboard shows whether the attack found a target.
        DateTimeOffset? pendingTargetCheckAt = null;
        var wasPausedForFocus = false;
        var awareness = CombatAwarenessSnapshot.Unavailable("Not checked");
        var emergencyStateActive = false;
        // Null until the first definite target reading, so a first "missing" reading is not
        // treated as a loss.
        bool? lastObservedTarget = null;
        DateTimeOffset? targetAcquisitionStartedAt = null;
        var optimisticTargetLeaseUntil = DateTimeOffset.MinValue;
        var consecutiveMissingTargetSamples = 0;
        // True while the sequential buff pass runs, either at startup or after a respawn. During
        // the pass combat is held and target readings are forced to "none".
        var respawnBuffWindowActive = buffs.Count > 0;
        var respawnBuffIndex = 0;
        var nextRegularBuffIndex = 0;
        // Set when this service clicked a respawn button. It stays set until the player is seen
        // recovered, or until the fallback time passes, and the return or Esc reset has started.
        var automatedRespawnRebuffPending = false;
        var automatedRespawnAction = AutoRespawnButton.Respawn;
        var automatedRespawnRebuffReadyAt = DateTimeOffset.MinValue;
        var postRespawnReturnStage = PostRespawnReturnStage.None;
        var postRespawnMoveCommandsDispatched = 0;
        // Holds the index of the current return target. CloseMapAfterArrival advances it, and
        // TryFinishPostRespawnSequence resets it.
        var postRespawnReturnRoute = new PostRespawnReturnRouteTracker();
        // Time of the last map key press or route click. IsPostRespawnMapFrameFresh only accepts
        // frames captured after it.
        var lastPostRespawnMapTransitionAt = DateTimeOffset.MinValue;
        var nextPostRespawnReturnActionAt = DateTimeOffset.MinValue;
        var nextBuffCastAt = respawnBuffWindowActive ? now : DateTimeOffset.MinValue;
        // Marks a death already handled, so the confirmation block runs once per death.
        // buffCooldownsResetForCurrentDeath likewise keeps the buff reset to one per death.
        var wasPlayerDead = false;
        var buffCooldownsResetForCurrentDeath = false;
        var deathConfirmationTracker = new PlayerDeathConfirmationTracker();
        var mapMarkerArrivalTracker = new MapMarkerArrivalTracker();
        var respawnWindowVisible = false;
        // The respawn window check reuses the last result until this time. The delay is at least
        // 250 ms, or the death check interval when that is longer.
        var nextRespawnWindowDetectionAt = DateTimeOffset.MinValue;
        // Scheduled time for entering the emergency state. It is null when no emergency is wanted,
        // and recomputed on every combat check.
        DateTimeOffset? emergencyEntryAt = null;
        // Last time a target was seen. It feeds the 2 s post-combat clearance that delays both
        // emergency entry and death detection.
        var lastEmergencyCombatTargetAt = DateTimeOffset.MinValue;
        // The shared frame of the latest capture. It is disposed whenever it is replaced, and in
        // the finally block.
        CapturedGameFrame? currentFrame = null;
        // When nothing needs pixels, no frame is captured and awareness is read without one.
        var sharedFrameRequired = RequiresSharedFrame(autoPotionConfig, autoRespawnConfig,
            autoPartyInviteConfig, combatAwarenessConfig, skillConfig);

        try
        {
            // Cancellation makes WaitForNextTickAsync throw OperationCanceledException, which the
            // catch below turns into a quiet return.
            while (await timer.WaitForNextTickAsync(cancellationToken).ConfigureAwait(false))
            {
                // Taken once per tick and refreshed after a capture, because capturing takes time
                // and later comparisons should use the post-capture moment.
                var observationTime = _timeProvider.GetUtcNow();
                // Throttled to one probe per second inside the method, so this call is cheap on
                // most ticks.
                UpdateNetworkConnectionStatus(targetProcess, observationTime);
                var combatStateObservedThisTick = false;

                // The three pause checks run in a fixed order: pointer over this helper's window,
                // this helper's window in the foreground, and then the game not being the input
                // target. Each one releases a held W, pauses the workflow and still refreshes the
                // dashboard.
                if (WindowHelper.IsCursorOverCurrentProcessWindow())
                {
                    wasPausedForFocus = true;
                    ReleaseEmergencyMovementKey();
                    workflow.Pause(observationTime, "Pointer is over GameAuto.");
                    ReportPauseStatus(observationTime, "Paused - pointer over GameAuto");
                    RefreshPausedDashboard(observationTime, "Pointer over Game Auto");
                    continue;
                }

                if (WindowHelper.IsCurrentProcessInForeground())
                {
                    wasPausedForFocus = true;
                    ReleaseEmergencyMovementKey();
                    workflow.Pause(observationTime, "GameAuto owns the foreground window.");
                    ReportPauseStatus(observationTime, "Paused - GameAuto is focused");
                    RefreshPausedDashboard(observationTime, "Game Auto is focused");
                    continue;
                }

                // A false result with no reason means "wait". A reason would end the run as an
                // error.
                if (!TryPrepareInputTarget(targetProcess, foregroundOnly,
                        out var inputTargetError))
                {
                    if (inputTargetError is not null)
                    {
                        errorMessage = inputTargetError;
                        break;
                    }

                    wasPausedForFocus = true;
                    ReleaseEmergencyMovementKey();
                    workflow.Pause(observationTime,
                        $"Waiting for {targetProcess} to become the input target.");
                    ReportPauseStatus(observationTime,
                        $"Paused - waiting for {targetProcess}");
                    RefreshPausedDashboard(observationTime, $"Waiting for {targetProcess}");
                    continue;
                }

                // The first tick after any pause resumes the workflow and reports Running once.
                if (wasPausedForFocus)
                {
                    wasPausedForFocus = false;
                    workflow.Resume(observationTime);
                    StatusChanged?.Invoke(this, "Running");
                }

                // Everything inside this block runs only at the combat observation interval. Ticks
                // in between skip straight to the combat scheduling below, using the last snapshot
                // and frame.
                if (ShouldCheckCombatState(
                        observationTime,
                        capturePerformanceConfig.CombatObservationIntervalMilliseconds))
                {
                    if (sharedFrameRequired)
                    {
                        // The old frame is dropped before capturing. If the capture fails,
                        // currentFrame stays null, and TryValidateFrameForAction later pauses
                        // combat for want of a frame.
                        currentFrame?.Dispose();
                        currentFrame = null;
                        if (TryCaptureGameFrameSafely(
                                targetProcess,
                                observationTime,
                                capturePerformanceConfig,
                                out var frame,
                                out var frameFailure))
                        {
                            currentFrame = frame;
                            observationTime = _timeProvider.GetUtcNow();
                            awareness = ReadCombatAwarenessSafely(
                                combatAwarenessConfig,
                                autoPotionConfig.Enabled,
                                currentFrame,
                                observationTime);
                        }
                        else
                        {
                            // A failed capture still produces a snapshot, carrying the failure
                            // text, so the dashboard shows why there is no data.
                            awareness = CombatAwarenessSnapshot.Unavailable(frameFailure) with
                            {
                                ObservedAt = observationTime
                            };
                        }
                    }
                    else
                    {
                        awareness = ReadCombatAwarenessSafely(
                            combatAwarenessConfig,
                            autoPotionConfig.Enabled,
                            frame: null,
                            observationTime);
                    }

                    combatStateObservedThisTick = true;
                    // The emergency flag is copied into the snapshot before filtering, so every
                    // later copy of awareness carries it.
                    awareness = awareness with { EmergencyActive = emergencyStateActive };
                    // May rewrite HasTarget through the lease or the loss debounce. It also resets
                    // the target schedule locals when a target appears or is confirmed lost.
                    awareness = AcceptOptimisticTargetObservation(awareness, observationTime);
                    if (awareness.HasTarget == true)
                    {
                        lastEmergencyCombatTargetAt = observationTime;
                    }
                    var hasCalibratedRespawnWindow =
                        DeathScreenReader.HasCalibratedRespawnWindow(autoRespawnConfig);
                    // Respawn window detection needs both a calibrated window and a frame, and is
                    // throttled separately from the combat check.
                    if (hasCalibratedRespawnWindow &&
                        currentFrame is not null &&
                        observationTime >= nextRespawnWindowDetectionAt)
                    {
                        respawnWindowVisible = DeathScreenReader.IsRespawnWindowVisible(
                            autoRespawnConfig, currentFrame);
                        _lastObservedRespawnWindowVisible = respawnWindowVisible;
                        nextRespawnWindowDetectionAt = observationTime.AddMilliseconds(
                            Math.Max(250, autoRespawnConfig.DeathCheckIntervalMilliseconds));
                    }
                    else if (!hasCalibratedRespawnWindow)
                    {
                        respawnWindowVisible = false;
                        _lastObservedRespawnWindowVisible = false;
                    }

                    // Returns false only when a calibrated respawn window is visible and HP is
                    // below the clamped threshold. Otherwise it returns true, or null for unknown,
                    // and never false.
                    var deathEligibleAlive = GetDeathEligibleAliveObservation(
                        awareness.IsPlayerAlive, hasCalibratedRespawnWindow,
                        respawnWindowVisible, awareness.PlayerHpPercent,
                        autoRespawnConfig.DeathHpThresholdPercent);
                    if (deathEligibleAlive == false)
                    {
                        awareness = awareness with
                        {
                            IsPlayerAlive = false,
                            Message = "Death indicators detected"
                        };
                    }
                    // Death is also inferred from an unconfirmed alive reading while in combat or
                    // within 2 s of seeing a target, but only when the target monitor is on.
                    var playerDeathObserved =
                        deathEligibleAlive != false &&
                        combatAwarenessConfig.TargetMonitorEnabled &&
                        (workflow.HasActiveTarget ||
                         IsEmergencyCombatClearanceActive(observationTime,
                             lastEmergencyCombatTargetAt));
                    // Detection counts as enabled if either the alive detector or auto respawn is
                    // on. The tracker receives the configured number of checks and the interval
                    // between them.
                    var deathConfirmation = deathConfirmationTracker.Observe(
                        combatAwarenessConfig.AliveDetectorEnabled ||
                        autoRespawnConfig.Enabled,
                        deathEligibleAlive,
                        playerDeathObserved,
                        observationTime,
                        autoRespawnConfig.DeathConfirmationChecks,
                        autoRespawnConfig.DeathCheckIntervalMilliseconds);
                    // A confirmed death is handled once. It is ignored while an automated respawn
                    // is pending, and during the respawn buff pass, because the low readings right
                    // after a respawn would otherwise count as a new death.
                    if (deathConfirmation.IsConfirmed &&
                        !wasPlayerDead &&
                        !automatedRespawnRebuffPending &&
                        (!respawnBuffWindowActive ||
                         workflow.BuffReason != CombatBuffReason.Respawn))
                    {
                        wasPlayerDead = true;
                        workflow.MarkPlayerDead(observationTime);
                        // Remembered buff cast times are dropped once per death, so every buff is
                        // recast after respawning even if its timer had not run out.
                        if (!buffCooldownsResetForCurrentDeath)
                        {
                            ResetBuffCooldownsAfterDeath(buffs);
                            buffCooldownsResetForCurrentDeath = true;
                        }

                        // Any buff pass in progress is cancelled, since its casts would be lost on
                        // a dead character.
                        respawnBuffWindowActive = false;
                        respawnBuffIndex = 0;
                        nextBuffCastAt = DateTimeOffset.MinValue;
                    }

                    // After this service clicked respawn, this waits for HP at or above the
                    // clamped death threshold when alive detection is on. Otherwise it waits for
                    // the fallback time, then starts the return route or the Esc reset.
                    if (automatedRespawnRebuffPending &&
                        IsAutomatedRespawnReadyForRebuff(
                            combatAwarenessConfig.AliveDetectorEnabled,
                            IsPlayerRecoveredFromDeath(
                                awareness,
                                autoRespawnConfig.DeathHpThresholdPercent,
                                respawnWindowVisible),
                            observationTime,
                            automatedRespawnRebuffReadyAt))
                    {
                        // The pending flag is cleared only after the return or the Esc reset has
                        // started. If the key dispatch fails, the tick ends and the next combat
                        // check tries again.
                        if (!TryFinishPostRespawnSequence(
                                observationTime,
                                automatedRespawnAction,
                                automatedRespawnAction.ToString()))
                        {
                            continue;
                        }

                        automatedRespawnRebuffPending = false;
                        continue;
                    }

                    // A target showing up ends the emergency at once. Acquisition is not
                    // requested, because a target is already present.
                    if (emergencyStateActive && awareness.HasTarget == true)
                    {
                        ReleaseEmergencyMovementKey();
                        emergencyStateActive = false;
                        workflow.CancelEmergency(targetAcquisitionRequired, observationTime);
                        shouldAcquireTarget = false;
                        nextCombatAction = DateTimeOffset.MinValue;
                        nextSkillAction = DateTimeOffset.MinValue;
                        awareness = awareness with { EmergencyActive = false };
                        PublishDashboard(
                            observationTime,
                            workflow.GetDashboardState(),
                            "Emergency cancelled - active target",
                            awareness);
                    }
                    else if (emergencyStateActive && ShouldExitEmergencyState(
                                 awareness, _emergencyMovementKeyHeld))
                    {
                        ReleaseEmergencyMovementKey();
                        emergencyStateActive = false;
                        workflow.RecoverEmergency(targetAcquisitionRequired, observationTime);
                        // After recovery the target pipeline restarts as if after a loss: acquire
                        // again when an attack action exists, and allow the next combat step at
                        // once.
                        shouldAcquireTarget = skillConfig.HasActiveAttackAction;
                        nextCombatAction = DateTimeOffset.MinValue;
                        nextSkillAction = DateTimeOffset.MinValue;
                        awareness = awareness with { EmergencyActive = false };
                        PublishDashboard(observationTime, "Running",
                            "Emergency recovered", awareness);
                    }

                    // Respawn is attempted once a death has been handled. It is not attempted
                    // during the respawn buff pass unless the workflow's buff reason is
                    // Startup.
                    if ((!respawnBuffWindowActive ||
                         workflow.BuffReason == CombatBuffReason.Startup) &&
                        ShouldCheckAutoRespawn(autoRespawnConfig, combatAwarenessConfig,
                            awareness, wasPlayerDead, observationTime) &&
                        TryUseAutoRespawnSafely(
                            autoRespawnConfig, combatAwarenessConfig, currentFrame,
                            out var detectedRespawnButton))
                    {
                        wasPlayerDead = true;
                        workflow.MarkPlayerDead(observationTime);
                        if (!buffCooldownsResetForCurrentDeath)
                        {
                            ResetBuffCooldownsAfterDeath(buffs);
                            buffCooldownsResetForCurrentDeath = true;
                        }
                        respawnBuffWindowActive = false;
                        respawnBuffIndex = 0;
                        nextBuffCastAt = DateTimeOffset.MinValue;
                        // The click starts the pending-respawn phase. The death tracker is reset
                        // so that the old readings cannot confirm the same death again.
                        automatedRespawnRebuffPending = true;
                        deathConfirmationTracker.Reset();
                        workflow.MarkRespawnClicked(observationTime);
                        automatedRespawnAction = detectedRespawnButton;
                        // Reports which button was clicked, and for a plain respawn whether the
                        // player was seen in a party.
                        CalibrationActionAttempted?.Invoke(
                            this,
                            detectedRespawnButton == AutoRespawnButton.Leader
                                ? "leader"
                                : awareness.IsInParty == true
                                    ? "respawn_in_party"
                                    : "respawn_not_in_party");
                        // With alive detection, readiness depends only on HP recovery, so the
                        // fallback is MinValue. Without it, the rebuff waits one buff recovery
                        // interval (1750 ms) from the click.
                        automatedRespawnRebuffReadyAt = combatAwarenessConfig.AliveDetectorEnabled
                            ? DateTimeOffset.MinValue
                            : GetNextBuffCastAt(observationTime);
                        nextCombatAction = observationTime.AddMilliseconds(
                            ShortUtilityActionPauseMilliseconds);
                        continue;
                    }

                    // Potions need the workflow's permission and their own observation interval.
                    // They are checked before the return route, so recovery keeps working while
                    // walking back.
                    if (workflow.IsPotionInputAllowed &&
                        ShouldCheckAutoPotion(
                            autoPotionConfig,
                            observationTime,
                            capturePerformanceConfig.PotionObservationIntervalMilliseconds) &&
                        UseConfiguredPotionsSafely(autoPotionConfig, awareness,
                            currentFrame))
                    {
                        // A potion pushes the next combat step 50 ms out. During a buff pass it
                        // can also push the next buff cast, but never pulls it earlier.
                        var potionActionEnd = observationTime.AddMilliseconds(
                            ShortUtilityActionPauseMilliseconds);
                        if (potionActionEnd > nextCombatAction)
                        {
                            nextCombatAction = potionActionEnd;
                        }

                        if (!respawnBuffWindowActive ||
                            potionActionEnd <= nextBuffCastAt)
                        {
                            continue;
                        }

                        nextBuffCastAt = potionActionEnd;
                        continue;
                    }

                    // While a return is in progress, the route stage machine runs and the tick
                    // ends here. Party invites, emergency handling and combat below are all
                    // skipped.
                    if (postRespawnReturnStage is not PostRespawnReturnStage.None)
                    {
                        // Each stage sets nextPostRespawnReturnActionAt. Ticks before that time
                        // only refresh the dashboard.
                        if (observationTime >= nextPostRespawnReturnActionAt)
                        {
                            switch (postRespawnReturnStage)
                            {
                                case PostRespawnReturnStage.Mount:
                                    if (!TryDispatchKey(
                                            targetProcess,
                                            autoRespawnConfig.MountKey,
                                            AutomationInputKind.PressKey,
                                            AutomationInputPriority.Respawn,
                                            observationTime,
                                            out var mountFailure))
                                    {
                                        // A failed key leaves the stage unchanged, so the same
                                        // step is retried on the next combat check.
                                        ReportPauseStatus(observationTime,
                                            $"Paused - {mountFailure}");
                                        break;
                                    }

                                    postRespawnReturnStage = PostRespawnReturnStage.OpenMap;
                                    // Waits 250 ms after mounting before the map key is pressed.
                                    nextPostRespawnReturnActionAt = observationTime.AddMilliseconds(250);
                                    ReportActionStatus(
                                        observationTime,
                                        "Post-respawn return -> mount");
                                    break;
                                case PostRespawnReturnStage.OpenMap:
                                    if (!TryDispatchKey(
                                            targetProcess,
                                            autoRespawnConfig.MapKey,
                                            AutomationInputKind.PressKey,
                                            AutomationInputPriority.Respawn,
                                            observationTime,
                                            out var mapOpenFailure))
                                    {
                                        ReportPauseStatus(observationTime,
                                            $"Paused - {mapOpenFailure}");
                                        break;
                                    }

                                    // Recording the key press time makes the following stages
                                    // ignore frames captured before the map opened.
                                    lastPostRespawnMapTransitionAt = observationTime;
                                    postRespawnReturnStage = PostRespawnReturnStage.WaitForMapFrame;
                                    nextPostRespawnReturnActionAt = observationTime.AddMilliseconds(
                                        PostRespawnMapOpenMilliseconds);
                                    ReportActionStatus(
                                        observationTime,
                                        "Post-respawn return -> open map");
                                    break;
                                case PostRespawnReturnStage.WaitForMapFrame:
                                    if (IsPostRespawnMapFrameFresh(
                                            currentFrame,
                                            lastPostRespawnMapTransitionAt))
                                    {
                                        // With marker validation, the next stage checks arrival.
                                        // Without it, the next stage clicks the target spot
                                        // directly.
                                        postRespawnReturnStage =
                                            GetPostRespawnStageAfterMapKeySettled(
                                                autoRespawnConfig.RequiresMarkerArrivalValidation);
                                        nextPostRespawnReturnActionAt = observationTime;
                                        ReportActionStatus(
                                            observationTime,
                                            "Post-respawn return -> map key settled");
                                        break;
                                    }

                                    ReportPauseStatus(observationTime,
                                        "Paused - waiting for post-map-key frame");
                                    // A stale frame is checked again in 250 ms without changing
                                    // stage.
                                    nextPostRespawnReturnActionAt =
                                        observationTime.AddMilliseconds(250);
                                    break;
                                case PostRespawnReturnStage.CheckArrival:
                                    if (!IsPostRespawnMapFrameFresh(
                                            currentFrame,
                                            lastPostRespawnMapTransitionAt))
                                    {
                                        nextPostRespawnReturnActionAt =
                                            observationTime.AddMilliseconds(50);
                                        ReportPauseStatus(observationTime,
                                            "Paused - waiting for marker frame");
                                        break;
                                    }

                                    // Looks for the player marker only inside the current route
                                    // target's region, scaled to the frame size.
                                    var markerInsideCurrentTarget =
                                        MapMarkerDetector.TryFindMarkerAnchor(
                                            autoRespawnConfig,
                                            currentFrame,
                                            autoRespawnConfig.GetFixedReturnTargetAt(
                                                postRespawnReturnRoute.CurrentTargetIndex,
                                                currentFrame.Size),
                                            out _);
                                    // A single frame with the marker inside is not enough. The
                                    // arrival tracker must confirm it, and only then does the
                                    // route tracker record the marker.
                                    var arrivalConfirmed = ObservePostRespawnTargetMarker(
                                        postRespawnReturnRoute,
                                        mapMarkerArrivalTracker,
                                        currentFrame.CapturedAt,
                                        markerInsideCurrentTarget);
                                    if (arrivalConfirmed)
                                    {
                                        // A confirmed arrival always leads to closing the map,
                                        // whatever the route reports as reached.
                                        postRespawnReturnStage =
                                            GetPostRespawnStageAfterArrivalObservation(
                                                postRespawnReturnRoute.CurrentTargetReached,
                                                arrivalConfirmed);
                                        nextPostRespawnReturnActionAt = observationTime;
                                        ReportActionStatus(
                                            observationTime,
                                            $"Post-respawn return -> marker reached {FormatReturnTargetName(postRespawnReturnRoute.CurrentTargetIndex, autoRespawnConfig.ReturnWaypoints.Count)}");
                                        break;
                                    }

                                    // Marker seen but not yet confirmed: the stage stays on
                                    // CheckArrival and re-checks 50 ms later on a fresh frame.
                                    if (markerInsideCurrentTarget)
                                    {
                                        postRespawnReturnStage =
                                            GetPostRespawnStageAfterArrivalObservation(
                                                true, arrivalConfirmed);
                                        nextPostRespawnReturnActionAt =
                                            observationTime.AddMilliseconds(PostRespawnMarkerConfirmationMilliseconds);
                                        ReportPauseStatus(
                                            observationTime,
                                            $"Paused - confirming {FormatReturnTargetName(postRespawnReturnRoute.CurrentTargetIndex, autoRespawnConfig.ReturnWaypoints.Count)} marker");
                                        break;
                                    }

                                    // Marker not inside the target: the stage goes to ClickSpot so
                                    // that a new move click is sent.
                                    postRespawnReturnStage =
                                        GetPostRespawnStageAfterArrivalObservation(
                                            false, arrivalConfirmed);
                                    nextPostRespawnReturnActionAt = observationTime;
                                    break;
                                case PostRespawnReturnStage.CloseMapAfterArrival:
                                    // The same map key closes the map that OpenMap opened.
                                    if (!TryDispatchKey(
                                            targetProcess,
                                            autoRespawnConfig.MapKey,
                                            AutomationInputKind.PressKey,
                                            AutomationInputPriority.Respawn,
                                            observationTime,
                                            out var mapCloseFailure))
                                    {
                                        ReportPauseStatus(observationTime,
                                            $"Paused - {mapCloseFailure}");
                                        break;
                                    }

                                    lastPostRespawnMapTransitionAt = observationTime;
                                    // The confirmation tracker is cleared so that the next
                                    // target's arrival starts from zero observations.
                                    mapMarkerArrivalTracker.Reset();
                                    // When the route tracker will not advance, the loop goes back
                                    // to checking arrival for the current target.
                                    if (!postRespawnReturnRoute.TryAdvance(
                                            autoRespawnConfig.ReturnTargetCount,
                                            out var returnRouteComplete))
                                    {
                                        postRespawnReturnStage =
                                            PostRespawnReturnStage.CheckArrival;
                                        nextPostRespawnReturnActionAt = observationTime;
                                        ReportPauseStatus(
                                            observationTime,
                                            "Paused - waiting for current return target");
                                        break;
                                    }

                                    // The move counter restarts for each new target. It is only
                                    // used in status text.
                                    if (!returnRouteComplete)
                                    {
                                        postRespawnMoveCommandsDispatched = 0;
                                    }

                                    postRespawnReturnStage = returnRouteComplete
                                        ? PostRespawnReturnStage.Complete
                                        : PostRespawnReturnStage.WaitForNextCommand;
                                    nextPostRespawnReturnActionAt =
                                        observationTime.AddMilliseconds(
                                            PostRespawnMapCloseMilliseconds);
                                    ReportActionStatus(
                                        observationTime,
                                        returnRouteComplete
                                            ? "Post-respawn return -> close map after final arrival"
                                            : $"Post-respawn return -> close map; next target {FormatReturnTargetName(postRespawnReturnRoute.CurrentTargetIndex, autoRespawnConfig.ReturnWaypoints.Count)}");
                                    break;
                                // Clicks only on a frame captured after the last map transition,
                                // so the click point comes from the open map.
                                case PostRespawnReturnStage.ClickSpot:
                                    if (!IsPostRespawnMapFrameFresh(
                                            currentFrame,
                                            lastPostRespawnMapTransitionAt))
                                    {
                                        nextPostRespawnReturnActionAt =
                                            observationTime.AddMilliseconds(50);
                                        ReportPauseStatus(observationTime,
                                            "Paused - waiting for a fresh post-map-key frame");
                                        break;
                                    }

                                    if (TryGetReturnTargetClickPoint(
                                            autoRespawnConfig,
                                            postRespawnReturnRoute.CurrentTargetIndex,
                                            currentFrame,
                                            out var returnScreenPoint) &&
                                        TryDispatchClick(
                                            targetProcess,
                                            returnScreenPoint,
                                            AutomationInputPriority.Respawn,
                                            observationTime,
                                            out var returnClickFailure))
                                    {
                                        postRespawnMoveCommandsDispatched++;
                                        // The click counts as a transition, so the next arrival
                                        // check waits for a frame captured after the click.
                                        lastPostRespawnMapTransitionAt = observationTime;
                                        // With marker validation, the loop waits the configured
                                        // move interval (negative values become 0) and reopens the
                                        // map to check again. Without it, a single click completes
                                        // the return.
                                        postRespawnReturnStage =
                                            GetPostRespawnStageAfterMoveCommand(
                                                autoRespawnConfig.RequiresMarkerArrivalValidation);
                                        nextPostRespawnReturnActionAt =
                                            postRespawnReturnStage ==
                                            PostRespawnReturnStage.WaitForNextCommand
                                                ? GetPostRespawnMoveCommandReadyAt(
                                                    observationTime,
                                                    autoRespawnConfig
                                                        .MoveCommandIntervalMilliseconds)
                                                : observationTime;
                                        ReportActionStatus(
                                            observationTime,
                                            autoRespawnConfig.RequiresMarkerArrivalValidation
                                                ? $"Post-respawn move command {postRespawnMoveCommandsDispatched} to {FormatReturnTargetName(postRespawnReturnRoute.CurrentTargetIndex, autoRespawnConfig.ReturnWaypoints.Count)}; map auto-close expected"
                                                : "Post-respawn move command dispatched");
                                        break;
                                    }

                                    ReportPauseStatus(
                                        observationTime,
                                        "Paused - return spot click could not be dispatched");
                                    break;
                                // Reopening the map starts another round of checking arrival and
                                // clicking.
                                case PostRespawnReturnStage.WaitForNextCommand:
                                    postRespawnReturnStage = PostRespawnReturnStage.OpenMap;
                                    nextPostRespawnReturnActionAt = observationTime;
                                    break;
                                case PostRespawnReturnStage.Complete:
                                    // Completion sends the Esc target reset. If the key fails, the
                                    // stage stays Complete and the reset is retried.
                                    if (TryResetTargetAfterRespawn(
                                            observationTime,
                                            "return spot complete"))
                                    {
                                        postRespawnReturnStage = PostRespawnReturnStage.None;
                                    }

                                    break;
                            }
                        }

                        // Published on every combat-check tick of the return, then the tick ends,
                        // so the emergency, party invite and combat steps never run during a
                        // return.
                        PublishDashboard(
                            observationTime,
                            "Returning",
                            "Combat paused; potion recovery remains active",
                            awareness);
                        continue;
                    }

                    // The emergency is scheduled only outside the buff pass and outside an active
                    // emergency. The schedule is rebuilt on every combat check from HP, target
                    // state and recent combat.
                    if (!respawnBuffWindowActive && !emergencyStateActive)
                    {
                        var emergencyCombatClearanceActive = IsEmergencyCombatClearanceActive(
                            observationTime, lastEmergencyCombatTargetAt);
                        emergencyEntryAt = UpdateEmergencyEntrySchedule(
                            combatAwarenessConfig,
                            awareness,
                            observationTime,
                            emergencyEntryAt,
                            emergencyCombatClearanceActive);
                        // When an emergency is wanted, the HP potion's response deadline can push
                        // entry later, giving a potion time to work first.
                        if (IsEmergencyRequired(combatAwarenessConfig, awareness))
                        {
                            emergencyEntryAt = ExtendEmergencyEntryForPotionResponse(
                                emergencyEntryAt, _potionCoordinator.GetHpResponseDeadline(autoPotionConfig));
                        }
                        // Keeps the workflow's pending flag in step with the schedule: queued when
                        // a time exists and cancelled when it disappears.
                        if (emergencyEntryAt.HasValue && !workflow.IsEmergencyPending)
                        {
                            workflow.QueueEmergency(observationTime);
                        }
                        else if (!emergencyEntryAt.HasValue && workflow.IsEmergencyPending)
                        {
                            workflow.CancelEmergency(
                                targetAcquisitionRequired, observationTime);
                        }
                    }

                    // Entry needs a due schedule, HP at or below the threshold with no target, and
                    // no target seen in the last 2 s.
                    if (!respawnBuffWindowActive &&
                        !emergencyStateActive &&
                        ShouldEnterEmergencyState(
                            combatAwarenessConfig, awareness, emergencyEntryAt,
                            observationTime, lastEmergencyCombatTargetAt))
                    {
                        // If the workflow rejects activation, the schedule is dropped. It is
                        // rebuilt on the next combat check if the emergency is still wanted.
                        if (!workflow.ActivateEmergency(observationTime).Accepted)
                        {
                            emergencyEntryAt = null;
                            continue;
                        }

                        emergencyStateActive = true;
                        emergencyEntryAt = null;
                        awareness = awareness with { EmergencyActive = true };
                        // Entering the emergency clears all target-acquisition state and cancels
                        // any buff pass, so that combat restarts cleanly afterwards.
                        shouldAcquireTarget = skillConfig.HasActiveAttackAction;
                        pendingTargetCheckAt = null;
                        targetAcquisitionStartedAt = null;
                        optimisticTargetLeaseUntil = DateTimeOffset.MinValue;
                        respawnBuffWindowActive = false;
                        respawnBuffIndex = 0;
                        nextBuffCastAt = DateTimeOffset.MinValue;
                        PublishDashboard(observationTime, "Emergency",
                            "Emergency state entered", awareness);
                    }

                    // Party invites are handled only when no buff pass, emergency or pending
                    // emergency is in progress.
                    if (!respawnBuffWindowActive &&
                        !emergencyStateActive &&
                        !workflow.IsEmergencyPending &&
                        ShouldCheckAutoPartyInvite(autoPartyInviteConfig, observationTime) &&
                        TryUseAutoPartyInviteSafely(autoPartyInviteConfig, currentFrame))
                    {
                        nextCombatAction =
                            observationTime.AddMilliseconds(
                                ShortUtilityActionPauseMilliseconds);
                        continue;
                    }

                    var emergencyActionUsed = false;
                    if (!respawnBuffWindowActive &&
                        emergencyStateActive &&
                        workflow.IsEmergencyInputAllowed)
                    {
                        // Returns true only on the phase that presses the emergency key. The
                        // W-hold phase returns false and does not delay combat.
                        emergencyActionUsed = TryUseEmergencyAction(
                            combatAwarenessConfig, awareness, observationTime);
                        if (emergencyActionUsed)
                        {
                            nextCombatAction = observationTime.AddMilliseconds(
                                combatAwarenessConfig.EmergencyPauseMilliseconds);
                        }
                    }

                    // Closes the combat-check block with a dashboard update that reflects the
                    // final emergency flag.
                    PublishDashboard(
                        observationTime,
                        workflow.GetDashboardState(),
                        emergencyActionUsed ? "Emergency action" : null,
                        awareness with { EmergencyActive = emergencyStateActive });
                }

                // Checked on every tick, not only on combat checks, so combat never runs between
                // return-route steps.
                if (ShouldPauseCombatForPostRespawnReturn(postRespawnReturnStage))
                {
                    nextCombatAction = observationTime.AddMilliseconds(
                        ShortUtilityActionPauseMilliseconds);
                    PublishDashboard(observationTime, "Returning",
                        "Combat paused until marker arrival", awareness);
                    ReportPauseStatus(observationTime,
                        "Paused - waiting for return-spot marker");
                    continue;
                }

                // Time is refreshed again, because the combat check above may have captured a
                // frame and read it.
                observationTime = _timeProvider.GetUtcNow();
                // Every combat action needs a frame that is still fresh now. A stale frame is
                // dropped, so the next combat check must capture a new one.
                if (sharedFrameRequired &&
                    !TryValidateFrameForAction(
                        currentFrame, observationTime, capturePerformanceConfig, out var frameFailureReason))
                {
                    currentFrame?.Dispose();
                    currentFrame = null;
                    nextCombatAction = observationTime.AddMilliseconds(
                        ShortUtilityActionPauseMilliseconds);
                    ReportPauseStatus(observationTime, $"Paused - {frameFailureReason}");
                    continue;
                }

                // During an emergency all combat input is held. Acquisition is re-armed so that
                // targeting starts over once the emergency ends.
                if (emergencyStateActive)
                {
                    shouldAcquireTarget = skillConfig.HasActiveAttackAction;
                    pendingTargetCheckAt = null;
                    nextCombatAction = observationTime.AddMilliseconds(250);
                    ReportPauseStatus(observationTime,
                        "Emergency - combat automation paused");
                    continue;
                }

                // A queued emergency holds combat while no target was seen in the last 2 s. Within
                // that window, combat continues.
                if (emergencyEntryAt.HasValue &&
                    !IsEmergencyCombatClearanceActive(
                        observationTime, lastEmergencyCombatTargetAt))
                {
                    nextCombatAction = observationTime.AddMilliseconds(
                        ShortUtilityActionPauseMilliseconds);
                    PublishDashboard(observationTime, "Emergency queued",
                        "Confirming target is cleared", awareness);
                    ReportPauseStatus(observationTime,
                        "Emergency queued - confirming no active target");
                    continue;
                }

                // Follow-up read after an attack. When no combat check ran this tick, it re-reads
                // the current frame, which may be older than this tick, and restarts the combat
                // check interval.
                if (pendingTargetCheckAt.HasValue && observationTime >= pendingTargetCheckAt.Value)
                {
                    pendingTargetCheckAt = null;
                    if (!combatStateObservedThisTick)
                    {
                        awareness = ReadCombatAwarenessSafely(
                            combatAwarenessConfig,
                            autoPotionConfig.Enabled,
                            currentFrame,
                            observationTime);
                        awareness = awareness with { EmergencyActive = emergencyStateActive };
                        awareness = AcceptOptimisticTargetObservation(
                            awareness, observationTime);
                        _lastCombatStateCheck = observationTime;
                    }

                    var targetProbeResult = awareness.HasTarget == true
                        ? "Target acquired"
                        : awareness.HasTarget == false
                            ? "Target not detected"
                            : "Target check unavailable";
                    PublishDashboard(observationTime, "Targeting", targetProbeResult, awareness);

                    // A confirmed target clears the combat delay, so the rotation can act on the
                    // next tick.
                    if (combatAwarenessConfig.TargetMonitorEnabled &&
                        awareness.HasTarget == true)
                    {
                        nextCombatAction = DateTimeOffset.MinValue;
                    }
                }

                // Recovery from a death that this service did not respawn, such as a manual
                // respawn. The action is null, so ShouldRunPostRespawnReturn is false and only the
                // Esc reset runs.
                if ((combatAwarenessConfig.AliveDetectorEnabled ||
                     autoRespawnConfig.Enabled) &&
                    wasPlayerDead &&
                    !automatedRespawnRebuffPending &&
                    !respawnBuffWindowActive &&
                    postRespawnReturnStage is PostRespawnReturnStage.None &&
                    IsPlayerRecoveredFromDeath(
                        awareness, autoRespawnConfig.DeathHpThresholdPercent,
                        respawnWindowVisible) == true)
                {
                    TryFinishPostRespawnSequence(observationTime, null, "detected");
                    continue;
                }

                // The player is still not seen recovered, so targeting is disarmed and every step
                // below is skipped until HP comes back.
                if ((combatAwarenessConfig.AliveDetectorEnabled ||
                     autoRespawnConfig.Enabled) &&
                    wasPlayerDead &&
                    IsPlayerRecoveredFromDeath(
                        awareness, autoRespawnConfig.DeathHpThresholdPercent,
                        respawnWindowVisible) != true &&
                    (!respawnBuffWindowActive ||
                     workflow.BuffReason == CombatBuffReason.Startup))
                {
                    shouldAcquireTarget = skillConfig.HasActiveAttackAction;
                    pendingTargetCheckAt = null;
                    targetAcquisitionStartedAt = null;
                    optimisticTargetLeaseUntil = DateTimeOffset.MinValue;
                    nextBuffCastAt = DateTimeOffset.MinValue;
                    PublishDashboard(observationTime, "Paused",
                        "Waiting for player alive", awareness);
                    ReportPauseStatus(observationTime, "Paused - player is not alive");
                    continue;
                }

                // Holds combat while a clicked respawn waits for recovery, or while the workflow
                // reports a respawn or return state.
                if (automatedRespawnRebuffPending ||
                    workflow.State is CombatWorkflowState.AwaitingRespawn or
                        CombatWorkflowState.ReturningToSpot)
                {
                    nextCombatAction = observationTime.AddMilliseconds(
                        ShortUtilityActionPauseMilliseconds);
                    ReportPauseStatus(observationTime, "Paused - waiting for respawn recovery");
                    continue;
                }

                // Hard gate set after buffs and skills. It also blocks the buff steps below.
                if (observationTime < nextCombatInputAllowedAt)
                {
                    continue;
                }

                // Sequential buff pass: one buff per tick, in priority order, starting at
                // respawnBuffIndex, with at least 1750 ms between casts.
                if (respawnBuffWindowActive)
                {
                    if (observationTime < nextBuffCastAt)
                    {
                        continue;
                    }

                    if (HasRemainingRespawnBuff(respawnBuffIndex, buffs.Count))
                    {
                        var buff = buffs[respawnBuffIndex];
                        // Buffs that are still active from a remembered cast are skipped instead
                        // of cast.
                        var sequenceDecision = GetBuffSequenceDecision(
                            observationTime,
                            buff.NextUse);
                        if (sequenceDecision == BuffSequenceDecision.Cast)
                        {
                            var respawnBuffStatus = CastBuff(
                                buff,
                                targetProcess,
                                observationTime);
                            // A failed dispatch keeps the same buff and retries it 50 ms later.
                            if (respawnBuffStatus is null)
                            {
                                nextBuffCastAt = observationTime.AddMilliseconds(
                                    ShortUtilityActionPauseMilliseconds);
                                continue;
                            }

                            respawnBuffIndex++;
                            nextBuffCastAt = GetNextBuffCastAt(
                                observationTime, buff.Rule.CastDelayMilliseconds);
                            nextCombatInputAllowedAt = nextBuffCastAt;
                            ReportActionStatus(observationTime, respawnBuffStatus);
                            PublishDashboard(observationTime, "Buffing", respawnBuffStatus, awareness);
                        }
                        else
                        {
                            // Skipping sets the next cast time to now, so the following buff is
                            // considered on the next tick.
                            respawnBuffIndex++;
                            nextBuffCastAt = observationTime;
                        }

                        continue;
                    }

                    // Pass finished. The death flags and tracker are cleared, and the workflow
                    // leaves buffing, with combat allowed at once.
                    respawnBuffWindowActive = false;
                    respawnBuffIndex = 0;
                    wasPlayerDead = false;
                    buffCooldownsResetForCurrentDeath = false;
                    deathConfirmationTracker.Reset();
                    workflow.CompleteBuffing(targetAcquisitionRequired, observationTime);
                    nextBuffCastAt = DateTimeOffset.MinValue;
                    nextCombatAction = DateTimeOffset.MinValue;
                    nextSkillAction = DateTimeOffset.MinValue;
                }

                // Regular refreshes run only with no active target, outside a buff pass and a
                // pending respawn, and only while alive when the alive detector is on.
                if (ShouldCheckRegularBuffs(
                        buffs.Count,
                        combatAwarenessConfig.AliveDetectorEnabled,
                        awareness.IsPlayerAlive,
                        workflow.HasActiveTarget,
                        automatedRespawnRebuffPending,
                        respawnBuffWindowActive) &&
                    observationTime >= nextCombatAction &&
                    observationTime >= nextBuffCastAt &&
                    TryUseDueBuff(buffs, targetProcess, combatAwarenessConfig, currentFrame,
                        workflow, targetAcquisitionRequired, observationTime,
                        ref nextRegularBuffIndex, skillConfig.EqualPriorityPolicy, out var buffStatus,
                        out var castDelayMilliseconds))
                {
                    // A refresh blocks all combat input until the cast delay or 1750 ms have
                    // passed, whichever is longer.
                    nextBuffCastAt = GetNextBuffCastAt(observationTime, castDelayMilliseconds);
                    nextCombatAction = nextBuffCastAt;
                    nextCombatInputAllowedAt = nextBuffCastAt;
                    var buffActionText = buffStatus ?? "Buff refresh";
                    ReportActionStatus(observationTime, buffActionText);
                    PublishDashboard(observationTime, "Buffing", buffActionText, awareness);
                    continue;
                }

                // The workflow has the final say on combat input. A refused tick backs off 50 ms
                // and reports the workflow state.
                if (!workflow.IsCombatInputAllowed)
                {
                    nextCombatAction = observationTime.AddMilliseconds(
                        ShortUtilityActionPauseMilliseconds);
                    ReportPauseStatus(
                        observationTime,
                        $"Paused - workflow state is {workflow.State}");
                    continue;
                }

                // A confirmed missing target. It never applies in support mode, and it only
                // applies when the target monitor is on.
                var targetMissing = !supportMode &&
                                    combatAwarenessConfig.TargetMonitorEnabled &&
                                    awareness.HasTarget == false;
                // After 220 ms of acquiring with no target seen, the loop assumes a target for
                // 1500 ms and clears the combat delays. This keeps a detector that is slow or
                // missing from stalling the rotation.
                if (ShouldActivateOptimisticTargetLease(
                        targetMissing, targetAcquisitionStartedAt, observationTime))
                {
                    targetAcquisitionStartedAt = null;
                    optimisticTargetLeaseUntil = observationTime.AddMilliseconds(
                        OptimisticTargetLeaseMilliseconds);
                    pendingTargetCheckAt = null;
                    nextCombatAction = DateTimeOffset.MinValue;
                    nextSkillAction = DateTimeOffset.MinValue;
                    awareness = ApplyOptimisticTargetLease(
                        awareness, observationTime, optimisticTargetLeaseUntil);
                    lastObservedTarget = true;
                    targetMissing = false;
                    workflow.AssumeTargetAcquired(observationTime);
                    PublishDashboard(observationTime, "Targeting",
                        "Target acquired", awareness);
                }

                // Ordinary combat pacing. Attacks, skills and failures all push this value.
                if (observationTime < nextCombatAction)
                {
                    continue;
                }

                // Before the next skill is ready, the gap is filled with attacks. Each filler
                // waits the shorter of the attack interval and the remaining skill wait.
                if (observationTime < nextSkillAction)
                {
                    // Example: a skill ready in 37.2 ms gives a 38 ms wait. With an 800 ms attack
                    // interval the filler delay becomes 38 ms, which TryUseAttackAction raises to
                    // its 40 ms floor.
                    var remainingSkillWait = nextSkillAction - observationTime;
                    var skillWaitMilliseconds = Math.Max(
                        1, (int)Math.Ceiling(remainingSkillWait.TotalMilliseconds));
                    if (!TryUseAttackAction(
                            skillConfig,
                            targetProcess,
                            combatAwarenessConfig,
                            currentFrame,
                            awareness,
                            observationTime,
                            "Attacking",
                            "Attack filler",
                            Math.Min(GetAttackFillerDelay(skillConfig), skillWaitMilliseconds),
                            ref nextCombatAction,
                            ref pendingTargetCheckAt))
                    {
                        // If the filler could not be sent, the loop waits for the attack retry
                        // when an attack action exists, and otherwise until the next skill is
                        // ready.
                        nextCombatAction = GetNextCombatActionAfterAttackFillerWait(
                            skillConfig,
                            nextCombatAction,
                            nextSkillAction);
                    }
                    continue;
                }

                if (targetMissing)
                {
                    if (TryUseAttackAction(
                            skillConfig,
                            targetProcess,
                            combatAwarenessConfig,
                            currentFrame,
                            awareness,
                            observationTime,
                            "Targeting",
                            "Target acquire",
                            GetTargetAcquireDelay(skillConfig),
                            ref nextCombatAction,
                            ref pendingTargetCheckAt))
                    {
                        shouldAcquireTarget = false;
                        // Only the first acquire input sets the start time, so the 220 ms grace is
                        // measured from the first attempt, not the latest one.
                        targetAcquisitionStartedAt ??= observationTime;
                    }
                    else if (!skillConfig.HasActiveAttackAction)
                    {
                        // With no attack action, the loop cannot pick targets. It waits 100 ms and
                        // reports why.
                        nextCombatAction = observationTime.AddMilliseconds(100);
                        PublishDashboard(observationTime, "Targeting",
                            "Waiting for target", awareness);
                        ReportPauseStatus(observationTime,
                            "Waiting for target - no attack action configured");
                    }
                    continue;
                }

                // Acquisition requested after start, a loss, a respawn or an emergency. The
                // workflow is told a target is assumed right after the acquire input.
                if (shouldAcquireTarget)
                {
                    if (TryUseAttackAction(
                            skillConfig,
                            targetProcess,
                            combatAwarenessConfig,
                            currentFrame,
                            awareness,
                            observationTime,
                            "Targeting",
                            "Target acquire",
                            GetTargetAcquireDelay(skillConfig),
                            ref nextCombatAction,
                            ref pendingTargetCheckAt))
                    {
                        shouldAcquireTarget = false;
                        targetAcquisitionStartedAt ??= observationTime;
                        workflow.AssumeTargetAcquired(observationTime);
                        continue;
                    }

                    // With an attack action, a throttled or failed acquire is retried before any
                    // skill. With none, the loop falls through to the rotation.
                    if (skillConfig.HasActiveAttackAction)
                    {
                        continue;
                    }
                }

                if (!workflow.IsSkillRotationAllowed)
                {
                    nextCombatAction = observationTime.AddMilliseconds(
                        ShortUtilityActionPauseMilliseconds);
                    continue;
                }

                // With no skills configured, the loop only attacks. If no attack action exists
                // either, it idles for the configured skill interval.
                if (activeSkills.Count == 0)
                {
                    if (!TryUseAttackAction(
                            skillConfig,
                            targetProcess,
                            combatAwarenessConfig,
                            currentFrame,
                            awareness,
                            observationTime,
                            "Attacking",
                            "Attack",
                            ShortUtilityActionPauseMilliseconds,
                            ref nextCombatAction,
                            ref pendingTargetCheckAt) &&
                        !skillConfig.HasActiveAttackAction)
                    {
                        nextCombatAction = observationTime.AddMilliseconds(
                            skillConfig.SkillIntervalMilliseconds);
                    }
                    continue;
                }

                var supportPartyMemberIndex = -1;
                decimal? supportPartyMemberHpPercent = null;
                // Support mode chooses a skill by the lowest party HP. Attack mode takes the best
                // ready skill in rotation order.
                if (supportMode
                        ? !TryFindSupportSkill(activeSkills, nextSkillUse,
                            awareness.PartyMemberHpPercents, observationTime,
                            targetProcess, combatAwarenessConfig, currentFrame, skillIndex,
                            skillConfig.EqualPriorityPolicy, out var skill, out var skillListIndex,
                            out supportPartyMemberIndex, out supportPartyMemberHpPercent)
                        : !TryFindNextReadySkill(activeSkills, nextSkillUse, observationTime,
                            targetProcess, combatAwarenessConfig, currentFrame, skillIndex,
                            skillConfig.EqualPriorityPolicy, out skill, out skillListIndex))
                {
                    if (!TryUseAttackAction(
                            skillConfig,
                            targetProcess,
                            combatAwarenessConfig,
                            currentFrame,
                            awareness,
                            observationTime,
                            "Attacking",
                            "Attack - skills cooling down",
                            ShortUtilityActionPauseMilliseconds,
                            ref nextCombatAction,
                            ref pendingTargetCheckAt) &&
                        !skillConfig.HasActiveAttackAction)
                    {
                        // If nothing is ready and no attack was sent, support mode rescans party
                        // HP every 50 ms. Attack mode sleeps until the earliest skill is ready.
                        nextCombatAction = supportMode
                            ? observationTime.AddMilliseconds(SupportScanIntervalMilliseconds)
                            : GetNextSkillActionAt(nextSkillUse, observationTime);
                        ReportActionStatus(observationTime, supportMode
                            ? "Scanning party HP"
                            : "All skills cooling down");
                    }
                    continue;
                }

                skillIndex = skillListIndex;
                // One-based position, used only for display.
                var skillNumber = skillIndex + 1;
                // Default reason shown when no click point could be found. TryDispatchClick
                // replaces it when the click itself fails.
                var partyMemberClickFailure = "party member region is not calibrated";
                // Support mode selects the party member by clicking the centre of their HP gauge
                // before pressing the skill key. Any missing frame, region or click skips the key
                // press.
                if (supportMode &&
                    (currentFrame is null ||
                     !TryGetPartyMemberClickPoint(
                         combatAwarenessConfig, currentFrame, supportPartyMemberIndex,
                         out var partyMemberScreenPoint) ||
                     !TryDispatchClick(
                         targetProcess, partyMemberScreenPoint,
                         AutomationInputPriority.Combat, observationTime,
                         out partyMemberClickFailure)))
                {
                    nextCombatAction = observationTime.AddMilliseconds(
                        ShortUtilityActionPauseMilliseconds);
                    ReportPauseStatus(observationTime, currentFrame is null
                        ? "Paused - party HP frame unavailable"
                        : $"Paused - {partyMemberClickFailure}");
                    continue;
                }

                if (!TryDispatchKey(
                        targetProcess,
                        skill.Key,
                        AutomationInputKind.PressKey,
                        AutomationInputPriority.Combat,
                        observationTime,
                        out var skillDispatchFailure))
                {
                    nextCombatAction = observationTime.AddMilliseconds(
                        ShortUtilityActionPauseMilliseconds);
                    ReportPauseStatus(observationTime, $"Paused - {skillDispatchFailure}");
                    continue;
                }

                // The skill's own cooldown starts when its key is sent, not when the cast ends.
                nextSkillUse[skillListIndex] = observationTime.AddMilliseconds(skill.IntervalMilliseconds);
                // The rotation pointer moves past the skill just cast and wraps around, so
                // equal-priority skills take turns under the round-robin policy.
                skillIndex = skillIndex + 1;
                if (skillIndex >= activeSkills.Count)
                {
                    skillIndex = 0;
                }

                // Example: interval 5000 ms, attack interval 800 ms and cast delay 1200 ms, with
                // an attack action, give max(min(5000, 800), 1200) = 1200 ms before the next
                // combat input.
                nextCombatAction = observationTime.AddMilliseconds(
                    GetNextCombatInputDelayAfterSkill(skillConfig, skill));
                nextCombatInputAllowedAt = nextCombatAction;
                // The next filler gap runs until the earliest skill is ready, or 50 ms when that
                // time has already passed.
                nextSkillAction = GetNextSkillActionAt(nextSkillUse, observationTime);
                ReportActionStatus(observationTime,
                    supportMode
                        ? $"Support {skillNumber}/{activeSkills.Count} -> party {supportPartyMemberIndex + 1} at {supportPartyMemberHpPercent:0.#}% -> {AutoSkillRotationConfig.FormatKeyForDisplay(skill.Key)}"
                        : $"Skill {skillNumber}/{activeSkills.Count} -> {AutoSkillRotationConfig.FormatKeyForDisplay(skill.Key)}");
                PublishDashboard(observationTime, "Casting",
                    supportMode
                        ? $"Healing party {supportPartyMemberIndex + 1} ({supportPartyMemberHpPercent:0.#}%)"
                        : $"Skill {skillNumber}/{activeSkills.Count}", awareness);
            }
        }
        catch (OperationCanceledException)
        {
            // A stop is not an error. The finally block still releases keys, and Stop or StopAsync
            // have already ended the input session.
            return;
        }
        catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
        {
            errorMessage = exception.Message;
        }
        finally
        {
            currentFrame?.Dispose();
            ReleaseEmergencyMovementKey();
            // The session is ended here only for runs that end on their own. A cancelled run had
            // it ended by the stop methods.
            if (!cancellationToken.IsCancellationRequested)
            {
                _inputDispatcher.EndSession();
            }
        }

        // An error run clears its own running state, so IsRunning becomes false and Start can be
        // called again.
        if (errorMessage is not null)
        {
            ClearRunningState(cancellationTokenSource);
            StatusChanged?.Invoke(this, $"Error: {errorMessage}");
        }

        // While paused, the helper keeps capturing and reading at the combat interval, so the
        // dashboard stays live without any input being sent.
        void RefreshPausedDashboard(DateTimeOffset pausedAt, string pauseAction)
        {
            var refreshedAt = pausedAt;
            if (ShouldCheckCombatState(
                    refreshedAt,
                    capturePerformanceConfig.CombatObservationIntervalMilliseconds))
            {
                if (sharedFrameRequired)
                {
                    currentFrame?.Dispose();
                    currentFrame = null;
                    if (TryCaptureGameFrameSafely(
                            targetProcess,
                            refreshedAt,
                            capturePerformanceConfig,
                            out var pausedFrame,
                            out var pausedFrameFailure))
                    {
                        currentFrame = pausedFrame;
                        refreshedAt = _timeProvider.GetUtcNow();
                        awareness = ReadCombatAwarenessSafely(
                            combatAwarenessConfig,
                            autoPotionConfig.Enabled,
                            currentFrame,
                            refreshedAt);
                    }
                    else
                    {
                        awareness = CombatAwarenessSnapshot.Unavailable(pausedFrameFailure) with
                        {
                            ObservedAt = refreshedAt
                        };
                    }
                }
                else
                {
                    awareness = ReadCombatAwarenessSafely(
                        combatAwarenessConfig,
                        autoPotionConfig.Enabled,
                        frame: null,
                        refreshedAt);
                }

                awareness = awareness with { EmergencyActive = emergencyStateActive };
            }

            PublishPausedDashboard(refreshedAt, pauseAction, awareness);
        }

        // Filters raw target readings against lease and debounce state, and resets the scheduling
        // locals on target changes. It reads and writes RunAsync locals, so it must only run
        // inside the loop.
        CombatAwarenessSnapshot AcceptOptimisticTargetObservation(
            CombatAwarenessSnapshot snapshot,
            DateTimeOffset observedAt)
        {
            if (supportMode)
            {
                return snapshot;
            }

            // During a buff pass the target is always reported as gone, so buffing is never taken
            // for combat.
            if (respawnBuffWindowActive)
            {
                return ApplyPostRespawnTargetReset(snapshot);
            }

            if (!combatAwarenessConfig.TargetMonitorEnabled)
            {
                return snapshot;
            }

            // A real target ends any acquisition attempt and lease, and clears the missing-sample
            // count.
            if (snapshot.HasTarget == true)
            {
                targetAcquisitionStartedAt = null;
                optimisticTargetLeaseUntil = DateTimeOffset.MinValue;
                consecutiveMissingTargetSamples = 0;
            }

            snapshot = ApplyOptimisticTargetLease(snapshot, observedAt, optimisticTargetLeaseUntil);
            if (snapshot.HasTarget is null)
            {
                return snapshot;
            }

            // Debounces losses. With ConfirmedTargetLossSampleCount = 2 and a target seen before,
            // the first missing reading is reported as still present, and the second counts as the
            // loss.
            if (snapshot.HasTarget == false)
            {
                consecutiveMissingTargetSamples++;
                if (lastObservedTarget == true &&
                    !IsConfirmedTargetLoss(lastObservedTarget, consecutiveMissingTargetSamples))
                {
                    // Returns before lastObservedTarget is updated, so that the next missing
                    // reading is still compared against a seen target.
                    return snapshot with
                    {
                        HasTarget = true,
                        Message = "Waiting to confirm target loss"
                    };
                }
            }
            else
            {
                consecutiveMissingTargetSamples = 0;
            }

            // A confirmed loss re-arms acquisition and clears delays. A newly found target only
            // clears the delays.
            if (lastObservedTarget == true && snapshot.HasTarget == false)
            {
                shouldAcquireTarget = skillConfig.HasActiveAttackAction;
                pendingTargetCheckAt = null;
                nextCombatAction = DateTimeOffset.MinValue;
                nextSkillAction = DateTimeOffset.MinValue;
            }
            else if (lastObservedTarget == false && snapshot.HasTarget == true)
            {
                nextCombatAction = DateTimeOffset.MinValue;
                nextSkillAction = DateTimeOffset.MinValue;
            }

            // The workflow is told about every definite reading, including readings changed by the
            // lease or the debounce.
            workflow.ObserveTarget(snapshot.HasTarget.Value, true, observedAt);
            lastObservedTarget = snapshot.HasTarget;
            return snapshot;
        }

        // Ends the respawn handling with an Esc press that clears any stale target, then either
        // starts the buff pass or lets targeting resume after 250 ms. It returns false when Esc
        // cannot be dispatched, leaving all state unchanged.
        bool TryResetTargetAfterRespawn(DateTimeOffset sequenceStart, string respawnDescription)
        {
            ReleaseEmergencyMovementKey();
            emergencyStateActive = false;
            emergencyEntryAt = null;
            if (!TryDispatchKey(
                    targetProcess,
                    Keys.Escape,
                    AutomationInputKind.PressKey,
                    AutomationInputPriority.Respawn,
                    sequenceStart,
                    out var resetFailure))
            {
                ReportPauseStatus(sequenceStart, $"Paused - {resetFailure}");
                return false;
            }

            lastObservedTarget = false;
            consecutiveMissingTargetSamples = 0;
            shouldAcquireTarget = skillConfig.HasActiveAttackAction;
            pendingTargetCheckAt = null;
            targetAcquisitionStartedAt = null;
            optimisticTargetLeaseUntil = DateTimeOffset.MinValue;
            nextSkillAction = DateTimeOffset.MinValue;
            nextCombatInputAllowedAt = DateTimeOffset.MinValue;
            // Buffs are recast after every respawn whenever any are configured.
            respawnBuffWindowActive = buffs.Count > 0;
            respawnBuffIndex = 0;
            // wasPlayerDead stays true during the buff pass, so the death handler cannot fire
            // again. It is cleared when the pass ends, and at once when there are no buffs.
            wasPlayerDead = respawnBuffWindowActive;
            deathConfirmationTracker.Reset();
            nextBuffCastAt = respawnBuffWindowActive
                ? GetPostRespawnBuffStartAt(sequenceStart)
                : DateTimeOffset.MinValue;
            nextCombatAction = respawnBuffWindowActive
                ? nextBuffCastAt
                : sequenceStart.AddMilliseconds(PostRespawnTargetResetMilliseconds);
            awareness = ApplyPostRespawnTargetReset(awareness with { EmergencyActive = false });
            workflow.MarkPlayerRespawned(
                respawnBuffWindowActive, targetAcquisitionRequired, sequenceStart);
            if (!respawnBuffWindowActive)
            {
                buffCooldownsResetForCurrentDeath = false;
            }

            var resetStatus = $"Post-respawn target reset ({respawnDescription}) -> Esc";
            ReportActionStatus(sequenceStart, resetStatus);
            PublishDashboard(sequenceStart, respawnBuffWindowActive ? "Buffing" : "Targeting",
                resetStatus, awareness);
            return true;
        }

        // Either starts the return route or falls back to the Esc reset. Starting the route always
        // succeeds, because the first key press happens in a later tick.
        bool TryFinishPostRespawnSequence(
            DateTimeOffset recoveryStart,
            AutoRespawnButton? respawnAction,
            string respawnDescription)
        {
            if (!ShouldRunPostRespawnReturn(autoRespawnConfig, respawnAction))
            {
                return TryResetTargetAfterRespawn(recoveryStart, respawnDescription);
            }

            // Clears all emergency, target and buff-pass state, because the route stages take over
            // input until the route is complete.
            ReleaseEmergencyMovementKey();
            emergencyStateActive = false;
            emergencyEntryAt = null;
            lastObservedTarget = false;
            consecutiveMissingTargetSamples = 0;
            shouldAcquireTarget = false;
            pendingTargetCheckAt = null;
            targetAcquisitionStartedAt = null;
            optimisticTargetLeaseUntil = DateTimeOffset.MinValue;
            nextSkillAction = DateTimeOffset.MinValue;
            respawnBuffWindowActive = false;
            respawnBuffIndex = 0;
            nextBuffCastAt = DateTimeOffset.MinValue;
            nextCombatAction = DateTimeOffset.MinValue;
            postRespawnMoveCommandsDispatched = 0;
            postRespawnReturnRoute.Reset();
            lastPostRespawnMapTransitionAt = DateTimeOffset.MinValue;
            mapMarkerArrivalTracker.Reset();
            // Mounting first, when allowed, delays the first stage by the configured mount delay.
            // Otherwise the map opens right away.
            postRespawnReturnStage = autoRespawnConfig.CanUseMountAfterRespawn
                ? PostRespawnReturnStage.Mount
                : PostRespawnReturnStage.OpenMap;
            nextPostRespawnReturnActionAt = autoRespawnConfig.CanUseMountAfterRespawn
                ? recoveryStart.AddMilliseconds(autoRespawnConfig.MountDelayMilliseconds)
                : recoveryStart;
            deathConfirmationTracker.Reset();
            workflow.BeginReturnToSpot(recoveryStart);
            var returnStatus = $"Post-respawn return started ({respawnDescription})";
            ReportActionStatus(recoveryStart, returnStatus);
            PublishDashboard(recoveryStart, "Returning", returnStatus,
                awareness with { HasTarget = false, EmergencyActive = false });
            return true;
        }
    }

    /// <summary>
    /// Input is allowed only while the target process owns the foreground window. errorMessage is
    /// set to null, so a false result means wait, not fail.
    /// </summary>
    private static bool TryPrepareInputTarget(string targetProcess, bool foregroundOnly,
        out string? errorMessage)
    {
        errorMessage = null;
        return IsInputDispatchAllowed(WindowHelper.IsProcessInForeground(targetProcess));
    }

    internal static bool IsInputDispatchAllowed(bool targetProcessIsForeground)
    {
        return targetProcessIsForeground;
    }

    /// <summary>
    /// A return runs only when the config allows it: always after a plain respawn, and after a
    /// leader respawn only when that option is on. A null action never qualifies.
    /// </summary>
    internal static bool ShouldRunPostRespawnReturn(
        AutoRespawnConfig config,
        AutoRespawnButton? respawnAction)
    {
        return config.CanReturnToSpot &&
               (respawnAction is AutoRespawnButton.Respawn ||
                (config.ReturnAfterLeaderRespawn &&
                 respawnAction is AutoRespawnButton.Leader));
    }

    /// <summary>
    /// Clamps the configured delay into the range 40–80 ms. Example: 200 becomes 80, 10 becomes 40,
    /// and 60 stays 60.
    /// </summary>
    internal static int GetTargetAcquireDelay(AutoSkillRotationConfig skillConfig)
    {
        return Math.Max(
            TargetCheckAfterAttackMilliseconds,
            Math.Min(skillConfig.TargetAcquireDelayMilliseconds,
                TargetAcquireRetryMilliseconds));
    }

    /// <summary>
    /// Only a definite "no target" reading is rewritten, and only while now is before leaseUntil.
    /// Unknown readings and found targets pass through unchanged.
    /// </summary>
    internal static CombatAwarenessSnapshot ApplyOptimisticTargetLease(
        CombatAwarenessSnapshot awareness,
        DateTimeOffset now,
        DateTimeOffset leaseUntil)
    {
        if (awareness.HasTarget != false || now >= leaseUntil)
        {
            return awareness;
        }

        return awareness with
        {
            HasTarget = true,
            Message = "Target accepted from attack acquisition"
        };
    }

    /// <summary>
    /// Example: acquisition started at t. At t+219 ms this returns false, and at t+220 ms it
    /// returns true, provided the target is still missing.
    /// </summary>
    internal static bool ShouldActivateOptimisticTargetLease(
        bool targetMissing,
        DateTimeOffset? acquisitionStartedAt,
        DateTimeOffset now)
    {
        return targetMissing &&
               acquisitionStartedAt.HasValue &&
               now - acquisitionStartedAt.Value >=
               TimeSpan.FromMilliseconds(TargetAcquisitionGraceMilliseconds);
    }

    internal static bool IsConfirmedTargetLoss(
        bool? lastObservedTarget,
        int consecutiveMissingSamples)
    {
        return lastObservedTarget == true &&
               consecutiveMissingSamples >= ConfirmedTargetLossSampleCount;
    }

    internal static DateTimeOffset GetNextBuffCastAt(DateTimeOffset now)
    {
        return GetNextBuffCastAt(now, 0);
    }

    /// <summary>
    /// Example: a cast delay of 2500 ms gives now+2500 ms. A delay of 500 ms, or a negative delay
    /// clamped to 0, gives now+1750 ms.
    /// </summary>
    internal static DateTimeOffset GetNextBuffCastAt(
        DateTimeOffset now,
        int castDelayMilliseconds)
    {
        return now.AddMilliseconds(Math.Max(
            BuffCastRecoveryMilliseconds,
            NormalizeCastDelay(castDelayMilliseconds)));
    }

    internal static DateTimeOffset GetPostRespawnBuffStartAt(DateTimeOffset now)
    {
        return now.AddMilliseconds(PostRespawnTargetResetMilliseconds);
    }

    internal static CombatAwarenessSnapshot ApplyPostRespawnTargetReset(
        CombatAwarenessSnapshot awareness)
    {
        return awareness with
        {
            HasTarget = false,
            Message = "Target reset after respawn"
        };
    }

    internal static int GetAttackFillerDelay(AutoSkillRotationConfig skillConfig)
    {
        return AutoSkillRotationConfig.NormalizeAttackInterval(
            skillConfig.AttackIntervalMilliseconds);
    }

    /// <summary>
    /// With an attack action, the wait is the shorter of the skill's interval and the attack
    /// interval, so fillers can run in between. Without one it is 50 ms. In both cases the cast
    /// delay is a floor.
    /// </summary>
    internal static int GetNextCombatInputDelayAfterSkill(
        AutoSkillRotationConfig skillConfig,
        SkillRule skill)
    {
        ArgumentNullException.ThrowIfNull(skillConfig);
        ArgumentNullException.ThrowIfNull(skill);

        return Math.Max(
            skillConfig.HasActiveAttackAction
                ? Math.Min(skill.IntervalMilliseconds, GetAttackFillerDelay(skillConfig))
                : ShortUtilityActionPauseMilliseconds,
            NormalizeCastDelay(skill.CastDelayMilliseconds));
    }

    /// <summary>
    /// Limits cast delays to between 0 and 3,600,000 ms (one hour).
    /// </summary>
    internal static int NormalizeCastDelay(int milliseconds)
    {
        return Math.Clamp(milliseconds, 0, 3600000);
    }

    /// <summary>
    /// Example: ready times now+300 ms and now−100 ms give now+50 ms, because the earliest has
    /// passed. Ready times now+300 ms and now+900 ms give now+300 ms.
    /// </summary>
    internal static DateTimeOffset GetNextSkillActionAt(
        IReadOnlyList<DateTimeOffset> nextSkillUse,
        DateTimeOffset now)
    {
        if (nextSkillUse.Count == 0)
        {
            return now.AddMilliseconds(ShortUtilityActionPauseMilliseconds);
        }

        var nextSkillReadyAt = nextSkillUse.Min();
        return nextSkillReadyAt > now
            ? nextSkillReadyAt
            : now.AddMilliseconds(ShortUtilityActionPauseMilliseconds);
    }

    internal static DateTimeOffset GetNextCombatActionAfterAttackFillerWait(
        AutoSkillRotationConfig skillConfig,
        DateTimeOffset scheduledAttackRetryAt,
        DateTimeOffset nextSkillAction)
    {
        ArgumentNullException.ThrowIfNull(skillConfig);

        return skillConfig.HasActiveAttackAction
            ? scheduledAttackRetryAt
            : nextSkillAction;
    }

    private bool TryDispatchKey(
        string targetProcess,
        Keys key,
        AutomationInputKind kind,
        AutomationInputPriority priority,
        DateTimeOffset requestedAt,
        out string failureReason)
    {
        return _inputDispatcher.TryDispatch(new AutomationInputAction(
            targetProcess,
            kind,
            priority,
            requestedAt,
            key), out failureReason);
    }

    private bool TryDispatchClick(
        string targetProcess,
        Point screenPoint,
        AutomationInputPriority priority,
        DateTimeOffset requestedAt,
        out string failureReason)
    {
        return _inputDispatcher.TryDispatch(new AutomationInputAction(
            targetProcess,
            AutomationInputKind.ClickLeft,
            priority,
            requestedAt,
            ScreenPoint: screenPoint), out failureReason);
    }

    /// <summary>
    /// Sends one attack, by key or by a click on the calibrated attack button. Returns false
    /// without input when no attack action exists or the attack interval has not passed. On success
    /// it schedules the target follow-up and the next combat step.
    /// </summary>
    private bool TryUseAttackAction(
        AutoSkillRotationConfig skillConfig,
        string targetProcess,
        CombatAwarenessConfig combatAwarenessConfig,
        CapturedGameFrame? frame,
        CombatAwarenessSnapshot awareness,
        DateTimeOffset now,
        string dashboardState,
        string actionLabel,
        int nextDelayMilliseconds,
        ref DateTimeOffset nextCombatAction,
        ref DateTimeOffset? pendingTargetCheckAt)
    {
        if (!skillConfig.HasActiveAttackAction)
        {
            return false;
        }

        var attackIntervalMilliseconds = GetAttackFillerDelay(skillConfig);
        // The attack interval is shared by every caller — fillers, acquisition and plain attacks —
        // through _lastAttackActionUse.
        var nextAttackAt = _lastAttackActionUse.AddMilliseconds(attackIntervalMilliseconds);
        if (now < nextAttackAt)
        {
            // Example: the next attack is due in 12.3 ms, so the loop retries in 12.3 ms. It never
            // waits more than 50 ms, or less than 1 ms.
            nextCombatAction = now.AddMilliseconds(
                Math.Min(ShortUtilityActionPauseMilliseconds,
                    Math.Max(1, (nextAttackAt - now).TotalMilliseconds)));
            return false;
        }

        string actionText;
        bool actionSucceeded;
        string failureReason = string.Empty;
        if (skillConfig.AttackInputMode == AttackInputMode.MouseClick)
        {
            // Click mode needs a frame to place the click. The button centre comes from the scaled
            // calibration region.
            actionSucceeded = frame is not null &&
                              TryGetAttackButtonClickPoint(
                                  combatAwarenessConfig, frame, out var attackScreenPoint) &&
                              TryDispatchClick(
                                  targetProcess, attackScreenPoint,
                                  AutomationInputPriority.Combat, now, out failureReason);
            // Chooses the reason shown for a failed click: no frame, no usable region, or the
            // dispatcher's own failure text.
            if (frame is null)
            {
                failureReason = "attack button frame is unavailable";
            }
            else if (!actionSucceeded && string.IsNullOrWhiteSpace(failureReason))
            {
                failureReason = "attack button region is not calibrated";
            }
            actionText = "Mouse click";
        }
        else
        {
            actionSucceeded = TryDispatchKey(
                targetProcess,
                skillConfig.ActiveAttackKey,
                AutomationInputKind.PressKey,
                AutomationInputPriority.Combat,
                now,
                out failureReason);
            actionText = AutoSkillRotationConfig.FormatKeyForDisplay(skillConfig.ActiveAttackKey);
        }

        if (!actionSucceeded)
        {
            nextCombatAction = now.AddMilliseconds(
                ShortUtilityActionPauseMilliseconds);
            ReportPauseStatus(now, $"Paused - {failureReason}");
            return false;
        }

        _lastAttackActionUse = now;
        if (skillConfig.AttackInputMode == AttackInputMode.MouseClick)
        {
            CalibrationActionAttempted?.Invoke(this, "attack_button");
        }
        // The follow-up read is scheduled only when a target monitor exists to answer it.
        pendingTargetCheckAt = combatAwarenessConfig.TargetMonitorEnabled
            ? now.AddMilliseconds(TargetCheckAfterAttackMilliseconds)
            : null;
        nextCombatAction = now.AddMilliseconds(Math.Max(
            TargetCheckAfterAttackMilliseconds,
            nextDelayMilliseconds));
        ReportActionStatus(now, $"{actionLabel} -> {actionText}");
        PublishDashboard(now, dashboardState, actionLabel, awareness);
        return true;
    }

    /// <summary>
    /// Picks the ready skill with the lowest Priority value. Ties go to list order under
    /// StrictTopToBottom, and otherwise to the first one found going forward from startIndex. Lists
    /// of different lengths are rejected.
    /// </summary>
    internal static bool TryFindNextReadySkill(
        IReadOnlyList<SkillRule> skills,
        IReadOnlyList<DateTimeOffset> nextSkillUse,
        DateTimeOffset now,
        string targetProcess,
        CombatAwarenessConfig combatAwarenessConfig,
        CapturedGameFrame? frame,
        int startIndex,
        EqualPriorityPolicy equalPriorityPolicy,
        out SkillRule skill,
        out int skillIndex)
    {
        skill = null!;
        skillIndex = 0;

        if (skills.Count == 0 || nextSkillUse.Count != skills.Count)
        {
            return false;
        }

        var readySkills = new List<(int Index, SkillRule Skill)>();
        for (var offset = 0; offset < skills.Count; offset++)
        {
            // startIndex is clamped into the list, so a stale pointer cannot index outside it.
            var candidateIndex = (Math.Clamp(startIndex, 0, skills.Count - 1) + offset) % skills.Count;
            if (nextSkillUse[candidateIndex] <= now)
            {
                readySkills.Add((candidateIndex, skills[candidateIndex]));
            }
        }

        if (readySkills.Count == 0)
        {
            return false;
        }

        var normalizedStart = Math.Clamp(startIndex, 0, skills.Count - 1);
        // Example: three equal-priority skills, startIndex 1, with 0 and 2 ready. Round-robin
        // distances are 0→2 and 2→1, so skill 2 wins. StrictTopToBottom picks skill 0.
        var selected = readySkills
            .OrderBy(candidate => candidate.Skill.Priority)
            .ThenBy(candidate => equalPriorityPolicy == EqualPriorityPolicy.StrictTopToBottom
                ? candidate.Index
                : (candidate.Index - normalizedStart + skills.Count) % skills.Count)
            .First();
        skill = selected.Skill;
        skillIndex = selected.Index;
        return true;
    }

    /// <summary>
    /// Heals only the party member with the lowest valid HP, choosing among ready skills whose HP
    /// threshold that member is below. Ties are broken the same way as TryFindNextReadySkill.
    /// </summary>
    internal static bool TryFindSupportSkill(
        IReadOnlyList<SkillRule> skills,
        IReadOnlyList<DateTimeOffset> nextSkillUse,
        IReadOnlyList<decimal?> partyMemberHpPercents,
        DateTimeOffset now,
        string targetProcess,
        CombatAwarenessConfig combatAwarenessConfig,
        CapturedGameFrame? frame,
        int startIndex,
        EqualPriorityPolicy equalPriorityPolicy,
        out SkillRule skill,
        out int skillIndex,
        out int partyMemberIndex,
        out decimal? partyMemberHpPercent)
    {
        skill = null!;
        skillIndex = 0;
        partyMemberIndex = -1;
        partyMemberHpPercent = null;
        if (skills.Count == 0 || nextSkillUse.Count != skills.Count ||
            partyMemberHpPercents.Count == 0)
        {
            return false;
        }

        // Null readings and readings outside 0–100 are dropped. The original index is kept so that
        // the right gauge can be clicked.
        var sortedPartyMembers = partyMemberHpPercents
            .Select((hp, index) => (Hp: hp, Index: index))
            .Where(item => item.Hp is >= 0 and <= 100)
            .Select(item => (Index: item.Index, Hp: item.Hp!.Value))
            .OrderBy(item => item.Hp)
            .ToArray();
        if (sortedPartyMembers.Length == 0)
        {
            return false;
        }

        var lowestMember = sortedPartyMembers[0];
        var observedHp = lowestMember.Hp;
        var normalizedStart = Math.Clamp(startIndex, 0, skills.Count - 1);
        // Example: the lowest member is at 42%. A skill with threshold 50 qualifies, and a skill
        // with threshold 40 does not, because the comparison is strictly below.
        var selected = skills.Select((rule, index) => (Rule: rule, Index: index))
            .Where(candidate => nextSkillUse[candidate.Index] <= now &&
                                observedHp < candidate.Rule.HpThresholdPercent)
            .OrderBy(candidate => candidate.Rule.Priority)
            .ThenBy(candidate => equalPriorityPolicy == EqualPriorityPolicy.StrictTopToBottom
                ? candidate.Index
                : (candidate.Index - normalizedStart + skills.Count) % skills.Count)
            .ToList();
        if (selected.Count == 0)
        {
            return false;
        }

        skill = selected[0].Rule;
        skillIndex = selected[0].Index;
        partyMemberIndex = lowestMember.Index;
        partyMemberHpPercent = observedHp;
        return true;
    }

    /// <summary>
    /// Returns the screen point at the centre of one party member's calibrated HP gauge. The gauge
    /// is scaled to the frame and clipped to the client area, and regions of 1 px or less are
    /// rejected.
    /// </summary>
    internal static bool TryGetPartyMemberClickPoint(
        CombatAwarenessConfig awarenessConfig,
        CapturedGameFrame frame,
        int partyMemberIndex,
        out Point screenPoint)
    {
        screenPoint = Point.Empty;
        if (partyMemberIndex < 0 ||
            partyMemberIndex >= awarenessConfig.PartyMemberHpGauges.Count)
        {
            return false;
        }

        var clientRegion = Rectangle.Intersect(
            awarenessConfig.ScaleToClient(frame.Size)
                .PartyMemberHpGauges[partyMemberIndex].ToRectangle(),
            new Rectangle(Point.Empty, frame.Size));
        if (clientRegion.Width <= 1 || clientRegion.Height <= 1)
        {
            return false;
        }

        // Example: client origin (100, 50) and clipped region (200, 300, 40×20) give the screen
        // point (320, 360).
        screenPoint = new Point(
            frame.ClientBounds.Left + clientRegion.Left + (clientRegion.Width / 2),
            frame.ClientBounds.Top + clientRegion.Top + (clientRegion.Height / 2));
        return true;
    }

    internal static bool TryGetAttackButtonClickPoint(
        CombatAwarenessConfig awarenessConfig,
        CapturedGameFrame frame,
        out Point screenPoint)
    {
        ArgumentNullException.ThrowIfNull(awarenessConfig);
        ArgumentNullException.ThrowIfNull(frame);

        var clientRegion = Rectangle.Intersect(
            awarenessConfig.ScaleToClient(frame.Size)
                .AttackButton.ToRectangle(),
            new Rectangle(Point.Empty, frame.Size));
        if (clientRegion.Width <= 1 || clientRegion.Height <= 1)
        {
            screenPoint = Point.Empty;
            return false;
        }

        screenPoint = new Point(
            frame.ClientBounds.Left + clientRegion.Left + (clientRegion.Width / 2),
            frame.ClientBounds.Top + clientRegion.Top + (clientRegion.Height / 2));
        return true;
    }

    /// <summary>
    /// The waypoint count is passed as the index, which FormatReturnTargetName and the route treat
    /// as the final return spot after the intermediate stops.
    /// </summary>
    internal static bool TryGetReturnSpotClickPoint(
        AutoRespawnConfig config,
        CapturedGameFrame frame,
        out Point screenPoint)
    {
        return TryGetReturnTargetClickPoint(
            config, config.ReturnWaypoints.Count, frame, out screenPoint);
    }

    /// <summary>
    /// Centre of the return target at targetIndex, scaled to the frame and clipped to the client
    /// area, converted to screen coordinates.
    /// </summary>
    internal static bool TryGetReturnTargetClickPoint(
        AutoRespawnConfig config,
        int targetIndex,
        CapturedGameFrame frame,
        out Point screenPoint)
    {
        ArgumentNullException.ThrowIfNull(config);
        ArgumentNullException.ThrowIfNull(frame);
        screenPoint = Point.Empty;

        var clientRegion = Rectangle.Intersect(
            config.GetFixedReturnTargetAt(targetIndex, frame.Size).ToRectangle(),
            new Rectangle(Point.Empty, frame.Size));
        if (clientRegion.Width <= 1 || clientRegion.Height <= 1)
        {
            return false;
        }

        screenPoint = new Point(
            frame.ClientBounds.Left + clientRegion.Left + (clientRegion.Width / 2),
            frame.ClientBounds.Top + clientRegion.Top + (clientRegion.Height / 2));
        return true;
    }

    /// <summary>
    /// Example: with 2 waypoints, index 0 gives "intermediate stop 1/2" and index 2 gives "final
    /// return spot".
    /// </summary>
    internal static string FormatReturnTargetName(int targetIndex, int waypointCount)
    {
        return targetIndex >= waypointCount
            ? "final return spot"
            : $"intermediate stop {targetIndex + 1}/{waypointCount}";
    }

    /// <summary>
    /// Example: with 3 targets, index 1 gives 2 and index 2 gives null. A negative result is also
    /// rejected.
    /// </summary>
    internal static int? GetNextPostRespawnReturnTargetIndex(
        int currentTargetIndex,
        int targetCount)
    {
        var nextTargetIndex = currentTargetIndex + 1;
        return nextTargetIndex is >= 0 && nextTargetIndex < targetCount
            ? nextTargetIndex
            : null;
    }

    /// <summary>
    /// Also records the check time. Calling it consumes the interval, so a tick that calls it and
    /// then skips the check still delays the next one.
    /// </summary>
    private bool ShouldCheckCombatState(DateTimeOffset now,
        int observationIntervalMilliseconds)
    {
        if (now - _lastCombatStateCheck < TimeSpan.FromMilliseconds(
                observationIntervalMilliseconds))
        {
            return false;
        }

        _lastCombatStateCheck = now;
        return true;
    }

    /// <summary>
    /// Wraps the static check and stores the time only when a check is due.
    /// </summary>
    private bool ShouldCheckAutoRespawn(
        AutoRespawnConfig respawnConfig,
        CombatAwarenessConfig awarenessConfig,
        CombatAwarenessSnapshot awareness,
        bool playerDeathConfirmed,
        DateTimeOffset now)
    {
        if (!ShouldCheckAutoRespawn(
                respawnConfig, awarenessConfig, awareness, playerDeathConfirmed,
                now, _lastRespawnCheck))
        {
            return false;
        }

        _lastRespawnCheck = now;
        return true;
    }

    private bool ShouldCheckAutoPotion(AutoPotionConfig config, DateTimeOffset now,
        int observationIntervalMilliseconds)
    {
        if (!config.Enabled)
        {
            return false;
        }

        if (now - _lastPotionCheck < TimeSpan.FromMilliseconds(
                observationIntervalMilliseconds))
        {
            return false;
        }

        _lastPotionCheck = now;
        return true;
    }

    /// <summary>
    /// Requires auto respawn, a handled death and HP still below the clamped threshold, plus at
    /// least the death check interval since the last respawn check.
    /// </summary>
    internal static bool ShouldCheckAutoRespawn(AutoRespawnConfig respawnConfig,
        CombatAwarenessConfig awarenessConfig, CombatAwarenessSnapshot awareness,
        bool playerDeathConfirmed, DateTimeOffset now, DateTimeOffset lastCheck)
    {
        if (!respawnConfig.Enabled)
        {
            return false;
        }

        if (!playerDeathConfirmed || HasRecoveredPlayerHp(
                awareness, respawnConfig.DeathHpThresholdPercent))
        {
            return false;
        }
        return now - lastCheck >= TimeSpan.FromMilliseconds(respawnConfig.DeathCheckIntervalMilliseconds);
    }

    private bool ShouldCheckAutoPartyInvite(AutoPartyInviteConfig config, DateTimeOffset now)
    {
        if (!config.Enabled)
        {
            return false;
        }

        if (now - _lastPartyInviteCheck < TimeSpan.FromMilliseconds(
                PartyInviteCheckIntervalMilliseconds))
        {
            return false;
        }

        _lastPartyInviteCheck = now;
        return true;
    }

    /// <summary>
    /// All pause messages share one 2-second throttle. A different pause reason arriving within 2 s
    /// of another is dropped, not queued.
    /// </summary>
    private void ReportPauseStatus(DateTimeOffset now, string status)
    {
        if (now - _lastPauseStatusUpdate < TimeSpan.FromSeconds(2))
        {
            return;
        }

        _lastPauseStatusUpdate = now;
        StatusChanged?.Invoke(this, status);
    }

    /// <summary>
    /// Action messages are throttled to one per 100 ms, independently of pause messages.
    /// </summary>
    private void ReportActionStatus(DateTimeOffset now, string status)
    {
        if (now - _lastActionStatusUpdate < TimeSpan.FromMilliseconds(100))
        {
            return;
        }

        _lastActionStatusUpdate = now;
        StatusChanged?.Invoke(this, status);
    }

    /// <summary>
    /// Buffs are ordered for casting, and a buff cast within its duration stays delayed. Example:
    /// cast 20 s ago with a 30 s duration gives NextUse 10 s from now.
    /// </summary>
    private List<BuffRuntimeState> CreateBuffRuntimeStates(
        IReadOnlyList<BuffRule> buffRules,
        DateTimeOffset now)
    {
        return OrderBuffRulesForCasting(buffRules).Select(rule =>
        {
            var nextUse = DateTimeOffset.MinValue;
            var signature = GetBuffSignature(rule);
            if (_lastBuffUseBySignature.TryGetValue(signature, out var lastUse))
            {
                var activeUntil = lastUse.AddMilliseconds(rule.DurationMilliseconds);
                if (activeUntil > now)
                {
                    nextUse = activeUntil;
                }
            }

            return new BuffRuntimeState(rule, signature, nextUse);
        }).ToList();
    }

    /// <summary>
    /// A stable order: by Priority, then by original position.
    /// </summary>
    internal static IReadOnlyList<BuffRule> OrderBuffRulesForCasting(
        IReadOnlyList<BuffRule> buffRules)
    {
        return buffRules
            .Select((rule, index) => new { Rule = rule, Index = index })
            .OrderBy(candidate => candidate.Rule.Priority)
            .ThenBy(candidate => candidate.Index)
            .Select(candidate => candidate.Rule)
            .ToArray();
    }

    /// <summary>
    /// Casts at most one due buff. The workflow must accept a Refresh buffing phase first, and is
    /// always taken out of buffing again, even when the key fails. The rotation pointer advances
    /// only on success.
    /// </summary>
    private bool TryUseDueBuff(
        List<BuffRuntimeState> buffs,
        string targetProcess,
        CombatAwarenessConfig combatAwarenessConfig,
        CapturedGameFrame? frame,
        CombatWorkflowStateMachine workflow,
        bool targetAcquisitionRequired,
        DateTimeOffset now,
        ref int nextBuffIndex,
        EqualPriorityPolicy equalPriorityPolicy,
        out string? status,
        out int castDelayMilliseconds)
    {
        status = null;
        castDelayMilliseconds = 0;
        if (buffs.Count == 0)
        {
            nextBuffIndex = 0;
            return false;
        }

        var buffIndex = FindDueBuffIndex(buffs, now, nextBuffIndex, equalPriorityPolicy);

        if (buffIndex < 0)
        {
            return false;
        }

        var buff = buffs[buffIndex];
        if (!workflow.BeginBuffing(CombatBuffReason.Refresh, now).Accepted)
        {
            return false;
        }
        status = CastBuff(buff, targetProcess, now);
        workflow.CompleteBuffing(targetAcquisitionRequired, now);
        if (status is null)
        {
            return false;
        }

        nextBuffIndex = (buffIndex + 1) % buffs.Count;
        castDelayMilliseconds = buff.Rule.CastDelayMilliseconds;
        return true;
    }

    /// <summary>
    /// Same ordering as skills, over the buffs whose NextUse has passed. Returns −1 when none is
    /// due.
    /// </summary>
    internal static int FindDueBuffIndex(
        IReadOnlyList<BuffRuntimeState> buffs,
        DateTimeOffset now,
        int startIndex,
        EqualPriorityPolicy equalPriorityPolicy)
    {
        if (buffs.Count == 0)
        {
            return -1;
        }

        var normalizedStartIndex = Math.Clamp(startIndex, 0, buffs.Count - 1);
        return Enumerable.Range(0, buffs.Count)
            .Where(index => IsBuffIntervalComplete(now, buffs[index].NextUse))
            .OrderBy(index => buffs[index].Rule.Priority)
            .ThenBy(index => equalPriorityPolicy == EqualPriorityPolicy.StrictTopToBottom
                ? index
                : (index - normalizedStartIndex + buffs.Count) % buffs.Count)
            .DefaultIfEmpty(-1)
            .First();
    }

    /// <summary>
    /// Sends the buff key. On success it sets the next use to now plus duration, remembers the cast
    /// and saves all remembered casts at once. Returns null when the key could not be sent.
    /// </summary>
    private string? CastBuff(BuffRuntimeState buff, string targetProcess, DateTimeOffset now)
    {
        if (!TryDispatchKey(
                targetProcess,
                buff.Rule.Key,
                AutomationInputKind.PressKey,
                AutomationInputPriority.Combat,
                now,
                out var buffDispatchFailure))
        {
            ReportPauseStatus(now, $"Paused - {buffDispatchFailure}");
            return null;
        }

        buff.NextUse = GetNextBuffUseAt(now, buff.Rule.DurationMilliseconds);
        _lastBuffUseBySignature[buff.Signature] = now;
        SaveBuffLastUses(_lastBuffUseBySignature);
        return $"Buff refresh -> {AutoSkillRotationConfig.FormatKeyForDisplay(buff.Rule.Key)}";
    }

    internal static bool HasRemainingRespawnBuff(int nextBuffIndex, int buffCount)
    {
        return nextBuffIndex >= 0 && nextBuffIndex < buffCount;
    }

    internal static bool IsBuffIntervalComplete(DateTimeOffset now, DateTimeOffset nextUse)
    {
        return now >= nextUse;
    }

    internal static BuffSequenceDecision GetBuffSequenceDecision(
        DateTimeOffset now,
        DateTimeOffset nextUse)
    {
        if (!IsBuffIntervalComplete(now, nextUse))
        {
            return BuffSequenceDecision.SkipAlreadyActive;
        }

        return BuffSequenceDecision.Cast;
    }

    internal static DateTimeOffset GetNextBuffUseAt(
        DateTimeOffset castAt,
        int intervalMilliseconds)
    {
        return castAt.AddMilliseconds(intervalMilliseconds);
    }

    /// <summary>
    /// The alive condition only applies when the alive detector is on. Without it, a null alive
    /// reading does not block refreshes.
    /// </summary>
    internal static bool ShouldCheckRegularBuffs(
        int buffCount,
        bool aliveDetectorEnabled,
        bool? isPlayerAlive,
        bool hasActiveTarget,
        bool automatedRespawnRebuffPending,
        bool respawnBuffWindowActive)
    {
        return buffCount > 0 &&
               !hasActiveTarget &&
               !automatedRespawnRebuffPending &&
               !respawnBuffWindowActive &&
               (!aliveDetectorEnabled || isPlayerAlive == true);
    }

    /// <summary>
    /// The threshold is clamped to 1–50% and a missing HP reading counts as 0. Example with
    /// threshold 10 and HP 5: a visible calibrated window gives false, and otherwise the result is
    /// null. HP 12 gives true either way.
    /// </summary>
    internal static bool? GetDeathEligibleAliveObservation(
        bool? isPlayerAlive,
        bool respawnWindowRequired,
        bool respawnWindowVisible,
        decimal? playerHpPercent = null,
        decimal deathHpThresholdPercent = 10m)
    {
        var effectiveHp = playerHpPercent ?? 0m;
        var effectiveHpThreshold = Math.Clamp(deathHpThresholdPercent, 1m, 50m);
        if (!respawnWindowRequired || !respawnWindowVisible)
        {
            return effectiveHp >= effectiveHpThreshold ? true : null;
        }

        return effectiveHp >= effectiveHpThreshold;
    }

    internal static bool? IsPlayerRecoveredFromDeath(
        CombatAwarenessSnapshot awareness,
        decimal deathHpThresholdPercent,
        bool respawnWindowVisible = false)
    {
        if (HasRecoveredPlayerHp(awareness, deathHpThresholdPercent))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Needs an actual HP reading at or above the clamped threshold. A missing reading never counts
    /// as recovered.
    /// </summary>
    private static bool HasRecoveredPlayerHp(
        CombatAwarenessSnapshot awareness,
        decimal deathHpThresholdPercent)
    {
        return awareness.PlayerHpPercent is { } hp &&
               hp >= Math.Clamp(deathHpThresholdPercent, 1m, 50m);
    }

    internal static DateTimeOffset GetPostRespawnMoveCommandReadyAt(
        DateTimeOffset commandProcessedAt,
        int moveCommandIntervalMilliseconds)
    {
        return commandProcessedAt.AddMilliseconds(
            Math.Max(0, moveCommandIntervalMilliseconds));
    }

    /// <summary>
    /// Frames captured at the exact transition moment are not fresh. The frame must be strictly
    /// later.
    /// </summary>
    internal static bool IsPostRespawnMapFrameFresh(
        [NotNullWhen(true)] CapturedGameFrame? frame,
        DateTimeOffset latestMapTransitionAt)
    {
        return frame is not null && frame.CapturedAt > latestMapTransitionAt;
    }

    /// <summary>
    /// The route is only told about the marker once the confirmation tracker agrees, so unconfirmed
    /// single frames never move it.
    /// </summary>
    internal static bool ObservePostRespawnTargetMarker(
        PostRespawnReturnRouteTracker route,
        MapMarkerArrivalTracker confirmation,
        DateTimeOffset frameCapturedAt,
        bool markerInsideCurrentTarget)
    {
        ArgumentNullException.ThrowIfNull(route);
        ArgumentNullException.ThrowIfNull(confirmation);

        var arrivalConfirmed = confirmation.Observe(frameCapturedAt, markerInsideCurrentTarget);
        if (arrivalConfirmed)
        {
            route.ObserveMarker(markerInsideCurrentTarget);
        }

        return arrivalConfirmed;
    }

    internal static PostRespawnReturnStage GetPostRespawnStageAfterMapKeySettled(
        bool markerArrivalDetectionEnabled)
    {
        return markerArrivalDetectionEnabled
            ? PostRespawnReturnStage.CheckArrival
            : PostRespawnReturnStage.ClickSpot;
    }

    internal static PostRespawnReturnStage GetPostRespawnStageAfterArrivalObservation(
        bool currentTargetReached,
        bool arrivalConfirmed)
    {
        if (arrivalConfirmed)
        {
            return PostRespawnReturnStage.CloseMapAfterArrival;
        }

        return currentTargetReached
            ? PostRespawnReturnStage.CheckArrival
            : PostRespawnReturnStage.ClickSpot;
    }

    internal static PostRespawnReturnStage GetPostRespawnStageAfterMoveCommand(
        bool markerArrivalDetectionEnabled)
    {
        return markerArrivalDetectionEnabled
            ? PostRespawnReturnStage.WaitForNextCommand
            : PostRespawnReturnStage.Complete;
    }

    internal static bool ShouldPauseCombatForPostRespawnReturn(PostRespawnReturnStage stage)
    {
        return stage != PostRespawnReturnStage.None;
    }

    /// <summary>
    /// With alive detection, readiness waits for a true reading. Without it, readiness waits only
    /// for the fallback time.
    /// </summary>
    internal static bool IsAutomatedRespawnReadyForRebuff(
        bool aliveDetectorEnabled,
        bool? isPlayerAlive,
        DateTimeOffset now,
        DateTimeOffset fallbackReadyAt)
    {
        return aliveDetectorEnabled
            ? isPlayerAlive == true
            : now >= fallbackReadyAt;
    }

    /// <summary>
    /// Saves only when at least one remembered cast was actually removed.
    /// </summary>
    private void ResetBuffCooldownsAfterDeath(
        IReadOnlyList<BuffRuntimeState> buffs)
    {
        if (ClearBuffCooldownsAfterDeath(buffs, _lastBuffUseBySignature))
        {
            SaveBuffLastUses(_lastBuffUseBySignature);
        }
    }

    /// <summary>
    /// Every buff becomes due immediately, even one whose signature had no remembered cast.
    /// </summary>
    internal static bool ClearBuffCooldownsAfterDeath(
        IReadOnlyList<BuffRuntimeState> buffs,
        IDictionary<string, DateTimeOffset> rememberedLastUses)
    {
        var removedRememberedUse = false;
        foreach (var buff in buffs)
        {
            buff.NextUse = DateTimeOffset.MinValue;
            removedRememberedUse |= rememberedLastUses.Remove(buff.Signature);
        }
        return removedRememberedUse;
    }

    /// <summary>
    /// Capture is skipped while the health monitor defers it. A failed capture, a stale result and
    /// an exception each record a failure, and a frame that is produced but rejected is disposed.
    /// </summary>
    private bool TryCaptureGameFrameSafely(
        string targetProcess,
        DateTimeOffset now,
        CapturePerformanceConfig performanceConfig,
        out CapturedGameFrame? frame,
        out string failureReason)
    {
        frame = null;
        if (!_healthMonitor.CanAttempt(ScreenCaptureFeature, now))
        {
            var snapshot = _healthMonitor.GetSnapshot(ScreenCaptureFeature);
            failureReason = $"Screen capture retry is deferred until {snapshot.NextRetryAt:HH:mm:ss.fff}.";
            return false;
        }

        try
        {
            if (!_screenCaptureService.TryCapture(targetProcess, out frame,
                    out failureReason))
            {
                _healthMonitor.RecordFailure(ScreenCaptureFeature, now, failureReason);
                return false;
            }

            var completedAt = _timeProvider.GetUtcNow();
            // Freshness is judged at capture completion, not at the tick's start time.
            if (!FrameFreshnessPolicy.TryValidate(
                    frame, completedAt, performanceConfig, out failureReason))
            {
                frame?.Dispose();
                frame = null;
                _healthMonitor.RecordFailure(
                    ScreenCaptureFeature, completedAt, failureReason);
                return false;
            }

            _healthMonitor.RecordSuccess(ScreenCaptureFeature, completedAt);
            failureReason = string.Empty;
            return true;
        }
        catch (Exception exception)
        {
            frame?.Dispose();
            frame = null;
            failureReason = exception.Message;
            ReportUtilityWarning(ScreenCaptureFeature, exception, now);
            return false;
        }
    }

    /// <summary>
    /// Checks the frame at the moment of acting. A missing frame reports the last capture error
    /// when there is one.
    /// </summary>
    private bool TryValidateFrameForAction(
        CapturedGameFrame? frame,
        DateTimeOffset now,
        CapturePerformanceConfig performanceConfig,
        out string failureReason)
    {
        if (frame is null)
        {
            var snapshot = _healthMonitor.GetSnapshot(ScreenCaptureFeature);
            failureReason = string.IsNullOrWhiteSpace(snapshot.LastError)
                ? "waiting for a valid game frame"
                : snapshot.LastError;
            return false;
        }

        if (FrameFreshnessPolicy.TryValidate(frame, now, performanceConfig, out failureReason))
        {
            _healthMonitor.RecordSuccess(FrameFreshnessFeature, now);
            return true;
        }

        // A freshness failure is recorded only when the monitor currently allows an attempt for
        // this feature.
        if (_healthMonitor.CanAttempt(FrameFreshnessFeature, now))
        {
            _healthMonitor.RecordFailure(FrameFreshnessFeature, now, failureReason);
        }

        return false;
    }

    /// <summary>
    /// Returns a placeholder snapshot when no awareness feature and no potion stats are needed.
    /// Otherwise it reads through the game state provider, respecting health deferral. Exceptions
    /// turn into an unavailable snapshot.
    /// </summary>
    private CombatAwarenessSnapshot ReadCombatAwarenessSafely(
        CombatAwarenessConfig config,
        bool potionStatsRequired,
        CapturedGameFrame? frame,
        DateTimeOffset observedAt)
    {
        if (!config.TargetMonitorEnabled &&
            !config.AliveDetectorEnabled &&
            !config.EmergencyEnabled &&
            !potionStatsRequired)
        {
            return new CombatAwarenessSnapshot(true, true, true, null, null, false,
                "Awareness disabled"){ObservedAt = observedAt};
        }

        if (!_healthMonitor.CanAttempt(CombatAwarenessFeature, observedAt))
        {
            var snapshot = _healthMonitor.GetSnapshot(CombatAwarenessFeature);
            return CombatAwarenessSnapshot.Unavailable(
                $"Combat awareness retry is deferred until {snapshot.NextRetryAt:HH:mm:ss.fff}.") with
                { ObservedAt = observedAt };
        }

        try
        {
            var awareness = frame is null
                ? CombatAwarenessSnapshot.Unavailable("A shared game frame is not available") with
                {
                    ObservedAt = observedAt
                }
                : _gameStateProvider.Read(frame, config, observedAt);
            // An unavailable reading counts as a failure for backoff, even though nothing threw.
            if (awareness.IsAvailable)
            {
                _healthMonitor.RecordSuccess(CombatAwarenessFeature, observedAt);
            }
            else
            {
                _healthMonitor.RecordFailure(CombatAwarenessFeature, observedAt, awareness.Message);
            }

            return awareness;
        }
        catch (Exception exception)
        {
            ReportUtilityWarning(CombatAwarenessFeature, exception, observedAt);
            return CombatAwarenessSnapshot.Unavailable(exception.Message);
        }
    }

    /// <summary>
    /// A shared frame is needed if any pixel-based feature is on: awareness, potions, respawn,
    /// invites, a usable party gauge, or attack-button clicking in attack mode.
    /// </summary>
    internal static bool RequiresSharedFrame(
        AutoPotionConfig potionConfig,
        AutoRespawnConfig respawnConfig,
        AutoPartyInviteConfig partyInviteConfig,
        CombatAwarenessConfig awarenessConfig,
        AutoSkillRotationConfig? skillConfig = null)
    {
        var requiresAttackButtonFrame =
            skillConfig?.AttackInputMode == AttackInputMode.MouseClick &&
            skillConfig.CombatMode == CombatMode.Attack;
        var hasPartyHpMonitoring = awarenessConfig.PartyMemberHpGauges.Any(
            gauge => gauge.Width > 1 && gauge.Height > 1);
        return awarenessConfig.TargetMonitorEnabled ||
               awarenessConfig.AliveDetectorEnabled ||
               awarenessConfig.EmergencyEnabled ||
               potionConfig.Enabled ||
               respawnConfig.Enabled ||
               partyInviteConfig.Enabled ||
               hasPartyHpMonitoring ||
               requiresAttackButtonFrame;
    }

    /// <summary>
    /// Entry needs no target seen in the last 2 s, a current emergency condition, and a scheduled
    /// time that has been reached.
    /// </summary>
    internal static bool ShouldEnterEmergencyState(
        CombatAwarenessConfig combatAwarenessConfig,
        CombatAwarenessSnapshot snapshot,
        DateTimeOffset? emergencyEntryAt,
        DateTimeOffset now,
        DateTimeOffset lastTargetObservedAt = default)
    {
        return !IsEmergencyCombatClearanceActive(now, lastTargetObservedAt) &&
            IsEmergencyRequired(combatAwarenessConfig, snapshot) &&
               emergencyEntryAt.HasValue && now >= emergencyEntryAt.Value;
    }

    /// <summary>
    /// Keeps an existing schedule, and sets one only when none exists. Example: HP at threshold
    /// with no target and a target seen 1 s ago gives now+2000 ms. With no recent target it gives
    /// now+500 ms.
    /// </summary>
    internal static DateTimeOffset? UpdateEmergencyEntrySchedule(
        CombatAwarenessConfig combatAwarenessConfig,
        CombatAwarenessSnapshot snapshot,
        DateTimeOffset now,
        DateTimeOffset? currentEntryAt,
        bool targetRecentlyEngaged)
    {
        if (!IsEmergencyRequired(combatAwarenessConfig, snapshot))
        {
            return null;
        }

        return currentEntryAt ??
               now.AddMilliseconds(targetRecentlyEngaged
                   ? EmergencyPostCombatClearanceMilliseconds
                   : EmergencyNoTargetConfirmationMilliseconds);
    }

    /// <summary>
    /// Returns the later of the two times, or the potion deadline alone when nothing is scheduled.
    /// </summary>
    internal static DateTimeOffset? ExtendEmergencyEntryForPotionResponse(
        DateTimeOffset? emergencyEntryAt,
        DateTimeOffset? potionResponseDeadline)
    {
        if (!potionResponseDeadline.HasValue)
        {
            return emergencyEntryAt;
        }

        return !emergencyEntryAt.HasValue ||
               potionResponseDeadline.Value > emergencyEntryAt.Value
            ? potionResponseDeadline
            : emergencyEntryAt;
    }

    /// <summary>
    /// A MinValue timestamp means no target was ever seen, so the clearance is never active.
    /// Example: target seen at t, so the clearance holds until just before t+2000 ms.
    /// </summary>
    internal static bool IsEmergencyCombatClearanceActive(
        DateTimeOffset now,
        DateTimeOffset lastTargetObservedAt)
    {
        return lastTargetObservedAt != DateTimeOffset.MinValue &&
               now - lastTargetObservedAt <
               TimeSpan.FromMilliseconds(EmergencyRecentCombatWindowMilliseconds);
    }

    /// <summary>
    /// Requires HP at or below the threshold with a definite "no target" reading. An unknown target
    /// reading never triggers an emergency.
    /// </summary>
    private static bool IsEmergencyRequired(
        CombatAwarenessConfig combatAwarenessConfig,
        CombatAwarenessSnapshot snapshot)
    {
        return combatAwarenessConfig.EmergencyEnabled &&
               snapshot.PlayerHpPercent is { } playerHp &&
               playerHp <= combatAwarenessConfig.EmergencyHpThresholdPercent &&
               snapshot.HasTarget == false;
    }

    internal static bool ShouldExitEmergencyState(
        CombatAwarenessSnapshot snapshot,
        bool emergencyActionPending = false)
    {
        return !emergencyActionPending &&
               snapshot.PlayerHpPercent is { } playerHp &&
               playerHp > 95m;
    }

    internal static bool IsHpPotionCoolingDown(
        AutoPotionConfig config,
        DateTimeOffset now,
        DateTimeOffset lastHpPotionUse)
    {
        return config.Enabled &&
               config.Hp.Enabled &&
               config.Hp.Key != Keys.None &&
               PotionCoordinator.IsCoolingDown(now, config.CooldownMilliseconds, lastHpPotionUse);
    }

    /// <summary>
    /// Two phases. The first call holds W and returns false. A later call, at least 400 ms on,
    /// releases W and presses the emergency key, and only that returns true. The emergency cooldown
    /// gates only the first phase.
    /// </summary>
    private bool TryUseEmergencyAction(
        CombatAwarenessConfig config,
        CombatAwarenessSnapshot snapshot,
        DateTimeOffset now)
    {
        if (!config.EmergencyEnabled || !snapshot.EmergencyActive ||
            config.EmergencyKey == Keys.None)
        {
            ReleaseEmergencyMovementKey();
            return false;
        }

        if (_emergencyMovementKeyHeld)
        {
            // While W is held, the call waits for the scheduled press time. If no press time was
            // recorded, it waits indefinitely.
            if (_emergencyKeyPressAt is not { } pressAt || now < pressAt)
            {
                return false;
            }

            // W is released before the emergency key is pressed, and a failed release leaves W
            // held for a retry.
            if (!TryDispatchKey(
                    config.ScreenProcessName,
                    Keys.W,
                    AutomationInputKind.KeyUp,
                    AutomationInputPriority.Cleanup,
                    now,
                    out var releaseFailure))
            {
                ReportPauseStatus(now, $"Paused - {releaseFailure}");
                return false;
            }

            _emergencyMovementKeyHeld = false;
            _emergencyKeyPressAt = null;

            if (!TryDispatchKey(
                config.ScreenProcessName,
                config.EmergencyKey,
                AutomationInputKind.PressKey,
                AutomationInputPriority.Emergency,
                now,
                out var emergencyFailure))
            {
                ReportPauseStatus(now, $"Paused - {emergencyFailure}");
                return false;
            }

            _lastEmergencyUse = now;
            ReportActionStatus(now,
                $"Emergency -> {AutoSkillRotationConfig.FormatKeyForDisplay(config.EmergencyKey)}");
            PublishDashboard(now, "Emergency",
                $"Pressed {AutoSkillRotationConfig.FormatKeyForDisplay(config.EmergencyKey)}",
                snapshot);
            return true;
        }

        if (now - _lastEmergencyUse < TimeSpan.FromMilliseconds(config.EmergencyCooldownMilliseconds))
        {
            return false;
        }

        if (!TryDispatchKey(
                config.ScreenProcessName,
                Keys.W,
                AutomationInputKind.KeyDown,
                AutomationInputPriority.Emergency,
                now,
                out var holdFailure))
        {
            ReportPauseStatus(now, $"Paused - {holdFailure}");
            return false;
        }

        _emergencyMovementKeyHeld = true;
        _emergencyKeyPressAt = GetEmergencyKeyPressAt(now);
        ReportActionStatus(now, "Emergency preparation -> hold W");
        PublishDashboard(now, "Emergency", "Holding W before emergency action", snapshot);

        return false;
    }

    internal static DateTimeOffset GetEmergencyKeyPressAt(
        DateTimeOffset movementStartedAt)
    {
        return movementStartedAt.AddMilliseconds(EmergencyMovementHoldMilliseconds);
    }

    /// <summary>
    /// If W is not held, only the press time is cleared. Otherwise every key is released through
    /// the dispatcher, errors are swallowed, and the flags are cleared.
    /// </summary>
    private void ReleaseEmergencyMovementKey()
    {
        if (!_emergencyMovementKeyHeld)
        {
            _emergencyKeyPressAt = null;
            return;
        }

        try
        {
            _inputDispatcher.ReleaseAll();
        }
        catch
        {
        }
        finally
        {
            _emergencyMovementKeyHeld = false;
            _emergencyKeyPressAt = null;
        }
    }

    /// <summary>
    /// The action text is updated on every call, but snapshots are published at most every 250 ms.
    /// Each published snapshot also raises a calibration observation.
    /// </summary>
    private void PublishDashboard(
        DateTimeOffset now,
        string state,
        string? lastAction,
        CombatAwarenessSnapshot awareness)
    {
        if (!string.IsNullOrWhiteSpace(lastAction))
        {
            _lastDashboardAction = lastAction;
            _lastDashboardActionUpdate = now;
        }

        if (now - _lastDashboardStatusUpdate < TimeSpan.FromMilliseconds(DashboardRefreshIntervalMilliseconds))
        {
            return;
        }

        _lastDashboardStatusUpdate = now;
        // Example: an action recorded 300 ms ago is still shown. After 600 ms, the waiting text
        // for the current state is shown instead.
        var displayedAction = now - _lastDashboardActionUpdate <=
                              TimeSpan.FromMilliseconds(DashboardActionHoldMilliseconds)
            ? _lastDashboardAction
            : GetWaitingDashboardAction(state);
        DashboardChanged?.Invoke(this, new AutomationDashboardSnapshot(
            state,
            displayedAction,
            FormatTargetStatus(awareness),
            FormatBoolStatus(awareness.IsPlayerAlive, "Alive", "Not alive"),
            FormatPercent(awareness.PlayerHpPercent),
            FormatPercent(awareness.TargetHpPercent),
            awareness.EmergencyActive ? "Active" : "Idle")
        {
            PlayerMp = FormatPercent(awareness.PlayerMpPercent),
            PlayerSp = FormatPercent(awareness.PlayerSpPercent),
            Party = FormatBoolStatus(awareness.IsInParty, "Joined", "Not joined"),
            ServerConnection = _serverConnectionState,
            FrameAge = awareness.FrameAge.HasValue
                ? $"{awareness.FrameAge.Value.TotalMilliseconds:0} ms"
                : "n/a",
            AutomationHealth = _healthMonitor.GetOverallState().ToString()
        });
        CalibrationObservationAvailable?.Invoke(
            this,
            new CalibrationRuntimeObservation(
                awareness,
                _lastObservedRespawnWindowVisible,
                _lastObservedPartyInvitationVisible));
    }

    internal void PublishPausedDashboard(
        DateTimeOffset now,
        string pauseAction,
        CombatAwarenessSnapshot awareness)
    {
        PublishDashboard(now, "Paused", pauseAction, awareness);
    }

    /// <summary>
    /// Precedence: emergency, then not alive, then buffing, then a missing target while monitoring,
    /// and finally Attacking or Running.
    /// </summary>
    internal static string GetCurrentDashboardState(
        bool emergencyActive,
        bool buffWindowActive,
        bool targetMonitorEnabled,
        CombatAwarenessSnapshot awareness)
    {
        if (emergencyActive)
        {
            return "Emergency";
        }

        if (awareness.IsPlayerAlive == false)
        {
            return "Paused";
        }

        if (buffWindowActive)
        {
            return "Buffing";
        }

        if (targetMonitorEnabled && awareness.HasTarget == false)
        {
            return "Targeting";
        }

        return awareness.HasTarget == true ? "Attacking" : "Running";
    }

    /// <summary>
    /// "Assumed" is recognised by the exact message that ApplyOptimisticTargetLease writes, so
    /// changing that text changes this status.
    /// </summary>
    internal static string FormatTargetStatus(CombatAwarenessSnapshot awareness)
    {
        if (awareness.HasTarget is null)
        {
            return "Unknown";
        }

        if (awareness.HasTarget == false)
        {
            return "Missing";
        }

        return awareness.Message
            is "Target accepted from attack acquisition"
            ? "Assumed"
            : "Detected";
    }

    private static string GetWaitingDashboardAction(string state)
    {
        return state switch
        {
            "Emergency" => "Waiting for recovery",
            "Paused" => "Automation paused",
            "Buffing" => "Waiting for next buff",
            "Targeting" => "Waiting for target",
            "Attacking" => "Waiting for next combat action",
            _ => "Monitoring"
        };
    }

    private static string FormatBoolStatus(bool? value, string onText, string offText)
    {
        if (value is null)
        {
            return "Unknown";
        }

        return value.Value ? onText : offText;
    }

    private static string FormatPercent(decimal? percent)
    {
        return percent is null ? "n/a" : $"{percent.Value:0.#}%";
    }

    /// <summary>
    /// Clicks the detected respawn button at most once per configured cooldown. The out button
    /// defaults to Respawn when nothing is found.
    /// </summary>
    private bool TryUseAutoRespawn(
        AutoRespawnConfig config,
        CombatAwarenessConfig awarenessConfig,
        CapturedGameFrame? frame,
        out AutoRespawnButton detectedButton)
    {
        detectedButton = AutoRespawnButton.Respawn;

        if (!config.Enabled)
        {
            return false;
        }

        var now = _timeProvider.GetUtcNow();
        if (now - _lastAutoRespawnUse < TimeSpan.FromMilliseconds(config.CooldownMilliseconds))
        {
            return false;
        }

        if (frame is null ||
            !DeathScreenReader.TryFindRespawnClick(
                config, awarenessConfig, frame, out var screenPoint, out detectedButton))
        {
            return false;
        }

        if (!TryDispatchClick(
                frame.TargetProcess,
                screenPoint,
                AutomationInputPriority.Respawn,
                now,
                out var respawnDispatchFailure))
        {
            ReportPauseStatus(now, $"Paused - {respawnDispatchFailure}");
            return false;
        }

        _lastAutoRespawnUse = now;
        StatusChanged?.Invoke(this, $"Auto respawn: clicked {detectedButton}");
        return true;
    }

    /// <summary>
    /// A call that finds nothing to click still counts as a success for the health monitor. Only an
    /// exception counts as a failure.
    /// </summary>
    private bool TryUseAutoRespawnSafely(
        AutoRespawnConfig config,
        CombatAwarenessConfig awarenessConfig,
        CapturedGameFrame? frame,
        out AutoRespawnButton detectedButton)
    {
        detectedButton = AutoRespawnButton.Respawn;
        var now = _timeProvider.GetUtcNow();
        if (!_healthMonitor.CanAttempt(AutoRespawnFeature, now))
        {
            return false;
        }

        try
        {
            var result = TryUseAutoRespawn(config, awarenessConfig, frame, out detectedButton);
            _healthMonitor.RecordSuccess(AutoRespawnFeature, now);
            return result;
        }
        catch (Exception exception)
        {
            ReportUtilityWarning(AutoRespawnFeature, exception, now);
            return false;
        }
    }

    /// <summary>
    /// Clicks only on the rising edge of a visible invite, through the lifecycle gate. Without
    /// calibration it never clicks, and it resets the gate instead.
    /// </summary>
    private bool TryUseAutoPartyInvite(AutoPartyInviteConfig config, CapturedGameFrame? frame)
    {
        if (!config.Enabled)
        {
            _partyInviteLifecycle.Reset();
            return false;
        }

        var now = _timeProvider.GetUtcNow();
        if (!config.HasDetectionCalibration)
        {
            // Never click a guessed location for server invites that may carry items
            // or grant authority over a character. Absence resets the edge detector.
            _partyInviteLifecycle.Reset();
            ReportPauseStatus(now,
                "Paused - calibrate the Party Invitation Marker and selected party button.");
            return false;
        }

        if (frame is null)
        {
            return false;
        }

        // The visibility reading is stored for calibration before any throttling, so the dashboard
        // reflects every check.
        var inviteVisible = PartyInviteReader.TryFindPartyInviteClick(
            config,
            frame,
            out var screenPoint,
            out var action);
        _lastObservedPartyInvitationVisible = inviteVisible;
        // Consume the edge before any cooldown return; otherwise a visible invite outliving a
        // 1s cooldown would be clicked after the legitimate user had already handled it.
        if (!_partyInviteLifecycle.Observe(inviteVisible, frame.CapturedAt) ||
            now - _lastPartyInviteUse < TimeSpan.FromMilliseconds(config.CooldownMilliseconds))
        {
            return false;
        }

        if (!TryDispatchClick(
                frame.TargetProcess,
                screenPoint,
                AutomationInputPriority.Utility,
                now,
                out var inviteDispatchFailure))
        {
            ReportPauseStatus(now, $"Paused - {inviteDispatchFailure}");
            return false;
        }

        _lastPartyInviteUse = now;
        _partyInviteLifecycle.MarkHandled();
        CalibrationActionAttempted?.Invoke(
            this,
            action == PartyInviteAction.Approve ? "party_accept" : "party_reject");
        StatusChanged?.Invoke(this, $"Party invite: clicked {action}");
        return true;
    }

    private bool TryUseAutoPartyInviteSafely(AutoPartyInviteConfig config, CapturedGameFrame? frame)
    {
        var now = _timeProvider.GetUtcNow();
        if (!_healthMonitor.CanAttempt(PartyInviteFeature, now))
        {
            return false;
        }

        try
        {
            var result = TryUseAutoPartyInvite(config, frame);
            _healthMonitor.RecordSuccess(PartyInviteFeature, now);
            return result;
        }
        catch (Exception exception)
        {
            ReportUtilityWarning(PartyInviteFeature, exception, now);
            return false;
        }
    }

    /// <summary>
    /// Health-gated wrapper. Returns true only when a potion key was sent.
    /// </summary>
    private bool UseConfiguredPotionsSafely(
        AutoPotionConfig config,
        CombatAwarenessSnapshot awareness,
        CapturedGameFrame? frame)
    {
        var now = _timeProvider.GetUtcNow();
        if (!_healthMonitor.CanAttempt(AutoPotionFeature, now))
        {
            return false;
        }

        try
        {
            var result = UseConfiguredPotions(config, awareness, frame);
            _healthMonitor.RecordSuccess(AutoPotionFeature, now);
            return result;
        }
        catch (Exception exception)
        {
            ReportUtilityWarning(AutoPotionFeature, exception, now);
            return false;
        }
    }

    /// <summary>
    /// Records the failure and reports the feature's new health state and retry time in the status
    /// text.
    /// </summary>
    private void ReportUtilityWarning(
        string feature,
        Exception exception,
        DateTimeOffset? occurredAt = null)
    {
        var now = occurredAt ?? _timeProvider.GetUtcNow();
        var snapshot = _healthMonitor.RecordFailure(feature, now, exception.Message);
        StatusChanged?.Invoke(this,
            $"Running - {feature} {snapshot.State}: {exception.Message}. " +
            $"Retry at {snapshot.NextRetryAt:HH:mm:ss.fff}.");
    }

    /// <summary>
    /// Reads fallback stats only when the awareness snapshot lacks a valid reading for an enabled
    /// stat. The coordinator chooses at most one potion per call, and a summary line is reported
    /// every 5 s when nothing is used.
    /// </summary>
    private bool UseConfiguredPotions(
        AutoPotionConfig config,
        CombatAwarenessSnapshot awareness,
        CapturedGameFrame? frame)
    {
        if (!config.Enabled)
        {
            return false;
        }

        PlayerStats fallbackStats;
        if (HasAllRequiredPotionStats(config, awareness))
        {
            fallbackStats = PlayerStats.Empty;
        }
        else
        {
            var statsReadAt = _timeProvider.GetUtcNow();
            if (!_healthMonitor.CanAttempt(AutoPotionStatsFeature, statsReadAt))
            {
                fallbackStats = PlayerStats.Empty;
            }
            else
            {
                try
                {
                    fallbackStats = AutoPotionStatsProvider.Read(config, frame);
                    _healthMonitor.RecordSuccess(AutoPotionStatsFeature, statsReadAt);
                }
                catch (Exception exception)
                {
                    ReportUtilityWarning(AutoPotionStatsFeature, exception, statsReadAt);
                    fallbackStats = PlayerStats.Empty;
                }
            }
        }

        // Awareness readings win, and the fallback stats only fill gaps or invalid values.
        var stats = MergePotionStats(fallbackStats, awareness);
        var now = _timeProvider.GetUtcNow();
        // Without a frame, keys go to the process named in the potion config.
        var targetProcess = frame?.TargetProcess ?? config.ScreenProcessName;
        var decision = _potionCoordinator.Evaluate(config, stats, now);
        if (decision is not null)
        {
            if (!TryDispatchKey(
                    targetProcess,
                    decision.Rule.Key,
                    AutomationInputKind.PressKey,
                    AutomationInputPriority.Potion,
                    now,
                    out var potionDispatchFailure))
            {
                ReportPauseStatus(now, $"Paused - {potionDispatchFailure}");
                return false;
            }

            // The coordinator is told only after the key was actually sent, so a failed dispatch
            // does not start a cooldown.
            _potionCoordinator.MarkDispatched(decision);
            var status = $"{decision.Resource.ToString().ToUpperInvariant()} {FormatStat(decision.ObservedPercent)} -> {AutoSkillRotationConfig.FormatKeyForDisplay(decision.Rule.Key)}";
            StatusChanged?.Invoke(this, $"Potion used: {status}");
            PublishDashboard(now, "Recovery", status, awareness);
            _lastPotionStatusUpdate = now;
            return true;
        }

        if (now - _lastPotionStatusUpdate >= TimeSpan.FromSeconds(5))
        {
            StatusChanged?.Invoke(this, BuildPotionStatus(config, stats));
            _lastPotionStatusUpdate = now;
        }

        return false;
    }

    internal static PlayerStats MergePotionStats(
        PlayerStats potionStats,
        CombatAwarenessSnapshot awareness)
    {
        return new PlayerStats(
            SelectValidPotionStat(awareness.PlayerHpPercent, potionStats.HpPercent),
            SelectValidPotionStat(awareness.PlayerMpPercent, potionStats.MpPercent),
            SelectValidPotionStat(awareness.PlayerSpPercent, potionStats.SpPercent));
    }

    /// <summary>
    /// A stat counts as covered when its rule is off, has no key, or the awareness value is valid.
    /// </summary>
    internal static bool HasAllRequiredPotionStats(
        AutoPotionConfig config,
        CombatAwarenessSnapshot awareness)
    {
        return IsPotionStatAvailableOrDisabled(config.Hp, awareness.PlayerHpPercent) &&
               IsPotionStatAvailableOrDisabled(config.Mp, awareness.PlayerMpPercent) &&
               IsPotionStatAvailableOrDisabled(config.Sp, awareness.PlayerSpPercent);
    }

    private static bool IsPotionStatAvailableOrDisabled(PotionRule rule, decimal? percent)
    {
        return !rule.Enabled || rule.Key == Keys.None || PotionCoordinator.IsValidPercent(percent);
    }

    private static decimal? SelectValidPotionStat(decimal? preferred, decimal? fallback)
    {
        if (PotionCoordinator.IsValidPercent(preferred))
        {
            return preferred;
        }

        return PotionCoordinator.IsValidPercent(fallback) ? fallback : null;
    }

    internal static bool ShouldUsePotion(PotionRule rule, decimal? statPercent,
        DateTimeOffset now, int cooldownMilliseconds, DateTimeOffset lastUse)
    {
        return PotionCoordinator.ShouldUsePotion(rule, statPercent, now, cooldownMilliseconds, lastUse);
    }

    private static string FormatStat(decimal? statPercent)
    {
        return statPercent is null ? "n/a" : $"{statPercent.Value:0.#}%";
    }

    /// <summary>
    /// With no stats at all, the message suggests adding memory addresses when the source is
    /// "Memory" and none is set. Otherwise it points to the process, HUD or config.
    /// </summary>
    private static string BuildPotionStatus(AutoPotionConfig config, PlayerStats stats)
    {
        if (stats.HpPercent is null && stats.MpPercent is null && stats.SpPercent is null)
        {
            return string.Equals(config.Source, "Memory", StringComparison.OrdinalIgnoreCase) &&
                   !HasAnyMemoryAddress(config)
                ? "Running - Potion stats unavailable. Add Cheat Engine addresses or use screen fallback."
                : "Running - Potion stats unavailable. Check target process, HUD visibility, and config.";
        }

        return $"Running - Potion stats HP {FormatStat(stats.HpPercent)}, MP {FormatStat(stats.MpPercent)}, SP {FormatStat(stats.SpPercent)}";
    }

    private static bool HasAnyMemoryAddress(AutoPotionConfig config)
    {
        return HasMemoryAddress(config.HpMemory) ||
               HasMemoryAddress(config.MpMemory) ||
               HasMemoryAddress(config.SpMemory);
    }

    private static bool HasMemoryAddress(MemoryStatConfig stat)
    {
        return !string.IsNullOrWhiteSpace(stat.CurrentAddress) ||
               !string.IsNullOrWhiteSpace(stat.MaximumAddress);
    }

    /// <summary>
    /// Example: key code K with duration 30000 gives "K|30000". A changed duration makes a new
    /// signature, so the old remembered cast no longer applies.
    /// </summary>
    private static string GetBuffSignature(BuffRule rule)
    {
        return $"{(int)rule.Key}|{rule.DurationMilliseconds}";
    }

    /// <summary>
    /// Parses "signature=unixMilliseconds" pairs separated by semicolons. Malformed pairs and
    /// out-of-range times are skipped silently, and a later duplicate overwrites an earlier one.
    /// </summary>
    private static Dictionary<string, DateTimeOffset> LoadBuffLastUses()
    {
        var lastUses = new Dictionary<string, DateTimeOffset>();
        var serialized = UserConfigurationStore.GetString(BuffLastUseStoreKey, string.Empty);
        if (string.IsNullOrWhiteSpace(serialized))
        {
            return lastUses;
        }

        foreach (var pair in serialized.Split(';').Select(p => p.Trim()).Where(p => p != ""))
        {
            // Splits only on the first '=', so the remainder is taken whole as the timestamp text.
            var parts = pair.Split(['='], 2).Select(p => p.Trim()).ToArray();
            if (parts.Length == 2 &&
                !string.IsNullOrWhiteSpace(parts[0]) &&
                long.TryParse(parts[1], System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out var unixMilliseconds))
            {
                try
                {
                    lastUses[parts[0]] = DateTimeOffset.FromUnixTimeMilliseconds(unixMilliseconds);
                }
                catch (ArgumentOutOfRangeException)
                {
                }
            }
        }

        return lastUses;
    }

    /// <summary>
    /// Writes the whole dictionary in the same format LoadBuffLastUses reads, with
    /// invariant-culture numbers.
    /// </summary>
    private static void SaveBuffLastUses(
        IReadOnlyDictionary<string, DateTimeOffset> lastUses)
    {
        var serialized = string.Join(";",
            lastUses.Select(pair =>
                $"{pair.Key}={pair.Value.ToUnixTimeMilliseconds().ToString(
                    System.Globalization.CultureInfo.InvariantCulture)}"));
        UserConfigurationStore.SetString(BuffLastUseStoreKey, serialized);
    }

    /// <summary>
    /// Clears per-session throttles, coordinator gates and health state before a new run.
    /// Remembered buff casts are kept on purpose, so still-active buffs are not recast.
    /// </summary>
    private void ResetRuntimeCooldowns()
    {
        _potionCoordinator.Reset();
        _partyInviteLifecycle.Reset();
        _healthMonitor.Reset();
        _lastAutoRespawnUse = DateTimeOffset.MinValue;
        _lastPartyInviteUse = DateTimeOffset.MinValue;
        _lastEmergencyUse = DateTimeOffset.MinValue;
        _lastAttackActionUse = DateTimeOffset.MinValue;
        _lastPotionStatusUpdate = DateTimeOffset.MinValue;
        _lastPotionCheck = DateTimeOffset.MinValue;
        _lastCombatStateCheck = DateTimeOffset.MinValue;
        _lastRespawnCheck = DateTimeOffset.MinValue;
        _lastPartyInviteCheck = DateTimeOffset.MinValue;
        _lastPauseStatusUpdate = DateTimeOffset.MinValue;
        _lastActionStatusUpdate = DateTimeOffset.MinValue;
        _lastDashboardStatusUpdate = DateTimeOffset.MinValue;
        _lastDashboardActionUpdate = DateTimeOffset.MinValue;
        _lastNetworkConnectionCheck = DateTimeOffset.MinValue;
        _lastDashboardAction = "Starting";
        _networkConnectionTracker.Reset();
        _serverConnectionState = ServerConnectionState.Checking;
        _emergencyMovementKeyHeld = false;
        _emergencyKeyPressAt = null;
    }

    /// <summary>
    /// Probes the target process at most once per second. The tracker turns raw observations into
    /// the state shown on the dashboard.
    /// </summary>
    private void UpdateNetworkConnectionStatus(string targetProcess, DateTimeOffset now)
    {
        if (now - _lastNetworkConnectionCheck <
            TimeSpan.FromMilliseconds(NetworkConnectionCheckIntervalMilliseconds))
        {
            return;
        }

        _lastNetworkConnectionCheck = now;
        var observation = _networkConnectionProbe.Probe(targetProcess);
        _serverConnectionState = _networkConnectionTracker.Observe(observation);
    }

    /// <summary>
    /// Cancels the run and returns without waiting. Running state is cleared when the loop task
    /// completes, so IsRunning can stay true briefly and a Start in that window is ignored.
    /// </summary>
    public void Stop()
    {
        CancellationTokenSource? cancellationTokenSource;
        Task? automationTask;

        lock (_syncRoot)
        {
            cancellationTokenSource = _cancellationTokenSource;
            automationTask = _automationTask;

            // Even with nothing running, the input session is ended.
            if (cancellationTokenSource is null)
            {
                _inputDispatcher.EndSession();
                return;
            }
        }

        cancellationTokenSource.Cancel();
        _inputDispatcher.EndSession();
        if (automationTask is not null)
        {
            _ = automationTask.ContinueWith(
                completedTask =>
                {
                    // Reading Exception marks a faulted loop as observed, so it does not surface
                    // later as an unobserved task exception.
                    _ = completedTask.Exception;
                    ClearRunningState(cancellationTokenSource);
                },
                CancellationToken.None,
                TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
        }
        else
        {
            ClearRunningState(cancellationTokenSource);
        }

        StatusChanged?.Invoke(this, "Stopped");
    }

    /// <summary>
    /// Cancels the run and waits for the loop to finish. Running state is cleared even if awaiting
    /// the task throws.
    /// </summary>
    public async Task StopAsync()
    {
        CancellationTokenSource? cancellationTokenSource;
        Task? automationTask;

        lock (_syncRoot)
        {
            cancellationTokenSource = _cancellationTokenSource;
            automationTask = _automationTask;
        }

        _inputDispatcher.EndSession();
        if (cancellationTokenSource is null)
        {
            return;
        }

        cancellationTokenSource.Cancel();
        try
        {
            if (automationTask is not null)
            {
                await automationTask.ConfigureAwait(false);
            }
        }
        finally
        {
            ClearRunningState(cancellationTokenSource);
        }

        StatusChanged?.Invoke(this, "Stopped");
    }

    public void Dispose()
    {
        Stop();
    }

    /// <summary>
    /// Clears state only if the token source passed in is still the current one, so a late
    /// continuation from an earlier run cannot clear a newer run. The source is disposed outside
    /// the lock.
    /// </summary>
    private void ClearRunningState(CancellationTokenSource cancellationTokenSource)
    {
        var shouldDispose = false;
        lock (_syncRoot)
        {
            if (ReferenceEquals(_cancellationTokenSource, cancellationTokenSource))
            {
                _cancellationTokenSource = null;
                _automationTask = null;
                shouldDispose = true;
            }
        }

        if (shouldDispose)
        {
            cancellationTokenSource.Dispose();
        }
    }
}
