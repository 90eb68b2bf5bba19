/*
 * Runs a full install or uninstall and turns every outcome into a SetupExecutionResult instead of
 * throwing. An install checks disk space, verifies the embedded payload, closes running game
 * processes, and extracts the archive. It then creates working folders, writes display and
 * graphics settings, copies the installer as Uninstall.exe, and registers the sentinel, uninstall
 * entry and shortcuts. Progress is reported as one fraction across phases: verification covers 0
 * to 0.15, extraction 0.15 to 0.92, configuring starts at 0.93, and completion is 1.0. An
 * uninstall resolves the target folder, validates it, and then removes processes, shortcuts, the
 * registry entry and files in a fixed order.
 */
using System.Reflection;

namespace TelleRex.Setup.Core;

public static class SetupOrchestrator
{
    /// <summary>
    /// An install is refused below this free space, in gigabytes, on the target directory.
    /// </summary>
    public const double MinimumRequiredGb = 3.0;

    /// <summary>
    /// Returns true only when the entry assembly carries metadata PackagedReleaseStub=true,
    /// compared case-insensitively. It returns false when there is no entry assembly.
    /// </summary>
    public static bool IsPackagedReleaseStub(Assembly? entryAssembly = null)
    {
        var asm = entryAssembly ?? Assembly.GetEntryAssembly();
        if (asm == null) return false;
        return asm.GetCustomAttributes<AssemblyMetadataAttribute>()
            .Any(a =>
                string.Equals(a.Key, "PackagedReleaseStub", StringComparison.OrdinalIgnoreCase)
                && string.Equals(a.Value, "true", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Prefers the informational version and cuts any build suffix from '+', so "1.4.2+abc123"
    /// gives "1.4.2". A '+' at index 0 is not treated as a suffix marker. Otherwise it falls back
    /// to the assembly version, where an undefined Build of -1 is clamped, so 1.4 gives "1.4.0".
    /// </summary>
    public static string GetInstallerVersion(Assembly? entryAssembly = null)
    {
        var asm = entryAssembly ?? Assembly.GetEntryAssembly() ?? typeof(SetupOrchestrator).Assembly;
        var informational = asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (!string.IsNullOrWhiteSpace(informational))
        {
            var plus = informational.IndexOf('+');
            var raw = plus > 0 ? informational[..plus] : informational;
            var trimmed = raw.Trim();
            if (!string.IsNullOrWhiteSpace(trimmed))
                return trimmed;
        }

        var version = asm.GetName().Version;
        if (version == null)
            return "1.0.0";

        return $"{version.Major}.{version.Minor}.{Math.Max(0, version.Build)}";
    }

    public static async Task<SetupExecutionResult> RunInstallAsync(
        string installerExePath,
        SetupOptions options,
        IProgress<SetupProgressUpdate>? progress = null,
        CancellationToken ct = default,
        Func<string, double?>? freeSpaceProvider = null)
    {
        try
        {
            // The free-space lookup can be injected, for example by tests. By default it queries
            // the real drive.
            freeSpaceProvider ??= dir => WindowsIntegration.GetAvailableFreeSpaceGb(dir);
            var available = freeSpaceProvider(options.InstallDirectory);
            // An unknown, zero or too-small reading all fail. For example, 2.5 gives "Insufficient
            // disk space: 2.50 GB available, 3.0 GB required.", and VerificationStatus stays Ok
            // because no verification has run yet.
            if (available is null or <= 0 || available.Value < MinimumRequiredGb)
            {
                var freeText = available.HasValue ? $"{available.Value:F2} GB" : "unknown";
                return new SetupExecutionResult(
                    false,
                    PayloadVerificationStatus.Ok,
                    $"Insufficient disk space: {freeText} available, {MinimumRequiredGb:F1} GB required.");
            }

            progress?.Report(new SetupProgressUpdate(SetupStage.Verifying, 0.0));
            // Maps hash progress 0–1 onto 0–0.15 of the overall bar, so half-hashed reports 0.075.
            var hashProgress = new Progress<double>(f =>
                progress?.Report(new SetupProgressUpdate(SetupStage.Verifying, f * 0.15)));

            // The unexpected-stub check runs only for a packaged release build that was not
            // launched with --dev-stub.
            var allowUnexpectedStubCheck = IsPackagedReleaseStub() && !options.IsDevStub;
            var verification = await PayloadTrailer
                .VerifyEmbeddedPayloadAsync(installerExePath, hashProgress, ct, allowUnexpectedStubCheck)
                .ConfigureAwait(false);
            // Extraction needs both an Ok status and a parsed trailer. Otherwise the verifier's
            // status, diagnostic and file length are returned unchanged.
            if (verification.Status != PayloadVerificationStatus.Ok || verification.Trailer == null)
            {
                return new SetupExecutionResult(
                    false,
                    verification.Status,
                    verification.DiagnosticMessage,
                    verification.FileLength);
            }

            WindowsIntegration.CloseRunningGameProcesses();

            // Extraction fills 0.15–0.92, so ep.Fraction 0.5 reports 0.15 + 0.385 = 0.535.
            var extractionProgress = new Progress<ExtractionProgress>(ep =>
                progress?.Report(new SetupProgressUpdate(
                    SetupStage.Extracting,
                    0.15 + ep.Fraction * 0.77,
                    ep.FilesExtracted,
                    ep.TotalFiles,
                    ep.MegabytesPerSecond,
                    ep.CurrentEntry)));

            await PayloadExtractor
                .ExtractEmbeddedSevenZipAsync(installerExePath, verification.Trailer, options.InstallDirectory, extractionProgress, ct)
                .ConfigureAwait(false);

            progress?.Report(new SetupProgressUpdate(SetupStage.Configuring, 0.93));

            var installerVersion = GetInstallerVersion();
            // These folders are created empty under the install directory, and folders that
            // already exist are left as they are.
            foreach (var rel in new[] { "debug", "Log", "screenshot" })
                Directory.CreateDirectory(Path.Combine(options.InstallDirectory, rel));

            GameSetupIniWriter.WriteDisplayMode(options.InstallDirectory, options.Fullscreen);
            GraphicsModeConfigurator.Apply(
                options.InstallDirectory,
                options.ModernGraphics,
                options.Fullscreen,
                options.Language);

            var stubDest = Path.Combine(options.InstallDirectory, "Uninstall.exe");
            // The running installer is copied with its payload removed, and that copy becomes the
            // uninstaller.
            PayloadTrailer.CopyStubWithoutPayload(installerExePath, stubDest);

            WindowsIntegration.WriteInstallSentinel(options.InstallDirectory, installerVersion);
            WindowsIntegration.RegisterUninstallEntry(options.InstallDirectory, installerVersion);
            WindowsIntegration.CreateShortcuts(
                options.InstallDirectory,
                options.CreateDesktopShortcut,
                options.CreateStartMenuShortcut);

            progress?.Report(new SetupProgressUpdate(SetupStage.Completed, 1.0));

            return new SetupExecutionResult(
                true,
                PayloadVerificationStatus.Ok,
                InstallerFileBytes: verification.FileLength);
        }
        catch (OperationCanceledException)
        {
            return new SetupExecutionResult(false, PayloadVerificationStatus.Ok, "Installation cancelled.", WasCancelled: true);
        }
        catch (Exception ex)
        {
            return new SetupExecutionResult(false, PayloadVerificationStatus.Ok, ex.Message);
        }
    }

    public static async Task<SetupExecutionResult> RunUninstallAsync(
        string currentExePath,
        string? explicitDirectory = null,
        bool deferSelfDeletion = false)
    {
        // The whole uninstall runs on a thread-pool thread, and any exception becomes a failed
        // result.
        return await Task.Run(() =>
        {
            try
            {
                // The directory is chosen in this order: the explicit argument, then the path
                // recorded in the registry, then the folder of the running executable.
                var installDir = explicitDirectory;
                if (string.IsNullOrWhiteSpace(installDir))
                    installDir = WindowsIntegration.ReadInstalledDirectoryFromRegistry();
                if (string.IsNullOrWhiteSpace(installDir))
                    installDir = Path.GetDirectoryName(Path.GetFullPath(currentExePath));

                // If validation refuses the directory, nothing is removed and the denial text is
                // returned as the error.
                if (!WindowsIntegration.ValidateUninstallTargetDirectory(installDir!, out var deny))
                {
                    return new SetupExecutionResult(false, PayloadVerificationStatus.Ok, deny);
                }

                WindowsIntegration.CloseRunningGameProcesses();
                WindowsIntegration.RemoveShortcuts();
                WindowsIntegration.RemoveUninstallEntry();
                // The third argument is the negation of deferSelfDeletion. The return value says
                // whether removing the directory was left pending.
                var directoryPendingDeferred = WindowsIntegration.CleanupInstallDirectory(
                    installDir!,
                    currentExePath,
                    !deferSelfDeletion);
                // A pending target is reported only when cleanup left work pending and deferral
                // was requested; in every other case it is null.
                var successTarget = directoryPendingDeferred && deferSelfDeletion
                    ? Path.GetFullPath(installDir!)
                    : null;
                return new SetupExecutionResult(true, PayloadVerificationStatus.Ok, PendingDeferredUninstallTarget: successTarget);
            }
            catch (Exception ex)
            {
                return new SetupExecutionResult(false, PayloadVerificationStatus.Ok, ex.Message);
            }
        });
    }
}
