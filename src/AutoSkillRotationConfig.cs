/*
 * Holds the auto-skill settings and turns the UI's text fields into a validated, immutable
 * configuration that is kept in memory and written to the user configuration store. Rule text such
 * as "key:interval:hp:inactive" is split into skill and buff rules, then per-rule cast delays and
 * priorities are applied by position in separate passes. Each save path parses first, replaces the
 * shared Current instance only on success, and then writes every setting back under fixed store
 * keys. Loading reads the same keys on first use of the type and falls back to defaults when the
 * core settings fail to parse. Values outside their ranges are clamped or rejected so stored text
 * always reparses.
 */
namespace GameAuto;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

/// <summary>
/// Instances only get values through init setters and are replaced as a whole, so a config returned
/// by Load never changes after it is handed out; only the static Current reference moves.
/// </summary>
internal sealed class AutoSkillRotationConfig
{
    /// <summary>
    /// Lower bound for skill intervals, buff durations and the target-acquire delay, enforced
    /// through ClampTiming and the clamps in TryParse.
    /// </summary>
    private const int MinimumTimingMilliseconds = 50;
    /// <summary>
    /// Upper bound for skill intervals and buff durations: 3,600,000 ms is one hour.
    /// </summary>
    private const int MaximumTimingMilliseconds = 3_600_000;
    internal const int MaximumCastDelayMilliseconds = 3_600_000;
    /// <summary>
    /// Every rule gets this delay when no cast-delay text is given or when the stored delays no
    /// longer match the rule count.
    /// </summary>
    internal const int DefaultCastDelayMilliseconds = 1_500;
    /// <summary>
    /// Priorities are accepted from 0 through 25 when parsed and clamped to that range when
    /// formatted; rules with no saved priority get 10.
    /// </summary>
    internal const int MinimumPriority = 0;
    internal const int MaximumPriority = 25;
    internal const int DefaultPriority = 10;
    /// <summary>
    /// Store keys for per-rule metadata; the core settings use literal keys in SaveCurrent and
    /// LoadSavedOrDefault, which must stay identical between the two methods.
    /// </summary>
    internal const string SkillCastDelaysKey = "AutoSkill.SkillCastDelaysMilliseconds";
    internal const string SupportSkillCastDelaysKey = "AutoSkill.SupportSkillCastDelaysMilliseconds";
    internal const string BuffCastDelaysKey = "AutoSkill.BuffCastDelaysMilliseconds";
    internal const string SkillPrioritiesKey = "AutoSkill.SkillPriorities";
    internal const string SupportSkillPrioritiesKey = "AutoSkill.SupportSkillPriorities";
    internal const string BuffPrioritiesKey = "AutoSkill.BuffPriorities";
    internal const string EqualPriorityPolicyKey = "AutoSkill.EqualPriorityPolicy";
    /// <summary>
    /// Serves as both the default and the hard cap for the target-acquire delay, so any larger
    /// saved value comes back as 80.
    /// </summary>
    private const int MaximumTargetAcquireDelayMilliseconds = 80;
    /// <summary>
    /// Attack intervals snap to a 100 ms grid between 200 and 2,000 ms; see
    /// NormalizeAttackInterval.
    /// </summary>
    internal const int MinimumAttackIntervalMilliseconds = 200;
    internal const int MaximumAttackIntervalMilliseconds = 2_000;
    internal const int AttackIntervalStepMilliseconds = 100;

    public Keys AttackKey { get; init; }
    public AttackInputMode AttackInputMode { get; init; }
    /// <summary>
    /// Left at the enum's default value until TryApplyPriorities sets it from text.
    /// </summary>
    public EqualPriorityPolicy EqualPriorityPolicy { get; init; }

    /// <summary>
    /// An attack key is only sent in attack mode with key-press input; mouse-click input or support
    /// mode yields Keys.None even when AttackKey is set.
    /// </summary>
    public Keys ActiveAttackKey =>
        CombatMode == CombatMode.Attack && AttackInputMode == AttackInputMode.KeyPress
            ? AttackKey
            : Keys.None;

    /// <summary>
    /// Mouse-click input counts as an attack action without any key, while key-press input needs a
    /// key other than Keys.None; support mode never has one.
    /// </summary>
    public bool HasActiveAttackAction =>
        CombatMode == CombatMode.Attack &&
        (AttackInputMode == AttackInputMode.MouseClick || AttackKey != Keys.None);

    public CombatMode CombatMode { get; init; } = CombatMode.Attack;
    public IReadOnlyList<SkillRule> Skills { get; init; } = [];
    public IReadOnlyList<SkillRule> SupportSkills { get; init; } = [];
    public int SkillIntervalMilliseconds { get; init; } = 1_000;
    /// <summary>
    /// Matches MaximumTargetAcquireDelayMilliseconds, the largest value TryParse allows.
    /// </summary>
    public int TargetAcquireDelayMilliseconds { get; init; } = MaximumTargetAcquireDelayMilliseconds;
    public int AttackIntervalMilliseconds { get; init; } = 500;

    public IReadOnlyList<BuffRule> Buffs { get; init; } = [];

    /// <summary>
    /// Built by LoadSavedOrDefault when the type is first used, so the store is read once and later
    /// saves only swap this reference.
    /// </summary>
    private static AutoSkillRotationConfig Current { get; set; } = LoadSavedOrDefault();

    /// <summary>
    /// Chooses the skill list that belongs to the current mode, drops inactive rules and copies the
    /// rest into a new array on each access; any other mode value gives an empty list.
    /// </summary>
    public IReadOnlyList<SkillRule> ActiveSkills =>
        (CombatMode switch
        {
            CombatMode.Attack => Skills,
            CombatMode.Support => SupportSkills,
            _ => []
        })
        .Where(skill => skill.IsActive)
        .ToArray();

    /// <summary>
    /// Keys of the active skills in the same order as ActiveSkills.
    /// </summary>
    public IReadOnlyList<Keys> SkillSequence =>
        ActiveSkills
        .Select(skill => skill.Key)
        .ToArray();

    /// <summary>
    /// Attack and support modes both use the one Buffs list; only the rule's IsActive flag filters
    /// it.
    /// </summary>
    public IReadOnlyList<BuffRule> ActiveBuffs =>
        (CombatMode switch
        {
            CombatMode.Attack => Buffs,
            CombatMode.Support => Buffs,
            _ => []
        })
        .Where(buff => buff.IsActive)
        .ToArray();

    /// <summary>
    /// Returns the shared instance rather than rereading the store.
    /// </summary>
    public static AutoSkillRotationConfig Load() => Current;

    /// <summary>
    /// Older entry point for attack-only forms: support rules are empty, mode is Attack and input
    /// is key press.
    /// </summary>
    public static void SaveUiSettings(
        string attackKey,
        string skillRules,
        int targetAcquireDelayMilliseconds,
        int attackIntervalMilliseconds,
        string buffRules) =>
        SaveUiSettings(
            attackKey,
            skillRules,
            string.Empty,
            CombatMode.Attack,
            AttackInputMode.KeyPress,
            targetAcquireDelayMilliseconds,
            attackIntervalMilliseconds,
            buffRules);

