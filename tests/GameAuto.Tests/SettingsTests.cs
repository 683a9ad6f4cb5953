/*
 * The settings: rule text, key text, the configs' round trips through the store, and the
 * validator's key rules.
 */
using System.Reflection;

// The store and the configs are process-wide, so tests must not interleave their writes.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GameAuto.Tests;

public sealed class SettingsTests
{
    public SettingsTests() => AutomationProfileStore.Initialize();

    /// <summary>Reads the store again, as the next start of the program would.</summary>
    private static T Reload<T>() =>
        (T)typeof(T).GetMethod("LoadSavedOrDefault", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, null)!;

    [Fact]
    public void Rule_text_of_every_kind_parses_saves_and_loads_back()
    {
        Assert.True(AutoSkillRotationConfig.TryParseWithRuleMetadata(
            "Tab", "1:1500, D2:4000:inactive", "F1:2000:45.5, F2:3000:60:inactive", "1200, 0", "300, 400",
            "3, 25", "0, 7", "Attack", "KeyPress", "StrictTopToBottom", 60, 1234,
            "F5:30000, Ctrl+F6:60000:inactive", "800, 900", "1, 2", out var config, out var error), error);
        Assert.Equal(new SkillRule(Keys.D2, 4000, false, 100m, 0, 25), config.Skills[1]);
        Assert.Equal(new SkillRule(Keys.F1, 2000, true, 45.5m, 300, 0), config.SupportSkills[0]);
        Assert.Equal(new BuffRule(Keys.Control | Keys.F6, 60000, false, 900, 2), config.Buffs[1]);
        Assert.Equal(1200, config.AttackIntervalMilliseconds);

        Assert.False(AutoSkillRotationConfig.TryParseWithRuleMetadata(
            "Tab", "1:1500, 2:4000", "", "", "", "3", "", "Attack", "KeyPress", "RoundRobin", 80, 500,
            "", "", "", out _, out error));
        Assert.Equal("The attack skill priority count does not match its rule count.", error);

        AutoSkillRotationConfig.Save(config);
        var loaded = Reload<AutoSkillRotationConfig>();
        Assert.Equal(config.Skills, loaded.Skills);
        Assert.Equal(config.SupportSkills, loaded.SupportSkills);
        Assert.Equal(config.Buffs, loaded.Buffs);
        Assert.Equal(EqualPriorityPolicy.StrictTopToBottom, loaded.EqualPriorityPolicy);
    }

    [Fact]
    public void An_empty_potion_key_saves_and_loads_that_potion_off()
    {
        AutoPotionConfig.SavePotionUiSettings(true, 40, " ", 30, "Shift+F2", 150, "F3", "game");
        var loaded = Reload<AutoPotionConfig>();
        Assert.True(loaded.Enabled);
        Assert.Equal(PotionRule.Disabled, loaded.Hp);
        Assert.Equal(new PotionRule(true, 30, Keys.Shift | Keys.F2), loaded.Mp);
        Assert.Equal(new PotionRule(true, 100, Keys.F3), loaded.Sp);
        Assert.Equal("game", loaded.ScreenProcessName);
    }

    [Fact]
    public void Awareness_settings_are_clamped_into_their_ranges()
    {
        Assert.Equal(250, AutomationConfigurationValidator.NormalizeEmergencyCooldownMilliseconds(100));
        Assert.Equal(3_600_000, AutomationConfigurationValidator.NormalizeEmergencyCooldownMilliseconds(5_000_000));
        Assert.Equal(0, AutomationConfigurationValidator.NormalizeEmergencyPauseMilliseconds(-5));
        Assert.Equal(600_000, AutomationConfigurationValidator.NormalizeEmergencyPauseMilliseconds(700_000));

        var config = new CombatAwarenessConfig { ScreenProcessName = "kept" }
            .WithUiSettings(true, true, true, 150, Keys.F9, 100, -5, " ");
        Assert.Equal(100, config.EmergencyHpThresholdPercent);
        Assert.Equal(250, config.EmergencyCooldownMilliseconds);
        Assert.Equal(0, config.EmergencyPauseMilliseconds);
        Assert.Equal("kept", config.ScreenProcessName);
        Assert.Equal(1, new CombatAwarenessConfig().WithUiSettings(true, true, true, 0, Keys.F9, 300, 0, "").EmergencyHpThresholdPercent);
    }

