/*
 * Keeps one process-wide potion configuration, loaded lazily from UserConfigurationStore, and
 * replaces it with new immutable instances whenever settings change. LoadSavedOrDefault starts
 * from CreateDefault and overlays the stored values. Save and SavePotionUiSettings swap Current
 * and then write it back through SaveCurrent. Stored keys and thresholds pass through
 * FormatKeyForStore and CreatePotionRule, so a disabled rule round-trips as an empty key string.
 */
namespace GameAuto;

internal sealed class AutoPotionConfig
{
    /// <summary>
    /// Filled on first use of the class, and only replaced by the Save methods; every caller of
    /// Load shares this one instance until then.
    /// </summary>
    private static AutoPotionConfig Current { get; set; } = LoadSavedOrDefault();

    public bool Enabled { get; init; }

    /// <summary>
    /// Instances built without setting Source get "File", while CreateDefault sets "Memory", and
    /// WithPotionSettings copies whatever the receiver holds.
    /// </summary>
    public string Source { get; init; } = "File";

    public string StatsFilePath { get; init; } = string.Empty;

    public string MemoryProcessName { get; init; } = string.Empty;

    public string ScreenProcessName { get; init; } = string.Empty;

    public bool ScreenFallbackToBars { get; init; }

    public int CooldownMilliseconds { get; init; } = 1500;

    public PotionRule Hp { get; init; } = PotionRule.Disabled;

    public PotionRule Mp { get; init; } = PotionRule.Disabled;

    public PotionRule Sp { get; init; } = PotionRule.Disabled;

    public MemoryStatConfig HpMemory { get; init; } = MemoryStatConfig.Empty;

    public MemoryStatConfig MpMemory { get; init; } = MemoryStatConfig.Empty;

    public MemoryStatConfig SpMemory { get; init; } = MemoryStatConfig.Empty;

    public ScreenStatConfig HpScreen { get; init; } = ScreenStatConfig.Empty;

    public ScreenStatConfig MpScreen { get; init; } = ScreenStatConfig.Empty;

    public ScreenStatConfig SpScreen { get; init; } = ScreenStatConfig.Empty;

    /// <summary>
    /// Returns the cached instance without re-reading the store, so values changed in the store by
    /// other code are not seen here.
    /// </summary>
    public static AutoPotionConfig Load()
    {
        return Current;
    }

    /// <summary>
    /// Copies every field except the enabled flag, the three rules and the two process names. A
    /// null, empty or whitespace selectedProcess keeps both existing names; otherwise both become
    /// that value, e.g. "game" sets MemoryProcessName and ScreenProcessName to "game".
    /// </summary>
    public AutoPotionConfig WithPotionSettings(
        bool enabled,
        PotionRule hp,
        PotionRule mp,
        PotionRule sp,
        string? selectedProcess)
    {
        string screenProcessName = string.IsNullOrWhiteSpace(selectedProcess)
            ? ScreenProcessName
            : selectedProcess;
        string memoryProcessName = string.IsNullOrWhiteSpace(selectedProcess)
            ? MemoryProcessName
            : selectedProcess;

        return new AutoPotionConfig
        {
            Enabled = enabled,
            Source = Source,
            StatsFilePath = StatsFilePath,
            MemoryProcessName = memoryProcessName,
            ScreenProcessName = screenProcessName,
            ScreenFallbackToBars = ScreenFallbackToBars,
            CooldownMilliseconds = CooldownMilliseconds,
            Hp = hp,
            Mp = mp,
            Sp = sp,
            HpMemory = HpMemory,
            MpMemory = MpMemory,
            SpMemory = SpMemory,
            HpScreen = HpScreen,
            MpScreen = MpScreen,
            SpScreen = SpScreen
        };
    }

    /// <summary>
    /// Thresholds are clamped and key texts parsed by CreatePotionRule, so an unparsable key saves
    /// that stat as disabled. A process text of spaces trims to empty and leaves the current
    /// process names unchanged.
    /// </summary>
    public static void SavePotionUiSettings(
        bool enabled,
        decimal hpThreshold,
        string hpKey,
        decimal mpThreshold,
        string mpKey,
        decimal spThreshold,
        string spKey,
        string selectedProcess)
    {
        Current = Current.WithPotionSettings(
            enabled,
            CreatePotionRule(hpThreshold, hpKey),
            CreatePotionRule(mpThreshold, mpKey),
            CreatePotionRule(spThreshold, spKey),
            selectedProcess.Trim());
        SaveCurrent();
    }

    /// <summary>
    /// SaveCurrent writes only the enabled flag, thresholds, keys and memory process name, so the
    /// other fields of config are held in Current but not written by it.
    /// </summary>
    public static void Save(AutoPotionConfig config)
    {
        ArgumentNullException.ThrowIfNull(config);
        Current = config;
        SaveCurrent();
    }

