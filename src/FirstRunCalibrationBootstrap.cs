/*
 * Decides whether the first-run calibration step should run, picks a shared calibration for the
 * current client size, and records that the step is done. IsEligible and MarkCompleted share
 * CompletedKey, so after MarkCompleted the step is no longer eligible. The read and write
 * delegates default to UserConfigurationStore when none is passed.
 */
using System.Drawing;

namespace GameAuto;

internal static class FirstRunCalibrationBootstrap
{
    internal const string CompletedKey = "CalibrationLibrary.FirstRunBootstrapCompleted";

    internal static bool IsEligible(
        CombatAwarenessConfig combat,
        AutoRespawnConfig respawn,
        AutoPartyInviteConfig partyInvite,
        Func<string, string, string>? read = null)
    {
        ArgumentNullException.ThrowIfNull(combat);
        ArgumentNullException.ThrowIfNull(respawn);
        ArgumentNullException.ThrowIfNull(partyInvite);
        read ??= UserConfigurationStore.GetRawString;
        // Eligible only when the stored flag is not a parsable true and none of the three configs
        // has a positive calibration width or height. An unparsable stored value counts as not
        // completed.
        return !(bool.TryParse(read(CompletedKey, bool.FalseString), out bool completed) && completed) &&
               combat.CalibrationClientWidth <= 0 && combat.CalibrationClientHeight <= 0 &&
               respawn.CalibrationClientWidth <= 0 && respawn.CalibrationClientHeight <= 0 &&
               partyInvite.CalibrationClientWidth <= 0 && partyInvite.CalibrationClientHeight <= 0;
    }

    /// <summary>
    /// Keeps only entries whose source size exactly equals targetSize. When a process name is
    /// given, the normalized names must also match, ignoring case; an empty normalized name
    /// disables this filter. Ordering prefers the newest entry, then rating, then up-votes, then
    /// ordinal Id as a stable tie-break; the default is returned when nothing matches.
    /// </summary>
    internal static CalibrationLibrarySummary? SelectBest(
        IEnumerable<CalibrationLibrarySummary> calibrations,
        Size targetSize,
        string? processName = null)
    {
        ArgumentNullException.ThrowIfNull(calibrations);
        string normalizedProcessName = CalibrationLibraryContract.NormalizeProcessName(processName);
        return calibrations
            .Where(item =>
                item.SourceClientWidth == targetSize.Width &&
                item.SourceClientHeight == targetSize.Height &&
                (normalizedProcessName.Length == 0 ||
                 string.Equals(CalibrationLibraryContract.NormalizeProcessName(item.ProcessName), normalizedProcessName, StringComparison.OrdinalIgnoreCase)))
            .OrderByDescending(item => item.CreatedAt)
            .ThenByDescending(item => item.RatingScore)
            .ThenByDescending(item => item.UpVotes)
            .ThenBy(item => item.Id, StringComparer.Ordinal)
            .FirstOrDefault();
    }

    internal static void MarkCompleted(Action<string, string>? write = null)
    {
        write ??= static (key, value) => UserConfigurationStore.TrySetRawString(key, value);
        write(CompletedKey, bool.TrueString);
    }
}
