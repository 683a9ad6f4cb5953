/*
 * Calibration: the form on a screenshot, the first-run step (its eligibility, its choice and the
 * applicator), the region snapshot, and the accuracy tracker's keep/discard rules and ratings.
 */
namespace GameAuto.Tests;

public sealed class CalibrationTests
{
    /// <summary>
    /// The live client size; documents made at 400x300 are scaled by 2 to fit it.
    /// </summary>
    private static readonly Size Client = new(800, 600);

    /// <summary>
    /// xUnit runs the constructor before each test, so the profile store is initialized before any
    /// Load call.
    /// </summary>
    public CalibrationTests() => AutomationProfileStore.Initialize();

    [Fact]
    public void Form_opens_on_a_screenshot_detects_a_bar_colour_resizes_and_copies_shared_regions()
    {
        using var screenshot = new Bitmap(Client.Width, Client.Height);
        using (var graphics = Graphics.FromImage(screenshot))
        {
            // A dark background with a solid red bar at (48, 23), 250x18, for the colour analysis.
            graphics.Clear(Color.FromArgb(20, 20, 30));
            graphics.FillRectangle(Brushes.Red, 48, 23, 250, 18);
        }

        using var form = new CombatCalibrationForm(screenshot, CombatAwarenessConfig.Load(), AutoSkillRotationConfig.Load(),
            AutoPotionConfig.Load(), AutoPartyInviteConfig.Load(), AutoRespawnConfig.Load());
        using var pixels = new BitmapPixelReader(screenshot);
        // The region (40, 20, 270x24) covers the bar with some margin, and the analysis still
        // finds pure red.
        var detected = RegionColorAnalyzer.Analyze(pixels, Client, new Rectangle(40, 20, 270, 24), true);
        Assert.True(detected.Success, detected.Message);
        Assert.Equal(Color.Red.ToArgb(), detected.DetectedColor.ToArgb());
        // Dragging the left and top edges by -10 moves the origin to (30, 10) and grows the size
        // to 60x40, so the right and bottom edges stay at 90 and 50.
        Assert.Equal(new Rectangle(30, 10, 60, 40), CombatCalibrationForm.ResizeRegion(
            new Rectangle(40, 20, 50, 30), -10, -10, CalibrationResizeEdges.Left | CalibrationResizeEdges.Top, Client));

        // Only ids in the selection are copied: leader is applied and player_hp is skipped, so the
        // count is 1.
        Assert.Equal(1, form.ApplySharedCalibration(Document(400, 300, Region("leader", 50, 60, 40, 20), Region("player_hp", 1, 1, 9, 9, gauge: true)), ["leader"]));
        // leader at (50, 60, 40x20) from a 400x300 source scales by 2 to (100, 120, 80x40).
        Assert.Equal(new Rectangle(100, 120, 80, 40), form.LeaderButton.ToRectangle());
        Assert.Equal(["leader"], form.CopiedRegionIds);
    }

    [Fact]
    public void Applicator_writes_known_regions_rescaled_and_leaves_configs_without_regions_alone()
    {
        // Loaded before applying, so the values left untouched can be compared afterwards.
        var (combat, invite, respawn) = (CombatAwarenessConfig.Load(), AutoPartyInviteConfig.Load(), AutoRespawnConfig.Load());
        var count = FirstRunCalibrationApplicator.Apply(Document(400, 300,
            Region("player_hp", 10, 20, 100, 8, gauge: true),
            Region("party_member_2_hp", 300, 40, 90, 6, gauge: true),
            Region("leader", 50, 60, 40, 20)), Client);

        // All three document regions are known ids, so all three are written.
        Assert.Equal(3, count);
        var applied = CombatAwarenessConfig.Load();
        // player_hp (10, 20, 100x8) scales to (20, 40, 200x16) and keeps its colour Red and
        // minimum of 2.
        Assert.Equal(new ScreenGaugeConfig(20, 40, 200, 16, "Red", 2), applied.PlayerHpGauge);
        // party_member_2_hp is stored at index 1; (300, 40, 90x6) scales to (600, 80, 180x12).
        Assert.Equal(new Rectangle(600, 80, 180, 12), applied.PartyMemberHpGauges[1].ToRectangle());
        // Regions missing from the document keep their previous values.
        Assert.Equal(combat.PlayerMpGauge, applied.PlayerMpGauge);
        // The calibration size becomes the target client size, not the document's source size.
        Assert.Equal((800, 600), (applied.CalibrationClientWidth, applied.CalibrationClientHeight));
        Assert.Equal(new Rectangle(100, 120, 80, 40), AutoRespawnConfig.Load().LeaderButton.ToRectangle());
        Assert.Equal(respawn.RespawnWindow, AutoRespawnConfig.Load().RespawnWindow);
        // The document has no party invite region, and Load still returns the same instance, so
        // that config was left alone.
        Assert.Same(invite, AutoPartyInviteConfig.Load());
    }

