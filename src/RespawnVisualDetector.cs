/*
 * Scores a rectangle of a screenshot for a dark dialog panel with a coloured title strip and
 * accent-coloured buttons, once per colour profile, and returns the best result with its button
 * rectangles. Detect first scores the configured region, or a default inset region, with every
 * active profile. If none passes and auto-location is on, it scans the whole screenshot for two
 * stacked horizontal accent lines that frame a modal and scores that box instead. Every pixel test
 * goes through IsTitleAccent or IsButtonAccent, which choose a colour predicate by profile, so a
 * new profile needs both switches extended. Buttons are searched for only after a region is judged
 * visible.
 */
namespace GameAuto;

// The modal detector needs to distinguish legacy pre-wrap dialogs with a red
// title strip from newer Asta dialogs with small gold accents. Keeping the HUD
// profiles separate prevents one visual style from relaxing the other.
internal static class RespawnVisualDetector
{
    /// <summary>
    /// One horizontal edge line found by TryFindFramedModal: consecutive rows that each hold a long
    /// accent run. Top stays at the first row, while AddRow moves Bottom down and widens Left and
    /// Right to cover every run added.
    /// </summary>
    private sealed class AccentLineGroup
    {
        public AccentLineGroup(int y, int left, int right)
        {
            Top = y;
            Bottom = y;
            Left = left;
            Right = right;
        }

        public int Top { get; }
        public int Bottom { get; private set; }
        public int Left { get; private set; }
        public int Right { get; private set; }
        /// <summary>
        /// Inclusive width: Left 10 and Right 19 give 10.
        /// </summary>
        public int Width => Right - Left + 1;

        public void AddRow(int y, int left, int right)
        {
            Bottom = y;
            Left = Math.Min(Left, left);
            Right = Math.Max(Right, right);
        }
    }

    /// <summary>
    /// A stack of rows that each hold a long button-coloured run. Rows counts the rows actually
    /// added, which can be fewer than Height because FindButtonCandidates allows small row gaps
    /// inside one group.
    /// </summary>
    private sealed class ButtonRunGroup
    {
        public ButtonRunGroup(int y, int left, int right)
        {
            Top = y;
            Bottom = y;
            Left = left;
            Right = right;
            Rows = 1;
        }

        public int Top { get; }
        public int Bottom { get; private set; }
        public int Left { get; private set; }
        public int Right { get; private set; }
        public int Rows { get; private set; }
        public int Width => Right - Left + 1;
        public int Height => Bottom - Top + 1;
        /// <summary>
        /// Right and Bottom are inclusive, so one is added to each to get the exclusive edges
        /// Rectangle uses.
        /// </summary>
        public Rectangle Bounds => Rectangle.FromLTRB(Left, Top, Right + 1, Bottom + 1);

        public void AddRow(int y, int left, int right)
        {
            Bottom = y;
            Left = Math.Min(Left, left);
            Right = Math.Max(Right, right);
            Rows++;
        }
    }

    /// <summary>
    /// Evaluate and GetAccentPerimeterPercent sample every second pixel in both directions.
    /// FindButtonCandidates also lets a new row join a group when it is at most this many rows
    /// below the group's bottom.
    /// </summary>
    private const int SampleStep = 2;