    /// <summary>
    /// Overload without an input mode; it always saves key-press attack input.
    /// </summary>
    public static void SaveUiSettings(
        string attackKey,
        string skillRules,
        string supportSkillRules,
        CombatMode combatMode,
        int targetAcquireDelayMilliseconds,
        int attackIntervalMilliseconds,
        string buffRules) =>
        SaveUiSettings(
            attackKey,
            skillRules,
            supportSkillRules,
            combatMode,
            AttackInputMode.KeyPress,
            targetAcquireDelayMilliseconds,
            attackIntervalMilliseconds,
            buffRules);

    /// <summary>
    /// Saves only when the whole text set parses; on failure the call returns quietly and both
    /// Current and the store stay as they were.
    /// </summary>
    public static void SaveUiSettings(
        string attackKey,
        string skillRules,
        string supportSkillRules,
        CombatMode combatMode,
        AttackInputMode attackInputMode,
        int targetAcquireDelayMilliseconds,
        int attackIntervalMilliseconds,
        string buffRules)
    {
        if (TryParse(
                attackKey,
                skillRules,
                supportSkillRules,
                combatMode.ToString(),
                attackInputMode.ToString(),
                targetAcquireDelayMilliseconds,
                attackIntervalMilliseconds,
                buffRules,
                out var config,
                out _))
        {
            // The rule text carries no cast delays or priorities, so they are carried over from
            // the previous config before the new one is stored.
            config = PreserveExistingRuleMetadata(config, Current);
            Current = config;
            // Rule text is stored as the trimmed user text, while delays and priorities are
            // reformatted from the final config so their counts match the rules.
            SaveCurrent(
                attackKey.Trim(),
                skillRules.Trim(),
                supportSkillRules.Trim(),
                config.CombatMode,
                config.AttackInputMode,
                config.TargetAcquireDelayMilliseconds,
                config.AttackIntervalMilliseconds,
                buffRules.Trim(),
                FormatSkillCastDelays(config.Skills),
                FormatSkillCastDelays(config.SupportSkills),
                FormatBuffCastDelays(config.Buffs),
                FormatSkillPriorities(config.Skills),
                FormatSkillPriorities(config.SupportSkills),
                FormatBuffPriorities(config.Buffs),
                config.EqualPriorityPolicy);
        }
    }

    /// <summary>
    /// Copies cast delays and priorities from the existing config into the newly parsed one by list
    /// position, and carries over the existing equal-priority policy. A list whose rule count
    /// changed gets empty text, which TryParseCastDelays and TryParsePriorities turn into the
    /// defaults of 1,500 ms and 10. For example, if three attack skills had delays 1500, 800 and
    /// 2000 and the user edits the keys but keeps three rules, the new rules get 1500, 800 and 2000
    /// in that order; adding a fourth rule resets all four to 1,500.
    /// </summary>
    private static AutoSkillRotationConfig PreserveExistingRuleMetadata(
        AutoSkillRotationConfig updated,
        AutoSkillRotationConfig existing)
    {
        // Counts are compared list by list, so changing the buff count resets only buff metadata
        // and leaves skill metadata in place.
        string skillCastDelays = updated.Skills.Count == existing.Skills.Count
            ? FormatSkillCastDelays(existing.Skills)
            : string.Empty;
        string supportSkillCastDelays = updated.SupportSkills.Count == existing.SupportSkills.Count
            ? FormatSkillCastDelays(existing.SupportSkills)
            : string.Empty;
        string buffCastDelays = updated.Buffs.Count == existing.Buffs.Count
            ? FormatBuffCastDelays(existing.Buffs)
            : string.Empty;
        // Stored counts were matched above, so this fails only if the existing values would not
        // reparse.
        if (!TryApplyCastDelays(
                updated,
                skillCastDelays,
                supportSkillCastDelays,
                buffCastDelays,
                out AutoSkillRotationConfig withCastDelays,
                out _))
        {
            // Returning the bare parse result here drops both cast delays and priorities, leaving
            // every rule on its defaults.
            return updated;
        }

        // Priorities are chosen the same way as the delays, against the existing config's counts.
        string skillPriorities = updated.Skills.Count == existing.Skills.Count
            ? FormatSkillPriorities(existing.Skills)
            : string.Empty;
        string supportSkillPriorities = updated.SupportSkills.Count == existing.SupportSkills.Count
            ? FormatSkillPriorities(existing.SupportSkills)
            : string.Empty;
        string buffPriorities = updated.Buffs.Count == existing.Buffs.Count
            ? FormatBuffPriorities(existing.Buffs)
            : string.Empty;
        // On a priority failure the cast delays are still kept.
        return TryApplyPriorities(
                withCastDelays,
                skillPriorities,
                supportSkillPriorities,
                buffPriorities,
                existing.EqualPriorityPolicy.ToString(),
                out AutoSkillRotationConfig prioritized,
                out _)
            ? prioritized
            : withCastDelays;
    }

    /// <summary>
    /// Used when the UI supplies cast delays directly; priorities and the equal-priority policy
    /// still come from Current when the counts match.
    /// </summary>
    public static void SaveUiSettingsWithCastDelays(
        string attackKey,
        string skillRules,
        string supportSkillRules,
        string skillCastDelays,
        string supportSkillCastDelays,
        CombatMode combatMode,
        AttackInputMode attackInputMode,
        int targetAcquireDelayMilliseconds,
        int attackIntervalMilliseconds,
        string buffRules,
        string buffCastDelays)
    {
        // A failure in the rules or in the cast-delay text returns without changing Current or the
        // store.
        if (!TryParseWithCastDelays(
                attackKey,
                skillRules,
                supportSkillRules,
                skillCastDelays,
                supportSkillCastDelays,
                combatMode.ToString(),
                attackInputMode.ToString(),
                targetAcquireDelayMilliseconds,
                attackIntervalMilliseconds,
                buffRules,
                buffCastDelays,
                out var config,
                out _))
        {
            return;
        }

        // Compared against Current before it is replaced, so the priorities being kept are the
        // ones in effect before this save.
        string skillPriorities = config.Skills.Count == Current.Skills.Count
            ? FormatSkillPriorities(Current.Skills)
            : string.Empty;
        string supportSkillPriorities = config.SupportSkills.Count == Current.SupportSkills.Count
            ? FormatSkillPriorities(Current.SupportSkills)
            : string.Empty;
        string buffPriorities = config.Buffs.Count == Current.Buffs.Count
            ? FormatBuffPriorities(Current.Buffs)
            : string.Empty;
        // The result is not checked: on failure TryApplyPriorities sets config back to its input,
        // so the save goes ahead with default priorities and the parsed cast delays.
        TryApplyPriorities(
            config,
            skillPriorities,
            supportSkillPriorities,
            buffPriorities,
            Current.EqualPriorityPolicy.ToString(),
            out config,
            out _);
        // Current is replaced before the store is written, so Load returns the new settings as
        // soon as this call finishes.
        Current = config;
        SaveCurrent(
            attackKey.Trim(),
            skillRules.Trim(),
            supportSkillRules.Trim(),
            config.CombatMode,
            config.AttackInputMode,
            config.TargetAcquireDelayMilliseconds,
            config.AttackIntervalMilliseconds,
            buffRules.Trim(),
            FormatSkillCastDelays(config.Skills),
            FormatSkillCastDelays(config.SupportSkills),
            FormatBuffCastDelays(config.Buffs),
            FormatSkillPriorities(config.Skills),
            FormatSkillPriorities(config.SupportSkills),
            FormatBuffPriorities(config.Buffs),
            config.EqualPriorityPolicy);
    }

