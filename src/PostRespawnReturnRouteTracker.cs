/*
 * Tracks progress along a return route after respawning. A target counts as reached once the
 * marker is seen inside it, and the route then moves on one target at a time.
 */
namespace GameAuto;

internal sealed class PostRespawnReturnRouteTracker
{
    public int CurrentTargetIndex { get; private set; }
    public bool CurrentTargetReached { get; private set; }

    /// <summary>
    /// Reaching a target is latched; a later false observation does not clear it.
    /// </summary>
    public void ObserveMarker(bool markerInsideCurrentTarget)
    {
        if (markerInsideCurrentTarget)
        {
            CurrentTargetReached = true;
        }
    }

    public bool TryAdvance(int targetCount, out bool routeComplete)
    {
        routeComplete = false;
        // Advancing needs a reached target and a current index within the target count.
        if (!CurrentTargetReached ||
            targetCount <= 0 ||
            CurrentTargetIndex < 0 ||
            CurrentTargetIndex >= targetCount)
        {
            return false;
        }

        var nextTargetIndex = AutoSkillService.GetNextPostRespawnReturnTargetIndex(
            CurrentTargetIndex,
            targetCount);
        CurrentTargetReached = false;
        // With no next index the route is complete, and the index stays on the last target.
        if (nextTargetIndex is int next)
        {
            CurrentTargetIndex = next;
        }
        else
        {
            routeComplete = true;
        }

        return true;
    }

    public void Reset()
    {
        CurrentTargetIndex = 0;
        CurrentTargetReached = false;
    }
}
