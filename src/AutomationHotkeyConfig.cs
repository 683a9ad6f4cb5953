/*
 * Stores the global start/stop hotkey as a key name under KeyName and reads it back. Only F1 to
 * F12 are accepted, and anything else falls back to DefaultKey on both load and save.
 */
namespace GameAuto;
using System.Windows.Forms;

internal static class AutomationHotkeyConfig
{
    internal const string KeyName = "Automation.StartStopHotkey";
    internal static readonly Keys DefaultKey = Keys.F8;
    /// <summary>
    /// Builds F1 through F12 from the twelve consecutive Keys values starting at F1.
    /// </summary>
    internal static IReadOnlyList<Keys> SupportedKeys { get; } = Enumerable.Range((int)Keys.F1, 12)
        .Select(value => (Keys)value)
        .ToArray();

    internal static Keys Load() => FromStoredValue(UserConfigurationStore.GetString(KeyName, DefaultKey.ToString()));

    internal static Keys FromStoredValue(string? stored) =>
        Enum.TryParse(stored, ignoreCase: true, out Keys key) && SupportedKeys.Contains(key)
            ? key
            : DefaultKey;

    internal static void Save(Keys key)
    {
        Keys stored = SupportedKeys.Contains(key) ? key : DefaultKey;
        UserConfigurationStore.SetString(KeyName, stored.ToString());
    }
}