    [Fact]
    public void Respawn_and_invite_settings_load_back_as_saved()
    {
        var saved = new AutoRespawnConfig
        {
            Button = AutoRespawnButton.Leader,
            ScreenProcessName = "game",
            DeathHpThresholdPercent = 12.5m,
            ReturnToSpotEnabled = true,
            MapKey = Keys.Control | Keys.M,
            MountAfterRespawnEnabled = true,
            MountKey = Keys.D7,
            MountDelayMilliseconds = 900,
            ReturnAfterLeaderRespawn = true,
        }.WithCalibration(new ScreenRegionConfig(160, 60, 480, 420, "Gold"), new ScreenRegionConfig(302, 400, 90, 42),
            ScreenRegionConfig.Empty, ScreenRegionConfig.Empty, new ScreenRegionConfig(560, 130, 48, 48),
            [new ScreenRegionConfig(380, 300, 48, 48, "#00E600", 20, ScreenRegionAnchor.Center), new ScreenRegionConfig(400, 320, 48, 48)],
            new Size(800, 600), new RespawnVisualDetectionConfig { Profile = RespawnHudProfile.Gold, AccentColor = "#C89632", AutoLocateWindow = false });
        AutoRespawnConfig.Save(saved);
        var loaded = Reload<AutoRespawnConfig>();
        Assert.Equal(saved.ReturnWaypoints, loaded.ReturnWaypoints);
        Assert.Equal(saved, loaded with { ReturnWaypoints = saved.ReturnWaypoints });
        Assert.True(loaded.Enabled && loaded.CanUseMountAfterRespawn);

        var savedInvite = new AutoPartyInviteConfig { Action = PartyInviteAction.Decline, ScreenProcessName = "game" }
            .WithCalibration(new(279, 300, 114, 37, "#3CB43C", 18, ScreenRegionAnchor.Center),
                new(407, 300, 114, 37, "#C83C3C", 25, ScreenRegionAnchor.Proportional),
                new Size(800, 600), new(279, 189, 242, 3, "#D4AF37", 18, ScreenRegionAnchor.TopLeft));
        AutoPartyInviteConfig.Save(savedInvite);
        Assert.Equal(savedInvite, Reload<AutoPartyInviteConfig>());
        Assert.True(savedInvite.HasDetectionCalibration);
        Assert.False((savedInvite with { DeclineButton = savedInvite.DeclineButton with { Color = "" } }).HasDetectionCalibration);
    }

    [Fact]
    public void Key_text_and_the_key_parser_are_inverses()
    {
        Keys[] keys = [Keys.D0, Keys.D9, Keys.A, Keys.F1, Keys.F12, Keys.Escape, Keys.Tab, Keys.Enter, Keys.NumPad5,
            Keys.Oemcomma, Keys.OemSemicolon, Keys.None, Keys.Control | Keys.D1, Keys.Control | Keys.Shift | Keys.Alt | Keys.F10];
        foreach (var key in keys)
        {
            Assert.True(Form1.KeyParser.TryParse(KeyboardKeyCombination.Format(key), out var parsed), key.ToString());
            Assert.Equal(key, parsed);
        }

        Assert.Equal("Ctrl+Shift+Alt+5", KeyboardKeyCombination.Format(Keys.Alt | Keys.Shift | Keys.Control | Keys.D5));
        foreach (var (text, key) in new[] { ("F1", Keys.F1), ("D2", Keys.D2), ("5", Keys.D5), ("Esc", Keys.Escape), (" control + shift + x ", Keys.Control | Keys.Shift | Keys.X) })
        {
            Assert.True(Form1.KeyParser.TryParse(text, out var parsed), text);
            Assert.Equal(key, parsed);
        }

        foreach (var text in new[] { "", "Shift", "Shift+", "Win+A", "65", "A, B", "Foo", "12" })
        {
            Assert.False(Form1.KeyParser.TryParse(text, out _), text);
        }
    }

    [Fact]
    public void Validator_refuses_shared_keys_the_hotkey_and_support_without_skills_or_party()
    {
        var potions = new AutoPotionConfig { Enabled = true, Hp = new PotionRule(true, 50, Keys.D1) };
        var awareness = new CombatAwarenessConfig();
        string Validate(string skills, string mode = "Attack", string support = "")
        {
            Assert.True(AutoSkillRotationConfig.TryParse("", skills, support, mode, 80, 500, "", out var skill, out var error), error);
            Assert.False(AutomationConfigurationValidator.TryValidate(skill, potions, awareness, out var message));
            return message;
        }

        Assert.Equal("Key '1' is assigned to multiple actions: Skill 1, HP potion. Assign a unique key to each action.", Validate("1:1000"));
        Assert.Equal("F8 is reserved for the global Start/Stop hotkey and cannot be used by Skill 1.", Validate("F8:1000"));
        Assert.Equal("Support mode has no configured support skills yet.", Validate("", "Support"));
        Assert.Equal("Support mode requires at least one calibrated Party Member HP region.", Validate("", "Support", "F2:2000:50"));
        Assert.True(AutoSkillRotationConfig.TryParse("", "2:1000", "", "Attack", 80, 500, "", out var valid, out _));
        Assert.True(AutomationConfigurationValidator.TryValidate(valid, potions, awareness, out _));
    }
}
