/*
 * Rewrites an activation code into one uppercase form, accepting it with or without a
 * case-insensitive GAP prefix and hyphens after the prefix and after the fourth character.
 * "gap-ab12cd34" loses its prefix and hyphen and becomes "GAP-AB12-CD34"; any other length or a
 * non-ASCII character fails.
 */
namespace GameAuto;

internal static class ActivationCodeNormalizer
{
    internal static bool TryNormalize(string? input, out string normalizedCode)
    {
        normalizedCode = string.Empty;
        if (string.IsNullOrWhiteSpace(input))
        {
            return false;
        }

        var candidate = input.Trim();
        if (candidate.StartsWith("GAP", StringComparison.OrdinalIgnoreCase))
        {
            candidate = candidate[3..];
            if (candidate.StartsWith("-", StringComparison.Ordinal))
            {
                candidate = candidate[1..];
            }
        }

        if (candidate.Length == 9 && candidate[4] == '-')
        {
            candidate = candidate.Remove(4, 1);
        }

        if (candidate.Length != 8 || candidate.Any(character => !IsAsciiLetterOrDigit(character)))
        {
            return false;
        }

        candidate = candidate.ToUpperInvariant();
        normalizedCode = "GAP-" + candidate[..4] + "-" + candidate[4..];
        return true;
    }

    private static bool IsAsciiLetterOrDigit(char value)
    {
        return value is >= '0' and <= '9' or >= 'A' and <= 'Z' or >= 'a' and <= 'z';
    }
}
