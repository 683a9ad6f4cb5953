/*
 * Decides whether a captured game frame shows the death screen and, if it does, returns the screen
 * point to click and the respawn action it stands for. Death is detected from the calibrated
 * respawn window through RespawnVisualDetector. Only when no window is calibrated does a count of
 * red title pixels serve as a fallback. The click point is chosen in three stages, each used only
 * if the previous one fails: a calibrated button picked by party state and mapped into the
 * detected window, then the leftmost or rightmost visual candidate, then a row-by-row colour-run
 * scan of a fixed screen band. Every point found in the frame is offset by the client bounds to
 * give screen coordinates.
 */
using System.Drawing;
using System.Linq;

namespace GameAuto;

internal static class DeathScreenReader
{
    /// <summary>
    /// Captures one frame of the configured process and hands it to the frame overload. A failed
    /// capture throws with the capture service's status message instead of returning false, so
    /// false always means a frame was read but no death screen or button was found.
    /// </summary>
    public static bool TryFindRespawnClick(
        AutoRespawnConfig config,
        CombatAwarenessConfig awarenessConfig,
        out Point screenPoint,
        out AutoRespawnButton detectedButton)
    {
        // When the method returns false, the out values stay at Point.Empty and the configured
        // button.
        screenPoint = Point.Empty;
        detectedButton = config.Button;

        var screenCaptureService = new ScreenCaptureService(null);
        if (!screenCaptureService.TryCapture(
                config.ScreenProcessName,
                out var frame,
                out var statusMessage))
        {
            throw new InvalidOperationException(statusMessage);
        }

        using (frame)
        {
            return TryFindRespawnClick(
                config,
                awarenessConfig,
                frame,
                out screenPoint,
                out detectedButton);
        }
    }

