/*
 * Keeps one combat stage, a target flag and a buff reason. Each public method checks the current
 * stage and then either moves to a new stage or returns a rejected record without touching State.
 * Every outcome passes through MoveTo, AcceptWithoutStateChange or Reject, so LastTransition
 * always holds the result of the most recent call, accepted or not. Callers read the Is...Allowed
 * properties to decide which inputs to send, and those depend only on State and HasActiveTarget.
 * Start must come first; buff, target and emergency calls follow as observations arrive, and
 * MarkPlayerDead can cut in from any stage.
 */
using System;
using System.Runtime.Versioning;

namespace GameAuto;

/// <summary>
/// One record per call; when Accepted is false, State was left alone and From equals To.
/// </summary>
internal sealed record CombatWorkflowTransition(
    CombatWorkflowState From,
    CombatWorkflowState To,
    CombatWorkflowTrigger Trigger,
    DateTimeOffset OccurredAt,
    string Reason,
    bool Accepted)
{
    /// <summary>
    /// True only for accepted calls that reached a different stage; a repeated Pause, or a target
    /// seen while Buffing, is accepted but reports Changed as false.
    /// </summary>
    public bool Changed => Accepted && From != To;
}

internal sealed class CombatWorkflowStateMachine
{
    /// <summary>
    /// The stage Resume returns to. Pause overwrites it with the stage it leaves, so pausing in
    /// Fighting and resuming goes back to Fighting; before any Pause it holds AcquiringTarget.
    /// </summary>
    private CombatWorkflowState _resumeState = CombatWorkflowState.AcquiringTarget;

    public CombatWorkflowState State { get; private set; }
    public CombatBuffReason BuffReason { get; private set; }
    /// <summary>
    /// ObserveTarget sets it, and confirmed loss, death, return to spot and respawn clear it. It
    /// can change while Buffing or Paused even when State stays put, and it later decides where
    /// buffing or an emergency cancel ends.
    /// </summary>
    public bool HasActiveTarget { get; private set; }
    /// <summary>
    /// Null until the first call; rejected calls also replace it, so it reflects the last attempt
    /// rather than the last real change.
    /// </summary>
    public CombatWorkflowTransition LastTransition { get; private set; }

    public bool IsBuffing => State == CombatWorkflowState.Buffing;
    public bool IsEmergencyPending => State == CombatWorkflowState.EmergencyPending;
    public bool IsEmergencyActive => State == CombatWorkflowState.Emergency;
    public bool IsCombatInputAllowed => State is CombatWorkflowState.AcquiringTarget or CombatWorkflowState.Fighting;
    public bool IsTargetAcquisitionInputAllowed => State == CombatWorkflowState.AcquiringTarget;
    public bool IsSkillRotationAllowed => State == CombatWorkflowState.Fighting;
    /// <summary>
    /// Both conditions are needed: an Emergency stage with a target recorded still blocks emergency
    /// inputs.
    /// </summary>
    public bool IsEmergencyInputAllowed => IsEmergencyActive && !HasActiveTarget;
    /// <summary>
    /// Potions are allowed only in the listed stages; Initializing, Dead, AwaitingRespawn and
    /// Paused are not among them.
    /// </summary>
    public bool IsPotionInputAllowed => State is
        CombatWorkflowState.Buffing or
        CombatWorkflowState.AcquiringTarget or
        CombatWorkflowState.Fighting or
        CombatWorkflowState.EmergencyPending or
        CombatWorkflowState.Emergency or
        CombatWorkflowState.ReturningToSpot;

    public CombatWorkflowTransition Start(bool buffsRequired, bool targetAcquisitionRequired, DateTimeOffset now)
    {
        // Start is accepted once, only from Initializing; any later call is rejected and leaves
        // the stage as it is.
        if (State != CombatWorkflowState.Initializing)
        {
            return Reject(CombatWorkflowTrigger.Started, now, "The combat workflow has already started.");
        }

        BuffReason = buffsRequired ? CombatBuffReason.Startup : CombatBuffReason.None;
        // Buffing takes priority over targeting: Start(true, true) goes to Buffing with reason
        // Startup, Start(false, true) to AcquiringTarget, and Start(false, false) straight to
        // Fighting.
        var nextState = buffsRequired
            ? CombatWorkflowState.Buffing
            : targetAcquisitionRequired
                ? CombatWorkflowState.AcquiringTarget
                : CombatWorkflowState.Fighting;

        return MoveTo(nextState, CombatWorkflowTrigger.Started, now,
            buffsRequired ? "Combat entry requires buff validation." :
            targetAcquisitionRequired ? "Combat entry requires target acquisition." :
            "Combat entry is ready for skill rotation.");
    }