    /// <summary>
    /// Full save where the UI supplies every per-rule value; nothing is carried over from Current,
    /// and any invalid part stops the save.
    /// </summary>
    public static void SaveUiSettingsWithRuleMetadata(
        string attackKey,
        string skillRules,
        string supportSkillRules,
        string skillCastDelays,
        string supportSkillCastDelays,
        string skillPriorities,
        string supportSkillPriorities,
        CombatMode combatMode,
        AttackInputMode attackInputMode,
        EqualPriorityPolicy equalPriorityPolicy,
        int targetAcquireDelayMilliseconds,
        int attackIntervalMilliseconds,
        string buffRules,
        string buffCastDelays,
        string buffPriorities)
    {
        // Parses the rules, then cast delays, then priorities and the policy, stopping at the
        // first failure.
        if (!TryParseWithRuleMetadata(
                attackKey,
                skillRules,
                supportSkillRules,
                skillCastDelays,
                supportSkillCastDelays,
                skillPriorities,
                supportSkillPriorities,
                combatMode.ToString(),
                attackInputMode.ToString(),
                equalPriorityPolicy.ToString(),
                targetAcquireDelayMilliseconds,
                attackIntervalMilliseconds,
                buffRules,
                buffCastDelays,
                buffPriorities,
                out var config,
                out _))
        {
            return;
        }

        Current = config;
        SaveCurrent(
            attackKey.Trim(),
            skillRules.Trim(),
            supportSkillRules.Trim(),
            config.CombatMode,
            config.AttackInputMode,
            config.TargetAcquireDelayMilliseconds,
            config.AttackIntervalMilliseconds,
            buffRules.Trim(),
            FormatSkillCastDelays(config.Skills),
            FormatSkillCastDelays(config.SupportSkills),
            FormatBuffCastDelays(config.Buffs),
            FormatSkillPriorities(config.Skills),
            FormatSkillPriorities(config.SupportSkills),
            FormatBuffPriorities(config.Buffs),
            config.EqualPriorityPolicy);
    }

    /// <summary>
    /// Saves a config built in code; the rule text is regenerated from the config instead of taken
    /// from user input.
    /// </summary>
    public static void Save(AutoSkillRotationConfig config)
    {
        ArgumentNullException.ThrowIfNull(config);
        Current = config;
        // Support rules are written with their HP thresholds and buffs in milliseconds, the forms
        // TryParse reads back when LoadSavedOrDefault runs.
        SaveCurrent(
            FormatKeyForDisplay(config.AttackKey),
            FormatSkillRules(config.Skills),
            FormatSupportSkillRules(config.SupportSkills),
            config.CombatMode,
            config.AttackInputMode,
            config.TargetAcquireDelayMilliseconds,
            config.AttackIntervalMilliseconds,
            FormatBuffRulesAsMilliseconds(config.Buffs),
            FormatSkillCastDelays(config.Skills),
            FormatSkillCastDelays(config.SupportSkills),
            FormatBuffCastDelays(config.Buffs),
            FormatSkillPriorities(config.Skills),
            FormatSkillPriorities(config.SupportSkills),
            FormatBuffPriorities(config.Buffs),
            config.EqualPriorityPolicy);
    }

    /// <summary>
    /// Reads each setting from the store, using the defaults' formatted values as fallbacks, then
    /// parses them through the same path as the UI. Metadata keys fall back to empty text, which
    /// gives every rule the default delay and priority.
    /// </summary>
    private static AutoSkillRotationConfig LoadSavedOrDefault()
    {
        AutoSkillRotationConfig defaults = CreateDefault();
        // The default strings come from formatting CreateDefault, so a fresh store parses to the
        // same rules as the defaults.
        string attackKeyText = UserConfigurationStore.GetString(
            "AutoSkill.AttackKey",
            FormatKeyForDisplay(defaults.AttackKey));
        string skillRulesText = UserConfigurationStore.GetString(
            "AutoSkill.SkillRules",
            FormatSkillRules(defaults.Skills));
        string supportSkillRulesText = UserConfigurationStore.GetString(
            "AutoSkill.SupportSkillRules",
            FormatSkillRules(defaults.SupportSkills));
        string combatModeText = UserConfigurationStore.GetString(
            "AutoSkill.CombatMode",
            defaults.CombatMode.ToString());
        string attackInputModeText = UserConfigurationStore.GetString(
            "AutoSkill.AttackInputMode",
            defaults.AttackInputMode.ToString());
        int targetAcquireDelayMilliseconds = UserConfigurationStore.GetInt(
            "AutoSkill.TargetAcquireDelayMilliseconds",
            defaults.TargetAcquireDelayMilliseconds);
        int attackIntervalMilliseconds = UserConfigurationStore.GetInt(
            "AutoSkill.AttackIntervalMilliseconds",
            defaults.AttackIntervalMilliseconds);
        string buffRulesText = UserConfigurationStore.GetString(
            "AutoSkill.BuffRules",
            FormatBuffRulesAsMilliseconds(defaults.Buffs));
        // Missing cast-delay and priority keys read as empty text, which the parsers treat as "use
        // defaults for every rule".
        string skillCastDelaysText = UserConfigurationStore.GetString(
            SkillCastDelaysKey,
            string.Empty);
        string supportSkillCastDelaysText = UserConfigurationStore.GetString(
            SupportSkillCastDelaysKey,
            string.Empty);
        string buffCastDelaysText = UserConfigurationStore.GetString(
            BuffCastDelaysKey,
            string.Empty);
        string skillPrioritiesText = UserConfigurationStore.GetString(
            SkillPrioritiesKey,
            string.Empty);
        string supportSkillPrioritiesText = UserConfigurationStore.GetString(
            SupportSkillPrioritiesKey,
            string.Empty);
        string buffPrioritiesText = UserConfigurationStore.GetString(
            BuffPrioritiesKey,
            string.Empty);
        string equalPriorityPolicyText = UserConfigurationStore.GetString(
            EqualPriorityPolicyKey,
            defaults.EqualPriorityPolicy.ToString());

        // The error text is not used; any failure in the core settings discards all saved
        // settings, including metadata.
        if (!TryParse(
                attackKeyText,
                skillRulesText,
                supportSkillRulesText,
                combatModeText,
                attackInputModeText,
                targetAcquireDelayMilliseconds,
                attackIntervalMilliseconds,
                buffRulesText,
                out AutoSkillRotationConfig config,
                out string errorMessage))
        {
            return defaults;
        }

        // The result is not checked: on failure config stays unchanged, so saved delays whose
        // count no longer fits are ignored as a whole.
        TryApplyCastDelays(
            config,
            skillCastDelaysText,
            supportSkillCastDelaysText,
            buffCastDelaysText,
            out config,
            out _);

        // A bad priority list or policy keeps the cast-delay config and leaves the rules on the
        // default priority.
        return TryApplyPriorities(
                config,
                skillPrioritiesText,
                supportSkillPrioritiesText,
                buffPrioritiesText,
                equalPriorityPolicyText,
                out AutoSkillRotationConfig prioritized,
                out _)
            ? prioritized
            : config;
    }

