/*
 * The main window's settings groups: skill rotation, potions, combat awareness, respawn and party
 * invite, and the start/stop hotkey. They show the configs as loaded for the active profile, and
 * one Save button writes them all back through the configs' own save methods for the process in
 * the picker. A skill rotation that does not parse shows the config's message and saves nothing.
 * KeyParser reads back the key text that KeyboardKeyCombination.Format writes.
 */
namespace GameAuto;

internal sealed partial class Form1
{
    /// <summary>
    /// Splits the text on '+': every part before the last must be a modifier word, and the last
    /// part is the key itself. For example, "Ctrl+Shift+F5" gives Control | Shift | F5.
    /// </summary>
    internal static class KeyParser
    {
        /// <summary>Also takes "D2", "Escape" and "Control+", beside what Format writes.</summary>
        public static bool TryParse(string text, out Keys key)
        {
            // Set first, so every false return hands back Keys.None.
            key = Keys.None;
            var parts = text.Split('+');
            var modifiers = Keys.None;
            // Text with no '+' is a single part, so Take(0) yields no modifiers and "F5" is read
            // as a bare key. Empty text reaches the key check with an empty name and fails there.
            foreach (var part in parts.Take(parts.Length - 1))
            {
                // Trimmed and upper-cased, so "ctrl + shift" spacing and case both pass, and
                // "Ctrl" and "Control" give the same flag.
                var modifier = part.Trim().ToUpperInvariant() switch
                {
                    "CTRL" or "CONTROL" => Keys.Control,
                    "SHIFT" => Keys.Shift,
                    "ALT" => Keys.Alt,
                    _ => Keys.None
                };
                // An unknown word, or an empty part as in "Ctrl++A", refuses the whole text
                // instead of skipping that part.
                if (modifier == Keys.None)
                {
                    return false;
                }

                // Or-ed in, so a repeated modifier such as "Ctrl+Ctrl+A" counts once.
                modifiers |= modifier;
            }

            var name = parts[^1].Trim();
            Keys code;
            // The list pattern matches exactly one character from '0' to '9', which maps by offset
            // onto the digit keys: "7" gives Keys.D0 + 7, which is Keys.D7. The name check below
            // needs a leading letter, so a bare digit can only get through here.
            if (name is [>= '0' and <= '9'])
            {
                code = Keys.D0 + (name[0] - '0');
            }
            else if (string.Equals(name, "Esc", StringComparison.OrdinalIgnoreCase))
            {
                // "Esc" is taken as the short form; "Escape" itself goes through the enum name
                // lookup below.
                code = Keys.Escape;
            }
            // Names only: Enum.TryParse would also take numbers and comma lists of flags.
            else if (name.Length == 0 || !char.IsLetter(name[0]) || !name.All(char.IsLetterOrDigit) ||
                     !Enum.TryParse(name, true, out code) || (code & ~Keys.KeyCode) != 0)
            {
                // Also reached when the name is itself a modifier such as "Shift" or "Control".
                // Those values lie outside Keys.KeyCode, so "Ctrl+Shift" with no real key is
                // refused.
                return false;
            }

            // For example, "ctrl+d2" ends here as Control | D2.
            key = modifiers | code;
            return true;
        }
    }

