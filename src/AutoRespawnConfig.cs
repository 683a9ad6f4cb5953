/*
 * The auto respawn settings: which button answers a death, how a death is confirmed, where the
 * respawn window and its buttons are, and the return route over the map afterwards. Like
 * CombatAwarenessConfig it keeps one shared instance read from the user configuration store on
 * first use; Save replaces it and writes every setting back under the AutoRespawn.* keys (the
 * visual detection under the keys RespawnVisualDetectionConfig names). Regions are in pixels of the
 * recorded calibration size; ScaleToClient and the fixed return targets map them to a window size.
 */
namespace GameAuto;

/// <summary>Stored by name; Off is the zero value a fresh profile starts from.</summary>
internal enum AutoRespawnButton
{
    Off,
    Respawn,
    Leader,
}

internal sealed record AutoRespawnConfig
{
    /// <summary>Return targets are fixed boxes: the marker test needs the same map area at any size.</summary>
    private const int ReturnTargetSize = 48;
    private const string Prefix = "AutoRespawn.";

    private static AutoRespawnConfig Current { get; set; } = LoadSavedOrDefault();

    /// <summary>Leader prefers the Leader button while in a party; Off turns auto respawn off.</summary>
    public AutoRespawnButton Button { get; init; }
    public bool Enabled => Button != AutoRespawnButton.Off;
    public string ScreenProcessName { get; init; } = string.Empty;
    public int CooldownMilliseconds { get; init; } = 3000;
    /// <summary>The defaults match PlayerDeathConfirmationTracker's own and the threshold default of the service.</summary>
    public int DeathCheckIntervalMilliseconds { get; init; } = PlayerDeathConfirmationTracker.RequiredCheckIntervalMilliseconds;
    public int DeathConfirmationChecks { get; init; } = PlayerDeathConfirmationTracker.RequiredConsecutiveDeadSamples;
    public decimal DeathHpThresholdPercent { get; init; } = 10m;
    public ScreenRegionConfig RespawnWindow { get; init; } = ScreenRegionConfig.Empty;
    public ScreenRegionConfig RespawnInPartyButton { get; init; } = ScreenRegionConfig.Empty;
    public ScreenRegionConfig LeaderButton { get; init; } = ScreenRegionConfig.Empty;
    public ScreenRegionConfig RespawnNotInPartyButton { get; init; } = ScreenRegionConfig.Empty;
    public RespawnVisualDetectionConfig VisualDetection { get; init; } = new();
    public int CalibrationClientWidth { get; init; }
    public int CalibrationClientHeight { get; init; }
    public bool ReturnToSpotEnabled { get; init; }
    public Keys MapKey { get; init; } = Keys.M;
    public bool MountAfterRespawnEnabled { get; init; }
    public Keys MountKey { get; init; }
    public int MountDelayMilliseconds { get; init; } = 1500;
    public int MoveCommandIntervalMilliseconds { get; init; } = 1000;
    public bool ReturnAfterLeaderRespawn { get; init; }
    public ScreenRegionConfig ReturnSpot { get; init; } = ScreenRegionConfig.Empty;
    public IReadOnlyList<ScreenRegionConfig> ReturnWaypoints { get; init; } = [];

    public bool CanReturnToSpot => ReturnToSpotEnabled && MapKey != Keys.None && ReturnSpot.Width > 1 && ReturnSpot.Height > 1;
    public bool CanUseMountAfterRespawn => CanReturnToSpot && MountAfterRespawnEnabled && MountKey != Keys.None;
    /// <summary>The waypoints, then the final spot at index ReturnWaypoints.Count.</summary>
    public int ReturnTargetCount => ReturnWaypoints.Count + 1;
    /// <summary>Without it one click ends the route at its first target, so every route checks arrival on the map.</summary>
    public bool RequiresMarkerArrivalValidation => CanReturnToSpot;

    private Size CalibrationSize => new(CalibrationClientWidth, CalibrationClientHeight);

    public static AutoRespawnConfig Load() => Current;

    public static void Save(AutoRespawnConfig config)
    {
        ArgumentNullException.ThrowIfNull(config);
        Current = config;
        SaveCurrent();
    }

