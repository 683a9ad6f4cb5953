/*
 * Holds the combat-monitoring settings as an immutable object, with a single shared instance that
 * is read from the user configuration store on first use. Callers read settings through Load and
 * change them through SaveUiSettings, SaveCalibration or Save. Each of these builds a new instance
 * with the With methods, replaces the shared one, and writes every setting back under fixed key
 * names. ScaleToClient returns a copy whose gauge, region and slot positions are recalculated from
 * the recorded calibration size to the current window size. LoadSavedOrDefault and SaveCurrent
 * must use the same key names and encodings, or values will not survive a restart.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace GameAuto;

/// <summary>
/// Instances are never changed after construction: every change produces a new object, and the
/// static Current property always points at the latest saved one.
/// </summary>
internal sealed class CombatAwarenessConfig
{
    /// <summary>
    /// Sets how many party member gauges are loaded and how many NormalizePartyMemberHpGauges pads
    /// or trims a list to.
    /// </summary>
    public const int MaximumPartyMembers = 7;

    /// <summary>
    /// Returns the shared instance itself rather than a copy, so two calls with no save in between
    /// return the same object.
    /// </summary>
    public static CombatAwarenessConfig Load()
    {
        return Current;
    }

    /// <summary>
    /// Copies the calibration data unchanged and replaces only the toggles and emergency settings,
    /// clamping them as LoadSavedOrDefault does. For example, a threshold of 0 becomes 1 and 150
    /// becomes 100, a cooldown of 100 becomes 250, and a pause of -5 becomes 0. A blank or
    /// whitespace process name keeps the current ScreenProcessName.
    /// </summary>
    public CombatAwarenessConfig WithUiSettings(
        bool targetMonitorEnabled,
        bool aliveDetectorEnabled,
        bool emergencyEnabled,
        decimal emergencyHpThresholdPercent,
        Keys emergencyKey,
        int emergencyCooldownMilliseconds,
        int emergencyPauseMilliseconds,
        string selectedProcess)
    {
        return new CombatAwarenessConfig
        {
            TargetMonitorEnabled = targetMonitorEnabled,
            AliveDetectorEnabled = aliveDetectorEnabled,
            EmergencyEnabled = emergencyEnabled,
            EmergencyHpThresholdPercent = Math.Clamp(emergencyHpThresholdPercent, 1, 100),
            EmergencyKey = emergencyKey,
            EmergencyCooldownMilliseconds = Math.Max(250, emergencyCooldownMilliseconds),
            EmergencyPauseMilliseconds = Math.Max(0, emergencyPauseMilliseconds),
            ScreenProcessName = string.IsNullOrWhiteSpace(selectedProcess)
                ? ScreenProcessName
                : selectedProcess,
            CalibrationClientWidth = CalibrationClientWidth,
            CalibrationClientHeight = CalibrationClientHeight,
            PlayerHpGauge = PlayerHpGauge,
            PlayerMpGauge = PlayerMpGauge,
            PlayerSpGauge = PlayerSpGauge,
            TargetHpGauge = TargetHpGauge,
            AttackButton = AttackButton,
            PartyMemberHpGauges = PartyMemberHpGauges,
            PartyIndicator = PartyIndicator,
            SkillSlots = SkillSlots
        };
    }

    /// <summary>
    /// Replaces the gauges and the party indicator outright, but a null optional argument keeps the
    /// current value, so callers can recalibrate a subset. The party list is always normalized to
    /// MaximumPartyMembers entries: three gauges keep their places and are followed by four
    /// placeholders, and nine gauges are cut to the first seven.
    /// </summary>
    public CombatAwarenessConfig WithCalibration(
        ScreenGaugeConfig playerHpGauge,
        ScreenGaugeConfig playerMpGauge,
        ScreenGaugeConfig playerSpGauge,
        ScreenGaugeConfig targetHpGauge,
        ScreenRegionConfig partyIndicator,
        System.Collections.Generic.IReadOnlyList<SkillSlotConfig>? skillSlots = null,
        Size? calibrationClientSize = null,
        System.Collections.Generic.IReadOnlyList<ScreenGaugeConfig>? partyMemberHpGauges = null,
        ScreenRegionConfig? attackButton = null)
    {
        // With no size given, size is never read. Passing Size.Empty stores 0 x 0, which turns
        // scaling off in ScaleToClient.
        var size = calibrationClientSize.GetValueOrDefault();
        return new CombatAwarenessConfig
        {
            TargetMonitorEnabled = TargetMonitorEnabled,
            AliveDetectorEnabled = AliveDetectorEnabled,
            EmergencyEnabled = EmergencyEnabled,
            EmergencyHpThresholdPercent = EmergencyHpThresholdPercent,
            EmergencyKey = EmergencyKey,
            EmergencyCooldownMilliseconds = EmergencyCooldownMilliseconds,
            EmergencyPauseMilliseconds = EmergencyPauseMilliseconds,
            ScreenProcessName = ScreenProcessName,
            CalibrationClientWidth = calibrationClientSize.HasValue ? size.Width : CalibrationClientWidth,
            CalibrationClientHeight = calibrationClientSize.HasValue ? size.Height : CalibrationClientHeight,
            PlayerHpGauge = playerHpGauge,
            PlayerMpGauge = playerMpGauge,
            PlayerSpGauge = playerSpGauge,
            TargetHpGauge = targetHpGauge,
            AttackButton = attackButton ?? AttackButton,
            PartyMemberHpGauges = NormalizePartyMemberHpGauges(partyMemberHpGauges ?? PartyMemberHpGauges),
            PartyIndicator = partyIndicator,
            SkillSlots = skillSlots ?? SkillSlots
        };
    }

    /// <summary>
    /// Default values are used by a fresh instance and by LoadSavedOrDefault when a key has no
    /// stored value.
    /// </summary>
    public bool TargetMonitorEnabled { get; init; } = true;
    public bool AliveDetectorEnabled { get; init; } = true;
    public bool EmergencyEnabled { get; init; }
    /// <summary>
    /// A percentage kept within 1 to 100 by every path that sets it from input.
    /// </summary>
    public decimal EmergencyHpThresholdPercent { get; init; } = 20;
    public Keys EmergencyKey { get; init; } = Keys.None;
    /// <summary>
    /// Kept at or above 250 by WithUiSettings and by loading, so the 8000 default is well within
    /// range.
    /// </summary>
    public int EmergencyCooldownMilliseconds { get; init; } = 8000;
    /// <summary>
    /// Kept at or above zero when set from input or from the store.
    /// </summary>
    public int EmergencyPauseMilliseconds { get; init; } = 1200;
    public string ScreenProcessName { get; init; } = string.Empty;
    /// <summary>
    /// Width and height stay 0 until a calibration size is given; while either is 0, ScaleToClient
    /// leaves positions as they are.
    /// </summary>
    public int CalibrationClientWidth { get; init; }
    public int CalibrationClientHeight { get; init; }
    /// <summary>
    /// The arguments follow the order LoadGauge uses: X, Y, Width, Height, Color, MinimumPercent,
    /// DetectionMode, ColorTolerancePercent, Anchor.
    /// </summary>
    public ScreenGaugeConfig PlayerHpGauge { get; init; } = new(48, 23, 250, 18, "Red", 2, ScreenGaugeDetectionMode.FillColor, 18, ScreenRegionAnchor.Proportional);
    public ScreenGaugeConfig PlayerMpGauge { get; init; } = new(48, 65, 250, 17, "Blue", 2, ScreenGaugeDetectionMode.FillColor, 18, ScreenRegionAnchor.Proportional);
    public ScreenGaugeConfig PlayerSpGauge { get; init; } = new(48, 44, 250, 18, "Yellow", 2, ScreenGaugeDetectionMode.FillColor, 18, ScreenRegionAnchor.Proportional);
    public ScreenGaugeConfig TargetHpGauge { get; init; } = new(320, 28, 180, 14, "Red", 2, ScreenGaugeDetectionMode.FillColor, 18, ScreenRegionAnchor.Proportional);
    public ScreenRegionConfig AttackButton { get; init; } = ScreenRegionConfig.Empty;
    /// <summary>
    /// A fresh instance starts with seven placeholder gauges, so index 0 to 6 can always be read by
    /// LoadSavedOrDefault.
    /// </summary>
    public IReadOnlyList<ScreenGaugeConfig> PartyMemberHpGauges { get; init; } = CreateEmptyPartyMemberHpGauges();
    /// <summary>
    /// Shared by PartyIndicator and PartyRegion. Setting both in one initializer keeps whichever
    /// assignment runs last.
    /// </summary>
    private ScreenRegionConfig _partyIndicator = ScreenRegionConfig.Empty;

    public ScreenRegionConfig PartyIndicator
    {
        get => _partyIndicator;
        init => _partyIndicator = value;
    }

    /// <summary>
    /// Reads and writes the same field as PartyIndicator. SaveCurrent stores the value only under
    /// the PartyIndicator key.
    /// </summary>
    public ScreenRegionConfig PartyRegion
    {
        get => _partyIndicator;
        init => _partyIndicator = value;
    }

    public IReadOnlyList<SkillSlotConfig> SkillSlots { get; init; } = Array.Empty<SkillSlotConfig>();

    /// <summary>
    /// Initialized the first time a static member of the class is used, which reads the whole
    /// configuration from the store once.
    /// </summary>
    private static CombatAwarenessConfig Current { get; set; } = LoadSavedOrDefault();

    public static void SaveUiSettings(
        bool targetMonitorEnabled,
        bool aliveDetectorEnabled,
        bool emergencyEnabled,
        decimal emergencyHpThresholdPercent,
        string emergencyKeyText,
        int emergencyCooldownMilliseconds,
        int emergencyPauseMilliseconds,
        string selectedProcess)
    {
        // Key text that Form1.KeyParser cannot parse is saved as Keys.None rather than rejected.
        var emergencyKey = Form1.KeyParser.TryParse(emergencyKeyText, out var parsedKey)
            ? parsedKey
            : Keys.None;
        Current = Current.WithUiSettings(targetMonitorEnabled, aliveDetectorEnabled, emergencyEnabled,
            emergencyHpThresholdPercent, emergencyKey, emergencyCooldownMilliseconds,
            emergencyPauseMilliseconds, selectedProcess);
        // Writes every setting, not just the UI ones, because SaveCurrent always stores the whole
        // of Current.
        SaveCurrent();
    }

    public static void Save(CombatAwarenessConfig config)
    {
        // Throws before Current is touched, so a null argument leaves both the shared instance and
        // the store unchanged.
        ArgumentNullException.ThrowIfNull(config);
        Current = config;
        SaveCurrent();
    }

    public static void SaveCalibration(
        ScreenGaugeConfig playerHpGauge,
        ScreenGaugeConfig playerMpGauge,
        ScreenGaugeConfig playerSpGauge,
        ScreenGaugeConfig targetHpGauge,
        ScreenRegionConfig partyIndicator,
        System.Collections.Generic.IReadOnlyList<SkillSlotConfig>? skillSlots = null,
        Size? calibrationClientSize = null,
        System.Collections.Generic.IReadOnlyList<ScreenGaugeConfig>? partyMemberHpGauges = null,
        ScreenRegionConfig? attackButton = null)
    {
        // Takes the same optional-argument rules as WithCalibration, then persists the result.
        Current = Current.WithCalibration(playerHpGauge, playerMpGauge, playerSpGauge,
            targetHpGauge, partyIndicator, skillSlots, calibrationClientSize, partyMemberHpGauges, attackButton);
        SaveCurrent();
    }

    /// <summary>
    /// Both dimensions must be positive; a stored negative value is already raised to 0 on load.
    /// </summary>
    private bool HasCalibrationClientSize => CalibrationClientWidth > 0 && CalibrationClientHeight > 0;

    public CombatAwarenessConfig ScaleToClient(Size clientSize)
    {
        // Returns the same instance with no copy when there is no calibration size, when the
        // target size is not positive, or when the sizes already match.
        if (!HasCalibrationClientSize ||
            clientSize.Width <= 0 || clientSize.Height <= 0 ||
            (clientSize.Width == CalibrationClientWidth && clientSize.Height == CalibrationClientHeight))
        {
            return this;
        }

        // Holds the calibration size as a Size, so every Scale call receives the old size and the
        // new size as a pair.
        var calibrationSize = new Size(CalibrationClientWidth, CalibrationClientHeight);
        return new CombatAwarenessConfig
        {
            TargetMonitorEnabled = TargetMonitorEnabled,
            AliveDetectorEnabled = AliveDetectorEnabled,
            EmergencyEnabled = EmergencyEnabled,
            EmergencyHpThresholdPercent = EmergencyHpThresholdPercent,
            EmergencyKey = EmergencyKey,
            EmergencyCooldownMilliseconds = EmergencyCooldownMilliseconds,
            EmergencyPauseMilliseconds = EmergencyPauseMilliseconds,
            ScreenProcessName = ScreenProcessName,
            CalibrationClientWidth = clientSize.Width,
            CalibrationClientHeight = clientSize.Height,
            PlayerHpGauge = PlayerHpGauge.Scale(calibrationSize, clientSize),
            PlayerMpGauge = PlayerMpGauge.Scale(calibrationSize, clientSize),
            PlayerSpGauge = PlayerSpGauge.Scale(calibrationSize, clientSize),
            TargetHpGauge = TargetHpGauge.Scale(calibrationSize, clientSize),
            AttackButton = AttackButton.Scale(calibrationSize, clientSize),
            PartyMemberHpGauges = PartyMemberHpGauges.Select(gauge => gauge.Scale(calibrationSize, clientSize)).ToArray(),
            PartyIndicator = PartyIndicator.Scale(calibrationSize, clientSize),
            SkillSlots = SkillSlots.Select(slot => slot.Scale(calibrationSize, clientSize)).ToArray()
        };
    }

    private static CombatAwarenessConfig LoadSavedOrDefault()
    {
        // A freshly constructed instance supplies every fallback value, so the property
        // initializers are the only place defaults are defined.
        var defaults = new CombatAwarenessConfig();
        return new CombatAwarenessConfig
        {
            TargetMonitorEnabled = UserConfigurationStore.GetBool("CombatAwareness.TargetMonitorEnabled", defaults.TargetMonitorEnabled),
            AliveDetectorEnabled = UserConfigurationStore.GetBool("CombatAwareness.AliveDetectorEnabled", defaults.AliveDetectorEnabled),
            EmergencyEnabled = UserConfigurationStore.GetBool("CombatAwareness.EmergencyEnabled", defaults.EmergencyEnabled),
            EmergencyHpThresholdPercent = Math.Clamp(UserConfigurationStore.GetDecimal("CombatAwareness.EmergencyHpThresholdPercent", defaults.EmergencyHpThresholdPercent), 1, 100),
            EmergencyKey = ReadKey("CombatAwareness.EmergencyKey", defaults.EmergencyKey),
            EmergencyCooldownMilliseconds = Math.Max(250, UserConfigurationStore.GetInt("CombatAwareness.EmergencyCooldownMilliseconds", defaults.EmergencyCooldownMilliseconds)),
            EmergencyPauseMilliseconds = Math.Max(0, UserConfigurationStore.GetInt("CombatAwareness.EmergencyPauseMilliseconds", defaults.EmergencyPauseMilliseconds)),
            ScreenProcessName = UserConfigurationStore.GetString("CombatAwareness.ScreenProcess", defaults.ScreenProcessName),
            CalibrationClientWidth = Math.Max(0, UserConfigurationStore.GetInt("CombatAwareness.CalibrationClientWidth", defaults.CalibrationClientWidth)),
            CalibrationClientHeight = Math.Max(0, UserConfigurationStore.GetInt("CombatAwareness.CalibrationClientHeight", defaults.CalibrationClientHeight)),
            PlayerHpGauge = LoadGauge("CombatAwareness.PlayerHp", defaults.PlayerHpGauge),
            PlayerMpGauge = LoadGauge("CombatAwareness.PlayerMp", defaults.PlayerMpGauge),
            PlayerSpGauge = LoadGauge("CombatAwareness.PlayerSp", defaults.PlayerSpGauge),
            TargetHpGauge = LoadGauge("CombatAwareness.TargetHp", defaults.TargetHpGauge),
            AttackButton = LoadRegion("CombatAwareness.AttackButton", defaults.AttackButton),
            PartyMemberHpGauges = Enumerable.Range(1, MaximumPartyMembers)
                .Select(index => LoadGauge($"CombatAwareness.PartyMember{index}.Hp", defaults.PartyMemberHpGauges[index - 1]))
                .ToArray(),
            PartyIndicator = LoadRegion(
                "CombatAwareness.PartyIndicator",
                LoadRegion("CombatAwareness.PartyRegion", defaults.PartyIndicator)),
            SkillSlots = LoadSkillSlots()
        };
    }

    /// <summary>
    /// Key names here must match those read in LoadSavedOrDefault and in the Load helpers, or a
    /// saved value will be ignored on the next start.
    /// </summary>
    private static void SaveCurrent()
    {
        UserConfigurationStore.SetBool("CombatAwareness.TargetMonitorEnabled", Current.TargetMonitorEnabled);
        UserConfigurationStore.SetBool("CombatAwareness.AliveDetectorEnabled", Current.AliveDetectorEnabled);
        UserConfigurationStore.SetBool("CombatAwareness.EmergencyEnabled", Current.EmergencyEnabled);
        UserConfigurationStore.SetDecimal("CombatAwareness.EmergencyHpThresholdPercent", Current.EmergencyHpThresholdPercent);
        // Stored as display text; ReadKey turns it back into a key with Form1.KeyParser.
        UserConfigurationStore.SetString("CombatAwareness.EmergencyKey", AutoSkillRotationConfig.FormatKeyForDisplay(Current.EmergencyKey));
        UserConfigurationStore.SetInt("CombatAwareness.EmergencyCooldownMilliseconds", Current.EmergencyCooldownMilliseconds);
        UserConfigurationStore.SetInt("CombatAwareness.EmergencyPauseMilliseconds", Current.EmergencyPauseMilliseconds);
        UserConfigurationStore.SetString("CombatAwareness.ScreenProcess", Current.ScreenProcessName);
        UserConfigurationStore.SetInt("CombatAwareness.CalibrationClientWidth", Current.CalibrationClientWidth);
        UserConfigurationStore.SetInt("CombatAwareness.CalibrationClientHeight", Current.CalibrationClientHeight);
        SaveGauge("CombatAwareness.PlayerHp", Current.PlayerHpGauge);
        SaveGauge("CombatAwareness.PlayerMp", Current.PlayerMpGauge);
        SaveGauge("CombatAwareness.PlayerSp", Current.PlayerSpGauge);
        SaveGauge("CombatAwareness.TargetHp", Current.TargetHpGauge);
        SaveRegion("CombatAwareness.AttackButton", Current.AttackButton);
        // Uses 1-based numbering to match the keys read when loading. Entries beyond the seventh
        // are written but are never read back.
        for (var index = 0; index < Current.PartyMemberHpGauges.Count; index++)
        {
            SaveGauge($"CombatAwareness.PartyMember{index + 1}.Hp", Current.PartyMemberHpGauges[index]);
        }
        SaveRegion("CombatAwareness.PartyIndicator", Current.PartyIndicator);
        SaveSkillSlots(Current.SkillSlots);
    }

    /// <summary>
    /// Builds a gauge from the stored values, using the default gauge's values as fallbacks. Width
    /// and height are raised to at least 1, and MinimumPercent and ColorTolerancePercent are
    /// clamped to 1 to 100. X and Y are not limited, so negative positions survive.
    /// </summary>
    private static ScreenGaugeConfig LoadGauge(string prefix, ScreenGaugeConfig defaultGauge)
    {
        return new ScreenGaugeConfig(
            UserConfigurationStore.GetInt(prefix + ".X", defaultGauge.X),
            UserConfigurationStore.GetInt(prefix + ".Y", defaultGauge.Y),
            Math.Max(1, UserConfigurationStore.GetInt(prefix + ".Width", defaultGauge.Width)),
            Math.Max(1, UserConfigurationStore.GetInt(prefix + ".Height", defaultGauge.Height)),
            UserConfigurationStore.GetString(prefix + ".Color", defaultGauge.Color),
            Math.Clamp(UserConfigurationStore.GetInt(prefix + ".MinimumPercent", defaultGauge.MinimumPercent), 1, 100),
            LoadGaugeDetectionMode(prefix + ".DetectionMode", defaultGauge.DetectionMode),
            Math.Clamp(UserConfigurationStore.GetInt(prefix + ".ColorTolerancePercent", defaultGauge.ColorTolerancePercent), 1, 100),
            LoadAnchor(prefix + ".Anchor", defaultGauge.Anchor));
    }

    /// <summary>
    /// Enums are stored by name, which LoadGaugeDetectionMode and LoadAnchor parse back without
    /// regard to case.
    /// </summary>
    private static void SaveGauge(string prefix, ScreenGaugeConfig gauge)
    {
        UserConfigurationStore.SetInt(prefix + ".X", gauge.X);
        UserConfigurationStore.SetInt(prefix + ".Y", gauge.Y);
        UserConfigurationStore.SetInt(prefix + ".Width", gauge.Width);
        UserConfigurationStore.SetInt(prefix + ".Height", gauge.Height);
        UserConfigurationStore.SetString(prefix + ".Color", gauge.Color);
        UserConfigurationStore.SetInt(prefix + ".MinimumPercent", gauge.MinimumPercent);
        UserConfigurationStore.SetString(prefix + ".DetectionMode", gauge.DetectionMode.ToString());
        UserConfigurationStore.SetInt(prefix + ".ColorTolerancePercent", gauge.ColorTolerancePercent);
        UserConfigurationStore.SetString(prefix + ".Anchor", gauge.Anchor.ToString());
    }

    /// <summary>
    /// Each call builds a new array, so NormalizePartyMemberHpGauges can overwrite entries without
    /// affecting another list. Placeholders sit at the origin with a 1 x 1 size.
    /// </summary>
    private static IReadOnlyList<ScreenGaugeConfig> CreateEmptyPartyMemberHpGauges()
    {
        return Enumerable.Range(0, MaximumPartyMembers)
            .Select(_ => new ScreenGaugeConfig(0, 0, 1, 1, "Red", 2, ScreenGaugeDetectionMode.FillColor, 18, ScreenRegionAnchor.Proportional))
            .ToArray();
    }

    private static IReadOnlyList<ScreenGaugeConfig> NormalizePartyMemberHpGauges(IReadOnlyList<ScreenGaugeConfig> gauges)
    {
        // Starts from seven placeholders and copies over only as many entries as both lists hold,
        // so the result length is always MaximumPartyMembers.
        var normalized = CreateEmptyPartyMemberHpGauges().ToArray();
        for (var index = 0; index < Math.Min(gauges.Count, normalized.Length); index++)
        {
            normalized[index] = gauges[index];
        }

        return normalized;
    }

    private static ScreenGaugeDetectionMode LoadGaugeDetectionMode(
        string name,
        ScreenGaugeDetectionMode defaultMode)
    {
        // If the stored text does not parse as a detection mode, the default is used instead of
        // throwing.
        return Enum.TryParse<ScreenGaugeDetectionMode>(
            UserConfigurationStore.GetString(name, defaultMode.ToString()),
            ignoreCase: true,
            out var mode)
            ? mode
            : defaultMode;
    }

    /// <summary>
    /// Works the same way as LoadGauge, for the smaller set of region fields: size at least 1,
    /// tolerance 1 to 100, and a fallback for an unrecognized anchor.
    /// </summary>
    internal static ScreenRegionConfig LoadRegion(string prefix, ScreenRegionConfig defaultRegion)
    {
        return new ScreenRegionConfig(
            UserConfigurationStore.GetInt(prefix + ".X", defaultRegion.X),
            UserConfigurationStore.GetInt(prefix + ".Y", defaultRegion.Y),
            Math.Max(1, UserConfigurationStore.GetInt(prefix + ".Width", defaultRegion.Width)),
            Math.Max(1, UserConfigurationStore.GetInt(prefix + ".Height", defaultRegion.Height)),
            UserConfigurationStore.GetString(prefix + ".Color", defaultRegion.Color),
            Math.Clamp(UserConfigurationStore.GetInt(prefix + ".ColorTolerancePercent", defaultRegion.ColorTolerancePercent), 1, 100),
            LoadAnchor(prefix + ".Anchor", defaultRegion.Anchor));
    }

    internal static void SaveRegion(string prefix, ScreenRegionConfig region)
    {
        UserConfigurationStore.SetInt(prefix + ".X", region.X);
        UserConfigurationStore.SetInt(prefix + ".Y", region.Y);
        UserConfigurationStore.SetInt(prefix + ".Width", region.Width);
        UserConfigurationStore.SetInt(prefix + ".Height", region.Height);
        UserConfigurationStore.SetString(prefix + ".Color", region.Color);
        UserConfigurationStore.SetInt(prefix + ".ColorTolerancePercent", region.ColorTolerancePercent);
        UserConfigurationStore.SetString(prefix + ".Anchor", region.Anchor.ToString());
    }

    private static ScreenRegionAnchor LoadAnchor(string name, ScreenRegionAnchor defaultAnchor)
    {
        return Enum.TryParse<ScreenRegionAnchor>(
            UserConfigurationStore.GetString(name, defaultAnchor.ToString()),
            ignoreCase: true,
            out var anchor)
            ? anchor
            : defaultAnchor;
    }

    private static Keys ReadKey(string name, Keys defaultKey)
    {
        // The default key is passed as display text, so stored and default values go through the
        // same parser. Text that fails to parse falls back to defaultKey.
        return Form1.KeyParser.TryParse(
            UserConfigurationStore.GetString(name, AutoSkillRotationConfig.FormatKeyForDisplay(defaultKey)),
            out var key)
            ? key
            : defaultKey;
    }

    private static IReadOnlyList<SkillSlotConfig> LoadSkillSlots()
    {
        // The stored text holds the slots separated by ';'. Each slot has '|'-separated fields:
        // key code, X, Y, width, height, brightness, saturation, and an optional slot type.
        var encoded = UserConfigurationStore.GetString("CombatAwareness.SkillSlots", string.Empty);
        if (string.IsNullOrWhiteSpace(encoded))
        {
            return Array.Empty<SkillSlotConfig>();
        }

        var result = new System.Collections.Generic.List<SkillSlotConfig>();
        // Empty and blank entries are dropped and whitespace is trimmed around each entry, so a
        // trailing ';' is harmless.
        foreach (var item in encoded.Split(';').Select(e => e.Trim()).Where(e => e != ""))
        {
            var parts = item.Split('|');
            // An entry with fewer than seven fields, or with any non-integer among them, is
            // skipped without an error, and the rest still load.
            if (parts.Length >= 7 &&
                int.TryParse(parts[0], out var key) &&
                int.TryParse(parts[1], out var x) &&
                int.TryParse(parts[2], out var y) &&
                int.TryParse(parts[3], out var width) &&
                int.TryParse(parts[4], out var height) &&
                int.TryParse(parts[5], out var brightness) &&
                int.TryParse(parts[6], out var saturation))
            {
                // For example, "65|10|20|0|32|300|0" gives a 1 x 32 slot at 10,20 with brightness
                // 255, saturation 1 and slot type "Action". The type defaults because there is no
                // eighth field.
                result.Add(new SkillSlotConfig(
                    (Keys)key, x, y, Math.Max(1, width), Math.Max(1, height),
                    Math.Clamp(brightness, 1, 255), Math.Clamp(saturation, 1, 100),
                    parts.Length >= 8 && !string.IsNullOrWhiteSpace(parts[7]) ? parts[7] : "Action"));
            }
        }

        return result;
    }

    private static void SaveSkillSlots(IReadOnlyList<SkillSlotConfig> slots)
    {
        // Slots with Keys.None or a non-positive size are dropped, so the list loaded back can be
        // shorter than the one saved. An empty result is stored as an empty string, which
        // LoadSkillSlots reads back as no slots.
        var encoded = string.Join(";", slots.Where(slot => slot.Key != Keys.None && slot.Width > 0 && slot.Height > 0).Select(slot =>
            $"{(int)slot.Key}|{slot.X}|{slot.Y}|{slot.Width}|{slot.Height}|{slot.MinimumReadyBrightness}|{slot.MinimumReadySaturationPercent}|{slot.SlotType}"));
        UserConfigurationStore.SetString("CombatAwareness.SkillSlots", encoded);
    }
}