    /// <summary>
    /// Runs once, from the constructor: SelectItem and the hotkey box add their items on each call,
    /// so a second call would list every choice twice.
    /// </summary>
    private void InitializeSettings()
    {
        var skill = AutoSkillRotationConfig.Load();
        SelectItem(cboCombatMode, skill.CombatMode);
        SelectItem(cboAttackInput, skill.AttackInputMode);
        SelectItem(cboEqualPriority, skill.EqualPriorityPolicy);
        txtAttackKey.Text = KeyText(skill.AttackKey);
        // The rules, cast delays and priorities for the same Skills list sit in three boxes;
        // SaveSettings hands all three back together to be parsed.
        txtSkillRules.Text = AutoSkillRotationConfig.FormatSkillRules(skill.Skills);
        txtSkillCastDelays.Text = AutoSkillRotationConfig.FormatSkillCastDelays(skill.Skills);
        txtSkillPriorities.Text = AutoSkillRotationConfig.FormatSkillPriorities(skill.Skills);
        txtSupportRules.Text = AutoSkillRotationConfig.FormatSupportSkillRules(skill.SupportSkills);
        txtSupportCastDelays.Text = AutoSkillRotationConfig.FormatSkillCastDelays(skill.SupportSkills);
        txtSupportPriorities.Text = AutoSkillRotationConfig.FormatSkillPriorities(skill.SupportSkills);
        // Buffs are edited in milliseconds, which the skill-rule form writes (FormatBuffRules writes seconds).
        txtBuffRules.Text = AutoSkillRotationConfig.FormatSkillRules(
            [.. skill.Buffs.Select(buff => new SkillRule(buff.Key, buff.DurationMilliseconds, buff.IsActive))]);
        // The buff delays and priorities use the buff formatters, while the buff rules above go
        // through the skill-rule form.
        txtBuffCastDelays.Text = AutoSkillRotationConfig.FormatBuffCastDelays(skill.Buffs);
        txtBuffPriorities.Text = AutoSkillRotationConfig.FormatBuffPriorities(skill.Buffs);
        barTargetAcquire.Value = skill.TargetAcquireDelayMilliseconds;
        barAttackInterval.Value = skill.AttackIntervalMilliseconds;

        var potion = AutoPotionConfig.Load();
        chkPotions.Checked = potion.Enabled;
        ShowPotion(potion.Hp, barHpPotion, txtHpPotionKey);
        ShowPotion(potion.Mp, barMpPotion, txtMpPotionKey);
        ShowPotion(potion.Sp, barSpPotion, txtSpPotionKey);

        var awareness = CombatAwarenessConfig.Load();
        chkTargetMonitor.Checked = awareness.TargetMonitorEnabled;
        chkAliveDetector.Checked = awareness.AliveDetectorEnabled;
        chkEmergency.Checked = awareness.EmergencyEnabled;
        // The int cast drops any fraction, so a stored 37.9 shows as 37.
        barEmergencyHp.Value = (int)awareness.EmergencyHpThresholdPercent;
        txtEmergencyKey.Text = KeyText(awareness.EmergencyKey);
        // The same normalizers are applied again in SaveSettings, so the value shown and the value
        // saved agree.
        numEmergencyCooldown.Value = AutomationConfigurationValidator.NormalizeEmergencyCooldownMilliseconds(awareness.EmergencyCooldownMilliseconds);
        numEmergencyPause.Value = AutomationConfigurationValidator.NormalizeEmergencyPauseMilliseconds(awareness.EmergencyPauseMilliseconds);

        var respawn = AutoRespawnConfig.Load();
        SelectItem(cboRespawn, respawn.Button);
        chkReturnToSpot.Checked = respawn.ReturnToSpotEnabled;
        chkReturnAfterLeader.Checked = respawn.ReturnAfterLeaderRespawn;
        txtMapKey.Text = KeyText(respawn.MapKey);
        // Held to the box's maximum. When more stops are stored than the box allows, a save keeps
        // only that many: with 12 stored and a maximum of 10, the box shows 10 and SaveSettings
        // keeps the first 10.
        numReturnStops.Value = Math.Min(respawn.ReturnWaypoints.Count, numReturnStops.Maximum);
        chkMount.Checked = respawn.MountAfterRespawnEnabled;
        txtMountKey.Text = KeyText(respawn.MountKey);
        // Clamped into the box's range, so a stored delay below the minimum shows as the minimum.
        numMountDelay.Value = Math.Clamp(respawn.MountDelayMilliseconds, numMountDelay.Minimum, numMountDelay.Maximum);
        // Only the invite action has a control, so its config is loaded inline here.
        SelectItem(cboPartyInvite, AutoPartyInviteConfig.Load().Action);

        cboHotkey.Items.AddRange([.. AutomationHotkeyConfig.SupportedKeys.Cast<object>()]);
        cboHotkey.SelectedItem = AutomationHotkeyConfig.Load();
        // The button ignores the bool; the status label shows the outcome. StartRun is the caller
        // that acts on the result.
        btnSaveSettings.Click += (_, _) => SaveSettings();
    }

