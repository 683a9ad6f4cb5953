/*
 * Potion stats when the gauges can't be read: the stats file's rules, and which source the
 * provider reads for each potion source, on a frame whose HP bar and HP text disagree so the
 * answer shows which was read (the text through the OCR stand-in).
 */
namespace GameAuto.Tests;

public sealed class PotionStatsTests
{
    private static readonly ScreenStatConfig HpScreen = new(48, 23, 250, 18, "Red", 126, 22, 120, 22);

    private static PlayerStats ReadFile(string text)
    {
        var path = Path.GetTempFileName();
        try
        {
            File.WriteAllText(path, text);
            return AutoPotionStatsProvider.Read(new AutoPotionConfig { Source = "File", StatsFilePath = path }, null);
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public void Stats_file_skips_comments_and_bad_lines_reads_fractions_and_clamps()
    {
        Assert.Equal(
            new PlayerStats(75m, 100m, 0m),
            ReadFile("# HP=10\nHealth = 450/600\n=5\nMana=120%\nMP=abc\nSP=30\nsp=-5\nSP=1/0\n"));
        Assert.Equal(new PlayerStats(10m, null, null), ReadFile("Health=20\nHP=10\n"));
        Assert.Throws<FileNotFoundException>(() =>
            AutoPotionStatsProvider.Read(new AutoPotionConfig { Source = "File", StatsFilePath = "/no/such/stats.txt" }, null));
    }

    [Fact]
    public void Provider_reads_the_source_the_config_names()
    {
        // A 60% HP bar with the text "250 / 1000" (25%) over it, where the stand-in game draws them.
        var bitmap = new Bitmap(320, 100);
        using (var g = Graphics.FromImage(bitmap))
        {
            g.Clear(Color.FromArgb(24, 24, 30));
            g.FillRectangle(Brushes.Red, 48, 23, 150, 18);
            using var font = new Font("DejaVu Sans", 17f, FontStyle.Bold, GraphicsUnit.Pixel);
            g.DrawString("250 / 1000", font, Brushes.White, 130, 23);
        }

        using var frame = new CapturedGameFrame("game", new Rectangle(0, 0, 320, 100), DateTimeOffset.UtcNow, TimeSpan.Zero, bitmap);
        PlayerStats Read(string source, bool fallback) =>
            AutoPotionStatsProvider.Read(new AutoPotionConfig { Source = source, ScreenFallbackToBars = fallback, HpScreen = HpScreen }, frame);

        // Memory has no addresses: nothing, unless the screen fallback reads the bar.
        Assert.Equal(PlayerStats.Empty, Read("Memory", false));
        Assert.Equal(60m, Read("Memory", true).HpPercent);
        // The screen without the bar fallback reads the text.
        Assert.Equal(25m, Read("Screen", false).HpPercent);
        // Without a frame the screen is captured from the configured process, which must be named.
        Assert.Throws<InvalidOperationException>(() =>
            AutoPotionStatsProvider.Read(new AutoPotionConfig { Source = "Screen", HpScreen = HpScreen }, null));
    }
}
