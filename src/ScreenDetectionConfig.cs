/*
 * Describes calibrated rectangles for gauges, regions and hotkey slots as immutable records, each
 * able to produce a copy rescaled to a new window size. Gauge and region records pass their
 * rectangle through CalibrationScaling.ScaleRectangleAnchored with their own Anchor, while skill
 * slots always scale proportionally. Scaling replaces only the four geometry values.
 * MapRelativeRegion moves a rectangle between two containers rather than between two window sizes.
 */
namespace GameAuto;

internal sealed record ScreenGaugeConfig(
    int X,
    int Y,
    int Width,
    int Height,
    string Color,
    int MinimumPercent,
    ScreenGaugeDetectionMode DetectionMode = ScreenGaugeDetectionMode.FillColor,
    int ColorTolerancePercent = 18,
    ScreenRegionAnchor Anchor = ScreenRegionAnchor.Proportional) {
    public Rectangle ToRectangle() => new(X, Y, Width, Height);

    /// <summary>
    /// Returns a copy where only position and size change; colour, threshold, detection mode and
    /// anchor carry over unchanged.
    /// </summary>
    public ScreenGaugeConfig Scale(Size sourceSize, Size targetSize) {
        var rectangle = CalibrationScaling.ScaleRectangleAnchored(ToRectangle(), sourceSize, targetSize, Anchor);
        return this with {
            X = rectangle.X,
            Y = rectangle.Y,
            Width = rectangle.Width,
            Height = rectangle.Height
        };
    }
}

internal sealed record ScreenRegionConfig(
    int X,
    int Y,
    int Width,
    int Height,
    string Color = "",
    int ColorTolerancePercent = 18,
    ScreenRegionAnchor Anchor = ScreenRegionAnchor.Proportional) {
    /// <summary>
    /// A 1x1 rectangle at the origin rather than a zero size, matching the one-pixel minimum the
    /// scaling methods enforce.
    /// </summary>
    public static ScreenRegionConfig Empty { get; } = new(0, 0, 1, 1);

    public Rectangle ToRectangle() => new(X, Y, Width, Height);

    public ScreenRegionConfig Scale(Size sourceSize, Size targetSize) {
        var rectangle = CalibrationScaling.ScaleRectangleAnchored(ToRectangle(), sourceSize, targetSize, Anchor);
        return this with {
            X = rectangle.X,
            Y = rectangle.Y,
            Width = rectangle.Width,
            Height = rectangle.Height
        };
    }
}

internal sealed record SkillSlotConfig(
    Keys Key,
    int X,
    int Y,
    int Width,
    int Height,
    int MinimumReadyBrightness,
    int MinimumReadySaturationPercent,
    string SlotType = SkillSlotConfig.ActionSlotType) {
    public const string ActionSlotType = "Action";
    public const string SkillSlotType = "Skill";
    public const string BuffSlotType = "Buff";
    public const string PotionSlotType = "Potion";

    public Rectangle ToRectangle() => new(X, Y, Width, Height);

    /// <summary>
    /// Slots ignore anchoring and always stretch each axis independently.
    /// </summary>
    public SkillSlotConfig Scale(Size sourceSize, Size targetSize) {
        var rectangle = CalibrationScaling.ScaleRectangle(ToRectangle(), sourceSize, targetSize);
        return this with { X = rectangle.X, Y = rectangle.Y, Width = rectangle.Width, Height = rectangle.Height };
    }
}

internal static class CalibrationScaling {
    public static Rectangle ScaleRectangle(Rectangle rectangle, Size sourceSize, Size targetSize) {
        // Any zero or negative size leaves the rectangle untouched instead of dividing by zero.
        if (sourceSize.Width <= 0 || sourceSize.Height <= 0 || targetSize.Width <= 0 || targetSize.Height <= 0) {
            return rectangle;
        }

        var scaleX = targetSize.Width / (double)sourceSize.Width;
        var scaleY = targetSize.Height / (double)sourceSize.Height;
        var x = (int)Math.Round(rectangle.X * scaleX);
        var y = (int)Math.Round(rectangle.Y * scaleY);
        // Width and height are rounded, then kept at one pixel or more. Example: going from 1920
        // to 1280 wide gives scaleX 0.667, so X 960 and width 100 become 640 and 67.
        var width = Math.Max(1, (int)Math.Round(rectangle.Width * scaleX));
        var height = Math.Max(1, (int)Math.Round(rectangle.Height * scaleY));

        // Clamping keeps the origin inside the target, but width is not reduced here, so a
        // rectangle wider than the target is pinned at 0 and still overhangs.
        return new Rectangle(
            Math.Clamp(x, 0, Math.Max(0, targetSize.Width - width)),
            Math.Clamp(y, 0, Math.Max(0, targetSize.Height - height)),
            width,
            height);
    }

