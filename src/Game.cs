/*
 * Two immutable records hold per-key timing settings; being records, rules with equal values
 * compare equal, and omitted arguments take the declared defaults.
 */
using System.Windows.Forms;

namespace GameAuto;

internal sealed record BuffRule(Keys Key, int DurationMilliseconds, bool IsActive = true, int CastDelayMilliseconds = 1500, int Priority = 10);

internal sealed record SkillRule(Keys Key, int IntervalMilliseconds, bool IsActive = true, decimal HpThresholdPercent = 100m, int CastDelayMilliseconds = 1500, int Priority = 10);
