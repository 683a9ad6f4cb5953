/*
 * Chooses at most one potion per check: HP first, then MP, then SP, each when its rule is on, its
 * reading is a valid percent at or below the threshold, and its own cooldown has passed. A choice
 * is only a proposal; the cooldown starts when the caller reports the key as sent.
 */
namespace GameAuto;

internal enum PotionResource
{
    Hp,
    Mp,
    Sp,
}

/// <summary>DecidedAt is the moment the use counts from once the key is sent.</summary>
internal sealed record PotionDecision(
    PotionResource Resource,
    PotionRule Rule,
    decimal? ObservedPercent,
    DateTimeOffset DecidedAt);

internal sealed class PotionCoordinator
{
    private readonly Dictionary<PotionResource, DateTimeOffset> _lastUse = [];

    public PotionDecision? Evaluate(AutoPotionConfig config, PlayerStats stats, DateTimeOffset now)
    {
        if (!config.Enabled)
        {
            return null;
        }

        (PotionResource Resource, PotionRule Rule, decimal? Percent)[] candidates =
        [
            (PotionResource.Hp, config.Hp, stats.HpPercent),
            (PotionResource.Mp, config.Mp, stats.MpPercent),
            (PotionResource.Sp, config.Sp, stats.SpPercent),
        ];
        foreach (var (resource, rule, percent) in candidates)
        {
            if (ShouldUsePotion(rule, percent, now, config.CooldownMilliseconds, LastUse(resource)))
            {
                return new PotionDecision(resource, rule, percent, now);
            }
        }

        return null;
    }

    public void MarkDispatched(PotionDecision decision) => _lastUse[decision.Resource] = decision.DecidedAt;

    /// <summary>
    /// Until an HP potion has had its cooldown to work, the loop holds back the emergency escape;
    /// null when no HP potion can be or was sent.
    /// </summary>
    public DateTimeOffset? GetHpResponseDeadline(AutoPotionConfig config)
    {
        if (!config.Enabled || !config.Hp.Enabled || config.Hp.Key == Keys.None ||
            !_lastUse.TryGetValue(PotionResource.Hp, out var lastUse))
        {
            return null;
        }

        return lastUse.AddMilliseconds(config.CooldownMilliseconds);
    }

    public void Reset() => _lastUse.Clear();

    public static bool IsValidPercent(decimal? percent) => percent is >= 0m and <= 100m;

    /// <summary>MinValue means never used, so a first potion is never cooling down.</summary>
    public static bool IsCoolingDown(DateTimeOffset now, int cooldownMilliseconds, DateTimeOffset lastUse) =>
        lastUse != DateTimeOffset.MinValue && now - lastUse < TimeSpan.FromMilliseconds(cooldownMilliseconds);

    /// <summary>Inclusive, like the emergency threshold: at exactly 50 % a 50 % rule fires.</summary>
    public static bool ShouldUsePotion(
        PotionRule rule,
        decimal? statPercent,
        DateTimeOffset now,
        int cooldownMilliseconds,
        DateTimeOffset lastUse) =>
        rule.Enabled &&
        rule.Key != Keys.None &&
        IsValidPercent(statPercent) &&
        statPercent <= rule.ThresholdPercent &&
        !IsCoolingDown(now, cooldownMilliseconds, lastUse);

    private DateTimeOffset LastUse(PotionResource resource) =>
        _lastUse.TryGetValue(resource, out var lastUse) ? lastUse : DateTimeOffset.MinValue;
}
