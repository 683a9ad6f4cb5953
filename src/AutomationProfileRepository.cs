/*
 * Loads, validates and saves the profile document using three storage keys: primary, backup and
 * pending. A save validates the document, writes the full JSON to pending and reads it back,
 * copies a valid current primary to backup, writes primary and reads it back, and finally clears
 * pending. A load tries a leftover pending copy first, then primary, then backup, and only then
 * builds a document from legacy settings. If a newer schema version is found at any of these
 * steps, loading stops with a read-only empty result, so newer data is never overwritten.
 */
using System.Globalization;
using System.Text.Json;
namespace GameAuto;

/// <summary>JSON文書の読み込み、移行、検証、原子的な保存を担当する。</summary>
internal sealed class AutomationProfileRepository
{
    /// <summary>
    /// These limits are checked by TryNormalizeAndValidate on every load and save; migration also
    /// keeps only the first 50 legacy profiles.
    /// </summary>
    private const int MaximumProfileCount = 50;
    private const int MaximumSettingCount = 1024;
    private const int MaximumNameLength = 128;
    /// <summary>
    /// Measured in characters: 1,048,576 per setting value.
    /// </summary>
    private const int MaximumSettingValueLength = 1024 * 1024;
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        WriteIndented = false,
        PropertyNameCaseInsensitive = true
    };

    private readonly IAutomationProfileDocumentStorage _storage;
    private readonly TimeProvider _timeProvider;

    public AutomationProfileRepository(
        IAutomationProfileDocumentStorage storage,
        TimeProvider timeProvider)
    {
        _storage = storage ?? throw new ArgumentNullException(nameof(storage));
        _timeProvider = timeProvider ?? throw new ArgumentNullException(nameof(timeProvider));
    }

    public AutomationProfileLoadResult LoadOrMigrate()
    {
        // A missing key comes back blank, and TryReadDocument treats a blank value as Invalid.
        var primaryJson = _storage.Read(AutomationProfileStore.DocumentKey);
        var primary = TryReadDocument(primaryJson);
        var pendingJson = _storage.Read(AutomationProfileStore.PendingDocumentKey);
        var pending = TryReadDocument(pendingJson);

        // A newer pending document stops loading before primary or backup is read, so no newer
        // data is committed over.
        if (pending.IsFutureVersion)
            return CreateFutureVersionResult(pending.SchemaVersion);
        // 主文書と異なるpending文書はクラッシュリカバリの状態を表す。
        // A newer primary is never committed over; it is read below as a newer version.
        if (pending.IsSupported && pending.Document is not null && !primary.IsFutureVersion)
        {
            // Identical JSON means the primary commit finished and only the pending clear was
            // lost. Otherwise pending is committed: primary is copied to backup only when it is a
            // supported document, so an invalid primary never replaces a good backup, and then
            // pending is written over primary and read back.
            if (string.Equals(pendingJson, primaryJson, StringComparison.Ordinal))
            {
                _storage.Write(AutomationProfileStore.PendingDocumentKey, string.Empty);
            }
            else if ((!primary.IsSupported
                    || _storage.Write(AutomationProfileStore.BackupDocumentKey, primaryJson))
                && _storage.Write(AutomationProfileStore.DocumentKey, pendingJson)
                && string.Equals(
                    _storage.Read(AutomationProfileStore.DocumentKey),
                    pendingJson,
                    StringComparison.Ordinal))
            {
                _storage.Write(AutomationProfileStore.PendingDocumentKey, string.Empty);
                return new AutomationProfileLoadResult(
                    pending.Document, AutomationProfileLoadSource.PendingRecovery, false,
                    "An interrupted profile save was recovered.");
            }
            else
            {
                // If the commit fails, the recovered data is still shown, but as read-only, so no
                // later save runs against an uncommitted state.
                return new AutomationProfileLoadResult(
                    pending.Document, AutomationProfileLoadSource.PendingRecovery, true,
                    "An interrupted profile save was loaded read-only because it could not be committed.");
            }
        }

        if (primary.IsSupported && primary.Document is not null)
        {
            return new AutomationProfileLoadResult(
                primary.Document, AutomationProfileLoadSource.Primary, false, string.Empty);
        }
        // Checked before backup restore, so a newer primary is never overwritten by an older
        // backup.
        if (primary.IsFutureVersion)
            return CreateFutureVersionResult(primary.SchemaVersion);

        var backupJson = _storage.Read(AutomationProfileStore.BackupDocumentKey);
        var backup = TryReadDocument(backupJson);
        if (backup.IsSupported && backup.Document is not null)
        {
            // The read-back confirms the restore; if it fails, the backup data is served
            // read-only.
            var restored = _storage.Write(AutomationProfileStore.DocumentKey, backupJson)
                && string.Equals(_storage.Read(AutomationProfileStore.DocumentKey), backupJson, StringComparison.Ordinal);
            return new AutomationProfileLoadResult(
                backup.Document, AutomationProfileLoadSource.Backup, !restored,
                restored
                    ? "The primary profile document was invalid and the backup was restored."
                    : "The primary profile document was invalid. The backup was loaded read-only because it could not be restored.");
        }
        if (backup.IsFutureVersion)
            return CreateFutureVersionResult(backup.SchemaVersion);

        // Reached only when pending, primary and backup are all blank or invalid.
        var migrated = CreateMigratedDocument(out var source);
        // A migrated document that can't be saved is still returned, but as read-only with the
        // save error.
        if (!TrySave(migrated, out var error))
            return new AutomationProfileLoadResult(migrated, source, true, error);
        return new AutomationProfileLoadResult(
            migrated, source, false, string.Empty);
    }

    public bool TrySave(AutomationProfilesDocument document, out string errorMessage)
    {
        ArgumentNullException.ThrowIfNull(document);
        // Validation changes the document in place before serializing: it trims names, rebuilds
        // the settings dictionaries and sets the active name to the stored casing.
        if (!TryNormalizeAndValidate(document, out errorMessage)) return false;

        // The timestamp is written onto the caller's instance.
        document.UpdatedUtc = _timeProvider.GetUtcNow();
        var json = JsonSerializer.Serialize(document, SerializerOptions);
        // 同期レジストリAPIでは本体の2コミットを不可分にはできない。事前に有効な
        // 全文書をpendingへ保存してから本体を保存するため、途中失敗でも次回起動で復旧できる。
        if (!_storage.Write(AutomationProfileStore.PendingDocumentKey, json)
            || !string.Equals(
                _storage.Read(AutomationProfileStore.PendingDocumentKey),
                json,
                StringComparison.Ordinal))
        {
            errorMessage = "The pending profile document could not be verified.";
            return false;
        }

        // An invalid or blank primary is not copied, so the backup keeps the last good document.
        var previousJson = _storage.Read(AutomationProfileStore.DocumentKey);
        var previous = TryReadDocument(previousJson);
        // 現行JSONを退避する前にロールバック不能な未来文書を破壊しない。
        if (previous.IsSupported && !_storage.Write(AutomationProfileStore.BackupDocumentKey, previousJson))
        {
            errorMessage = "The current profile backup could not be written.";
            return false;
        }
        if (!_storage.Write(AutomationProfileStore.DocumentKey, json)
            || !string.Equals(
                _storage.Read(AutomationProfileStore.DocumentKey),
                json,
                StringComparison.Ordinal))
        {
            // The result of the rollback write is ignored; pending still holds the new JSON, so
            // the next LoadOrMigrate tries to commit it.
            if (previous.IsSupported)
                _storage.Write(AutomationProfileStore.DocumentKey, previousJson);
            errorMessage = "The profile document could not be committed.";
            return false;
        }
        // If this clear fails, the next load finds pending equal to primary and clears it then.
        _storage.Write(AutomationProfileStore.PendingDocumentKey, string.Empty);
        errorMessage = string.Empty;
        return true;
    }

    private AutomationProfilesDocument CreateMigratedDocument(out AutomationProfileLoadSource source)
    {
        // Legacy values under reserved "Profiles." keys are dropped before migration.
        var raw = _storage.ReadLegacySettings()
            .Where(pair => AutomationProfileStore.IsProfileSetting(pair.Key))
            .ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.OrdinalIgnoreCase);

        var legacyJson = _storage.Read(AutomationProfileStore.LegacyProfilesKey);
        var legacy = TryReadLegacyProfiles(legacyJson);
        var now = _timeProvider.GetUtcNow();
        var profiles = new List<AutomationProfileConfiguration>();
        if (legacy is { Count: > 0 })
        {
            source = AutomationProfileLoadSource.LegacyProfiles;
            foreach (var legacyProfile in legacy.Take(MaximumProfileCount))
            {
                // Each legacy profile starts from its own copy of the shared legacy settings,
                // which its profile fields then overwrite.
                var settings = new Dictionary<string, string>(raw, StringComparer.OrdinalIgnoreCase);
                ApplyLegacyProfile(settings, legacyProfile);
                // Each name is made unique against the profiles added so far.
                var name = CreateUniqueProfileName(legacyProfile.Name, profiles);
                profiles.Add(new AutomationProfileConfiguration
                {
                    Name = name,
                    Settings = settings
                });
            }
        }
        else
        {
            // 旧プロファイル文書がない場合は、個別キーの延長として移行する。
            source = raw.Count > 0
                ? AutomationProfileLoadSource.LegacySingleSettings
                : AutomationProfileLoadSource.Defaulted;
            profiles.Add(new AutomationProfileConfiguration
            {
                Name = "Default",
                Settings = new Dictionary<string, string>(raw, StringComparer.OrdinalIgnoreCase)
            });
        }
        // The first migrated profile becomes the active one.
        return new AutomationProfilesDocument
        {
            SchemaVersion = AutomationProfilesDocument.CurrentSchemaVersion,
            ActiveProfileName = profiles[0].Name,
            CreatedUtc = now,
            UpdatedUtc = now,
            MigrationSource = source.ToString(),
            Profiles = profiles
        };
    }

    /// <summary>
    /// Booleans are written with bool.ToString, giving "True" or "False", and numbers use the
    /// invariant culture.
    /// </summary>
    private static void ApplyLegacyProfile(
        IDictionary<string, string> settings,
        LegacyAutomationProfileConfiguration profile)
    {
        settings["AutoSkill.AttackKey"] = profile.AttackKey ?? string.Empty;
        settings["AutoSkill.TargetAcquireDelayMilliseconds"] =
            profile.TargetAcquireDelayMilliseconds.ToString(CultureInfo.InvariantCulture);
        settings["AutoSkill.SkillRules"] = FormatRules(profile.SkillRules);
        settings["AutoSkill.BuffRules"] = FormatRules(profile.BuffRules);
        settings["AutoPotion.Enabled"] = profile.AutoPotionEnabled.ToString();
        settings["AutoPotion.HpThresholdPercent"] =
            profile.HpThreshold.ToString(CultureInfo.InvariantCulture);
        settings["AutoPotion.HpKey"] = profile.HpPotionKey ?? string.Empty;
        settings["AutoPotion.MpThresholdPercent"] =
            profile.MpThreshold.ToString(CultureInfo.InvariantCulture);
        settings["AutoPotion.MpKey"] = profile.MpPotionKey ?? string.Empty;
        settings["AutoPotion.SpThresholdPercent"] =
            profile.SpThreshold.ToString(CultureInfo.InvariantCulture);
        settings["AutoPotion.SpKey"] = profile.SpPotionKey ?? string.Empty;
        settings["AutoRespawn.Button"] = profile.AutoRespawnButton
            ?? AutoRespawnButton.Off.ToString();
        // Read from the button just written, so a missing name ("Off") or "Off" in any casing
        // gives "False"; any other name gives "True".
        settings["AutoRespawn.Enabled"] = (!string.Equals(
            settings["AutoRespawn.Button"], AutoRespawnButton.Off.ToString(),
            StringComparison.OrdinalIgnoreCase)).ToString();
        settings["AutoPartyInvite.Action"] = profile.PartyInviteAction
            ?? PartyInviteAction.Off.ToString();
        settings["CombatAwareness.TargetMonitorEnabled"] =
            profile.TargetMonitorEnabled.ToString();
        settings["CombatAwareness.AliveDetectorEnabled"] =
            profile.AliveDetectorEnabled.ToString();
        settings["CombatAwareness.EmergencyEnabled"] = profile.EmergencyEnabled.ToString();
        settings["CombatAwareness.EmergencyHpThresholdPercent"] =
            profile.EmergencyHpThreshold.ToString(CultureInfo.InvariantCulture);
        settings["CombatAwareness.EmergencyKey"] = profile.EmergencyKey ?? string.Empty;
    }

    /// <summary>
    /// Example: rules (" F1 ", 1500, active), ("F2", 3000, inactive) and (" ", 500, active) give
    /// "F1:1500, F2:3000:inactive"; blank keys are dropped and keys are trimmed.
    /// </summary>
    private static string FormatRules(IReadOnlyList<AutomationProfileRuleConfiguration> rules)
        => string.Join(", ", (rules ?? Array.Empty<AutomationProfileRuleConfiguration>())
            .Where(rule => !string.IsNullOrWhiteSpace(rule.Key))
            .Select(rule => rule.Key.Trim() + ":"
                + rule.IntervalMilliseconds.ToString(CultureInfo.InvariantCulture)
                + (rule.IsActive ? string.Empty : ":inactive")));

    private static string CreateUniqueProfileName(
        string requestedName,
        IReadOnlyCollection<AutomationProfileConfiguration> profiles)
    {
        // A blank name becomes "Imported", and any name is cut to 128 characters.
        var baseName = string.IsNullOrWhiteSpace(requestedName)
            ? "Imported"
            : requestedName.Trim();
        if (baseName.Length > MaximumNameLength)
            baseName = baseName[..MaximumNameLength];

        var candidate = baseName;
        var suffix = 2;
        // Example: with "Farm" and "farm (2)" already taken, "Farm" tries "Farm (2)", which
        // collides case-insensitively, and ends as "Farm (3)".
        while (profiles.Any(profile => string.Equals(
            profile.Name, candidate, StringComparison.OrdinalIgnoreCase)))
        {
            var suffixText = $" ({suffix++})";
            // The base is shortened so that base plus suffix stays within 128 characters, so a
            // 128-character base with " (2)" keeps 124 characters.
            var maximumBase = Math.Min(baseName.Length, MaximumNameLength - suffixText.Length);
            candidate = baseName[..maximumBase] + suffixText;
        }
        return candidate;
    }

    private static List<LegacyAutomationProfileConfiguration>? TryReadLegacyProfiles(string? json)
    {
        // A null result, whether from blank JSON or a JsonException, sends migration down the
        // single-settings path.
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            return JsonSerializer.Deserialize<List<LegacyAutomationProfileConfiguration>>(
                json, SerializerOptions);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static DocumentReadResult TryReadDocument(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return DocumentReadResult.Invalid;
        try
        {
            using var jsonDocument = JsonDocument.Parse(json);
            var root = jsonDocument.RootElement;
            // The version is read from the raw JSON before full deserialization, so a newer
            // document is recognised as newer rather than simply invalid; a missing or non-integer
            // version counts as Invalid.
            if (!root.TryGetProperty(nameof(AutomationProfilesDocument.SchemaVersion), out var version)
                || !version.TryGetInt32(out var schemaVersion))
                return DocumentReadResult.Invalid;
            if (schemaVersion > AutomationProfilesDocument.CurrentSchemaVersion)
                return DocumentReadResult.Future(schemaVersion);

            // Versions of 1 or below are fully deserialized, and anything other than 1 then fails
            // validation.
            var document = JsonSerializer.Deserialize<AutomationProfilesDocument>(json, SerializerOptions);
            return document is not null && TryNormalizeAndValidate(document, out _)
                ? DocumentReadResult.Supported(document)
                : DocumentReadResult.Invalid;
        }
        catch (JsonException)
        {
            return DocumentReadResult.Invalid;
        }
    }

    private static bool TryNormalizeAndValidate(
        AutomationProfilesDocument document,
        out string errorMessage)
    {
        if (document.SchemaVersion != AutomationProfilesDocument.CurrentSchemaVersion)
        {
            errorMessage = $"Unsupported profile schema version {document.SchemaVersion}.";
            return false;
        }
        if (document.Profiles is null || document.Profiles.Count == 0
            || document.Profiles.Count > MaximumProfileCount)
        {
            errorMessage = $"A profile document must contain between 1 and {MaximumProfileCount} profiles.";
            return false;
        }
        // Names are compared after trimming and case-insensitively, so "Farm" and " farm " count
        // as duplicates.
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var profile in document.Profiles)
        {
            if (profile is null || string.IsNullOrWhiteSpace(profile.Name)
                || profile.Name.Trim().Length > MaximumNameLength
                || !names.Add(profile.Name.Trim()))
            {
                errorMessage = "Profile names must be unique and non-empty.";
                return false;
            }
            profile.Name = profile.Name.Trim();
            // The 1024 limit is checked on the incoming count, before case-folding merges any
            // keys.
            if (profile.Settings is null || profile.Settings.Count > MaximumSettingCount)
            {
                errorMessage = $"A profile cannot contain more than {MaximumSettingCount} settings.";
                return false;
            }
            var validated = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var setting in profile.Settings)
            {
                if (!AutomationProfileStore.IsProfileSetting(setting.Key)
                    || setting.Key.Length > MaximumNameLength
                    || setting.Value is null || setting.Value.Length > MaximumSettingValueLength)
                {
                    errorMessage = $"Profile '{profile.Name}' contains an invalid setting.";
                    return false;
                }
                // Copying into an OrdinalIgnoreCase dictionary merges keys that differ only in
                // case, with the later one winning.
                validated[setting.Key] = setting.Value;
            }
            profile.Settings = validated;
        }
        // The active name matches case-insensitively and is then rewritten to the profile's stored
        // casing.
        var active = document.Profiles.FirstOrDefault(profile => string.Equals(
            profile.Name, document.ActiveProfileName, StringComparison.OrdinalIgnoreCase));
        if (active is null)
        {
            errorMessage = "The active profile does not exist in the document.";
            return false;
        }
        document.ActiveProfileName = active.Name;
        errorMessage = string.Empty;
        return true;
    }

    /// <summary>
    /// The returned document is an empty placeholder marked read-only, so no save path runs over
    /// the newer data.
    /// </summary>
    private static AutomationProfileLoadResult CreateFutureVersionResult(int schemaVersion)
        => new(
            AutomationProfilesDocument.CreateEmpty(),
            AutomationProfileLoadSource.FutureVersion,
            true,
            $"Profile schema version {schemaVersion} is newer than the supported version 1. Legacy settings remain available read-only.");

    /// <summary>スキーマ種別付きの読み込み結果。</summary>
    private sealed record DocumentReadResult(
        AutomationProfilesDocument? Document,
        bool IsSupported,
        bool IsFutureVersion,
        int SchemaVersion)
    {
        /// <summary>
        /// Invalid covers blank, malformed, version-less and failed-validation input; Future is the
        /// only result that carries a version without a document.
        /// </summary>
        public static DocumentReadResult Invalid { get; } = new(null, false, false, 0);
        public static DocumentReadResult Supported(AutomationProfilesDocument document)
            => new(document, true, false, document.SchemaVersion);
        public static DocumentReadResult Future(int schemaVersion)
            => new(null, false, true, schemaVersion);
    }
}
