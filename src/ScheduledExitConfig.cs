/*
 * Loads and saves the scheduled-exit settings as three keys in UserConfigurationStore. The time is
 * stored as round-trip "O" text so its offset survives, and a missing or unreadable time falls
 * back to the caller's default or an hour from now.
 */
using System.Globalization;

namespace GameAuto;

// Persists the first-class schedule without collapsing its instant or timezone
// information. This keeps local DateTimePicker input separate from saved state.
internal sealed record ScheduledExitConfig(
    bool Enabled,
    DateTimeOffset ScheduledTime,
    bool ShutdownComputer)
{
    internal const string EnabledKey = "ScheduledExit.Enabled";
    internal const string ScheduledTimeKey = "ScheduledExit.ScheduledTime";
    internal const string ShutdownComputerKey = "ScheduledExit.ShutdownComputer";

    public static ScheduledExitConfig Load(DateTimeOffset? defaultTime = null)
    {
        // The fallback is computed at each load, so every load without a saved time gives a fresh
        // time one hour ahead.
        var fallback = defaultTime ?? DateTimeOffset.Now.AddHours(1);
        var scheduledTime = UserConfigurationStore.GetString(ScheduledTimeKey, string.Empty);
        return new ScheduledExitConfig(
            UserConfigurationStore.GetBool(EnabledKey, false),
            ParseScheduledTime(scheduledTime, fallback),
            UserConfigurationStore.GetBool(ShutdownComputerKey, false));
    }

    public void Save()
    {
        UserConfigurationStore.SetBool(EnabledKey, Enabled);
        UserConfigurationStore.SetString(ScheduledTimeKey, ScheduledTime.ToString("O", CultureInfo.InvariantCulture));
        UserConfigurationStore.SetBool(ShutdownComputerKey, ShutdownComputer);
    }

    internal static DateTimeOffset ParseScheduledTime(string? value, DateTimeOffset fallback)
    {
        // Only the exact round-trip format that Save writes is accepted; null, empty or any other
        // text yields the fallback.
        return DateTimeOffset.TryParseExact(value, "O", CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var parsed)
            ? parsed
            : fallback;
    }

    // An unspecified DateTimePicker value is the user's wall-clock time; it
    // must not inherit whatever Kind stale configuration left in this app.
    internal static DateTimeOffset FromLocalDateTime(DateTime value) =>
        new(DateTime.SpecifyKind(value, DateTimeKind.Local));
}