    public CombatWorkflowTransition BeginBuffing(CombatBuffReason reason, DateTimeOffset now)
    {
        // This check runs before the stage check, so a Refresh with a target is reported as
        // deferred even in a stage that would reject buffing anyway.
        if (reason == CombatBuffReason.Refresh && HasActiveTarget)
        {
            return Reject(CombatWorkflowTrigger.BuffRequired, now,
                "Scheduled buff refresh is deferred until the active target is cleared.");
        }

        // Accepted stages are Initializing, AcquiringTarget, Fighting, ReturningToSpot and Buffing
        // itself; calling while already Buffing is accepted with From and To both Buffing and only
        // replaces BuffReason.
        if (reason == CombatBuffReason.None || State is
            CombatWorkflowState.EmergencyPending or
            CombatWorkflowState.Emergency or
            CombatWorkflowState.Dead or
            CombatWorkflowState.AwaitingRespawn or
            CombatWorkflowState.Paused)
        {
            return Reject(CombatWorkflowTrigger.BuffRequired, now,
                "Buffing is not allowed in the current workflow state.");
        }

        // Subsequent due buffs must retain the in-progress sequence state rather than nesting.
        _resumeState = State == CombatWorkflowState.Buffing ? _resumeState : State;
        BuffReason = reason;
        return MoveTo(CombatWorkflowState.Buffing, CombatWorkflowTrigger.BuffRequired, now,
            $"{reason} buff sequence started.");
    }

    public CombatWorkflowTransition CompleteBuffing(bool targetAcquisitionRequired, DateTimeOffset now)
    {
        if (!IsBuffing)
        {
            return Reject(CombatWorkflowTrigger.BuffsCompleted, now, "No buff sequence is active.");
        }

        // A target recorded during buffing wins over the flag: if ObserveTarget saw a target while
        // Buffing, completion goes to Fighting even when targetAcquisitionRequired is true.
        var nextState = HasActiveTarget
            ? CombatWorkflowState.Fighting
            : targetAcquisitionRequired
                ? CombatWorkflowState.AcquiringTarget
                : CombatWorkflowState.Fighting;

        BuffReason = CombatBuffReason.None;
        return MoveTo(nextState, CombatWorkflowTrigger.BuffsCompleted, now,
            nextState == CombatWorkflowState.AcquiringTarget
                ? "Buffs completed; target acquisition is next."
                : "Buffs completed; skill rotation is ready.");
    }

    public CombatWorkflowTransition ObserveTarget(bool hasTarget, bool lossConfirmed, DateTimeOffset now)
    {
        // HasActiveTarget is not touched here, so readings taken during death and return cannot
        // leave a stale target behind.
        if (State is CombatWorkflowState.Dead or CombatWorkflowState.AwaitingRespawn or CombatWorkflowState.ReturningToSpot)
        {
            return Reject(hasTarget ? CombatWorkflowTrigger.TargetAcquired : CombatWorkflowTrigger.TargetLost, now,
                "Target observations are ignored while the player is dead or respawning.");
        }

        if (hasTarget)
        {
            HasActiveTarget = true;
            // In these stages the target is only noted, and CompleteBuffing later reads
            // HasActiveTarget to choose Fighting.
            if (IsBuffing || State == CombatWorkflowState.Paused)
            {
                return AcceptWithoutStateChange(CombatWorkflowTrigger.TargetAcquired, now,
                    "Target recorded while the current workflow stage completes.");
            }

            BuffReason = CombatBuffReason.None;
            // The reason text is evaluated before MoveTo changes State, so it still sees the
            // emergency stage being left; every other accepted stage, Initializing included, also
            // moves to Fighting.
            return MoveTo(CombatWorkflowState.Fighting, CombatWorkflowTrigger.TargetAcquired, now,
                IsEmergencyActive || IsEmergencyPending
                    ? "Active target cancelled emergency recovery."
                    : "Target acquired; skill rotation is active.");
        }

        // An unconfirmed loss is rejected and keeps HasActiveTarget true, so a single missed
        // reading does not drop the target.
        if (!lossConfirmed)
        {
            return Reject(CombatWorkflowTrigger.TargetLost, now, "Target loss is awaiting confirmation.");
        }

        HasActiveTarget = false;
        // These stages keep running after a confirmed loss; the cleared flag matters later, for
        // example in CancelEmergency or CompleteBuffing.
        if (IsBuffing || IsEmergencyPending || IsEmergencyActive || State == CombatWorkflowState.Paused)
        {
            return AcceptWithoutStateChange(CombatWorkflowTrigger.TargetLost, now,
                "Confirmed target loss recorded.");
        }

        return MoveTo(CombatWorkflowState.AcquiringTarget, CombatWorkflowTrigger.TargetLost, now,
            "Target lost; target acquisition is required.");
    }

