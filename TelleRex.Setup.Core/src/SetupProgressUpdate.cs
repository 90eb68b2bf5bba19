/*
 * Progress report carrying the setup stage, an overall fraction, and optional extraction
 * statistics.
 */
namespace TelleRex.Setup.Core;

public sealed record SetupProgressUpdate(
    SetupStage Stage,
    double OverallFraction,
    int FilesExtracted = 0,
    int TotalFiles = 0,
    double MegabytesPerSecond = 0,
    string Detail = "");
