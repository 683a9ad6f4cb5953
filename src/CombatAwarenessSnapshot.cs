/*
 * Carries one immutable reading of combat state, where a null field means that value was not
 * observed; Unavailable builds a reading with IsAvailable false, every observation null and no
 * emergency.
 */
using System;
using System.Collections.Generic;

namespace GameAuto;

internal sealed record CombatAwarenessSnapshot(
    bool IsAvailable,
    bool? HasTarget,
    bool? IsPlayerAlive,
    decimal? PlayerHpPercent,
    decimal? TargetHpPercent,
    bool EmergencyActive,
    string Message)
{
    public decimal? PlayerMpPercent { get; init; }

    public decimal? PlayerSpPercent { get; init; }

    public bool? IsInParty { get; init; }

    /// <summary>
    /// Starts as an empty list, so readers can enumerate party health without a null check.
    /// </summary>
    public IReadOnlyList<decimal?> PartyMemberHpPercents { get; init; } = Array.Empty<decimal?>();

    public DateTimeOffset? ObservedAt { get; init; }

    public DateTimeOffset? FrameCapturedAt { get; init; }

    public TimeSpan? FrameAge { get; init; }

    public TimeSpan? CaptureDuration { get; init; }

    public static CombatAwarenessSnapshot Unavailable(string message)
    {
        return new CombatAwarenessSnapshot(false, null, null, null, null, false, message);
    }
}