    public AutoRespawnConfig WithCalibration(
        ScreenRegionConfig respawnWindow,
        ScreenRegionConfig respawnInPartyButton,
        ScreenRegionConfig leaderButton,
        ScreenRegionConfig respawnNotInPartyButton,
        ScreenRegionConfig returnSpot,
        IReadOnlyList<ScreenRegionConfig> returnWaypoints,
        Size calibrationClientSize,
        RespawnVisualDetectionConfig visualDetection) => this with
        {
            RespawnWindow = respawnWindow,
            RespawnInPartyButton = respawnInPartyButton,
            LeaderButton = leaderButton,
            RespawnNotInPartyButton = respawnNotInPartyButton,
            ReturnSpot = returnSpot,
            // Copied so a caller's list (the calibration form's) can't change a saved config.
            ReturnWaypoints = returnWaypoints.ToArray(),
            CalibrationClientWidth = calibrationClientSize.Width,
            CalibrationClientHeight = calibrationClientSize.Height,
            VisualDetection = visualDetection
        };

    /// <summary>Returns this instance when there is no calibration size or the sizes already match.</summary>
    public AutoRespawnConfig ScaleToClient(Size clientSize)
    {
        if (CalibrationClientWidth <= 0 || CalibrationClientHeight <= 0 ||
            clientSize.Width <= 0 || clientSize.Height <= 0 || clientSize == CalibrationSize)
        {
            return this;
        }

        return this with
        {
            RespawnWindow = RespawnWindow.Scale(CalibrationSize, clientSize),
            RespawnInPartyButton = RespawnInPartyButton.Scale(CalibrationSize, clientSize),
            LeaderButton = LeaderButton.Scale(CalibrationSize, clientSize),
            RespawnNotInPartyButton = RespawnNotInPartyButton.Scale(CalibrationSize, clientSize),
            // The return targets move too, so the fixed targets of the copy agree with its size.
            ReturnSpot = ReturnSpot.Scale(CalibrationSize, clientSize),
            ReturnWaypoints = ReturnWaypoints.Select(waypoint => waypoint.Scale(CalibrationSize, clientSize)).ToArray(),
            CalibrationClientWidth = clientSize.Width,
            CalibrationClientHeight = clientSize.Height
        };
    }

    public ScreenRegionConfig GetFixedReturnSpot(Size clientSize) => FixReturnTarget(ReturnSpot, clientSize);

    public ScreenRegionConfig GetFixedReturnWaypoint(int waypointIndex, Size clientSize) =>
        FixReturnTarget(ReturnWaypoints[waypointIndex], clientSize);

    public ScreenRegionConfig GetFixedReturnTargetAt(int targetIndex, Size clientSize) =>
        targetIndex < ReturnWaypoints.Count
            ? GetFixedReturnWaypoint(targetIndex, clientSize)
            : GetFixedReturnSpot(clientSize);

    public static Rectangle PlaceFixedReturnSpot(Point topLeft, Size clientSize) => new(
        Math.Clamp(topLeft.X, 0, Math.Max(0, clientSize.Width - ReturnTargetSize)),
        Math.Clamp(topLeft.Y, 0, Math.Max(0, clientSize.Height - ReturnTargetSize)),
        ReturnTargetSize,
        ReturnTargetSize);

    /// <summary>Only the centre follows the window size; the box keeps its fixed size inside the client.</summary>
    private ScreenRegionConfig FixReturnTarget(ScreenRegionConfig target, Size clientSize)
    {
        var box = (CalibrationClientWidth > 0 && CalibrationClientHeight > 0
            ? target.Scale(CalibrationSize, clientSize)
            : target).ToRectangle();
        var placed = PlaceFixedReturnSpot(
            new Point(box.X + (box.Width - ReturnTargetSize) / 2, box.Y + (box.Height - ReturnTargetSize) / 2),
            clientSize);
        return target with { X = placed.X, Y = placed.Y, Width = placed.Width, Height = placed.Height };
    }

