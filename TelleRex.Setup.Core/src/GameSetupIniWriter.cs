/*
 * Sets the game's display mode in GameSetup.ini in the install directory: key Fullscreen in
 * section [Display] becomes 1 or 0. A file that the payload brought keeps all its other lines; the
 * section and the key are added where they are absent.
 */
namespace TelleRex.Setup.Core;

public static class GameSetupIniWriter
{
    /// <summary>
    /// Writes Fullscreen=1 or Fullscreen=0 into [Display] of installDir\GameSetup.ini.
    /// </summary>
    public static void WriteDisplayMode(string installDir, bool fullscreen)
    {
        var path = Path.Combine(installDir, "GameSetup.ini");
        var lines = File.Exists(path) ? File.ReadAllLines(path).ToList() : new List<string>();
        var value = "Fullscreen=" + (fullscreen ? "1" : "0");

        var section = lines.FindIndex(l => l.Trim().Equals("[Display]", StringComparison.OrdinalIgnoreCase));
        if (section < 0)
        {
            lines.Add("[Display]");
            lines.Add(value);
        }
        else
        {
            var end = lines.FindIndex(section + 1, l => l.TrimStart().StartsWith('['));
            if (end < 0) end = lines.Count;
            while (end > section + 1 && string.IsNullOrWhiteSpace(lines[end - 1])) end--;
            var key = lines.FindIndex(section + 1, end - section - 1,
                l => l.Split('=')[0].Trim().Equals("Fullscreen", StringComparison.OrdinalIgnoreCase));
            if (key >= 0) lines[key] = value;
            else lines.Insert(end, value);
        }

        File.WriteAllLines(path, lines);
    }
}