    /// <summary>
    /// Frame overload, usable with a frame captured elsewhere. Only frame is null-checked here; a
    /// null config throws as soon as it is read.
    /// </summary>
    public static bool TryFindRespawnClick(
        AutoRespawnConfig config,
        CombatAwarenessConfig awarenessConfig,
        CapturedGameFrame frame,
        out Point screenPoint,
        out AutoRespawnButton detectedButton)
    {
        ArgumentNullException.ThrowIfNull(frame);
        screenPoint = Point.Empty;
        detectedButton = config.Button;

        var reader = frame.Pixels;
        var bitmapSize = frame.Size;
        var clientBounds = frame.ClientBounds;
        // Every window and button rectangle below comes from this config, which is scaled for the
        // bitmap size passed to it.
        var calibrationConfig = config.ScaleToClient(bitmapSize);
        bool hasConfiguredWindow = HasCalibratedRespawnWindow(calibrationConfig);
        var detection = RespawnVisualDetector.Detect(
            reader,
            bitmapSize,
            calibrationConfig.RespawnWindow,
            GetVisualDetectionConfig(calibrationConfig));
        // The red-title heuristic runs only when no window is calibrated and the detector saw
        // nothing. With a calibrated window, the detector's verdict alone decides.
        bool hasDeathTitle = !hasConfiguredWindow &&
                             !detection.IsVisible &&
                             HasDeathTitle(reader, bitmapSize);
        if (!detection.IsVisible && !hasDeathTitle)
        {
            return false;
        }

        var calibratedAwareness = awarenessConfig.ScaleToClient(bitmapSize);
        var isInParty = PartyStatusReader.Read(
            reader,
            bitmapSize,
            calibratedAwareness.PartyIndicator,
            calibratedAwareness.PartyMemberHpGauges.FirstOrDefault());
        // When the party state has no value, or the chosen button is not calibrated, this stage is
        // skipped and selection falls through to the visual candidates.
        if (TryGetConfiguredButton(calibrationConfig, isInParty, out var configuredRegion, out var configuredAction))
        {
            // Repositions the calibrated button relative to where the window was actually found,
            // so a window drawn away from its calibrated spot still gives the matching button.
            var mappedConfiguredButton = MapConfiguredButtonToDetectedWindow(
                configuredRegion.ToRectangle(),
                calibrationConfig.RespawnWindow.ToRectangle(),
                detection.Bounds);
            var mappedConfiguredRegion = configuredRegion with
            {
                X = mappedConfiguredButton.X,
                Y = mappedConfiguredButton.Y,
                Width = mappedConfiguredButton.Width,
                Height = mappedConfiguredButton.Height,
            };
            // If the mapped region has a colour and too few of its pixels match it, this stage is
            // abandoned.
            if (TryGetCalibratedButtonCenter(
                    reader,
                    bitmapSize,
                    mappedConfiguredRegion,
                    out var configuredCenter))
            {
                // For Leader with fewer than two visual candidates, the calibrated centre is used
                // as it is, since snapping could move it onto a lone candidate. Otherwise the
                // centre snaps to the nearest candidate. For example, centre (400,300) with
                // candidates centred at (380,305) and (600,305) gives (380,305).
                var finalScreenshotPoint = configuredAction == AutoRespawnButton.Leader &&
                                           detection.ButtonCandidates.Count < 2
                    ? configuredCenter
                    : GetNearestCandidateCenter(configuredCenter, detection.ButtonCandidates);
                screenPoint = new Point(
                    clientBounds.Left + finalScreenshotPoint.X,
                    clientBounds.Top + finalScreenshotPoint.Y);
                detectedButton = configuredAction;
                return true;
            }
        }

        if (TrySelectSemanticButton(
                detection.ButtonCandidates,
                config.Button,
                out var visualPoint,
                out var visualAction))
        {
            screenPoint = new Point(
                clientBounds.Left + visualPoint.X,
                clientBounds.Top + visualPoint.Y);
            detectedButton = visualAction;
            return true;
        }

        // Last stage: scans for green (Respawn) or blue (Leader) bars, trying the configured
        // button first.
        foreach (var button in GetButtonOrder(config.Button))
        {
            if (!TryFindButtonCenter(reader, bitmapSize, button, out var screenshotPoint))
            {
                continue;
            }

            screenPoint = new Point(
                clientBounds.Left + screenshotPoint.X,
                clientBounds.Top + screenshotPoint.Y);
            detectedButton = button;
            return true;
        }

        return false;
    }

    /// <summary>
    /// A region counts as calibrated only when both width and height exceed 1, so a zero or
    /// one-pixel default is treated as unset.
    /// </summary>
    internal static bool HasCalibratedRespawnWindow(AutoRespawnConfig config)
    {
        ArgumentNullException.ThrowIfNull(config);
        return IsCalibratedRegion(config.RespawnWindow);
    }

    /// <summary>
    /// Unlike TryFindRespawnClick, this returns false whenever no window is calibrated and has no
    /// red-title fallback.
    /// </summary>
    internal static bool IsRespawnWindowVisible(AutoRespawnConfig config, CapturedGameFrame frame)
    {
        ArgumentNullException.ThrowIfNull(config);
        ArgumentNullException.ThrowIfNull(frame);
        var calibrationConfig = config.ScaleToClient(frame.Size);
        return HasCalibratedRespawnWindow(calibrationConfig) &&
               RespawnVisualDetector.Detect(
                   frame.Pixels,
                   frame.Size,
                   calibrationConfig.RespawnWindow,
                   GetVisualDetectionConfig(calibrationConfig)).IsVisible;
    }

    /// <summary>
    /// Tests the region exactly where it is configured, using the region's own colour and
    /// tolerance, with AutoLocateWindow turned off.
    /// </summary>
    internal static bool HasRespawnWindowSignal(
        BitmapPixelReader reader,
        Size screenshotSize,
        ScreenRegionConfig configuredRegion)
    {
        ArgumentNullException.ThrowIfNull(reader);
        return RespawnVisualDetector.Detect(
            reader,
            screenshotSize,
            configuredRegion,
            new RespawnVisualDetectionConfig
            {
                AccentColor = configuredRegion.Color,
                ColorTolerancePercent = configuredRegion.ColorTolerancePercent,
                AutoLocateWindow = false,
            }).IsVisible;
    }