    /// <summary>
    /// One active D1 skill every 1,000 ms with no attack key and an HP threshold of 100.
    /// </summary>
    private static AutoSkillRotationConfig CreateDefault() =>
        new()
        {
            AttackKey = Keys.None,
            CombatMode = CombatMode.Attack,
            AttackInputMode = AttackInputMode.KeyPress,
            Skills = [new SkillRule(Keys.D1, 1000, true, 100m, DefaultCastDelayMilliseconds, DefaultPriority)],
            SupportSkills = [],
            SkillIntervalMilliseconds = 1000,
            TargetAcquireDelayMilliseconds = MaximumTargetAcquireDelayMilliseconds,
            AttackIntervalMilliseconds = 500,
            Buffs = []
        };

    /// <summary>
    /// Writes all fifteen settings; the literal key names here must match the ones read in
    /// LoadSavedOrDefault.
    /// </summary>
    private static void SaveCurrent(
        string attackKey,
        string skillRules,
        string supportSkillRules,
        CombatMode combatMode,
        AttackInputMode attackInputMode,
        int targetAcquireDelayMilliseconds,
        int attackIntervalMilliseconds,
        string buffRules,
        string skillCastDelays,
        string supportSkillCastDelays,
        string buffCastDelays,
        string skillPriorities,
        string supportSkillPriorities,
        string buffPriorities,
        EqualPriorityPolicy equalPriorityPolicy)
    {
        UserConfigurationStore.SetString("AutoSkill.AttackKey", attackKey);
        UserConfigurationStore.SetString("AutoSkill.SkillRules", skillRules);
        UserConfigurationStore.SetString("AutoSkill.SupportSkillRules", supportSkillRules);
        UserConfigurationStore.SetString("AutoSkill.CombatMode", combatMode.ToString());
        UserConfigurationStore.SetString("AutoSkill.AttackInputMode", attackInputMode.ToString());
        UserConfigurationStore.SetInt("AutoSkill.TargetAcquireDelayMilliseconds", targetAcquireDelayMilliseconds);
        UserConfigurationStore.SetInt("AutoSkill.AttackIntervalMilliseconds", attackIntervalMilliseconds);
        UserConfigurationStore.SetString("AutoSkill.BuffRules", buffRules);
        UserConfigurationStore.SetString(SkillCastDelaysKey, skillCastDelays);
        UserConfigurationStore.SetString(SupportSkillCastDelaysKey, supportSkillCastDelays);
        UserConfigurationStore.SetString(BuffCastDelaysKey, buffCastDelays);
        UserConfigurationStore.SetString(SkillPrioritiesKey, skillPriorities);
        UserConfigurationStore.SetString(SupportSkillPrioritiesKey, supportSkillPriorities);
        UserConfigurationStore.SetString(BuffPrioritiesKey, buffPriorities);
        UserConfigurationStore.SetString(EqualPriorityPolicyKey, equalPriorityPolicy.ToString());
    }

    /// <summary>
    /// Attack-only parse: support rules are empty, mode is Attack and input is key press.
    /// </summary>
    public static bool TryParse(
        string attackKeyText,
        string skillRulesText,
        int targetAcquireDelayMilliseconds,
        int attackIntervalMilliseconds,
        string buffsText,
        out AutoSkillRotationConfig config,
        out string errorMessage) =>
        TryParse(
            attackKeyText,
            skillRulesText,
            string.Empty,
            CombatMode.Attack.ToString(),
            AttackInputMode.KeyPress.ToString(),
            targetAcquireDelayMilliseconds,
            attackIntervalMilliseconds,
            buffsText,
            out config,
            out errorMessage);

    /// <summary>
    /// Parse overload that fixes the input mode to key press.
    /// </summary>
    public static bool TryParse(
        string attackKeyText,
        string skillRulesText,
        string supportSkillRulesText,
        string combatModeText,
        int targetAcquireDelayMilliseconds,
        int attackIntervalMilliseconds,
        string buffsText,
        out AutoSkillRotationConfig config,
        out string errorMessage) =>
        TryParse(
            attackKeyText,
            skillRulesText,
            supportSkillRulesText,
            combatModeText,
            AttackInputMode.KeyPress.ToString(),
            targetAcquireDelayMilliseconds,
            attackIntervalMilliseconds,
            buffsText,
            out config,
            out errorMessage);

