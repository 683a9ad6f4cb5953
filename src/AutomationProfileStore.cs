/*
 * Keeps one process-wide copy of the profile document behind a single lock. The first call to
 * Initialize loads or migrates the document through the repository and caches the result. Later
 * list reads, list saves and active-profile setting writes all work on that cached result. Each
 * write builds a new document, passes it to the repository's save, and replaces the cache only
 * when that save reports success, so a failed save leaves memory unchanged. A read-only load
 * result blocks every write without raising an error, and setting calls made before Initialize
 * neither read nor change anything.
 */
using System.Collections.Generic;
using System.Linq;
namespace GameAuto;

/// <summary>後方互換のファサード。値の保存先は現在プロファイルだけを変更する。</summary>
internal static class AutomationProfileStore
{
    /// <summary>
    /// IsProfileSetting rejects any key starting with "Profiles.", so these four storage keys are
    /// never treated as profile settings or copied in from legacy settings.
    /// </summary>
    internal const string LegacyProfilesKey = "Profiles.Json";
    internal const string DocumentKey = "Profiles.Document.Json";
    internal const string BackupDocumentKey = "Profiles.Document.Backup.Json";
    internal const string PendingDocumentKey = "Profiles.Document.Pending.Json";

    private static readonly object SyncRoot = new();
    private static readonly AutomationProfileRepository Repository =
        new(new RegistryProfileDocumentStorage(), TimeProvider.System);

    /// <summary>
    /// Stays null until Initialize runs, and is replaced only after a successful save.
    /// </summary>
    private static AutomationProfileLoadResult? _loadResult;

    public static AutomationProfileLoadResult Initialize()
    {
        lock (SyncRoot)
        {
            // Loads only once; later calls return the cached result, even a read-only one.
            return _loadResult ??= Repository.LoadOrMigrate();
        }
    }

    public static List<AutomationProfileConfiguration> Load()
    {
        lock (SyncRoot)
        {
            // Returns clones so that callers can't change the cached document.
            return Initialize().Document.Profiles.Select(profile => profile.Clone()).ToList();
        }
    }

    public static void Save(IReadOnlyCollection<AutomationProfileConfiguration> profiles)
    {
        ArgumentNullException.ThrowIfNull(profiles);
        lock (SyncRoot)
        {
            var current = Initialize();
            // A read-only document makes Save a silent no-op.
            if (current.IsReadOnly) return;

            var clones = profiles.Select(profile => profile.Clone())
                .OrderBy(profile => profile.Name).ToList();
            // The current active name is kept if a profile still matches it case-insensitively;
            // otherwise the first name after sorting is used, or "Default" when the list is empty,
            // and an empty list then fails the repository's 1-to-50 profile check, so nothing is
            // saved.
            var activeName = clones.Any(profile => string.Equals(
                profile.Name, current.Document.ActiveProfileName, StringComparison.OrdinalIgnoreCase))
                ? current.Document.ActiveProfileName
                : clones.FirstOrDefault()?.Name ?? "Default";
            var next = new AutomationProfilesDocument
            {
                SchemaVersion = AutomationProfilesDocument.CurrentSchemaVersion,
                ActiveProfileName = activeName,
                CreatedUtc = current.Document.CreatedUtc,
                UpdatedUtc = current.Document.UpdatedUtc,
                MigrationSource = current.Document.MigrationSource,
                Profiles = clones
            };
            // TrySave trims names, sets the active name to the stored casing and stamps UpdatedUtc
            // on next itself, so the cached object matches what was written.
            if (Repository.TrySave(next, out _))
            {
                _loadResult = new AutomationProfileLoadResult(
                    next, AutomationProfileLoadSource.Primary, false, string.Empty);
            }
        }
    }

    internal static bool IsProfileSetting(string? name)
        => !string.IsNullOrWhiteSpace(name)
            && !name.StartsWith("Profiles.", StringComparison.OrdinalIgnoreCase);

    internal static bool TryGetActiveSetting(string name, out string value)
    {
        value = string.Empty;
        if (!IsProfileSetting(name)) return false;
        lock (SyncRoot)
        {
            // Before Initialize runs there is no cached result, so the lookup reports false rather
            // than loading.
            var loaded = _loadResult;
            if (loaded is null || loaded.IsReadOnly) return false;
            var profile = loaded.Document.GetActiveProfile();
            return profile is not null && profile.Settings.TryGetValue(name, out value!);
        }
    }

    internal static void SetActiveSetting(string name, string value)
        => SetActiveSettings(new Dictionary<string, string>(
            StringComparer.OrdinalIgnoreCase) { [name] = value });

    internal static void SetActiveSettings(IReadOnlyDictionary<string, string> settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        if (settings.Count == 0) return;
        lock (SyncRoot)
        {
            var loaded = _loadResult;
            if (loaded is null || loaded.IsReadOnly) return;
            // The change is made on a clone, so a failed save leaves the cached document as it
            // was.
            var next = loaded.Document.Clone();
            var profile = next.GetActiveProfile();
            if (profile is null) return;
            var changed = false;
            foreach (var (name, value) in settings)
            {
                // Reserved "Profiles." keys and values that are already equal by ordinal
                // comparison are skipped.
                if (!IsProfileSetting(name)
                    || (profile.Settings.TryGetValue(name, out var previous)
                        && string.Equals(previous, value, StringComparison.Ordinal))) continue;

                profile.Settings[name] = value;
                changed = true;
            }
            // 同じ値を保存する通常UIイベントではレジストリを書き換えない。
            if (changed && Repository.TrySave(next, out _))
            {
                _loadResult = new AutomationProfileLoadResult(
                    next, AutomationProfileLoadSource.Primary, false, string.Empty);
            }
        }
    }
}
