/*
 * Packs a payload onto the end of a setup executable behind a fixed 56-byte trailer, and later
 * finds, checks and strips it. AppendPayload writes the stub, the payload, the trailer and zero
 * padding to an 8-byte boundary. TryReadTrailer searches back from the end of the file, or from
 * the start of a PE certificate table added afterwards, across up to seven zero bytes to find the
 * magic. VerifyEmbeddedPayloadAsync uses that trailer to hash the payload range and compare it
 * with the stored SHA-256. CopyStubWithoutPayload copies only the bytes before the payload and
 * then clears the PE checksum and security directory in the copy.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace TelleRex.Setup.Core;

public static class PayloadTrailer
{
    public const int MagicLength = 8;
    /// <summary>
    /// Layout: magic at 0, payload offset at 8 and payload length at 16 (both little-endian Int64),
    /// and the SHA-256 of the payload at 24 through 55.
    /// </summary>
    public const int TrailerSize = 56;
    /// <summary>
    /// Writers pad the file with zeros to a multiple of this; readers try 0 to 7 padding bytes when
    /// looking for the trailer.
    /// </summary>
    public const int AlignmentBoundary = 8;

    /// <summary>
    /// Optional-header magic values for PE32 and PE32+ images; they decide where the data
    /// directories sit.
    /// </summary>
    private const ushort Pe32Magic = 0x10B;
    private const ushort Pe32PlusMagic = 0x20B;

    public static ReadOnlySpan<byte> Magic => "BCSETUP1"u8;

    /// <summary>
    /// Returns true, with info set and status Ok, only when the magic matches and the payload ends
    /// exactly where the trailer starts. On failure the status is TruncatedDownload in these cases:
    /// a missing or too-short file, a malformed certificate table, bad trailer fields, or no
    /// trailer when one is expected or the file is under 10 MiB. Otherwise it is NotEmbedded.
    /// </summary>
    public static bool TryReadTrailer(
        string exePath,
        out PayloadTrailerInfo? info,
        out PayloadVerificationStatus failureStatus,
        bool expectEmbeddedPayload = false)
    {
        info = null;
        failureStatus = PayloadVerificationStatus.NotEmbedded;

        var fi = new FileInfo(exePath);
        if (!fi.Exists || fi.Length < TrailerSize)
        {
            failureStatus = PayloadVerificationStatus.TruncatedDownload;
            return false;
        }

        using var fs = new FileStream(exePath, FileMode.Open, FileAccess.Read, FileShare.Read);

        var peInfo = ReadPeSecurityInfo(fs, fi.Length);
        long trailerScanEnd = fi.Length;
        
        // A signature added after packing lands past the trailer padding, so the search must end
        // where the certificate table begins. The table's offset is a file offset, and the table
        // must be the last thing in the file. A half-set directory, one starting before byte 56,
        // or one that does not end exactly at the file end is reported as a cut-off download.
        if (peInfo.IsValidPe && (peInfo.CertTableOffset > 0 || peInfo.CertTableSize > 0))
        {
            long certTableEnd = (long)peInfo.CertTableOffset + peInfo.CertTableSize;
            if (peInfo.CertTableOffset == 0 || peInfo.CertTableSize == 0 || peInfo.CertTableOffset < TrailerSize || certTableEnd != fi.Length)
            {
                failureStatus = PayloadVerificationStatus.TruncatedDownload;
                return false;
            }

            trailerScanEnd = peInfo.CertTableOffset;
        }

        Span<byte> trailerScratch = stackalloc byte[TrailerSize];
        Span<byte> zeroCheck = stackalloc byte[AlignmentBoundary - 1];

        // Example: a 1000-byte stub and a 500-byte payload put the trailer at 1500..1555, and 4
        // zero bytes bring the file to 1560. Scanning from 1560, padding 4 checks that bytes
        // 1556..1559 are zero and reads the trailer at 1500, whose 1000 + 500 equals 1500.
        for (int padding = 0; padding < AlignmentBoundary; padding++)
        {
            long candidateEnd = trailerScanEnd - padding;
            long trailerOffset = candidateEnd - TrailerSize;
            if (trailerOffset < 0)
            {
                break;
            }

            // Bytes between a candidate trailer end and the scan end must all be padding zeros.
            // The first non-zero byte ends the search, since every larger padding would include
            // that byte too.
            if (padding > 0)
            {
                fs.Seek(candidateEnd, SeekOrigin.Begin);
                var padSlice = zeroCheck[..padding];
                fs.ReadExactly(padSlice);
                var allZero = true;
                for (var idx = 0; idx < padding; idx++)
                {
                    if (padSlice[idx] != 0)
                    {
                        allZero = false;
                        break;
                    }
                }

                if (!allZero)
                {
                    break;
                }
            }

            fs.Seek(trailerOffset, SeekOrigin.Begin);
            fs.ReadExactly(trailerScratch);

            if (trailerScratch[..MagicLength].SequenceEqual(Magic))
            {
                var payloadOffset = BinaryPrimitives.ReadInt64LittleEndian(trailerScratch.Slice(8, 8));
                var payloadLength = BinaryPrimitives.ReadInt64LittleEndian(trailerScratch.Slice(16, 8));
                var expectedSha = trailerScratch.Slice(24, 32).ToArray();

                // The payload must be non-empty, start after byte 0 and run right up to the
                // trailer; otherwise the trailer cannot describe this file.
                if (payloadOffset <= 0 || payloadLength <= 0 || payloadOffset + payloadLength != trailerOffset)
                {
                    failureStatus = PayloadVerificationStatus.TruncatedDownload;
                    return false;
                }

                info = new PayloadTrailerInfo(payloadOffset, payloadLength, expectedSha);
                failureStatus = PayloadVerificationStatus.Ok;
                return true;
            }
        }

        // No magic was found at any padding. Small files, or callers that expect a payload, get
        // TruncatedDownload; larger files without a trailer are treated as plain stubs.
        failureStatus = expectEmbeddedPayload || fi.Length < 10L * 1024 * 1024
            ? PayloadVerificationStatus.TruncatedDownload
            : PayloadVerificationStatus.NotEmbedded;
        return false;
    }

    /// <summary>
    /// Passes on TruncatedDownload or NotEmbedded from the trailer search unchanged. It reports
    /// TruncatedDownload if the payload range ends early, CorruptedChecksum on a hash mismatch, and
    /// Ok otherwise. The lowercase hash hex is set only once hashing finishes.
    /// </summary>
    public static async Task<PayloadVerificationResult> VerifyEmbeddedPayloadAsync(
        string exePath,
        IProgress<double>? progress = null,
        CancellationToken ct = default,
        bool expectEmbeddedPayload = false)
    {
        var fi = new FileInfo(exePath);
        // Used only for the result and messages; a missing file reports 0.
        var fileLength = fi.Exists ? fi.Length : 0L;

        if (!TryReadTrailer(exePath, out var trailer, out var status, expectEmbeddedPayload) || trailer is null)
        {
            return new PayloadVerificationResult(
                status,
                null,
                fileLength,
                null,
                status == PayloadVerificationStatus.TruncatedDownload
                    ? $"Installer file appears incomplete ({fileLength:N0} bytes)."
                    : "No embedded game payload trailer found.");
        }

        // Opened for async reads with a 1 MiB buffer, matching the chunk size below.
        using var fs = new FileStream(exePath, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20, true);
        fs.Seek(trailer.PayloadOffset, SeekOrigin.Begin);

        using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = new byte[1 << 20];
        var remaining = trailer.PayloadLength;
        var processed = 0L;

        // Hashes exactly PayloadLength bytes in chunks of up to 1 MiB, so the trailer and the
        // padding after it are not hashed. Progress is the processed fraction and reaches 1.0 on
        // the last chunk.
        while (remaining > 0)
        {
            ct.ThrowIfCancellationRequested();
            var toRead = (int)Math.Min(buffer.Length, remaining);
            var read = await fs.ReadAsync(buffer.AsMemory(0, toRead), ct).ConfigureAwait(false);
            // A zero-byte read before the count is reached means the file is shorter than the
            // trailer claims.
            if (read <= 0)
            {
                return new PayloadVerificationResult(
                    PayloadVerificationStatus.TruncatedDownload,
                    trailer,
                    fileLength,
                    null,
                    $"Unexpected EOF while verifying payload ({processed:N0}/{trailer.PayloadLength:N0} bytes).");
            }

            sha.AppendData(buffer, 0, read);
            remaining -= read;
            processed += read;
            progress?.Report((double)processed / trailer.PayloadLength);
        }

        var actualHash = sha.GetHashAndReset();
        var actualHex = Convert.ToHexString(actualHash).ToLowerInvariant();

        // Compared over the raw 32 bytes; the hex strings serve only the message.
        if (!CryptographicOperations.FixedTimeEquals(actualHash, trailer.ExpectedSha256))
        {
            return new PayloadVerificationResult(
                PayloadVerificationStatus.CorruptedChecksum,
                trailer,
                fileLength,
                actualHex,
                $"Payload SHA-256 mismatch: expected {trailer.ExpectedSha256Hex}, got {actualHex}.");
        }

        return new PayloadVerificationResult(
            PayloadVerificationStatus.Ok,
            trailer,
            fileLength,
            actualHex,
            "Verified.");
    }

    /// <summary>
    /// Builds stub, payload, trailer and zero padding into a new file, overwriting any existing
    /// output, and returns the trailer it wrote. The payload offset is the stub's length, and the
    /// hash comes from the same bytes that are written, so a later VerifyEmbeddedPayloadAsync on
    /// the output sees a matching hash.
    /// </summary>
    public static PayloadTrailerInfo AppendPayload(string stubExePath, string payloadPath, string outputExePath)
    {
        var dir = Path.GetDirectoryName(outputExePath);
        if (!string.IsNullOrEmpty(dir))
        {
            Directory.CreateDirectory(dir);
        }

        using var outFs = new FileStream(outputExePath, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20);
        using (var stubFs = new FileStream(stubExePath, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20))
        {
            stubFs.CopyTo(outFs);
        }

        // The stub copy leaves the stream right after the stub, so this equals the stub's length.
        var payloadOffset = outFs.Position;
        long payloadLength;
        byte[] sha256;

        using (var payloadFs = new FileStream(payloadPath, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20))
        using (var shaWriter = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
        {
            var buffer = new byte[1 << 20];
            payloadLength = 0;
            int read;
            while ((read = payloadFs.Read(buffer, 0, buffer.Length)) > 0)
            {
                shaWriter.AppendData(buffer, 0, read);
                outFs.Write(buffer, 0, read);
                payloadLength += read;
            }

            sha256 = shaWriter.GetHashAndReset();
        }

        Span<byte> trailer = stackalloc byte[TrailerSize];
        Magic.CopyTo(trailer[..MagicLength]);
        BinaryPrimitives.WriteInt64LittleEndian(trailer.Slice(8, 8), payloadOffset);
        BinaryPrimitives.WriteInt64LittleEndian(trailer.Slice(16, 8), payloadLength);
        sha256.CopyTo(trailer.Slice(24, 32));

        outFs.Write(trailer);

        // Example: at 1556 bytes the output gets (8 - 4) % 8 = 4 zero bytes; at 1560 the outer % 8
        // turns 8 into 0, so no padding is written.
        var padding = (int)((AlignmentBoundary - (outFs.Position % AlignmentBoundary)) % AlignmentBoundary);
        if (padding > 0)
        {
            Span<byte> zeroes = stackalloc byte[AlignmentBoundary];
            zeroes.Clear();
            outFs.Write(zeroes[..padding]);
        }

        return new PayloadTrailerInfo(payloadOffset, payloadLength, sha256);
    }

    /// <summary>
    /// Produces a plain stub from a packed setup. It copies bytes up to the payload offset when a
    /// trailer is found, and the whole file otherwise, then clears the checksum and security
    /// directory in the copy. Any certificate table after the trailer is not copied, so the
    /// directory entry that pointed at it would otherwise point past the end of the file.
    /// </summary>
    public static void CopyStubWithoutPayload(string sourceExePath, string targetExePath)
    {
        var dir = Path.GetDirectoryName(targetExePath);
        if (!string.IsNullOrEmpty(dir))
        {
            Directory.CreateDirectory(dir);
        }

        long copyLength = new FileInfo(sourceExePath).Length;
        // The failure status is ignored here; any failure just means the whole file is copied.
        if (TryReadTrailer(sourceExePath, out var trailer, out _, false) && trailer is not null)
        {
            copyLength = trailer.PayloadOffset;
        }

        using var src = new FileStream(sourceExePath, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20);
        using var dst = new FileStream(targetExePath, FileMode.Create, FileAccess.ReadWrite, FileShare.None, 1 << 20);

        var buffer = new byte[1 << 20];
        var remaining = copyLength;

        while (remaining > 0)
        {
            var toRead = (int)Math.Min(buffer.Length, remaining);
            var read = src.Read(buffer, 0, toRead);
            // Stops early if the source is shorter than expected, which leaves a shorter copy.
            if (read <= 0)
            {
                break;
            }

            dst.Write(buffer, 0, read);
            remaining -= read;
        }

        // The header edit seeks and reads through this same stream, so buffered writes are flushed
        // first.
        dst.Flush();
        ZeroPeSecurityDirectoryAndChecksum(dst);
    }

    /// <summary>
    /// Holds the positions of the optional-header CheckSum and the security data directory, plus
    /// the certificate table offset and size read from that directory. The default value has
    /// IsValidPe false. SecurityDirOffset is -1 when the image has no security directory entry.
    /// </summary>
    private readonly record struct PeSecurityHeaderInfo(
        bool IsValidPe,
        long CheckSumOffset,
        long SecurityDirOffset,
        uint CertTableOffset,
        uint CertTableSize);

    /// <summary>
    /// Walks the PE headers in order: the "MZ" DOS signature, the PE header offset at 0x3C, the
    /// "PE\0\0" signature, SizeOfOptionalHeader in the COFF header, then the optional-header magic.
    /// Any failed check returns the default (not a PE), so callers treat the file as plain data.
    /// </summary>
    private static PeSecurityHeaderInfo ReadPeSecurityInfo(FileStream fs, long fileLength)
    {
        if (fileLength < 0x58)
        {
            return default;
        }

        Span<byte> dosHeader = stackalloc byte[64];
        fs.Seek(0, SeekOrigin.Begin);
        fs.ReadExactly(dosHeader);

        if (dosHeader[0] != 0x4D || dosHeader[1] != 0x5A)
        {
            return default;
        }

        var peOffset = BinaryPrimitives.ReadInt32LittleEndian(dosHeader.Slice(0x3C, 4));
        if (peOffset < 0x40 || peOffset + 24L > fileLength)
        {
            return default;
        }

        Span<byte> peHeader = stackalloc byte[24];
        fs.Seek(peOffset, SeekOrigin.Begin);
        fs.ReadExactly(peHeader);

        if (peHeader[0] != 0x50 || peHeader[1] != 0x45 || peHeader[2] != 0x00 || peHeader[3] != 0x00)
        {
            return default;
        }

        // The 24 bytes are the 4-byte signature plus the 20-byte COFF header; SizeOfOptionalHeader
        // sits at COFF offset 16.
        var sizeOfOptionalHeader = BinaryPrimitives.ReadUInt16LittleEndian(peHeader.Slice(20, 2));
        long optionalHeaderOffset = peOffset + 24L;

        if (sizeOfOptionalHeader < 2 || optionalHeaderOffset + sizeOfOptionalHeader > fileLength)
        {
            return default;
        }

        Span<byte> magicBytes = stackalloc byte[2];
        fs.Seek(optionalHeaderOffset, SeekOrigin.Begin);
        fs.ReadExactly(magicBytes);
        ushort magic = BinaryPrimitives.ReadUInt16LittleEndian(magicBytes);

        int numberOfRvaAndSizesOffset;
        int securityDirEntryOffset;
        // NumberOfRvaAndSizes is at 92 or 108, and the data directories follow it at 96 or 112.
        // The security directory is entry 4, 32 bytes further on, at 128 or 144, and the optional
        // header must be long enough to hold that 8-byte entry.
        if (magic == Pe32Magic)
        {
            numberOfRvaAndSizesOffset = 92;
            securityDirEntryOffset = 128;
        }
        else if (magic == Pe32PlusMagic)
        {
            numberOfRvaAndSizesOffset = 108;
            securityDirEntryOffset = 144;
        }
        else
        {
            return default;
        }

        if (sizeOfOptionalHeader < securityDirEntryOffset + 8)
        {
            return default;
        }

        Span<byte> numDirsBytes = stackalloc byte[4];
        fs.Seek(optionalHeaderOffset + numberOfRvaAndSizesOffset, SeekOrigin.Begin);
        fs.ReadExactly(numDirsBytes);
        var numberOfRvaAndSizes = BinaryPrimitives.ReadUInt32LittleEndian(numDirsBytes);

        // With four or fewer directory entries there is no security entry, but CheckSum is still
        // at offset 64 in both formats.
        if (numberOfRvaAndSizes <= 4)
        {
            return new PeSecurityHeaderInfo(true, optionalHeaderOffset + 64, -1, 0, 0);
        }

        long securityDirOffset = optionalHeaderOffset + securityDirEntryOffset;
        Span<byte> dirValues = stackalloc byte[8];
        fs.Seek(securityDirOffset, SeekOrigin.Begin);
        fs.ReadExactly(dirValues);

        uint certOffset = BinaryPrimitives.ReadUInt32LittleEndian(dirValues.Slice(0, 4));
        uint certSize = BinaryPrimitives.ReadUInt32LittleEndian(dirValues.Slice(4, 4));

        return new PeSecurityHeaderInfo(true, optionalHeaderOffset + 64, securityDirOffset, certOffset, certSize);
    }

    /// <summary>
    /// Clears the 4-byte CheckSum and the 8-byte security directory entry in place, checking each
    /// against the stream length. A stream that is not a PE is left untouched.
    /// </summary>
    private static void ZeroPeSecurityDirectoryAndChecksum(FileStream peStream)
    {
        var info = ReadPeSecurityInfo(peStream, peStream.Length);
        if (!info.IsValidPe)
        {
            return;
        }

        Span<byte> zeroes = stackalloc byte[8];
        zeroes.Clear();

        if (info.CheckSumOffset >= 0 && info.CheckSumOffset + 4 <= peStream.Length)
        {
            peStream.Seek(info.CheckSumOffset, SeekOrigin.Begin);
            peStream.Write(zeroes[..4]);
        }

        if (info.SecurityDirOffset >= 0 && info.SecurityDirOffset + 8 <= peStream.Length)
        {
            peStream.Seek(info.SecurityDirOffset, SeekOrigin.Begin);
            peStream.Write(zeroes);
        }

        peStream.Flush();
    }
}
