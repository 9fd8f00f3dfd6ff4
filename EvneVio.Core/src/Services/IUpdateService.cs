/*
 * Declares the update contract: an UpdateDecision drives either PerformUpdateAsync or
 * InstallGameAsync, and the PendingUpdate returned by CheckPendingUpdateAsync is what
 * ApplyStagedUpdateAsync takes. Progress is offered both through the ProgressChanged event and
 * through an optional per-call IProgress.
 */
using EvneVio.Core.Models;

namespace EvneVio.Core.Services;

public interface IUpdateService
{
    UpdateStage CurrentStage { get; }
    event EventHandler<UpdateProgress>? ProgressChanged;
    event EventHandler<CdnConfig>? CdnConfigUpdated;

    Task<UpdateCheckResult> CheckForUpdatesAsync(CancellationToken ct = default);
    Task<UpdateResult> PerformUpdateAsync(
        UpdateDecision decision,
        IProgress<UpdateProgress>? progress = null,
        CancellationToken ct = default);
    /// <summary>
    /// Unlike the other async operations, this takes no progress reporter or cancellation token.
    /// </summary>
    Task<PendingUpdate> CheckPendingUpdateAsync();
    Task<UpdateResult> ApplyStagedUpdateAsync(
        PendingUpdate pending,
        IProgress<UpdateProgress>? progress = null,
        CancellationToken ct = default);

    Task<InstallResult> InstallGameAsync(
        UpdateDecision decision,
        string installPath,
        IProgress<UpdateProgress>? progress = null,
        CancellationToken ct = default);

    Task<bool> RollbackAsync();
    /// <summary>
    /// Separate from the CancellationToken parameters, since it takes no token itself.
    /// </summary>
    void Cancel();
    Task<VerificationResult> VerifyInstallationAsync(
        string installPath,
        string fileManifestUrl,
        IProgress<UpdateProgress>? progress = null,
        CancellationToken ct = default);

    Task<HostsResult> EnsureHostsConfiguredAsync(ReleaseManifest? manifest = null);
}
