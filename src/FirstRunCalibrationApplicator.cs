/*
 * Writes a shared calibration document into the three local configs. Regions are validated and
 * rescaled from the document's source client size to targetSize, and each known region id replaces
 * the matching field. The configs are loaded first, so fields without a region keep their values.
 * Each config is saved, stamped with targetSize, only if at least one of its regions arrived. The
 * return value counts every region after validation, including ids that are not recognised.
 */
using System.Drawing;
using System.Linq;

namespace GameAuto;

internal static class FirstRunCalibrationApplicator
{
    internal static int Apply(CalibrationLibraryDocument document, Size targetSize)
    {
        ArgumentNullException.ThrowIfNull(document);
        // Validation and scaling happen before any config is loaded or saved.
        var regions = CalibrationLibraryContract.ValidateAndScale(
            document.SchemaVersion,
            new Size(document.SourceClientWidth, document.SourceClientHeight),
            targetSize,
            document.Regions);
        var combat = CombatAwarenessConfig.Load();
        var respawn = AutoRespawnConfig.Load();
        var invite = AutoPartyInviteConfig.Load();
        ScreenGaugeConfig playerHp = combat.PlayerHpGauge;
        ScreenGaugeConfig playerMp = combat.PlayerMpGauge;
        ScreenGaugeConfig playerSp = combat.PlayerSpGauge;
        ScreenGaugeConfig targetHp = combat.TargetHpGauge;
        ScreenRegionConfig attack = combat.AttackButton;
        ScreenRegionConfig indicator = combat.PartyIndicator;
        // Copied to an array so single member gauges can be replaced by index.
        var members = combat.PartyMemberHpGauges.ToArray();
        PartyInviteButtonRegion accept = invite.ApproveButton;
        PartyInviteButtonRegion reject = invite.DeclineButton;
        PartyInviteButtonRegion invitationPresence = invite.InvitationPresence;
        ScreenRegionConfig window = respawn.RespawnWindow;
        ScreenRegionConfig inParty = respawn.RespawnInPartyButton;
        ScreenRegionConfig leader = respawn.LeaderButton;
        ScreenRegionConfig notInParty = respawn.RespawnNotInPartyButton;
        var detection = respawn.VisualDetection;
        bool combatChanged = false;
        bool inviteChanged = false;
        bool respawnChanged = false;
        // A later region with the same id overwrites an earlier one.
        foreach (var region in regions)
        {
            switch (region.Id)
            {
                case "player_hp": playerHp = ToGauge(region); combatChanged = true; break;
                case "player_mp": playerMp = ToGauge(region); combatChanged = true; break;
                case "player_sp": playerSp = ToGauge(region); combatChanged = true; break;
                case "target_hp": targetHp = ToGauge(region); combatChanged = true; break;
                case "attack_button": attack = ToRegion(region); combatChanged = true; break;
                case "party_indicator": indicator = ToRegion(region); combatChanged = true; break;
                case "party_accept": accept = ToPartyInvite(region); inviteChanged = true; break;
                case "party_invitation_marker": invitationPresence = ToPartyInvite(region); inviteChanged = true; break;
                case "party_reject": reject = ToPartyInvite(region); inviteChanged = true; break;
                case "respawn_window":
                    window = ToRegion(region);
                    // The window's colour, tolerance and anchor are copied into the visual
                    // detection settings so they agree with the saved window region.
                    detection = region.RespawnVisualDetection.ToConfig() with
                    {
                        AccentColor = window.Color,
                        ColorTolerancePercent = window.ColorTolerancePercent,
                        WindowAnchor = window.Anchor,
                    };
                    respawnChanged = true;
                    break;
                case "respawn_in_party": inParty = ToRegion(region); respawnChanged = true; break;
                case "leader": leader = ToRegion(region); respawnChanged = true; break;
                case "respawn_not_in_party": notInParty = ToRegion(region); respawnChanged = true; break;
                default:
                    // Other ids are looked up as party-member gauges and written into members at
                    // the index returned. Unmatched ids are ignored, yet still counted in the
                    // return value.
                    if (SharedCalibrationRegionCatalog.TryGetPartyMemberIndex(region.Id, out int index))
                    {
                        members[index] = ToGauge(region); combatChanged = true;
                    }
                    break;
            }
        }
        if (combatChanged)
            CombatAwarenessConfig.Save(combat.WithCalibration(playerHp, playerMp, playerSp, targetHp, indicator, null, targetSize, members, attack));
        if (inviteChanged)
            AutoPartyInviteConfig.Save(invite.WithCalibration(accept, reject, targetSize, invitationPresence));
        // Return spot and waypoints are carried over unchanged from the loaded config.
        if (respawnChanged)
            AutoRespawnConfig.Save(respawn.WithCalibration(window, inParty, leader, notInParty, respawn.ReturnSpot, respawn.ReturnWaypoints, targetSize, detection));
        return regions.Count;
    }

    /// <summary>
    /// Missing values default to an empty colour, minimum percent 1, the detection mode's default
    /// value, and tolerance 18.
    /// </summary>
    private static ScreenGaugeConfig ToGauge(SharedCalibrationRegion region)
        => new(region.X, region.Y, region.Width, region.Height, region.Color ?? string.Empty,
            region.MinimumPercent ?? 1, region.DetectionMode.GetValueOrDefault(),
            region.ColorTolerancePercent ?? 18, region.Anchor);

    private static ScreenRegionConfig ToRegion(SharedCalibrationRegion region)
        => new(region.X, region.Y, region.Width, region.Height, region.Color ?? string.Empty,
            region.ColorTolerancePercent ?? 18, region.Anchor);

    private static PartyInviteButtonRegion ToPartyInvite(SharedCalibrationRegion region)
        => new(region.X, region.Y, region.Width, region.Height, region.Color ?? string.Empty,
            region.ColorTolerancePercent ?? 18, region.Anchor);
}