    private static AutoRespawnConfig LoadSavedOrDefault()
    {
        var defaults = new AutoRespawnConfig();
        var detection = defaults.VisualDetection;
        return new AutoRespawnConfig
        {
            // The legacy migration writes Enabled beside the button name; a disabled profile is Off.
            Button = UserConfigurationStore.GetBool(Prefix + "Enabled", false)
                ? ReadEnum(Prefix + "Button", defaults.Button)
                : AutoRespawnButton.Off,
            ScreenProcessName = UserConfigurationStore.GetString(Prefix + "ScreenProcess", defaults.ScreenProcessName),
            CooldownMilliseconds = UserConfigurationStore.GetInt(Prefix + "CooldownMilliseconds", defaults.CooldownMilliseconds),
            DeathCheckIntervalMilliseconds = UserConfigurationStore.GetInt(Prefix + "DeathCheckIntervalMilliseconds", defaults.DeathCheckIntervalMilliseconds),
            DeathConfirmationChecks = UserConfigurationStore.GetInt(Prefix + "DeathConfirmationChecks", defaults.DeathConfirmationChecks),
            DeathHpThresholdPercent = UserConfigurationStore.GetDecimal(Prefix + "DeathHpThresholdPercent", defaults.DeathHpThresholdPercent),
            RespawnWindow = LoadRegion(Prefix + "RespawnWindow"),
            RespawnInPartyButton = LoadRegion(Prefix + "RespawnInPartyButton"),
            LeaderButton = LoadRegion(Prefix + "LeaderButton"),
            RespawnNotInPartyButton = LoadRegion(Prefix + "RespawnNotInPartyButton"),
            VisualDetection = new RespawnVisualDetectionConfig
            {
                SchemaVersion = UserConfigurationStore.GetInt(RespawnVisualDetectionConfig.SchemaVersionKey, detection.SchemaVersion),
                Profile = ReadEnum(RespawnVisualDetectionConfig.ProfileKey, detection.Profile),
                AccentColor = UserConfigurationStore.GetString(RespawnVisualDetectionConfig.AccentColorKey, detection.AccentColor),
                ColorTolerancePercent = UserConfigurationStore.GetInt(RespawnVisualDetectionConfig.ColorTolerancePercentKey, detection.ColorTolerancePercent),
                WindowAnchor = ReadEnum(RespawnVisualDetectionConfig.WindowAnchorKey, detection.WindowAnchor),
                AutoLocateWindow = UserConfigurationStore.GetBool(RespawnVisualDetectionConfig.AutoLocateWindowKey, detection.AutoLocateWindow),
                MinimumConfidencePercent = UserConfigurationStore.GetInt(RespawnVisualDetectionConfig.MinimumConfidencePercentKey, detection.MinimumConfidencePercent)
            }.Normalize(),
            CalibrationClientWidth = Math.Max(0, UserConfigurationStore.GetInt(Prefix + "CalibrationClientWidth", 0)),
            CalibrationClientHeight = Math.Max(0, UserConfigurationStore.GetInt(Prefix + "CalibrationClientHeight", 0)),
            ReturnToSpotEnabled = UserConfigurationStore.GetBool(Prefix + "ReturnToSpotEnabled", defaults.ReturnToSpotEnabled),
            MapKey = ReadKey(Prefix + "MapKey", defaults.MapKey),
            MountAfterRespawnEnabled = UserConfigurationStore.GetBool(Prefix + "MountAfterRespawnEnabled", defaults.MountAfterRespawnEnabled),
            MountKey = ReadKey(Prefix + "MountKey", defaults.MountKey),
            MountDelayMilliseconds = UserConfigurationStore.GetInt(Prefix + "MountDelayMilliseconds", defaults.MountDelayMilliseconds),
            MoveCommandIntervalMilliseconds = UserConfigurationStore.GetInt(Prefix + "MoveCommandIntervalMilliseconds", defaults.MoveCommandIntervalMilliseconds),
            ReturnAfterLeaderRespawn = UserConfigurationStore.GetBool(Prefix + "ReturnAfterLeaderRespawn", defaults.ReturnAfterLeaderRespawn),
            ReturnSpot = LoadRegion(Prefix + "ReturnSpot"),
            ReturnWaypoints = Enumerable.Range(1, Math.Max(0, UserConfigurationStore.GetInt(Prefix + "ReturnWaypointCount", 0)))
                .Select(number => LoadRegion($"{Prefix}ReturnWaypoint{number}"))
                .ToArray()
        };
    }

