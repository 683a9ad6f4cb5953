/*
 * Reads HP, MP and SP percentages from a name=value text file. Blank lines, lines starting with
 * '#', lines without a name before '=' and unparsable values are skipped. Values may be plain
 * numbers or current/maximum fractions, and all are clamped to 0–100. Names are case-insensitive,
 * a later duplicate overwrites an earlier one, and a missing stat comes back as null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace GameAuto;

internal static class PlayerStatsReader
{
    public static PlayerStats Read(string filePath)
    {
        if (!File.Exists(filePath))
        {
            throw new FileNotFoundException("The player stats file was not found.", filePath);
        }

        var values = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
        foreach (var rawLine in File.ReadAllLines(filePath))
        {
            var line = rawLine.Trim();
            if (line.Length == 0 || line.StartsWith('#'))
            {
                continue;
            }

            var separator = line.IndexOf('=');
            if (separator <= 0)
            {
                continue;
            }

            var name = line[..separator].Trim();
            var valuePortion = line[(separator + 1)..].Trim();
            if (TryParsePercent(valuePortion, out var percent))
            {
                // Clamping means "120%" is stored as 100 and "-5" as 0.
                values[name] = Math.Clamp(percent, 0m, 100m);
            }
        }

        return new PlayerStats(
            ReadStat(values, "HP", "Health"),
            ReadStat(values, "MP", "Mana"),
            ReadStat(values, "SP", "Stamina"));
    }

    private static decimal? ReadStat(Dictionary<string, decimal> values, string abbreviation, string fullName)
    {
        // When both the abbreviation and the full name appear, the abbreviation wins.
        return values.TryGetValue(abbreviation, out var value) ||
            values.TryGetValue(fullName, out value)
                ? value
                : null;
    }

    private static bool TryParsePercent(string value, out decimal percent)
    {
        percent = 0;
        // A trailing '%' is removed, so "75%" and "75" read the same.
        var trimmed = value.Trim().TrimEnd('%').Trim();
        var fractionSeparator = trimmed.IndexOf('/');
        // Example: "450/600" gives 450 / 600 × 100 = 75. A zero or negative maximum is rejected,
        // and a leading '/' falls through to a plain parse.
        if (fractionSeparator > 0)
        {
            var currentText = trimmed[..fractionSeparator].Trim();
            var maximumText = trimmed[(fractionSeparator + 1)..].Trim();
            if (decimal.TryParse(currentText, NumberStyles.Number, CultureInfo.InvariantCulture, out var current) &&
                decimal.TryParse(maximumText, NumberStyles.Number, CultureInfo.InvariantCulture, out var maximum) &&
                maximum > 0)
            {
                percent = current / maximum * 100m;
                return true;
            }

            return false;
        }

        // The invariant culture means '.' is the decimal point, and NumberStyles.Number also
        // accepts thousands separators and a sign.
        return decimal.TryParse(
            trimmed,
            NumberStyles.Number,
            CultureInfo.InvariantCulture,
            out percent);
    }
}
