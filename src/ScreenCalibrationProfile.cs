/*
 * Defines the fixed catalog of shareable region ids and the record shapes a shared calibration
 * uses for its regions and for respawn window detection. SharedCalibrationRegionCatalog builds its
 * list once and indexes it by id with ordinal comparison. TryGet looks up fixed ids and party
 * member ids alike, while TryGetPartyMemberIndex maps the seven party member ids to zero-based
 * slots. SharedRespawnVisualDetection copies RespawnVisualDetectionConfig field by field in both
 * directions and normalizes only on the way back. SharedCalibrationRegion holds a region's
 * rectangle, anchor and optional detection settings.
 */
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Text.Json.Serialization;

namespace GameAuto;

/// <summary>
/// One bundled library entry.
/// </summary>
internal sealed record SharedCalibrationRegionDefinition(
    string Id,
    string DisplayName,
    SharedCalibrationRegionKind Kind);

/// <summary>
/// All keeps construction order: four gauges and the attack button, seven party member gauges, then
/// eight party and respawn entries, twenty in all.
/// </summary>
internal static class SharedCalibrationRegionCatalog
{
    internal const string PlayerHp = "player_hp";
    internal const string PlayerMp = "player_mp";
    internal const string PlayerSp = "player_sp";
    internal const string TargetHp = "target_hp";
    internal const string AttackButton = "attack_button";
    internal const string PartyIndicator = "party_indicator";
    internal const string PartyInvitationMarker = "party_invitation_marker";
    internal const string PartyAccept = "party_accept";

    internal const string PartyReject = "party_reject";

    internal const string RespawnWindow = "respawn_window";
    internal const string RespawnInParty = "respawn_in_party";
    internal const string Leader = "leader";
    internal const string RespawnNotInParty = "respawn_not_in_party";

    /// <summary>
    /// A null id returns false without a lookup; on failure the out value is null.
    /// </summary>
    internal static bool TryGet(string? id, out SharedCalibrationRegionDefinition definition)
    {
        if (id is not null && ById.TryGetValue(id, out definition!))
        {
            return true;
        }

        definition = null!;
        return false;
    }

    /// <summary>
    /// There is no range check: PartyMemberHp(9) yields "party_member_9_hp", which TryGet will not
    /// find because the catalog holds only members 1 to 7.
    /// </summary>
    internal static string PartyMemberHp(int oneBasedIndex)
    {
        return $"party_member_{oneBasedIndex}_hp";
    }

    /// <summary>
    /// Compares against the generated ids for members 1 to 7, so "party_member_3_hp" gives 2; any
    /// other id, null included, returns false with -1.
    /// </summary>
    internal static bool TryGetPartyMemberIndex(string? id, out int zeroBasedIndex)
    {
        zeroBasedIndex = -1;

        for (var index = 0; index < CombatAwarenessConfig.MaximumPartyMembers; index++)
        {
            if (string.Equals(id, PartyMemberHp(index + 1), StringComparison.Ordinal))
            {
                zeroBasedIndex = index;
                return true;
            }
        }

        return false;
    }

    private static IReadOnlyList<SharedCalibrationRegionDefinition> CreateDefinitions()
    {
        var definitions = new List<SharedCalibrationRegionDefinition>
        {
            new(PlayerHp, "Player HP", SharedCalibrationRegionKind.Gauge),
            new(PlayerMp, "Player MP", SharedCalibrationRegionKind.Gauge),
            new(PlayerSp, "Player SP", SharedCalibrationRegionKind.Gauge),
            new(TargetHp, "Target HP", SharedCalibrationRegionKind.Gauge),
            new(AttackButton, "Attack Button", SharedCalibrationRegionKind.Region),
        };

        // The count here must match the loop bound in TryGetPartyMemberIndex, or catalog ids and
        // slot lookups fall out of step.
        definitions.AddRange(Enumerable.Range(1, CombatAwarenessConfig.MaximumPartyMembers).Select(index => new SharedCalibrationRegionDefinition(
            PartyMemberHp(index),
            $"Party Member {index} HP",
            SharedCalibrationRegionKind.Gauge)));

        definitions.AddRange(
        [
            new(PartyIndicator, "Party Indicator", SharedCalibrationRegionKind.Region),
            new(PartyInvitationMarker, "Party Invitation Marker", SharedCalibrationRegionKind.Region),
            new(PartyAccept, "Party Accept", SharedCalibrationRegionKind.PartyInviteButton),
            new(PartyReject, "Party Reject", SharedCalibrationRegionKind.PartyInviteButton),
            new(RespawnWindow, "Respawn Window", SharedCalibrationRegionKind.RespawnWindow),
            new(RespawnInParty, "Respawn in Party", SharedCalibrationRegionKind.Region),
            new(Leader, "Leader Button", SharedCalibrationRegionKind.Region),
            new(RespawnNotInParty, "Respawn Not in Party", SharedCalibrationRegionKind.Region),
        ]);

        return definitions.AsReadOnly();
    }

