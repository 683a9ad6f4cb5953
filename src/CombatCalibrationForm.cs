/*
 * Lets the user fit the screen regions used for combat, party-invite and respawn detection onto a
 * private copy of a captured screenshot. The constructor scales each incoming config to the
 * screenshot size, fills a rectangle field and a matching public property for every region, seeds
 * layout defaults for uncalibrated ones, and builds the region list before the controls are
 * created and wired. Choosing a region loads its values into the editors through
 * LoadSelectedRegionOptions. Typing, color detection and mouse drags all flow back through
 * ApplySelectedRegionOptions, which rewrites both the field and the property, while
 * _isUpdatingControls stops the editors' own change events from feeding back. The library button
 * sends a snapshot out and copies chosen shared regions back in, and Save commits the editors and
 * closes with OK so the caller can read the properties.
 */
namespace GameAuto;

using System.ComponentModel;

internal sealed class CombatCalibrationForm : Form
{
    /// <summary>
    /// Bright yellow drawn for the selected region's outline, label background and corner handles,
    /// so the selection stands out whatever color the region itself uses.
    /// </summary>
    private static readonly Color SelectedRegionColor = Color.FromArgb(255, 214, 64);

    /// <summary>
    /// Each kind maps to one entry in the region selector. PartyMemberHp and ReturnWaypoint appear
    /// several times, and the option record carries the index that tells those entries apart.
    /// </summary>
    private enum CalibrationRegionKind
    {
        PlayerHp,
        PlayerMp,
        PlayerSp,
        TargetHp,
        AttackButton,
        PartyMemberHp,
        PartyStatus,
        RespawnWindow,
        RespawnInPartyButton,
        LeaderButton,
        RespawnNotInPartyButton,
        ReturnWaypoint,
        ReturnSpot,
        PartyInvitationPresence,
        PartyApproveButton,
        PartyDeclineButton
    }

    /// <summary>
    /// One entry in the region selector. PartyMemberIndex is set only on party member HP entries
    /// and WaypointIndex only on return route stops; every other entry leaves both null.
    /// </summary>
    private sealed record CalibrationRegionOption(
        string Text,
        CalibrationRegionKind Kind,
        int? PartyMemberIndex = null,
        int? WaypointIndex = null)
    {
        /// <summary>
        /// The combo box shows items through ToString, so this makes the selector list the display
        /// text rather than the record's generated description.
        /// </summary>
        public override string ToString() => Text;
    }

    /// <summary>
    /// An option paired with its bounds in screenshot pixels and its outline color, rebuilt on
    /// every paint from the current rectangle fields.
    /// </summary>
    private sealed record CalibrationPreviewRegion(
        CalibrationRegionOption Option,
        Rectangle Bounds,
        Color Color);

    /// <summary>
    /// Private copy of the caller's bitmap, owned by this form and disposed in Dispose. Every
    /// rectangle the form stores and edits is in this image's pixel space.
    /// </summary>
    private readonly Bitmap _screenshot;
    /// <summary>
    /// Region options in selector order, built once in the constructor. Painting walks this list,
    /// so its order is also the drawing order of the unselected regions.
    /// </summary>
    private readonly List<CalibrationRegionOption> _regionOptions;
    /// <summary>
    /// These two strings are both the detection mode combo items and the values that
    /// ReadSelectedDetectionMode and FormatDetectionMode compare against, so they must change
    /// together.
    /// </summary>
    private const string FillColorDetectionText = "Fill color";
    private const string MissingBackgroundDetectionText = "Missing HP background";

    /// <summary>
    /// Each rectangle field below holds the image-space bounds that the preview draws and hit
    /// tests. ApplySelectedRegionOptions and ApplySharedRegion always update a field together with
    /// its matching public property.
    /// </summary>
    private Rectangle _playerHpRegion;
    private Rectangle _playerMpRegion;
    private Rectangle _playerSpRegion;
    private Rectangle _targetHpRegion;
    private Rectangle _attackButtonRegion;
    /// <summary>
    /// Always exactly MaximumPartyMembers long after the constructor pads it, and indexed by an
    /// option's PartyMemberIndex; exposed as-is through PartyMemberHpGauges.
    /// </summary>
    private readonly ScreenGaugeConfig[] _partyMemberHpGauges;
    /// <summary>
    /// Parallel to _partyMemberHpGauges, slot for slot. Both arrays are written together in
    /// SetSelectedGauge, ApplySharedRegion and EnsurePartyMemberHpDefault.
    /// </summary>
    private readonly Rectangle[] _partyMemberHpRegions;
    private Rectangle _partyRegion;
    private Rectangle _partyInvitationPresenceRegion;
    private Rectangle _partyApproveButtonRegion;
    private Rectangle _partyDeclineButtonRegion;
    private Rectangle _respawnWindowRegion;
    private Rectangle _respawnInPartyButtonRegion;
    private Rectangle _leaderButtonRegion;
    private Rectangle _respawnNotInPartyButtonRegion;
    /// <summary>
    /// Respawn window visual detection settings. The window's color, tolerance and anchor are
    /// copied into it whenever the respawn window is edited or copied from the library.
    /// </summary>
    private RespawnVisualDetectionConfig _respawnVisualDetection;
    private Rectangle _returnSpotRegion;
    /// <summary>
    /// One entry per return route stop. The count is fixed at construction, because it also sets
    /// how many stop options exist; entries are only replaced in place.
    /// </summary>
    private readonly List<ScreenRegionConfig> _returnWaypointRegions;
    /// <summary>
    /// Non-null only between a left-button press that hit the selected region and the following
    /// mouse up. It holds the image point where the drag began.
    /// </summary>
    private Point? _dragStart;
    /// <summary>
    /// Bounds of the selected region when the drag began. Each move recomputes from this origin
    /// plus the total delta, so rounding does not build up over many mouse moves.
    /// </summary>
    private Rectangle _dragOrigin;
    /// <summary>
    /// Edges being dragged; None means the whole region moves instead of being resized.
    /// </summary>
    private CalibrationResizeEdges _dragEdges;
    /// <summary>
    /// Drawn in Preview_Paint as a "New" box while not empty, and cleared on mouse up.
    /// </summary>
    private Rectangle _currentDrag;
    /// <summary>
    /// Set while code writes to editor controls, so their change events reach
    /// ApplySelectedRegionOptions and return early instead of committing half-updated values.
    /// </summary>
    private bool _isUpdatingControls;
    private readonly ActivationSession? _activationSession;
    private readonly ActivationController? _activationController;
    /// <summary>
    /// Ratings measured by live runs, keyed by shared region id. They are shown and shared only for
    /// regions that were not overwritten from the library.
    /// </summary>
    private readonly IReadOnlyDictionary<string, decimal> _localAccuracyRatings;
    /// <summary>
    /// Ratings that came with regions copied from library documents, keyed by region id. The latest
    /// copy of an id wins.
    /// </summary>
    private readonly Dictionary<string, decimal> _serverAccuracyRatings = new(StringComparer.Ordinal);
    /// <summary>
    /// Ids of regions replaced from the library. For these the local rating is treated as 0 on
    /// screen and left out of the shared snapshot, since it measured the old bounds.
    /// </summary>
    private readonly HashSet<string> _copiedRegionIds = new(StringComparer.Ordinal);
    /// <summary>
    /// Normalized once in the constructor and handed to the library form.
    /// </summary>
    private readonly string? _processName;

    /// <summary>
    /// Owns the tooltip component, and is disposed together with the form.
    /// </summary>
    private IContainer components;
    private TableLayoutPanel rootLayoutPanel;
    private Panel headerPanel;
    private FuturisticBrandBadge brandBadge;
    private Label lblTitle;
    private Label lblSubtitle;
    private GroupBox configurationGroup;
    private TableLayoutPanel configurationLayoutPanel;
    private Label lblRegion;
    private Label lblDetectionMode;
    private Label lblColor;
    private Label lblMinimum;
    private Label lblX;
    private Label lblY;
    private Label lblWidth;
    private Label lblHeight;
    private Label lblColorTolerance;
    private Label lblRegionAnchor;
    private TableLayoutPanel colorEditorLayoutPanel;
    private ComboBox _regionSelector;
    private Button _detectRegionColorButton;
    private ComboBox _detectionModeSelector;
    private ComboBox _colorSelector;
    private NumericUpDown _minimumPercent;
    private NumericUpDown _xValue;
    private NumericUpDown _yValue;
    private NumericUpDown _widthValue;
    private NumericUpDown _heightValue;
    private NumericUpDown _regionColorTolerance;
    private ComboBox _regionAnchorSelector;
    private GroupBox previewGroup;
    private PictureBox _preview;
    private TableLayoutPanel footerLayoutPanel;
    private Label _status;
    private Label _accuracyDetails;
    private Button _libraryButton;
    private Button _saveButton;
    private Button _cancelButton;
    private ToolTip fieldToolTip;

    /// <summary>
    /// Public entry that runs the full constructor with no activation session, no local ratings, no
    /// process name and no activation controller.
    /// </summary>
    public CombatCalibrationForm(
        Bitmap screenshot,
        CombatAwarenessConfig config,
        AutoSkillRotationConfig skillConfig,
        AutoPotionConfig potionConfig,
        AutoPartyInviteConfig partyInviteConfig,
        AutoRespawnConfig respawnConfig)
        : this(screenshot, config, skillConfig, potionConfig, partyInviteConfig, respawnConfig, null)
    {
    }

    /// <summary>
    /// Stores the library context first, then copies and scales the configs, then seeds defaults,
    /// and only after that creates and wires the controls. Controls come last because
    /// ConfigureControls reads the fields and option list set here.
    /// </summary>
    internal CombatCalibrationForm(
        Bitmap screenshot,
        CombatAwarenessConfig config,
        AutoSkillRotationConfig skillConfig,
        AutoPotionConfig potionConfig,
        AutoPartyInviteConfig partyInviteConfig,
        AutoRespawnConfig respawnConfig,
        ActivationSession? activationSession,
        IReadOnlyDictionary<string, decimal>? localAccuracyRatings = null,
        string? processName = null,
        ActivationController? activationController = null)
    {
        _activationSession = activationSession;
        _activationController = activationController;
        // A missing ratings map becomes an empty ordinal dictionary, so later lookups need no null
        // checks.
        _localAccuracyRatings = localAccuracyRatings
            ?? new Dictionary<string, decimal>(StringComparer.Ordinal);
        _processName = CalibrationLibraryContract.NormalizeProcessName(processName);
        // The form works on its own copy, so the caller may dispose its bitmap once the
        // constructor returns.
        _screenshot = new Bitmap(screenshot);
        // Scaling to the screenshot size puts every stored coordinate in the same pixel space that
        // the preview, hit testing and color detection use.
        CombatAwarenessConfig scaledConfig = config.ScaleToClient(_screenshot.Size);
        AutoPartyInviteConfig scaledPartyInviteConfig = partyInviteConfig.ScaleToClient(_screenshot.Size);
        AutoRespawnConfig scaledRespawnConfig = respawnConfig.ScaleToClient(_screenshot.Size);
        // Normalized before the merge below reads its accent color, tolerance and anchor for the
        // respawn window.
        _respawnVisualDetection = scaledRespawnConfig.VisualDetection.Normalize();
        _playerHpRegion = scaledConfig.PlayerHpGauge.ToRectangle();
        _playerMpRegion = scaledConfig.PlayerMpGauge.ToRectangle();
        _playerSpRegion = scaledConfig.PlayerSpGauge.ToRectangle();
        _targetHpRegion = scaledConfig.TargetHpGauge.ToRectangle();
        _attackButtonRegion = scaledConfig.AttackButton.ToRectangle();
        // Takes at most the maximum number of member gauges, pads with 1x1 red placeholders, then
        // takes the maximum again. A config with two gauges gives those two followed by
        // placeholders up to the maximum. The 1x1 size fails the "wider and taller than one pixel"
        // checks, so EnsurePartyMemberHpDefault replaces a placeholder the first time that member
        // is selected.
        _partyMemberHpGauges = scaledConfig.PartyMemberHpGauges
            .Take(CombatAwarenessConfig.MaximumPartyMembers)
            .Concat(Enumerable.Repeat(new ScreenGaugeConfig(
                0,
                0,
                1,
                1,
                "Red",
                2,
                ScreenGaugeDetectionMode.FillColor,
                18,
                ScreenRegionAnchor.Proportional), CombatAwarenessConfig.MaximumPartyMembers))
            .Take(CombatAwarenessConfig.MaximumPartyMembers)
            .ToArray();
        // Rectangles are derived from the padded gauges, so both arrays line up slot for slot.
        _partyMemberHpRegions = _partyMemberHpGauges.Select(gauge => gauge.ToRectangle()).ToArray();
        _partyRegion = scaledConfig.PartyIndicator.ToRectangle();
        _partyInvitationPresenceRegion = scaledPartyInviteConfig.InvitationPresence.ToRectangle();
        _partyApproveButtonRegion = scaledPartyInviteConfig.ApproveButton.ToRectangle();
        _partyDeclineButtonRegion = scaledPartyInviteConfig.DeclineButton.ToRectangle();
        _respawnWindowRegion = scaledRespawnConfig.RespawnWindow.ToRectangle();
        _respawnInPartyButtonRegion = scaledRespawnConfig.RespawnInPartyButton.ToRectangle();
        _leaderButtonRegion = scaledRespawnConfig.LeaderButton.ToRectangle();
        _respawnNotInPartyButtonRegion = scaledRespawnConfig.RespawnNotInPartyButton.ToRectangle();
        // Return spot and route stops are placed by the unscaled respawn config's own helpers for
        // this screenshot size, rather than taken from the scaled copy.
        _returnSpotRegion = respawnConfig.GetFixedReturnSpot(_screenshot.Size).ToRectangle();
        _returnWaypointRegions = Enumerable.Range(0, respawnConfig.ReturnWaypoints.Count)
            .Select(index => respawnConfig.GetFixedReturnWaypoint(index, _screenshot.Size))
            .ToList();
        // Must follow the rectangle assignments above, since it tests them. It replaces only
        // uncalibrated rectangle fields; the properties set below keep the config values until the
        // region is edited.
        EnsureRespawnDefaults();
        PlayerHpGauge = scaledConfig.PlayerHpGauge;
        PlayerMpGauge = scaledConfig.PlayerMpGauge;
        PlayerSpGauge = scaledConfig.PlayerSpGauge;
        TargetHpGauge = scaledConfig.TargetHpGauge;
        AttackButton = scaledConfig.AttackButton;
        PartyIndicator = scaledConfig.PartyIndicator;
        PartyInvitationPresence = scaledPartyInviteConfig.InvitationPresence;
        PartyApproveButton = scaledPartyInviteConfig.ApproveButton;
        PartyDeclineButton = scaledPartyInviteConfig.DeclineButton;
        // Fills the window's blank color and proportional anchor from the visual detection
        // settings, so older configs show those settings in the editors.
        RespawnWindow = MergeLegacyRespawnVisualSettings(
            scaledRespawnConfig.RespawnWindow,
            _respawnVisualDetection);
        RespawnInPartyButton = scaledRespawnConfig.RespawnInPartyButton;
        LeaderButton = scaledRespawnConfig.LeaderButton;
        RespawnNotInPartyButton = scaledRespawnConfig.RespawnNotInPartyButton;
        ReturnSpot = respawnConfig.GetFixedReturnSpot(_screenshot.Size);
        // Built after the waypoint list because its count decides how many route stop options
        // exist.
        _regionOptions = CreateRegionOptions(_returnWaypointRegions.Count);
        // Controls must exist before ConfigureControls fills and wires them.
        InitializeComponent();
        ConfigureControls(scaledConfig);
    }

