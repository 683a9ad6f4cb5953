/*
 * The calibration library side of the service stand-in: the wire records (web JSON, camelCase,
 * enums as plain numbers, the shapes Game Auto's client models read and write), the upload rules
 * of CalibrationLibraryContract, and the store itself. Uploads live in memory, or in a JSON file
 * when one is given; without a file the store starts from two approved calibrations of the
 * stand-in game's 800x600 client. An upload is approved when it holds the player HP gauge and
 * pending otherwise; only approved ones are listed. Each sharing token may rate a calibration once.
 */
using System.Globalization;
using System.Text.Json;

namespace ServiceStandIn;

internal sealed record RespawnVisualDetection(
    int SchemaVersion = 1,
    int Profile = 0,
    string AccentColor = "",
    int ColorTolerancePercent = 18,
    int WindowAnchor = 0,
    bool AutoLocateWindow = true,
    int MinimumConfidencePercent = 65);

internal sealed record CalibrationRegion(
    string Id,
    int X,
    int Y,
    int Width,
    int Height,
    int Anchor = 0,
    string? Color = null,
    int? ColorTolerancePercent = null,
    int? MinimumPercent = null,
    int? DetectionMode = null,
    RespawnVisualDetection? RespawnVisualDetection = null,
    decimal AccuracyRating = 0);

internal sealed record CalibrationSubmission(
    string Name,
    string Description,
    int SourceClientWidth,
    int SourceClientHeight,
    string CreatedWithVersion,
    IReadOnlyList<CalibrationRegion> Regions,
    string ProcessName = "",
    int SchemaVersion = 1);

internal sealed record CalibrationDocument(
    int SchemaVersion,
    string Id,
    string Name,
    string Description,
    DateTimeOffset CreatedAt,
    int SourceClientWidth,
    int SourceClientHeight,
    string CreatedWithVersion,
    string ProcessName,
    IReadOnlyList<CalibrationRegion> Regions);

internal sealed record CalibrationSummary(
    string Id,
    string Name,
    string Description,
    DateTimeOffset CreatedAt,
    int SourceClientWidth,
    int SourceClientHeight,
    string CreatedWithVersion,
    string ProcessName,
    int RegionCount,
    int UpVotes,
    int DownVotes);

internal sealed record PublishResult(string Id, string Status);

internal sealed record AutomaticPublishResult(string Id, string Status, int AcceptedRegionCount, int ReplacedRegionCount);

internal sealed record RatingRequest(int Rating);

internal sealed record RatingResult(string CalibrationId, int UpVotes, int DownVotes, int UserRating);

/// <summary>Ratings maps each sharing token to its vote, 1 or -1.</summary>
internal sealed record StoredCalibration(
    CalibrationDocument Document,
    string Status,
    bool Automatic,
    Dictionary<string, int> Ratings);

internal sealed class CalibrationStore
{
    internal const int MaximumPayloadBytes = 131_072;
    private const int MaximumClientDimension = 16_384;
    private const string Approved = "approved";
    private const string Pending = "pending";
    private const string RespawnWindowId = "respawn_window";
    // Game Auto's anchor, gauge-mode and respawn-profile enums are settled only at their zero
    // values, so the member counts bound the numbers accepted.
    private const int AnchorCount = 6;
    private const int DetectionModeCount = 2;
    private const int RespawnProfileCount = 4;
    private static readonly HashSet<string> GaugeIds =
        ["player_hp", "player_mp", "player_sp", "target_hp", .. Enumerable.Range(1, 7).Select(index => $"party_member_{index}_hp")];
    private static readonly HashSet<string> PlainIds =
        ["attack_button", "party_indicator", "party_invitation_marker", "party_accept", "party_reject",
         "respawn_in_party", "leader", "respawn_not_in_party"];
    private static readonly JsonSerializerOptions FileJson = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    private readonly Lock _gate = new();
    private readonly string? _dataFile;
    private readonly List<StoredCalibration> _entries;

    internal CalibrationStore(string? dataFile)
    {
        _dataFile = dataFile;
        _entries = dataFile is not null && File.Exists(dataFile)
            ? JsonSerializer.Deserialize<List<StoredCalibration>>(File.ReadAllText(dataFile), FileJson) ?? []
            : Seed();
    }

