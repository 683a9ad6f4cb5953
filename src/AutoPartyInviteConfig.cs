/*
 * The party-invite settings: how an invite is answered, and where the invitation marker and its
 * two buttons are. Like CombatAwarenessConfig it keeps one shared instance read from the user
 * configuration store on first use; Save replaces it and writes every setting back under the
 * AutoPartyInvite.* keys. Regions are in pixels of the recorded calibration size.
 */
namespace GameAuto;

/// <summary>Stored by name; Off is the zero value a fresh profile starts from.</summary>
internal enum PartyInviteAction
{
    Off,
    Approve,
    Decline,
}

internal sealed record AutoPartyInviteConfig
{
    private const string Prefix = "AutoPartyInvite.";

    private static AutoPartyInviteConfig Current { get; set; } = LoadSavedOrDefault();

    public PartyInviteAction Action { get; init; }
    /// <summary>No Enabled key exists (the migration writes only the action), so Off is the switch.</summary>
    public bool Enabled => Action != PartyInviteAction.Off;
    public string ScreenProcessName { get; init; } = string.Empty;
    public int CooldownMilliseconds { get; init; } = 1000;
    public PartyInviteButtonRegion InvitationPresence { get; init; } = PartyInviteButtonRegion.Empty;
    public PartyInviteButtonRegion ApproveButton { get; init; } = PartyInviteButtonRegion.Empty;
    public PartyInviteButtonRegion DeclineButton { get; init; } = PartyInviteButtonRegion.Empty;
    public int CalibrationClientWidth { get; init; }
    public int CalibrationClientHeight { get; init; }

    /// <summary>
    /// Invites may carry items or authority, so a guessed spot is never clicked: the marker and the
    /// button the action uses must both be placed and have a colour.
    /// </summary>
    public bool HasDetectionCalibration =>
        IsCalibrated(InvitationPresence) &&
        IsCalibrated(Action == PartyInviteAction.Decline ? DeclineButton : ApproveButton);

    private Size CalibrationSize => new(CalibrationClientWidth, CalibrationClientHeight);

    public static AutoPartyInviteConfig Load() => Current;

    public static void Save(AutoPartyInviteConfig config)
    {
        ArgumentNullException.ThrowIfNull(config);
        Current = config;
        SaveCurrent();
    }

    public AutoPartyInviteConfig WithCalibration(
        PartyInviteButtonRegion approveButton,
        PartyInviteButtonRegion declineButton,
        Size calibrationClientSize,
        PartyInviteButtonRegion invitationPresence) => this with
        {
            ApproveButton = approveButton,
            DeclineButton = declineButton,
            InvitationPresence = invitationPresence,
            CalibrationClientWidth = calibrationClientSize.Width,
            CalibrationClientHeight = calibrationClientSize.Height
        };

    /// <summary>Returns this instance when there is no calibration size or the sizes already match.</summary>
    public AutoPartyInviteConfig ScaleToClient(Size clientSize)
    {
        if (CalibrationClientWidth <= 0 || CalibrationClientHeight <= 0 ||
            clientSize.Width <= 0 || clientSize.Height <= 0 || clientSize == CalibrationSize)
        {
            return this;
        }

        return this with
        {
            InvitationPresence = InvitationPresence.Scale(CalibrationSize, clientSize),
            ApproveButton = ApproveButton.Scale(CalibrationSize, clientSize),
            DeclineButton = DeclineButton.Scale(CalibrationSize, clientSize),
            CalibrationClientWidth = clientSize.Width,
            CalibrationClientHeight = clientSize.Height
        };
    }

    private static bool IsCalibrated(PartyInviteButtonRegion region) =>
        region.Width > 1 && region.Height > 1 &&
        RespawnVisualDetectionConfig.NormalizeAccentColor(region.Color).Length == 7;

    private static AutoPartyInviteConfig LoadSavedOrDefault()
    {
        var defaults = new AutoPartyInviteConfig();
        return new AutoPartyInviteConfig
        {
            Action = AutoRespawnConfig.ReadEnum(Prefix + "Action", defaults.Action),
            ScreenProcessName = UserConfigurationStore.GetString(Prefix + "ScreenProcess", defaults.ScreenProcessName),
            CooldownMilliseconds = UserConfigurationStore.GetInt(Prefix + "CooldownMilliseconds", defaults.CooldownMilliseconds),
            InvitationPresence = LoadRegion("InvitationPresence"),
            ApproveButton = LoadRegion("ApproveButton"),
            DeclineButton = LoadRegion("DeclineButton"),
            CalibrationClientWidth = Math.Max(0, UserConfigurationStore.GetInt(Prefix + "CalibrationClientWidth", 0)),
            CalibrationClientHeight = Math.Max(0, UserConfigurationStore.GetInt(Prefix + "CalibrationClientHeight", 0))
        };
    }

    private static void SaveCurrent()
    {
        var config = Current;
        UserConfigurationStore.SetString(Prefix + "Action", config.Action.ToString());
        UserConfigurationStore.SetString(Prefix + "ScreenProcess", config.ScreenProcessName);
        UserConfigurationStore.SetInt(Prefix + "CooldownMilliseconds", config.CooldownMilliseconds);
        SaveRegion("InvitationPresence", config.InvitationPresence);
        SaveRegion("ApproveButton", config.ApproveButton);
        SaveRegion("DeclineButton", config.DeclineButton);
        UserConfigurationStore.SetInt(Prefix + "CalibrationClientWidth", config.CalibrationClientWidth);
        UserConfigurationStore.SetInt(Prefix + "CalibrationClientHeight", config.CalibrationClientHeight);
    }

    private static PartyInviteButtonRegion LoadRegion(string name)
    {
        var region = AutoRespawnConfig.LoadRegion(Prefix + name);
        return new(region.X, region.Y, region.Width, region.Height, region.Color, region.ColorTolerancePercent, region.Anchor);
    }

    private static void SaveRegion(string name, PartyInviteButtonRegion region) =>
        CombatAwarenessConfig.SaveRegion(Prefix + name, new(region.X, region.Y, region.Width, region.Height, region.Color, region.ColorTolerancePercent, region.Anchor));
}

/// <summary>A calibrated invite region; its colour is what the reader matches inside it.</summary>
internal sealed record PartyInviteButtonRegion(
    int X,
    int Y,
    int Width,
    int Height,
    string Color,
    int ColorTolerancePercent,
    ScreenRegionAnchor Anchor)
{
    /// <summary>1x1 like ScreenRegionConfig.Empty: uncalibrated, and never a match.</summary>
    public static PartyInviteButtonRegion Empty { get; } = new(0, 0, 1, 1, string.Empty, 18, ScreenRegionAnchor.Proportional);

    public Rectangle ToRectangle() => new(X, Y, Width, Height);

    public PartyInviteButtonRegion Scale(Size sourceSize, Size targetSize)
    {
        var rectangle = CalibrationScaling.ScaleRectangleAnchored(ToRectangle(), sourceSize, targetSize, Anchor);
        return this with { X = rectangle.X, Y = rectangle.Y, Width = rectangle.Width, Height = rectangle.Height };
    }
}
