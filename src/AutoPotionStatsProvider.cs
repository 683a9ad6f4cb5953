/*
 * Reads potion stats from the source the potion config names, for when the gauges on screen could
 * not be read: "File" reads the name=value stats file, "Screen" reads the game's HUD (bars, then
 * OCR of its text), and "Memory" reads nothing but may fall back to the screen.
 */
namespace GameAuto;

internal static class AutoPotionStatsProvider
{
    public static PlayerStats Read(AutoPotionConfig config, CapturedGameFrame? frame)
    {
        if (string.Equals(config.Source, "File", StringComparison.OrdinalIgnoreCase))
        {
            return PlayerStatsReader.Read(config.StatsFilePath);
        }

        if (string.Equals(config.Source, "Screen", StringComparison.OrdinalIgnoreCase))
        {
            return ReadScreen(config, frame);
        }

        // Memory addresses cannot be set anywhere, so the memory source never has a value of its
        // own and the screen is its only way to a reading.
        return config.ScreenFallbackToBars ? ReadScreen(config, frame) : PlayerStats.Empty;
    }

    // Without a frame of the run's own, the reader captures the configured process itself.
    private static PlayerStats ReadScreen(AutoPotionConfig config, CapturedGameFrame? frame) =>
        frame is null ? ScreenStatsReader.Read(config) : ScreenStatsReader.Read(config, frame);
}