    /// <summary>
    /// Takes the stored visual settings and forces Profile to Automatic. A colour on the window
    /// region replaces accent colour and tolerance together. The window's anchor replaces the
    /// stored one unless it is Proportional, in which case the stored anchor is kept.
    /// </summary>
    private static RespawnVisualDetectionConfig GetVisualDetectionConfig(AutoRespawnConfig config)
    {
        var visualConfig = config.VisualDetection;
        bool hasConfiguredWindowColor = !string.IsNullOrWhiteSpace(config.RespawnWindow.Color);

        return visualConfig with
        {
            Profile = RespawnHudProfile.Automatic,
            AccentColor = hasConfiguredWindowColor
                ? config.RespawnWindow.Color
                : visualConfig.AccentColor,
            ColorTolerancePercent = hasConfiguredWindowColor
                ? config.RespawnWindow.ColorTolerancePercent
                : visualConfig.ColorTolerancePercent,
            WindowAnchor = config.RespawnWindow.Anchor == ScreenRegionAnchor.Proportional
                ? visualConfig.WindowAnchor
                : config.RespawnWindow.Anchor,
        };
    }

    /// <summary>
    /// Unknown party state returns false. Not being in a party uses RespawnNotInPartyButton with
    /// action Respawn. Being in a party uses LeaderButton when Leader is preferred, and
    /// RespawnInPartyButton otherwise. The method returns false if the chosen region is
    /// uncalibrated, though region is still set to it.
    /// </summary>
    internal static bool TryGetConfiguredButton(
        AutoRespawnConfig config,
        bool? isInParty,
        out ScreenRegionConfig region,
        out AutoRespawnButton action)
    {
        region = ScreenRegionConfig.Empty;
        action = AutoRespawnButton.Respawn;
        if (!isInParty.HasValue)
        {
            return false;
        }

        if (!isInParty.Value)
        {
            region = config.RespawnNotInPartyButton;
            return IsCalibratedRegion(region);
        }

        if (config.Button == AutoRespawnButton.Leader)
        {
            region = config.LeaderButton;
            action = AutoRespawnButton.Leader;
        }
        else
        {
            region = config.RespawnInPartyButton;
        }

        return IsCalibratedRegion(region);
    }

    private static bool IsCalibratedRegion(ScreenRegionConfig region)
        => region.Width > 1 && region.Height > 1;

    private static bool TryGetCalibratedButtonCenter(
        BitmapPixelReader reader,
        Size screenshotSize,
        ScreenRegionConfig configuredRegion,
        out Point center)
    {
        center = Point.Empty;
        // Clipping to the bitmap keeps GetPixel in range. A region off the frame, or one clipped
        // to a width or height of one pixel or less, fails.
        var rectangle = Rectangle.Intersect(
            configuredRegion.ToRectangle(),
            new Rectangle(Point.Empty, screenshotSize));
        if (rectangle.Width <= 1 || rectangle.Height <= 1)
        {
            return false;
        }

        if (!string.IsNullOrWhiteSpace(configuredRegion.Color))
        {
            int matchedPixels = 0;
            for (int y = rectangle.Top; y < rectangle.Bottom; y++)
            {
                for (int x = rectangle.Left; x < rectangle.Right; x++)
                {
                    if (ScreenColorMatcher.IsMatch(
                            reader.GetPixel(x, y),
                            configuredRegion.Color,
                            configuredRegion.ColorTolerancePercent,
                            null))
                    {
                        matchedPixels++;
                    }
                }
            }

            // At least 5% of the area must match, with a floor of 8 pixels. For example, a 100×40
            // region needs max(8, 200) = 200 matches, and a 10×10 region needs 8.
            if (matchedPixels < Math.Max(8, (rectangle.Width * rectangle.Height) / 20))
            {
                return false;
            }
        }

        center = new Point(
            rectangle.Left + rectangle.Width / 2,
            rectangle.Top + rectangle.Height / 2);
        return true;
    }

