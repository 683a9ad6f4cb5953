/*
 * The start/stop hotkey, pressed on the test display: it reaches the one start path from anywhere.
 */
using System.Diagnostics;
using GameAutoSkill;

namespace GameAuto.Tests;

public sealed class HotkeyTests
{
    [Fact]
    public void The_hotkey_is_refused_with_the_activation_message_while_not_activated()
    {
        using var form = new Form1(new ActivationSession());
        form.Show();
        var status = form.Controls.Find("lblRunStatus", true)[0];
        var hotkey = (Keys)((ComboBox)form.Controls.Find("cboHotkey", true)[0]).SelectedItem!;
        KeyboardInput.KeyDown(hotkey);
        try
        {
            // The poll runs on the window's timer, so messages are pumped while waiting for it.
            var waited = Stopwatch.StartNew();
            while (!status.Text.StartsWith("Not activated") && waited.ElapsedMilliseconds < 2000)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }
        finally
        {
            KeyboardInput.KeyUp(hotkey);
        }

        Assert.StartsWith("Not activated", status.Text);
        Assert.False(form.IsRunActive);
        form.Close();
    }
}
