/*
 * Bundles preformatted dashboard strings into one immutable record; properties left out of the
 * object initializer keep their defaults.
 */
namespace GameAuto;

/// <summary>
/// Immutable snapshot used to update the automation dashboard.
/// </summary>
internal sealed record class AutomationDashboardSnapshot(
    string State,
    string LastAction,
    string Target,
    string Alive,
    string PlayerHp,
    string TargetHp,
    string Emergency)
{
    public string PlayerMp { get; init; } = "n/a";

    public string PlayerSp { get; init; } = "n/a";

    public string Party { get; init; } = "Unknown";

    /// <summary>
    /// Has no initializer, so it holds the enum's default value unless set.
    /// </summary>
    public ServerConnectionState ServerConnection { get; init; }

    public string FrameAge { get; init; } = "n/a";

    public string AutomationHealth { get; init; } = "Healthy";
}