    public static RespawnWindowDetectionResult Detect(
        BitmapPixelReader reader,
        Size screenshotSize,
        ScreenRegionConfig configuredRegion,
        RespawnVisualDetectionConfig detectionConfig)
    {
        ArgumentNullException.ThrowIfNull(reader);
        ArgumentNullException.ThrowIfNull(detectionConfig);

        var fullBounds = new Rectangle(Point.Empty, screenshotSize);
        // A screenshot one pixel or less in either direction cannot hold a dialog, so nothing is
        // sampled.
        if (fullBounds.Width <= 1 || fullBounds.Height <= 1)
        {
            return RespawnWindowDetectionResult.NotFound;
        }

        var config = detectionConfig.Normalize();
        // The configured region is clipped to the screenshot. If it lies outside or collapses to a
        // line, the default region inset by 5% on each side is used instead.
        var searchBounds = Rectangle.Intersect(configuredRegion.ToRectangle(), fullBounds);
        if (searchBounds.Width <= 1 || searchBounds.Height <= 1)
        {
            searchBounds = CreateDefaultSearchRegion(screenshotSize);
        }

        // Start with the user's calibrated region. If that legacy behavior does
        // not satisfy any enabled profile, optionally search for an exact
        // title-strip band anywhere on the client area.
        var best = EvaluateProfiles(reader, searchBounds, config);
        // A visible result from the calibrated region is returned at once, even if a framed box
        // might score higher.
        if (best.IsVisible || !config.AutoLocateWindow)
        {
            return best;
        }

        foreach (var profile in GetProfiles(config))
        {
            if (!TryFindFramedModal(reader, fullBounds, profile, config, out var framedBounds))
            {
                continue;
            }

            var framedResult = Evaluate(reader, framedBounds, profile, config);
            // A framed result replaces the current one on confidence alone, so the value returned
            // can still be not visible; it is simply the highest score seen.
            if (framedResult.ConfidencePercent > best.ConfidencePercent)
            {
                best = framedResult;
            }
        }

        return best;
    }

    private static RespawnWindowDetectionResult EvaluateProfiles(
        BitmapPixelReader reader,
        Rectangle region,
        RespawnVisualDetectionConfig config)
    {
        var best = RespawnWindowDetectionResult.NotFound;
        foreach (var profile in GetProfiles(config))
        {
            var result = Evaluate(reader, region, profile, config);
            if (result.ConfidencePercent > best.ConfidencePercent)
            {
                best = result;
            }
        }

        return best;
    }

    /// <summary>
    /// Auto expands to Gold then LegacyRed, adding CustomAccent only when the config yields an
    /// accent colour; an explicit profile is used alone. Callers keep a result only on a strictly
    /// higher confidence, so earlier profiles win ties.
    /// </summary>
    private static IReadOnlyList<RespawnHudProfile> GetProfiles(RespawnVisualDetectionConfig config)
    {
        if (config.Profile != RespawnHudProfile.Automatic)
        {
            return [config.Profile];
        }

        return config.TryGetAccentColor(out _)
            ? [RespawnHudProfile.Gold, RespawnHudProfile.LegacyRed, RespawnHudProfile.CustomAccent]
            : [RespawnHudProfile.Gold, RespawnHudProfile.LegacyRed];
    }

    private static RespawnWindowDetectionResult Evaluate(
        BitmapPixelReader reader,
        Rectangle region,
        RespawnHudProfile profile,
        RespawnVisualDetectionConfig config)
    {
        var sampledPixels = 0;
        var darkPanelPixels = 0;
        var titleAccentPixels = 0;
        var buttonAccentPixels = 0;
        var titleBandRows = new HashSet<int>();
        var titleColumnBins = new HashSet<int>();
        // The title zone is the top 45% of the region and the button zone starts at 52%. For a
        // region at Top 100 with height 200, titleBottom is 190 and buttonTop is 204, so sampled
        // rows 190 to 203 count for neither.
        var titleBottom = region.Top + Math.Max(1, region.Height * 45 / 100);
        var buttonTop = region.Top + Math.Max(1, region.Height * 52 / 100);

        for (var y = region.Top; y < region.Bottom; y += SampleStep)
        {
            for (var x = region.Left; x < region.Right; x += SampleStep)
            {
                var color = reader.GetPixel(x, y);
                sampledPixels++;

                if (IsDarkPanelColor(color))
                {
                    darkPanelPixels++;
                }

                if (y < titleBottom && IsTitleAccent(color, profile, config))
                {
                    titleAccentPixels++;
                    titleBandRows.Add(y);
                    // Only distinct sampled x positions are kept, so hasTitle needs accent in at
                    // least eight different columns, not eight pixels stacked in one column.
                    titleColumnBins.Add(x);
                }

                if (y >= buttonTop && IsButtonAccent(color, profile, config))
                {
                    buttonAccentPixels++;
                }
            }
        }

        if (sampledPixels == 0)
        {
            return RespawnWindowDetectionResult.NotFound;
        }

        // Worked score for a 400×200 region: 20000 samples, so at least 40 title pixels and 22
        // button pixels are needed. 60% dark panel gives 30+10, 12 title rows give 35+6, buttons
        // give 15 and the perimeter gives 10. That totals 106, which is clamped to 100.
        var darkPanelPercent = darkPanelPixels * 100 / sampledPixels;
        var minimumTitlePixels = Math.Max(10, sampledPixels / 500);
        var hasDarkPanel = darkPanelPercent >= 20;
        var hasTitle = titleAccentPixels >= minimumTitlePixels && titleBandRows.Count >= 1 && titleColumnBins.Count >= 8;
        var confidence = 0;
        if (hasDarkPanel)
        {
            confidence += 30 + Math.Min(10, (darkPanelPercent - 20) / 4);
        }

        if (hasTitle)
        {
            confidence += 35;
            confidence += Math.Min(10, titleBandRows.Count / 2);
        }

        var minimumButtonPixels = Math.Max(8, sampledPixels / 900);
        if (buttonAccentPixels >= minimumButtonPixels)
        {
            confidence += 15;
        }

        if (GetAccentPerimeterPercent(reader, region, profile, config) >= 20)
        {
            confidence += 10;
        }

        confidence = Math.Clamp(confidence, 0, 100);
        // Visibility requires both the dark panel and the title whatever the score; buttons and
        // perimeter only raise confidence toward the configured minimum.
        var isVisible = hasDarkPanel && hasTitle && confidence >= config.MinimumConfidencePercent;
        return new RespawnWindowDetectionResult(
            isVisible,
            region,
            profile,
            confidence,
            isVisible ? FindButtonCandidates(reader, region, profile, config) : Array.Empty<Rectangle>());
    }