    [Fact]
    public void Bootstrap_runs_once_with_nothing_calibrated_and_picks_the_newest_match_for_size_and_process()
    {
        var store = new Dictionary<string, string>();
        // Returns the fallback for missing keys, as a settings store would.
        string Read(string key, string fallback) => store.TryGetValue(key, out var value) ? value : fallback;
        var loaded = CombatAwarenessConfig.Load();
        // Each of the three configs is given an empty or zero calibration size, which is the
        // not-yet-calibrated state.
        var combat = loaded.WithCalibration(loaded.PlayerHpGauge, loaded.PlayerMpGauge, loaded.PlayerSpGauge, loaded.TargetHpGauge, loaded.PartyIndicator, calibrationClientSize: Size.Empty);
        var respawn = AutoRespawnConfig.Load() with { CalibrationClientWidth = 0, CalibrationClientHeight = 0 };
        var invite = AutoPartyInviteConfig.Load() with { CalibrationClientWidth = 0, CalibrationClientHeight = 0 };

        Assert.True(FirstRunCalibrationBootstrap.IsEligible(combat, respawn, invite, Read));
        // A single config with a calibration size makes the first-run step ineligible.
        Assert.False(FirstRunCalibrationBootstrap.IsEligible(combat, respawn, invite with { CalibrationClientWidth = 800, CalibrationClientHeight = 600 }, Read));
        // A completion flag that cannot be read does not count as completed.
        store[FirstRunCalibrationBootstrap.CompletedKey] = "unreadable";
        Assert.True(FirstRunCalibrationBootstrap.IsEligible(combat, respawn, invite, Read));
        // Writes the completion flag through the delegate, after which the step is no longer
        // eligible.
        FirstRunCalibrationBootstrap.MarkCompleted((key, value) => store[key] = value);
        Assert.False(FirstRunCalibrationBootstrap.IsEligible(combat, respawn, invite, Read));

        // The day sets CreatedAt order; the height is 600 for every entry, so only the width and
        // the process vary.
        CalibrationLibrarySummary Summary(string id, int width, string process, int day, int upVotes = 0) => new()
        {
            Id = id, Name = id, Description = id, CreatedAt = DateTimeOffset.MinValue.AddDays(day), SourceClientWidth = width,
            SourceClientHeight = 600, CreatedWithVersion = "1.0.0", ProcessName = process, RegionCount = 1, UpVotes = upVotes,
        };
        CalibrationLibrarySummary[] library =
        [
            Summary("old", 800, "StandInGame", 1, upVotes: 9), Summary("newest", 800, "StandInGame.exe", 2),
            Summary("wide", 1024, "StandInGame", 3), Summary("other", 800, "OtherGame", 2), Summary("voted", 800, "", 2, upVotes: 1),
        ];
        // For process "standingame" at 800x600, the pick is newest (day 2, process with ".exe"),
        // not old, which has 9 votes but an earlier date.
        Assert.Equal("newest", FirstRunCalibrationBootstrap.SelectBest(library, Client, "standingame")?.Id);
        // With no process given, voted wins among the day-2 entries at 800 wide, where it is the
        // only one with an up vote.
        Assert.Equal("voted", FirstRunCalibrationBootstrap.SelectBest(library, Client)?.Id);
        // With voted excluded and the input reversed, an empty process name still yields newest,
        // even though other comes before it in the input.
        Assert.Equal("newest", FirstRunCalibrationBootstrap.SelectBest(library.Take(4).Reverse(), Client, "")?.Id);
        // No entry matches 640x480, so nothing is selected.
        Assert.Null(FirstRunCalibrationBootstrap.SelectBest(library, new Size(640, 480)));
    }

    [Fact]
    public void Snapshot_holds_every_catalog_id_once_in_a_fixed_order_with_clamped_ratings()
    {
        // Ratings are clamped and rounded per id: 104.3 for player_hp becomes 100 and 72.345 for
        // leader becomes 72.35; "elsewhere" is not a catalog id and is left out, and ids without a
        // rating get 0.
        var regions = CalibrationRegionSnapshotFactory.Create(CombatAwarenessConfig.Load(), AutoPartyInviteConfig.Load(), AutoRespawnConfig.Load(),
            new Dictionary<string, decimal> { ["player_hp"] = 104.3m, ["leader"] = 72.345m, ["elsewhere"] = 5m });

        // Compared as sorted sets, the snapshot holds each catalog id once.
        Assert.Equal(SharedCalibrationRegionCatalog.All.Select(item => item.Id).OrderBy(id => id), regions.Select(region => region.Id).OrderBy(id => id));
        Assert.Equal(["player_hp", "player_mp", "player_sp", "target_hp", "attack_button", "party_member_1_hp"], regions.Take(6).Select(region => region.Id));
        // Indexes 6 to 10 hold party members 2 to 6, which puts respawn_window at 16 and leader at
        // 18.
        Assert.Equal(["party_member_7_hp", "party_indicator", "party_invitation_marker", "party_accept", "party_reject", "respawn_window", "respawn_in_party", "leader", "respawn_not_in_party"],
            regions.Skip(11).Select(region => region.Id));
        // Index 1 is player_mp, which had no rating and gets 0.
        Assert.Equal((100m, 72.35m, 0m), (regions[0].AccuracyRating, regions[18].AccuracyRating, regions[1].AccuracyRating));
        Assert.NotNull(regions[16].RespawnVisualDetection);
    }

