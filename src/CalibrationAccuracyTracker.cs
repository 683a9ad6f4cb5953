/*
 * Grades how reliably each shared calibration region is detected, using only local observations,
 * and persists that evidence as JSON through injected read and write callbacks. Synchronize must
 * see the current process, client size and region set first; it fingerprints them and then keeps,
 * partly keeps or discards the stored evidence. Observe records gauge ranges and on/off states and
 * confirms the pending actions opened by MarkActionAttempt, while RecordConfirmedExit counts exits
 * under the same fingerprint. GetRatings turns evidence into scores from 0 to 100, and the upload
 * members compare a hash of those scores with the last one marked uploaded. All access to state
 * goes through one lock.
 */
using System.Drawing;
using System.Text.Json;
using System.Security.Cryptography;

namespace GameAuto;

/// <summary>Local, side-effect-free accuracy grading for shared logical calibration regions.</summary>
internal sealed class CalibrationAccuracyTracker
{
    /// <summary>
    /// Older storage key, read only when the current key holds no parseable state; Load copies such
    /// state over to StorageKey.
    /// </summary>
    internal const string LegacyStorageKey = "CalibrationAccuracy.StateV1";
    internal const string StorageKey = "CalibrationAccuracy.StateV2";
    /// <summary>
    /// Upload eligibility needs at least this much time since ObservationStartedAt and this many
    /// confirmed exits; both restart whenever evidence is invalidated.
    /// </summary>
    internal static readonly TimeSpan MinimumObservationAge = TimeSpan.FromDays(3);
    internal const int MinimumConfirmedExits = 5;

    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Storage callbacks; the defaults use UserConfigurationStore, and whatever TrySetRawString
    /// returns is discarded.
    /// </summary>
    private readonly Func<string, string, string> _read;
    private readonly Action<string, string> _write;
    private readonly TimeProvider _timeProvider;
    private State _state;
    private readonly object _sync = new();
    /// <summary>
    /// Time of the last write; starting at MinValue makes the first unforced Save write at once.
    /// </summary>
    private DateTimeOffset _lastPersistedAt = DateTimeOffset.MinValue;

    internal CalibrationAccuracyTracker(Func<string, string, string>? read = null,
                                       Action<string, string>? write = null,
                                       TimeProvider? timeProvider = null)
    {
        _read = read ?? UserConfigurationStore.GetRawString;
        _write = write ?? ((key, value) => UserConfigurationStore.TrySetRawString(key, value));
        _timeProvider = timeProvider ?? TimeProvider.System;
        // Stored state is read only here; after this, data flows one way, from memory to storage.
        _state = Load();
    }

    /// <summary>
    /// Decides how much stored evidence survives a configuration change. An identical fingerprint
    /// keeps everything, a different process or client size starts over, state without per-region
    /// hashes is adopted as it is, and otherwise regions are compared one by one.
    /// </summary>
    internal void Synchronize(string processName, Size clientSize, IReadOnlyList<SharedCalibrationRegion> regions)
    {
        string normalizedProcess = CalibrationLibraryContract.NormalizeProcessName(processName);
        string fingerprint = CreateFingerprint(normalizedProcess, clientSize, regions);
        Dictionary<string, string> regionFingerprints = CreateRegionFingerprints(regions);

        lock (_sync)
        {
            if (string.Equals(_state.Fingerprint, fingerprint, StringComparison.Ordinal))
            {
                // Same configuration but stored without per-region hashes: they are filled in so
                // later changes can be compared region by region.
                if (_state.RegionFingerprints.Count == 0)
                {
                    _state.RegionFingerprints = regionFingerprints;
                    Save(force: true);
                }

                return;
            }

            // Another process or window size makes every stored region meaningless, so the
            // evidence, observation start and exit count all start fresh.
            if (!string.Equals(_state.ProcessName, normalizedProcess, StringComparison.OrdinalIgnoreCase)
                || _state.ClientWidth != clientSize.Width
                || _state.ClientHeight != clientSize.Height)
            {
                _state = CreateEmptyState(normalizedProcess, clientSize, fingerprint, regionFingerprints);
                Save(force: true);
                return;
            }

            // Regions cannot be compared one by one here, so evidence is kept for every catalog id
            // (ids outside the catalog are dropped) and the verification window keeps running.
            if (_state.RegionFingerprints.Count == 0)
            {
                _state.Regions = SharedCalibrationRegionCatalog.All.ToDictionary(
                    item => item.Id,
                    item => _state.Regions.TryGetValue(item.Id, out RegionEvidence? evidence)
                        ? evidence
                        : new RegionEvidence(),
                    StringComparer.Ordinal);
                _state.Fingerprint = fingerprint;
                _state.RegionFingerprints = regionFingerprints;
                Save(force: true);
                return;
            }

            // A region keeps its evidence only if it is present now, was present before with an
            // identical hash, and has evidence; a removed or edited region gets empty evidence.
            Dictionary<string, RegionEvidence> stableRegions = new(StringComparer.Ordinal);
            bool invalidatedAnyRegion = false;
            foreach (SharedCalibrationRegionDefinition definition in SharedCalibrationRegionCatalog.All)
            {
                if (regionFingerprints.TryGetValue(definition.Id, out string? currentFingerprint)
                    && _state.RegionFingerprints.TryGetValue(definition.Id, out string? previousFingerprint)
                    && string.Equals(currentFingerprint, previousFingerprint, StringComparison.Ordinal)
                    && _state.Regions.TryGetValue(definition.Id, out RegionEvidence? evidence))
                {
                    stableRegions[definition.Id] = evidence;
                    continue;
                }

                stableRegions[definition.Id] = new RegionEvidence();
                invalidatedAnyRegion = true;
            }

            _state.Fingerprint = fingerprint;
            _state.RegionFingerprints = regionFingerprints;
            _state.Regions = stableRegions;
            // Any changed region restarts the observation period, zeroes the exit count and clears
            // the upload marker, so old ratings cannot qualify a new layout.
            if (invalidatedAnyRegion)
            {
                ResetVerificationWindowUnsafe();
            }

            Save(force: true);
        }
    }

