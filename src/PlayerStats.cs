/*
 * Holds HP, MP and SP percentages, where null means not read.
 */
namespace GameAuto;

internal sealed record PlayerStats(
    decimal? HpPercent,
    decimal? MpPercent,
    decimal? SpPercent)
{
    public static PlayerStats Empty { get; } = new(null, null, null);
}