    /// <summary>
    /// Samples the region's four one-pixel edges every second pixel with the title-accent test and
    /// returns the integer percentage that matched. Corner pixels are counted once per edge that
    /// passes through them.
    /// </summary>
    private static int GetAccentPerimeterPercent(
        BitmapPixelReader reader,
        Rectangle region,
        RespawnHudProfile profile,
        RespawnVisualDetectionConfig config)
    {
        var matches = 0;
        var samples = 0;

        for (var x = region.Left; x < region.Right; x += SampleStep)
        {
            samples += 2;
            matches += IsTitleAccent(reader.GetPixel(x, region.Top), profile, config) ? 1 : 0;
            matches += IsTitleAccent(reader.GetPixel(x, region.Bottom - 1), profile, config) ? 1 : 0;
        }

        for (var y = region.Top; y < region.Bottom; y += SampleStep)
        {
            samples += 2;
            matches += IsTitleAccent(reader.GetPixel(region.Left, y), profile, config) ? 1 : 0;
            matches += IsTitleAccent(reader.GetPixel(region.Right - 1, y), profile, config) ? 1 : 0;
        }

        return samples == 0 ? 0 : matches * 100 / samples;
    }

    /// <summary>
    /// Scans every row of the whole screenshot without skipping, taking each row's longest accent
    /// run. A run at least max(48, width/5) long, which is 384 pixels at width 1920, extends the
    /// current group only when its row directly follows the group and the runs overlap; otherwise
    /// it starts a new group. A shorter run closes the group.
    /// </summary>
    private static bool TryFindFramedModal(
        BitmapPixelReader reader,
        Rectangle searchBounds,
        RespawnHudProfile profile,
        RespawnVisualDetectionConfig config,
        out Rectangle bounds)
    {
        bounds = Rectangle.Empty;
        if (profile == RespawnHudProfile.LegacyRed)
        {
            // The LegacyRed profile never auto-locates a modal, so it is judged only on the
            // calibrated region.
            return false;
        }

        var minimumLineWidth = Math.Max(48, searchBounds.Width / 5);
        var completed = new List<AccentLineGroup>();
        AccentLineGroup active = null;
        for (var y = searchBounds.Top; y < searchBounds.Bottom; y++)
        {
            FindLongestAccentRun(reader, searchBounds, y, profile, config, out var runStart, out var runLength);
            if (runLength < minimumLineWidth)
            {
                if (active is not null)
                {
                    completed.Add(active);
                    active = null;
                }

                continue;
            }

            var runRight = runStart + runLength - 1;
            if (active is not null && y == active.Bottom + 1 && RunsOverlap(runStart, runRight, active.Left, active.Right))
            {
                active.AddRow(y, runStart, runRight);
            }
            else
            {
                if (active is not null)
                {
                    completed.Add(active);
                }

                active = new AccentLineGroup(y, runStart, runRight);
            }
        }

        if (active is not null)
        {
            completed.Add(active);
        }

        var bestArea = 0;
        for (var topIndex = 0; topIndex < completed.Count; topIndex++)
        {
            for (var bottomIndex = topIndex + 1; bottomIndex < completed.Count; bottomIndex++)
            {
                var top = completed[topIndex];
                var bottom = completed[bottomIndex];
                if (bottom.Bottom - top.Top < searchBounds.Height / 8)
                {
                    continue;
                }

                var overlap = Math.Min(top.Right, bottom.Right) - Math.Max(top.Left, bottom.Left) + 1;
                var minimumWidth = Math.Min(top.Width, bottom.Width);
                if (overlap <= 0 || overlap * 100 < minimumWidth * 65)
                {
                    continue;
                }

                var candidate = Rectangle.Intersect(
                    Rectangle.FromLTRB(
                        Math.Min(top.Left, bottom.Left),
                        top.Top,
                        Math.Max(top.Right, bottom.Right) + 1,
                        bottom.Bottom + 1),
                    searchBounds);
                var area = candidate.Width * candidate.Height;
                if (area > bestArea)
                {
                    bounds = candidate;
                    bestArea = area;
                }
            }
        }

        return bounds.Width > 1 && bounds.Height > 1;
    }

