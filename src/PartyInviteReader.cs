/*
 * Decides whether a party invitation is on screen and, if so, where to click the configured accept
 * or decline button. The first overload captures a frame of the configured process and hands it to
 * the second, which scales the configuration to the screenshot size. The second then passes three
 * gates in order: calibration exists, the presence region sits above the chosen button, and the
 * presence region holds enough of its colour. The button region is then checked for its own
 * colour, and its centre becomes the click point. The remaining methods find red or green button
 * runs row by row and merge them into rectangular candidates.
 */
using System;
using System.Drawing;

namespace GameAuto;

internal static class PartyInviteReader
{
    public static bool TryFindPartyInviteClick(
        AutoPartyInviteConfig config,
        out Point screenPoint,
        out PartyInviteAction action)
    {
        screenPoint = Point.Empty;
        action = config.Action;
        var captureService = new ScreenCaptureService(null);
        // A failed capture throws, with the capture service's message, instead of returning false,
        // so false always means the frame was read but no invitation click was found.
        if (!captureService.TryCapture(config.ScreenProcessName, out var frame, out var message))
        {
            throw new InvalidOperationException(message);
        }

        // The frame is disposed once the frame-based overload returns, whether it found a click or
        // not.
        using (frame)
        {
            return TryFindPartyInviteClick(config, frame, out screenPoint, out action);
        }
    }

    public static bool TryFindPartyInviteClick(
        AutoPartyInviteConfig config,
        CapturedGameFrame frame,
        out Point screenPoint,
        out PartyInviteAction action)
    {
        ArgumentNullException.ThrowIfNull(frame);

        screenPoint = Point.Empty;
        action = config.Action;
        var reader = frame.Pixels;
        var screenshotSize = frame.Size;
        var clientBounds = frame.ClientBounds;

        // Every region read below is in screenshot pixels of this scaled copy, not in the
        // coordinates originally stored in the configuration.
        var configuredConfig = config.ScaleToClient(screenshotSize);
        if (!configuredConfig.Enabled)
        {
            return false;
        }

        var configuredButton = GetConfiguredButton(configuredConfig);
        // The geometric layout check runs before either pixel scan, so a miscalibrated layout is
        // rejected without reading any pixels.
        if (!configuredConfig.HasDetectionCalibration ||
            !LooksLikeInvitationLayout(configuredConfig.InvitationPresence, configuredButton, screenshotSize) ||
            !TryValidatePresenceRegion(reader, screenshotSize, configuredConfig.InvitationPresence))
        {
            return false;
        }

        if (TryFindCalibratedButtonClick(configuredButton, reader, screenshotSize, out var clickPoint))
        {
            // clickPoint is relative to the screenshot, and adding the client area's left and top
            // turns it into a screen position; this treats the screenshot origin as the client
            // area origin.
            screenPoint = new Point(
                clientBounds.Left + clickPoint.X,
                clientBounds.Top + clickPoint.Y);
            return true;
        }

        return false;
    }

    private static PartyInviteButtonRegion GetConfiguredButton(AutoPartyInviteConfig config)
    {
        // Any action other than Decline selects the approve button.
        return config.Action == PartyInviteAction.Decline ? config.DeclineButton : config.ApproveButton;
    }

    private static bool TryFindCalibratedButtonClick(
        PartyInviteButtonRegion configuredButton,
        BitmapPixelReader reader,
        Size screenshotSize,
        out Point clickPoint)
    {
        clickPoint = Point.Empty;
        if (!IsCalibratedRegion(configuredButton))
        {
            return false;
        }

        if (!TryValidateButtonRegion(reader, screenshotSize, configuredButton, out var center))
        {
            return false;
        }

        clickPoint = center;
        return true;
    }