    /// <summary>The checks of CalibrationLibraryContract.ValidateSubmission; null when valid.</summary>
    internal static string? Validate(CalibrationSubmission submission)
    {
        var name = submission.Name?.Trim() ?? string.Empty;
        var description = submission.Description?.Trim() ?? string.Empty;
        if (name.Length is < 3 or > 80) return "Name must be 3 to 80 characters.";
        if (description.Length is < 10 or > 280) return "Description must be 10 to 280 characters.";
        if (string.IsNullOrWhiteSpace(submission.CreatedWithVersion) || submission.CreatedWithVersion.Length > 32)
            return "The app version is missing or invalid.";
        if (submission.SchemaVersion != 1) return "This shared calibration uses an unsupported schema version.";

        var (width, height) = (submission.SourceClientWidth, submission.SourceClientHeight);
        if (width is <= 0 or > MaximumClientDimension || height is <= 0 or > MaximumClientDimension)
            return "The source client size is invalid.";
        var catalogSize = GaugeIds.Count + PlainIds.Count + 1;
        if (submission.Regions is not { Count: > 0 } regions || regions.Count > catalogSize)
            return $"A shared calibration must contain between 1 and {catalogSize} regions.";

        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var region in regions)
        {
            if (region is null) return "A region is empty.";
            var isGauge = GaugeIds.Contains(region.Id);
            var isRespawnWindow = region.Id == RespawnWindowId;
            if (!isGauge && !isRespawnWindow && !PlainIds.Contains(region.Id))
                return $"The region ID '{region.Id}' is not shareable.";
            if (!seen.Add(region.Id)) return $"The region ID '{region.Id}' appears more than once.";
            if (region.AccuracyRating is < 0 or > 100) return $"The accuracy rating for {region.Id} must be between 0 and 100.";
            if (region.Anchor is < 0 or >= AnchorCount) return $"The anchor for {region.Id} is invalid.";
            if (region.X < 0 || region.Y < 0 || region.Width <= 0 || region.Height <= 0 ||
                region.X > width - region.Width || region.Y > height - region.Height)
                return $"The bounds for {region.Id} are outside the source client.";
            if (region.ColorTolerancePercent is < 1 or > 100 || region.Color is { Length: > 32 })
                return $"The color settings for {region.Id} are invalid.";

            var gaugeSettingsValid = isGauge
                ? region.MinimumPercent is >= 1 and <= 100 && region.DetectionMode is >= 0 and < DetectionModeCount
                : region.MinimumPercent is null && region.DetectionMode is null;
            if (!gaugeSettingsValid) return $"The gauge settings for {region.Id} are invalid.";

            var respawnSettingsValid = isRespawnWindow
                ? region.RespawnVisualDetection is
                  {
                      SchemaVersion: 1,
                      Profile: >= 0 and < RespawnProfileCount,
                      ColorTolerancePercent: >= 1 and <= 100,
                      MinimumConfidencePercent: >= 50 and <= 95,
                      WindowAnchor: >= 0 and < AnchorCount,
                      AccentColor: null or { Length: <= 32 }
                  }
                : region.RespawnVisualDetection is null;
            if (!respawnSettingsValid) return $"The respawn settings for {region.Id} are invalid.";
        }

