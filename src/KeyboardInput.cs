/*
 * Presses and releases keys in the foreground window through SendInput. Modifier flags in a Keys
 * value (Control, Shift, Alt) go down before the key and come up after it. Keys are sent by scan
 * code, which games that read raw keyboard input require; a key without one goes by virtual key.
 */
namespace GameAutoSkill;

internal static class KeyboardInput
{
    private const uint KeyEventExtendedKey = 0x0001;
    private const uint KeyEventKeyUp = 0x0002;
    private const uint KeyEventScanCode = 0x0008;
    private const uint MapVirtualKeyToScanCode = 0;

    private static readonly (Keys Flag, Keys Key)[] Modifiers =
        [(Keys.Control, Keys.ControlKey), (Keys.Shift, Keys.ShiftKey), (Keys.Alt, Keys.Menu)];

    // A scan code alone names the numeric-keypad twin of these keys unless marked extended.
    private static readonly HashSet<Keys> ExtendedKeys =
    [
        Keys.Left, Keys.Up, Keys.Right, Keys.Down, Keys.Insert, Keys.Delete, Keys.Home, Keys.End,
        Keys.PageUp, Keys.PageDown, Keys.RControlKey, Keys.RMenu, Keys.Divide, Keys.NumLock,
        Keys.LWin, Keys.RWin, Keys.Apps
    ];

    public static void PressKey(Keys key)
    {
        User32.Send([.. Strokes(key, up: false), .. Strokes(key, up: true)]);
    }

    public static void KeyDown(Keys key)
    {
        User32.Send(Strokes(key, up: false));
    }

    public static void KeyUp(Keys key)
    {
        User32.Send(Strokes(key, up: true));
    }

    private static User32.Input[] Strokes(Keys key, bool up)
    {
        var codes = Modifiers.Where(modifier => (key & modifier.Flag) != 0)
            .Select(modifier => modifier.Key)
            .Append(key & Keys.KeyCode);
        return (up ? codes.Reverse() : codes).Select(code => Stroke(code, up)).ToArray();
    }

    private static User32.Input Stroke(Keys code, bool up)
    {
        var scanCode = (ushort)User32.MapVirtualKey((uint)code, MapVirtualKeyToScanCode);
        var flags = (up ? KeyEventKeyUp : 0) |
                    (scanCode != 0 ? KeyEventScanCode : 0) |
                    (ExtendedKeys.Contains(code) ? KeyEventExtendedKey : 0);
        return new User32.Input
        {
            Type = User32.InputKeyboard,
            Data = new User32.InputUnion
            {
                Keyboard = new User32.KeyboardInputData { VirtualKey = (ushort)code, ScanCode = scanCode, Flags = flags }
            }
        };
    }
}