    /// <summary>
    /// Static initializers run in textual order, so All must stay above ById; moving ById first
    /// would make it read a null All. ToDictionary throws if two definitions share an id.
    /// </summary>
    internal static IReadOnlyList<SharedCalibrationRegionDefinition> All { get; } = CreateDefinitions();
    private static readonly IReadOnlyDictionary<string, SharedCalibrationRegionDefinition> ById =
        All.ToDictionary(item => item.Id, StringComparer.Ordinal);
}

/// <summary>
/// Shared respawn window detection settings; converting back to a config normalizes them.
/// </summary>
internal sealed record SharedRespawnVisualDetection
{
    /// <summary>
    /// These defaults stay in effect when an object initializer or JSON payload leaves a property
    /// unset.
    /// </summary>
    public int SchemaVersion { get; init; } = RespawnVisualDetectionConfig.CurrentSchemaVersion;
    public RespawnHudProfile Profile { get; init; }
    public string AccentColor { get; init; } = string.Empty;
    public int ColorTolerancePercent { get; init; } = 18;
    public ScreenRegionAnchor WindowAnchor { get; init; }
    public bool AutoLocateWindow { get; init; } = true;
    public int MinimumConfidencePercent { get; init; } = 65;

    /// <summary>
    /// Copies values as they are, without normalizing; only ToConfig normalizes.
    /// </summary>
    internal static SharedRespawnVisualDetection FromConfig(RespawnVisualDetectionConfig config)
    {
        return new SharedRespawnVisualDetection
        {
            SchemaVersion = config.SchemaVersion,
            Profile = config.Profile,
            AccentColor = config.AccentColor,
            ColorTolerancePercent = config.ColorTolerancePercent,
            WindowAnchor = config.WindowAnchor,
            AutoLocateWindow = config.AutoLocateWindow,
            MinimumConfidencePercent = config.MinimumConfidencePercent,
        };
    }

    /// <summary>
    /// Shared values pass through RespawnVisualDetectionConfig.Normalize before the config is
    /// returned, so a round trip can change fields that FromConfig copied unchanged.
    /// </summary>
    internal RespawnVisualDetectionConfig ToConfig()
    {
        return new RespawnVisualDetectionConfig
        {
            SchemaVersion = SchemaVersion,
            Profile = Profile,
            AccentColor = AccentColor,
            ColorTolerancePercent = ColorTolerancePercent,
            WindowAnchor = WindowAnchor,
            AutoLocateWindow = AutoLocateWindow,
            MinimumConfidencePercent = MinimumConfidencePercent,
        }.Normalize();
    }
}

/// <summary>
/// Shared calibration region form.
/// </summary>
internal sealed record SharedCalibrationRegion
{
    /// <summary>
    /// These members are required, so an object initializer must set them, and in .NET 8
    /// System.Text.Json fails deserialization when any of them is absent.
    /// </summary>
    public required string Id { get; init; }
    public required int X { get; init; }
    public required int Y { get; init; }
    public required int Width { get; init; }
    public required int Height { get; init; }
    public ScreenRegionAnchor Anchor { get; init; }
    public string Color { get; init; }
    /// <summary>
    /// Null in these nullable members means the shared data did not set the value.
    /// </summary>
    public int? ColorTolerancePercent { get; init; }
    public int? MinimumPercent { get; init; }
    public ScreenGaugeDetectionMode? DetectionMode { get; init; }
    public SharedRespawnVisualDetection? RespawnVisualDetection { get; init; }
    public decimal AccuracyRating { get; init; }

    /// <summary>
    /// Copies the fields directly: X=10, Y=20, Width=100, Height=8 give a Rectangle whose Right is
    /// 110 and Bottom is 28.
    /// </summary>
    internal Rectangle ToRectangle()
    {
        return new Rectangle(X, Y, Width, Height);
    }
}
