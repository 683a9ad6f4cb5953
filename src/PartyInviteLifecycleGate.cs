/*
 * Gates invitation handling so that each invitation is acted on once. An invitation must be
 * visible in two consecutive new frames before Observe returns true. The caller then calls
 * MarkHandled, after which visible frames return false until two consecutive absent frames re-arm
 * the gate. Frames not newer than the last observed frame are ignored.
 */
using System;

namespace GameAuto;

internal sealed class PartyInviteLifecycleGate
{
    internal const int RequiredVisibleFrames = 2;
    internal const int RequiredAbsentFrames = 2;

    private int _visibleFrames;
    private int _absentFrames;
    private bool _handled;
    private DateTimeOffset _lastObservedFrameAt = DateTimeOffset.MinValue;

    public bool Observe(bool invitationVisible, DateTimeOffset frameCapturedAt)
    {
        // One capture is one observation. Stale overlapping processing must not
        // silently advance the visible or disappearance count.
        if (frameCapturedAt <= _lastObservedFrameAt)
        {
            return false;
        }

        _lastObservedFrameAt = frameCapturedAt;
        if (invitationVisible)
        {
            _absentFrames = 0;
            if (_handled)
            {
                return false;
            }

            // Example: visible, visible returns false and then true; the count is capped at 2, so
            // it keeps returning true until MarkHandled.
            _visibleFrames = Math.Min(RequiredVisibleFrames, _visibleFrames + 1);
            return _visibleFrames >= RequiredVisibleFrames;
        }

        // Any absent frame breaks a visible streak.
        _visibleFrames = 0;

        // Before handling, absence has nothing to re-arm, so the absent count stays at zero.
        if (!_handled)
        {
            _absentFrames = 0;
            return false;
        }

        _absentFrames = Math.Min(
            RequiredAbsentFrames,
            _absentFrames + 1);
        if (_absentFrames >= RequiredAbsentFrames)
        {
            // Two absent frames in a row re-arm the gate for the next invitation.
            _handled = false;
            _absentFrames = 0;
        }

        return false;
    }

    public void MarkHandled()
    {
        _handled = true;
        _visibleFrames = 0;
        _absentFrames = 0;
    }

    public void Reset()
    {
        _visibleFrames = 0;
        _absentFrames = 0;
        _handled = false;
        // The timestamp is reset too, so frames older than the last one observed are accepted
        // again.
        _lastObservedFrameAt = DateTimeOffset.MinValue;
    }
}