    public CombatWorkflowTransition AssumeTargetAcquired(DateTimeOffset now)
    {
        // lossConfirmed has no effect when hasTarget is true; it is passed only to fill the
        // parameter.
        return ObserveTarget(hasTarget: true, lossConfirmed: true, now);
    }

    public CombatWorkflowTransition QueueEmergency(DateTimeOffset now)
    {
        // Accepted from AcquiringTarget, Fighting or an already pending emergency, where it is a
        // no-op with From and To both EmergencyPending. The target message takes priority when
        // both conditions fail.
        if (HasActiveTarget || State is not (
            CombatWorkflowState.AcquiringTarget or
            CombatWorkflowState.Fighting or
            CombatWorkflowState.EmergencyPending))
        {
            return Reject(CombatWorkflowTrigger.EmergencyQueued, now,
                HasActiveTarget
                    ? "Emergency recovery is blocked by an active target."
                    : "Emergency recovery is not allowed in the current workflow state.");
        }

        return MoveTo(CombatWorkflowState.EmergencyPending, CombatWorkflowTrigger.EmergencyQueued, now,
            "Emergency recovery is waiting for its confirmation delay.");
    }

    public CombatWorkflowTransition ActivateEmergency(DateTimeOffset now)
    {
        // Only a prior QueueEmergency makes this valid; a target recorded in between blocks
        // activation.
        if (!IsEmergencyPending || HasActiveTarget)
        {
            return Reject(CombatWorkflowTrigger.EmergencyActivated, now,
                HasActiveTarget
                    ? "Emergency recovery cannot activate while a target is active."
                    : "Emergency recovery was not queued.");
        }

        return MoveTo(CombatWorkflowState.Emergency, CombatWorkflowTrigger.EmergencyActivated, now,
            "Emergency recovery activated.");
    }

    public CombatWorkflowTransition CancelEmergency(bool targetAcquisitionRequired, DateTimeOffset now)
    {
        if (!IsEmergencyPending && !IsEmergencyActive)
        {
            return Reject(CombatWorkflowTrigger.EmergencyCancelled, now, "Emergency recovery is not active.");
        }

        // Same choice as CompleteBuffing: a recorded target returns to Fighting regardless of
        // targetAcquisitionRequired.
        var nextState = HasActiveTarget
            ? CombatWorkflowState.Fighting
            : targetAcquisitionRequired
                ? CombatWorkflowState.AcquiringTarget
                : CombatWorkflowState.Fighting;

        return MoveTo(nextState, CombatWorkflowTrigger.EmergencyCancelled, now,
            "Emergency recovery cancelled.");
    }

    public CombatWorkflowTransition RecoverEmergency(bool targetAcquisitionRequired, DateTimeOffset now)
    {
        if (!IsEmergencyActive)
        {
            return Reject(CombatWorkflowTrigger.EmergencyRecovered, now, "Emergency recovery is not active.");
        }

        // Unlike CancelEmergency, HasActiveTarget is not consulted; the flag alone picks
        // AcquiringTarget or Fighting.
        return MoveTo(
            targetAcquisitionRequired ? CombatWorkflowState.AcquiringTarget : CombatWorkflowState.Fighting,
            CombatWorkflowTrigger.EmergencyRecovered,
            now,
            "Emergency recovery completed.");
    }

    /// <summary>
    /// No guard: accepted from any stage, including Dead itself or Paused. It clears the target and
    /// buff reason so neither carries past death.
    /// </summary>
    public CombatWorkflowTransition MarkPlayerDead(DateTimeOffset now)
    {
        HasActiveTarget = false;
        BuffReason = CombatBuffReason.None;
        return MoveTo(CombatWorkflowState.Dead, CombatWorkflowTrigger.PlayerDied, now,
            "Player death confirmed.");
    }

    public CombatWorkflowTransition MarkRespawnClicked(DateTimeOffset now)
    {
        if (State != CombatWorkflowState.Dead)
        {
            return Reject(CombatWorkflowTrigger.RespawnClicked, now, "Respawn is only valid after player death.");
        }

        return MoveTo(CombatWorkflowState.AwaitingRespawn, CombatWorkflowTrigger.RespawnClicked, now,
            "Respawn action dispatched; waiting for the player to become alive.");
    }

