/*
 * Returns embedded PNG icons by name and size and caches each decoded copy for the life of the
 * process, so callers receive the same shared Image instance on every call.
 */
using System.Collections.Concurrent;
using System.Drawing;

namespace GameAuto;

/// <summary>
/// Loads the tray button infographic PNGs that are embedded into the executable so the
/// controls keep the same high-quality graphics without shipping loose art files.
/// </summary>
internal static class ButtonIconResources
{
    private static readonly ConcurrentDictionary<string, Image> Cache = new();

    public static Image Get(string name, int size)
    {
        // Example: name "attack" at size 32 gives key "32.attack" and resource
        // "GameAuto.ButtonIcons.32.attack.png"; a missing resource throws and nothing is cached.
        string key = $"{size}.{name}";

        return Cache.GetOrAdd(key, resourceKey =>
        {
            string resourceName = "GameAuto.ButtonIcons." + resourceKey + ".png";

            using Stream source = typeof(ButtonIconResources).Assembly.GetManifestResourceStream(resourceName)
                ?? throw new InvalidOperationException("Missing button icon resource '" + resourceName + "'.");
            using Image image = Image.FromStream(source);

            // Clone so the returned bitmap does not retain the embedded resource stream.
            return new Bitmap(image);
        });
    }
}
