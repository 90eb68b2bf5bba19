/*
 * The fields read from a payload trailer: where the payload starts, how long it is, and the
 * SHA-256 it must hash to.
 */
namespace TelleRex.Setup.Core;

public sealed record PayloadTrailerInfo(long PayloadOffset, long PayloadLength, byte[] ExpectedSha256)
{
    /// <summary>
    /// Lowercase hex of ExpectedSha256, in the same form as the verifier's actual hash.
    /// </summary>
    public string ExpectedSha256Hex => Convert.ToHexString(ExpectedSha256).ToLowerInvariant();
}
