/*
 * Writes the launcher's settings file Launcher.ini in the install directory: section [Settings]
 * with the graphics mode (Modern or Legacy), the display mode (Fullscreen 1 or 0) and the language
 * code chosen in setup.
 */
namespace TelleRex.Setup.Core;

public static class GraphicsModeConfigurator
{
    /// <summary>
    /// Writes installDir\Launcher.ini with GraphicsMode, Fullscreen and Language under [Settings].
    /// </summary>
    public static void Apply(string installDir, bool modernGraphics, bool fullscreen, string language)
    {
        File.WriteAllLines(Path.Combine(installDir, "Launcher.ini"),
        [
            "[Settings]",
            "GraphicsMode=" + (modernGraphics ? "Modern" : "Legacy"),
            "Fullscreen=" + (fullscreen ? "1" : "0"),
            "Language=" + language,
        ]);
    }
}