    /// <summary>
    /// Reports the leftmost longest run of title-accent pixels on row y as a start and length, or
    /// -1 and 0 when there is none. The final TrackRun closes a run that reaches the right edge;
    /// when no run is open its length argument is meaningless, and TrackRun ignores it.
    /// </summary>
    private static void FindLongestAccentRun(
        BitmapPixelReader reader,
        Rectangle searchBounds,
        int y,
        RespawnHudProfile profile,
        RespawnVisualDetectionConfig config,
        out int bestStart,
        out int bestLength)
    {
        bestStart = -1;
        bestLength = 0;
        var runStart = -1;
        for (var x = searchBounds.Left; x < searchBounds.Right; x++)
        {
            if (IsTitleAccent(reader.GetPixel(x, y), profile, config))
            {
                runStart = runStart < 0 ? x : runStart;
                continue;
            }

            TrackRun(runStart, x - runStart, ref bestStart, ref bestLength);
            runStart = -1;
        }

        TrackRun(runStart, searchBounds.Right - runStart, ref bestStart, ref bestLength);
    }

    private static IReadOnlyList<Rectangle> FindButtonCandidates(
        BitmapPixelReader reader,
        Rectangle window,
        RespawnHudProfile profile,
        RespawnVisualDetectionConfig config)
    {
        // Searches the middle five sixths of the window from 45% down, over 52% of its height. A
        // 600×400 window gives a box starting 50 pixels in and 180 pixels down, 500 wide and 208
        // tall.
        var search = new Rectangle(
            window.Left + window.Width / 12,
            window.Top + window.Height * 45 / 100,
            window.Width * 5 / 6,
            window.Height * 52 / 100);
        var completed = new List<ButtonRunGroup>();
        ButtonRunGroup active = null;
        for (var y = search.Top; y < search.Bottom; y++)
        {
            FindLongestButtonRun(reader, search, y, profile, config, out var runStart, out var runLength);
            // For that 600-wide window a row's run must be at least 50 pixels long.
            var minimumRunLength = Math.Max(30, window.Width / 12);
            // A short row within SampleStep rows of the group's bottom leaves the group open, so
            // the next long row bridges it.
            if (runLength < minimumRunLength)
            {
                if (active is not null && y > active.Bottom + SampleStep)
                {
                    CommitButtonGroup(active, completed);
                    active = null;
                }

                continue;
            }

            var runRight = runStart + runLength - 1;
            if (active is not null && y <= active.Bottom + SampleStep && RunsOverlap(runStart, runRight, active.Left, active.Right))
            {
                active.AddRow(y, runStart, runRight);
            }
            else
            {
                CommitButtonGroup(active, completed);
                active = new ButtonRunGroup(y, runStart, runRight);
            }
        }

        CommitButtonGroup(active, completed);
        // For a 400-tall window a group needs at least 8 rows, at most 480 pixels of width and at
        // most 133 pixels of height. Wider or taller groups are dropped as panel edges or other
        // large shapes.
        var minimumRows = Math.Max(6, window.Height / 50);
        return MergeButtonFragments(completed.Where(candidate =>
                candidate.Rows >= minimumRows &&
                candidate.Width <= window.Width * 4 / 5 &&
                candidate.Height <= window.Height / 3)
            .OrderBy(candidate => candidate.Left)
            .Select(candidate => candidate.Bounds)
            .ToArray(),
            window.Height);
    }

