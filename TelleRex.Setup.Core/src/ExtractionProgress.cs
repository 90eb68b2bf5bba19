/*
 * Progress of the payload extraction after each entry: the fraction of uncompressed bytes done,
 * file counts, throughput since the start, and the entry just written.
 */
namespace TelleRex.Setup.Core;

public sealed record ExtractionProgress(
    double Fraction,
    int FilesExtracted,
    int TotalFiles,
    double MegabytesPerSecond,
    string CurrentEntry);
