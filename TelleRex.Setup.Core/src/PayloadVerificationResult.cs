/*
 * Record of one payload check: its status, the trailer when one was found, the file length, and an
 * optional hash hex string and message.
 */
namespace TelleRex.Setup.Core;

public sealed record PayloadVerificationResult(
    PayloadVerificationStatus Status,
    PayloadTrailerInfo? Trailer,
    long FileLength,
    string? ActualSha256Hex = null,
    string? DiagnosticMessage = null);