    /// <summary>
    /// Works greedily from left to right: each rectangle joins the first merged rectangle that
    /// overlaps it horizontally by at least 70% of the narrower width and lies within max(12,
    /// windowHeight/12) rows of it; otherwise it starts a new one. Merged rectangles are not merged
    /// again with each other.
    /// </summary>
    private static IReadOnlyList<Rectangle> MergeButtonFragments(IReadOnlyList<Rectangle> candidates, int windowHeight)
    {
        // Some Asta-style dialogs render the pale button face separately from
        // the red platform light. Joining the vertically aligned halves lets
        // foreground-only restore mode use the same visible button OCR a human
        // can see, while unrelated red HUD elements stay far away horizontally.
        var merged = new List<Rectangle>();
        var allowedVerticalGap = Math.Max(12, windowHeight / 12);
        foreach (var candidate in candidates.OrderBy(item => item.Left).ThenBy(item => item.Top))
        {
            var existingIndex = merged.FindIndex(existing =>
            {
                var horizontalOverlap = Math.Min(existing.Right, candidate.Right) - Math.Max(existing.Left, candidate.Left);
                var minimumWidth = Math.Min(existing.Width, candidate.Width);
                // Bottom is exclusive, so touching rectangles have a gap of 0, and overlapping
                // ones give a negative value that is clamped to 0.
                var verticalGap = Math.Max(0, Math.Max(existing.Top, candidate.Top) - Math.Min(existing.Bottom, candidate.Bottom));
                return horizontalOverlap > 0 &&
                       horizontalOverlap * 100 >= minimumWidth * 70 &&
                       verticalGap <= allowedVerticalGap;
            });

            if (existingIndex >= 0)
            {
                merged[existingIndex] = Rectangle.Union(merged[existingIndex], candidate);
            }
            else
            {
                merged.Add(candidate);
            }
        }

        return merged.OrderBy(item => item.Left).ToArray();
    }

    /// <summary>
    /// Same run scan as FindLongestAccentRun, but it uses the button-accent test over the button
    /// search box.
    /// </summary>
    private static void FindLongestButtonRun(
        BitmapPixelReader reader,
        Rectangle search,
        int y,
        RespawnHudProfile profile,
        RespawnVisualDetectionConfig config,
        out int bestStart,
        out int bestLength)
    {
        bestStart = -1;
        bestLength = 0;
        var runStart = -1;
        for (var x = search.Left; x < search.Right; x++)
        {
            if (IsButtonAccent(reader.GetPixel(x, y), profile, config))
            {
                runStart = runStart < 0 ? x : runStart;
                continue;
            }

            TrackRun(runStart, x - runStart, ref bestStart, ref bestLength);
            runStart = -1;
        }

        TrackRun(runStart, search.Right - runStart, ref bestStart, ref bestLength);
    }

    private static void CommitButtonGroup(ButtonRunGroup candidate, List<ButtonRunGroup> completed)
    {
        if (candidate is not null)
        {
            completed.Add(candidate);
        }
    }

    /// <summary>
    /// A strictly longer run is needed to replace the best, so the leftmost run wins ties. A
    /// negative start means no run is open.
    /// </summary>
    private static void TrackRun(int runStart, int runLength, ref int bestStart, ref int bestLength)
    {
        if (runStart >= 0 && runLength > bestLength)
        {
            bestStart = runStart;
            bestLength = runLength;
        }
    }

    private static bool RunsOverlap(int left, int right, int otherLeft, int otherRight) =>
        left <= otherRight && right >= otherLeft;