    /// <summary>
    /// Clears evidence for the given catalog ids and returns how many were reset. Duplicates count
    /// once and unknown ids are skipped; when the count is zero nothing is saved or restarted.
    /// </summary>
    internal int ResetRegions(IEnumerable<string> regionIds)
    {
        ArgumentNullException.ThrowIfNull(regionIds);

        HashSet<string> requestedIds = new(regionIds, StringComparer.Ordinal);
        int reset = 0;

        lock (_sync)
        {
            foreach (string id in requestedIds)
            {
                if (!SharedCalibrationRegionCatalog.TryGet(id, out _))
                {
                    continue;
                }

                _state.Regions[id] = new RegionEvidence();
                reset++;
            }

            if (reset > 0)
            {
                ResetVerificationWindowUnsafe();
                Save(force: true);
            }
        }

        return reset;
    }

    /// <summary>
    /// Folds one detection result into the evidence and confirms pending actions whose expected
    /// outcome is now visible; unavailable snapshots are ignored entirely.
    /// </summary>
    internal void Observe(CombatAwarenessSnapshot awareness, bool respawnWindowVisible, bool partyInvitationVisible)
    {
        if (!awareness.IsAvailable)
        {
            return;
        }

        lock (_sync)
        {
            ObserveGauge("player_hp", awareness.PlayerHpPercent);
            ObserveGauge("player_mp", awareness.PlayerMpPercent);
            ObserveGauge("player_sp", awareness.PlayerSpPercent);
            ObserveGauge("target_hp", awareness.TargetHpPercent);
            // At most seven party member gauges are graded, mapped to catalog ids for members 1 to
            // 7; any further snapshot entries are ignored.
            for (int index = 0; index < awareness.PartyMemberHpPercents.Count && index < CombatAwarenessConfig.MaximumPartyMembers; index++)
            {
                ObserveGauge(SharedCalibrationRegionCatalog.PartyMemberHp(index + 1), awareness.PartyMemberHpPercents[index]);
            }

            ObserveState("respawn_window", respawnWindowVisible);
            ObserveState("party_invitation_marker", partyInvitationVisible);
            // Party membership is nullable, and only a known value grades the indicator. Being in
            // a party confirms an accept click; not being in one confirms a reject click.
            if (awareness.IsInParty is { } isInParty)
            {
                ObserveState("party_indicator", isInParty);
                ValidatePendingAction("party_accept", isInParty);
                ValidatePendingAction("party_reject", !isInParty);
            }

            // Only a definite target confirms an attack click; false or unknown leaves it pending
            // until it expires.
            if (awareness.HasTarget == true)
            {
                ValidatePendingAction("attack_button", successful: true);
            }

            // A living player with no respawn window confirms any of the three respawn-related
            // clicks that are still pending.
            if (!respawnWindowVisible && awareness.IsPlayerAlive == true)
            {
                ValidatePendingAction("respawn_in_party", true);
                ValidatePendingAction("leader", true);
                ValidatePendingAction("respawn_not_in_party", true);
            }

            // Unforced, so frequent calls write at most once every 30 seconds.
            Save();
        }
    }