    /// <summary>Key names here must match LoadSavedOrDefault, or a value is lost at the next start.</summary>
    private static void SaveCurrent()
    {
        var config = Current;
        UserConfigurationStore.SetBool(Prefix + "Enabled", config.Enabled);
        UserConfigurationStore.SetString(Prefix + "Button", config.Button.ToString());
        UserConfigurationStore.SetString(Prefix + "ScreenProcess", config.ScreenProcessName);
        UserConfigurationStore.SetInt(Prefix + "CooldownMilliseconds", config.CooldownMilliseconds);
        UserConfigurationStore.SetInt(Prefix + "DeathCheckIntervalMilliseconds", config.DeathCheckIntervalMilliseconds);
        UserConfigurationStore.SetInt(Prefix + "DeathConfirmationChecks", config.DeathConfirmationChecks);
        UserConfigurationStore.SetDecimal(Prefix + "DeathHpThresholdPercent", config.DeathHpThresholdPercent);
        SaveRegion(Prefix + "RespawnWindow", config.RespawnWindow);
        SaveRegion(Prefix + "RespawnInPartyButton", config.RespawnInPartyButton);
        SaveRegion(Prefix + "LeaderButton", config.LeaderButton);
        SaveRegion(Prefix + "RespawnNotInPartyButton", config.RespawnNotInPartyButton);
        var detection = config.VisualDetection;
        UserConfigurationStore.SetInt(RespawnVisualDetectionConfig.SchemaVersionKey, detection.SchemaVersion);
        UserConfigurationStore.SetString(RespawnVisualDetectionConfig.ProfileKey, detection.Profile.ToString());
        UserConfigurationStore.SetString(RespawnVisualDetectionConfig.AccentColorKey, detection.AccentColor);
        UserConfigurationStore.SetInt(RespawnVisualDetectionConfig.ColorTolerancePercentKey, detection.ColorTolerancePercent);
        UserConfigurationStore.SetString(RespawnVisualDetectionConfig.WindowAnchorKey, detection.WindowAnchor.ToString());
        UserConfigurationStore.SetBool(RespawnVisualDetectionConfig.AutoLocateWindowKey, detection.AutoLocateWindow);
        UserConfigurationStore.SetInt(RespawnVisualDetectionConfig.MinimumConfidencePercentKey, detection.MinimumConfidencePercent);
        UserConfigurationStore.SetInt(Prefix + "CalibrationClientWidth", config.CalibrationClientWidth);
        UserConfigurationStore.SetInt(Prefix + "CalibrationClientHeight", config.CalibrationClientHeight);
        UserConfigurationStore.SetBool(Prefix + "ReturnToSpotEnabled", config.ReturnToSpotEnabled);
        // Keys are stored as display text, as CombatAwareness.EmergencyKey is.
        UserConfigurationStore.SetString(Prefix + "MapKey", AutoSkillRotationConfig.FormatKeyForDisplay(config.MapKey));
        UserConfigurationStore.SetBool(Prefix + "MountAfterRespawnEnabled", config.MountAfterRespawnEnabled);
        UserConfigurationStore.SetString(Prefix + "MountKey", AutoSkillRotationConfig.FormatKeyForDisplay(config.MountKey));
        UserConfigurationStore.SetInt(Prefix + "MountDelayMilliseconds", config.MountDelayMilliseconds);
        UserConfigurationStore.SetInt(Prefix + "MoveCommandIntervalMilliseconds", config.MoveCommandIntervalMilliseconds);
        UserConfigurationStore.SetBool(Prefix + "ReturnAfterLeaderRespawn", config.ReturnAfterLeaderRespawn);
        SaveRegion(Prefix + "ReturnSpot", config.ReturnSpot);
        // Waypoints past the count are left in the store; the count alone decides what loads.
        UserConfigurationStore.SetInt(Prefix + "ReturnWaypointCount", config.ReturnWaypoints.Count);
        for (var index = 0; index < config.ReturnWaypoints.Count; index++)
        {
            SaveRegion($"{Prefix}ReturnWaypoint{index + 1}", config.ReturnWaypoints[index]);
        }
    }

    /// <summary>Regions keep CombatAwarenessConfig's key layout; AutoPartyInviteConfig stores its regions the same way.</summary>
    internal static ScreenRegionConfig LoadRegion(string prefix) => CombatAwarenessConfig.LoadRegion(prefix, ScreenRegionConfig.Empty);

    private static void SaveRegion(string prefix, ScreenRegionConfig region) => CombatAwarenessConfig.SaveRegion(prefix, region);

    /// <summary>Names only, in any case; numbers outside the enum fall back too.</summary>
    internal static T ReadEnum<T>(string name, T fallback) where T : struct, Enum =>
        Enum.TryParse(UserConfigurationStore.GetString(name, string.Empty), true, out T value) && Enum.IsDefined(typeof(T), value)
            ? value
            : fallback;

    private static Keys ReadKey(string name, Keys fallback) =>
        Form1.KeyParser.TryParse(UserConfigurationStore.GetString(name, string.Empty), out var key) ? key : fallback;
}
