/*
 * Where the profile repository keeps its documents, and where a loaded document came from. The
 * source names are stored in the document's MigrationSource, so they are part of its format.
 */
namespace GameAuto;

internal interface IAutomationProfileDocumentStorage
{
    /// <summary>A missing name reads as an empty string.</summary>
    string Read(string name);

    bool Write(string name, string value);

    IReadOnlyDictionary<string, string> ReadLegacySettings();
}

internal enum AutomationProfileLoadSource
{
    Primary,
    Backup,
    PendingRecovery,
    LegacyProfiles,
    LegacySingleSettings,
    Defaulted,
    FutureVersion,
}
