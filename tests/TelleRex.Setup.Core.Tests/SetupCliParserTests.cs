using TelleRex.Setup.Core;
using Xunit;

namespace TelleRex.Setup.Core.Tests;

public class SetupCliParserTests
{
    [Fact]
    public void Parse_ReadsSwitchesAndBothValueForms()
    {
        var dir = Path.Combine(Path.GetTempPath(), "Tx Game");
        var o = SetupCliParser.Parse(
            ["/verysilent", "--windowed", "--legacy-gpu", "--no-shortcuts", "--lang=AR", "--dir=\"" + dir + "\""]);

        Assert.True(o.IsSilent);
        Assert.False(o.Fullscreen);
        Assert.False(o.ModernGraphics);
        Assert.False(o.CreateDesktopShortcut);
        Assert.False(o.CreateStartMenuShortcut);
        Assert.Equal("ar", o.Language);
        Assert.Equal(Path.GetFullPath(dir), o.InstallDirectory);

        var worker = SetupCliParser.Parse(["--uninstall-worker", "--target", dir, "--parent-pid", "42"]);
        Assert.True(worker.IsUninstallWorker);
        Assert.Equal(Path.GetFullPath(dir), worker.UninstallTargetDirectory);
        Assert.Equal(42, worker.ParentProcessId);
    }

    [Fact]
    public void Parse_LastSettingWinsAndInvalidValuesAreIgnored()
    {
        var o = SetupCliParser.Parse(
            ["--windowed", "--fullscreen", "--dir", "/tmp/a", "--dir=/tmp/b", "--lang=es", "--lang=fr", "--parent-pid=7", "--parent-pid=0"]);

        Assert.True(o.Fullscreen);
        Assert.Equal(Path.GetFullPath("/tmp/b"), o.InstallDirectory);
        Assert.Equal("es", o.Language);
        Assert.Equal(7, o.ParentProcessId);
    }
}