    /// <summary>
    /// Counts one click on an action region and opens a 30-second window in which Observe can
    /// confirm it. Example: two attempts with one confirmation rate 50. A second click before
    /// confirmation adds an attempt but only reopens the single pending flag.
    /// </summary>
    internal void MarkActionAttempt(string regionId)
    {
        if (!SharedCalibrationRegionCatalog.TryGet(regionId, out _))
        {
            return;
        }

        lock (_sync)
        {
            RegionEvidence evidence = GetEvidence(regionId);
            evidence.Attempts++;
            evidence.PendingValidation = true;
            evidence.PendingValidationExpiresAt = _timeProvider.GetUtcNow().AddSeconds(30);
            Save(force: true);
        }
    }

    /// <summary>
    /// Counts an exit only when the given configuration hashes to the stored fingerprint, so
    /// Synchronize must already have seen this exact process, size and region set.
    /// </summary>
    internal void RecordConfirmedExit(
        string processName,
        Size clientSize,
        IReadOnlyList<SharedCalibrationRegion> regions)
    {
        string normalizedProcess = CalibrationLibraryContract.NormalizeProcessName(processName);
        string fingerprint = CreateFingerprint(normalizedProcess, clientSize, regions);

        lock (_sync)
        {
            if (!string.Equals(_state.Fingerprint, fingerprint, StringComparison.Ordinal))
            {
                return;
            }

            _state.ConfirmedExitCount++;
            Save(force: true);
        }
    }

    /// <summary>
    /// True only with a synchronized fingerprint, at least five exits, three days of observation
    /// and at least one nonzero rating. Example: six exits after two days still returns false.
    /// </summary>
    internal bool IsEligibleForAutomaticUpload
    {
        get
        {
            lock (_sync)
            {
                return _state.Fingerprint.Length > 0
                    && _state.ConfirmedExitCount >= MinimumConfirmedExits
                    && _timeProvider.GetUtcNow() - _state.ObservationStartedAt >= MinimumObservationAge
                    && GetRatingsUnsafe().Values.Any(value => value > 0m);
            }
        }
    }

    /// <summary>
    /// Returns a separate dictionary; ratings are recomputed from the evidence on every call.
    /// </summary>
    internal IReadOnlyDictionary<string, decimal> GetRatings()
    {
        lock (_sync)
        {
            return new Dictionary<string, decimal>(GetRatingsUnsafe(), StringComparer.Ordinal);
        }
    }

    /// <summary>
    /// Compares a hash of the current ratings with the one stored by MarkUploaded; any rating
    /// change at two decimals, or a reset of the verification window, makes this false.
    /// </summary>
    internal bool WasUploadedAtCurrentRatings()
    {
        lock (_sync)
        {
            return string.Equals(
                _state.LastUploadedRatingsFingerprint,
                CreateRatingsFingerprint(GetRatingsUnsafe()),
                StringComparison.Ordinal);
        }
    }

    internal void MarkUploaded()
    {
        lock (_sync)
        {
            _state.LastUploadedRatingsFingerprint = CreateRatingsFingerprint(GetRatingsUnsafe());
            Save(force: true);
        }
    }

    /// <summary>
    /// A gauge is graded by the spread of values seen: readings of 20 and then 95 give minimum 20,
    /// maximum 95 and a rating of 75. Null readings are skipped, and values are clamped to 0..100
    /// first.
    /// </summary>
    private void ObserveGauge(string id, decimal? value)
    {
        if (value == null)
        {
            return;
        }

        decimal clamped = Math.Clamp(value.Value, 0m, 100m);
        RegionEvidence evidence = GetEvidence(id);
        evidence.MinimumObserved = evidence.MinimumObserved == null
            ? clamped
            : Math.Min(evidence.MinimumObserved.Value, clamped);
        evidence.MaximumObserved = evidence.MaximumObserved == null
            ? clamped
            : Math.Max(evidence.MaximumObserved.Value, clamped);
    }

    /// <summary>
    /// Records only that each value has been seen at least once; no counts are kept.
    /// </summary>
    private void ObserveState(string id, bool state)
    {
        RegionEvidence evidence = GetEvidence(id);
        if (state)
        {
            evidence.TrueObserved = true;
        }
        else
        {
            evidence.FalseObserved = true;
        }
    }

