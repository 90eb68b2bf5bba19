/*
 * Outcome of looking for and checking the payload embedded in a setup file.
 */
namespace TelleRex.Setup.Core;

public enum PayloadVerificationStatus
{
    Ok,
    NotEmbedded,
    TruncatedDownload,
    CorruptedChecksum
}