    /// <summary>
    /// Each stored value falls back to its default when absent. The default process name is empty,
    /// so with nothing stored both process names stay empty.
    /// </summary>
    private static AutoPotionConfig LoadSavedOrDefault()
    {
        AutoPotionConfig defaults = CreateDefault();
        string selectedProcess = UserConfigurationStore.GetString("AutoPotion.SelectedProcess", defaults.MemoryProcessName);

        return defaults.WithPotionSettings(
            UserConfigurationStore.GetBool("AutoPotion.Enabled", defaults.Enabled),
            CreatePotionRule(
                UserConfigurationStore.GetDecimal("AutoPotion.HpThresholdPercent", defaults.Hp.ThresholdPercent),
                UserConfigurationStore.GetString("AutoPotion.HpKey", FormatKeyForStore(defaults.Hp))),
            CreatePotionRule(
                UserConfigurationStore.GetDecimal("AutoPotion.MpThresholdPercent", defaults.Mp.ThresholdPercent),
                UserConfigurationStore.GetString("AutoPotion.MpKey", FormatKeyForStore(defaults.Mp))),
            CreatePotionRule(
                UserConfigurationStore.GetDecimal("AutoPotion.SpThresholdPercent", defaults.Sp.ThresholdPercent),
                UserConfigurationStore.GetString("AutoPotion.SpKey", FormatKeyForStore(defaults.Sp))),
            selectedProcess);
    }

    private static AutoPotionConfig CreateDefault()
    {
        return new AutoPotionConfig
        {
            Enabled = false,
            Source = "Memory",
            StatsFilePath = string.Empty,
            MemoryProcessName = string.Empty,
            ScreenProcessName = string.Empty,
            ScreenFallbackToBars = true,
            CooldownMilliseconds = 1500,
            Hp = new PotionRule(true, 50m, Keys.F1),
            Mp = new PotionRule(true, 35m, Keys.F2),
            Sp = new PotionRule(true, 35m, Keys.F3),
            HpMemory = MemoryStatConfig.Empty,
            MpMemory = MemoryStatConfig.Empty,
            SpMemory = MemoryStatConfig.Empty,
            HpScreen = new ScreenStatConfig(48, 23, 250, 18, "Red", 126, 22, 120, 22),
            MpScreen = new ScreenStatConfig(48, 65, 250, 17, "Blue", 126, 64, 120, 22),
            SpScreen = new ScreenStatConfig(48, 44, 250, 18, "Yellow", 126, 43, 120, 22)
        };
    }

    /// <summary>
    /// An empty or unparsable key gives PotionRule.Disabled and drops the threshold; otherwise the
    /// threshold is clamped, e.g. 150 with "F1" gives an enabled rule at 100.
    /// </summary>
    private static PotionRule CreatePotionRule(decimal thresholdPercent, string keyText)
    {
        if (string.IsNullOrWhiteSpace(keyText) || !Form1.KeyParser.TryParse(keyText, out Keys key))
        {
            return PotionRule.Disabled;
        }

        return new PotionRule(true, Math.Clamp(thresholdPercent, 0m, 100m), key);
    }

    /// <summary>
    /// Only MemoryProcessName is stored as the selected process; on load it is applied to both
    /// process names through WithPotionSettings.
    /// </summary>
    private static void SaveCurrent()
    {
        UserConfigurationStore.SetBool("AutoPotion.Enabled", Current.Enabled);
        UserConfigurationStore.SetDecimal("AutoPotion.HpThresholdPercent", Current.Hp.ThresholdPercent);
        UserConfigurationStore.SetString("AutoPotion.HpKey", FormatKeyForStore(Current.Hp));
        UserConfigurationStore.SetDecimal("AutoPotion.MpThresholdPercent", Current.Mp.ThresholdPercent);
        UserConfigurationStore.SetString("AutoPotion.MpKey", FormatKeyForStore(Current.Mp));
        UserConfigurationStore.SetDecimal("AutoPotion.SpThresholdPercent", Current.Sp.ThresholdPercent);
        UserConfigurationStore.SetString("AutoPotion.SpKey", FormatKeyForStore(Current.Sp));
        UserConfigurationStore.SetString("AutoPotion.SelectedProcess", Current.MemoryProcessName);
    }

    /// <summary>
    /// A disabled rule or one with Keys.None is stored as an empty string, which CreatePotionRule
    /// reads back as PotionRule.Disabled.
    /// </summary>
    private static string FormatKeyForStore(PotionRule rule)
    {
        if (!rule.Enabled || rule.Key == Keys.None)
        {
            return string.Empty;
        }

        return AutoSkillRotationConfig.FormatKeyForDisplay(rule.Key);
    }
}

internal sealed record PotionRule(bool Enabled, decimal ThresholdPercent, Keys Key)
{
    /// <summary>
    /// Shared fallback for any stat whose key is missing or cannot be parsed.
    /// </summary>
    public static PotionRule Disabled { get; } = new(false, 0m, Keys.None);
}

internal sealed record MemoryStatConfig(string CurrentAddress, string MaximumAddress, string ValueType)
{
    /// <summary>
    /// Both addresses are empty, and the value type is "Int32".
    /// </summary>
    public static MemoryStatConfig Empty { get; } = new(string.Empty, string.Empty, "Int32");
}

internal sealed record ScreenStatConfig(
    int X,
    int Y,
    int Width,
    int Height,
    string Color,
    int TextX,
    int TextY,
    int TextWidth,
    int TextHeight)
{
    /// <summary>
    /// Width and height default to 1, not 0, for both the region and the text area.
    /// </summary>
    public static ScreenStatConfig Empty { get; } = new(0, 0, 1, 1, string.Empty, 0, 0, 1, 1);
}
