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
        var options = new SetupOptions();
        for (var i = 0; i < args.Length; i++)
        {
            // Whitespace-only arguments trim to empty and are skipped, so they never act as a
            // switch or as a value.
            var arg = args[i].Trim();
            if (string.IsNullOrEmpty(arg)) continue;
            if (arg.Equals("--silent", StringComparison.OrdinalIgnoreCase)
                || arg.Equals("/verysilent", StringComparison.OrdinalIgnoreCase)
                || arg.Equals("/silent", StringComparison.OrdinalIgnoreCase))
            {
                options.IsSilent = true;
                continue;
            }
            if (arg.Equals("--uninstall", StringComparison.OrdinalIgnoreCase))
            {
                options.IsUninstall = true;
                continue;
            }
            if (arg.Equals("--uninstall-worker", StringComparison.OrdinalIgnoreCase))
            {
                options.IsUninstallWorker = true;
                continue;
            }
            if (arg.Equals("--dev-stub", StringComparison.OrdinalIgnoreCase))
            {
                options.IsDevStub = true;
                continue;
            }
            // The inline form applies only when the value is non-blank once quotes are stripped. A
            // blank "--target=" matches no other branch and is ignored.
            if (arg.StartsWith("--target=", StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrWhiteSpace(arg["--target=".Length..].Trim().Trim('"')))
            {
                // Surrounding double quotes are stripped, and a relative path is resolved against
                // the current working directory.
                options.UninstallTargetDirectory = Path.GetFullPath(arg["--target=".Length..].Trim().Trim('"'));
                continue;
            }
            // The following argument is consumed as the value without checking whether it is
            // itself a switch. If it is blank, the target is left unchanged but the argument is
            // still consumed. A trailing "--target" with nothing after it is ignored.
            if (arg.Equals("--target", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
            {
                var value = args[++i].Trim().Trim('"');
                if (!string.IsNullOrWhiteSpace(value))
                    options.UninstallTargetDirectory = Path.GetFullPath(value);
                continue;
            }
            if (arg.StartsWith("--parent-pid=", StringComparison.OrdinalIgnoreCase))
            {
                var raw = arg["--parent-pid=".Length..].Trim();
                // Only positive integers are kept, so "--parent-pid=0" or "--parent-pid=abc"
                // leaves ParentProcessId as it was.
                if (int.TryParse(raw, out var pid) && pid > 0) options.ParentProcessId = pid;
                continue;
            }
            if (arg.Equals("--parent-pid", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
            {
                if (int.TryParse(args[++i].Trim(), out var pid) && pid > 0) options.ParentProcessId = pid;
                continue;
            }
            // "--windowed" and "--fullscreen" write the same flag, so with "--windowed
            // --fullscreen" the result is fullscreen.
            if (arg.Equals("--windowed", StringComparison.OrdinalIgnoreCase))
            {
                options.Fullscreen = false;
                continue;
            }
            if (arg.Equals("--fullscreen", StringComparison.OrdinalIgnoreCase))
            {
                options.Fullscreen = true;
                continue;
            }
            if (arg.Equals("--legacy-gpu", StringComparison.OrdinalIgnoreCase))
            {
                options.ModernGraphics = false;
                continue;
            }
            // This single switch clears both shortcut flags, and no switch here turns them back
            // on.
            if (arg.Equals("--no-shortcuts", StringComparison.OrdinalIgnoreCase))
            {
                options.CreateDesktopShortcut = false;
                options.CreateStartMenuShortcut = false;
                continue;
            }
            if (arg.StartsWith("--dir=", StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrWhiteSpace(arg["--dir=".Length..].Trim().Trim('"')))
            {
                options.InstallDirectory = Path.GetFullPath(arg["--dir=".Length..].Trim().Trim('"'));
                continue;
            }
            // "/dir=" behaves exactly like "--dir=".
            if (arg.StartsWith("/dir=", StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrWhiteSpace(arg["/dir=".Length..].Trim().Trim('"')))
            {
                options.InstallDirectory = Path.GetFullPath(arg["/dir=".Length..].Trim().Trim('"'));
                continue;
            }
            if (arg.Equals("--dir", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
            {
                var value = args[++i].Trim().Trim('"');
                if (!string.IsNullOrWhiteSpace(value))
                    options.InstallDirectory = Path.GetFullPath(value);
                continue;
            }
            if (arg.StartsWith("--lang=", StringComparison.OrdinalIgnoreCase))
            {
                // The value is lowercased before the check, so "--lang=EN" gives "en". Any
                // language other than ar, en or es leaves Language untouched.
                var raw = arg["--lang=".Length..].Trim().ToLowerInvariant();
                if (raw is "ar" or "en" or "es")
                    options.Language = raw;
            }
        }

        return options;
    }
}