    internal static bool IsDarkPanelColor(Color color)
    {
        // A dark panel has its brightest channel at most 105 and a channel spread of at most 55.
        // (40,45,60) passes, while (100,20,20) fails with a spread of 80.
        var max = Math.Max(color.R, Math.Max(color.G, color.B));
        var min = Math.Min(color.R, Math.Min(color.G, color.B));
        return max <= 105 && max - min <= 55;
    }

    // Legacy detector: pre-wrap death dialogs use a saturated red title strip
    // and red submit button. Kept intact so pointing this profile at an old
    // client build reproduces the exact previous HUD decisions.
    internal static bool IsLegacyDeathTitleRed(Color color) =>
        color.R >= 170 && color.G <= 95 && color.B <= 100 && color.R - Math.Max(color.G, color.B) >= 85;

    // Asta-style respawn dialogs use a batik/brass palette for their thin edge
    // lines and platform lights: R well above G, G above B, on a dark panel.
    internal static bool IsGoldAccent(Color color) =>
        color.R >= 100 && color.G >= 55 && color.B <= 125 &&
        color.R >= color.G + 8 && color.G >= color.B + 12 &&
        color.R + color.G + color.B >= 210;

    /// <summary>
    /// Matches either a green-dominant or a blue-dominant pixel; both count as the legacy button.
    /// </summary>
    private static bool IsLegacyButtonColor(Color color) =>
        (color.G >= 85 && color.R <= 115 && color.B <= 125 && color.G - Math.Max(color.R, color.B) >= 20) ||
        (color.B >= 110 && color.R <= 115 && color.G <= 145 && color.B - color.R >= 35);

    private static bool IsTitleAccent(Color color, RespawnHudProfile profile, RespawnVisualDetectionConfig config) => profile switch
    {
        RespawnHudProfile.LegacyRed => IsLegacyDeathTitleRed(color),
        RespawnHudProfile.Gold => IsGoldAccent(color),
        RespawnHudProfile.CustomAccent => IsCustomAccent(color, config),
        _ => false
    };

    private static bool IsButtonAccent(Color color, RespawnHudProfile profile, RespawnVisualDetectionConfig config) => profile switch
    {
        RespawnHudProfile.LegacyRed => IsLegacyButtonColor(color),
        RespawnHudProfile.Gold => IsGoldAccent(color),
        RespawnHudProfile.CustomAccent => IsCustomAccent(color, config),
        _ => false
    };

    private static bool IsCustomAccent(Color color, RespawnVisualDetectionConfig config)
    {
        // When the config has no accent colour, the custom profile matches nothing.
        if (!config.TryGetAccentColor(out var accent))
        {
            return false;
        }

        var accentMax = Math.Max(accent.R, Math.Max(accent.G, accent.B));
        var accentMin = Math.Min(accent.R, Math.Min(accent.G, accent.B));
        // An accent that is too dark or too grey is also rejected, so the custom profile then
        // matches nothing. For example, (50,50,50) fails on both counts.
        if (accentMax < 60 || accentMax - accentMin < 20)
        {
            return false;
        }

        var deltaRed = color.R - accent.R;
        var deltaGreen = color.G - accent.G;
        var deltaBlue = color.B - accent.B;
        // The channel weights 0.3, 0.59 and 0.11 make this a luma-weighted distance. A 10%
        // tolerance allows 25.5; with accent (200,150,50), pixel (210,150,50) gives sqrt(100×0.3)
        // ≈ 5.5, a match.
        var distance = Math.Sqrt(
            deltaRed * deltaRed * 0.3 +
            deltaGreen * deltaGreen * 0.59 +
            deltaBlue * deltaBlue * 0.11);
        var distanceLimit = config.ColorTolerancePercent * 2.55;
        return distance <= distanceLimit;
    }

    private static Rectangle CreateDefaultSearchRegion(Size size)
    {
        // The margin is 1/20 of each dimension per side, so 1920×1080 gives a region at (96,54)
        // that is 1728×972.
        var horizontalMargin = size.Width / 20;
        var verticalMargin = size.Height / 20;
        return new Rectangle(
            horizontalMargin,
            verticalMargin,
            Math.Max(1, size.Width - horizontalMargin * 2),
            Math.Max(1, size.Height - verticalMargin * 2));
    }
}