    public CombatWorkflowTransition BeginReturnToSpot(DateTimeOffset now)
    {
        // Reachable directly from Dead, so AwaitingRespawn can be skipped.
        if (State is not CombatWorkflowState.Dead and not CombatWorkflowState.AwaitingRespawn)
        {
            return Reject(CombatWorkflowTrigger.ReturnToSpotStarted, now,
                "Post-respawn movement requires a dead or awaiting-respawn state.");
        }

        HasActiveTarget = false;
        BuffReason = CombatBuffReason.None;
        return MoveTo(CombatWorkflowState.ReturningToSpot, CombatWorkflowTrigger.ReturnToSpotStarted, now,
            "Player respawned; combat is suspended while returning to the configured spot.");
    }

    public CombatWorkflowTransition MarkPlayerRespawned(bool buffsRequired, bool targetAcquisitionRequired, DateTimeOffset now)
    {
        // ReturningToSpot is accepted too, giving the usual path Dead, AwaitingRespawn,
        // ReturningToSpot, then this call.
        if (State is not CombatWorkflowState.Dead and not CombatWorkflowState.AwaitingRespawn and not CombatWorkflowState.ReturningToSpot)
        {
            return Reject(CombatWorkflowTrigger.PlayerRespawned, now,
                "A respawn transition requires a dead or awaiting-respawn state.");
        }

        HasActiveTarget = false;
        // Respawn marks buffs owed after death; as in Start, buffing takes priority over target
        // acquisition in the next stage.
        BuffReason = buffsRequired ? CombatBuffReason.Respawn : CombatBuffReason.None;
        var nextState = buffsRequired
            ? CombatWorkflowState.Buffing
            : targetAcquisitionRequired
                ? CombatWorkflowState.AcquiringTarget
                : CombatWorkflowState.Fighting;

        return MoveTo(nextState, CombatWorkflowTrigger.PlayerRespawned, now,
            buffsRequired
                ? "Player respawned; buffs must be restored before combat."
                : "Player respawned; combat reset completed.");
    }

    public CombatWorkflowTransition Pause(DateTimeOffset now, string reason)
    {
        // A repeated Pause returns early so _resumeState is not overwritten with Paused, which
        // would leave Resume stuck in Paused.
        if (State == CombatWorkflowState.Paused)
        {
            return AcceptWithoutStateChange(CombatWorkflowTrigger.Paused, now, reason);
        }

        _resumeState = State;
        return MoveTo(CombatWorkflowState.Paused, CombatWorkflowTrigger.Paused, now, reason);
    }

    public CombatWorkflowTransition Resume(DateTimeOffset now)
    {
        if (State != CombatWorkflowState.Paused)
        {
            return Reject(CombatWorkflowTrigger.Resumed, now, "The workflow is not paused.");
        }

        // No target or flag check here: Resume returns to exactly the saved stage, even Dead or
        // Buffing.
        return MoveTo(_resumeState, CombatWorkflowTrigger.Resumed, now, "Automation input target restored.");
    }

    /// <summary>
    /// Dead and Paused both show "Paused"; any stage not listed falls through to "Running".
    /// </summary>
    public string GetDashboardState() => State switch
    {
        CombatWorkflowState.Initializing => "Starting",
        CombatWorkflowState.Buffing => "Buffing",
        CombatWorkflowState.AcquiringTarget => "Targeting",
        CombatWorkflowState.Fighting => "Attacking",
        CombatWorkflowState.EmergencyPending => "Emergency queued",
        CombatWorkflowState.Emergency => "Emergency",
        CombatWorkflowState.Dead or CombatWorkflowState.Paused => "Paused",
        CombatWorkflowState.AwaitingRespawn => "Respawning",
        CombatWorkflowState.ReturningToSpot => "Returning",
        _ => "Running"
    };

    private CombatWorkflowTransition MoveTo(CombatWorkflowState nextState, CombatWorkflowTrigger trigger, DateTimeOffset now, string reason)
    {
        // The record is built from State before assignment, so From holds the stage being left.
        var transition = new CombatWorkflowTransition(State, nextState, trigger, now, reason, Accepted: true);
        State = nextState;
        LastTransition = transition;
        return transition;
    }

    private CombatWorkflowTransition AcceptWithoutStateChange(CombatWorkflowTrigger trigger, DateTimeOffset now, string reason)
    {
        return MoveTo(State, trigger, now, reason);
    }

    private CombatWorkflowTransition Reject(CombatWorkflowTrigger trigger, DateTimeOffset now, string reason)
    {
        // State, HasActiveTarget and BuffReason are left untouched; only LastTransition records
        // the refusal.
        var transition = new CombatWorkflowTransition(State, State, trigger, now, reason, Accepted: false);
        LastTransition = transition;
        return transition;
    }
}
