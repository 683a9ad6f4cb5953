/*
 * Maps the combat, party-invite and respawn settings into a flat, read-only list of shared regions
 * with fixed ids. Optional ratings are copied onto the matching regions; all other values come
 * straight from the configuration.
 */
namespace GameAuto;

/// <summary>Static mapper from already-parsed runtime configuration to logical shared regions.</summary>
internal static class CalibrationRegionSnapshotFactory
{
    internal static IReadOnlyList<SharedCalibrationRegion> Create(
        CombatAwarenessConfig combat,
        AutoPartyInviteConfig partyInvite,
        AutoRespawnConfig respawn,
        IReadOnlyDictionary<string, decimal>? ratings = null)
    {
        // The order is fixed: four gauges and the attack button, then seven party member gauges,
        // then party and respawn regions, 20 entries in all.
        List<SharedCalibrationRegion> regions =
        [
            Gauge("player_hp", combat.PlayerHpGauge),
            Gauge("player_mp", combat.PlayerMpGauge),
            Gauge("player_sp", combat.PlayerSpGauge),
            Gauge("target_hp", combat.TargetHpGauge),
            Region("attack_button", combat.AttackButton)
        ];
        // Exactly seven gauges are read, so PartyMemberHpGauges must hold at least seven entries;
        // member numbers in the ids start at 1.
        for (int index = 0; index < CombatAwarenessConfig.MaximumPartyMembers; index++)
        {
            regions.Add(Gauge(SharedCalibrationRegionCatalog.PartyMemberHp(index + 1), combat.PartyMemberHpGauges[index]));
        }

        // Only the respawn window also carries the visual detection settings, converted by
        // FromConfig.
        regions.AddRange(
        [
            Region("party_indicator", combat.PartyIndicator),
            Party("party_invitation_marker", partyInvite.InvitationPresence),
            Party("party_accept", partyInvite.ApproveButton),
            Party("party_reject", partyInvite.DeclineButton),
            Region("respawn_window", respawn.RespawnWindow) with
            {
                RespawnVisualDetection = SharedRespawnVisualDetection.FromConfig(respawn.VisualDetection)
            },
            Region("respawn_in_party", respawn.RespawnInPartyButton),
            Region("leader", respawn.LeaderButton),
            Region("respawn_not_in_party", respawn.RespawnNotInPartyButton)
        ]);

        // Ratings are clamped to 0..100 and rounded to two places; regions without a rating keep
        // their default. Example: 104.3 becomes 100 and 72.345 becomes 72.35.
        if (ratings != null)
        {
            for (int index = 0; index < regions.Count; index++)
            {
                if (ratings.TryGetValue(regions[index].Id, out decimal rating))
                {
                    regions[index] = regions[index] with
                    {
                        AccuracyRating = Math.Round(Math.Clamp(rating, 0m, 100m), 2, MidpointRounding.AwayFromZero)
                    };
                }
            }
        }

        // Wrapped as read-only so callers cannot add or remove regions.
        return regions.AsReadOnly();
    }

    /// <summary>
    /// Gauges also carry MinimumPercent and DetectionMode; Region and Party copy only the geometry,
    /// anchor and color fields.
    /// </summary>
    private static SharedCalibrationRegion Gauge(string id, ScreenGaugeConfig gauge)
    {
        return new SharedCalibrationRegion
        {
            Id = id,
            X = gauge.X,
            Y = gauge.Y,
            Width = gauge.Width,
            Height = gauge.Height,
            Anchor = gauge.Anchor,
            Color = gauge.Color,
            ColorTolerancePercent = gauge.ColorTolerancePercent,
            MinimumPercent = gauge.MinimumPercent,
            DetectionMode = gauge.DetectionMode
        };
    }

    private static SharedCalibrationRegion Region(string id, ScreenRegionConfig region)
    {
        return new SharedCalibrationRegion
        {
            Id = id,
            X = region.X,
            Y = region.Y,
            Width = region.Width,
            Height = region.Height,
            Anchor = region.Anchor,
            Color = region.Color,
            ColorTolerancePercent = region.ColorTolerancePercent
        };
    }

    private static SharedCalibrationRegion Party(string id, PartyInviteButtonRegion region)
    {
        return new SharedCalibrationRegion
        {
            Id = id,
            X = region.X,
            Y = region.Y,
            Width = region.Width,
            Height = region.Height,
            Anchor = region.Anchor,
            Color = region.Color,
            ColorTolerancePercent = region.ColorTolerancePercent
        };
    }
}
