/*
 * Immutable EventArgs payload that bundles a combat-awareness snapshot with the respawn-window and
 * party-invitation visibility flags, the same three values the tracker's Observe method takes.
 */
namespace GameAuto;

/// <summary>Bounded per-monitor detection result supplied by the runtime loop for local accuracy grading.</summary>
internal sealed class CalibrationRuntimeObservation(
    CombatAwarenessSnapshot awareness,
    bool respawnWindowVisible,
    bool partyInvitationVisible) : EventArgs
{
    internal CombatAwarenessSnapshot Awareness { get; } = awareness;
    internal bool RespawnWindowVisible { get; } = respawnWindowVisible;
    internal bool PartyInvitationVisible { get; } = partyInvitationVisible;
}