    /// <summary>
    /// The presence region uses looser thresholds than the button (15% coverage, 45% run width, 15%
    /// qualifying rows), and its centre is discarded.
    /// </summary>
    private static bool TryValidatePresenceRegion(
        BitmapPixelReader reader,
        Size screenshotSize,
        PartyInviteButtonRegion configuredRegion)
    {
        return TryValidateRegionShape(
            reader,
            screenshotSize,
            configuredRegion,
            minimumCoveragePercent: 15,
            minimumRunWidthPercent: 45,
            minimumQualifyingRowsPercent: 15,
            out _);
    }
    /// <summary>
    /// Example: presence (100,50,200×20) ends at y 70, and the button (150,120,80×30) starts at y
    /// 120. The overlap is min(300,230) − max(100,150) = 80, against a required max(2, 80/3) = 26.
    /// The gap is 50, against max(360, 1080/2) = 540 on a 1080-pixel-high screenshot, so the layout
    /// passes. The presence region must end at or above the button's top.
    /// </summary>
    private static bool LooksLikeInvitationLayout(
        PartyInviteButtonRegion presence,
        PartyInviteButtonRegion button,
        Size screenshotSize)
    {
        var presenceRect = presence.ToRectangle();
        var buttonRect = button.ToRectangle();
        var horizontalOverlap = Math.Max(
            0,
            Math.Min(presenceRect.Right, buttonRect.Right) -
            Math.Max(presenceRect.Left, buttonRect.Left));
        var minimumOverlap = Math.Max(2, Math.Min(presenceRect.Width, buttonRect.Width) / 3);
        var verticalGap = buttonRect.Top - presenceRect.Bottom;
        var maximumVerticalGap = Math.Max(buttonRect.Height * 12, screenshotSize.Height / 2);
        return presenceRect.Bottom <= buttonRect.Top &&
            horizontalOverlap >= minimumOverlap &&
            verticalGap <= maximumVerticalGap;
    }

    private static bool IsCalibratedRegion(PartyInviteButtonRegion region)
    {
        // Any region one pixel wide or tall counts as uncalibrated.
        return region.Width > 1 && region.Height > 1;
    }

    private static bool TryValidateButtonRegion(
        BitmapPixelReader reader,
        Size screenshotSize,
        PartyInviteButtonRegion configuredRegion,
        out Point center)
    {
        return TryValidateRegionShape(
            reader,
            screenshotSize,
            configuredRegion,
            minimumCoveragePercent: 35,
            minimumRunWidthPercent: 50,
            minimumQualifyingRowsPercent: 30,
            out center);
    }

    private static bool TryValidateRegionShape(
        BitmapPixelReader reader,
        Size screenshotSize,
        PartyInviteButtonRegion configuredRegion,
        int minimumCoveragePercent,
        int minimumRunWidthPercent,
        int minimumQualifyingRowsPercent,
        out Point center)
    {
        center = Point.Empty;
        // A region colour that does not normalise to a seven-character value rejects the region
        // before any pixel is read.
        if (RespawnVisualDetectionConfig.NormalizeAccentColor(configuredRegion.Color).Length != 7)
        {
            return false;
        }

        // A region that reaches past the screenshot is judged only on its visible part, and all
        // percentages below are taken of that clipped size.
        var region = Rectangle.Intersect(
            configuredRegion.ToRectangle(),
            new Rectangle(Point.Empty, screenshotSize));
        if (region.Width <= 1 || region.Height <= 1)
        {
            return false;
        }

        var matchingPixels = 0;
        var qualifyingRows = 0;
        // Example: an 80-pixel-wide region at 50% needs a 40-pixel run; a 3-pixel-wide region at
        // 45% gives ceil(1.35) = 2, which the floor of 2 keeps.
        var minimumRunWidth = Math.Max(2, (int)Math.Ceiling(region.Width * minimumRunWidthPercent / 100.0));
        for (var y = region.Top; y < region.Bottom; y++)
        {
            var currentRun = 0;
            var bestRun = 0;
            for (var x = region.Left; x < region.Right; x++)
            {
                var isColorMatch = ScreenColorMatcher.IsMatch(
                    reader.GetPixel(x, y),
                    configuredRegion.Color,
                    configuredRegion.ColorTolerancePercent,
                    null);
                if (isColorMatch)
                {
                    matchingPixels++;
                    currentRun++;
                    bestRun = Math.Max(bestRun, currentRun);
                }
                else
                {
                    currentRun = 0;
                }
            }

            // A row qualifies only through its longest unbroken run of matches, so scattered
            // matches add to coverage but never to qualifying rows.
            if (bestRun >= minimumRunWidth)
            {
                qualifyingRows++;
            }
        }

        var totalPixels = region.Width * region.Height;
        // Example: an 80×30 button region needs ceil(2400 × 0.35) = 840 matching pixels and
        // ceil(30 × 0.30) = 9 qualifying rows; the floors of 4 pixels and 1 row apply only to tiny
        // regions.
        var minimumMatchingPixels = Math.Max(4, (int)Math.Ceiling(totalPixels * minimumCoveragePercent / 100.0));
        var minimumRows = Math.Max(1, (int)Math.Ceiling(region.Height * minimumQualifyingRowsPercent / 100.0));
        if (matchingPixels < minimumMatchingPixels ||
            qualifyingRows < minimumRows)
        {
            return false;
        }

        // The centre is that of the clipped region, not of the matched pixels, so a click always
        // lands in the middle of the calibrated rectangle.
        center = new Point(
            region.Left + region.Width / 2,
            region.Top + region.Height / 2);
        return true;
    }