    private static Rectangle MapConfiguredButtonToDetectedWindow(
        Rectangle configuredButton,
        Rectangle configuredWindow,
        Rectangle detectedWindow)
    {
        // The button is returned unmapped when the calibrated window is unset, the detected window
        // is one pixel or smaller in either dimension, or the button's centre lies outside the
        // calibrated window.
        if (!IsCalibratedRegion(CreateScreenRegion(configuredWindow)) ||
            detectedWindow.Width <= 1 || detectedWindow.Height <= 1 ||
            !configuredWindow.Contains(new Point(
                configuredButton.Left + configuredButton.Width / 2,
                configuredButton.Top + configuredButton.Height / 2)))
        {
            return configuredButton;
        }

        return CalibrationScaling.MapRelativeRegion(configuredButton, configuredWindow, detectedWindow);
    }

    private static Point GetNearestCandidateCenter(Point expectedCenter, IReadOnlyList<Rectangle> candidates)
    {
        if (candidates.Count == 0)
        {
            return expectedCenter;
        }

        // Squared distances are computed in long so that squaring cannot overflow int. OrderBy is
        // stable, so on a tie the earlier candidate wins.
        var nearest = candidates.OrderBy(candidate =>
        {
            int x = candidate.Left + candidate.Width / 2;
            int y = candidate.Top + candidate.Height / 2;
            long dx = x - expectedCenter.X;
            long dy = y - expectedCenter.Y;
            return dx * dx + dy * dy;
        }).First();
        return new Point(
            nearest.Left + nearest.Width / 2,
            nearest.Top + nearest.Height / 2);
    }

    /// <summary>
    /// Candidates are ordered by left edge. Respawn takes the leftmost and Leader the rightmost,
    /// and Leader needs at least two, so a lone button is never reported as Leader.
    /// </summary>
    private static bool TrySelectSemanticButton(
        IReadOnlyList<Rectangle> candidates,
        AutoRespawnButton preferredButton,
        out Point center,
        out AutoRespawnButton action)
    {
        center = Point.Empty;
        action = AutoRespawnButton.Respawn;
        if (candidates.Count == 0)
        {
            return false;
        }

        var ordered = candidates.OrderBy(candidate => candidate.Left).ToArray();
        Rectangle selected;
        if (preferredButton == AutoRespawnButton.Leader)
        {
            if (ordered.Length < 2)
            {
                return false;
            }

            selected = ordered[^1];
            action = AutoRespawnButton.Leader;
        }
        else
        {
            selected = ordered[0];
        }

        center = new Point(
            selected.Left + selected.Width / 2,
            selected.Top + selected.Height / 2);
        return true;
    }

    /// <summary>
    /// Wraps a rectangle only so that IsCalibratedRegion can test it; that test looks only at width
    /// and height.
    /// </summary>
    private static ScreenRegionConfig CreateScreenRegion(Rectangle rectangle)
        => new(
            rectangle.X,
            rectangle.Y,
            rectangle.Width,
            rectangle.Height,
            string.Empty,
            18,
            ScreenRegionAnchor.Proportional);

    private static AutoRespawnButton[] GetButtonOrder(AutoRespawnButton preferredButton)
        => preferredButton == AutoRespawnButton.Leader
            ? [AutoRespawnButton.Leader, AutoRespawnButton.Respawn]
            : [AutoRespawnButton.Respawn, AutoRespawnButton.Leader];

