/*
 * Turns the installer's command-line arguments into a SetupOptions by scanning them once from left
 * to right. Each argument is trimmed and matched case-insensitively against a fixed set of
 * switches. A switch that takes a value accepts it either inline after '=' or as the next
 * argument. Arguments that match no switch are skipped without error, and when a setting is given
 * more than once the last occurrence wins.
 */
namespace TelleRex.Setup.Core;

public static class SetupCliParser
{
    public static SetupOptions Parse(string[] args)
    {
        var o = new SetupOptions();
        for (var i = 0; i < args.Length; i++)
        {
            // Whitespace-only arguments trim to empty and are skipped, so they never act as a
            // switch or as a value.
            var a = args[i].Trim();
            if (string.IsNullOrEmpty(a)) continue;
            if (a.Equals("--silent", StringComparison.OrdinalIgnoreCase)
                || a.Equals("/verysilent", StringComparison.OrdinalIgnoreCase)
                || a.Equals("/silent", StringComparison.OrdinalIgnoreCase))
            {
                o.IsSilent = true;
                continue;
            }
            if (a.Equals("--uninstall", StringComparison.OrdinalIgnoreCase))
            {
                o.IsUninstall = true;
                continue;
            }
            if (a.Equals("--uninstall-worker", StringComparison.OrdinalIgnoreCase))
            {
                o.IsUninstallWorker = true;
                continue;
            }
            if (a.Equals("--dev-stub", StringComparison.OrdinalIgnoreCase))
            {
                o.IsDevStub = true;
                continue;
            }
            // The inline form applies only when the value is non-blank once quotes are stripped. A
            // blank "--target=" matches no other branch and is ignored.
            if (a.StartsWith("--target=", StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrWhiteSpace(a[("--target=".Length)..].Trim().Trim('"')))
            {
                // Surrounding double quotes are stripped, and a relative path is resolved against
                // the current working directory.
                o.UninstallTargetDirectory = Path.GetFullPath(a[("--target=".Length)..].Trim().Trim('"'));
                continue;
            }
            // The following argument is consumed as the value without checking whether it is
            // itself a switch. If it is blank, the target is left unchanged but the argument is
            // still consumed. A trailing "--target" with nothing after it is ignored.
            if (a.Equals("--target", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
            {
                var v = args[++i].Trim().Trim('"');
                if (!string.IsNullOrWhiteSpace(v))
                    o.UninstallTargetDirectory = Path.GetFullPath(v);
                continue;
            }
            if (a.StartsWith("--parent-pid=", StringComparison.OrdinalIgnoreCase))
            {
                var raw = a[("--parent-pid=".Length)..].Trim();
                // Only positive integers are kept, so "--parent-pid=0" or "--parent-pid=abc"
                // leaves ParentProcessId as it was.
                if (int.TryParse(raw, out var pid) && pid > 0) o.ParentProcessId = pid;
                continue;
            }
            if (a.Equals("--parent-pid", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
            {
                if (int.TryParse(args[++i].Trim(), out var pid) && pid > 0) o.ParentProcessId = pid;
                continue;
            }
            // "--windowed" and "--fullscreen" write the same flag, so with "--windowed
            // --fullscreen" the result is fullscreen.
            if (a.Equals("--windowed", StringComparison.OrdinalIgnoreCase))
            {
                o.Fullscreen = false;
                continue;
            }
            if (a.Equals("--fullscreen", StringComparison.OrdinalIgnoreCase))
            {
                o.Fullscreen = true;
                continue;
            }
            if (a.Equals("--legacy-gpu", StringComparison.OrdinalIgnoreCase))
            {
                o.ModernGraphics = false;
                continue;
            }
            // This single switch clears both shortcut flags, and no switch here turns them back
            // on.
            if (a.Equals("--no-shortcuts", StringComparison.OrdinalIgnoreCase))
            {
                o.CreateDesktopShortcut = false;
                o.CreateStartMenuShortcut = false;
                continue;
            }
            if (a.StartsWith("--dir=", StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrWhiteSpace(a[("--dir=".Length)..].Trim().Trim('"')))
            {
                o.InstallDirectory = Path.GetFullPath(a[("--dir=".Length)..].Trim().Trim('"'));
                continue;
            }
            // "/dir=" behaves exactly like "--dir=".
            if (a.StartsWith("/dir=", StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrWhiteSpace(a[("/dir=".Length)..].Trim().Trim('"')))
            {
                o.InstallDirectory = Path.GetFullPath(a[("/dir=".Length)..].Trim().Trim('"'));
                continue;
            }
            if (a.Equals("--dir", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
            {
                var v = args[++i].Trim().Trim('"');
                if (!string.IsNullOrWhiteSpace(v))
                    o.InstallDirectory = Path.GetFullPath(v);
                continue;
            }
            if (a.StartsWith("--lang=", StringComparison.OrdinalIgnoreCase))
            {
                // The value is lowercased before the check, so "--lang=EN" gives "en". Any
                // language other than ar, en or es leaves Language untouched.
                var raw = a[("--lang=".Length)..].Trim().ToLowerInvariant();
                if (raw is "ar" or "en" or "es")
                    o.Language = raw;
            }
        }

        return o;
    }
}