    [Fact]
    public void Tracker_rates_evidence_keeps_it_for_unchanged_regions_and_starts_over_for_another_size()
    {
        var store = new Dictionary<string, string>();
        var clock = new Clock();
        // Every tracker built here shares the same dictionary and clock, so a new instance reads
        // back what the last one wrote, as after a restart.
        CalibrationAccuracyTracker Tracker() => new((key, fallback) => store.TryGetValue(key, out var value) ? value : fallback, (key, value) => store[key] = value, clock);
        var regions = CalibrationRegionSnapshotFactory.Create(CombatAwarenessConfig.Load(), AutoPartyInviteConfig.Load(), AutoRespawnConfig.Load());
        // Only player_hp moves, by one pixel to the right.
        var moved = regions.Select(region => region.Id == "player_hp" ? region with { X = region.X + 1 } : region).ToList();
        CombatAwarenessSnapshot Seen(decimal hp, bool? target) => new(true, target, true, hp, null, false, "");

        var tracker = Tracker();
        // The process is given with ".exe" here and without it later, and the evidence is kept
        // across the two forms.
        tracker.Synchronize("StandInGame.exe", Client, regions);
        tracker.Observe(Seen(20, null), false, false);
        tracker.MarkActionAttempt("attack_button");
        tracker.MarkActionAttempt("attack_button");
        tracker.Observe(Seen(95, true), true, false);
        var ratings = tracker.GetRatings();
        // After the two observations and the two attack attempts, the ratings for these ids are
        // 75, 50, 100 and 0.
        Assert.Equal((75m, 50m, 100m, 0m), (ratings["player_hp"], ratings["attack_button"], ratings["respawn_window"], ratings["party_indicator"]));

        // Records exactly the minimum number of confirmed exits.
        for (var exit = 0; exit < CalibrationAccuracyTracker.MinimumConfirmedExits; exit++)
        {
            tracker.RecordConfirmedExit("StandInGame", Client, regions);
        }

        tracker.RecordConfirmedExit("StandInGame", Client, moved);
        // The exits are enough, but the evidence is not yet old enough for an automatic upload.
        Assert.False(tracker.IsEligibleForAutomaticUpload);
        // Moving the clock forward by the minimum age makes the tracker eligible.
        clock.Now += CalibrationAccuracyTracker.MinimumObservationAge;
        Assert.True(tracker.IsEligibleForAutomaticUpload);
        Assert.False(tracker.WasUploadedAtCurrentRatings());
        // Records an upload at the current ratings, which the restarted tracker below must still
        // report.
        tracker.MarkUploaded();

        // A restart reads the evidence back; the same configuration keeps all of it.
        tracker = Tracker();
        tracker.Synchronize("StandInGame", Client, regions);
        // The same configuration, with the process given without ".exe", restores the same ratings
        // and the upload mark.
        Assert.Equal(ratings, tracker.GetRatings());
        Assert.True(tracker.IsEligibleForAutomaticUpload && tracker.WasUploadedAtCurrentRatings());

        tracker.Synchronize("StandInGame", Client, moved);
        // Moving player_hp resets only its rating to 0, while attack_button keeps 50; the
        // eligibility and the upload mark are both lost.
        Assert.Equal((0m, 50m), (tracker.GetRatings()["player_hp"], tracker.GetRatings()["attack_button"]));
        Assert.False(tracker.IsEligibleForAutomaticUpload || tracker.WasUploadedAtCurrentRatings());

        tracker.Synchronize("StandInGame", new Size(1024, 768), moved);
        // A different client size drops all evidence, so every rating is 0.
        Assert.All(tracker.GetRatings().Values, rating => Assert.Equal(0m, rating));
    }

    private static CalibrationLibraryDocument Document(int width, int height, params SharedCalibrationRegion[] regions) => new()
    {
        Id = "shared", Name = "Shared", Description = "Shared bars", CreatedAt = DateTimeOffset.MinValue,
        SourceClientWidth = width, SourceClientHeight = height, CreatedWithVersion = "1.0.0", Regions = regions,
    };

    /// <summary>
    /// Gauges get a minimum percent and a fill-colour detection mode; other regions leave both
    /// null.
    /// </summary>
    private static SharedCalibrationRegion Region(string id, int x, int y, int width, int height, bool gauge = false) => new()
    {
        Id = id, X = x, Y = y, Width = width, Height = height, Anchor = ScreenRegionAnchor.Proportional, Color = "Red",
        ColorTolerancePercent = 18, MinimumPercent = gauge ? 2 : null, DetectionMode = gauge ? ScreenGaugeDetectionMode.FillColor : null,
    };

    private sealed class Clock : TimeProvider
    {
        /// <summary>
        /// The clock starts at a fixed time so that the observation age is measured only by the
        /// explicit advances.
        /// </summary>
        public DateTimeOffset Now { get; set; } = new DateTimeOffset(2025, 1, 1, 0, 0, 0, TimeSpan.Zero);

        public override DateTimeOffset GetUtcNow() => Now;
    }
}
