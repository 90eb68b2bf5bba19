using TelleRex.Setup.Core;
using Xunit;

namespace TelleRex.Setup.Core.Tests;

public class PayloadTrailerTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("trailer").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    private string Write(string name, byte[] bytes)
    {
        var path = Path.Combine(_dir, name);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    private (string Setup, string Stub, PayloadTrailerInfo Info) Pack()
    {
        var stub = Write("stub.exe", Enumerable.Range(0, 1001).Select(i => (byte)i).ToArray());
        var payload = Write("payload.bin", Enumerable.Range(0, 5000).Select(i => (byte)(i * 7)).ToArray());
        var setup = Path.Combine(_dir, "setup.exe");
        return (setup, stub, PayloadTrailer.AppendPayload(stub, payload, setup));
    }

    [Fact]
    public async Task Verify_PackedFile_IsOkWithTrailerRange()
    {
        var (setup, _, info) = Pack();

        var result = await PayloadTrailer.VerifyEmbeddedPayloadAsync(setup);

        Assert.Equal(PayloadVerificationStatus.Ok, result.Status);
        Assert.Equal(1001, result.Trailer!.PayloadOffset);
        Assert.Equal(5000, result.Trailer.PayloadLength);
        Assert.Equal(info.ExpectedSha256Hex, result.ActualSha256Hex);
    }

    [Fact]
    public async Task Verify_DamagedFiles_ReportTruncatedOrCorrupted()
    {
        var (setup, _, _) = Pack();
        var bytes = File.ReadAllBytes(setup);

        var cut = Write("cut.exe", bytes[..3000]);
        Assert.Equal(PayloadVerificationStatus.TruncatedDownload,
            (await PayloadTrailer.VerifyEmbeddedPayloadAsync(cut)).Status);

        bytes[2000] ^= 0xFF;
        var flipped = Write("flipped.exe", bytes);
        Assert.Equal(PayloadVerificationStatus.CorruptedChecksum,
            (await PayloadTrailer.VerifyEmbeddedPayloadAsync(flipped)).Status);
    }

    [Fact]
    public async Task Verify_LargeFileWithoutTrailer_IsNotEmbedded()
    {
        var plain = Write("plain.exe", new byte[11 * 1024 * 1024]);

        Assert.Equal(PayloadVerificationStatus.NotEmbedded,
            (await PayloadTrailer.VerifyEmbeddedPayloadAsync(plain)).Status);
    }

    [Fact]
    public void CopyStubWithoutPayload_GivesBackTheStub()
    {
        var (setup, stub, _) = Pack();
        var copy = Path.Combine(_dir, "Uninstall.exe");

        PayloadTrailer.CopyStubWithoutPayload(setup, copy);

        Assert.Equal(File.ReadAllBytes(stub), File.ReadAllBytes(copy));
    }
}
