/*
 * The profile document's recovery paths, the store's save rules and the settings lookup order.
 */
using System.Globalization;

namespace GameAuto.Tests;

/// <summary>
/// Each test builds its own in-memory storage and a fresh repository, except the last two, which go
/// through the shared AutomationProfileStore and UserConfigurationStore. Those two use
/// Guid-suffixed names so that earlier runs leave no matching profile or setting behind.
/// </summary>
public sealed class ProfileTests
{
    /// <summary>
    /// In-memory document storage. Keys compare case-insensitively, a key that was never written
    /// reads as an empty string, and every write succeeds.
    /// </summary>
    private sealed class MemoryStorage : IAutomationProfileDocumentStorage
    {
        public Dictionary<string, string> Values { get; } = new(StringComparer.OrdinalIgnoreCase);

        public string Read(string name) => Values.TryGetValue(name, out var value) ? value : string.Empty;

        public bool Write(string name, string value)
        {
            Values[name] = value;
            return true;
        }

        /// <summary>
        /// Every stored key is also returned as a legacy setting, document keys included. This is
        /// how a plain key such as AutoPotion.HpKey or Custom.Key reaches the migration tests.
        /// </summary>
        public IReadOnlyDictionary<string, string> ReadLegacySettings() => Values;
    }

    /// <summary>
    /// Builds the document JSON by plain concatenation, with no escaping, so names must be plain
    /// text; each profile gets an empty Settings object. For example, Document("A", 1, "A") gives
    /// {"SchemaVersion":1,"ActiveProfileName":"A","Profiles":[{"Name":"A","Settings":{}}]}.
    /// </summary>
    private static string Document(string activeName, int schemaVersion = 1, params string[] names)
        => "{\"SchemaVersion\":" + schemaVersion + ",\"ActiveProfileName\":\"" + activeName + "\",\"Profiles\":["
            + string.Join(",", names.Select(name => "{\"Name\":\"" + name + "\",\"Settings\":{}}")) + "]}";

    /// <summary>
    /// A new repository is made for every load over the same storage, so each load sees whatever
    /// the previous load wrote back.
    /// </summary>
    private static AutomationProfileLoadResult Load(MemoryStorage storage)
        => new AutomationProfileRepository(storage, TimeProvider.System).LoadOrMigrate();

    [Fact]
    public void Repository_recovers_pending_then_primary_then_backup()
    {
        var storage = new MemoryStorage();
        storage.Values[AutomationProfileStore.DocumentKey] = Document("A", 1, "A");
        // Both a primary (active "A") and a pending copy (active "B") are present, so the test can
        // tell which one the load took.
        storage.Values[AutomationProfileStore.PendingDocumentKey] = Document("B", 1, "B");
        var pending = Load(storage);
        Assert.Equal(AutomationProfileLoadSource.PendingRecovery, pending.Source);
        Assert.Equal("B", pending.Document.ActiveProfileName);
        // After recovery the pending slot is emptied and the old primary is kept as the backup.
        Assert.Equal(string.Empty, storage.Values[AutomationProfileStore.PendingDocumentKey]);
        Assert.Contains("\"A\"", storage.Values[AutomationProfileStore.BackupDocumentKey]);

        // With the pending slot now empty, the next load takes the primary.
        Assert.Equal(AutomationProfileLoadSource.Primary, Load(storage).Source);

        // A primary that doesn't parse must be replaced by the backup, which is copied back into
        // the primary slot and stays writable.
        storage.Values[AutomationProfileStore.DocumentKey] = "{broken";
        var backup = Load(storage);
        Assert.Equal(AutomationProfileLoadSource.Backup, backup.Source);
        Assert.False(backup.IsReadOnly);
        Assert.Equal(storage.Values[AutomationProfileStore.BackupDocumentKey], storage.Values[AutomationProfileStore.DocumentKey]);
    }

    [Fact]
    public void Repository_migrates_legacy_profiles_and_single_settings()
    {
        var storage = new MemoryStorage();
        storage.Values["Custom.Key"] = "F5";
        // Both legacy profiles are named "Farm"; the second has a null AutoRespawnButton.
        storage.Values[AutomationProfileStore.LegacyProfilesKey] =
            """[{"Name":"Farm","AttackKey":"A","AutoRespawnButton":"Leader"},{"Name":"Farm","AutoRespawnButton":null}]""";
        var legacy = Load(storage);
        Assert.Equal(AutomationProfileLoadSource.LegacyProfiles, legacy.Source);
        // The duplicate name gets the suffix " (2)", and the old AttackKey field lands under
        // AutoSkill.AttackKey.
        Assert.Equal(new[] { "Farm", "Farm (2)" }, legacy.Document.Profiles.Select(profile => profile.Name));
        Assert.Equal("A", legacy.Document.Profiles[0].Settings["AutoSkill.AttackKey"]);
        Assert.Equal("F5", legacy.Document.Profiles[1].Settings["Custom.Key"]);
        // A set AutoRespawnButton becomes AutoRespawn.Enabled "True" and a null one becomes
        // "False".
        Assert.Equal(["True", "False"], legacy.Document.Profiles.Select(profile => profile.Settings["AutoRespawn.Enabled"]));

        var single = new MemoryStorage();
        // Only a known single setting exists and there is no legacy profiles key, so the
        // single-settings migration is expected; empty storage falls back to Defaulted.
        single.Values["AutoPotion.HpKey"] = "F5";
        var migrated = Load(single);
        Assert.Equal(AutomationProfileLoadSource.LegacySingleSettings, migrated.Source);
        Assert.Equal("F5", migrated.Document.GetActiveProfile()!.Settings["AutoPotion.HpKey"]);
        Assert.Equal(AutomationProfileLoadSource.Defaulted, Load(new MemoryStorage()).Source);
    }