    /// <summary>
    /// Counts red pixels in the central band, x from 1/5 to 4/5 and y from 1/10 to 8/10 of the
    /// frame. The threshold is 1% of the band's area, clamped to 450–2500. For example, 1920×1080
    /// gives 1152×756 = 870912 pixels, 1% is 8709, and the clamp brings it to 2500.
    /// </summary>
    private static bool HasDeathTitle(BitmapPixelReader reader, Size screenshotSize)
    {
        var searchRegion = Rectangle.Intersect(
            new Rectangle(
                screenshotSize.Width / 5,
                screenshotSize.Height / 10,
                (screenshotSize.Width * 3) / 5,
                (screenshotSize.Height * 7) / 10),
            new Rectangle(0, 0, screenshotSize.Width, screenshotSize.Height));
        if (searchRegion.Width <= 0 || searchRegion.Height <= 0)
        {
            return false;
        }

        int redPixels = 0;
        for (int y = searchRegion.Top; y < searchRegion.Bottom; y++)
        {
            for (int x = searchRegion.Left; x < searchRegion.Right; x++)
            {
                if (IsDeathTitleRed(reader.GetPixel(x, y)))
                {
                    redPixels++;
                }
            }
        }

        int minimumPixels = Math.Max(450, Math.Min(2500, (searchRegion.Width * searchRegion.Height) / 100));
        return redPixels >= minimumPixels;
    }

    private static bool TryFindButtonCenter(
        BitmapPixelReader reader,
        Size screenshotSize,
        AutoRespawnButton button,
        out Point center)
    {
        center = Point.Empty;

        // Searches x from 1/10 to 9/10 and y from 2/5 to 97/100 of the frame.
        var searchRegion = Rectangle.Intersect(
            new Rectangle(
                screenshotSize.Width / 10,
                (screenshotSize.Height * 2) / 5,
                (screenshotSize.Width * 4) / 5,
                (screenshotSize.Height * 57) / 100),
            new Rectangle(0, 0, screenshotSize.Width, screenshotSize.Height));

        // A row needs a run of at least width/20 pixels, clamped to 70–160, and a candidate needs
        // at least max(12, height/40) rows. For example, 1920×1080 gives a run of 96 and 27 rows.
        int minimumRunWidth = Math.Max(70, Math.Min(160, screenshotSize.Width / 20));
        int minimumButtonHeight = Math.Max(12, screenshotSize.Height / 40);

        // current grows over consecutive rows whose runs overlap, and best keeps the
        // highest-scoring finished candidate.
        ButtonCandidate? current = null;
        ButtonCandidate? best = null;

        for (int y = searchRegion.Top; y < searchRegion.Bottom; y++)
        {
            int bestRunStart;
            int bestRunLength;
            FindBestButtonRun(reader, searchRegion, y, button, out bestRunStart, out bestRunLength);

            // A row without a long enough run ends the current candidate.
            if (bestRunLength < minimumRunWidth)
            {
                CommitCandidate(current, ref best);
                current = null;
                continue;
            }

            int bestRunEnd = bestRunStart + bestRunLength - 1;
            // A row joins the current candidate when its run overlaps the candidate's column span;
            // otherwise the current candidate is committed and a new one starts.
            if (current is not null &&
                y <= current.Bottom + 2 &&
                RunsOverlap(bestRunStart, bestRunEnd, current.Left, current.Right))
            {
                current.AddRow(y, bestRunStart, bestRunEnd, bestRunLength);
            }
            else
            {
                CommitCandidate(current, ref best);
                current = new ButtonCandidate(y, bestRunStart, bestRunEnd, bestRunLength);
            }
        }

        CommitCandidate(current, ref best);

        // Rejects candidates that are too short, or wider than 70% of the frame; the click point
        // is the middle of the bounding box.
        if (best is null || best.Rows < minimumButtonHeight || best.Width > (screenshotSize.Width * 7) / 10)
        {
            return false;
        }

        center = new Point(
            (best.Left + best.Right) / 2,
            (best.Top + best.Bottom) / 2);
        return true;
    }

