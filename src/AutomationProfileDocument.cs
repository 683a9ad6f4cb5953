/*
 * Holds the saved automation profile set: a document with a schema version, timestamps, a
 * migration source note and a list of profiles, each made of a name and a text settings
 * dictionary, with one profile chosen by name as active. GetActiveProfile resolves the active name
 * against the list. Clone returns a deep copy whose profiles and settings can be edited without
 * touching the source. CreateEmpty builds a starting document. A load result record pairs a
 * document with its source, a read-only flag and a message, and the legacy classes keep an older
 * layout of fixed fields and key rules.
 */
using System.Text.Json;

namespace GameAuto
{
    /// <summary>
    /// Persisted multi-profile automation configuration.  Profile names are case
    /// insensitive; <see cref="SchemaVersion"/> allows controlled migration
    /// without silently renaming user data.
    /// </summary>
    internal sealed class AutomationProfilesDocument
    {
        /// <summary>
        /// SchemaVersion starts at this value, so documents from the initializer and from
        /// CreateEmpty are both stamped as version 1.
        /// </summary>
        public const int CurrentSchemaVersion = 1;
        public int SchemaVersion { get; set; } = CurrentSchemaVersion;
        /// <summary>
        /// The default matches the single profile made by CreateEmpty, so GetActiveProfile finds it
        /// on a fresh document; changing one without the other leaves no active profile.
        /// </summary>
        public string ActiveProfileName { get; set; } = "Default";
        /// <summary>
        /// Neither CreateEmpty nor the initializer sets a time, so these stay at
        /// default(DateTimeOffset) until assigned; Clone copies them as they are.
        /// </summary>
        public DateTimeOffset CreatedUtc { get; set; }
        public DateTimeOffset UpdatedUtc { get; set; }
        public string MigrationSource { get; set; } = string.Empty;
        public List<AutomationProfileConfiguration> Profiles { get; set; } = new();

        /// <summary>
        /// Names are compared ignoring case, so an active name of "default" selects the profile
        /// "Default"; with duplicate names the first in list order wins, and null is returned when
        /// nothing matches.
        /// </summary>
        public AutomationProfileConfiguration? GetActiveProfile()
            => Profiles.FirstOrDefault(profile =>
                string.Equals(profile.Name, ActiveProfileName, StringComparison.OrdinalIgnoreCase));

        /// <summary>Returns an independent copy.</summary>
        public AutomationProfilesDocument Clone() => new()
        {
            SchemaVersion = SchemaVersion,
            ActiveProfileName = ActiveProfileName,
            CreatedUtc = CreatedUtc,
            UpdatedUtc = UpdatedUtc,
            MigrationSource = MigrationSource,
            Profiles = Profiles.Select(profile => profile.Clone()).ToList()
        };

        /// <summary>Creates a document containing one default profile.</summary>
        public static AutomationProfilesDocument CreateEmpty() => new()
        {
            Profiles = [new AutomationProfileConfiguration { Name = "Default" }]
        };
    }

    /// <summary>One independently selectable automation profile.</summary>
    internal sealed class AutomationProfileConfiguration
    {
        public string Name { get; set; } = string.Empty;
        /// <summary>
        /// Profile state stored as text settings with case-insensitive keys.
        /// </summary>
        public Dictionary<string, string> Settings { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The settings dictionary is rebuilt with a case-insensitive comparer, so edits to the
        /// copy leave the source untouched; if Settings was replaced by a dictionary holding keys
        /// that differ only by case, this copy constructor throws ArgumentException.
        /// </summary>
        public AutomationProfileConfiguration Clone() => new()
        {
            Name = Name,
            Settings = new Dictionary<string, string>(Settings, StringComparer.OrdinalIgnoreCase)
        };
    }

    /// <summary>Outcome of loading profiles for startup or explicit reload.</summary>
    internal sealed record AutomationProfileLoadResult(
        AutomationProfilesDocument Document,
        AutomationProfileLoadSource Source,
        bool IsReadOnly,
        string Message);

    /// <summary>Legacy profile POCO retained for migration.</summary>
    internal sealed class LegacyAutomationProfileConfiguration
    {
        public string Name { get; set; } = string.Empty;
        public string AttackKey { get; set; } = string.Empty;
        /// <summary>
        /// Fields given no initializer read as zero, false or empty; this delay starts at 80 ms and
        /// each threshold below starts at 35.
        /// </summary>
        public int TargetAcquireDelayMilliseconds { get; set; } = 80;
        public bool ForegroundOnly { get; set; } = true;
        public bool AutoPotionEnabled { get; set; }
        public int HpThreshold { get; set; } = 35;
        public string HpPotionKey { get; set; } = string.Empty;
        public int MpThreshold { get; set; } = 35;
        public string MpPotionKey { get; set; } = string.Empty;
        public int SpThreshold { get; set; } = 35;
        public string SpPotionKey { get; set; } = string.Empty;
        public bool TargetMonitorEnabled { get; set; }
        public bool AliveDetectorEnabled { get; set; }
        /// <summary>
        /// Holds the enum member name as text, starting at the Off member; PartyInviteAction is
        /// stored the same way.
        /// </summary>
        public string AutoRespawnButton { get; set; } = GameAuto.AutoRespawnButton.Off.ToString();
        public string PartyInviteAction { get; set; } = GameAuto.PartyInviteAction.Off.ToString();
        public bool EmergencyEnabled { get; set; }
        public int EmergencyHpThreshold { get; set; } = 35;
        public string EmergencyKey { get; set; } = string.Empty;
        public List<AutomationProfileRuleConfiguration> SkillRules { get; set; } = [];
        public List<AutomationProfileRuleConfiguration> BuffRules { get; set; } = [];
    }

    /// <summary>Legacy profile rule POCO retained for migration.</summary>
    internal sealed class AutomationProfileRuleConfiguration
    {
        public string Key { get; set; } = string.Empty;
        /// <summary>
        /// No initializer is given, so a rule built without setting this has an interval of 0.
        /// </summary>
        public int IntervalMilliseconds { get; set; }
        public bool IsActive { get; set; } = true;
    }
}