    [Fact]
    public void Repository_reads_a_newer_schema_read_only_and_writes_nothing()
    {
        var storage = new MemoryStorage();
        // Schema version 2 is newer than what the repository writes, so the load must return the
        // document read-only and leave the stored text byte for byte.
        var newer = Document("A", 2, "A");
        storage.Values[AutomationProfileStore.DocumentKey] = newer;
        var result = Load(storage);
        Assert.True(result.IsReadOnly);
        Assert.Equal(AutomationProfileLoadSource.FutureVersion, result.Source);
        Assert.Equal(newer, storage.Values[AutomationProfileStore.DocumentKey]);

        // A version-1 pending copy left over is not committed over the newer primary either.
        storage.Values[AutomationProfileStore.PendingDocumentKey] = Document("B", 1, "B");
        Assert.Equal(AutomationProfileLoadSource.FutureVersion, Load(storage).Source);
        Assert.Equal(newer, storage.Values[AutomationProfileStore.DocumentKey]);
    }

    [Fact]
    public void Store_save_keeps_the_active_profile_and_refuses_an_empty_list()
    {
        // The first Initialize loads the store; the second returns the document whose active
        // profile name is the reference for after the save.
        AutomationProfileStore.Initialize();
        var activeName = AutomationProfileStore.Initialize().Document.ActiveProfileName;
        UserConfigurationStore.SetString("Tests.ActiveMarker", "kept");
        var profiles = AutomationProfileStore.Load();
        // A Guid-based name keeps the added profile distinct from any profile left by earlier
        // runs.
        profiles.Add(new AutomationProfileConfiguration { Name = "Aaa " + Guid.NewGuid().ToString("N") });
        AutomationProfileStore.Save(profiles);

        Assert.Equal(activeName, AutomationProfileStore.Initialize().Document.ActiveProfileName);
        // The save must keep the settings already held by the active profile, which the marker
        // written just before it checks.
        Assert.Equal("kept", UserConfigurationStore.GetString("Tests.ActiveMarker", "default"));

        // Saving an empty list must be refused, so the count from before is still read back.
        AutomationProfileStore.Save([]);
        Assert.Equal(profiles.Count, AutomationProfileStore.Load().Count);
    }

    [Fact]
    public void Settings_read_profile_then_raw_then_default_in_the_invariant_culture_and_defer_together()
    {
        AutomationProfileStore.Initialize();
        // A Guid-based name has no value in the profile or in raw storage, so the default 7 is
        // returned.
        var name = "Tests.Lookup." + Guid.NewGuid().ToString("N");
        Assert.Equal(7, UserConfigurationStore.GetInt(name, 7));
        // The raw write is found when the active profile has no value for the name.
        Assert.True(UserConfigurationStore.TrySetRawString(name, "8"));
        Assert.Equal(8, UserConfigurationStore.GetInt(name, 7));

        var culture = CultureInfo.CurrentCulture;
        // de-DE writes the decimal separator as a comma, so a culture-bound write would store
        // "9,5" where the later assertion expects "9.5".
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            UserConfigurationStore.SetDecimal(name, 9.5m);
            Assert.Equal(9.5m, UserConfigurationStore.GetDecimal(name, 0m));
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }

        Assert.Equal("9.5", UserConfigurationStore.GetString(name, string.Empty));
        // The decimal went to the profile and not to raw storage, which still holds "8". GetString
        // returned "9.5", so a profile value is read before the raw one.
        Assert.Equal("8", UserConfigurationStore.GetRawString(name, string.Empty));

        // Deferred writes read back at once and reach the profile together when the scope ends.
        using (UserConfigurationStore.DeferWrites())
        {
            UserConfigurationStore.SetInt(name, 10);
            // Inside the deferred scope the new value is read back at once, while the active
            // profile still holds the earlier "9.5".
            Assert.Equal(10, UserConfigurationStore.GetInt(name, 0));
            Assert.True(AutomationProfileStore.TryGetActiveSetting(name, out var saved) && saved == "9.5");
        }

        // Disposing the scope writes the deferred value into the active profile.
        Assert.True(AutomationProfileStore.TryGetActiveSetting(name, out var flushed) && flushed == "10");
    }
}
