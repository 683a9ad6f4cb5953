/*
 * The named choices shared by the settings, the calibration and the run. Where a setting or a
 * state has no initializer, the zero member is the value it starts from.
 */
namespace GameAuto;

internal enum CombatWorkflowState
{
    Initializing,
    Buffing,
    AcquiringTarget,
    Fighting,
    EmergencyPending,
    Emergency,
    Dead,
    AwaitingRespawn,
    ReturningToSpot,
    Paused,
}

internal enum CombatWorkflowTrigger
{
    Started,
    BuffRequired,
    BuffsCompleted,
    TargetAcquired,
    TargetLost,
    EmergencyQueued,
    EmergencyActivated,
    EmergencyCancelled,
    EmergencyRecovered,
    PlayerDied,
    RespawnClicked,
    ReturnToSpotStarted,
    PlayerRespawned,
    Paused,
    Resumed,
}

internal enum CombatBuffReason
{
    None,
    Startup,
    Refresh,
    Respawn,
}

internal enum BuffSequenceDecision
{
    Cast,
    SkipAlreadyActive,
}

internal enum CombatMode
{
    Attack,
    Support,
}

internal enum AttackInputMode
{
    KeyPress,
    MouseClick,
}

/// <summary>Equal priorities take turns unless the list order is to be kept strictly.</summary>
internal enum EqualPriorityPolicy
{
    RoundRobin,
    StrictTopToBottom,
}

/// <summary>The library contract calls the unset anchor top-left; configs name Proportional.</summary>
internal enum ScreenRegionAnchor
{
    TopLeft,
    TopRight,
    BottomLeft,
    BottomRight,
    Center,
    Proportional,
}

internal enum ScreenGaugeDetectionMode
{
    FillColor,
    MissingHpBackground,
}

/// <summary>Which rules of the library contract a shareable region follows.</summary>
internal enum SharedCalibrationRegionKind
{
    Gauge,
    Region,
    PartyInviteButton,
    RespawnWindow,
}

/// <summary>The edges of a calibration box that a drag moves; none moves the whole box.</summary>
[Flags]
internal enum CalibrationResizeEdges
{
    None = 0,
    Left = 1,
    Right = 2,
    Top = 4,
    Bottom = 8,
}

internal enum RespawnHudProfile
{
    Automatic,
    LegacyRed,
    Gold,
    CustomAccent,
}

internal enum ServerConnectionState
{
    Checking,
    Connected,
    Disconnected,
}