    /// <summary>
    /// Core parser for everything except cast delays and priorities, which it sets to defaults.
    /// Steps run in a fixed order (attack key, attack skills, support skills, mode, input mode,
    /// buffs) and the first failure returns its message. On failure config is an empty instance,
    /// never null.
    /// </summary>
    public static bool TryParse(
        string attackKeyText,
        string skillRulesText,
        string supportSkillRulesText,
        string combatModeText,
        string attackInputModeText,
        int targetAcquireDelayMilliseconds,
        int attackIntervalMilliseconds,
        string buffsText,
        out AutoSkillRotationConfig config,
        out string errorMessage)
    {
        // Assigned up front because out parameters must be set on every return path.
        config = new AutoSkillRotationConfig();
        errorMessage = string.Empty;

        // Blank text or "None" gives Keys.None and counts as success, so the attack key is
        // optional.
        if (!TryParseOptionalKey(attackKeyText, out Keys attackKey))
        {
            errorMessage = $"'{attackKeyText}' is not a valid attack/target key.";
            return false;
        }

        // Attack skill rules have no HP field; a third segment is read only as the active state.
        if (!TryParseSkillRules(
                skillRulesText,
                defaultIntervalMilliseconds: 1_000,
                includesHpThreshold: false,
                out IReadOnlyList<SkillRule> attackSkills,
                out errorMessage))
        {
            return false;
        }

        // Support rules take an optional HP threshold in the third segment.
        if (!TryParseSkillRules(
                supportSkillRulesText,
                defaultIntervalMilliseconds: 1_000,
                includesHpThreshold: true,
                out IReadOnlyList<SkillRule> supportSkills,
                out errorMessage))
        {
            return false;
        }

        // Case-insensitive, so "attack" and "ATTACK" both parse.
        if (!Enum.TryParse(combatModeText, true, out CombatMode combatMode))
        {
            errorMessage = $"'{combatModeText}' is not a valid combat mode.";
            return false;
        }

        if (!Enum.TryParse(attackInputModeText, true, out AttackInputMode attackInputMode))
        {
            errorMessage = $"'{attackInputModeText}' is not a valid attack input mode.";
            return false;
        }

        // Buff durations in this text are milliseconds; the seconds form is not read here.
        if (!TryParseBuffRules(
                buffsText,
                millisecondsMode: true,
                out IReadOnlyList<BuffRule> buffs,
                out errorMessage))
        {
            return false;
        }

        // This check runs only in attack mode, so it always examines the attack skills; support
        // mode accepts empty lists.
        IReadOnlyList<SkillRule> skills = combatMode == CombatMode.Support ? supportSkills : attackSkills;
        Keys effectiveAttackKey = combatMode == CombatMode.Attack && attackInputMode == AttackInputMode.KeyPress
            ? attackKey
            : Keys.None;
        // Repeats the rule of HasActiveAttackAction on parsed values before any config exists.
        bool hasAttackAction = combatMode == CombatMode.Attack &&
                               (effectiveAttackKey != Keys.None || attackInputMode == AttackInputMode.MouseClick);
        IReadOnlyList<BuffRule> effectiveBuffs = combatMode == CombatMode.Attack ? buffs : [];
        // Only attack mode needs something to do: an attack key or mouse click, an attack skill,
        // or a buff. For example, attack mode with key-press input, no key, no skills and no buffs
        // fails here.
        if (combatMode == CombatMode.Attack && !hasAttackAction && skills.Count == 0 && effectiveBuffs.Count == 0)
        {
            errorMessage = "Add at least one attack key, skill key, or buff rule.";
            return false;
        }

        // Both skill lists and all buffs are stored whatever the mode, so switching modes later
        // keeps the other mode's rules.
        config = new AutoSkillRotationConfig
        {
            AttackKey = attackKey,
            CombatMode = combatMode,
            AttackInputMode = attackInputMode,
            Skills = attackSkills,
            SupportSkills = supportSkills,
            SkillIntervalMilliseconds = Math.Max(
                MinimumTimingMilliseconds,
                Math.Min(attackSkills.Count > 0 ? attackSkills[0].IntervalMilliseconds : 1_000, MaximumTimingMilliseconds)),
            TargetAcquireDelayMilliseconds = Math.Max(MinimumTimingMilliseconds, Math.Min(targetAcquireDelayMilliseconds, MaximumTargetAcquireDelayMilliseconds)),
            AttackIntervalMilliseconds = NormalizeAttackInterval(attackIntervalMilliseconds),
            Buffs = buffs
        };
        return true;
    }

    /// <summary>
    /// Parses the core settings and then applies cast delays; on a cast-delay failure config holds
    /// the parsed settings with default delays.
    /// </summary>
    public static bool TryParseWithCastDelays(
        string attackKeyText,
        string skillRulesText,
        string supportSkillRulesText,
        string skillCastDelaysText,
        string supportSkillCastDelaysText,
        string combatModeText,
        string attackInputModeText,
        int targetAcquireDelayMilliseconds,
        int attackIntervalMilliseconds,
        string buffsText,
        string buffCastDelaysText,
        out AutoSkillRotationConfig config,
        out string errorMessage)
    {
        if (!TryParse(
                attackKeyText,
                skillRulesText,
                supportSkillRulesText,
                combatModeText,
                attackInputModeText,
                targetAcquireDelayMilliseconds,
                attackIntervalMilliseconds,
                buffsText,
                out config,
                out errorMessage))
        {
            return false;
        }

        // Delay counts are checked against the rule counts just parsed, so editing rules and
        // delays together has to keep them the same length.
        return TryApplyCastDelays(
            config,
            skillCastDelaysText,
            supportSkillCastDelaysText,
            buffCastDelaysText,
            out config,
            out errorMessage);
    }

    /// <summary>
    /// Full parse: core settings, then cast delays, then priorities and the equal-priority policy.
    /// </summary>
    public static bool TryParseWithRuleMetadata(
        string attackKeyText,
        string skillRulesText,
        string supportSkillRulesText,
        string skillCastDelaysText,
        string supportSkillCastDelaysText,
        string skillPrioritiesText,
        string supportSkillPrioritiesText,
        string combatModeText,
        string attackInputModeText,
        string equalPriorityPolicyText,
        int targetAcquireDelayMilliseconds,
        int attackIntervalMilliseconds,
        string buffsText,
        string buffCastDelaysText,
        string buffPrioritiesText,
        out AutoSkillRotationConfig config,
        out string errorMessage)
    {
        if (!TryParseWithCastDelays(
                attackKeyText,
                skillRulesText,
                supportSkillRulesText,
                skillCastDelaysText,
                supportSkillCastDelaysText,
                combatModeText,
                attackInputModeText,
                targetAcquireDelayMilliseconds,
                attackIntervalMilliseconds,
                buffsText,
                buffCastDelaysText,
                out config,
                out errorMessage))
        {
            return false;
        }

        // On failure config still carries the cast delays already applied.
        return TryApplyPriorities(
            config,
            skillPrioritiesText,
            supportSkillPrioritiesText,
            buffPrioritiesText,
            equalPriorityPolicyText,
            out config,
            out errorMessage);
    }

    /// <summary>
    /// Formats one value per rule in list order, the shape TryParseCastDelays reads back.
    /// </summary>
    public static string FormatSkillCastDelays(IReadOnlyList<SkillRule> skills) =>
        FormatCastDelays(skills.Select(skill => skill.CastDelayMilliseconds));

    public static string FormatBuffCastDelays(IReadOnlyList<BuffRule> buffs) =>
        FormatCastDelays(buffs.Select(buff => buff.CastDelayMilliseconds));

    /// <summary>
    /// Same positional format for priorities, read back by TryParsePriorities.
    /// </summary>
    public static string FormatSkillPriorities(IReadOnlyList<SkillRule> skills) =>
        FormatPriorities(skills.Select(skill => skill.Priority));

    public static string FormatBuffPriorities(IReadOnlyList<BuffRule> buffs) =>
        FormatPriorities(buffs.Select(buff => buff.Priority));

