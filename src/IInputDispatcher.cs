/*
 * Describes input requests as records and sends them to the game only while it is in the
 * foreground. A session must be begun before any dispatch; until then, and after EndSession, every
 * request fails. The dispatcher tracks the keys it has pressed down, so KeyUp releases only keys
 * it holds, and ReleaseAll and EndSession lift every held key. All state is guarded by one lock,
 * so calls from different threads are serialized.
 */
namespace GameAuto;
using System.Drawing;
using System.Windows.Forms;
using GameAutoSkill;

internal enum AutomationInputKind
{
    PressKey,
    KeyDown,
    KeyUp,
    ClickLeft
}

internal enum AutomationInputPriority
{
    Survival,
    Utility,
    Skill,
    Respawn,
    Combat,
    Cleanup,
    Emergency,
    Potion
}

/// <summary>
/// Key is used by the keyboard kinds and ScreenPoint by ClickLeft. ScreenPoint is in screen
/// coordinates and is checked against the current client bounds before clicking.
/// </summary>
internal sealed record AutomationInputAction(
    string TargetProcess,
    AutomationInputKind Kind,
    AutomationInputPriority Priority,
    DateTimeOffset RequestedAt,
    Keys Key = Keys.None,
    Point? ScreenPoint = null);

internal interface IInputDispatcher
{
    void BeginSession();

    bool TryDispatch(
        AutomationInputAction action,
        out string failureReason);

    void ReleaseAll();

    void EndSession();
}

internal sealed class ForegroundInputDispatcher : IInputDispatcher
{
    private readonly object _syncRoot = new();
    /// <summary>
    /// Keys sent down with KeyDown and not yet released, so a second down is never sent for a key
    /// already held.
    /// </summary>
    private readonly HashSet<Keys> _heldKeys = [];
    private bool _acceptingInput;

    public void BeginSession()
    {
        lock (_syncRoot)
        {
            _acceptingInput = true;
        }
    }

    public bool TryDispatch(
        AutomationInputAction action,
        out string failureReason)
    {
        ArgumentNullException.ThrowIfNull(action);

        lock (_syncRoot)
        {
            if (!_acceptingInput)
            {
                failureReason = "The automation input session is not active.";
                return false;
            }

            if (action.Kind != AutomationInputKind.ClickLeft &&
                action.Key == Keys.None)
            {
                failureReason = "A keyboard action requires a key.";
                return false;
            }

            // Release is handled before the foreground check, so a held key can still be lifted
            // after the game loses focus.
            if (action.Kind == AutomationInputKind.KeyUp)
            {
                return TryReleaseKey(action.Key, out failureReason);
            }

            if (!WindowHelper.IsProcessInForeground(action.TargetProcess))
            {
                failureReason =
                    $"'{action.TargetProcess}' is not the foreground input target.";
                return false;
            }

            switch (action.Kind)
            {
                case AutomationInputKind.PressKey:
                    KeyboardInput.PressKey(action.Key);
                    break;
                case AutomationInputKind.KeyDown:
                    // A repeated KeyDown for a key already held succeeds without sending input
                    // again.
                    if (_heldKeys.Contains(action.Key))
                    {
                        failureReason = string.Empty;
                        return true;
                    }

                    KeyboardInput.KeyDown(action.Key);
                    _heldKeys.Add(action.Key);
                    break;
                case AutomationInputKind.ClickLeft:
                    if (action.ScreenPoint is not { } screenPoint)
                    {
                        failureReason = "A mouse click requires a screen point.";
                        return false;
                    }

                    // The client bounds are re-read at dispatch time, so a point outside the
                    // current client rectangle is refused. Rectangle.Contains excludes the right
                    // and bottom edges.
                    if (!WindowHelper.TryGetProcessClientBounds(
                            action.TargetProcess,
                            out Rectangle bounds,
                            out failureReason) ||
                        !bounds.Contains(screenPoint))
                    {
                        // Keeps the helper's reason when it gave one; otherwise reports the point
                        // as outside the client area.
                        failureReason = string.IsNullOrWhiteSpace(failureReason)
                            ? "The click point is outside the selected process client area."
                            : failureReason;
                        return false;
                    }

                    MouseInput.ClickLeft(screenPoint);
                    break;
                default:
                    failureReason = $"Unsupported input action '{action.Kind}'.";
                    return false;
            }

            failureReason = string.Empty;
            return true;
        }
    }

    public void ReleaseAll()
    {
        lock (_syncRoot)
        {
            ReleaseAllCore();
        }
    }

    public void EndSession()
    {
        lock (_syncRoot)
        {
            _acceptingInput = false;
            ReleaseAllCore();
        }
    }

    private bool TryReleaseKey(Keys key, out string failureReason)
    {
        // Releasing a key this dispatcher does not hold is a successful no-op, so no stray key-up
        // is sent.
        if (!_heldKeys.Remove(key))
        {
            failureReason = string.Empty;
            return true;
        }

        KeyboardInput.KeyUp(key);
        failureReason = string.Empty;
        return true;
    }

    private void ReleaseAllCore()
    {
        // The set is copied and cleared before sending. If KeyUp throws for one key, every key
        // still counts as released and the remaining keys are still tried.
        Keys[] keysToRelease = _heldKeys.ToArray();
        _heldKeys.Clear();
        foreach (Keys key in keysToRelease)
        {
            try
            {
                KeyboardInput.KeyUp(key);
            }
            catch
            {
            }
        }
    }
}
