/*
 * Checks the automation settings before a run and returns false with one user-facing message for
 * the first problem found. Mode requirements come first: support skills, calibrated party HP
 * regions, and an attack button region for mouse-click attacks. Next, every key the run will press
 * is collected as a label/key pair, in this order: attack key, skills, buffs, enabled potions,
 * respawn keys, emergency keys. The collected list is then checked against the start/stop hotkey
 * and for keys shared by two actions. Separate helpers clamp the emergency cooldown and pause into
 * their allowed ranges.
 */
namespace GameAuto;
using System.Linq;

internal static class AutomationConfigurationValidator
{
    /// <summary>
    /// The Normalize methods below use these bounds and clamp inclusively, so a cooldown of 100
    /// becomes 250 and a pause of -5 becomes 0.
    /// </summary>
    public const int EmergencyCooldownMinimumMilliseconds = 250;
    public const int EmergencyCooldownMaximumMilliseconds = 3600000;
    public const int EmergencyPauseMinimumMilliseconds = 0;
    public const int EmergencyPauseMaximumMilliseconds = 600000;

    public static bool TryValidate(
        AutoSkillRotationConfig skillConfig,
        AutoPotionConfig potionConfig,
        CombatAwarenessConfig awarenessConfig,
        out string errorMessage)
    {
        // Delegates to the full overload with a freshly constructed AutoRespawnConfig, so the
        // respawn key checks follow whatever that default object holds.
        return TryValidate(skillConfig, potionConfig, new AutoRespawnConfig(), awarenessConfig, out errorMessage);
    }

    public static bool TryValidate(
        AutoSkillRotationConfig skillConfig,
        AutoPotionConfig potionConfig,
        AutoRespawnConfig respawnConfig,
        CombatAwarenessConfig awarenessConfig,
        out string errorMessage)
    {
        ArgumentNullException.ThrowIfNull(skillConfig);
        ArgumentNullException.ThrowIfNull(potionConfig);
        ArgumentNullException.ThrowIfNull(respawnConfig);
        ArgumentNullException.ThrowIfNull(awarenessConfig);

        // Gathers each key the run will send, paired with the label used in error messages. The
        // order of the adds decides which labels are named first in a duplicate message.
        List<KeyBinding> bindings = [];
        if (skillConfig.CombatMode == CombatMode.Support &&
            skillConfig.ActiveSkills.Count == 0)
        {
            errorMessage = "Support mode has no configured support skills yet.";
            return false;
        }

        // A gauge counts as calibrated only when both sides exceed 1 pixel, so an empty gauge list
        // also fails here.
        if (skillConfig.CombatMode == CombatMode.Support &&
            !awarenessConfig.PartyMemberHpGauges.Any(gauge => gauge.Width > 1 && gauge.Height > 1))
        {
            errorMessage = "Support mode requires at least one calibrated Party Member HP region.";
            return false;
        }
        if (skillConfig.CombatMode == CombatMode.Attack &&
            skillConfig.AttackInputMode == AttackInputMode.MouseClick &&
            (awarenessConfig.AttackButton.Width <= 1 || awarenessConfig.AttackButton.Height <= 1))
        {
            errorMessage = "Mouse-click attacks require an Attack Button region in Screen Calibration.";
            return false;
        }

        // The attack key is optional and Keys.None is skipped silently, unlike skills and buffs,
        // where Keys.None fails.
        AddOptionalBinding(bindings, "Attack/target", skillConfig.ActiveAttackKey);

        for (int index = 0; index < skillConfig.ActiveSkills.Count; index++)
        {
            // Labels are 1-based, so a first skill set to Keys.None yields "Skill 1 requires a
            // valid key."
            if (!TryAddRequiredBinding(bindings, $"Skill {index + 1}", skillConfig.ActiveSkills[index].Key, out errorMessage))
            {
                return false;
            }
        }

        for (int index = 0; index < skillConfig.ActiveBuffs.Count; index++)
        {
            if (!TryAddRequiredBinding(bindings, $"Buff {index + 1}", skillConfig.ActiveBuffs[index].Key, out errorMessage))
            {
                return false;
            }
        }

        // The || chain stops at the first failing potion, leaving that potion's message in
        // errorMessage. Individually disabled potion rules pass without adding a key.
        if (potionConfig.Enabled &&
            (!TryAddPotionBinding(bindings, "HP potion", potionConfig.Hp, out errorMessage) ||
             !TryAddPotionBinding(bindings, "MP potion", potionConfig.Mp, out errorMessage) ||
             !TryAddPotionBinding(bindings, "SP potion", potionConfig.Sp, out errorMessage)))
        {
            return false;
        }

        // The map key is required only when return-to-spot is on. The mount key also needs
        // MountAfterRespawnEnabled.
        if (respawnConfig.ReturnToSpotEnabled &&
            !TryAddRequiredBinding(bindings, "Post-respawn map", respawnConfig.MapKey, out errorMessage))
        {
            return false;
        }

        if (respawnConfig.ReturnToSpotEnabled &&
            respawnConfig.MountAfterRespawnEnabled &&
            !TryAddRequiredBinding(bindings, "Post-respawn mount", respawnConfig.MountKey, out errorMessage))
        {
            return false;
        }

        if (awarenessConfig.EmergencyEnabled)
        {
            // This runs before the emergency key check, so a missing target monitor is reported
            // even when the key is also unset.
            if (!awarenessConfig.TargetMonitorEnabled)
            {
                errorMessage = "Emergency recovery requires target monitoring so it cannot activate while an enemy is active.";
                return false;
            }

            if (!TryAddRequiredBinding(bindings, "Emergency action", awarenessConfig.EmergencyKey, out errorMessage))
            {
                return false;
            }

            // W is added as a fixed binding, so any other action set to W is reported as a
            // duplicate alongside "Emergency movement".
            bindings.Add(new KeyBinding("Emergency movement", Keys.W));
        }

        // Compares against DefaultKey, and only the first binding that uses it is named in the
        // message.
        KeyBinding? conflictingBinding = bindings.FirstOrDefault(binding => binding.Key == AutomationHotkeyConfig.DefaultKey);
        if (conflictingBinding is not null)
        {
            errorMessage = $"{AutomationHotkeyConfig.DefaultKey.ToString().ToUpperInvariant()} is reserved for the global Start/Stop hotkey and cannot be used by {conflictingBinding.Usage}.";
            return false;
        }

        // GroupBy keeps first-seen order, so the reported key is the earliest-added one that
        // repeats. For example, Skill 1 and the HP potion on the same key produce a message
        // listing "Skill 1, HP potion" in that order.
        IGrouping<Keys, KeyBinding>? duplicate = bindings
            .GroupBy(binding => binding.Key)
            .FirstOrDefault(group => group.Count() > 1);
        if (duplicate is not null)
        {
            string keyName = AutoSkillRotationConfig.FormatKeyForDisplay(duplicate.Key);
            errorMessage = $"Key '{keyName}' is assigned to multiple actions: " +
                string.Join(", ", duplicate.Select(binding => binding.Usage)) +
                ". Assign a unique key to each action.";
            return false;
        }

        errorMessage = string.Empty;
        return true;
    }