    /// <summary>
    /// Accept must lie left of decline, at nearly the same height and within a spacing band. On
    /// 1920×1080 that means a vertical difference of at most max(10, 13) = 13 and a horizontal gap
    /// between max(40, 64) = 64 and max(260, 384) = 384.
    /// </summary>
    private static bool LooksLikePartyInviteButtonPair(Point acceptPoint, Point declinePoint, Size screenshotSize)
    {
        var maxVerticalDifference = Math.Max(10, screenshotSize.Height / 80);
        var minHorizontalDifference = Math.Max(40, screenshotSize.Width / 30);
        var maxHorizontalDifference = Math.Max(260, screenshotSize.Width / 5);
        return acceptPoint.X < declinePoint.X &&
            Math.Abs(acceptPoint.Y - declinePoint.Y) <= maxVerticalDifference &&
            declinePoint.X - acceptPoint.X >= minHorizontalDifference &&
            declinePoint.X - acceptPoint.X <= maxHorizontalDifference;
    }

    /// <summary>
    /// Only the middle of the screenshot is searched. On 1920×1080 that is x 480–1440 and y
    /// 378–702, with runs of at least max(45, min(140, 54)) = 54 pixels. The winning candidate
    /// needs at least max(10, 13) = 13 rows and may be at most 640 pixels wide.
    /// </summary>
    private static bool TryFindButtonCenter(
        BitmapPixelReader reader,
        Size screenshotSize,
        PartyInviteAction action,
        out Point center)
    {
        center = Point.Empty;
        var searchRegion = Rectangle.Intersect(
            new Rectangle(
                screenshotSize.Width / 4,
                screenshotSize.Height * 7 / 20,
                screenshotSize.Width / 2,
                screenshotSize.Height * 3 / 10),
            new Rectangle(Point.Empty, screenshotSize));
        var minimumRunLength = Math.Max(45, Math.Min(140, screenshotSize.Width / 35));
        var minimumCandidateRows = Math.Max(10, screenshotSize.Height / 80);
        ButtonCandidate? activeCandidate = null;
        ButtonCandidate? bestCandidate = null;

        for (var y = searchRegion.Top; y < searchRegion.Bottom; y++)
        {
            FindBestButtonRun(reader, searchRegion, y, action, out var bestRunStart, out var bestRunLength);
            // A row without a long enough run closes the candidate being built, so candidates only
            // ever span consecutive qualifying rows.
            if (bestRunLength < minimumRunLength)
            {
                CommitCandidate(activeCandidate, ref bestCandidate);
                activeCandidate = null;
                continue;
            }

            var runEnd = bestRunStart + bestRunLength - 1;
            // A qualifying row joins the open candidate when its run overlaps the candidate's
            // current horizontal span; otherwise the open candidate is scored and a new one starts
            // at this row.
            var canExtendActiveCandidate = activeCandidate is not null &&
                y <= activeCandidate.Bottom + 2 &&
                RunsOverlap(bestRunStart, runEnd, activeCandidate.Left, activeCandidate.Right);
            if (canExtendActiveCandidate)
            {
                activeCandidate!.AddRow(y, bestRunStart, runEnd, bestRunLength);
                continue;
            }

            CommitCandidate(activeCandidate, ref bestCandidate);
            activeCandidate = new ButtonCandidate(y, bestRunStart, runEnd, bestRunLength);
        }

        // This commit scores a candidate that is still open at the bottom edge of the search
        // region.
        CommitCandidate(activeCandidate, ref bestCandidate);

        if (bestCandidate is null ||
            bestCandidate.Rows < minimumCandidateRows ||
            bestCandidate.Width > screenshotSize.Width / 3)
        {
            return false;
        }

        // The centre is the middle of the merged bounding box of all the runs, not an average of
        // the rows.
        center = new Point(
            (bestCandidate.Left + bestCandidate.Right) / 2,
            (bestCandidate.Top + bestCandidate.Bottom) / 2);

        return true;
    }