    /// <summary>
    /// Finds the longest unbroken run of button-coloured pixels on row y; it returns start -1 and
    /// length 0 when there is none.
    /// </summary>
    private static void FindBestButtonRun(
        BitmapPixelReader reader,
        Rectangle searchRegion,
        int y,
        AutoRespawnButton button,
        out int bestRunStart,
        out int bestRunLength)
    {
        bestRunStart = -1;
        bestRunLength = 0;

        int currentRunStart = -1;
        int currentRunLength = 0;

        for (int x = searchRegion.Left; x < searchRegion.Right; x++)
        {
            if (IsButtonColor(reader.GetPixel(x, y), button))
            {
                if (currentRunStart < 0)
                {
                    currentRunStart = x;
                }

                currentRunLength++;
            }
            else
            {
                TrackBestRun(currentRunStart, currentRunLength, ref bestRunStart, ref bestRunLength);
                currentRunStart = -1;
                currentRunLength = 0;
            }
        }

        TrackBestRun(currentRunStart, currentRunLength, ref bestRunStart, ref bestRunLength);
    }

    /// <summary>
    /// Only a strictly longer run replaces the best, so on a tie the leftmost run is kept.
    /// </summary>
    private static void TrackBestRun(int runStart, int runLength, ref int bestRunStart, ref int bestRunLength)
    {
        if (runStart < 0 || runLength <= bestRunLength)
        {
            return;
        }

        bestRunStart = runStart;
        bestRunLength = runLength;
    }

    /// <summary>
    /// Only a strictly higher score replaces the best, so on a tie the upper candidate is kept.
    /// </summary>
    private static void CommitCandidate(ButtonCandidate? candidate, ref ButtonCandidate? bestCandidate)
    {
        if (candidate is null)
        {
            return;
        }

        if (bestCandidate is null || candidate.Score > bestCandidate.Score)
        {
            bestCandidate = candidate;
        }
    }

    private static bool RunsOverlap(int left, int right, int otherLeft, int otherRight)
        => left <= otherRight && right >= otherLeft;

    private static bool IsDeathTitleRed(Color color)
        => RespawnVisualDetector.IsLegacyDeathTitleRed(color);

    private static bool IsDarkPanelColor(Color color)
        => RespawnVisualDetector.IsDarkPanelColor(color);

    /// <summary>
    /// Leader matches blue-dominant pixels: B at least 110, B minus R at least 35, and R and G
    /// capped. Respawn matches green-dominant pixels: G at least 95 and at least 20 above both R
    /// and B.
    /// </summary>
    private static bool IsButtonColor(Color color, AutoRespawnButton button)
    {
        if (button == AutoRespawnButton.Leader)
        {
            return color.B >= 110 &&
                   color.R <= 115 &&
                   color.G <= 145 &&
                   color.B - color.R >= 35;
        }

        return color.G >= 95 &&
               color.R <= 115 &&
               color.B <= 125 &&
               color.G - Math.Max(color.R, color.B) >= 20;
    }

    /// <summary>
    /// Bounding box and accumulated run lengths of one vertical stack of matching runs.
    /// </summary>
    private sealed class ButtonCandidate
    {
        public ButtonCandidate(int y, int left, int right, int runLength)
        {
            Top = y;
            Bottom = y;
            Left = left;
            Right = right;
            Rows = 1;
            TotalRunLength = runLength;
        }

        public int Top { get; private set; }

        public int Bottom { get; private set; }

        public int Left { get; private set; }

        public int Right { get; private set; }

        public int Rows { get; private set; }

        public int TotalRunLength { get; private set; }

        public int Width => Right - Left + 1;

        /// <summary>
        /// Rewards bars that are both tall and wide: 20 rows of 100 pixels score 20 × 2000 = 40000.
        /// </summary>
        public int Score => Rows * TotalRunLength;

        /// <summary>
        /// Widens the box to the union of columns; rows arrive only in increasing y, so Bottom
        /// simply moves down.
        /// </summary>
        public void AddRow(int y, int left, int right, int runLength)
        {
            Bottom = y;
            Left = Math.Min(Left, left);
            Right = Math.Max(Right, right);
            Rows++;
            TotalRunLength += runLength;
        }
    }
}