    public static int NormalizeEmergencyCooldownMilliseconds(int milliseconds) =>
        Math.Clamp(milliseconds, EmergencyCooldownMinimumMilliseconds, EmergencyCooldownMaximumMilliseconds);

    public static int NormalizeEmergencyPauseMilliseconds(int milliseconds) =>
        Math.Clamp(milliseconds, EmergencyPauseMinimumMilliseconds, EmergencyPauseMaximumMilliseconds);

    private static bool TryAddPotionBinding(
        ICollection<KeyBinding> bindings,
        string usage,
        PotionRule rule,
        out string errorMessage)
    {
        // A disabled potion rule succeeds without checking or recording its key.
        if (!rule.Enabled)
        {
            errorMessage = string.Empty;
            return true;
        }

        return TryAddRequiredBinding(bindings, usage, rule.Key, out errorMessage);
    }

    private static bool TryAddRequiredBinding(
        ICollection<KeyBinding> bindings,
        string usage,
        Keys key,
        out string errorMessage)
    {
        // Keys.None is the only value rejected here; any other key is accepted and later checked
        // only for conflicts.
        if (key == Keys.None)
        {
            errorMessage = $"{usage} requires a valid key.";
            return false;
        }

        bindings.Add(new KeyBinding(usage, key));
        errorMessage = string.Empty;
        return true;
    }

    private static void AddOptionalBinding(ICollection<KeyBinding> bindings, string usage, Keys key)
    {
        if (key != Keys.None)
        {
            bindings.Add(new KeyBinding(usage, key));
        }
    }

    /// <summary>
    /// Pairs a key with the action label shown in error messages.
    /// </summary>
    private sealed record KeyBinding(string Usage, Keys Key);
}
