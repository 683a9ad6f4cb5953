/*
 * The character name through the OCR stand-in: a window of this process shows white names among
 * lines the reader must pass over, and CharacterNameReader reads it off the screen.
 */
using System.Diagnostics;

namespace GameAuto.Tests;

public sealed class CharacterNameTests
{
    [Fact]
    public void Reader_keeps_the_longest_white_name_like_line()
    {
        Assert.False(CharacterNameReader.TryRead(" ", out _, out var reason));
        Assert.Equal("Select a game process first.", reason);

        // Figures, digit runs, reserved words and shorter names lose; grey text is not read at all.
        using var form = new Form
        {
            FormBorderStyle = FormBorderStyle.None, StartPosition = FormStartPosition.Manual,
            Location = new Point(20, 20), ClientSize = new Size(400, 200), BackColor = Color.FromArgb(24, 24, 30),
        };
        using var font = new Font("DejaVu Sans", 16f, FontStyle.Bold, GraphicsUnit.Pixel);
        form.Paint += (_, e) =>
        {
            e.Graphics.DrawString("1000/1000", font, Brushes.White, 20, 10);
            e.Graphics.DrawString("Hero12", font, Brushes.White, 20, 40);
            e.Graphics.DrawString("Aria Moon:", font, Brushes.White, 20, 70);
            e.Graphics.DrawString("PARTY", font, Brushes.White, 20, 100);
            e.Graphics.DrawString("Kai", font, Brushes.White, 20, 130);
            e.Graphics.DrawString("Shadowblade Knight", font, Brushes.Gray, 20, 160);
        };
        form.Show();
        for (var i = 0; i < 20; i++)
        {
            Application.DoEvents();
            Thread.Sleep(25);
        }

        using var self = Process.GetCurrentProcess();
        Assert.True(CharacterNameReader.TryRead($"{self.ProcessName}.exe - PID {self.Id}", out var name, out reason), reason);
        Assert.Equal("Aria Moon", name);
    }
}