    /// <summary>
    /// Returns false only when the rotation texts do not parse. The casts rely on each combo box
    /// having a selection, which InitializeSettings gives it.
    /// </summary>
    private bool SaveSettings()
    {
        // Used as the screen process name for respawn and invite only when it is not empty, so an
        // empty picker keeps their stored name. Potion and awareness get it as it is.
        var process = SelectedProcessText;
        var combatMode = (CombatMode)cboCombatMode.SelectedItem!;
        var attackInput = (AttackInputMode)cboAttackInput.SelectedItem!;
        var policy = (EqualPriorityPolicy)cboEqualPriority.SelectedItem!;
        // Checked before anything is written, so a bad rule leaves every setting as it was.
        if (!AutoSkillRotationConfig.TryParseWithRuleMetadata(
                txtAttackKey.Text, txtSkillRules.Text, txtSupportRules.Text, txtSkillCastDelays.Text,
                txtSupportCastDelays.Text, txtSkillPriorities.Text, txtSupportPriorities.Text,
                combatMode.ToString(), attackInput.ToString(), policy.ToString(), barTargetAcquire.Value,
                barAttackInterval.Value, txtBuffRules.Text, txtBuffCastDelays.Text, txtBuffPriorities.Text,
                out _, out var error))
        {
            // StartRun shows this same label text with "Not started: " in front.
            ShowSettingsStatus(error, FuturisticPalette.Danger);
            return false;
        }

        // Each typed write would otherwise save the whole profile document on its own.
        using var deferredWrites = UserConfigurationStore.DeferWrites();
        // Gets the same texts that were just checked, passed as typed.
        AutoSkillRotationConfig.SaveUiSettingsWithRuleMetadata(
            txtAttackKey.Text, txtSkillRules.Text, txtSupportRules.Text, txtSkillCastDelays.Text,
            txtSupportCastDelays.Text, txtSkillPriorities.Text, txtSupportPriorities.Text, combatMode,
            attackInput, policy, barTargetAcquire.Value, barAttackInterval.Value, txtBuffRules.Text,
            txtBuffCastDelays.Text, txtBuffPriorities.Text);
        AutoPotionConfig.SavePotionUiSettings(
            chkPotions.Checked, barHpPotion.Value, txtHpPotionKey.Text, barMpPotion.Value,
            txtMpPotionKey.Text, barSpPotion.Value, txtSpPotionKey.Text, process);
        CombatAwarenessConfig.SaveUiSettings(
            chkTargetMonitor.Checked, chkAliveDetector.Checked, chkEmergency.Checked, barEmergencyHp.Value,
            txtEmergencyKey.Text,
            AutomationConfigurationValidator.NormalizeEmergencyCooldownMilliseconds((int)numEmergencyCooldown.Value),
            AutomationConfigurationValidator.NormalizeEmergencyPauseMilliseconds((int)numEmergencyPause.Value),
            process);

        // Reloaded and changed with a with-expression, so any fields this form has no control for
        // keep their stored values.
        var respawn = AutoRespawnConfig.Load();
        var stops = (int)numReturnStops.Value;
        // Text that is not a key saves the map and mount keys as no key. Worked example for the
        // stops: with 3 stored and 5 chosen, the 3 are kept and 2 empty regions are added; with 2
        // chosen, the third is dropped.
        AutoRespawnConfig.Save(respawn with
        {
            Button = (AutoRespawnButton)cboRespawn.SelectedItem!,
            ScreenProcessName = process.Length > 0 ? process : respawn.ScreenProcessName,
            ReturnToSpotEnabled = chkReturnToSpot.Checked,
            ReturnAfterLeaderRespawn = chkReturnAfterLeader.Checked,
            MapKey = ParseKey(txtMapKey.Text),
            MountAfterRespawnEnabled = chkMount.Checked,
            MountKey = ParseKey(txtMountKey.Text),
            MountDelayMilliseconds = (int)numMountDelay.Value,
            // Stops keep their places; new ones start uncalibrated until the calibration form places them.
            ReturnWaypoints = [.. respawn.ReturnWaypoints.Take(stops),
                .. Enumerable.Repeat(ScreenRegionConfig.Empty, Math.Max(0, stops - respawn.ReturnWaypoints.Count))]
        });
        // Same pattern as respawn: only the action and the process name change.
        var invite = AutoPartyInviteConfig.Load();
        AutoPartyInviteConfig.Save(invite with
        {
            Action = (PartyInviteAction)cboPartyInvite.SelectedItem!,
            ScreenProcessName = process.Length > 0 ? process : invite.ScreenProcessName
        });
        // The poll reads the box on every tick, so saving here matters only for the next load.
        AutomationHotkeyConfig.Save((Keys)cboHotkey.SelectedItem!);
        // The deferred-write scope closes on return, after this status line is set.
        ShowSettingsStatus("Saved to the active profile.", FuturisticPalette.Success);
        return true;
    }

    private void ShowSettingsStatus(string message, Color color)
    {
        lblSettingsStatus.ForeColor = color;
        lblSettingsStatus.Text = message;
    }

    /// <summary>
    /// Shows a potion rule with the same int truncation as the emergency bar, and an unset key as
    /// an empty box.
    /// </summary>
    private static void ShowPotion(PotionRule rule, ProgressValueBar threshold, TextBox key)
    {
        threshold.Value = (int)rule.ThresholdPercent;
        key.Text = KeyText(rule.Key);
    }

    /// <summary>
    /// Fills the box with every value of T in declaration order and selects the loaded one. The
    /// boxed value is found by Equals, which for boxed enums compares the values.
    /// </summary>
    private static void SelectItem<T>(ComboBox box, T value) where T : struct, Enum
    {
        box.Items.AddRange([.. Enum.GetValues(typeof(T)).Cast<object>()]);
        box.SelectedItem = value;
    }

    /// <summary>An unset key shows as an empty box rather than "None".</summary>
    private static string KeyText(Keys key) => key == Keys.None ? string.Empty : KeyboardKeyCombination.Format(key);

    /// <summary>Text that is not a key saves as no key, as CombatAwarenessConfig does for its own.</summary>
    private static Keys ParseKey(string text) => KeyParser.TryParse(text, out var key) ? key : Keys.None;
}
