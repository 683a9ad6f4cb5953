/*
 * The post-respawn return route's view of the open map: MapMarkerDetector finds the green player
 * marker around the current 48 x 48 route target and tells whether its centre lies inside, and
 * MapMarkerArrivalTracker confirms an arrival only when two fresh frames in a row agree, so one
 * frame caught mid-move never ends a leg of the route.
 */
namespace GameAuto;

internal static class MapMarkerDetector
{
    /// <summary>The marker is a small disc; a few stray green pixels are not one.</summary>
    private const int MinimumMarkerPixels = 8;
    /// <summary>
    /// The scan reaches past the target by about a marker's size, so a marker straddling the edge
    /// is seen whole and its centre decides.
    /// </summary>
    private const int ScanMargin = 8;

    public static bool TryFindMarkerAnchor(
        AutoRespawnConfig config,
        CapturedGameFrame frame,
        ScreenRegionConfig currentTarget,
        out Point markerAnchor)
    {
        markerAnchor = Point.Empty;
        var target = currentTarget.ToRectangle();
        var scan = Rectangle.Intersect(Rectangle.Inflate(target, ScanMargin, ScanMargin), new Rectangle(Point.Empty, frame.Size));
        long sumX = 0, sumY = 0;
        var count = 0;
        for (var y = scan.Top; y < scan.Bottom; y++)
        {
            for (var x = scan.Left; x < scan.Right; x++)
            {
                if (IsMarkerGreen(frame.Pixels.GetPixel(x, y)))
                {
                    sumX += x;
                    sumY += y;
                    count++;
                }
            }
        }

        if (count < MinimumMarkerPixels)
        {
            return false;
        }

        markerAnchor = new Point((int)(sumX / count), (int)(sumY / count));
        return target.Contains(markerAnchor);
    }

    /// <summary>A bright, clearly green pixel: the map's own colours are dark or grey.</summary>
    private static bool IsMarkerGreen(Color color) => color.G >= 150 && color.G - Math.Max(color.R, color.B) >= 60;
}

internal sealed class MapMarkerArrivalTracker
{
    private const int RequiredFrames = 2;
    private DateTimeOffset _lastFrameAt = DateTimeOffset.MinValue;
    private int _framesInside;

    /// <summary>
    /// A frame no newer than the last one is the same picture again and counts for nothing; a
    /// frame with the marker outside starts the count over. Once confirmed, it stays so until Reset.
    /// </summary>
    public bool Observe(DateTimeOffset frameCapturedAt, bool markerInsideCurrentTarget)
    {
        if (_framesInside >= RequiredFrames || frameCapturedAt <= _lastFrameAt)
        {
            return _framesInside >= RequiredFrames;
        }

        _lastFrameAt = frameCapturedAt;
        _framesInside = markerInsideCurrentTarget ? _framesInside + 1 : 0;
        return _framesInside >= RequiredFrames;
    }

    public void Reset()
    {
        _lastFrameAt = DateTimeOffset.MinValue;
        _framesInside = 0;
    }
}
