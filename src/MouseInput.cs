/*
 * Clicks the left mouse button at a screen point through SendInput: one absolute move onto the
 * point, then the button down and up, sent as one batch so nothing comes between them.
 */
namespace GameAutoSkill;

internal static class MouseInput
{
    private const uint MouseEventMove = 0x0001;
    private const uint MouseEventLeftDown = 0x0002;
    private const uint MouseEventLeftUp = 0x0004;
    private const uint MouseEventVirtualDesk = 0x4000;
    private const uint MouseEventAbsolute = 0x8000;

    public static void ClickLeft(Point screenPoint)
    {
        // Absolute coordinates run 0..65535 across the virtual desktop, first pixel to last.
        var desktop = SystemInformation.VirtualScreen;
        var move = new User32.MouseInputData
        {
            Dx = (int)((screenPoint.X - desktop.Left) * 65535L / Math.Max(1, desktop.Width - 1)),
            Dy = (int)((screenPoint.Y - desktop.Top) * 65535L / Math.Max(1, desktop.Height - 1)),
            Flags = MouseEventMove | MouseEventAbsolute | MouseEventVirtualDesk
        };
        User32.Send(
            Mouse(move),
            Mouse(new User32.MouseInputData { Flags = MouseEventLeftDown }),
            Mouse(new User32.MouseInputData { Flags = MouseEventLeftUp }));
    }

    private static User32.Input Mouse(User32.MouseInputData data)
    {
        return new User32.Input { Type = User32.InputMouse, Data = new User32.InputUnion { Mouse = data } };
    }
}