    /// <summary>
    /// These properties are the result the caller reads after the dialog returns OK. Each one is
    /// rebuilt from the editor values whenever its region is edited.
    /// </summary>
    public ScreenGaugeConfig PlayerHpGauge { get; private set; }
    public ScreenGaugeConfig PlayerMpGauge { get; private set; }
    public ScreenGaugeConfig PlayerSpGauge { get; private set; }
    public ScreenGaugeConfig TargetHpGauge { get; private set; }
    public ScreenRegionConfig AttackButton { get; private set; }
    /// <summary>
    /// Exposes the live array, so later edits to party member gauges show through this list.
    /// </summary>
    public IReadOnlyList<ScreenGaugeConfig> PartyMemberHpGauges => _partyMemberHpGauges;
    public ScreenRegionConfig PartyIndicator { get; private set; }
    public PartyInviteButtonRegion PartyInvitationPresence { get; private set; }
    public PartyInviteButtonRegion PartyApproveButton { get; private set; }
    public PartyInviteButtonRegion PartyDeclineButton { get; private set; }
    public ScreenRegionConfig RespawnWindow { get; private set; }
    public ScreenRegionConfig RespawnInPartyButton { get; private set; }
    public ScreenRegionConfig LeaderButton { get; private set; }
    public ScreenRegionConfig RespawnNotInPartyButton { get; private set; }
    public RespawnVisualDetectionConfig RespawnVisualDetection => _respawnVisualDetection;
    public ScreenRegionConfig ReturnSpot { get; private set; }
    public IReadOnlyList<ScreenRegionConfig> ReturnWaypoints => _returnWaypointRegions;

    /// <summary>
    /// Builds the list sent to the library in a fixed order: player gauges, attack button, party
    /// members numbered from 1, then party and respawn regions. Return route stops and the final
    /// return spot are never included. Afterwards the local rating is attached to each region that
    /// was not copied in, clamped to 0–100 and rounded to two places away from zero: 87.125 becomes
    /// 87.13 and 123.4 becomes 100.00.
    /// </summary>
    internal IReadOnlyList<SharedCalibrationRegion> CreateShareableRegionSnapshot()
    {
        List<SharedCalibrationRegion> regions =
        [
            FromGauge("player_hp", PlayerHpGauge),
            FromGauge("player_mp", PlayerMpGauge),
            FromGauge("player_sp", PlayerSpGauge),
            FromGauge("target_hp", TargetHpGauge),
            FromRegion("attack_button", AttackButton)
        ];
        for (int index = 0; index < _partyMemberHpGauges.Length; index++)
        {
            // Member ids are built from the one-based position, matching GetSelectedSharedRegionId
            // and the catalog lookup used in ApplySharedRegion.
            regions.Add(FromGauge(
                SharedCalibrationRegionCatalog.PartyMemberHp(index + 1),
                _partyMemberHpGauges[index]));
        }

        regions.AddRange([
            FromRegion("party_indicator", PartyIndicator),
            FromPartyInvite("party_invitation_marker", PartyInvitationPresence),
            FromPartyInvite("party_accept", PartyApproveButton),
            FromPartyInvite("party_reject", PartyDeclineButton),
            FromRegion("respawn_window", RespawnWindow) with
            {
                RespawnVisualDetection = SharedRespawnVisualDetection.FromConfig(
                    _respawnVisualDetection)
            },
            FromRegion("respawn_in_party", RespawnInPartyButton),
            FromRegion("leader", LeaderButton),
            FromRegion("respawn_not_in_party", RespawnNotInPartyButton)
        ]);
        // Regions without a local rating, or copied from the library, keep whatever AccuracyRating
        // they already had.
        for (int index = 0; index < regions.Count; index++)
        {
            if (!_copiedRegionIds.Contains(regions[index].Id) &&
                _localAccuracyRatings.TryGetValue(regions[index].Id, out decimal localRating))
            {
                regions[index] = regions[index] with
                {
                    AccuracyRating = decimal.Round(
                        decimal.Clamp(localRating, 0.0m, 100.0m),
                        2,
                        MidpointRounding.AwayFromZero)
                };
            }
        }

        return regions.AsReadOnly();
    }

    /// <summary>
    /// Returns a fresh array, so callers cannot change the internal set.
    /// </summary>
    internal IReadOnlyCollection<string> CopiedRegionIds => [.. _copiedRegionIds];

    /// <summary>
    /// Validates the document and scales its regions from the source client size to the screenshot
    /// size. It then applies only the selected ids, recording each one's server rating and marking
    /// it as copied. An id repeated in the document is applied once per occurrence, the last one
    /// wins, and each occurrence counts. Editors and preview are refreshed afterwards, because the
    /// selected region may have been replaced.
    /// </summary>
    internal int ApplySharedCalibration(
        CalibrationLibraryDocument document,
        IReadOnlyCollection<string> selectedRegionIds)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(selectedRegionIds);
        // Ordinal matching means ids must match exactly, case included.
        HashSet<string> selectedIds = new(selectedRegionIds, StringComparer.Ordinal);
        IReadOnlyList<SharedCalibrationRegion> regions =
            CalibrationLibraryContract.ValidateAndScale(
                document.SchemaVersion,
                new Size(document.SourceClientWidth, document.SourceClientHeight),
                _screenshot.Size,
                document.Regions);

        int copiedCount = 0;
        foreach (SharedCalibrationRegion region in regions)
        {
            if (!selectedIds.Contains(region.Id))
            {
                continue;
            }

            ApplySharedRegion(region);
            _serverAccuracyRatings[region.Id] = region.AccuracyRating;
            _copiedRegionIds.Add(region.Id);
            copiedCount++;
        }

        // Reached only when nothing was applied, so the form's state is unchanged when this
        // throws. That includes the case where the selected ids match no region in the document.
        if (copiedCount == 0)
        {
            throw new CalibrationLibraryContractException("Select at least one region to copy.");
        }

