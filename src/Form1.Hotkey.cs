/*
 * The start/stop hotkey: a WinForms timer polls GetAsyncKeyState for the key chosen in the settings
 * group and toggles the run on the key's down edge, wherever the focus is. A registered hotkey
 * (WM_HOTKEY) never reaches a window under Mono, and the poll works the same on Windows.
 */
namespace GameAuto;

internal sealed partial class Form1
{
    private bool _hotkeyWasDown;

    private void InitializeHotkey()
    {
        hotkeyTimer.Tick += (_, _) => PollHotkey();
        hotkeyTimer.Start();
    }

    private void PollHotkey()
    {
        // The box is read on every tick, so a changed choice counts at once, before it is saved.
        var isDown = cboHotkey.SelectedItem is Keys key && (User32.GetAsyncKeyState((int)key) & 0x8000) != 0;
        if (isDown && !_hotkeyWasDown)
        {
            ToggleRun();
        }

        _hotkeyWasDown = isDown;
    }
}
