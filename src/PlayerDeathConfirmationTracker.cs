/*
 * Turns a stream of alive, dead or unreadable samples into a death confirmation by keeping one run
 * of dead samples across calls. Each Observe call is one sample and returns the run's current
 * state. The run is reset by any alive sample, by a disabled detector, by active combat
 * protection, or by an unreadable sample that arrives too late.
 */
using System;

namespace GameAuto;

/// <summary>
/// Confirms an explicit death detector only after it has produced a run of paced dead
/// samples. The configured sample count is clamped between one and ten and the pace
/// between 100 and 5000 milliseconds. An unreadable sample arriving within the pace
/// keeps the current run without advancing it.
/// </summary>
internal sealed class PlayerDeathConfirmationTracker
{
    internal const int RequiredConsecutiveDeadSamples = 3;
    internal const int RequiredCheckIntervalMilliseconds = 700;
    // A pause/reload can delay the next loop by more than the 700 ms request time.
    // Twice the nominal cadence prevents that scheduling gap from erasing a valid
    // paced run (1.4 s total where checks are exactly 700 ms apart), while still
    // retaining the stricter 700 ms floor independently.
    internal const int RequiredDeadDurationMilliseconds = RequiredCheckIntervalMilliseconds * (RequiredConsecutiveDeadSamples - 1);

    private DateTimeOffset? _candidateStartedAt;
    private DateTimeOffset? _lastAcceptedSampleAt;
    private int _consecutiveDeadSamples;

    /// <summary>
    /// The detector and combat-protection gate runs before the limits are clamped, so either
    /// condition always clears the run.
    /// </summary>
    public PlayerDeathConfirmationObservation Observe(
        bool aliveDetectorEnabled,
        bool? isPlayerAlive,
        bool combatProtectionActive,
        DateTimeOffset observedAt,
        int requiredConsecutiveDeadSamples = RequiredConsecutiveDeadSamples,
        int checkIntervalMilliseconds = RequiredCheckIntervalMilliseconds)
    {
        if (!aliveDetectorEnabled || combatProtectionActive)
        {
            Reset();
            return PlayerDeathConfirmationObservation.NotDead;
        }

        var requiredSamples = Math.Clamp(
            requiredConsecutiveDeadSamples,
            1,
            10);
        var minimumInterval = TimeSpan.FromMilliseconds(
            Math.Clamp(checkIntervalMilliseconds, 100, 5000));

        if (isPlayerAlive == true)
        {
            Reset();
            return PlayerDeathConfirmationObservation.NotDead;
        }

        if (isPlayerAlive is null)
        {
            // An unreadable sample shortly after an accepted dead sample keeps the run as it is.
            if (_candidateStartedAt.HasValue && _lastAcceptedSampleAt.HasValue &&
                observedAt >= _lastAcceptedSampleAt.Value &&
                observedAt - _lastAcceptedSampleAt.Value < minimumInterval)
            {
                return new PlayerDeathConfirmationObservation(
                    IsCandidate: true,
                    IsConfirmed: _consecutiveDeadSamples >= requiredSamples,
                    _consecutiveDeadSamples,
                    observedAt - _candidateStartedAt.Value);
            }

            Reset();
            return PlayerDeathConfirmationObservation.NotDead;
        }

        // The first dead sample, or a timestamp earlier than the run's start, begins a new run
        // with a count of one.
        if (!_candidateStartedAt.HasValue ||
            observedAt < _candidateStartedAt.Value)
        {
            _candidateStartedAt = observedAt;
            _lastAcceptedSampleAt = observedAt;
            _consecutiveDeadSamples = 1;
        }
        else if (_lastAcceptedSampleAt is null ||
                 observedAt - _lastAcceptedSampleAt.Value >= minimumInterval)
        {
            // The count is capped at the requirement, so further dead samples keep the run
            // confirmed without growing it.
            _consecutiveDeadSamples = Math.Min(
                requiredSamples,
                _consecutiveDeadSamples + 1);
            _lastAcceptedSampleAt = observedAt;
        }

        // The duration runs from the first dead sample and is only reported; confirmation depends
        // solely on the count.
        var candidateDuration = observedAt - _candidateStartedAt.Value;
        var isConfirmed = _consecutiveDeadSamples >= requiredSamples;
        return new PlayerDeathConfirmationObservation(
            IsCandidate: true,
            IsConfirmed: isConfirmed,
            _consecutiveDeadSamples,
            candidateDuration);
    }

    public void Reset()
    {
        _candidateStartedAt = null;
        _lastAcceptedSampleAt = null;
        _consecutiveDeadSamples = 0;
    }
}

internal readonly record struct PlayerDeathConfirmationObservation(
    bool IsCandidate,
    bool IsConfirmed,
    int ConsecutiveDeadSamples,
    TimeSpan CandidateDuration)
{
    /// <summary>
    /// The result for an alive, reset or dropped run.
    /// </summary>
    public static PlayerDeathConfirmationObservation NotDead { get; } =
        new(
            IsCandidate: false,
            IsConfirmed: false,
            ConsecutiveDeadSamples: 0,
            CandidateDuration: TimeSpan.Zero);
}