    public static Rectangle ScaleRectangleAnchored(Rectangle rectangle, Size sourceSize, Size targetSize, ScreenRegionAnchor anchor) {
        if (anchor == ScreenRegionAnchor.Proportional) {
            return ScaleRectangle(rectangle, sourceSize, targetSize);
        }

        if (sourceSize.Width <= 0 || sourceSize.Height <= 0 || targetSize.Width <= 0 || targetSize.Height <= 0) {
            return rectangle;
        }

        // One uniform factor, the smaller axis ratio, keeps anchored regions from stretching.
        // Example: 1920x1080 to 2560x1080 gives scale 1; with BottomRight, X 1800 sits 120 left of
        // the source edge and maps to 2560 - 120 = 2440.
        var scale = Math.Min(targetSize.Width / (double)sourceSize.Width, targetSize.Height / (double)sourceSize.Height);
        var width = Math.Max(1, (int)Math.Round(rectangle.Width * scale));
        var height = Math.Max(1, (int)Math.Round(rectangle.Height * scale));
        var sourceAnchorX = GetAnchorX(anchor, sourceSize.Width);
        var sourceAnchorY = GetAnchorY(anchor, sourceSize.Height);
        var targetAnchorX = GetAnchorX(anchor, targetSize.Width);
        var targetAnchorY = GetAnchorY(anchor, targetSize.Height);
        var x = (int)Math.Round(targetAnchorX + ((rectangle.X - sourceAnchorX) * scale));
        var y = (int)Math.Round(targetAnchorY + ((rectangle.Y - sourceAnchorY) * scale));
        // Size is capped to the target only after the offsets are computed, so the clamp range
        // below is never negative.
        width = Math.Min(width, targetSize.Width);
        height = Math.Min(height, targetSize.Height);

        return new Rectangle(
            Math.Clamp(x, 0, Math.Max(0, targetSize.Width - width)),
            Math.Clamp(y, 0, Math.Max(0, targetSize.Height - height)),
            width,
            height);
    }

    public static Rectangle MapRelativeRegion(Rectangle region, Rectangle sourceContainer, Rectangle targetContainer) {
        // Containers of one pixel or less on any axis return the region unchanged.
        if (sourceContainer.Width <= 1 || sourceContainer.Height <= 1 || targetContainer.Width <= 1 || targetContainer.Height <= 1) {
            return region;
        }

        var scaleX = targetContainer.Width / (double)sourceContainer.Width;
        var scaleY = targetContainer.Height / (double)sourceContainer.Height;
        var x = targetContainer.Left + (int)Math.Round((region.Left - sourceContainer.Left) * scaleX);
        var y = targetContainer.Top + (int)Math.Round((region.Top - sourceContainer.Top) * scaleY);
        var width = Math.Max(1, (int)Math.Round(region.Width * scaleX));
        var height = Math.Max(1, (int)Math.Round(region.Height * scaleY));
        // Intersecting with the target container trims any overhang, and a region wholly outside
        // it yields an empty rectangle.
        return Rectangle.Intersect(new Rectangle(x, y, width, height), targetContainer);
    }

    /// <summary>
    /// Reference point used for both source and target: the right edge for right anchors, the
    /// midpoint for Center, and 0 for left anchors.
    /// </summary>
    private static double GetAnchorX(ScreenRegionAnchor anchor, int width) => anchor switch {
        ScreenRegionAnchor.TopRight or ScreenRegionAnchor.BottomRight => width,
        ScreenRegionAnchor.Center => width / 2d,
        _ => 0
    };

    private static double GetAnchorY(ScreenRegionAnchor anchor, int height) => anchor switch {
        ScreenRegionAnchor.BottomLeft or ScreenRegionAnchor.BottomRight => height,
        ScreenRegionAnchor.Center => height / 2d,
        _ => 0
    };
}
