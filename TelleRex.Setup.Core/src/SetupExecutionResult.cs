/*
 * Outcome of an install or uninstall, carrying verification status, error text, cancellation and
 * any deferred-cleanup target.
 */
namespace TelleRex.Setup.Core;

public sealed record SetupExecutionResult(
    bool Success,
    PayloadVerificationStatus VerificationStatus,
    string? ErrorMessage = null,
    long InstallerFileBytes = 0,
    bool WasCancelled = false,
    string? PendingDeferredUninstallTarget = null);