    /// <summary>
    /// Confirms a pending action when it succeeds inside its window. An expired window clears the
    /// flag without a success, and an unsuccessful check inside the window leaves it pending.
    /// </summary>
    private void ValidatePendingAction(string id, bool successful)
    {
        RegionEvidence evidence = GetEvidence(id);
        if (!evidence.PendingValidation)
        {
            return;
        }

        if (evidence.PendingValidationExpiresAt < _timeProvider.GetUtcNow())
        {
            evidence.PendingValidation = false;
            return;
        }

        if (successful)
        {
            evidence.PendingValidation = false;
            evidence.Successes++;
        }
    }

    /// <summary>
    /// Creates and stores empty evidence for an id on first use, so even reads through this method
    /// can add entries to the state.
    /// </summary>
    private RegionEvidence GetEvidence(string id)
    {
        if (!_state.Regions.TryGetValue(id, out RegionEvidence? evidence))
        {
            evidence = new RegionEvidence();
            _state.Regions[id] = evidence;
        }

        return evidence;
    }

    /// <summary>
    /// Caller must hold _sync. Builds one rating per catalog region by one of three rules: gauges
    /// use the observed range, the three on/off regions earn 50 points per state seen, and
    /// clickable regions use successes over attempts. Results are clamped to 0..100 and rounded to
    /// two places.
    /// </summary>
    private Dictionary<string, decimal> GetRatingsUnsafe()
    {
        Dictionary<string, decimal> ratings = new(StringComparer.Ordinal);
        foreach (SharedCalibrationRegionDefinition definition in SharedCalibrationRegionCatalog.All)
        {
            RegionEvidence evidence = GetEvidence(definition.Id);
            decimal rating;
            if (definition.Kind == SharedCalibrationRegionKind.Gauge)
            {
                rating = evidence.MinimumObserved == null || evidence.MaximumObserved == null
                    ? 0m
                    : evidence.MaximumObserved.Value - evidence.MinimumObserved.Value;
            }
            else if (definition.Id is "party_indicator" or
                                      "party_invitation_marker" or
                                      "respawn_window")
            {
                // Example: seeing both visible and hidden gives 100; seeing only one of them gives
                // 50.
                rating = (evidence.TrueObserved ? 50m : 0m)
                        + (evidence.FalseObserved ? 50m : 0m);
            }
            else
            {
                // Example: 3 attempts with 2 successes gives 66.666…, stored as 66.67.
                rating = evidence.Attempts <= 0
                    ? 0m
                    : (decimal)evidence.Successes * 100m / evidence.Attempts;
            }

            ratings[definition.Id] = Math.Round(
                Math.Clamp(rating, 0m, 100m),
                2,
                MidpointRounding.AwayFromZero);
        }

        return ratings;
    }

    /// <summary>
    /// Prefers the current key. If only the older key parses, that state is normalized and written
    /// under the current key at once; otherwise the tracker starts with empty state.
    /// </summary>
    private State Load()
    {
        State? state = TryDeserialize(_read(StorageKey, string.Empty));
        if (state != null)
        {
            NormalizeState(state);
            return state;
        }

        State? legacyState = TryDeserialize(_read(LegacyStorageKey, string.Empty));
        if (legacyState != null)
        {
            NormalizeState(legacyState);
            _write(StorageKey, JsonSerializer.Serialize(legacyState, JsonOptions));
            return legacyState;
        }

        return new State();
    }

    /// <summary>
    /// Malformed JSON yields null instead of throwing, so Load falls through to the next source.
    /// </summary>
    private static State? TryDeserialize(string serialized)
    {
        try
        {
            return JsonSerializer.Deserialize<State>(serialized, JsonOptions);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Replaces missing dictionaries and rebuilds present ones with ordinal comparers, since the
    /// JSON may carry null for either.
    /// </summary>
    private static void NormalizeState(State state)
    {
        state.Regions = state.Regions == null
            ? new Dictionary<string, RegionEvidence>(StringComparer.Ordinal)
            : new Dictionary<string, RegionEvidence>(state.Regions, StringComparer.Ordinal);
        state.RegionFingerprints = state.RegionFingerprints == null
            ? new Dictionary<string, string>(StringComparer.Ordinal)
            : new Dictionary<string, string>(state.RegionFingerprints, StringComparer.Ordinal);
    }

    /// <summary>
    /// Unforced calls write at most once per 30 seconds: after a write at t=0 s, a call at t=20 s
    /// is skipped and one at t=31 s writes.
    /// </summary>
    private void Save(bool force = false)
    {
        DateTimeOffset now = _timeProvider.GetUtcNow();
        if (!force && now - _lastPersistedAt < TimeSpan.FromSeconds(30))
        {
            return;
        }

        _write(StorageKey, JsonSerializer.Serialize(_state, JsonOptions));
        _lastPersistedAt = now;
    }

    /// <summary>
    /// Hashes process, client size and regions into one SHA-256 hex string. Regions are sorted by
    /// Id so list order does not matter, and AccuracyRating is zeroed so rating updates never
    /// change the fingerprint.
    /// </summary>
    private static string CreateFingerprint(
        string processName,
        Size clientSize,
        IReadOnlyList<SharedCalibrationRegion> regions)
    {
        string serialized = JsonSerializer.Serialize(new
        {
            ProcessName = processName.ToUpperInvariant(),
            Width = clientSize.Width,
            Height = clientSize.Height,
            Regions = regions
                .OrderBy(region => region.Id, StringComparer.Ordinal)
                .Select(region => region with { AccuracyRating = 0m })
        }, JsonOptions);

        return Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(serialized)));
    }

