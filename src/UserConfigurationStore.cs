/*
 * Keeps every setting under HKCU\Software\GameAuto (Mono keeps that key in a file). The raw calls
 * read and write the key directly. The typed getters read the active profile first, then the raw
 * value, then the default; the typed setters write the active profile only, so a read-only profile
 * document is never bypassed. Numbers use the invariant culture and booleans "True"/"False".
 * Inside a DeferWrites scope the typed writes of this thread are collected and handed to the
 * profile store as one save, since each save rewrites the whole profile document.
 */
using System.Globalization;
using Microsoft.Win32;

namespace GameAuto;

internal static class UserConfigurationStore
{
    private const string KeyPath = @"Software\GameAuto";

    [ThreadStatic]
    private static Dictionary<string, string>? _deferredWrites;

    public static string GetString(string name, string defaultValue)
    {
        // A stored empty string is a value (a disabled potion key), not a missing one.
        if (_deferredWrites?.TryGetValue(name, out var value) == true
            || AutomationProfileStore.TryGetActiveSetting(name, out value))
        {
            return value;
        }

        return TryGetRaw(name, out value) ? value : defaultValue;
    }

    public static bool GetBool(string name, bool defaultValue)
        => bool.TryParse(GetString(name, string.Empty).Trim(), out var value) ? value : defaultValue;

    public static int GetInt(string name, int defaultValue)
        => int.TryParse(GetString(name, string.Empty).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)
            ? value
            : defaultValue;

    public static decimal GetDecimal(string name, decimal defaultValue)
        => decimal.TryParse(GetString(name, string.Empty).Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out var value)
            ? value
            : defaultValue;

    public static void SetString(string name, string value)
    {
        if (_deferredWrites is not null)
        {
            _deferredWrites[name] = value;
        }
        else
        {
            AutomationProfileStore.SetActiveSetting(name, value);
        }
    }

    /// <summary>Until the scope ends, this thread's typed writes are saved together.</summary>
    public static IDisposable DeferWrites()
    {
        _deferredWrites = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        return new DeferredWrites();
    }

    public static void SetBool(string name, bool value) => SetString(name, value.ToString());

    public static void SetInt(string name, int value) => SetString(name, value.ToString(CultureInfo.InvariantCulture));

    public static void SetDecimal(string name, decimal value) => SetString(name, value.ToString(CultureInfo.InvariantCulture));

    public static string GetRawString(string name, string defaultValue)
        => TryGetRaw(name, out var value) ? value : defaultValue;

    /// <summary>Never throws: the profile repository checks each write by reading it back.</summary>
    public static bool TrySetRawString(string name, string value)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(KeyPath);
            key.SetValue(name, value, RegistryValueKind.String);
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or System.Security.SecurityException or ArgumentException)
        {
            return false;
        }
    }

    public static IReadOnlyDictionary<string, string> GetRawValues()
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(KeyPath);
            foreach (var name in key?.GetValueNames() ?? [])
            {
                if (TryGetRaw(name, out var value))
                {
                    values[name] = value;
                }
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or System.Security.SecurityException)
        {
            // An unreadable key migrates as if it were empty.
        }

        return values;
    }

    private static bool TryGetRaw(string name, out string value)
    {
        value = string.Empty;
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(KeyPath);
            var raw = key?.GetValue(name);
            if (raw is null)
            {
                return false;
            }

            // Older settings may be DWORD or QWORD values.
            value = Convert.ToString(raw, CultureInfo.InvariantCulture) ?? string.Empty;
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or System.Security.SecurityException)
        {
            return false;
        }
    }

    private sealed class DeferredWrites : IDisposable
    {
        public void Dispose()
        {
            var writes = _deferredWrites;
            _deferredWrites = null;
            if (writes is not null)
            {
                AutomationProfileStore.SetActiveSettings(writes);
            }
        }
    }
}
