/*
 * Tracks failures for each automation feature and spaces out retries with a doubling delay.
 * Callers ask CanAttempt before trying a feature, then report the outcome with RecordSuccess or
 * RecordFailure. Each report updates that feature's private runtime state and returns an immutable
 * snapshot of it. A streak of 1 or 2 failures marks a feature Degraded and 3 or more marks it
 * Unavailable; GetOverallState reports the worst state across all features. Features are keyed by
 * name ignoring case, are created on their first report, and are dropped only by Reset.
 */
namespace GameAuto;

/// <summary>
/// Externally meaningful automation feature state.
/// </summary>
internal enum AutomationFeatureHealthState
{
    Healthy,
    Degraded,
    Unavailable
}

/// <summary>Immutable snapshot of one automation feature's recovery state.</summary>
internal sealed record AutomationFeatureHealthSnapshot(
    string Feature,
    AutomationFeatureHealthState State,
    int ConsecutiveFailures,
    DateTimeOffset? LastSuccessAt,
    DateTimeOffset? LastFailureAt,
    DateTimeOffset NextRetryAt,
    string LastError);

/// <summary>
/// Tracks bounded recovery for automation features without changing the user's
/// manual enable/disable choice.
/// </summary>
internal sealed class AutomationHealthMonitor
{
    internal const int InitialRetryMilliseconds = 250;
    internal const int MaximumRetryMilliseconds = 5000;
    internal const int UnavailableFailureCount = 3;

    /// <summary>
    /// Entries are created only by RecordSuccess or RecordFailure, never by CanAttempt or
    /// GetSnapshot, so asking about a feature leaves no trace.
    /// </summary>
    private readonly Dictionary<string, FeatureRuntimeState> _features = new(StringComparer.OrdinalIgnoreCase);

    public bool CanAttempt(string feature, DateTimeOffset now)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(feature);
        // A feature never reported, or one whose last report was a success (NextRetryAt is
        // MinValue), can always be attempted; after a failure, attempts are allowed again once now
        // reaches NextRetryAt, that instant included.
        return !_features.TryGetValue(feature, out FeatureRuntimeState? state) || now >= state.NextRetryAt;
    }

    public AutomationFeatureHealthSnapshot RecordSuccess(string feature, DateTimeOffset now)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(feature);
        FeatureRuntimeState state = GetOrCreate(feature);
        // One success clears the whole streak and the retry wait, so the feature is Healthy again
        // at once; LastFailureAt is kept.
        state.ConsecutiveFailures = 0;
        state.LastSuccessAt = now;
        state.NextRetryAt = DateTimeOffset.MinValue;
        state.LastError = string.Empty;
        return CreateSnapshot(feature, state);
    }

    public AutomationFeatureHealthSnapshot RecordFailure(string feature, DateTimeOffset now, string? error)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(feature);
        FeatureRuntimeState state = GetOrCreate(feature);
        state.ConsecutiveFailures++;
        state.LastFailureAt = now;
        // A null error is stored as an empty string, and other text is trimmed.
        state.LastError = error?.Trim() ?? string.Empty;

        // Delay doubles from 250 ms per consecutive failure and is capped at 5000 ms: failures 1
        // to 5 give 250, 500, 1000, 2000 and 4000 ms, and the sixth would give 8000 so it is held
        // at 5000. Capping the exponent at 10 keeps the product at most 250 × 1024 = 256000, so
        // the shift cannot overflow however long the streak runs.
        int exponent = Math.Min(state.ConsecutiveFailures - 1, 10);
        int retryMilliseconds = Math.Min(InitialRetryMilliseconds * (1 << exponent), MaximumRetryMilliseconds);
        // The wait counts from the given failure time, not from the previous NextRetryAt.
        state.NextRetryAt = now.AddMilliseconds(retryMilliseconds);
        return CreateSnapshot(feature, state);
    }

    public AutomationFeatureHealthSnapshot GetSnapshot(string feature)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(feature);
        // An unknown feature reports Healthy with no times and no retry wait, matching what
        // CanAttempt allows for it.
        return _features.TryGetValue(feature, out FeatureRuntimeState? state)
            ? CreateSnapshot(feature, state)
            : new AutomationFeatureHealthSnapshot(feature, AutomationFeatureHealthState.Healthy,
                0, null, null, DateTimeOffset.MinValue, string.Empty);
    }

    public AutomationFeatureHealthState GetOverallState()
    {
        // Unavailable is checked first, so one feature at 3 or more failures outweighs any
        // Degraded ones; with no features tracked the result is Healthy.
        if (_features.Values.Any(state => state.ConsecutiveFailures >= UnavailableFailureCount))
            return AutomationFeatureHealthState.Unavailable;
        return _features.Values.Any(state => state.ConsecutiveFailures > 0)
            ? AutomationFeatureHealthState.Degraded
            : AutomationFeatureHealthState.Healthy;
    }

    /// <summary>
    /// Clears every streak and retry wait, making all features attemptable and Healthy.
    /// </summary>
    public void Reset() => _features.Clear();

    private FeatureRuntimeState GetOrCreate(string feature)
    {
        if (_features.TryGetValue(feature, out FeatureRuntimeState? existing)) return existing;
        FeatureRuntimeState created = new();
        _features.Add(feature, created);
        return created;
    }

    private static AutomationFeatureHealthSnapshot CreateSnapshot(string feature, FeatureRuntimeState state)
    {
        // Uses the same thresholds as GetOverallState: 0 failures is Healthy, 1 or 2 Degraded, 3
        // or more Unavailable.
        AutomationFeatureHealthState healthState = state.ConsecutiveFailures == 0
            ? AutomationFeatureHealthState.Healthy
            : state.ConsecutiveFailures >= UnavailableFailureCount
                ? AutomationFeatureHealthState.Unavailable
                : AutomationFeatureHealthState.Degraded;
        // The snapshot carries the name as the caller passed it, which may differ in case from the
        // name that created the entry.
        return new AutomationFeatureHealthSnapshot(feature, healthState, state.ConsecutiveFailures,
            state.LastSuccessAt, state.LastFailureAt, state.NextRetryAt, state.LastError);
    }

    private sealed class FeatureRuntimeState
    {
        public int ConsecutiveFailures { get; set; }
        public DateTimeOffset? LastSuccessAt { get; set; }
        public DateTimeOffset? LastFailureAt { get; set; }
        public DateTimeOffset NextRetryAt { get; set; } = DateTimeOffset.MinValue;
        public string LastError { get; set; } = string.Empty;
    }
}