        // Reloads the editors for the current selection, so they show the copied values instead of
        // the old ones.
        LoadSelectedRegionOptions();
        _preview.Invalidate();
        return copiedCount;
    }

    /// <summary>
    /// Routes a shared region by id to its property and rectangle field, always updating both
    /// together. Ids that are neither listed here nor recognized as party member ids are ignored.
    /// </summary>
    private void ApplySharedRegion(SharedCalibrationRegion region)
    {
        ScreenRegionConfig screenRegion = ToScreenRegion(region);
        switch (region.Id)
        {
            case "player_hp":
                PlayerHpGauge = ToGauge(region);
                _playerHpRegion = PlayerHpGauge.ToRectangle();
                break;
            case "player_mp":
                PlayerMpGauge = ToGauge(region);
                _playerMpRegion = PlayerMpGauge.ToRectangle();
                break;
            case "player_sp":
                PlayerSpGauge = ToGauge(region);
                _playerSpRegion = PlayerSpGauge.ToRectangle();
                break;
            case "target_hp":
                TargetHpGauge = ToGauge(region);
                _targetHpRegion = TargetHpGauge.ToRectangle();
                break;
            case "attack_button":
                AttackButton = screenRegion;
                _attackButtonRegion = screenRegion.ToRectangle();
                break;
            case "party_indicator":
                PartyIndicator = screenRegion;
                _partyRegion = screenRegion.ToRectangle();
                break;
            case "party_accept":
                PartyApproveButton = ToPartyInvite(region);
                _partyApproveButtonRegion = PartyApproveButton.ToRectangle();
                break;
            case "party_invitation_marker":
                PartyInvitationPresence = ToPartyInvite(region);
                _partyInvitationPresenceRegion = PartyInvitationPresence.ToRectangle();
                break;
            case "party_reject":
                PartyDeclineButton = ToPartyInvite(region);
                _partyDeclineButtonRegion = PartyDeclineButton.ToRectangle();
                break;
            case "respawn_window":
                RespawnWindow = screenRegion;
                _respawnWindowRegion = screenRegion.ToRectangle();
                // Takes the shared detector settings but overrides accent color, tolerance and
                // anchor with the window's own values, the same rule CreateRespawnVisualDetection
                // follows.
                _respawnVisualDetection = region.RespawnVisualDetection.ToConfig()
                    with
                {
                    AccentColor = screenRegion.Color,
                    ColorTolerancePercent = screenRegion.ColorTolerancePercent,
                    WindowAnchor = screenRegion.Anchor
                };
                break;
            case "respawn_in_party":
                RespawnInPartyButton = screenRegion;
                _respawnInPartyButtonRegion = screenRegion.ToRectangle();
                break;
            case "leader":
                LeaderButton = screenRegion;
                _leaderButtonRegion = screenRegion.ToRectangle();
                break;
            case "respawn_not_in_party":
                RespawnNotInPartyButton = screenRegion;
                _respawnNotInPartyButtonRegion = screenRegion.ToRectangle();
                break;
            default:
                // The member index is used directly as an array slot, so the catalog must map ids
                // to zero-based indexes below the maximum.
                if (SharedCalibrationRegionCatalog.TryGetPartyMemberIndex(
                    region.Id,
                    out int memberIndex))
                {
                    ScreenGaugeConfig gauge = ToGauge(region);
                    _partyMemberHpGauges[memberIndex] = gauge;
                    _partyMemberHpRegions[memberIndex] = gauge.ToRectangle();
                }
                break;
        }
    }

    /// <summary>
    /// The gauge form keeps minimum percent and detection mode. FromRegion and FromPartyInvite
    /// leave both unset, which is why ToGauge supplies defaults for them.
    /// </summary>
    private static SharedCalibrationRegion FromGauge(string id, ScreenGaugeConfig gauge)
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

    private static SharedCalibrationRegion FromRegion(string id, ScreenRegionConfig region)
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

    private static SharedCalibrationRegion FromPartyInvite(
        string id,
        PartyInviteButtonRegion region)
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

    /// <summary>
    /// Fills missing values with defaults: empty color, minimum 1, fill-color detection and
    /// tolerance 18. The empty color later shows as "Auto" in the color box.
    /// </summary>
    private static ScreenGaugeConfig ToGauge(SharedCalibrationRegion region)
    {
        return new ScreenGaugeConfig(
            region.X,
            region.Y,
            region.Width,
            region.Height,
            region.Color ?? string.Empty,
            region.MinimumPercent ?? 1,
            region.DetectionMode ?? ScreenGaugeDetectionMode.FillColor,
            region.ColorTolerancePercent ?? 18,
            region.Anchor);
    }

    /// <summary>
    /// Same defaults as ToGauge for color and tolerance; gauge-only fields are dropped.
    /// </summary>
    private static ScreenRegionConfig ToScreenRegion(SharedCalibrationRegion region)
    {
        return new ScreenRegionConfig(
            region.X,
            region.Y,
            region.Width,
            region.Height,
            region.Color ?? string.Empty,
            region.ColorTolerancePercent ?? 18,
            region.Anchor);
    }

    /// <summary>
    /// Same field mapping as ToScreenRegion, producing a party invite region instead.
    /// </summary>
    private static PartyInviteButtonRegion ToPartyInvite(SharedCalibrationRegion region)
    {
        return new PartyInviteButtonRegion(
            region.X,
            region.Y,
            region.Width,
            region.Height,
            region.Color ?? string.Empty,
            region.ColorTolerancePercent ?? 18,
            region.Anchor);
    }

    /// <summary>
    /// The preview's Image points at the screenshot copy, which is disposed here together with the
    /// form.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _screenshot.Dispose();
            components?.Dispose();
        }

        base.Dispose(disposing);
    }

    /// <summary>
    /// Values and the first selection are set while the guard flag is raised, so filling the
    /// controls commits nothing. The selection handler is attached only after index 0 is chosen,
    /// and LoadSelectedRegionOptions runs explicitly at the end. That last call replaces the Player
    /// HP defaults set here with the selected region's own values.
    /// </summary>
    private void ConfigureControls(CombatAwarenessConfig config)
    {
        _isUpdatingControls = true;
        try
        {
            _regionSelector.Items.AddRange(_regionOptions.Cast<object>().ToArray());
            _regionSelector.SelectedIndex = 0;
            // Attached after the initial selection, so choosing index 0 above does not trigger a
            // load.
            _regionSelector.SelectedIndexChanged += (_, _) => LoadSelectedRegionOptions();

            _detectionModeSelector.SelectedItem = FormatDetectionMode(config.PlayerHpGauge.DetectionMode);
            _detectionModeSelector.SelectedIndexChanged += (_, _) =>
            {
                SetHpControlsEnabled(true);
                ApplySelectedRegionOptions();
                SetGaugeInstructions(ReadSelectedDetectionMode());
            };

            _colorSelector.Text = config.PlayerHpGauge.Color;
            _colorSelector.SelectedIndexChanged += (_, _) => ApplySelectedRegionOptions();
            // Color is committed on list selection, on every text change and on validation, so a
            // typed custom hex value takes effect while the user types.
            _colorSelector.TextChanged += (_, _) => ApplySelectedRegionOptions();
            _colorSelector.Validated += (_, _) => ApplySelectedRegionOptions();
            _regionColorTolerance.ValueChanged += (_, _) => ApplySelectedRegionOptions();
            _regionAnchorSelector.SelectedIndexChanged += (_, _) => ApplySelectedRegionOptions();

            _minimumPercent.Value = config.PlayerHpGauge.MinimumPercent;
            _minimumPercent.ValueChanged += (_, _) => ApplySelectedRegionOptions();
            // This sets the range to 0–10000 for all four boxes. That also lowers the width and
            // height minimum from the 1 set in InitializeComponent to 0, and
            // ReadCoordinateControls raises 0 back to 1.
            ConfigureCoordinateValue(_xValue);
            ConfigureCoordinateValue(_yValue);
            ConfigureCoordinateValue(_widthValue);
            ConfigureCoordinateValue(_heightValue);
        }
        finally
        {
            _isUpdatingControls = false;
        }

        // The preview shows the form's own copy, so drawn boxes line up with the pixels being
        // calibrated.
        _preview.Image = _screenshot;
        _preview.Paint += Preview_Paint;
        _preview.MouseDown += Preview_MouseDown;
        _preview.MouseMove += Preview_MouseMove;
        _preview.MouseUp += Preview_MouseUp;
        _saveButton.Click += SaveButton_Click;
        _libraryButton.Click += LibraryButton_Click;
        _detectRegionColorButton.Click += DetectRegionColorButton_Click;
        SetHelpLabelText(_status, "Edit X, Y, W, and H to fit the selected region.");
        // Enter runs the save handler and Escape closes through the cancel button's DialogResult.
        AcceptButton = _saveButton;
        CancelButton = _cancelButton;

        LoadSelectedRegionOptions();
    }

    /// <summary>
    /// Commits pending editor values first, so the snapshot sent to the library matches what the
    /// user sees. The library opens modally; a cancel or no chosen document leaves everything
    /// unchanged. Contract errors from copying are shown as a warning, and any other exception is
    /// not caught here.
    /// </summary>
    private void LibraryButton_Click(object? sender, EventArgs e)
    {
        ApplySelectedRegionOptions();
        using CalibrationLibraryForm libraryForm = new(
            _screenshot.Size,
            CreateShareableRegionSnapshot(),
            _activationSession,
            CalibrationLibraryClient.CreateDefault(),
            null,
            _processName,
            _activationController);
        libraryForm.StartPosition = FormStartPosition.CenterParent;
        // Follows this form's TopMost setting, so the library window is not hidden behind it.
        libraryForm.TopMost = TopMost;
        // Once shown, the library is raised and given focus, so it is not left behind another
        // window.
        libraryForm.Shown += (_, _) =>
        {
            libraryForm.BringToFront();
            libraryForm.Activate();
            libraryForm.Focus();
        };
        if (libraryForm.ShowDialog(this) != DialogResult.OK ||
            libraryForm.SelectedDocument is null)
        {
            return;
        }

        try
        {
            int copiedCount = ApplySharedCalibration(
                libraryForm.SelectedDocument,
                libraryForm.SelectedRegionIds);
            // The count drives the plural: 1 gives "region" and 3 gives "regions".
            SetHelpLabelText(_status, $"Copied {copiedCount} shared region{(copiedCount == 1 ? string.Empty : "s")}. Review the preview, then save to keep the changes.");
        }
        catch (CalibrationLibraryContractException exception)
        {
            MessageBox.Show(
                this,
                exception.Message,
                "Calibration Library",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// Static, so the handler finds the form through FindForm instead of capturing it. It still
    /// goes through ApplySelectedRegionOptions, which returns early while the guard flag is raised.
    /// </summary>
    private static void ConfigureCoordinateValue(NumericUpDown control)
    {
        control.Minimum = 0;
        control.Maximum = 10000;
        control.ValueChanged += (_, _) =>
        {
            if (control.FindForm() is CombatCalibrationForm form)
            {
                form.ApplySelectedRegionOptions();
            }
        };
    }

    /// <summary>
    /// Same wiring as ConfigureCoordinateValue, but with a range chosen by the caller.
    /// </summary>
    private static void ConfigureThresholdValue(NumericUpDown control, int minimum, int maximum)
    {
        control.Minimum = minimum;
        control.Maximum = maximum;
        control.ValueChanged += (_, _) =>
        {
            if (control.FindForm() is CombatCalibrationForm form)
            {
                form.ApplySelectedRegionOptions();
            }
        };
    }

    /// <summary>
    /// Fills the editors from the selected region while the guard flag blocks feedback. Simple
    /// regions load bounds and visual settings and disable the HP-only editors; gauges also load
    /// detection mode and minimum percent. After the guard is dropped, the preview is repainted,
    /// the detect button is enabled only for regions wider and taller than one pixel, and the
    /// accuracy line is refreshed.
    /// </summary>
    private void LoadSelectedRegionOptions()
    {
        _isUpdatingControls = true;
        try
        {
            bool fixedReturnTargetSelected = IsFixedReturnTargetSelected();
            // Return spot and route stops have a size fixed by PlaceFixedReturnSpot, so only X and
            // Y stay editable for them.
            _widthValue.Enabled = !fixedReturnTargetSelected;
            _heightValue.Enabled = !fixedReturnTargetSelected;
            _colorSelector.Enabled = true;
            _regionColorTolerance.Enabled = true;
            _regionAnchorSelector.Enabled = true;

            // Party invite regions may be given default bounds as a side effect of this lookup.
            if (TryGetSelectedSimpleRegion(out Rectangle simpleRegion, out string instructions))
            {
                SetHpControlsEnabled(false);
                SetCoordinateControls(simpleRegion);
                LoadVisualControls(GetSelectedRegionConfig());
                SetHelpLabelText(_status, instructions);
            }
            else
            {
                ScreenGaugeConfig gauge = GetSelectedGauge();
                _detectionModeSelector.SelectedItem = FormatDetectionMode(gauge.DetectionMode);
                LoadVisualControls(gauge.Color, gauge.ColorTolerancePercent, gauge.Anchor);
                // Clamped to the control's 1–100 range, because setting a NumericUpDown value
                // outside its range throws.
                _minimumPercent.Value = Math.Clamp(
                    gauge.MinimumPercent,
                    (int)_minimumPercent.Minimum,
                    (int)_minimumPercent.Maximum);
                SetCoordinateControls(gauge.ToRectangle());
                SetHpControlsEnabled(true);
                SetGaugeInstructions(gauge.DetectionMode);
            }
        }
        finally
        {
            _isUpdatingControls = false;
        }

        _preview.Invalidate();
        Rectangle regionForDetection = GetSelectedRectangle();
        // GetSelectedRectangle fills party member defaults first, so a 1x1 placeholder is never
        // what this test sees for a member.
        _detectRegionColorButton.Enabled = regionForDetection.Width > 1 && regionForDetection.Height > 1;
        UpdateAccuracyDetails();
    }

    /// <summary>
    /// Local rating is shown only while the region has not been replaced from the library;
    /// otherwise it reads 0.00 next to the copied server value. A measured 91.5 shows "Local
    /// 91.50%". After copying a region rated 88 it shows "Local 0.00%  •  Server 88.00%".
    /// </summary>
    private void UpdateAccuracyDetails()
    {
        string? sharedRegionId = GetSelectedSharedRegionId();
        if (sharedRegionId is null)
        {
            SetHelpLabelText(_accuracyDetails, "Accuracy rating: not collected for return routes or the final return spot.");
            return;
        }

        decimal localRating = !_copiedRegionIds.Contains(sharedRegionId) &&
            _localAccuracyRatings.TryGetValue(sharedRegionId, out decimal measuredRating)
                ? measuredRating
                : 0.0m;
        string serverText = _serverAccuracyRatings.TryGetValue(sharedRegionId, out decimal rating)
            ? $"  •  Server {rating:0.00}%"
            : string.Empty;
        SetHelpLabelText(_accuracyDetails, $"Accuracy rating: Local {localRating:0.00}%{serverText}");
    }

    /// <summary>
    /// Must produce the same ids used by the snapshot and ApplySharedRegion. Return route stops and
    /// the final return spot map to null because they are never shared.
    /// </summary>
    private string? GetSelectedSharedRegionId()
    {
        if (!TryGetSelectedOption(out CalibrationRegionOption? option) || option is null)
        {
            return null;
        }

        return option.Kind switch
        {
            CalibrationRegionKind.PlayerHp => "player_hp",
            CalibrationRegionKind.PlayerMp => "player_mp",
            CalibrationRegionKind.PlayerSp => "player_sp",
            CalibrationRegionKind.TargetHp => "target_hp",
            CalibrationRegionKind.AttackButton => "attack_button",
            CalibrationRegionKind.PartyMemberHp when option.PartyMemberIndex is int memberIndex =>
                SharedCalibrationRegionCatalog.PartyMemberHp(memberIndex + 1),
            CalibrationRegionKind.PartyStatus => "party_indicator",
            CalibrationRegionKind.PartyInvitationPresence => "party_invitation_marker",
            CalibrationRegionKind.PartyApproveButton => "party_accept",
            CalibrationRegionKind.PartyDeclineButton => "party_reject",
            CalibrationRegionKind.RespawnWindow => "respawn_window",
            CalibrationRegionKind.RespawnInPartyButton => "respawn_in_party",
            CalibrationRegionKind.LeaderButton => "leader",
            CalibrationRegionKind.RespawnNotInPartyButton => "respawn_not_in_party",
            _ => null
        };
    }

    /// <summary>
    /// Commits edits, then reads the screenshot pixels inside the selected region, telling the
    /// analyzer whether a stat bar is selected. A failed analysis only shows its message. On
    /// success the color and the suggested tolerance are written while the guard flag is raised,
    /// then committed with one apply, so the region is not rebuilt twice with mixed values.
    /// </summary>
    private void DetectRegionColorButton_Click(object? sender, EventArgs e)
    {
        ApplySelectedRegionOptions();
        Rectangle imageRegion = GetSelectedRectangle();
        using BitmapPixelReader pixelReader = new(_screenshot);
        RegionColorAnalysisResult result = RegionColorAnalyzer.Analyze(
            pixelReader,
            _screenshot.Size,
            imageRegion,
            IsGaugeSelected());
        if (!result.Success)
        {
            SetHelpLabelText(_status, result.Message);
            return;
        }

        // Builds uppercase #RRGGBB, so a color of (255, 0, 16) becomes "#FF0010".
        string detectedColorText = $"#{result.DetectedColor.R:X2}{result.DetectedColor.G:X2}{result.DetectedColor.B:X2}";
        _isUpdatingControls = true;
        try
        {
            _colorSelector.Text = detectedColorText;
            // Clamped to the tolerance box's 1–100 range, since an out-of-range value would throw.
            _regionColorTolerance.Value = Math.Clamp(
                result.SuggestedTolerancePercent,
                (int)_regionColorTolerance.Minimum,
                (int)_regionColorTolerance.Maximum);
        }
        finally
        {
            _isUpdatingControls = false;
        }

        ApplySelectedRegionOptions();
        // In missing-background mode the Target HP gauge does not use this color, so the status
        // adds a note about when it does apply.
        string targetHpNote = IsTargetHpSelected() && ReadSelectedDetectionMode() == ScreenGaugeDetectionMode.MissingHpBackground
            ? " It will be used when Target HP detection is set to Fill color."
            : string.Empty;
        SetHelpLabelText(_status, result.Message + targetHpNote);
    }

    /// <summary>
    /// Detection mode is offered only for Target HP, because CreateGauge forces fill color for
    /// every other gauge.
    /// </summary>
    private void SetHpControlsEnabled(bool enabled)
    {
        bool enableDetectionMode = enabled && IsTargetHpSelected();
        _detectionModeSelector.Enabled = enableDetectionMode;
        _minimumPercent.Enabled = enabled;
    }

    private void LoadVisualControls(ScreenRegionConfig region)
    {
        LoadVisualControls(region.Color, region.ColorTolerancePercent, region.Anchor);
    }

    /// <summary>
    /// A blank color is shown as "Auto", which ReadColor turns back into an empty string, so the
    /// round trip keeps it blank.
    /// </summary>
    private void LoadVisualControls(string color, int tolerance, ScreenRegionAnchor anchor)
    {
        _colorSelector.Text = string.IsNullOrWhiteSpace(color) ? "Auto" : color;
        _regionColorTolerance.Value = Math.Clamp(
            tolerance,
            (int)_regionColorTolerance.Minimum,
            (int)_regionColorTolerance.Maximum);
        // SelectedItem is matched against the item strings added in InitializeComponent, so
        // FormatAnchor's text must match them exactly.
        _regionAnchorSelector.SelectedItem = FormatAnchor(anchor);
    }

    /// <summary>
    /// Runs the respawn detector on the screenshot with the current window and settings, so the
    /// status line reports a live match result each time the window is selected or edited.
    /// </summary>
    private string GetRespawnWindowInstructions()
    {
        using BitmapPixelReader pixelReader = new(_screenshot);
        RespawnWindowDetectionResult result = RespawnVisualDetector.Detect(
            pixelReader,
            _screenshot.Size,
            RespawnWindow,
            CreateRespawnVisualDetection());
        string status = result.IsVisible
            ? $"Detected {FormatRespawnProfile(result.MatchedProfile)} at {result.ConfidencePercent}% confidence"
            : $"No respawn window detected ({result.ConfidencePercent}% confidence)";
        return "Fit the box around the complete respawn popup. " +
            $"{status}. Automatic mode supports legacy red and current gold HUDs.";
    }

    private static string FormatRespawnProfile(RespawnHudProfile profile)
    {
        return profile switch
        {
            RespawnHudProfile.LegacyRed => "Legacy red",
            RespawnHudProfile.Gold => "Gold",
            RespawnHudProfile.CustomAccent => "Custom accent",
            _ => "Automatic"
        };
    }

    /// <summary>
    /// Anything not listed, including "Proportional (legacy)" and no selection, maps to
    /// Proportional.
    /// </summary>
    private ScreenRegionAnchor ReadAnchor()
    {
        return _regionAnchorSelector.SelectedItem?.ToString() switch
        {
            "Center" => ScreenRegionAnchor.Center,
            "Top left" => ScreenRegionAnchor.TopLeft,
            "Top right" => ScreenRegionAnchor.TopRight,
            "Bottom left" => ScreenRegionAnchor.BottomLeft,
            "Bottom right" => ScreenRegionAnchor.BottomRight,
            _ => ScreenRegionAnchor.Proportional
        };
    }

    private static string FormatAnchor(ScreenRegionAnchor anchor)
    {
        return anchor switch
        {
            ScreenRegionAnchor.Center => "Center",
            ScreenRegionAnchor.TopLeft => "Top left",
            ScreenRegionAnchor.TopRight => "Top right",
            ScreenRegionAnchor.BottomLeft => "Bottom left",
            ScreenRegionAnchor.BottomRight => "Bottom right",
            _ => "Proportional (legacy)"
        };
    }

    /// <summary>
    /// Clamps into each control's range, because an out-of-range Value throws, and keeps width and
    /// height at least 1. X of -5 becomes 0, X of 12000 becomes 10000, and width 0 becomes 1.
    /// Callers raise the guard flag when these writes must not commit.
    /// </summary>
    private void SetCoordinateControls(Rectangle rectangle)
    {
        _xValue.Value = Math.Clamp(rectangle.X, (int)_xValue.Minimum, (int)_xValue.Maximum);
        _yValue.Value = Math.Clamp(rectangle.Y, (int)_yValue.Minimum, (int)_yValue.Maximum);
        _widthValue.Value = Math.Clamp(Math.Max(1, rectangle.Width), (int)_widthValue.Minimum, (int)_widthValue.Maximum);
        _heightValue.Value = Math.Clamp(Math.Max(1, rectangle.Height), (int)_heightValue.Minimum, (int)_heightValue.Maximum);
    }

    /// <summary>
    /// Commits the editors first, so the properties the caller reads include the last change.
    /// </summary>
    private void SaveButton_Click(object? sender, EventArgs e)
    {
        ApplySelectedRegionOptions();
        DialogResult = DialogResult.OK;
        Close();
    }

    /// <summary>
    /// Starts a drag only for the left button, on the shown image, on or near the selected region.
    /// Fixed return targets always move as a whole and never resize. Capturing the mouse keeps move
    /// and up events coming while the pointer is outside the preview.
    /// </summary>
    private void Preview_MouseDown(object? sender, MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Left || !TryTranslatePreviewPoint(e.Location, out Point imagePoint))
        {
            return;
        }

        Rectangle currentRegion = GetSelectedRectangle();
        if (!TryHitSelectedRegion(imagePoint, currentRegion, out CalibrationResizeEdges edges))
        {
            return;
        }

        _dragStart = imagePoint;
        _dragOrigin = currentRegion;
        _dragEdges = IsFixedReturnTargetSelected()
            ? CalibrationResizeEdges.None
            : edges;
        _preview.Capture = true;
    }

    /// <summary>
    /// Outside the shown image it only resets the cursor when no drag is active; the drag pauses
    /// until the pointer comes back. While hovering, the cursor shows the edge or move action.
    /// While dragging, the region is recomputed from the drag origin, and a move is clamped so the
    /// whole box stays on the screenshot.
    /// </summary>
    private void Preview_MouseMove(object? sender, MouseEventArgs e)
    {
        if (!TryTranslatePreviewPoint(e.Location, out Point imagePoint))
        {
            if (!_dragStart.HasValue)
            {
                _preview.Cursor = Cursors.Default;
            }

            return;
        }

        if (!_dragStart.HasValue)
        {
            _preview.Cursor = TryHitSelectedRegion(
                imagePoint,
                GetSelectedRectangle(),
                out CalibrationResizeEdges edges)
                    ? IsFixedReturnTargetSelected() ? Cursors.SizeAll : GetResizeCursor(edges)
                    : Cursors.Default;
            return;
        }

        int deltaX = imagePoint.X - _dragStart.Value.X;
        int deltaY = imagePoint.Y - _dragStart.Value.Y;
        // Moving keeps the size and clamps the top-left corner. On a 1920 wide screenshot, a 200
        // wide box at X 1700 dragged 50 to the right stops at 1720.
        Rectangle rectangle = _dragEdges == CalibrationResizeEdges.None
            ? new(
                Math.Clamp(_dragOrigin.X + deltaX, 0, Math.Max(0, _screenshot.Width - _dragOrigin.Width)),
                Math.Clamp(_dragOrigin.Y + deltaY, 0, Math.Max(0, _screenshot.Height - _dragOrigin.Height)),
                _dragOrigin.Width,
                _dragOrigin.Height)
            : ResizeRegion(_dragOrigin, deltaX, deltaY, _dragEdges, _screenshot.Size);

        // All four coordinate boxes are written under the guard, then committed once. Otherwise
        // each write would commit a mix of new and old values, such as a new X with the old Y.
        _isUpdatingControls = true;
        try
        {
            SetCoordinateControls(rectangle);
        }
        finally
        {
            _isUpdatingControls = false;
        }

        // Commits through the same path as typed values, so fixed return targets are repositioned
        // by PlaceFixedReturnSpot here too.
        ApplySelectedRegionOptions();
        _preview.Invalidate();
    }

    /// <summary>
    /// Ends any active drag whichever button is released, and releases the mouse capture taken on
    /// mouse down.
    /// </summary>
    private void Preview_MouseUp(object? sender, MouseEventArgs e)
    {
        if (!_dragStart.HasValue)
        {
            return;
        }

        _dragStart = null;
        _dragEdges = CalibrationResizeEdges.None;
        _preview.Capture = false;
        _currentDrag = Rectangle.Empty;
        _preview.Invalidate();
    }

    /// <summary>
    /// Tolerance is in image pixels. Left is preferred over right, and top over bottom, when a
    /// narrow region puts both edges within reach. A hit counts when it lands on an edge or inside
    /// the region. With region (100,100,50,20) and tolerance 6, point (97,95) gives Left and Top,
    /// point (120,110) gives None but still returns true, which means move.
    /// </summary>
    private bool TryHitSelectedRegion(
        Point imagePoint,
        Rectangle region,
        out CalibrationResizeEdges edges)
    {
        edges = CalibrationResizeEdges.None;
        // A region with no area cannot be grabbed at all.
        if (region.Width <= 0 || region.Height <= 0)
        {
            return false;
        }

        int tolerance = GetImageHitTolerance();
        Rectangle expanded = region;
        expanded.Inflate(tolerance, tolerance);
        if (!expanded.Contains(imagePoint))
        {
            return false;
        }

        bool withinVerticalSpan =
            imagePoint.Y >= region.Top - tolerance &&
            imagePoint.Y <= region.Bottom + tolerance;
        bool withinHorizontalSpan =
            imagePoint.X >= region.Left - tolerance &&
            imagePoint.X <= region.Right + tolerance;

        if (withinVerticalSpan && Math.Abs(imagePoint.X - region.Left) <= tolerance)
        {
            edges |= CalibrationResizeEdges.Left;
        }
        else if (withinVerticalSpan && Math.Abs(imagePoint.X - region.Right) <= tolerance)
        {
            edges |= CalibrationResizeEdges.Right;
        }

        if (withinHorizontalSpan && Math.Abs(imagePoint.Y - region.Top) <= tolerance)
        {
            edges |= CalibrationResizeEdges.Top;
        }
        else if (withinHorizontalSpan && Math.Abs(imagePoint.Y - region.Bottom) <= tolerance)
        {
            edges |= CalibrationResizeEdges.Bottom;
        }

        return edges != CalibrationResizeEdges.None || region.Contains(imagePoint);
    }

    /// <summary>
    /// Converts a 6-pixel grab margin on screen into image pixels, with at least 3. A 1920 wide
    /// screenshot shown 960 wide scales by 2, giving 12. The fallback is 5 when the image area
    /// cannot be measured.
    /// </summary>
    private int GetImageHitTolerance()
    {
        if (!TryGetImageBounds(out Rectangle bounds) || bounds.Width <= 0 || bounds.Height <= 0)
        {
            return 5;
        }

        double scaleX = _screenshot.Width / (double)bounds.Width;
        double scaleY = _screenshot.Height / (double)bounds.Height;
        return Math.Max(3, (int)Math.Ceiling(6 * Math.Max(scaleX, scaleY)));
    }

    /// <summary>
    /// Left with Top, or Right with Bottom, gives the NW–SE diagonal; the other corners give NE–SW.
    /// No edge means a move, shown as SizeAll.
    /// </summary>
    private static Cursor GetResizeCursor(CalibrationResizeEdges edges)
    {
        bool horizontal = edges.HasFlag(CalibrationResizeEdges.Left) ||
            edges.HasFlag(CalibrationResizeEdges.Right);
        bool vertical = edges.HasFlag(CalibrationResizeEdges.Top) ||
            edges.HasFlag(CalibrationResizeEdges.Bottom);

        if (horizontal && vertical)
        {
            bool diagonalNwSe =
                edges.HasFlag(CalibrationResizeEdges.Left) ==
                edges.HasFlag(CalibrationResizeEdges.Top);
            return diagonalNwSe ? Cursors.SizeNWSE : Cursors.SizeNESW;
        }

        if (horizontal)
        {
            return Cursors.SizeWE;
        }

        if (vertical)
        {
            return Cursors.SizeNS;
        }

        return Cursors.SizeAll;
    }

    /// <summary>
    /// Moves only the flagged edges. Each edge is clamped to the bounds while staying at least
    /// minimumSize from the opposite edge. Left and top are computed first, so right and bottom use
    /// the new values. With LTRB (100,100,150,120), Left and deltaX +60 stops at 148, giving width
    /// 2. Right and deltaX -100 stops at 102.
    /// </summary>
    internal static Rectangle ResizeRegion(
        Rectangle origin,
        int deltaX,
        int deltaY,
        CalibrationResizeEdges edges,
        Size bounds,
        int minimumSize = 2)
    {
        int left = origin.Left;
        int top = origin.Top;
        int right = origin.Right;
        int bottom = origin.Bottom;
        // A minimum below 1 is raised to 1, so a resized region never collapses to zero width or
        // height.
        int minimum = Math.Max(1, minimumSize);

        if (edges.HasFlag(CalibrationResizeEdges.Left))
        {
            left = Math.Clamp(origin.Left + deltaX, 0, Math.Max(0, right - minimum));
        }

        if (edges.HasFlag(CalibrationResizeEdges.Right))
        {
            right = Math.Clamp(origin.Right + deltaX, Math.Min(bounds.Width, left + minimum), bounds.Width);
        }

        if (edges.HasFlag(CalibrationResizeEdges.Top))
        {
            top = Math.Clamp(origin.Top + deltaY, 0, Math.Max(0, bottom - minimum));
        }

        if (edges.HasFlag(CalibrationResizeEdges.Bottom))
        {
            bottom = Math.Clamp(origin.Bottom + deltaY, Math.Min(bounds.Height, top + minimum), bounds.Height);
        }

        return Rectangle.FromLTRB(left, top, right, bottom);
    }

    /// <summary>
    /// Unselected regions are drawn first and the selected one last, so it sits on top; any drag
    /// preview box comes after both. With no selection, every region is drawn as unselected.
    /// </summary>
    private void Preview_Paint(object? sender, PaintEventArgs e)
    {
        e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

        _ = TryGetSelectedOption(out CalibrationRegionOption? selectedOption);
        IReadOnlyList<CalibrationPreviewRegion> regions = CreatePreviewRegions();

        // Options are compared with record equality; display texts differ between entries, so this
        // matches only the selected entry.
        foreach (CalibrationPreviewRegion region in regions.Where(region => region.Option != selectedOption))
        {
            DrawRegion(e.Graphics, region.Bounds, region.Color, region.Option.Text, false);
        }

        CalibrationPreviewRegion? selectedRegion = regions.FirstOrDefault(region => region.Option == selectedOption);
        if (selectedRegion is not null)
        {
            DrawRegion(e.Graphics, selectedRegion.Bounds, selectedRegion.Color, selectedRegion.Option.Text, true);
        }

        if (!_currentDrag.IsEmpty)
        {
            DrawRegion(e.Graphics, _currentDrag, Color.FromArgb(28, 95, 137), "New", true);
        }
    }

    /// <summary>
    /// Collects every option that has known bounds, in the selector's order.
    /// </summary>
    private IReadOnlyList<CalibrationPreviewRegion> CreatePreviewRegions()
    {
        List<CalibrationPreviewRegion> regions = [];
        foreach (CalibrationRegionOption option in _regionOptions)
        {
            if (TryCreatePreviewRegion(option, out CalibrationPreviewRegion? region))
            {
                regions.Add(region!);
            }
        }

        return regions;
    }

    /// <summary>
    /// Picks the bounds field and outline color for the option's kind. Route stops whose index is
    /// out of range yield no preview region.
    /// </summary>
    private bool TryCreatePreviewRegion(
        CalibrationRegionOption option,
        out CalibrationPreviewRegion? region)
    {
        (Rectangle bounds, Color color)? match = option.Kind switch
        {
            CalibrationRegionKind.PlayerHp => (_playerHpRegion, Color.FromArgb(64, 196, 99)),
            CalibrationRegionKind.PlayerMp => (_playerMpRegion, Color.FromArgb(45, 128, 214)),
            CalibrationRegionKind.PlayerSp => (_playerSpRegion, Color.FromArgb(230, 177, 32)),
            CalibrationRegionKind.TargetHp => (_targetHpRegion, Color.FromArgb(218, 76, 76)),
            CalibrationRegionKind.AttackButton => (_attackButtonRegion, Color.FromArgb(245, 158, 66)),
            CalibrationRegionKind.PartyMemberHp when option.PartyMemberIndex is int memberIndex =>
                (_partyMemberHpRegions[memberIndex], Color.FromArgb(234, 112, 112)),
            CalibrationRegionKind.PartyStatus => (_partyRegion, Color.FromArgb(132, 89, 196)),
            CalibrationRegionKind.PartyApproveButton => (_partyApproveButtonRegion, Color.FromArgb(52, 168, 83)),
            CalibrationRegionKind.PartyInvitationPresence => (_partyInvitationPresenceRegion, Color.FromArgb(230, 177, 32)),
            CalibrationRegionKind.PartyDeclineButton => (_partyDeclineButtonRegion, Color.FromArgb(218, 76, 76)),
            CalibrationRegionKind.RespawnWindow => (_respawnWindowRegion, Color.FromArgb(196, 72, 72)),
            CalibrationRegionKind.RespawnInPartyButton => (_respawnInPartyButtonRegion, Color.FromArgb(52, 168, 83)),
            CalibrationRegionKind.LeaderButton => (_leaderButtonRegion, Color.FromArgb(53, 92, 166)),
            CalibrationRegionKind.RespawnNotInPartyButton => (_respawnNotInPartyButtonRegion, Color.FromArgb(40, 137, 72)),
            CalibrationRegionKind.ReturnSpot => (_returnSpotRegion, Color.FromArgb(41, 182, 246)),
            CalibrationRegionKind.ReturnWaypoint when option.WaypointIndex is int waypointIndex &&
                waypointIndex >= 0 && waypointIndex < _returnWaypointRegions.Count =>
                (_returnWaypointRegions[waypointIndex].ToRectangle(), Color.FromArgb(171, 71, 188)),
            _ => null
        };

        if (match is null)
        {
            region = null;
            return false;
        }

        region = new CalibrationPreviewRegion(option, match.Value.bounds, match.Value.color);
        return true;
    }

    /// <summary>
    /// Regions one pixel or smaller in either direction are skipped, so placeholders and unset
    /// regions stay invisible. Unselected boxes get a faint outline and a nearly clear fill. The
    /// selected box gets a black and white halo under a thick yellow outline, plus corner handles
    /// and a label.
    /// </summary>
    private void DrawRegion(Graphics graphics, Rectangle imageRegion, Color color, string label, bool selected)
    {
        if (imageRegion.Width <= 1 || imageRegion.Height <= 1)
        {
            return;
        }

        if (!TryTranslateImageRectangle(imageRegion, out Rectangle previewRegion))
        {
            return;
        }

        // The two-argument Color.FromArgb keeps the RGB of the given color and replaces only its
        // alpha.
        Color outlineColor = selected ? SelectedRegionColor : Color.FromArgb(90, color);
        using SolidBrush fill = new(Color.FromArgb(selected ? 62 : 10, outlineColor));
        using Pen pen = new(outlineColor, selected ? 3 : 1);
        graphics.FillRectangle(fill, previewRegion);
        if (selected)
        {
            using Pen outerPen = new(Color.FromArgb(220, Color.Black), 7);
            using Pen innerPen = new(Color.FromArgb(245, Color.White), 5);
            graphics.DrawRectangle(outerPen, previewRegion);
            graphics.DrawRectangle(innerPen, previewRegion);
        }

        graphics.DrawRectangle(pen, previewRegion);
        if (selected)
        {
            DrawSelectionHandles(graphics, previewRegion);
        }

        if (selected)
        {
            DrawRegionLabel(graphics, previewRegion, label);
        }
    }

    /// <summary>
    /// Puts the label just above the region, clamped inside the preview horizontally. When there is
    /// no room above it moves inside the region's top: a region at top 10 with a 22 pixel label
    /// gives y = -16, so y becomes 14.
    /// </summary>
    private void DrawRegionLabel(Graphics graphics, Rectangle previewRegion, string label)
    {
        SizeF textSize = graphics.MeasureString(label, Font);
        int width = Math.Min(_preview.ClientSize.Width, (int)Math.Ceiling(textSize.Width) + 12);
        int height = (int)Math.Ceiling(textSize.Height) + 6;
        int x = Math.Clamp(previewRegion.Left, 0, Math.Max(0, _preview.ClientSize.Width - width));
        int y = previewRegion.Top - height - 4;
        if (y < 0)
        {
            y = Math.Clamp(previewRegion.Top + 4, 0, Math.Max(0, _preview.ClientSize.Height - height));
        }

        Rectangle labelRectangle = new(x, y, width, height);
        using SolidBrush background = new(Color.FromArgb(238, SelectedRegionColor));
        using Pen border = new(Color.FromArgb(230, Color.Black), 1);
        using SolidBrush text = new(Color.FromArgb(24, 29, 36));
        graphics.FillRectangle(background, labelRectangle);
        graphics.DrawRectangle(border, labelRectangle);
        graphics.DrawString(label, Font, text, labelRectangle.Left + 6, labelRectangle.Top + 3);
    }

    /// <summary>
    /// Handle size is one fifth of the shorter side, kept between 5 and 10, and each handle is
    /// centered on a corner. A 100x40 box gets 8 pixel handles inset by 4. The handles are only
    /// drawn; hit testing uses the grab margin instead.
    /// </summary>
    private static void DrawSelectionHandles(Graphics graphics, Rectangle previewRegion)
    {
        int size = Math.Clamp(Math.Min(previewRegion.Width, previewRegion.Height) / 5, 5, 10);
        int inset = size / 2;
        Rectangle[] handles =
        [
            new(previewRegion.Left - inset, previewRegion.Top - inset, size, size),
            new(previewRegion.Right - inset, previewRegion.Top - inset, size, size),
            new(previewRegion.Left - inset, previewRegion.Bottom - inset, size, size),
            new(previewRegion.Right - inset, previewRegion.Bottom - inset, size, size)
        ];
        using SolidBrush handleFill = new(SelectedRegionColor);
        using Pen handleBorder = new(Color.Black, 1);
        foreach (Rectangle handle in handles)
        {
            graphics.FillRectangle(handleFill, handle);
            graphics.DrawRectangle(handleBorder, handle);
        }
    }

    /// <summary>
    /// The one path from editor values to stored regions. It does nothing while the guard flag is
    /// raised. Invite regions become PartyInviteButtonRegion, and other simple regions become
    /// ScreenRegionConfig with the current color, tolerance and anchor. Fixed return targets are
    /// snapped into place and written back to the editors. Everything else is treated as a gauge.
    /// </summary>
    private void ApplySelectedRegionOptions()
    {
        if (_isUpdatingControls)
        {
            return;
        }

        Rectangle coordinates = ReadCoordinateControls();
        // Each test re-reads the selector and gets the same option; the first matching kind
        // returns.
        if (TryGetSelectedOption(out CalibrationRegionOption? selectedOption) &&
            selectedOption?.Kind == CalibrationRegionKind.PartyInvitationPresence)
        {
            _partyInvitationPresenceRegion = coordinates;
            PartyInvitationPresence = CreatePartyInviteButtonRegion(_partyInvitationPresenceRegion);
            _preview.Invalidate();
            return;
        }

        if (TryGetSelectedOption(out selectedOption) &&
            selectedOption?.Kind == CalibrationRegionKind.PartyApproveButton)
        {
            _partyApproveButtonRegion = coordinates;
            PartyApproveButton = CreatePartyInviteButtonRegion(_partyApproveButtonRegion);
            _preview.Invalidate();
            return;
        }

        if (TryGetSelectedOption(out selectedOption) &&
            selectedOption?.Kind == CalibrationRegionKind.PartyDeclineButton)
        {
            _partyDeclineButtonRegion = coordinates;
            PartyDeclineButton = CreatePartyInviteButtonRegion(_partyDeclineButtonRegion);
            _preview.Invalidate();
            return;
        }

        if (TryGetSelectedOption(out selectedOption) && selectedOption is not null)
        {
            switch (selectedOption.Kind)
            {
                case CalibrationRegionKind.PartyStatus:
                    _partyRegion = coordinates;
                    PartyIndicator = CreateScreenRegion(_partyRegion);
                    _preview.Invalidate();
                    return;
                case CalibrationRegionKind.AttackButton:
                    _attackButtonRegion = coordinates;
                    AttackButton = CreateScreenRegion(_attackButtonRegion);
                    _preview.Invalidate();
                    return;
                case CalibrationRegionKind.RespawnWindow:
                    _respawnWindowRegion = coordinates;
                    RespawnWindow = CreateScreenRegion(_respawnWindowRegion);
                    // Must follow the RespawnWindow update, because the detector settings copy its
                    // color, tolerance and anchor; the status line then shows a fresh detection
                    // result.
                    _respawnVisualDetection = CreateRespawnVisualDetection();
                    SetHelpLabelText(_status, GetRespawnWindowInstructions());
                    _preview.Invalidate();
                    return;
                case CalibrationRegionKind.RespawnInPartyButton:
                    _respawnInPartyButtonRegion = coordinates;
                    RespawnInPartyButton = CreateScreenRegion(_respawnInPartyButtonRegion);
                    _preview.Invalidate();
                    return;
                case CalibrationRegionKind.LeaderButton:
                    _leaderButtonRegion = coordinates;
                    LeaderButton = CreateScreenRegion(_leaderButtonRegion);
                    _preview.Invalidate();
                    return;
                case CalibrationRegionKind.RespawnNotInPartyButton:
                    _respawnNotInPartyButtonRegion = coordinates;
                    RespawnNotInPartyButton = CreateScreenRegion(_respawnNotInPartyButtonRegion);
                    _preview.Invalidate();
                    return;
                case CalibrationRegionKind.ReturnSpot:
                    // Only the top-left corner from the editors is used; placement decides the
                    // final position and size.
                    _returnSpotRegion = AutoRespawnConfig.PlaceFixedReturnSpot(new Point(coordinates.Left, coordinates.Top), _screenshot.Size);
                    ReturnSpot = CreateScreenRegion(_returnSpotRegion);
                    _isUpdatingControls = true;
                    try
                    {
                        // Written back under the guard because placement may change what the
                        // editors show; without it, the write would re-enter this method.
                        SetCoordinateControls(_returnSpotRegion);
                    }
                    finally
                    {
                        _isUpdatingControls = false;
                    }

                    _preview.Invalidate();
                    return;
                case CalibrationRegionKind.ReturnWaypoint when selectedOption.WaypointIndex is int waypointIndex &&
                    waypointIndex >= 0 && waypointIndex < _returnWaypointRegions.Count:
                    Rectangle waypointRegion = AutoRespawnConfig.PlaceFixedReturnSpot(new Point(coordinates.Left, coordinates.Top), _screenshot.Size);
                    _returnWaypointRegions[waypointIndex] = CreateScreenRegion(waypointRegion);
                    _isUpdatingControls = true;
                    try
                    {
                        SetCoordinateControls(waypointRegion);
                    }
                    finally
                    {
                        _isUpdatingControls = false;
                    }

                    _preview.Invalidate();
                    return;
            }
        }

        // Reached for the stat bar kinds, which SetSelectedGauge stores with gauge-only fields
        // such as minimum percent and detection mode.
        SetSelectedGauge(coordinates);
        _preview.Invalidate();
    }

    /// <summary>
    /// Width and height are raised to 1 because the boxes now allow 0.
    /// </summary>
    private Rectangle ReadCoordinateControls()
    {
        int x = Convert.ToInt32(_xValue.Value);
        int y = Convert.ToInt32(_yValue.Value);
        int width = Math.Max(1, Convert.ToInt32(_widthValue.Value));
        int height = Math.Max(1, Convert.ToInt32(_heightValue.Value));
        return new Rectangle(x, y, width, height);
    }

    /// <summary>
    /// Detection mode comes from the selector only for Target HP; every other gauge is stored with
    /// fill-color detection.
    /// </summary>
    private ScreenGaugeConfig CreateGauge(Rectangle rectangle)
    {
        return new ScreenGaugeConfig(
            rectangle.X,
            rectangle.Y,
            rectangle.Width,
            rectangle.Height,
            ReadColor(),
            Convert.ToInt32(_minimumPercent.Value),
            IsTargetHpSelected()
                ? ReadSelectedDetectionMode()
                : ScreenGaugeDetectionMode.FillColor,
            Convert.ToInt32(_regionColorTolerance.Value),
            ReadAnchor());
    }

    private bool IsTargetHpSelected()
    {
        return TryGetSelectedOption(out CalibrationRegionOption? option) &&
            option?.Kind == CalibrationRegionKind.TargetHp;
    }

    /// <summary>
    /// Tells the color analyzer whether a stat bar or a button-like region is being sampled.
    /// </summary>
    private bool IsGaugeSelected()
    {
        return TryGetSelectedOption(out CalibrationRegionOption? option) &&
            option?.Kind is CalibrationRegionKind.PlayerHp
                or CalibrationRegionKind.PlayerMp
                or CalibrationRegionKind.PlayerSp
                or CalibrationRegionKind.TargetHp
                or CalibrationRegionKind.PartyMemberHp;
    }

    /// <summary>
    /// The final return spot and the route stops share fixed-size placement and move-only dragging.
    /// </summary>
    private bool IsFixedReturnTargetSelected()
    {
        return TryGetSelectedOption(out CalibrationRegionOption? option) &&
            option?.Kind is CalibrationRegionKind.ReturnSpot
                or CalibrationRegionKind.ReturnWaypoint;
    }

    /// <summary>
    /// Anything other than the exact missing-background text, including no selection, reads as fill
    /// color.
    /// </summary>
    private ScreenGaugeDetectionMode ReadSelectedDetectionMode()
    {
        return string.Equals(
                _detectionModeSelector.SelectedItem?.ToString(),
                MissingBackgroundDetectionText,
                StringComparison.Ordinal)
            ? ScreenGaugeDetectionMode.MissingHpBackground
            : ScreenGaugeDetectionMode.FillColor;
    }

    private static string FormatDetectionMode(ScreenGaugeDetectionMode detectionMode)
    {
        return detectionMode == ScreenGaugeDetectionMode.MissingHpBackground
            ? MissingBackgroundDetectionText
            : FillColorDetectionText;
    }

    private void SetGaugeInstructions(ScreenGaugeDetectionMode detectionMode)
    {
        SetHelpLabelText(_status, IsTargetHpSelected() && detectionMode == ScreenGaugeDetectionMode.MissingHpBackground
            ? "Fit the box tightly around the Target HP fill area. HP is measured from the gray or black missing-health segment on the right."
            : "Adjust X, Y, W, and H to fit the selected stat bar.");
    }

    private PartyInviteButtonRegion CreatePartyInviteButtonRegion(Rectangle rectangle)
    {
        return new PartyInviteButtonRegion(
            rectangle.X,
            rectangle.Y,
            rectangle.Width,
            rectangle.Height,
            ReadColor(),
            Convert.ToInt32(_regionColorTolerance.Value),
            ReadAnchor());
    }

    private ScreenRegionConfig CreateScreenRegion(Rectangle rectangle)
    {
        return new ScreenRegionConfig(
            rectangle.X,
            rectangle.Y,
            rectangle.Width,
            rectangle.Height,
            ReadColor(),
            Convert.ToInt32(_regionColorTolerance.Value),
            ReadAnchor());
    }

    /// <summary>
    /// Trims the text first. "Auto" in any case becomes an empty string. Named colors match
    /// case-insensitively and are returned in their canonical case, so "gold" gives "Gold". Any
    /// other text is passed to NormalizeAccentColor.
    /// </summary>
    private string ReadColor()
    {
        string selectedColor = _colorSelector.Text.Trim();
        if (string.Equals(selectedColor, "Auto", StringComparison.OrdinalIgnoreCase))
        {
            return string.Empty;
        }

        foreach (string color in new[] { "Red", "Green", "Yellow", "Gold", "Blue" })
        {
            if (string.Equals(selectedColor, color, StringComparison.OrdinalIgnoreCase))
            {
                return color;
            }
        }

        return RespawnVisualDetectionConfig.NormalizeAccentColor(selectedColor);
    }

    /// <summary>
    /// Keeps the current detector settings but stamps the current schema version and copies the
    /// window's color, tolerance and anchor. RespawnWindow must be updated before this is called,
    /// or stale values are copied.
    /// </summary>
    private RespawnVisualDetectionConfig CreateRespawnVisualDetection()
    {
        return _respawnVisualDetection with
        {
            SchemaVersion = RespawnVisualDetectionConfig.CurrentSchemaVersion,
            AccentColor = RespawnWindow.Color,
            ColorTolerancePercent = RespawnWindow.ColorTolerancePercent,
            WindowAnchor = RespawnWindow.Anchor
        };
    }

    /// <summary>
    /// A blank window color takes both accent color and tolerance from the detector settings, and a
    /// proportional anchor takes the detector's window anchor. A window with "", 18 and
    /// Proportional, merged with "Gold", 25 and Center, becomes "Gold", 25 and Center. A window
    /// already set to "Red" keeps its color and tolerance.
    /// </summary>
    private static ScreenRegionConfig MergeLegacyRespawnVisualSettings(
        ScreenRegionConfig region,
        RespawnVisualDetectionConfig legacy)
    {
        bool legacyAuto = string.IsNullOrWhiteSpace(region.Color);
        return region with
        {
            Color = legacyAuto ? legacy.AccentColor : region.Color,
            ColorTolerancePercent = legacyAuto
                ? legacy.ColorTolerancePercent
                : region.ColorTolerancePercent,
            Anchor = region.Anchor == ScreenRegionAnchor.Proportional
                ? legacy.WindowAnchor
                : region.Anchor
        };
    }

    /// <summary>
    /// Supplies color, tolerance and anchor for the simple regions. With no selection or any other
    /// kind it falls back to the attack button. Invite buttons are converted so one loader handles
    /// them all.
    /// </summary>
    private ScreenRegionConfig GetSelectedRegionConfig()
    {
        if (!TryGetSelectedOption(out CalibrationRegionOption? option) || option is null)
        {
            return AttackButton;
        }

        return option.Kind switch
        {
            CalibrationRegionKind.AttackButton => AttackButton,
            CalibrationRegionKind.PartyStatus => PartyIndicator,
            CalibrationRegionKind.PartyInvitationPresence => ToScreenRegion(PartyInvitationPresence),
            CalibrationRegionKind.RespawnWindow => RespawnWindow,
            CalibrationRegionKind.RespawnInPartyButton => RespawnInPartyButton,
            CalibrationRegionKind.LeaderButton => LeaderButton,
            CalibrationRegionKind.RespawnNotInPartyButton => RespawnNotInPartyButton,
            CalibrationRegionKind.ReturnSpot => ReturnSpot,
            CalibrationRegionKind.ReturnWaypoint when option.WaypointIndex is int waypointIndex &&
                waypointIndex >= 0 && waypointIndex < _returnWaypointRegions.Count =>
                _returnWaypointRegions[waypointIndex],
            CalibrationRegionKind.PartyApproveButton => ToScreenRegion(PartyApproveButton),
            CalibrationRegionKind.PartyDeclineButton => ToScreenRegion(PartyDeclineButton),
            _ => AttackButton
        };
    }

    private static ScreenRegionConfig ToScreenRegion(PartyInviteButtonRegion region)
    {
        return new ScreenRegionConfig(region.X, region.Y, region.Width, region.Height, region.Color, region.ColorTolerancePercent, region.Anchor);
    }

    /// <summary>
    /// Party members get default bounds the first time they are read, and any unmatched kind falls
    /// back to Player HP.
    /// </summary>
    private ScreenGaugeConfig GetSelectedGauge()
    {
        if (!TryGetSelectedOption(out CalibrationRegionOption? option) || option is null)
        {
            return PlayerHpGauge;
        }

        return option.Kind switch
        {
            CalibrationRegionKind.PlayerMp => PlayerMpGauge,
            CalibrationRegionKind.PlayerSp => PlayerSpGauge,
            CalibrationRegionKind.TargetHp => TargetHpGauge,
            CalibrationRegionKind.PartyMemberHp when option.PartyMemberIndex is int memberIndex =>
                GetPartyMemberHpGauge(memberIndex),
            _ => PlayerHpGauge
        };
    }

    /// <summary>
    /// Same choices as GetSelectedGauge, returning the rectangle field instead of the config.
    /// </summary>
    private Rectangle GetSelectedGaugeRegion()
    {
        if (!TryGetSelectedOption(out CalibrationRegionOption? option) || option is null)
        {
            return _playerHpRegion;
        }

        return option.Kind switch
        {
            CalibrationRegionKind.PlayerMp => _playerMpRegion,
            CalibrationRegionKind.PlayerSp => _playerSpRegion,
            CalibrationRegionKind.TargetHp => _targetHpRegion,
            CalibrationRegionKind.PartyMemberHp when option.PartyMemberIndex is int memberIndex =>
                GetPartyMemberHpRegion(memberIndex),
            _ => _playerHpRegion
        };
    }

    /// <summary>
    /// Writes the rectangle and a gauge built from the editors. Player HP, along with any kind not
    /// listed, takes the default branch.
    /// </summary>
    private void SetSelectedGauge(Rectangle region)
    {
        if (!TryGetSelectedOption(out CalibrationRegionOption? option) || option is null)
        {
            return;
        }

        switch (option.Kind)
        {
            case CalibrationRegionKind.PlayerMp:
                _playerMpRegion = region;
                PlayerMpGauge = CreateGauge(region);
                break;
            case CalibrationRegionKind.PlayerSp:
                _playerSpRegion = region;
                PlayerSpGauge = CreateGauge(region);
                break;
            case CalibrationRegionKind.TargetHp:
                _targetHpRegion = region;
                TargetHpGauge = CreateGauge(region);
                break;
            case CalibrationRegionKind.PartyMemberHp when option.PartyMemberIndex is int memberIndex:
                _partyMemberHpRegions[memberIndex] = region;
                _partyMemberHpGauges[memberIndex] = CreateGauge(region);
                break;
            default:
                _playerHpRegion = region;
                PlayerHpGauge = CreateGauge(region);
                break;
        }
    }

    /// <summary>
    /// Fills in default bounds first, so the first selection of an unset member shows a placed box.
    /// </summary>
    private ScreenGaugeConfig GetPartyMemberHpGauge(int index)
    {
        EnsurePartyMemberHpDefault(index);
        return _partyMemberHpGauges[index];
    }

    private Rectangle GetPartyMemberHpRegion(int index)
    {
        EnsurePartyMemberHpDefault(index);
        return _partyMemberHpRegions[index];
    }

    /// <summary>
    /// Leaves calibrated slots alone. Otherwise it stacks default red bars down the right edge. On
    /// 1920x1080 the width is 220 (274 clamped), height 19, row spacing 29 and x 1676, so member
    /// index 2 sits at y 138.
    /// </summary>
    private void EnsurePartyMemberHpDefault(int index)
    {
        if (_partyMemberHpRegions[index].Width > 1 && _partyMemberHpRegions[index].Height > 1)
        {
            return;
        }

        int width = Math.Clamp(_screenshot.Width / 7, 100, 220);
        int height = Math.Clamp(_screenshot.Height / 55, 10, 22);
        int rowSpacing = height + Math.Max(10, height / 2);
        int x = Math.Max(0, _screenshot.Width - width - 24);
        int y = Math.Clamp(80 + (index * rowSpacing), 0, Math.Max(0, _screenshot.Height - height));
        Rectangle region = new(x, y, width, height);
        _partyMemberHpRegions[index] = region;
        _partyMemberHpGauges[index] = new ScreenGaugeConfig(
            region.X,
            region.Y,
            region.Width,
            region.Height,
            "Red",
            2,
            ScreenGaugeDetectionMode.FillColor,
            18,
            ScreenRegionAnchor.Proportional);
    }

    /// <summary>
    /// Simple regions first, then gauges. The lookup may seed default invite bounds as a side
    /// effect.
    /// </summary>
    private Rectangle GetSelectedRectangle()
    {
        if (TryGetSelectedSimpleRegion(out Rectangle region, out _))
        {
            return region;
        }

        return GetSelectedGaugeRegion();
    }

    /// <summary>
    /// Returns bounds and status text for every region that is not a stat bar. The invitation
    /// marker and the two invite buttons get default bounds the first time if uncalibrated. Stat
    /// bar kinds, and route stops with an out-of-range index, return false and are handled as
    /// gauges.
    /// </summary>
    private bool TryGetSelectedSimpleRegion(out Rectangle region, out string instructions)
    {
        region = Rectangle.Empty;
        instructions = string.Empty;
        if (!TryGetSelectedOption(out CalibrationRegionOption? option) || option is null)
        {
            return false;
        }

        switch (option.Kind)
        {
            case CalibrationRegionKind.AttackButton:
                region = _attackButtonRegion;
                instructions = "Fit the box around the full attack button used by mouse-click combat.";
                return true;
            case CalibrationRegionKind.PartyStatus:
                region = _partyRegion;
                instructions = "Fit the box tightly around the Party indicator. Party detection also requires the Party Member 1 HP region to be calibrated and visible.";
                return true;
            case CalibrationRegionKind.PartyInvitationPresence:
                EnsurePartyInvitationPresenceDefault();
                region = _partyInvitationPresenceRegion;
                instructions = "Fit a tight, shallow box around the long divider below the Party Invitation title, then use Detect Color. This marker must be calibrated before party invitations can be clicked.";
                return true;
            case CalibrationRegionKind.RespawnWindow:
                region = _respawnWindowRegion;
                instructions = GetRespawnWindowInstructions();
                return true;
            case CalibrationRegionKind.RespawnInPartyButton:
                region = _respawnInPartyButtonRegion;
                instructions = "Fit the box around Respawn when both Respawn and Leader are visible.";
                return true;
            case CalibrationRegionKind.LeaderButton:
                region = _leaderButtonRegion;
                instructions = "Fit the box around the Leader respawn button.";
                return true;
            case CalibrationRegionKind.RespawnNotInPartyButton:
                region = _respawnNotInPartyButtonRegion;
                instructions = "Fit the box around the centered Respawn button shown when not in a party.";
                return true;
            case CalibrationRegionKind.ReturnSpot:
                region = _returnSpotRegion;
                instructions = "Open the map, then move this fixed 48 x 48 final destination box into place. Its center is clicked after all intermediate stops, and the green marker confirms arrival.";
                return true;
            case CalibrationRegionKind.ReturnWaypoint when option.WaypointIndex is int waypointIndex &&
                waypointIndex >= 0 && waypointIndex < _returnWaypointRegions.Count:
                region = _returnWaypointRegions[waypointIndex].ToRectangle();
                instructions = $"Place intermediate stop {waypointIndex + 1} along the return route. Movement continues after the green marker enters this 48 x 48 region.";
                return true;
        }

        if (TryGetSelectedPartyInviteButton(out region))
        {
            // Only the accept and reject buttons get this far, so anything other than accept is
            // reject.
            string action = option.Kind == CalibrationRegionKind.PartyApproveButton ? "Accept" : "Reject";
            instructions = $"Fit the box tightly around the {action} button, then use Detect Color to capture its current HUD color.";
            return true;
        }

        return false;
    }

    /// <summary>
    /// Seeds default bounds only for an uncalibrated accept or reject button, and copies just the
    /// position and size into the property so its color, tolerance and anchor are kept. Null or any
    /// other kind returns false.
    /// </summary>
    private bool TryGetSelectedPartyInviteButton(out Rectangle region)
    {
        region = Rectangle.Empty;
        if (!TryGetSelectedOption(out CalibrationRegionOption? option) || option?.Kind is not CalibrationRegionKind.PartyApproveButton and not CalibrationRegionKind.PartyDeclineButton)
        {
            return false;
        }

        if (option.Kind == CalibrationRegionKind.PartyApproveButton)
        {
            if (!IsCalibratedRegion(_partyApproveButtonRegion))
            {
                _partyApproveButtonRegion = CreateDefaultPartyInviteButtonRegion(PartyInviteAction.Approve);
                PartyApproveButton = PartyApproveButton with
                {
                    X = _partyApproveButtonRegion.X,
                    Y = _partyApproveButtonRegion.Y,
                    Width = _partyApproveButtonRegion.Width,
                    Height = _partyApproveButtonRegion.Height
                };
            }

            region = _partyApproveButtonRegion;
            return true;
        }

        if (!IsCalibratedRegion(_partyDeclineButtonRegion))
        {
            _partyDeclineButtonRegion = CreateDefaultPartyInviteButtonRegion(PartyInviteAction.Decline);
            PartyDeclineButton = PartyDeclineButton with
            {
                X = _partyDeclineButtonRegion.X,
                Y = _partyDeclineButtonRegion.Y,
                Width = _partyDeclineButtonRegion.Width,
                Height = _partyDeclineButtonRegion.Height
            };
        }

        region = _partyDeclineButtonRegion;
        return true;
    }

    /// <summary>
    /// Whatever the selector currently holds; false when nothing is selected.
    /// </summary>
    private bool TryGetSelectedOption(out CalibrationRegionOption? option)
    {
        option = _regionSelector.SelectedItem as CalibrationRegionOption;
        return option is not null;
    }

    /// <summary>
    /// Places accept and reject side by side, centered, at half height. On 1920x1080 each is 160x54
    /// with a 34 pixel gap, so accept starts at x 783 and reject at 977, both at y 540.
    /// </summary>
    private Rectangle CreateDefaultPartyInviteButtonRegion(PartyInviteAction action)
    {
        int width = Math.Max(86, Math.Min(160, _screenshot.Width / 7));
        int height = Math.Max(28, Math.Min(54, _screenshot.Height / 16));
        int gap = Math.Max(14, _screenshot.Width / 55);
        int pairWidth = (width * 2) + gap;
        int left = Math.Max(0, (_screenshot.Width - pairWidth) / 2);
        int y = Math.Clamp(_screenshot.Height / 2, 0, Math.Max(0, _screenshot.Height - height));
        int x = action == PartyInviteAction.Decline ? left + width + gap : left;
        return new Rectangle(Math.Clamp(x, 0, Math.Max(0, _screenshot.Width - width)), y, width, height);
    }

    /// <summary>
    /// Builds a shallow strip above the invite buttons, using their union when both are calibrated
    /// and a wide box in the middle of the screen otherwise. With the default buttons on 1920x1080
    /// the union is 354x54 at (783,540), giving a strip of height 5 at y 378 (540 minus 162).
    /// </summary>
    private void EnsurePartyInvitationPresenceDefault()
    {
        if (IsCalibratedRegion(_partyInvitationPresenceRegion))
        {
            return;
        }

        Rectangle buttonRegion = IsCalibratedRegion(_partyApproveButtonRegion) &&
            IsCalibratedRegion(_partyDeclineButtonRegion)
                ? Rectangle.Union(_partyApproveButtonRegion, _partyDeclineButtonRegion)
                : new Rectangle(
                    _screenshot.Width / 4,
                    _screenshot.Height / 2,
                    Math.Max(2, _screenshot.Width / 2),
                    Math.Max(2, _screenshot.Height / 16));
        int height = Math.Clamp(buttonRegion.Height / 10, 3, 12);
        int x = Math.Clamp(
            buttonRegion.Left,
            0,
            Math.Max(0, _screenshot.Width - 2));
        int y = Math.Clamp(
            buttonRegion.Top - Math.Max(80, buttonRegion.Height * 3),
            0,
            Math.Max(0, _screenshot.Height - 2));
        _partyInvitationPresenceRegion = new Rectangle(
            x,
            y,
            Math.Clamp(buttonRegion.Width, 2, Math.Max(2, _screenshot.Width - x)),
            Math.Min(height, Math.Max(2, _screenshot.Height - y)));
        PartyInvitationPresence = PartyInvitationPresence with
        {
            X = _partyInvitationPresenceRegion.X,
            Y = _partyInvitationPresenceRegion.Y,
            Width = _partyInvitationPresenceRegion.Width,
            Height = _partyInvitationPresenceRegion.Height
        };
    }

    /// <summary>
    /// Seeds layout defaults for any uncalibrated party indicator, respawn window and respawn
    /// buttons. On 1920x1080 the party indicator is (19,270,384,540) and the window is
    /// (384,108,1152,756). The buttons are 160x77 at y 720: in-party at x 788, leader at x 972 and
    /// not-in-party centered at x 880.
    /// </summary>
    private void EnsureRespawnDefaults()
    {
        if (!IsCalibratedRegion(_partyRegion))
        {
            int margin = Math.Max(0, _screenshot.Width / 100);
            int top = Math.Max(0, _screenshot.Height / 4);
            _partyRegion = new Rectangle(
                margin,
                top,
                Math.Max(1, Math.Min(Math.Max(80, _screenshot.Width / 5), _screenshot.Width - margin)),
                Math.Max(1, Math.Min(Math.Max(100, _screenshot.Height / 2), _screenshot.Height - top)));
        }

        if (!IsCalibratedRegion(_respawnWindowRegion))
        {
            int x = _screenshot.Width / 5;
            int y = _screenshot.Height / 10;
            _respawnWindowRegion = new Rectangle(
                x,
                y,
                Math.Max(1, Math.Min(_screenshot.Width * 3 / 5, _screenshot.Width - x)),
                Math.Max(1, Math.Min(_screenshot.Height * 7 / 10, _screenshot.Height - y)));
        }

        // Button width is about a twelfth of the screen, kept at 90–320 but never above half the
        // width less a margin, so the pair always fits.
        int buttonWidth = Math.Max(1, Math.Min(Math.Max(90, Math.Min(320, _screenshot.Width / 12)), Math.Max(1, (_screenshot.Width - 16) / 2)));
        int buttonHeight = Math.Max(1, Math.Min(Math.Max(32, Math.Min(90, _screenshot.Height / 14)), _screenshot.Height));
        int gap = Math.Max(0, Math.Min(Math.Max(16, _screenshot.Width / 80), _screenshot.Width - (buttonWidth * 2)));
        int combinedWidth = (buttonWidth * 2) + gap;
        int left = Math.Max(0, (_screenshot.Width - combinedWidth) / 2);
        int buttonY = Math.Clamp(_screenshot.Height * 2 / 3, 0, Math.Max(0, _screenshot.Height - buttonHeight));
        if (!IsCalibratedRegion(_respawnInPartyButtonRegion))
        {
            _respawnInPartyButtonRegion = new Rectangle(left, buttonY, buttonWidth, buttonHeight);
        }

        if (!IsCalibratedRegion(_leaderButtonRegion))
        {
            _leaderButtonRegion = new Rectangle(left + buttonWidth + gap, buttonY, buttonWidth, buttonHeight);
        }

        if (!IsCalibratedRegion(_respawnNotInPartyButtonRegion))
        {
            _respawnNotInPartyButtonRegion = new Rectangle(
                Math.Max(0, (_screenshot.Width - buttonWidth) / 2),
                buttonY,
                buttonWidth,
                buttonHeight);
        }

    }

    /// <summary>
    /// One pixel or less in either direction counts as unset, so 0x0 configs and the 1x1 party
    /// placeholders both qualify.
    /// </summary>
    private static bool IsCalibratedRegion(Rectangle region)
    {
        return region.Width > 1 && region.Height > 1;
    }

    /// <summary>
    /// Rejects points in the letterbox bars, then scales, rounds and clamps to the last pixel. With
    /// a 1920x1080 image shown at (0,60,960,540), preview point (480,330) maps to image point
    /// (960,540).
    /// </summary>
    private bool TryTranslatePreviewPoint(Point previewPoint, out Point imagePoint)
    {
        imagePoint = Point.Empty;
        if (!TryGetImageBounds(out Rectangle imageBounds) || !imageBounds.Contains(previewPoint))
        {
            return false;
        }

        double scaleX = _screenshot.Width / (double)imageBounds.Width;
        double scaleY = _screenshot.Height / (double)imageBounds.Height;
        imagePoint = new Point(
            Math.Clamp((int)Math.Round((previewPoint.X - imageBounds.Left) * scaleX), 0, _screenshot.Width - 1),
            Math.Clamp((int)Math.Round((previewPoint.Y - imageBounds.Top) * scaleY), 0, _screenshot.Height - 1));
        return true;
    }

    /// <summary>
    /// The reverse mapping of TryTranslatePreviewPoint; width and height stay at least 1 so tiny
    /// regions still map to a visible box.
    /// </summary>
    private bool TryTranslateImageRectangle(Rectangle imageRectangle, out Rectangle previewRectangle)
    {
        previewRectangle = Rectangle.Empty;
        if (!TryGetImageBounds(out Rectangle imageBounds))
        {
            return false;
        }

        double scaleX = imageBounds.Width / (double)_screenshot.Width;
        double scaleY = imageBounds.Height / (double)_screenshot.Height;
        previewRectangle = new Rectangle(
            imageBounds.Left + (int)Math.Round(imageRectangle.X * scaleX),
            imageBounds.Top + (int)Math.Round(imageRectangle.Y * scaleY),
            Math.Max(1, (int)Math.Round(imageRectangle.Width * scaleX)),
            Math.Max(1, (int)Math.Round(imageRectangle.Height * scaleY)));
        return true;
    }

    /// <summary>
    /// Works out where Zoom mode draws the image: it fills the height when the preview is wider
    /// than the image, otherwise the width, and is centered on the other axis. A 1920x1080 image in
    /// an 800x600 preview gives (0,75,800,450).
    /// </summary>
    private bool TryGetImageBounds(out Rectangle bounds)
    {
        bounds = Rectangle.Empty;
        if (_preview.ClientSize.Width <= 0 || _preview.ClientSize.Height <= 0 || _screenshot.Width <= 0 || _screenshot.Height <= 0)
        {
            return false;
        }

        double imageAspect = _screenshot.Width / (double)_screenshot.Height;
        double previewAspect = _preview.ClientSize.Width / (double)_preview.ClientSize.Height;
        if (previewAspect > imageAspect)
        {
            int height = _preview.ClientSize.Height;
            int width = (int)Math.Round(height * imageAspect);
            bounds = new Rectangle((_preview.ClientSize.Width - width) / 2, 0, width, height);
        }
        else
        {
            int width = _preview.ClientSize.Width;
            int height = (int)Math.Round(width / imageAspect);
            bounds = new Rectangle(0, (_preview.ClientSize.Height - height) / 2, width, height);
        }

        return true;
    }

    /// <summary>
    /// Builds a rectangle from two corners given in any order, with width and height at least 1.
    /// Corners (50,40) and (20,10) give (20,10,30,30).
    /// </summary>
    private static Rectangle NormalizeRectangle(Point first, Point second)
    {
        int left = Math.Min(first.X, second.X);
        int top = Math.Min(first.Y, second.Y);
        int right = Math.Max(first.X, second.X);
        int bottom = Math.Max(first.Y, second.Y);
        return new Rectangle(left, top, Math.Max(1, right - left), Math.Max(1, bottom - top));
    }

    /// <summary>
    /// Player HP comes first, which ConfigureControls selects at start. Route stops are added
    /// before the final return spot, and party member entries are inserted at position 5, between
    /// Attack Button and Party Indicator.
    /// </summary>
    private static List<CalibrationRegionOption> CreateRegionOptions(int returnWaypointCount)
    {
        List<CalibrationRegionOption> options =
        [
            new("Player HP", CalibrationRegionKind.PlayerHp),
            new("Player MP", CalibrationRegionKind.PlayerMp),
            new("Player SP", CalibrationRegionKind.PlayerSp),
            new("Target HP", CalibrationRegionKind.TargetHp),
            new("Attack Button", CalibrationRegionKind.AttackButton),
            new("Party Indicator", CalibrationRegionKind.PartyStatus),
            new("Respawn Window", CalibrationRegionKind.RespawnWindow),
            new("Respawn (in party)", CalibrationRegionKind.RespawnInPartyButton),
            new("Leader", CalibrationRegionKind.LeaderButton),
            new("Respawn (not in party)", CalibrationRegionKind.RespawnNotInPartyButton),
            new("Party Invitation Marker", CalibrationRegionKind.PartyInvitationPresence),
            new("Party Accept", CalibrationRegionKind.PartyApproveButton),
            new("Party Reject", CalibrationRegionKind.PartyDeclineButton)
        ];

        for (int index = 0; index < returnWaypointCount; index++)
        {
            options.Add(new CalibrationRegionOption($"Return Route Stop {index + 1}", CalibrationRegionKind.ReturnWaypoint, WaypointIndex: index));
        }

        options.Add(new CalibrationRegionOption("Final Return Spot", CalibrationRegionKind.ReturnSpot));
        options.InsertRange(5, Enumerable.Range(0, CombatAwarenessConfig.MaximumPartyMembers).Select(index => new CalibrationRegionOption($"Party Member {index + 1} HP", CalibrationRegionKind.PartyMemberHp, PartyMemberIndex: index)));
        return options;
    }

    /// <summary>
    /// Builds a four-row layout: header, a ten-column parameter grid, the zoomed preview and a
    /// footer with status and buttons. Ranges set here for tolerance and minimum percent stay in
    /// force; the coordinate ranges are replaced later in ConfigureControls.
    /// </summary>
    private void InitializeComponent()
    {
        components = new Container();
        ComponentResourceManager resources = new(typeof(CombatCalibrationForm));
        rootLayoutPanel = new TableLayoutPanel();
        headerPanel = new Panel();
        brandBadge = new FuturisticBrandBadge();
        lblTitle = new Label();
        lblSubtitle = new Label();
        configurationGroup = new FuturisticGroupBox();
        configurationLayoutPanel = new TableLayoutPanel();
        lblRegion = new Label();
        lblDetectionMode = new Label();
        lblColor = new Label();
        lblMinimum = new Label();
        lblX = new Label();
        lblY = new Label();
        lblWidth = new Label();
        lblHeight = new Label();
        lblColorTolerance = new Label();
        lblRegionAnchor = new Label();
        colorEditorLayoutPanel = new TableLayoutPanel();
        _regionSelector = new FuturisticComboBox();
        _detectRegionColorButton = new FuturisticButton();
        _detectionModeSelector = new FuturisticComboBox();
        _colorSelector = new FuturisticComboBox();
        _minimumPercent = new FuturisticNumericUpDown();
        _xValue = new FuturisticNumericUpDown();
        _yValue = new FuturisticNumericUpDown();
        _widthValue = new FuturisticNumericUpDown();
        _heightValue = new FuturisticNumericUpDown();
        _regionColorTolerance = new FuturisticNumericUpDown();
        _regionAnchorSelector = new FuturisticComboBox();
        previewGroup = new FuturisticGroupBox();
        _preview = new PictureBox();
        footerLayoutPanel = new TableLayoutPanel();
        _status = new Label();
        _accuracyDetails = new Label();
        _libraryButton = new FuturisticButton();
        _saveButton = new FuturisticButton();
        _cancelButton = new FuturisticButton();
        fieldToolTip = new ToolTip(components);

        rootLayoutPanel.SuspendLayout();
        headerPanel.SuspendLayout();
        configurationGroup.SuspendLayout();
        configurationLayoutPanel.SuspendLayout();
        colorEditorLayoutPanel.SuspendLayout();
        ((ISupportInitialize)_minimumPercent).BeginInit();
        ((ISupportInitialize)_xValue).BeginInit();
        ((ISupportInitialize)_yValue).BeginInit();
        ((ISupportInitialize)_widthValue).BeginInit();
        ((ISupportInitialize)_heightValue).BeginInit();
        ((ISupportInitialize)_regionColorTolerance).BeginInit();
        previewGroup.SuspendLayout();
        ((ISupportInitialize)_preview).BeginInit();
        footerLayoutPanel.SuspendLayout();
        SuspendLayout();

        rootLayoutPanel.BackColor = Color.FromArgb(7, 16, 24);
        rootLayoutPanel.ColumnCount = 1;
        rootLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        rootLayoutPanel.Controls.Add(headerPanel, 0, 0);
        rootLayoutPanel.Controls.Add(configurationGroup, 0, 1);
        rootLayoutPanel.Controls.Add(previewGroup, 0, 2);
        rootLayoutPanel.Controls.Add(footerLayoutPanel, 0, 3);
        rootLayoutPanel.Dock = DockStyle.Fill;
        rootLayoutPanel.Padding = new Padding(18, 14, 18, 14);
        rootLayoutPanel.RowCount = 4;
        rootLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 72F));
        rootLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 210F));
        rootLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        rootLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 62F));
        rootLayoutPanel.TabIndex = 0;

        headerPanel.Controls.Add(brandBadge);
        headerPanel.Controls.Add(lblTitle);
        headerPanel.Controls.Add(lblSubtitle);
        headerPanel.Dock = DockStyle.Fill;
        headerPanel.Margin = new Padding(0);
        headerPanel.TabIndex = 0;

        brandBadge.Font = new Font("Bahnschrift SemiCondensed", 12F, FontStyle.Bold);
        brandBadge.Location = new Point(0, 4);
        brandBadge.Name = "brandBadge";
        brandBadge.Size = new Size(54, 54);
        brandBadge.Text = "GA";

        lblTitle.AutoSize = true;
        lblTitle.Font = new Font("Bahnschrift SemiCondensed", 20F, FontStyle.Bold);
        lblTitle.ForeColor = Color.FromArgb(233, 244, 247);
        lblTitle.Location = new Point(68, 3);
        lblTitle.Name = "lblTitle";
        lblTitle.Text = "COMBAT CALIBRATION";
        lblSubtitle.AutoSize = true;
        lblSubtitle.Font = new Font("Segoe UI Semibold", 8.5F, FontStyle.Bold);
        lblSubtitle.ForeColor = Color.FromArgb(66, 227, 154);
        lblSubtitle.Location = new Point(70, 42);
        lblSubtitle.Name = "lblSubtitle";
        lblSubtitle.Text = "●  REGION MAPPING  •  PRECISION VIEWPORT";

        configurationGroup.BackColor = Color.FromArgb(13, 25, 36);
        configurationGroup.Controls.Add(configurationLayoutPanel);
        configurationGroup.Dock = DockStyle.Fill;
        configurationGroup.Font = new Font("Segoe UI Semibold", 9.5F, FontStyle.Bold);
        configurationGroup.ForeColor = Color.FromArgb(233, 244, 247);
        configurationGroup.Margin = new Padding(0, 0, 0, 10);
        configurationGroup.Padding = new Padding(14, 20, 14, 12);
        configurationGroup.Text = "Region Parameters";

        configurationLayoutPanel.ColumnCount = 10;
        for (int column = 0; column < 10; column++)
        {
            configurationLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 10F));
        }
        configurationLayoutPanel.Controls.Add(lblRegion, 0, 0);
        configurationLayoutPanel.Controls.Add(lblDetectionMode, 2, 0);
        configurationLayoutPanel.Controls.Add(lblColor, 4, 0);
        configurationLayoutPanel.Controls.Add(lblColorTolerance, 6, 0);
        configurationLayoutPanel.Controls.Add(lblMinimum, 7, 0);
        configurationLayoutPanel.Controls.Add(lblRegionAnchor, 8, 0);
        configurationLayoutPanel.Controls.Add(_regionSelector, 0, 1);
        configurationLayoutPanel.Controls.Add(_detectionModeSelector, 2, 1);
        configurationLayoutPanel.Controls.Add(colorEditorLayoutPanel, 4, 1);
        configurationLayoutPanel.Controls.Add(_regionColorTolerance, 6, 1);
        configurationLayoutPanel.Controls.Add(_minimumPercent, 7, 1);
        configurationLayoutPanel.Controls.Add(_regionAnchorSelector, 8, 1);
        configurationLayoutPanel.Controls.Add(lblX, 0, 2);
        configurationLayoutPanel.Controls.Add(lblY, 2, 2);
        configurationLayoutPanel.Controls.Add(lblWidth, 4, 2);
        configurationLayoutPanel.Controls.Add(lblHeight, 6, 2);
        configurationLayoutPanel.Controls.Add(_xValue, 0, 3);
        configurationLayoutPanel.Controls.Add(_yValue, 2, 3);
        configurationLayoutPanel.Controls.Add(_widthValue, 4, 3);
        configurationLayoutPanel.Controls.Add(_heightValue, 6, 3);
        configurationLayoutPanel.Controls.Add(_accuracyDetails, 0, 4);
        configurationLayoutPanel.SetColumnSpan(lblRegion, 2);
        configurationLayoutPanel.SetColumnSpan(lblDetectionMode, 2);
        configurationLayoutPanel.SetColumnSpan(lblColor, 2);
        configurationLayoutPanel.SetColumnSpan(lblRegionAnchor, 2);
        configurationLayoutPanel.SetColumnSpan(_regionSelector, 2);
        configurationLayoutPanel.SetColumnSpan(_detectionModeSelector, 2);
        configurationLayoutPanel.SetColumnSpan(colorEditorLayoutPanel, 2);
        configurationLayoutPanel.SetColumnSpan(_regionAnchorSelector, 2);
        configurationLayoutPanel.SetColumnSpan(lblX, 2);
        configurationLayoutPanel.SetColumnSpan(lblY, 2);
        configurationLayoutPanel.SetColumnSpan(lblWidth, 2);
        configurationLayoutPanel.SetColumnSpan(lblHeight, 2);
        configurationLayoutPanel.SetColumnSpan(_xValue, 2);
        configurationLayoutPanel.SetColumnSpan(_yValue, 2);
        configurationLayoutPanel.SetColumnSpan(_widthValue, 2);
        configurationLayoutPanel.SetColumnSpan(_heightValue, 2);
        configurationLayoutPanel.SetColumnSpan(_accuracyDetails, 10);
        configurationLayoutPanel.Dock = DockStyle.Fill;
        configurationLayoutPanel.RowCount = 5;
        configurationLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 24F));
        configurationLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 38F));
        configurationLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 24F));
        configurationLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        configurationLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 26F));

        _accuracyDetails.Dock = DockStyle.Fill;
        _accuracyDetails.Font = new Font("Segoe UI Semibold", 8.5F, FontStyle.Bold);
        _accuracyDetails.ForeColor = Color.FromArgb(66, 227, 154);
        _accuracyDetails.Margin = new Padding(4, 4, 4, 0);
        _accuracyDetails.Text = "Accuracy rating: Local 0.00%";
        _accuracyDetails.TextAlign = ContentAlignment.MiddleLeft;
        fieldToolTip.SetToolTip(_accuracyDetails, "Shows the local live-run accuracy and the copied server rating for this region.");

        ConfigureParameterLabel(lblRegion, "REGION");
        ConfigureParameterLabel(lblDetectionMode, "DETECTION");
        ConfigureParameterLabel(lblColor, "COLOR");
        ConfigureParameterLabel(lblMinimum, "MIN %");
        ConfigureParameterLabel(lblX, "X");
        ConfigureParameterLabel(lblY, "Y");
        ConfigureParameterLabel(lblWidth, "W");
        ConfigureParameterLabel(lblHeight, "H");
        ConfigureParameterLabel(lblColorTolerance, "COLOR TOL %");
        ConfigureParameterLabel(lblRegionAnchor, "REGION ANCHOR");

        colorEditorLayoutPanel.ColumnCount = 2;
        colorEditorLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        colorEditorLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 38F));
        colorEditorLayoutPanel.Controls.Add(_colorSelector, 0, 0);
        colorEditorLayoutPanel.Controls.Add(_detectRegionColorButton, 1, 0);
        colorEditorLayoutPanel.Dock = DockStyle.Fill;
        colorEditorLayoutPanel.Margin = new Padding(0);
        colorEditorLayoutPanel.RowCount = 1;
        colorEditorLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

        ConfigureParameterControl(_regionSelector);
        _regionSelector.DropDownStyle = ComboBoxStyle.DropDownList;
        _detectRegionColorButton.AccessibleName = "Detect selected region color";
        _detectRegionColorButton.BackColor = Color.FromArgb(18, 35, 49);
        _detectRegionColorButton.Dock = DockStyle.Fill;
        _detectRegionColorButton.FlatAppearance.BorderColor = Color.FromArgb(30, 74, 92);
        _detectRegionColorButton.FlatStyle = FlatStyle.Flat;
        _detectRegionColorButton.Image = ButtonIconResources.Get("detect_region_color", 20);
        _detectRegionColorButton.ImageAlign = ContentAlignment.MiddleCenter;
        _detectRegionColorButton.Margin = new Padding(0, 4, 4, 3);
        _detectRegionColorButton.Name = "_detectRegionColorButton";
        _detectRegionColorButton.TabIndex = 1;
        _detectRegionColorButton.Text = "";
        fieldToolTip.SetToolTip(_detectRegionColorButton, "Detect color and tolerance from the selected region.");
        ConfigureParameterControl(_detectionModeSelector);
        _detectionModeSelector.DropDownStyle = ComboBoxStyle.DropDownList;
        _detectionModeSelector.Items.AddRange([FillColorDetectionText, MissingBackgroundDetectionText]);
        ConfigureParameterControl(_colorSelector);
        _colorSelector.DropDownStyle = ComboBoxStyle.DropDown;
        _colorSelector.Items.AddRange(["Auto", "Red", "Green", "Yellow", "Gold", "Blue", "#D9AA2F"]);
        ConfigureParameterControl(_regionColorTolerance);
        _regionColorTolerance.Minimum = 1;
        _regionColorTolerance.Maximum = 100;
        ConfigureParameterControl(_minimumPercent);
        _minimumPercent.Minimum = 1;
        _minimumPercent.Maximum = 100;
        ConfigureParameterControl(_xValue);
        ConfigureParameterControl(_yValue);
        ConfigureParameterControl(_widthValue);
        _widthValue.Minimum = 1;
        ConfigureParameterControl(_heightValue);
        _heightValue.Minimum = 1;
        ConfigureParameterControl(_regionAnchorSelector);
        _regionAnchorSelector.DropDownStyle = ComboBoxStyle.DropDownList;
        _regionAnchorSelector.Items.AddRange(["Proportional (legacy)", "Center", "Top left", "Top right", "Bottom left", "Bottom right"]);

        ConfigureFieldHelp(lblRegion, _regionSelector, "Chooses the screen region to edit and highlights it in the preview.");
        ConfigureFieldHelp(lblDetectionMode, _detectionModeSelector, "For Target HP, chooses a fixed fill color or measures the gray/black missing-health background.");
        ConfigureFieldHelp(lblColor, _colorSelector, "Sets Auto, a named color, or a custom #RRGGBB color for the selected region.");
        ConfigureFieldHelp(lblColorTolerance, _regionColorTolerance, "Sets how much a detected color may differ from the selected region color.");
        ConfigureFieldHelp(lblMinimum, _minimumPercent, "Sets the lowest filled percentage accepted when reading the selected bar.");
        ConfigureFieldHelp(lblX, _xValue, "Sets the region's left position in screenshot pixels.");
        ConfigureFieldHelp(lblY, _yValue, "Sets the region's top position in screenshot pixels.");
        ConfigureFieldHelp(lblWidth, _widthValue, "Sets the region width in screenshot pixels.");
        ConfigureFieldHelp(lblHeight, _heightValue, "Sets the region height in screenshot pixels.");
        ConfigureFieldHelp(lblRegionAnchor, _regionAnchorSelector, "Controls how the selected region moves when the client aspect ratio changes.");

        previewGroup.BackColor = Color.FromArgb(13, 25, 36);
        previewGroup.Controls.Add(_preview);
        previewGroup.Dock = DockStyle.Fill;
        previewGroup.Font = new Font("Segoe UI Semibold", 9.5F, FontStyle.Bold);
        previewGroup.ForeColor = Color.FromArgb(233, 244, 247);
        previewGroup.Margin = new Padding(0);
        previewGroup.Padding = new Padding(12, 22, 12, 12);
        previewGroup.Text = "Screen Capture";

        _preview.BackColor = Color.Black;
        _preview.BorderStyle = BorderStyle.FixedSingle;
        _preview.Dock = DockStyle.Fill;
        _preview.Name = "_preview";
        _preview.SizeMode = PictureBoxSizeMode.Zoom;
        _preview.TabStop = false;

        footerLayoutPanel.ColumnCount = 4;
        footerLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        footerLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 72F));
        footerLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120F));
        footerLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 178F));
        footerLayoutPanel.Controls.Add(_status, 0, 0);
        footerLayoutPanel.Controls.Add(_libraryButton, 1, 0);
        footerLayoutPanel.Controls.Add(_cancelButton, 2, 0);
        footerLayoutPanel.Controls.Add(_saveButton, 3, 0);
        footerLayoutPanel.Dock = DockStyle.Fill;
        footerLayoutPanel.Padding = new Padding(0, 10, 0, 0);

        _status.AutoEllipsis = true;
        _status.Dock = DockStyle.Fill;
        _status.ForeColor = Color.FromArgb(138, 165, 181);
        _status.Text = "Edit X, Y, W, and H to fit the selected region.";
        _status.TextAlign = ContentAlignment.MiddleLeft;
        ConfigureLabelHelp(lblTitle, "Identifies the combat screen-region calibration workspace.");
        ConfigureLabelHelp(lblSubtitle, "Summarizes the region mapping and precision preview tools.");
        ConfigureLabelHelp(_status, "Shows instructions for the currently selected calibration region.");

        _libraryButton.AccessibleName = "Open calibration library";
        _libraryButton.BackColor = Color.FromArgb(18, 35, 49);
        _libraryButton.Dock = DockStyle.Fill;
        _libraryButton.FlatAppearance.BorderColor = Color.FromArgb(30, 74, 92);
        _libraryButton.FlatStyle = FlatStyle.Flat;
        _libraryButton.Image = ButtonIconResources.Get("calibration_library", 32);
        _libraryButton.ImageAlign = ContentAlignment.MiddleCenter;
        _libraryButton.Margin = new Padding(8, 0, 0, 0);
        _libraryButton.Name = "_libraryButton";
        _libraryButton.TabIndex = 0;
        _libraryButton.Text = "";
        fieldToolTip.SetToolTip(_libraryButton, "Browse or share calibrated regions.");
        _cancelButton.BackColor = Color.FromArgb(18, 35, 49);
        _cancelButton.DialogResult = DialogResult.Cancel;
        _cancelButton.Dock = DockStyle.Fill;
        _cancelButton.FlatAppearance.BorderColor = Color.FromArgb(30, 74, 92);
        _cancelButton.FlatStyle = FlatStyle.Flat;
        _cancelButton.ForeColor = Color.FromArgb(233, 244, 247);

        _cancelButton.AccessibleName = "Cancel calibration";
        _cancelButton.Image = ButtonIconResources.Get("cancel", 32);
        _cancelButton.ImageAlign = ContentAlignment.MiddleCenter;
        _cancelButton.Margin = new Padding(8, 0, 0, 0);
        _cancelButton.Text = "";
        fieldToolTip.SetToolTip(_cancelButton, "Cancel calibration.");

        _saveButton.BackColor = Color.FromArgb(11, 111, 135);
        _saveButton.Dock = DockStyle.Fill;
        _saveButton.FlatAppearance.BorderColor = Color.FromArgb(35, 213, 232);
        _saveButton.FlatStyle = FlatStyle.Flat;
        _saveButton.Font = new Font("Segoe UI Semibold", 9F, FontStyle.Bold);
        _saveButton.ForeColor = Color.White;

        _saveButton.AccessibleName = "Save calibration";
        _saveButton.Image = ButtonIconResources.Get("save", 32);
        _saveButton.ImageAlign = ContentAlignment.MiddleCenter;
        _saveButton.Margin = new Padding(8, 0, 0, 0);
        _saveButton.Text = "";
        fieldToolTip.SetToolTip(_saveButton, "Save calibration.");
        AutoScaleDimensions = new SizeF(7F, 15F);
        AutoScaleMode = AutoScaleMode.Font;
        BackColor = Color.FromArgb(7, 16, 24);
        ClientSize = new Size(1040, 720);
        Controls.Add(rootLayoutPanel);
        Font = new Font("Segoe UI", 9F);
        Icon = resources.GetObject("$this.Icon") as Icon;
        MinimumSize = new Size(860, 600);
        Name = "CombatCalibrationForm";
        StartPosition = FormStartPosition.CenterParent;
        Text = "Game Auto • Combat Calibration";

        rootLayoutPanel.ResumeLayout(false);
        headerPanel.ResumeLayout(false);
        headerPanel.PerformLayout();
        configurationGroup.ResumeLayout(false);
        configurationLayoutPanel.ResumeLayout(false);
        colorEditorLayoutPanel.ResumeLayout(false);
        ((ISupportInitialize)_minimumPercent).EndInit();
        ((ISupportInitialize)_xValue).EndInit();
        ((ISupportInitialize)_yValue).EndInit();
        ((ISupportInitialize)_widthValue).EndInit();
        ((ISupportInitialize)_heightValue).EndInit();
        ((ISupportInitialize)_regionColorTolerance).EndInit();
        previewGroup.ResumeLayout(false);
        ((ISupportInitialize)_preview).EndInit();
        footerLayoutPanel.ResumeLayout(false);
        ResumeLayout(false);
    }

    /// <summary>
    /// Shared style for the small captions above each editor.
    /// </summary>
    private static void ConfigureParameterLabel(Label label, string text)
    {
        label.Dock = DockStyle.Fill;
        label.Font = new Font("Segoe UI Semibold", 8F, FontStyle.Bold);
        label.ForeColor = Color.FromArgb(138, 165, 181);
        label.Margin = new Padding(4, 0, 4, 0);
        label.Text = text;
        label.TextAlign = ContentAlignment.BottomLeft;
    }

    /// <summary>
    /// Fills the grid cell with a common margin; numeric boxes also get the dark flat look.
    /// </summary>
    private static void ConfigureParameterControl(Control control)
    {
        control.Dock = DockStyle.Fill;
        control.Margin = new Padding(4, 4, 4, 3);
        if (control is NumericUpDown numericControl)
        {
            numericControl.BackColor = Color.FromArgb(18, 35, 49);
            numericControl.BorderStyle = BorderStyle.None;
            numericControl.ForeColor = Color.FromArgb(233, 244, 247);
        }
    }

    /// <summary>
    /// Gives the caption and its editor the same tooltip text.
    /// </summary>
    private void ConfigureFieldHelp(Label label, Control field, string helpText)
    {
        ConfigureLabelHelp(label, helpText);
        fieldToolTip.SetToolTip(field, helpText);
    }

    /// <summary>
    /// Adds the help marker only once, so calling this again on the same label does not stack
    /// markers.
    /// </summary>
    private void ConfigureLabelHelp(Label label, string helpText)
    {
        if (!label.Text.EndsWith("ⓘ", StringComparison.Ordinal))
        {
            label.Text += "  ⓘ";
        }

        fieldToolTip.SetToolTip(label, helpText);
    }

    /// <summary>
    /// Always appends the marker, so callers pass plain text and never the previous label text.
    /// </summary>
    private static void SetHelpLabelText(Label label, string text)
    {
        label.Text = text + "  ⓘ";
    }
}