    /// <summary>
    /// Replaces each rule's cast delay with the value at the same index and copies every other
    /// setting from source. The three lists are parsed before any rule is built, so the result is
    /// all-or-nothing.
    /// </summary>
    private static bool TryApplyCastDelays(
        AutoSkillRotationConfig source,
        string skillCastDelaysText,
        string supportSkillCastDelaysText,
        string buffCastDelaysText,
        out AutoSkillRotationConfig config,
        out string errorMessage)
    {
        // Evaluation stops at the first failure, and errorMessage holds that list's message.
        if (!TryParseCastDelays(skillCastDelaysText, source.Skills.Count, "attack skill", out IReadOnlyList<int> skillCastDelays, out errorMessage) ||
            !TryParseCastDelays(supportSkillCastDelaysText, source.SupportSkills.Count, "support skill", out IReadOnlyList<int> supportSkillCastDelays, out errorMessage) ||
            !TryParseCastDelays(buffCastDelaysText, source.Buffs.Count, "buff", out IReadOnlyList<int> buffCastDelays, out errorMessage))
        {
            // Callers that ignore the result rely on config being the unchanged source.
            config = source;
            return false;
        }

        // Indexing is safe because TryParseCastDelays returns exactly one value per rule.
        IReadOnlyList<SkillRule> skills = source.Skills.Select((skill, index) => skill with { CastDelayMilliseconds = skillCastDelays[index] }).ToArray();
        IReadOnlyList<SkillRule> supportSkills = source.SupportSkills.Select((skill, index) => skill with { CastDelayMilliseconds = supportSkillCastDelays[index] }).ToArray();
        IReadOnlyList<BuffRule> buffs = source.Buffs.Select((buff, index) => buff with { CastDelayMilliseconds = buffCastDelays[index] }).ToArray();

        // A new instance is built because the properties are init-only.
        config = new AutoSkillRotationConfig
        {
            AttackKey = source.AttackKey,
            CombatMode = source.CombatMode,
            AttackInputMode = source.AttackInputMode,
            EqualPriorityPolicy = source.EqualPriorityPolicy,
            Skills = skills,
            SupportSkills = supportSkills,
            SkillIntervalMilliseconds = source.SkillIntervalMilliseconds,
            TargetAcquireDelayMilliseconds = source.TargetAcquireDelayMilliseconds,
            AttackIntervalMilliseconds = source.AttackIntervalMilliseconds,
            Buffs = buffs
        };
        return true;
    }

    /// <summary>
    /// Validates the equal-priority policy first, then replaces each rule's priority by index; like
    /// TryApplyCastDelays it is all-or-nothing and returns source unchanged on failure.
    /// </summary>
    private static bool TryApplyPriorities(
        AutoSkillRotationConfig source,
        string skillPrioritiesText,
        string supportSkillPrioritiesText,
        string buffPrioritiesText,
        string equalPriorityPolicyText,
        out AutoSkillRotationConfig config,
        out string errorMessage)
    {
        // Enum.TryParse also accepts numeric text such as "7", which can produce an undefined
        // value; IsDefined rejects those.
        if (!Enum.TryParse(equalPriorityPolicyText, true, out EqualPriorityPolicy equalPriorityPolicy) ||
            !Enum.IsDefined(equalPriorityPolicy))
        {
            config = source;
            errorMessage = $"'{equalPriorityPolicyText}' is not a valid equal-priority policy.";
            return false;
        }

        // Each list must hold one priority per rule, or be blank to use 10 for every rule.
        if (!TryParsePriorities(skillPrioritiesText, source.Skills.Count, "attack skill", out IReadOnlyList<int> skillPriorities, out errorMessage) ||
            !TryParsePriorities(supportSkillPrioritiesText, source.SupportSkills.Count, "support skill", out IReadOnlyList<int> supportSkillPriorities, out errorMessage) ||
            !TryParsePriorities(buffPrioritiesText, source.Buffs.Count, "buff", out IReadOnlyList<int> buffPriorities, out errorMessage))
        {
            config = source;
            return false;
        }

        // Only priorities and the policy change; cast delays and timing are copied from source.
        config = new AutoSkillRotationConfig
        {
            AttackKey = source.AttackKey,
            CombatMode = source.CombatMode,
            AttackInputMode = source.AttackInputMode,
            EqualPriorityPolicy = equalPriorityPolicy,
            Skills = source.Skills.Select((skill, index) => skill with { Priority = skillPriorities[index] }).ToArray(),
            SupportSkills = source.SupportSkills.Select((skill, index) => skill with { Priority = supportSkillPriorities[index] }).ToArray(),
            SkillIntervalMilliseconds = source.SkillIntervalMilliseconds,
            TargetAcquireDelayMilliseconds = source.TargetAcquireDelayMilliseconds,
            AttackIntervalMilliseconds = source.AttackIntervalMilliseconds,
            Buffs = source.Buffs.Select((buff, index) => buff with { Priority = buffPriorities[index] }).ToArray()
        };
        return true;
    }

    /// <summary>
    /// Parses a comma- or semicolon-separated list of integer priorities that must have exactly
    /// ruleCount entries, each 0 through 25. For example "3; 12" with two rules gives [3, 12], "3"
    /// with two rules fails the count check, and "3, 30" fails the range check.
    /// </summary>
    private static bool TryParsePriorities(
        string text,
        int ruleCount,
        string ruleLabel,
        out IReadOnlyList<int> priorities,
        out string errorMessage)
    {
        errorMessage = string.Empty;
        // Blank text means no saved priorities, which is how new or reset rule lists get 10 each.
        if (string.IsNullOrWhiteSpace(text))
        {
            priorities = Enumerable.Repeat(DefaultPriority, ruleCount).ToArray();
            return true;
        }

        // Empty entries are kept, so "5,,7" yields three tokens and the empty one fails int
        // parsing; a trailing comma adds a token and fails the count check.
        string[] tokens = text.Split([',', ';']).Select(t => t.Trim()).ToArray();
        if (tokens.Length != ruleCount)
        {
            priorities = [];
            errorMessage = $"The {ruleLabel} priority count does not match its rule count.";
            return false;
        }

        // Results go into a separate array so no partial list is returned on failure.
        int[] parsed = new int[tokens.Length];
        for (int index = 0; index < tokens.Length; index++)
        {
            // Invariant culture and NumberStyles.Integer allow a leading sign and surrounding
            // whitespace but no thousands separators.
            if (!int.TryParse(tokens[index], NumberStyles.Integer, CultureInfo.InvariantCulture, out int priority) ||
                priority is < MinimumPriority or > MaximumPriority)
            {
                priorities = [];
                errorMessage = $"'{tokens[index]}' is not a valid {ruleLabel} priority. Use {MinimumPriority} through {MaximumPriority}.";
                return false;
            }

            parsed[index] = priority;
        }

        priorities = parsed;
        return true;
    }

    /// <summary>
    /// Clamps before formatting so saved text always passes TryParsePriorities; ", " reparses
    /// because tokens are trimmed.
    /// </summary>
    private static string FormatPriorities(IEnumerable<int> priorities) =>
        string.Join(", ", priorities.Select(priority => Math.Clamp(priority, MinimumPriority, MaximumPriority).ToString(CultureInfo.InvariantCulture)));