    private static void FindBestButtonRun(
        BitmapPixelReader reader,
        Rectangle searchRegion,
        int y,
        PartyInviteAction action,
        out int bestRunStart,
        out int bestRunLength)
    {
        // A start of −1 with length 0 reports a row that has no button-coloured pixel.
        bestRunStart = -1;
        bestRunLength = 0;
        var currentRunStart = -1;
        var currentRunLength = 0;

        for (var x = searchRegion.Left; x < searchRegion.Right; x++)
        {
            if (!IsButtonColor(reader.GetPixel(x, y), action))
            {
                // Each colour break closes the current run, so only contiguous pixels count toward
                // a run.
                TrackBestRun(currentRunStart, currentRunLength, ref bestRunStart, ref bestRunLength);
                currentRunStart = -1;
                currentRunLength = 0;
                continue;
            }

            if (currentRunStart < 0)
            {
                currentRunStart = x;
            }

            currentRunLength++;
        }

        TrackBestRun(currentRunStart, currentRunLength, ref bestRunStart, ref bestRunLength);
    }

    private static void TrackBestRun(int runStart, int runLength, ref int bestRunStart, ref int bestRunLength)
    {
        // Only a strictly longer run replaces the best, so of two equal runs the leftmost is kept.
        if (runStart < 0 || runLength <= bestRunLength)
        {
            return;
        }

        bestRunStart = runStart;
        bestRunLength = runLength;
    }
    private static void CommitCandidate(ButtonCandidate? candidate, ref ButtonCandidate? bestCandidate)
    {
        if (candidate is null)
        {
            return;
        }

        // Candidates compete on Score, and a tie keeps the earlier, higher candidate.
        if (bestCandidate is null || candidate.Score > bestCandidate.Score)
        {
            bestCandidate = candidate;
        }
    }

    private static bool RunsOverlap(int left, int right, int otherLeft, int otherRight)
    {
        // The endpoints are inclusive, so runs that merely touch at one column count as
        // overlapping.
        return left <= otherRight && right >= otherLeft;
    }

    private static bool IsButtonColor(Color color, PartyInviteAction action)
    {
        if (action == PartyInviteAction.Decline)
        {
            // Decline looks for dominant red: for example (140,60,50) passes, since 140 − 60 = 80
            // ≥ 35.
            return color.R >= 105 &&
                color.G <= 75 &&
                color.B <= 75 &&
                color.R - Math.Max(color.G, color.B) >= 35;
        }

        // Any other action looks for dominant green: for example (70,120,60) passes, since 120 −
        // 70 = 50 ≥ 25.
        return color.G >= 85 &&
            color.R <= 95 &&
            color.B <= 95 &&
            color.G - Math.Max(color.R, color.B) >= 25;
    }

    /// <summary>
    /// Accumulates a vertical stack of merged runs. Its horizontal bounds grow to the union of all
    /// the runs, and Width counts both edge columns.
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
        /// Score favours tall, well-filled shapes: 20 rows with runs totalling 1200 pixels score
        /// 24000.
        /// </summary>
        public int Score => Rows * TotalRunLength;

        /// <summary>
        /// Rows arrive in increasing y, so only Bottom moves and Top stays at the first row.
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
