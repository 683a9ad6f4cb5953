/*
 * The text form of a key with its modifiers, as the settings store it and the UI shows it:
 * "Ctrl+Shift+Alt+" before the key's name, digits as "0".."9" and Escape as "Esc". Form1.KeyParser
 * reads exactly this form back.
 */
namespace GameAuto;

internal static class KeyboardKeyCombination
{
    public static string Format(Keys key)
    {
        var code = key & Keys.KeyCode;
        // Rule lists split on ',', ';', ':' and '=', so every name used here is letters and digits.
        var name = code switch
        {
            >= Keys.D0 and <= Keys.D9 => ((int)(code - Keys.D0)).ToString(),
            Keys.Escape => "Esc",
            _ => code.ToString()
        };
        return (key.HasFlag(Keys.Control) ? "Ctrl+" : string.Empty)
            + (key.HasFlag(Keys.Shift) ? "Shift+" : string.Empty)
            + (key.HasFlag(Keys.Alt) ? "Alt+" : string.Empty)
            + name;
    }
}