        return null;
    }

    internal IReadOnlyList<CalibrationSummary> Browse(string? search)
    {
        var text = search?.Trim() ?? string.Empty;
        lock (_gate)
        {
            return _entries
                .Where(entry => entry.Status == Approved)
                .Select(Summarize)
                .Where(summary => text.Length == 0 || SearchableText(summary).Contains(text, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(summary => summary.CreatedAt)
                .ToList();
        }
    }

    internal CalibrationDocument? Get(string id)
    {
        lock (_gate) return _entries.Find(entry => entry.Document.Id == id)?.Document;
    }

    internal PublishResult Publish(CalibrationSubmission submission)
    {
        var entry = NewEntry(submission, automatic: false);
        lock (_gate)
        {
            _entries.Add(entry);
            Save();
        }

        return new PublishResult(entry.Document.Id, entry.Status);
    }

    /// <summary>Null with alreadyRated false means the id is unknown.</summary>
    internal RatingResult? Rate(string id, string token, int rating, out bool alreadyRated)
    {
        lock (_gate)
        {
            var entry = _entries.Find(candidate => candidate.Document.Id == id);
            alreadyRated = entry is not null && !entry.Ratings.TryAdd(token, rating);
            if (entry is null || alreadyRated) return null;
            Save();
            var summary = Summarize(entry);
            return new RatingResult(id, summary.UpVotes, summary.DownVotes, rating);
        }
    }

    /// <summary>
    /// Automatic uploads gather into one automatic entry per process and client size, so people's
    /// named uploads are never changed. A region new to the entry is accepted; a region it already
    /// holds is replaced (and counted as accepted too) only by a higher accuracy rating.
    /// </summary>
    internal AutomaticPublishResult PublishAutomatic(CalibrationSubmission submission)
    {
        var processName = NormalizeProcessName(submission.ProcessName);
        lock (_gate)
        {
            var index = _entries.FindIndex(entry =>
                entry.Automatic &&
                entry.Document.SourceClientWidth == submission.SourceClientWidth &&
                entry.Document.SourceClientHeight == submission.SourceClientHeight &&
                string.Equals(entry.Document.ProcessName, processName, StringComparison.OrdinalIgnoreCase));
            if (index < 0)
            {
                var created = NewEntry(submission, automatic: true);
                _entries.Add(created);
                Save();
                return new AutomaticPublishResult(created.Document.Id, created.Status, submission.Regions.Count, 0);
            }

            var regions = _entries[index].Document.Regions.ToList();
            int accepted = 0, replaced = 0;
            foreach (var region in submission.Regions)
            {
                var held = regions.FindIndex(candidate => candidate.Id == region.Id);
                if (held < 0)
                {
                    regions.Add(region);
                }
                else if (region.AccuracyRating > regions[held].AccuracyRating)
                {
                    regions[held] = region;
                    replaced++;
                }
                else
                {
                    continue;
                }

                accepted++;
            }

            var merged = _entries[index] with
            {
                Document = _entries[index].Document with { Regions = regions, CreatedWithVersion = submission.CreatedWithVersion },
                Status = StatusOf(regions)
            };
            _entries[index] = merged;
            Save();
            return new AutomaticPublishResult(merged.Document.Id, merged.Status, accepted, replaced);
        }
    }

    private static StoredCalibration NewEntry(CalibrationSubmission submission, bool automatic)
    {
        var document = new CalibrationDocument(
            1, Guid.NewGuid().ToString("N"), submission.Name.Trim(), submission.Description.Trim(), DateTimeOffset.UtcNow,
            submission.SourceClientWidth, submission.SourceClientHeight, submission.CreatedWithVersion,
            NormalizeProcessName(submission.ProcessName), submission.Regions);
        return new StoredCalibration(document, StatusOf(document.Regions), automatic, []);
    }

    // Without the player HP gauge a calibration drives nothing on its own, so it waits for review.
    private static string StatusOf(IEnumerable<CalibrationRegion> regions) =>
        regions.Any(region => region.Id == "player_hp") ? Approved : Pending;

    private static CalibrationSummary Summarize(StoredCalibration entry)
    {
        var document = entry.Document;
        return new CalibrationSummary(
            document.Id, document.Name, document.Description, document.CreatedAt,
            document.SourceClientWidth, document.SourceClientHeight, document.CreatedWithVersion,
            document.ProcessName, document.Regions.Count,
            entry.Ratings.Values.Count(vote => vote > 0), entry.Ratings.Values.Count(vote => vote < 0));
    }

    // Fields are joined by a line break so that a search cannot match across two of them.
    private static string SearchableText(CalibrationSummary summary) => string.Join('\n',
        summary.Name, summary.Description, summary.ProcessName, summary.CreatedWithVersion,
        $"{summary.SourceClientWidth}x{summary.SourceClientHeight}");

    // Same reduction as CalibrationLibraryContract.NormalizeProcessName: "C:\x\Game.exe" is "Game".
    // Both separators are cut by hand, since Path on Linux does not split at a backslash.
    private static string NormalizeProcessName(string? processName)
    {
        var name = processName?.Trim() ?? string.Empty;
        name = name[(name.LastIndexOfAny(['\\', '/']) + 1)..];
        return (name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? name[..^4] : name).Trim();
    }

    private void Save()
    {
        if (_dataFile is not null) File.WriteAllText(_dataFile, JsonSerializer.Serialize(_entries, FileJson));
    }

    /// <summary>The stand-in game's HUD and its centred respawn window.</summary>
    private static List<StoredCalibration> Seed()
    {
        static CalibrationRegion Gauge(string id, int x, int y, int width, int height, string color) =>
            new(id, x, y, width, height, Color: color, ColorTolerancePercent: 18, MinimumPercent: 2, DetectionMode: 0);
        static CalibrationRegion Button(string id, int x) =>
            new(id, x, 350, 100, 30, Color: "#FFD700", ColorTolerancePercent: 18);
        static StoredCalibration Entry(string id, string name, string description, string createdAt, CalibrationRegion[] regions) =>
            new(new CalibrationDocument(1, id, name, description, DateTimeOffset.Parse(createdAt, CultureInfo.InvariantCulture),
                800, 600, "1.0.0", "StandInGame", regions), StatusOf(regions), false, []);

        CalibrationRegion[] bars =
        [
            Gauge("player_hp", 48, 23, 250, 18, "Red"),
            Gauge("player_sp", 48, 44, 250, 18, "Yellow"),
            Gauge("player_mp", 48, 65, 250, 17, "Blue"),
            Gauge("target_hp", 320, 28, 180, 14, "Red"),
        ];
        CalibrationRegion[] respawn =
        [
            new(RespawnWindowId, 250, 200, 300, 200, Color: "#FFD700", ColorTolerancePercent: 18,
                RespawnVisualDetection: new RespawnVisualDetection(AccentColor: "#FFD700")),
            Button("respawn_not_in_party", 280),
            Button("leader", 420),
        ];
        return
        [
            Entry("standin-hud-bars", "Stand-in HUD bars",
                "Player HP, SP and MP bars and the target HP bar of the stand-in game.", "2025-01-10T12:00:00Z", bars),
            Entry("standin-hud-respawn", "Stand-in HUD and respawn window",
                "The HUD bars plus the centred respawn window with its Respawn and Leader buttons.",
                "2025-02-01T12:00:00Z", [.. bars, .. respawn]),
        ];
    }
}
