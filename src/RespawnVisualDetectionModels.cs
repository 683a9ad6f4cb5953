/*
 * Holds the persisted settings for finding the respawn selector by color, with a storage key
 * constant for each setting. Normalize clamps the numeric settings and canonicalizes the accent
 * color. TryGetAccentColor turns that text into a Color. The detection result record reports
 * visibility, bounds, matched profile, confidence and button candidates, with a shared NotFound
 * value.
 */
using System.Collections.Concurrent;
using System.Drawing;

namespace GameAuto;

/// <summary>Persisted options for visually locating the game's respawn selector.</summary>
internal sealed record RespawnVisualDetectionConfig
{
    public const int CurrentSchemaVersion = 1;

    public const string SchemaVersionKey = "AutoRespawn.VisualDetection.SchemaVersion";
    public const string ProfileKey = "AutoRespawn.VisualDetection.Profile";
    public const string AccentColorKey = "AutoRespawn.VisualDetection.AccentColor";
    public const string ColorTolerancePercentKey = "AutoRespawn.VisualDetection.ColorTolerancePercent";
    public const string WindowAnchorKey = "AutoRespawn.VisualDetection.WindowAnchor";
    public const string AutoLocateWindowKey = "AutoRespawn.VisualDetection.AutoLocateWindow";
    public const string MinimumConfidencePercentKey = "AutoRespawn.VisualDetection.MinimumConfidencePercent";

    public int SchemaVersion { get; init; } = CurrentSchemaVersion;

    public RespawnHudProfile Profile { get; init; }

    public string AccentColor { get; init; } = string.Empty;

    public int ColorTolerancePercent { get; init; } = 18;

    public ScreenRegionAnchor WindowAnchor { get; init; }

    public bool AutoLocateWindow { get; init; } = true;

    public int MinimumConfidencePercent { get; init; } = 65;

    /// <summary>
    /// Returns a copy, leaving this instance unchanged: a negative schema version becomes 0,
    /// tolerance is clamped to 1–100 and minimum confidence to 50–95.
    /// </summary>
    public RespawnVisualDetectionConfig Normalize()
    {
        return this with
        {
            SchemaVersion = Math.Max(0, SchemaVersion),
            AccentColor = NormalizeAccentColor(AccentColor),
            ColorTolerancePercent = Math.Clamp(ColorTolerancePercent, 1, 100),
            MinimumConfidencePercent = Math.Clamp(MinimumConfidencePercent, 50, 95)
        };
    }

    /// <summary>
    /// Each colour text is normalized and parsed once: the readers ask for every pixel they test,
    /// and FromHtml goes through ColorConverter, which under Mono costs more than the pixel test.
    /// </summary>
    private static readonly ConcurrentDictionary<string, string> NormalizedAccentColors = new();
    private static readonly ConcurrentDictionary<string, Color> ParsedAccentColors = new();

    /// <summary>Normalizes blank, legacy "Auto", and known color names into a canonical hex color.</summary>
    public static string NormalizeAccentColor(string value) =>
        value is null ? string.Empty : NormalizedAccentColors.GetOrAdd(value, NormalizeAccentColorText);

    private static string NormalizeAccentColorText(string value)
    {
        if (string.IsNullOrWhiteSpace(value) ||
            string.Equals(value, "Auto", StringComparison.OrdinalIgnoreCase))
        {
            return string.Empty;
        }

        // FromHtml accepts hex and HTML color names. Parse failures are swallowed so the name
        // lookup below can still run.
        try
        {
            var htmlColor = ColorTranslator.FromHtml(value.Trim());
            // Output is always "#RRGGBB" and drops any alpha, so equal colors written differently
            // normalize identically.
            return $"#{htmlColor.R:X2}{htmlColor.G:X2}{htmlColor.B:X2}";
        }
        catch
        {
        }

        var namedColor = Color.FromName(value.Trim());
        // An unknown name yields a color that is neither known nor system and has zero alpha, so
        // unrecognised input normalizes to empty.
        return namedColor.IsKnownColor || namedColor.IsSystemColor || namedColor.A > 0
            ? $"#{namedColor.R:X2}{namedColor.G:X2}{namedColor.B:X2}"
            : string.Empty;
    }

    public bool TryGetAccentColor(out Color color)
    {
        var normalized = NormalizeAccentColor(AccentColor);
        // Normalized text is either empty or exactly seven characters, so the length separates a
        // usable color from "none".
        if (normalized.Length == 7)
        {
            color = FromNormalizedAccentColor(normalized);
            return true;
        }

        color = Color.Empty;
        return false;
    }

    /// <summary>
    /// A normalized "#RRGGBB" as FromHtml reads it, kept as plain ARGB: FromHtml can answer with a
    /// named colour (such as Gold), whose channels Mono looks up again on every read.
    /// </summary>
    internal static Color FromNormalizedAccentColor(string normalized) =>
        ParsedAccentColors.GetOrAdd(normalized, text => Color.FromArgb(ColorTranslator.FromHtml(text).ToArgb()));
}

internal sealed record RespawnWindowDetectionResult(
    bool IsVisible,
    Rectangle Bounds,
    RespawnHudProfile MatchedProfile,
    int ConfidencePercent,
    IReadOnlyList<Rectangle> ButtonCandidates)
{
    /// <summary>
    /// A single shared instance for the not-visible case, with empty bounds, zero confidence and no
    /// button candidates.
    /// </summary>
    public static RespawnWindowDetectionResult NotFound { get; } = new(
        IsVisible: false,
        Bounds: Rectangle.Empty,
        MatchedProfile: RespawnHudProfile.Automatic,
        ConfidencePercent: 0,
        ButtonCandidates: Array.Empty<Rectangle>());
}
