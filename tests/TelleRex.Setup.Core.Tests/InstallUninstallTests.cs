using System.Collections.Concurrent;
using System.Diagnostics;
using TelleRex.Setup.Core;
using Xunit;

namespace TelleRex.Setup.Core.Tests;

/// <summary>
/// Install and uninstall through SetupOrchestrator. The registry stand-in and the desktop folder
/// point at a temp folder; the tests of this class run one after another.
/// </summary>
public class InstallUninstallTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("install").FullName;
    private readonly string _desktop;

    public InstallUninstallTests()
    {
        _desktop = Directory.CreateDirectory(Path.Combine(_dir, "Desktop")).FullName;
        Environment.SetEnvironmentVariable("TELLEREX_REGISTRY_ROOT", Path.Combine(_dir, "registry"));
        Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", _desktop);
    }

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    private string Game => Path.Combine(_dir, "Game");

    private string MakeSetup()
    {
        var stub = Path.Combine(_dir, "stub.exe");
        File.WriteAllBytes(stub, Enumerable.Range(0, 777).Select(i => (byte)i).ToArray());
        var setup = Path.Combine(_dir, "setup.exe");
        PayloadTrailer.AppendPayload(stub, Path.Combine(AppContext.BaseDirectory, "TestData", "payload.7z"), setup);
        return setup;
    }

    private async Task<SetupExecutionResult> Install(IProgress<SetupProgressUpdate>? progress = null, CancellationToken ct = default) =>
        await SetupOrchestrator.RunInstallAsync(
            MakeSetup(), new SetupOptions { InstallDirectory = Game, Fullscreen = false }, progress, ct, _ => 100);

    private sealed class Recorder : IProgress<SetupProgressUpdate>
    {
        public readonly ConcurrentQueue<SetupProgressUpdate> Updates = new();
        public void Report(SetupProgressUpdate value) => Updates.Enqueue(value);
    }

    [Fact]
    public async Task Install_ExtractsPayloadAndConfiguresTheSystem()
    {
        var recorder = new Recorder();

        var result = await Install(recorder);

        Assert.True(result.Success, result.ErrorMessage);
        Assert.Equal("TelleRex test payload\n", File.ReadAllText(Path.Combine(Game, "readme.txt")));
        Assert.Equal("level one data\n", File.ReadAllText(Path.Combine(Game, "data", "level1.dat")));
        foreach (var folder in new[] { "debug", "Log", "screenshot" })
            Assert.True(Directory.Exists(Path.Combine(Game, folder)), folder);
        Assert.Contains("Fullscreen=0", File.ReadAllLines(Path.Combine(Game, "GameSetup.ini")));
        Assert.Equal(
            ["[Settings]", "GraphicsMode=Modern", "Fullscreen=0", "Language=en"],
            File.ReadAllLines(Path.Combine(Game, "Launcher.ini")));
        Assert.Equal(File.ReadAllBytes(Path.Combine(_dir, "stub.exe")), File.ReadAllBytes(Path.Combine(Game, "Uninstall.exe")));
        Assert.True(File.Exists(Path.Combine(Game, "TelleRex.installed")));
        Assert.Equal(Path.GetFullPath(Game), WindowsIntegration.ReadInstalledDirectoryFromRegistry());
        Assert.Contains("URL=file:///", File.ReadAllText(Path.Combine(_desktop, "TelleRex.url")));

        // Extraction reports arrive through Progress<T>, which may run them after the install returns.
        var deadline = DateTime.UtcNow.AddSeconds(5);
        while (!recorder.Updates.Any(u => u.Stage == SetupStage.Extracting && u.FilesExtracted == 2) && DateTime.UtcNow < deadline)
            await Task.Delay(20);
        var stages = recorder.Updates.Select(u => u.Stage).ToList();
        Assert.Contains(SetupStage.Verifying, stages);
        Assert.Contains(recorder.Updates, u => u.Stage == SetupStage.Extracting && u.FilesExtracted == 2 && u.TotalFiles == 2);
        Assert.Contains(SetupStage.Configuring, stages);
        Assert.Contains(SetupStage.Completed, stages);
    }

    [Fact]
    public async Task Install_StopsWhenCancelledOrShortOfSpace()
    {
        var cancelled = await Install(ct: new CancellationToken(canceled: true));
        Assert.True(cancelled.WasCancelled);

        var full = await SetupOrchestrator.RunInstallAsync(
            MakeSetup(), new SetupOptions { InstallDirectory = Game }, null, default, _ => 2.5);
        Assert.False(full.Success);
        Assert.Contains("Insufficient disk space", full.ErrorMessage);
        Assert.False(File.Exists(Path.Combine(Game, "readme.txt")));
    }

    [Fact]
    public void WriteDisplayMode_KeepsThePayloadsOtherLines()
    {
        Directory.CreateDirectory(Game);
        var ini = Path.Combine(Game, "GameSetup.ini");
        File.WriteAllLines(ini, ["; shipped", "[Display]", "Width=1280", "", "[Audio]", "Volume=80"]);

        GameSetupIniWriter.WriteDisplayMode(Game, fullscreen: true);
        Assert.Equal(["; shipped", "[Display]", "Width=1280", "Fullscreen=1", "", "[Audio]", "Volume=80"], File.ReadAllLines(ini));
        GameSetupIniWriter.WriteDisplayMode(Game, fullscreen: false);
        Assert.Equal(["; shipped", "[Display]", "Width=1280", "Fullscreen=0", "", "[Audio]", "Volume=80"], File.ReadAllLines(ini));

        File.WriteAllLines(ini, ["[Audio]", "Volume=80"]);
        GameSetupIniWriter.WriteDisplayMode(Game, fullscreen: false);
        Assert.Equal(["[Audio]", "Volume=80", "[Display]", "Fullscreen=0"], File.ReadAllLines(ini));
    }

    [Fact]
    public async Task Uninstall_FoundThroughRegistry_RemovesFolderEntryAndShortcut()
    {
        Assert.True((await Install()).Success);

        var result = await SetupOrchestrator.RunUninstallAsync(Path.Combine(_dir, "setup.exe"));

        Assert.True(result.Success, result.ErrorMessage);
        Assert.Null(result.PendingDeferredUninstallTarget);
        Assert.False(Directory.Exists(Game));
        Assert.Null(WindowsIntegration.ReadInstalledDirectoryFromRegistry());
        Assert.False(File.Exists(Path.Combine(_desktop, "TelleRex.url")));
    }

    [Fact]
    public async Task Uninstall_FolderWithoutMarker_IsRefusedAndKept()
    {
        var folder = Directory.CreateDirectory(Path.Combine(_dir, "Documents")).FullName;
        File.WriteAllText(Path.Combine(folder, "keep.txt"), "mine");

        var result = await SetupOrchestrator.RunUninstallAsync(Path.Combine(_dir, "setup.exe"), folder);

        Assert.False(result.Success);
        Assert.Contains("TelleRex.installed", result.ErrorMessage);
        Assert.True(File.Exists(Path.Combine(folder, "keep.txt")));
    }

    [Fact]
    public async Task Uninstall_FromInsideTheFolder_LeavesItToTheWorker()
    {
        Assert.True((await Install()).Success);
        var uninstaller = Path.Combine(Game, "Uninstall.exe");

        var result = await SetupOrchestrator.RunUninstallAsync(uninstaller, Game, deferSelfDeletion: true);

        Assert.True(result.Success, result.ErrorMessage);
        Assert.Equal(Path.GetFullPath(Game), result.PendingDeferredUninstallTarget);
        Assert.Equal(
            new[] { "TelleRex.installed", "Uninstall.exe" },
            Directory.EnumerateFileSystemEntries(Game).Select(Path.GetFileName).Order());

        using var exited = Process.Start("true")!;
        exited.WaitForExit();
        Assert.True(WindowsIntegration.RunUninstallWorker(Game, exited.Id));
        Assert.False(Directory.Exists(Game));
    }
}