    /// <summary>
    /// Per-region hashes with the rating zeroed, keyed by Id; two regions with the same Id make
    /// ToDictionary throw.
    /// </summary>
    private static Dictionary<string, string> CreateRegionFingerprints(
        IReadOnlyList<SharedCalibrationRegion> regions)
    {
        return regions
            .ToDictionary(
                region => region.Id,
                region =>
                {
                    string serialized = JsonSerializer.Serialize(region with { AccuracyRating = 0m }, JsonOptions);
                    return Convert.ToHexString(SHA256.HashData(
                        System.Text.Encoding.UTF8.GetBytes(serialized)));
                },
                StringComparer.Ordinal);
    }

    /// <summary>
    /// Fresh state with empty evidence for every catalog region and an observation period that
    /// starts now.
    /// </summary>
    private State CreateEmptyState(
        string normalizedProcess,
        Size clientSize,
        string fingerprint,
        Dictionary<string, string> regionFingerprints)
    {
        return new State
        {
            Fingerprint = fingerprint,
            ProcessName = normalizedProcess,
            ClientWidth = clientSize.Width,
            ClientHeight = clientSize.Height,
            ObservationStartedAt = _timeProvider.GetUtcNow(),
            RegionFingerprints = regionFingerprints,
            Regions = SharedCalibrationRegionCatalog.All.ToDictionary(
                item => item.Id,
                _ => new RegionEvidence(),
                StringComparer.Ordinal)
        };
    }

    /// <summary>
    /// Caller must hold _sync. Restarts upload eligibility: new observation start, zero exits and
    /// no recorded upload.
    /// </summary>
    private void ResetVerificationWindowUnsafe()
    {
        _state.ObservationStartedAt = _timeProvider.GetUtcNow();
        _state.ConfirmedExitCount = 0;
        _state.LastUploadedRatingsFingerprint = string.Empty;
    }

    /// <summary>
    /// Ratings are joined as id:value with two decimals in ordinal id order, so equal ratings
    /// always produce the same hash.
    /// </summary>
    private static string CreateRatingsFingerprint(IReadOnlyDictionary<string, decimal> ratings)
    {
        string serialized = string.Join(
            "|",
            ratings.OrderBy(item => item.Key, StringComparer.Ordinal)
                .Select(item => $"{item.Key}:{item.Value:0.00}"));
        return Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(serialized)));
    }

    /// <summary>
    /// Persisted shape, serialized with the web defaults, which use camelCase property names.
    /// </summary>
    private sealed class State
    {
        public string Fingerprint { get; set; } = string.Empty;
        public string ProcessName { get; set; } = string.Empty;
        public int ClientWidth { get; set; }
        public int ClientHeight { get; set; }
        public DateTimeOffset ObservationStartedAt { get; set; }
        public int ConfirmedExitCount { get; set; }
        public string LastUploadedRatingsFingerprint { get; set; } = string.Empty;
        public Dictionary<string, string> RegionFingerprints { get; set; } = new(StringComparer.Ordinal);
        public Dictionary<string, RegionEvidence> Regions { get; set; } = new(StringComparer.Ordinal);
    }

    /// <summary>
    /// Evidence for one region; gauge fields, on/off flags and action counters share one type, and
    /// each rating rule reads only its own fields.
    /// </summary>
    private sealed class RegionEvidence
    {
        public decimal? MinimumObserved { get; set; }
        public decimal? MaximumObserved { get; set; }
        public bool TrueObserved { get; set; }
        public bool FalseObserved { get; set; }
        public int Attempts { get; set; }
        public int Successes { get; set; }
        public bool PendingValidation { get; set; }
        /// <summary>
        /// Meaningful only while PendingValidation is true.
        /// </summary>
        public DateTimeOffset PendingValidationExpiresAt { get; set; }
    }
}
