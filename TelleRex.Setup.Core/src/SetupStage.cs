/*
 * The phases an install reports progress through, in the order they run.
 */
namespace TelleRex.Setup.Core;

public enum SetupStage
{
    Verifying,
    Extracting,
    Configuring,
    Completed
}