    /// <summary>
    /// Same rules as TryParsePriorities but for delays from 0 through 3,600,000 ms, with 1,500 ms
    /// for every rule when the text is blank.
    /// </summary>
    private static bool TryParseCastDelays(
        string text,
        int ruleCount,
        string ruleLabel,
        out IReadOnlyList<int> castDelays,
        out string errorMessage)
    {
        errorMessage = string.Empty;
        // Blank text stands for no saved delays, the case after a rule count changes.
        if (string.IsNullOrWhiteSpace(text))
        {
            castDelays = Enumerable.Repeat(DefaultCastDelayMilliseconds, ruleCount).ToArray();
            return true;
        }

        // Empty entries are kept here too, so every position must hold a number.
        string[] tokens = text.Split([',', ';']).Select(t => t.Trim()).ToArray();
        if (tokens.Length != ruleCount)
        {
            castDelays = [];
            errorMessage = $"The {ruleLabel} cast-delay count does not match its rule count.";
            return false;
        }

        int[] parsed = new int[tokens.Length];
        for (int index = 0; index < tokens.Length; index++)
        {
            // Zero is allowed, unlike skill intervals and buff durations, which must be positive.
            if (!int.TryParse(tokens[index], NumberStyles.Integer, CultureInfo.InvariantCulture, out int delay) ||
                delay is < 0 or > MaximumCastDelayMilliseconds)
            {
                castDelays = [];
                errorMessage = $"'{tokens[index]}' is not a valid {ruleLabel} cast delay. Use 0 through {MaximumCastDelayMilliseconds} ms.";
                return false;
            }

            parsed[index] = delay;
        }

        castDelays = parsed;
        return true;
    }

    /// <summary>
    /// Clamped to the same range TryParseCastDelays accepts so the saved text reparses.
    /// </summary>
    private static string FormatCastDelays(IEnumerable<int> castDelays) =>
        string.Join(", ", castDelays.Select(delay => Math.Clamp(delay, 0, MaximumCastDelayMilliseconds)
            .ToString(System.Globalization.CultureInfo.InvariantCulture)));

    /// <summary>
    /// Clamps to 200..2,000 ms and rounds to the nearest 100 ms step above 200, with halves going
    /// up. For example 349 gives step 1.49, rounded to 1, so 300; 350 gives 1.5, rounded to 2, so
    /// 400; 5,000 clamps to 2,000.
    /// </summary>
    internal static int NormalizeAttackInterval(int milliseconds)
    {
        int clamped = Math.Clamp(milliseconds, MinimumAttackIntervalMilliseconds, MaximumAttackIntervalMilliseconds);
        // Rounding is done on the offset from the minimum, so the grid is anchored at 200 and not
        // at zero.
        int step = (int)Math.Round(
            (clamped - MinimumAttackIntervalMilliseconds) / (double)AttackIntervalStepMilliseconds,
            MidpointRounding.AwayFromZero);
        return MinimumAttackIntervalMilliseconds + (step * AttackIntervalStepMilliseconds);
    }

    /// <summary>
    /// Keys are joined with ", " using the display format.
    /// </summary>
    public static string FormatKeyList(IReadOnlyList<Keys> keys) =>
        string.Join(", ", keys.Select(FormatKeyForDisplay));

    /// <summary>
    /// Writes buff durations as whole seconds using integer division, so 1,500 ms becomes 1; this
    /// differs from the millisecond form that Save stores and TryParse reads.
    /// </summary>
    public static string FormatBuffRules(IReadOnlyList<BuffRule> buffs) =>
        string.Join(", ", buffs.Select(buff => FormatRule(
            buff.Key,
            buff.DurationMilliseconds / 1_000,
            buff.IsActive)));

    /// <summary>
    /// Writes key:interval with ":inactive" only for inactive rules; the HP threshold is left out.
    /// </summary>
    public static string FormatSkillRules(IReadOnlyList<SkillRule> skills) =>
        string.Join(", ", skills.Select(skill => FormatRule(
            skill.Key,
            skill.IntervalMilliseconds,
            skill.IsActive)));

    /// <summary>
    /// Support rules always include the HP threshold, so the active state sits in the fourth
    /// segment where TryParseSkillRules expects it after a number.
    /// </summary>
    public static string FormatSupportSkillRules(IReadOnlyList<SkillRule> skills) =>
        string.Join(", ", skills.Select(skill =>
        {
            // Invariant culture keeps "." as the decimal point, matching the invariant parse of
            // the threshold.
            string rule = $"{FormatKeyForDisplay(skill.Key)}:{skill.IntervalMilliseconds}" +
                          $":{skill.HpThresholdPercent.ToString(System.Globalization.CultureInfo.InvariantCulture)}";
            return skill.IsActive ? rule : rule + ":inactive";
        }));

    /// <summary>
    /// Writes buffs in milliseconds, the form TryParse reads with millisecondsMode set.
    /// </summary>
    private static string FormatBuffRulesAsMilliseconds(IReadOnlyList<BuffRule> buffs) =>
        string.Join(", ", buffs.Select(buff => FormatRule(
            buff.Key,
            buff.DurationMilliseconds,
            buff.IsActive)));

    /// <summary>
    /// Active rules omit the state segment because a missing state parses as active.
    /// </summary>
    private static string FormatRule(Keys key, int intervalMilliseconds, bool isActive)
    {
        string rule = $"{FormatKeyForDisplay(key)}:{intervalMilliseconds}";
        return isActive ? rule : rule + ":inactive";
    }

    public static string FormatKeyForDisplay(Keys key) => KeyboardKeyCombination.Format(key);

    /// <summary>
    /// Succeeds with Keys.None for blank text or "None" in any case; other text must pass the key
    /// parser after trimming.
    /// </summary>
    private static bool TryParseOptionalKey(string keyText, out Keys key)
    {
        key = Keys.None;
        if (string.IsNullOrWhiteSpace(keyText))
        {
            return true;
        }

        string trimmed = keyText.Trim();
        return string.Equals(trimmed, "None", StringComparison.OrdinalIgnoreCase) ||
               Form1.KeyParser.TryParse(trimmed, out key);
    }

    private static bool TryParseKeyList(string text, out IReadOnlyList<Keys> keys, out string errorMessage)
    {
        keys = Array.Empty<Keys>();
        errorMessage = string.Empty;

        if (string.IsNullOrWhiteSpace(text))
        {
            return true;
        }

        var parsedKeys = new List<Keys>();
        foreach (string token in SplitList(text))
        {
            if (!Form1.KeyParser.TryParse(token, out Keys key))
            {
                errorMessage = $"'{token}' is not a valid skill key.";
                return false;
            }

            parsedKeys.Add(key);
        }

        keys = parsedKeys;
        return true;
    }

