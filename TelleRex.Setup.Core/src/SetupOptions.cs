/*
 * Mutable set of install choices with defaults: a per-user folder under local application data,
 * full screen, modern graphics, both shortcuts on and English. It also holds flags, a target
 * folder and a parent process id for uninstall runs.
 */
using System;
using System.IO;

namespace TelleRex.Setup.Core;

public sealed class SetupOptions
{
    public static string DefaultInstallDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "TelleRex");

    public string InstallDirectory { get; set; } = DefaultInstallDirectory;

    public bool IsSilent { get; set; }

    public bool Fullscreen { get; set; } = true;

    public bool ModernGraphics { get; set; } = true;

    public bool CreateDesktopShortcut { get; set; } = true;

    public bool CreateStartMenuShortcut { get; set; } = true;

    public string Language { get; set; } = "en";

    public bool IsUninstall { get; set; }

    public bool IsUninstallWorker { get; set; }

    public bool IsDevStub { get; set; }

    public string? UninstallTargetDirectory { get; set; }

    public int ParentProcessId { get; set; }
}