    /// <summary>
    /// Parses a list of rules shaped key[:interval][:hp][:state], with ':' or '=' as separators.
    /// The interval defaults to defaultIntervalMilliseconds, must be positive and is then clamped
    /// to 50..3,600,000 ms. Cast delay and priority are set to their defaults here and replaced
    /// later by TryApplyCastDelays and TryApplyPriorities. The first bad token stops parsing and
    /// names that token in errorMessage.
    /// </summary>
    private static bool TryParseSkillRules(
        string text,
        int defaultIntervalMilliseconds,
        bool includesHpThreshold,
        out IReadOnlyList<SkillRule> skills,
        out string errorMessage)
    {
        skills = Array.Empty<SkillRule>();
        errorMessage = string.Empty;

        if (string.IsNullOrWhiteSpace(text))
        {
            return true;
        }

        var parsedSkills = new List<SkillRule>();
        foreach (string token in SplitList(text))
        {
            // Limiting the part count keeps extra separators in the last part: "D2:500:inactive:x"
            // gives "inactive:x" as its third part, which then fails the state check.
            string[] parts = token.Split([':', '='], includesHpThreshold ? 4 : 3).Select(p => p.Trim()).ToArray();
            string keyText = parts[0];
            if (!Form1.KeyParser.TryParse(keyText, out Keys key))
            {
                errorMessage = $"'{keyText}' is not a valid skill key.";
                return false;
            }

            int intervalMilliseconds = defaultIntervalMilliseconds;
            // A present interval that is not a positive integer fails; "D1:10" passes here and
            // becomes 50 ms through ClampTiming.
            if (parts.Length >= 2 &&
                (!int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out intervalMilliseconds) ||
                 intervalMilliseconds <= 0))
            {
                errorMessage = $"'{parts[1]}' is not a valid skill interval.";
                return false;
            }

            // The HP threshold defaults to 100 for every rule without a threshold segment,
            // including all attack rules.
            decimal hpThreshold = 100m;
            int activityIndex = 2;
            // In support rules the third segment is either the state or the threshold:
            // "F1:2000:inactive" keeps threshold 100 and is inactive, while "F1:2000:45:inactive"
            // gives threshold 45 and reads the state from the fourth segment.
            if (includesHpThreshold && parts.Length >= 3)
            {
                // State words are checked first, so "true" or "active" here is never read as a
                // number.
                if (IsRuleActivity(parts[2]))
                {
                    activityIndex = 2;
                }
                else if (!decimal.TryParse(parts[2], NumberStyles.Number, CultureInfo.InvariantCulture, out hpThreshold) ||
                         hpThreshold < 1m || hpThreshold > 100m)
                {
                    // Accepted thresholds run from 1 through 100 and may be fractional such as
                    // 45.5, since NumberStyles.Number allows a decimal point.
                    errorMessage = $"'{parts[2]}' is not a valid support HP threshold. Use 1 through 100.";
                    return false;
                }
                else
                {
                    // A numeric threshold moves the optional state to the fourth segment.
                    activityIndex = 3;
                }
            }

            // When the state sat in the third segment of a four-part support rule, such as
            // "F1:2000:active:45", the extra part makes this check fail.
            if (!TryParseRuleActivity(parts, token, activityIndex, out bool isActive, out errorMessage))
            {
                return false;
            }

            // The interval is clamped here and not rejected: values above one hour become
            // 3,600,000 ms.
            parsedSkills.Add(new SkillRule(
                key,
                ClampTiming(intervalMilliseconds),
                isActive,
                hpThreshold,
                DefaultCastDelayMilliseconds,
                DefaultPriority));
        }

        skills = parsedSkills;
        return true;
    }

    /// <summary>
    /// Parses buff rules shaped key:duration[:state]; both the key and the duration are required.
    /// With millisecondsMode the number is taken as milliseconds, otherwise as seconds and
    /// multiplied by 1,000; every caller in this type passes true. The duration is then clamped to
    /// 50..3,600,000 ms.
    /// </summary>
    private static bool TryParseBuffRules(
        string text,
        bool millisecondsMode,
        out IReadOnlyList<BuffRule> buffs,
        out string errorMessage)
    {
        buffs = Array.Empty<BuffRule>();
        errorMessage = string.Empty;

        if (string.IsNullOrWhiteSpace(text))
        {
            return true;
        }

        var parsedBuffs = new List<BuffRule>();
        foreach (string token in SplitList(text))
        {
            // At most three parts, so the state segment is the last one allowed.
            string[] parts = token.Split([':', '='], 3).Select(p => p.Trim()).ToArray();
            // A bare key or an empty segment such as "5:" is rejected before the key parser runs.
            if (parts.Length < 2 || string.IsNullOrWhiteSpace(parts[0]) || string.IsNullOrWhiteSpace(parts[1]))
            {
                errorMessage = $"'{token}' is not a valid buff. Use key:seconds, for example 5:120.";
                return false;
            }

            if (!Form1.KeyParser.TryParse(parts[0], out Keys key))
            {
                errorMessage = $"'{parts[0]}' is not a valid buff key.";
                return false;
            }

            // Zero and negative durations are rejected rather than clamped.
            if (!int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) ||
                value <= 0)
            {
                errorMessage = $"'{parts[1]}' is not a valid buff interval.";
                return false;
            }

            int durationMilliseconds = millisecondsMode ? value : value * 1_000;
            if (!TryParseRuleActivity(parts, token, 2, out bool isActive, out errorMessage))
            {
                return false;
            }

            // Cast delay and priority start at their defaults and are overwritten by the later
            // metadata passes.
            parsedBuffs.Add(new BuffRule(
                key,
                ClampTiming(durationMilliseconds),
                isActive,
                DefaultCastDelayMilliseconds,
                DefaultPriority));
        }

        buffs = parsedBuffs;
        return true;
    }

    /// <summary>
    /// Shared clamp for skill intervals and buff durations: 50 ms to one hour.
    /// </summary>
    private static int ClampTiming(int milliseconds) =>
        Math.Clamp(milliseconds, MinimumTimingMilliseconds, MaximumTimingMilliseconds);

    /// <summary>
    /// Reads the optional state at activityIndex: a missing segment means active; "true"/"false" in
    /// any case or "active"/"inactive" are accepted; anything else, or any part after the state,
    /// fails.
    /// </summary>
    private static bool TryParseRuleActivity(
        string[] parts,
        string token,
        int activityIndex,
        out bool isActive,
        out string errorMessage)
    {
        isActive = true;
        errorMessage = string.Empty;

        // No state segment means the rule is active.
        if (parts.Length <= activityIndex)
        {
            return true;
        }

        // bool.TryParse sets isActive to false when it fails, so a word such as "active" leaves
        // the wrong value and is corrected below.
        if (parts.Length > activityIndex + 1 ||
            (!bool.TryParse(parts[activityIndex], out isActive) &&
             !string.Equals(parts[activityIndex], "active", StringComparison.OrdinalIgnoreCase) &&
             !string.Equals(parts[activityIndex], "inactive", StringComparison.OrdinalIgnoreCase)))
        {
            errorMessage = $"'{token}' has an invalid active state. Use active or inactive.";
            return false;
        }

        // Restores the value for the word forms that bool.TryParse could not read.
        if (string.Equals(parts[activityIndex], "inactive", StringComparison.OrdinalIgnoreCase))
        {
            isActive = false;
        }
        else if (string.Equals(parts[activityIndex], "active", StringComparison.OrdinalIgnoreCase))
        {
            isActive = true;
        }

        return true;
    }

    /// <summary>
    /// Lets TryParseSkillRules tell a state word from an HP number in the third segment using the
    /// same words TryParseRuleActivity accepts.
    /// </summary>
    private static bool IsRuleActivity(string value) =>
        bool.TryParse(value, out _) ||
        string.Equals(value, "active", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(value, "inactive", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Unlike the delay and priority lists, empty entries are dropped, so "D1,,D2;" gives two
    /// rules.
    /// </summary>
    private static IEnumerable<string> SplitList(string text) =>
        text.Split([',', ';']).Select(t => t.Trim())
            .Where(token => token.Length > 0);
}
