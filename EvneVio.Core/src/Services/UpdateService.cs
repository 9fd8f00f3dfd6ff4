/*
 * Runs the update life cycle of one game install folder. A check compares the remote or cached
 * release manifest with the installed version. An update then checks running processes, disk
 * space, the download, the archive checksum, extraction and per-file hashes, and only after that
 * moves the current install into a backup folder and the new files into its place. Staged updates
 * recorded in a pending-update JSON file go through the same backup, apply, version-file and
 * host-entry steps. All folder moves pass through MoveDirectoryAsync. Progress reaches listeners
 * through ProgressChanged, and Cancel stops whichever update last created the shared token source.
 */
using EvneVio.Core.Models;
using Microsoft.Extensions.Logging;
using System.IO.Compression;
using System.Text.Json;

namespace EvneVio.Core.Services;

/// <summary>
/// Apart from the current stage and the last linked token source, each call reloads the
/// configuration it needs. PerformUpdateAsync therefore depends on CheckForUpdatesAsync only
/// through the UpdateDecision passed in.
/// </summary>
public class UpdateService : IUpdateService
{
    private readonly ILogger<UpdateService> _logger;
    private readonly IConfigurationService _configService;
    private readonly IManifestService _manifestService;
    private readonly ICdnConfigService _cdnConfigService;
    private readonly IDownloadService _downloadService;
    private readonly IChecksumService _checksumService;
    private readonly IDiskSpaceService _diskSpaceService;
    private readonly IHostsService _hostsService;
    private readonly IProcessService _processService;
    /// <summary>
    /// Replaced at the start of every PerformUpdateAsync and ApplyStagedUpdateAsync call with a
    /// source linked to the caller's token, so Cancel stops the most recent of these runs.
    /// CheckForUpdatesAsync and EnsureHostsConfiguredAsync never read it, so Cancel does not reach
    /// them.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Written only by SetStage. A ReportProgress call on its own leaves it unchanged, so it always
    /// holds the stage of the last SetStage call.
    /// </summary>
    private UpdateStage _currentStage = UpdateStage.Idle;

    public UpdateStage CurrentStage => _currentStage;

    /// <summary>
    /// Raised for every SetStage and ReportProgress call. During the download the handler runs from
    /// the Progress&lt;DownloadProgress&gt; callback, which Progress&lt;T&gt; posts to the
    /// synchronization context captured when it was created, so listeners may receive events on
    /// different threads.
    /// </summary>
    public event EventHandler<UpdateProgress>? ProgressChanged;
    /// <summary>
    /// Raised only from CheckForUpdatesAsync, and only when the CDN fetch returns a non-null
    /// config. EnsureHostsConfiguredAsync refreshes the config without raising it.
    /// </summary>
    public event EventHandler<CdnConfig>? CdnConfigUpdated;

    public UpdateService(
        ILogger<UpdateService> logger,
        IConfigurationService configService,
        IManifestService manifestService,
        ICdnConfigService cdnConfigService,
        IDownloadService downloadService,
        IChecksumService checksumService,
        IDiskSpaceService diskSpaceService,
        IHostsService hostsService,
        IProcessService processService)
    {
        _logger = logger;
        _configService = configService;
        _manifestService = manifestService;
        _cdnConfigService = cdnConfigService;
        _downloadService = downloadService;
        _checksumService = checksumService;
        _diskSpaceService = diskSpaceService;
        _hostsService = hostsService;
        _processService = processService;
    }

    /// <summary>
    /// Ordinary failures do not escape as exceptions here: cancellation and any exception become an
    /// unsuccessful UpdateCheckResult, with the stage set to Cancelled or Failed. On success the
    /// stage returns to Idle.
    /// </summary>
    public async Task<UpdateCheckResult> CheckForUpdatesAsync(CancellationToken ct = default)
    {
        SetStage(UpdateStage.CheckingForUpdates, "Checking for updates...");

        try
        {
            var config = await _configService.LoadAsync(ct);

            SetStage(UpdateStage.FetchingManifest, "Fetching release manifest...");
            var manifest = await _manifestService.FetchManifestAsync(
                config.ManifestUrl, ct);

            // A failed fetch is signalled by null rather than by an exception, so the copy cached
            // by an earlier run is tried before giving up. A stale cache still yields a result,
            // and only a warning is logged.
            if (manifest == null)
            {
                manifest = await _manifestService.GetCachedManifestAsync();
                if (manifest == null)
                {
                    SetStage(UpdateStage.Failed, "Failed to fetch manifest");
                    return new UpdateCheckResult
                    {
                        Success = false,
                        Error = "Failed to fetch release manifest"
                    };
                }
                _logger.LogWarning("Using cached manifest");
            }

            // The CDN config fetch and the installed-version lookup run at the same time.
            // FetchAndNotifyCdnConfigAsync catches every exception, so WhenAll can only fault
            // through the version lookup. Reading versionTask.Result afterwards does not block,
            // because both tasks have finished.
            var cdnConfigTask = FetchAndNotifyCdnConfigAsync(config.ConfigUrl, ct);
            var versionTask = _manifestService.GetInstalledVersionAsync(config.InstallPath);
            await Task.WhenAll(cdnConfigTask, versionTask);

            var (installedVersion, installedBuild) = versionTask.Result;

            var decision = _manifestService.EvaluateUpdate(manifest, installedVersion, installedBuild);

            SetStage(UpdateStage.Idle, decision.UpdateAvailable
                ? "Update available"
                : "Up to date");

            return new UpdateCheckResult
            {
                Success = true,
                Decision = decision,
                Manifest = manifest,
                CurrentVersion = installedVersion,
                CurrentBuild = installedBuild
            };
        }
        catch (OperationCanceledException)
        {
            SetStage(UpdateStage.Cancelled, "Check cancelled");
            return new UpdateCheckResult { Success = false, Error = "Operation cancelled" };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error checking for updates");
            SetStage(UpdateStage.Failed, "Error checking for updates");
            return new UpdateCheckResult { Success = false, Error = ex.Message };
        }
    }

    /// <summary>
    /// Every failure, cancellation included because OperationCanceledException is an Exception, is
    /// logged at debug level and swallowed. A missing CDN config therefore never fails the update
    /// check, and host-entry lookup later falls back to the cached config or the cached manifest.
    /// </summary>
    private async Task FetchAndNotifyCdnConfigAsync(string configUrl, CancellationToken ct)
    {
        try
        {
            var cdnConfig = await _cdnConfigService.FetchConfigAsync(configUrl, ct);
            _logger.LogDebug("CDN config fetched successfully");
            if (cdnConfig != null)
            {
                CdnConfigUpdated?.Invoke(this, cdnConfig);
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Failed to fetch CDN config (will use fallbacks)");
        }
    }

    /// <summary>
    /// Every check that can reject the update (running game, disk space, download, archive
    /// checksum, extracted-file checksums) runs before BackupCurrentInstallationAsync, so a
    /// rejection returns while the current install is untouched. From the backup step on, the
    /// install folder has been moved into the backups directory. A later failure leaves it there,
    /// where RollbackAsync can move it back.
    /// </summary>
    public async Task<UpdateResult> PerformUpdateAsync(
        UpdateDecision decision,
        IProgress<UpdateProgress>? progress = null,
        CancellationToken ct = default)
    {
        // Rejected before the token source is replaced, so the target of Cancel stays as it was
        // for any earlier run.
        if (!decision.UpdateAvailable || string.IsNullOrEmpty(decision.DownloadUrl))
        {
            return UpdateResult.Failed("No update available or download URL missing");
        }

        // Because the source is linked, both the caller's token and Cancel() stop this run. Each
        // call disposes the previous source, without cancelling it, and replaces it.
        _cts?.Dispose();
        _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var token = _cts.Token;

        try
        {
            var config = await _configService.LoadAsync(token);
            var downloadsDir = _configService.GetDownloadsDirectory();
            var stagingDir = _configService.GetStagingDirectory();

            // A missing build number becomes 0, so target 1.4.0 with no build gives the suffix
            // 1.4.0-b0; WriteVersionFileAsync later writes the same 0 through GetValueOrDefault.
            // The suffix names both the archive and the extraction folder, so both belong to one
            // version.
            var versionWithBuild = $"{decision.TargetVersion}-b{decision.TargetBuild ?? 0}";
            var zipPath = Path.Combine(downloadsDir, $"LorvoTix-{versionWithBuild}.zip");

            SetStage(UpdateStage.CheckingForUpdates, "Checking for running processes...");
            // Checked before anything is downloaded, so a game running from the install folder
            // rejects the update at once, and the process names appear in the error.
            var runningProcesses = _processService.GetRunningGameProcessesInDirectory(config.InstallPath);
            if (runningProcesses.Count > 0)
            {
                var processNames = string.Join(", ", runningProcesses);
                _logger.LogError("Cannot apply update while game is running: {Processes}", processNames);
                SetStage(UpdateStage.Failed, "Game is running");
                return UpdateResult.Failed($"Please close LorvoTix before updating (running: {processNames})");
            }

            SetStage(UpdateStage.CheckingForUpdates, "Checking disk space...");

            ReportProgress(UpdateStage.CheckingForUpdates, 0, "Checking available disk space...");

            // The uncompressed size comes from the file manifest's TotalSizeBytes when a manifest
            // URL exists and the manifest loads. A null manifest leaves the size at 0, so the
            // estimate below applies.
            long uncompressedSize = 0;
            if (!string.IsNullOrEmpty(decision.FileManifestUrl))
            {
                var fileManifest = await _manifestService.FetchFileManifestAsync(decision.FileManifestUrl, token);
                if (fileManifest != null)
                {
                    uncompressedSize = fileManifest.TotalSizeBytes;
                    _logger.LogDebug("File manifest reports total size: {Size} bytes", uncompressedSize);
                }
            }

            // Without a manifest size, the unpacked size is guessed as three times the archive
            // size; for example, a 200,000,000-byte ZIP gives an estimate of 600,000,000 bytes. If
            // the ZIP size is also unknown, 0 is passed for both sizes.
            if (uncompressedSize == 0 && decision.ZipSizeBytes.HasValue && decision.ZipSizeBytes > 0)
            {
                uncompressedSize = decision.ZipSizeBytes.Value * 3;
                _logger.LogDebug("Estimating uncompressed size as 3x ZIP size: {Size} bytes", uncompressedSize);
            }

            var diskSpaceResult = _diskSpaceService.ValidateSpace(
                config.InstallPath,
                decision.ZipSizeBytes ?? 0,
                uncompressedSize);

            if (!diskSpaceResult.HasSufficientSpace)
            {
                SetStage(UpdateStage.Failed, "Insufficient disk space");
                return UpdateResult.Failed(diskSpaceResult.ErrorMessage ?? "Insufficient disk space for update");
            }

            _logger.LogInformation(
                "Disk space check passed: {Available} available, {Required} required",
                _diskSpaceService.FormatBytes(diskSpaceResult.AvailableBytes),
                _diskSpaceService.FormatBytes(diskSpaceResult.RequiredBytes));

            SetStage(UpdateStage.Downloading, "Downloading update...");

            // Each DownloadProgress update is sent again as an UpdateProgress carrying the
            // download's own percent and text, with the DownloadProgress object attached for
            // listeners that need its details.
            var downloadProgress = new Progress<DownloadProgress>(p =>
            {
                ReportProgress(UpdateStage.Downloading, p.Percent, p.FormattedProgress, p);
            });

            // An unknown ZIP size is passed as -1. Because zipPath depends only on version and
            // build, repeated attempts for the same target use the same file path.
            var downloadResult = await _downloadService.DownloadWithResumeAsync(
                decision.DownloadUrl,
                zipPath,
                decision.ZipSizeBytes ?? -1,
                downloadProgress,
                token);

            if (!downloadResult.Success)
            {
                // DownloadService reports a cancel as a failed result; it is a cancellation here.
                token.ThrowIfCancellationRequested();
                SetStage(UpdateStage.Failed, "Download failed");
                return UpdateResult.Failed(downloadResult.Error ?? "Download failed");
            }

            // The archive checksum is verified only when the decision carries one; without it the
            // archive goes straight to extraction.
            if (!string.IsNullOrEmpty(decision.ZipChecksum))
            {
                SetStage(UpdateStage.VerifyingZip, "Verifying download...");
                ReportProgress(UpdateStage.VerifyingZip, 0, "Verifying ZIP checksum...");

                var zipValid = await _checksumService.VerifyFileHashAsync(
                    zipPath, decision.ZipChecksum, token);

                if (!zipValid)
                {
                    // The mismatched archive is deleted before returning, so zipPath no longer
                    // holds it when a later attempt for this version starts.
                    File.Delete(zipPath);
                    SetStage(UpdateStage.Failed, "Checksum verification failed");
                    return UpdateResult.Failed("Downloaded file checksum mismatch");
                }
            }

            SetStage(UpdateStage.Extracting, "Extracting update...");
            var extractPath = Path.Combine(stagingDir, $"LorvoTix-{versionWithBuild}");

            // ExtractToDirectory without the overwrite flag throws when a target file already
            // exists, so a folder left by an interrupted run is removed first.
            if (Directory.Exists(extractPath))
            {
                Directory.Delete(extractPath, recursive: true);
            }

            ReportProgress(UpdateStage.Extracting, 0, "Extracting files...");

            // Extraction runs on a pool thread. The token only prevents the task from starting,
            // because ExtractToDirectory takes no token and runs to the end once it has begun.
            await Task.Run(() =>
            {
                ZipFile.ExtractToDirectory(zipPath, extractPath);
            }, token);

            ReportProgress(UpdateStage.Extracting, 100, "Extraction complete");

            // Per-file verification checks the staging copy before anything in the install folder
            // changes. On failure the extracted folder is deleted, but the downloaded ZIP is kept.
            if (!string.IsNullOrEmpty(decision.FileManifestUrl))
            {
                SetStage(UpdateStage.VerifyingFiles, "Verifying files...");
                var verifyResult = await VerifyDirectoryAsync(extractPath, decision.FileManifestUrl, progress, token);

                if (!verifyResult.AllValid)
                {
                    Directory.Delete(extractPath, recursive: true);
                    SetStage(UpdateStage.Failed, "File verification failed");
                    return UpdateResult.Failed($"File verification failed: {verifyResult.Error}");
                }
            }

            // The backup moves the whole install folder rather than copying it, which leaves
            // config.InstallPath absent. ApplyUpdateAsync relies on this and refuses a destination
            // that still holds files.
            SetStage(UpdateStage.BackingUp, "Backing up current version...");
            await BackupCurrentInstallationAsync(config.InstallPath, config.MaxBackups, token);

            SetStage(UpdateStage.Applying, "Applying update...");
            await ApplyUpdateAsync(extractPath, config.InstallPath, token);

            // Written after the move, into the new files, so version.json names the target
            // version. The current-install check in RollbackAsync and the version.json check in
            // MoveDirectoryCrossVolumeAsync both look for this file.
            await WriteVersionFileAsync(config.InstallPath, decision.TargetVersion, decision.TargetBuild.GetValueOrDefault());

            // Host-entry setup fails the update only on cancellation; ConfigureHostsAsync reports
            // every other outcome itself.
            await ConfigureHostsAsync(token);

            SetStage(UpdateStage.CleaningUp, "Cleaning up...");

            // Cleanup failures after the new version is in place are only logged, so a locked ZIP
            // or folder does not turn a finished update into a failure. Each delete is tried up to
            // three times, 500 ms apart.
            if (File.Exists(zipPath))
            {
                try
                {
                    await RetryFileOperationAsync(() =>
                    {
                        File.Delete(zipPath);
                        return Task.CompletedTask;
                    }, $"Delete ZIP file {zipPath}", maxAttempts: 3, delayMs: 500, token);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to delete ZIP file after retries (non-fatal): {Path}", zipPath);
                }
            }

            // ApplyUpdateAsync has normally moved this folder into the install path already, so
            // this check usually finds nothing; it removes whatever remains.
            if (Directory.Exists(extractPath))
            {
                try
                {
                    await RetryFileOperationAsync(() =>
                    {
                        Directory.Delete(extractPath, recursive: true);
                        return Task.CompletedTask;
                    }, $"Delete extraction directory {extractPath}", maxAttempts: 3, delayMs: 500, token);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to delete extraction directory after retries (non-fatal): {Path}", extractPath);
                }
            }

            SetStage(UpdateStage.Complete, "Update complete!");
            return UpdateResult.Succeeded(decision.TargetVersion);
        }
        catch (OperationCanceledException)
        {
            SetStage(UpdateStage.Cancelled, "Update cancelled");
            return UpdateResult.Cancelled();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error performing update");
            SetStage(UpdateStage.Failed, $"Update failed: {ex.Message}");
            return UpdateResult.Failed(ex.Message);
        }
    }

    /// <summary>
    /// Returns a pending update only when the JSON file exists, deserializes with a non-empty
    /// StagingPath, that path resolves inside the staging directory, and the folder exists. Every
    /// rejected case deletes the pending file so it is not examined again. A read or parse error
    /// returns null and leaves the file in place.
    /// </summary>
    public async Task<PendingUpdate?> CheckPendingUpdateAsync()
    {
        var pendingPath = _configService.GetPendingUpdateFilePath();

        if (!File.Exists(pendingPath))
        {
            return null;
        }

        try
        {
            var json = await File.ReadAllTextAsync(pendingPath);
            var pending = JsonSerializer.Deserialize<PendingUpdate>(json);

            if (pending == null || string.IsNullOrEmpty(pending.StagingPath))
            {
                File.Delete(pendingPath);
                return null;
            }

            var stagingDir = _configService.GetStagingDirectory();
            // A trailing separator is added before the prefix test so that a sibling with a longer
            // name does not pass: with staging at C:\L\staging the prefix is C:\L\staging\, which
            // C:\L\staging2\x does not start with. GetFullPath also resolves '..' segments in the
            // stored path before the comparison.
            var normalizedStagingDir = Path.GetFullPath(stagingDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;

            if (!Path.GetFullPath(pending.StagingPath).StartsWith(normalizedStagingDir, StringComparison.OrdinalIgnoreCase))
            {
                _logger.LogError(
                    "SECURITY: Pending update StagingPath is outside allowed directory. Expected under {Expected}, got {Actual}. Ignoring potentially malicious pending-update.json",
                    stagingDir, pending.StagingPath);
                File.Delete(pendingPath);
                return null;
            }

            if (!Directory.Exists(pending.StagingPath))
            {
                _logger.LogWarning("Pending update staging path no longer exists: {Path}", pending.StagingPath);
                File.Delete(pendingPath);
                return null;
            }

            _logger.LogInformation("Found pending update: {Version} at {Path}", pending.Version, pending.StagingPath);
            return pending;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to read pending update file");
            return null;
        }
    }

    /// <summary>
    /// Applies a folder prepared earlier, as returned by CheckPendingUpdateAsync, with the same
    /// backup, move, version-file and hosts steps as PerformUpdateAsync but with no download.
    /// Verification runs first, so mismatched staged files fail the call before the install is
    /// touched, and the staging folder is kept in that case.
    /// </summary>
    public async Task<UpdateResult> ApplyStagedUpdateAsync(
        PendingUpdate pending,
        IProgress<UpdateProgress>? progress = null,
        CancellationToken ct = default)
    {
        _cts?.Dispose();
        _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var token = _cts.Token;

        try
        {
            var config = await _configService.LoadAsync(token);

            if (!string.IsNullOrEmpty(pending.ManifestUrl))
            {
                SetStage(UpdateStage.VerifyingFiles, "Verifying staged files...");
                var verifyResult = await VerifyDirectoryAsync(pending.StagingPath, pending.ManifestUrl, progress, token);

                if (!verifyResult.AllValid)
                {
                    SetStage(UpdateStage.Failed, "Staged file verification failed");
                    return UpdateResult.Failed("Staged files verification failed");
                }
            }

            // Here the running-game check comes after verification, unlike in PerformUpdateAsync,
            // but it still runs before the backup moves anything.
            SetStage(UpdateStage.Applying, "Checking for running processes...");
            var runningProcesses = _processService.GetRunningGameProcessesInDirectory(config.InstallPath);
            if (runningProcesses.Count > 0)
            {
                var processNames = string.Join(", ", runningProcesses);
                _logger.LogError("Cannot apply staged update while game is running: {Processes}", processNames);
                SetStage(UpdateStage.Failed, "Game is running");
                return UpdateResult.Failed($"Please close LorvoTix before updating (running: {processNames})");
            }

            SetStage(UpdateStage.BackingUp, "Backing up current version...");
            await BackupCurrentInstallationAsync(config.InstallPath, config.MaxBackups, token);

            SetStage(UpdateStage.Applying, "Applying staged update...");
            await ApplyUpdateAsync(pending.StagingPath, config.InstallPath, token);

            await WriteVersionFileAsync(config.InstallPath, pending.Version, pending.Build);

            await ConfigureHostsAsync(token);

            SetStage(UpdateStage.CleaningUp, "Cleaning up...");

            // The pending file is removed only after the swap has succeeded. Any failure returns
            // through the catch blocks first, which leaves the file for the next
            // CheckPendingUpdateAsync call.
            var pendingPath = _configService.GetPendingUpdateFilePath();
            if (File.Exists(pendingPath))
            {
                try
                {
                    await RetryFileOperationAsync(() =>
                    {
                        File.Delete(pendingPath);
                        return Task.CompletedTask;
                    }, $"Delete pending update file {pendingPath}", maxAttempts: 3, delayMs: 500, token);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to delete pending update file after retries (non-fatal): {Path}", pendingPath);
                }
            }

            if (Directory.Exists(pending.StagingPath))
            {
                try
                {
                    await RetryFileOperationAsync(() =>
                    {
                        Directory.Delete(pending.StagingPath, recursive: true);
                        return Task.CompletedTask;
                    }, $"Delete staging directory {pending.StagingPath}", maxAttempts: 3, delayMs: 500, token);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to delete staging directory after retries (non-fatal): {Path}", pending.StagingPath);
                }
            }

            SetStage(UpdateStage.Complete, "Update complete!");
            return UpdateResult.Succeeded(pending.Version);
        }
        catch (OperationCanceledException)
        {
            SetStage(UpdateStage.Cancelled, "Update cancelled");
            return UpdateResult.Cancelled();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error applying staged update");
            SetStage(UpdateStage.Failed, $"Failed: {ex.Message}");
            return UpdateResult.Failed(ex.Message);
        }
    }

    /// <summary>
    /// Delegates to PerformUpdateAsync, so the files go to the configured InstallPath that it
    /// loads; installPath is only copied into the returned result.
    /// </summary>
    public async Task<InstallResult> InstallGameAsync(
        UpdateDecision decision,
        string installPath,
        IProgress<UpdateProgress>? progress = null,
        CancellationToken ct = default)
    {
        var result = await PerformUpdateAsync(decision, progress, ct);

        if (result.Success)
        {
            return InstallResult.Succeeded(result.NewVersion!, installPath);
        }

        return InstallResult.Failed(result.Error ?? "Installation failed");
    }

    /// <summary>
    /// Restores the newest backup folder, chosen by creation time, into the configured install
    /// path. The current install is first moved aside to a sibling folder with a UTC timestamp
    /// suffix, so it can be moved back if placing the backup fails; on success the moved-aside
    /// folder is deleted. The backup is moved rather than copied, so it leaves the backups folder.
    /// Every failure is logged and reported as false.
    /// </summary>
    public async Task<bool> RollbackAsync()
    {
        try
        {
            var config = await _configService.LoadAsync();
            var backupsDir = _configService.GetBackupsDirectory();

            if (!Directory.Exists(backupsDir))
            {
                _logger.LogWarning("No backups directory found");
                return false;
            }

            // Sorted newest first by creation time; the first entry is the one restored.
            var backups = Directory.GetDirectories(backupsDir)
                .OrderByDescending(d => Directory.GetCreationTime(d))
                .ToList();

            if (backups.Count == 0)
            {
                _logger.LogWarning("No backups available for rollback");
                return false;
            }

            var latestBackup = backups[0];
            _logger.LogInformation("Rolling back to backup: {Path}", latestBackup);

            string? movedAsidePath = null;

            // An existing folder without version.json is left alone and the rollback is refused.
            // When the install folder is missing, this step is skipped and the backup is moved
            // straight in.
            if (Directory.Exists(config.InstallPath))
            {
                var versionFile = Path.Combine(config.InstallPath, "version.json");
                if (!File.Exists(versionFile))
                {
                    _logger.LogError("Cannot rollback: current install path {Path} does not appear to be a LorvoTix installation", config.InstallPath);
                    return false;
                }

                // The moved-aside folder is a sibling of the install folder, so it passes the
                // nesting check in MoveDirectoryAsync. The timestamp keeps the names of rollbacks
                // started in different seconds distinct.
                movedAsidePath = config.InstallPath + $".rollback-{DateTime.UtcNow:yyyyMMddHHmmss}";
                _logger.LogInformation("Moving current installation aside to {Path}", movedAsidePath);

                await MoveDirectoryAsync(config.InstallPath, movedAsidePath);
            }

            try
            {
                await MoveDirectoryAsync(latestBackup, config.InstallPath);

                if (movedAsidePath != null && Directory.Exists(movedAsidePath))
                {
                    _logger.LogInformation("Cleaning up old installation at {Path}", movedAsidePath);
                    Directory.Delete(movedAsidePath, recursive: true);
                }

                _logger.LogInformation("Rollback complete");
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Rollback failed, attempting to restore original installation");

                // The original is restored only if the install path is still free. If part of the
                // backup already sits there, the moved-aside folder stays where the earlier log
                // line recorded it. The exception is then rethrown to the outer handler, which
                // returns false.
                if (movedAsidePath != null && Directory.Exists(movedAsidePath) && !Directory.Exists(config.InstallPath))
                {
                    await MoveDirectoryAsync(movedAsidePath, config.InstallPath);
                    _logger.LogInformation("Restored original installation");
                }

                throw;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Rollback failed");
            return false;
        }
    }

    /// <summary>
    /// Cancels the linked source of the latest PerformUpdateAsync or ApplyStagedUpdateAsync call.
    /// Before any such call _cts is null and nothing happens. Each run creates its own source, so
    /// cancelling one that has already ended does not affect later runs.
    /// </summary>
    public void Cancel()
    {
        _cts?.Cancel();
    }

    /// <summary>
    /// Checks an existing folder against a file manifest without changing any files. The only
    /// difference from VerifyDirectoryAsync is that it sets the VerifyingFiles stage first.
    /// </summary>
    public async Task<VerificationResult> VerifyInstallationAsync(
        string installPath,
        string fileManifestUrl,
        IProgress<UpdateProgress>? progress = null,
        CancellationToken ct = default)
    {
        SetStage(UpdateStage.VerifyingFiles, "Verifying installation...");
        return await VerifyDirectoryAsync(installPath, fileManifestUrl, progress, ct);
    }

    /// <summary>
    /// Fetches the file manifest and checks every entry. A file absent on disk goes to
    /// missingFiles, a file whose checksum differs goes to invalidFiles, and a present file without
    /// a checksum counts as valid. Entries that fail the path checks are skipped and not reported.
    /// A manifest that cannot be fetched gives a failure, and an empty file list gives success with
    /// 0 files.
    /// </summary>
    private async Task<VerificationResult> VerifyDirectoryAsync(
        string directory,
        string fileManifestUrl,
        IProgress<UpdateProgress>? progress,
        CancellationToken ct)
    {
        var fileManifest = await _manifestService.FetchFileManifestAsync(fileManifestUrl, ct);

        if (fileManifest == null)
        {
            return VerificationResult.Failed("Could not fetch file manifest");
        }

        var invalidFiles = new List<string>();
        var missingFiles = new List<string>();
        var total = fileManifest.Files.Count;
        var checkedCount = 0;

        // The trailing separator makes the later prefix test exact: C:\G\stage\ matches files
        // inside the folder but not a sibling such as C:\G\stage2.
        var normalizedDirectory = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;

        foreach (var file in fileManifest.Files)
        {
            ct.ThrowIfCancellationRequested();

            // Entries that are blank, absolute, or contain two consecutive dots anywhere are
            // skipped before any path is built from them; a name such as 'v1..2.dat' is skipped
            // too.
            if (string.IsNullOrWhiteSpace(file.Path) ||
                file.Path.Contains("..") ||
                Path.IsPathRooted(file.Path))
            {
                _logger.LogWarning("Skipping suspicious manifest entry during verification: {Path}", file.Path);
                continue;
            }

            // Manifest paths use forward slashes and are converted to the local separator.
            // GetFullPath then resolves the combined path, so the prefix test below sees the final
            // location.
            var localPath = Path.GetFullPath(Path.Combine(directory, file.Path.Replace('/', Path.DirectorySeparatorChar)));

            if (!localPath.StartsWith(normalizedDirectory, StringComparison.OrdinalIgnoreCase))
            {
                _logger.LogWarning("Skipping manifest entry that escapes directory during verification: {Path}", file.Path);
                continue;
            }

            if (!File.Exists(localPath))
            {
                missingFiles.Add(file.Path);
            }
            else if (!string.IsNullOrEmpty(file.Checksum))
            {
                var valid = await _checksumService.VerifyFileHashAsync(localPath, file.Checksum, ct);
                if (!valid)
                {
                    invalidFiles.Add(file.Path);
                }
            }

            checkedCount++;
            // The percent is computed only inside the loop, where total is at least 1, so there is
            // no division by zero; for example, 25 of 200 entries gives 12.5.
            ReportProgress(
                UpdateStage.VerifyingFiles,
                (double)checkedCount / total * 100,
                $"Verified {checkedCount}/{total} files",
                filesVerified: checkedCount,
                totalFiles: total);
        }

        if (invalidFiles.Count == 0 && missingFiles.Count == 0)
        {
            return VerificationResult.Success(total);
        }

        return new VerificationResult
        {
            AllValid = false,
            InvalidFiles = invalidFiles,
            MissingFiles = missingFiles,
            TotalFilesChecked = total,
            Error = $"{invalidFiles.Count} invalid, {missingFiles.Count} missing files"
        };
    }

    /// <summary>
    /// Moves the whole install folder into the backups directory under a name built from the
    /// installed version and a UTC timestamp, with 'unknown' as the version when none is found. It
    /// then deletes the oldest backups until at most maxBackups remain. When the install folder is
    /// missing, nothing is backed up or pruned.
    /// </summary>
    private async Task BackupCurrentInstallationAsync(
        string installPath,
        int maxBackups,
        CancellationToken ct)
    {
        if (!Directory.Exists(installPath))
        {
            return;
        }

        // Runs before the backups directory is created or the version read, so a rejected install
        // path stops the run with nothing changed.
        ValidatePathSafety(installPath, nameof(installPath));

        var backupsDir = _configService.GetBackupsDirectory();

        if (!Directory.Exists(backupsDir))
        {
            Directory.CreateDirectory(backupsDir);
        }

        var (installedVersion, _) = await _manifestService.GetInstalledVersionAsync(installPath);

        var backupName = $"backup-{installedVersion ?? "unknown"}-{DateTime.UtcNow:yyyyMMdd-HHmmss}";
        var backupPath = Path.Combine(backupsDir, backupName);

        _logger.LogInformation("Backing up {Source} to {Dest}", installPath, backupPath);

        await MoveDirectoryAsync(installPath, backupPath, ct);

        // Sorted newest first by creation time, so the last entry is the oldest. With 5 backups
        // and maxBackups 3, the loop deletes the last entry twice and stops at 3.
        var backups = Directory.GetDirectories(backupsDir)
            .OrderByDescending(d => Directory.GetCreationTime(d))
            .ToList();

        while (backups.Count > maxBackups)
        {
            var oldest = backups[^1];
            _logger.LogInformation("Removing old backup: {Path}", oldest);

            ValidatePathSafety(oldest, "backup path");

            var fullBackupPath = Path.GetFullPath(oldest);
            var fullBackupsDir = Path.GetFullPath(backupsDir);

            // Each deletion target must resolve strictly inside the backups directory. Anything
            // else throws, which ends pruning, and the exception propagates out of the backup
            // step.
            if (!fullBackupPath.StartsWith(fullBackupsDir + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                _logger.LogError("Backup path is outside backups directory. Path: {Path}, Expected parent: {Parent}",
                    fullBackupPath, fullBackupsDir);
                throw new InvalidOperationException($"Backup path is outside expected directory: {fullBackupPath}");
            }

            Directory.Delete(oldest, recursive: true);
            backups.RemoveAt(backups.Count - 1);
        }
    }

    /// <summary>
    /// Moves the verified source folder into destPath, which at this point must be absent or empty
    /// because the backup step has moved the old install away. An empty leftover folder is removed
    /// so the move can create it; a folder that still holds entries makes the method throw instead
    /// of deleting anything.
    /// </summary>
    private async Task ApplyUpdateAsync(string sourcePath, string destPath, CancellationToken ct)
    {
        _logger.LogInformation("Applying update from {Source} to {Dest}", sourcePath, destPath);

        var parentDir = Path.GetDirectoryName(destPath);
        if (!string.IsNullOrEmpty(parentDir) && !Directory.Exists(parentDir))
        {
            Directory.CreateDirectory(parentDir);
        }

        if (Directory.Exists(destPath))
        {
            var isEmpty = !Directory.EnumerateFileSystemEntries(destPath).Any();

            if (isEmpty)
            {
                _logger.LogDebug("Destination {Path} exists but is empty, removing", destPath);
                // A non-recursive delete throws if anything has appeared in the folder since the
                // emptiness check, so such entries are never removed.
                Directory.Delete(destPath, recursive: false);
            }
            else
            {
                var fileCount = Directory.GetFiles(destPath, "*", SearchOption.AllDirectories).Length;
                _logger.LogError("Destination {Path} exists with {FileCount} files after backup. Cannot safely apply update - refusing to delete potentially user files.",
                    destPath, fileCount);
                throw new InvalidOperationException(
                    $"Install directory still contains {fileCount} files after backup. " +
                    "Please manually remove the directory or contact support.");
            }
        }

        await MoveDirectoryAsync(sourcePath, destPath, ct);
    }

    /// <summary>
    /// The anonymous type's members serialize as 'version' and 'build', the two properties the
    /// version.json check in MoveDirectoryCrossVolumeAsync requires. An existing file is
    /// overwritten.
    /// </summary>
    private async Task WriteVersionFileAsync(string installPath, string version, int build)
    {
        var versionFile = Path.Combine(installPath, "version.json");

        var versionInfo = new { version, build };
        var json = JsonSerializer.Serialize(versionInfo, new JsonSerializerOptions
        {
            WriteIndented = true
        });

        await File.WriteAllTextAsync(versionFile, json);
        _logger.LogInformation("Wrote version file: {Version} build {Build}", version, build);
    }

    /// <summary>
    /// Every stage change also sends a progress event at 0 percent, so listeners see the new
    /// stage's message even for stages that never report progress of their own.
    /// </summary>
    private void SetStage(UpdateStage stage, string message)
    {
        _currentStage = stage;
        _logger.LogInformation("[{Stage}] {Message}", stage, message);
        ReportProgress(stage, 0, message);
    }

    /// <summary>
    /// Raises ProgressChanged synchronously on the calling thread. With ?.Invoke, the
    /// UpdateProgress argument is not even built when no one has subscribed.
    /// </summary>
    private void ReportProgress(
        UpdateStage stage,
        double percent,
        string message,
        DownloadProgress? downloadProgress = null,
        int? filesVerified = null,
        int? totalFiles = null)
    {
        ProgressChanged?.Invoke(this, new UpdateProgress
        {
            Stage = stage,
            OverallPercent = percent,
            Message = message,
            DownloadProgress = downloadProgress,
            FilesVerified = filesVerified,
            TotalFiles = totalFiles
        });
    }

    /// <summary>
    /// Collects host entries from the cached CDN config, or from the cached manifest as a fallback,
    /// and applies them through IHostsService. Every failure except cancellation is logged and
    /// reported as a finished, non-critical step, so the update still completes. The opId ties
    /// together the log lines of one run.
    /// </summary>
    private async Task ConfigureHostsAsync(CancellationToken ct)
    {
        var opId = Guid.NewGuid().ToString("N");
        try
        {
            _logger.LogInformation("Hosts configure start. opId={OpId}", opId);

            var hostEntries = await GetHostEntriesWithFallbackAsync(opId);

            // With no entries the stage stays unchanged, so ConfiguringHosts is reported only when
            // something will be applied.
            if (hostEntries.Count == 0)
            {
                _logger.LogInformation("No host entries configured, skipping hosts file modification. opId={OpId}", opId);
                return;
            }

            SetStage(UpdateStage.ConfiguringHosts, "Configuring network...");

            var result = await _hostsService.ApplyHostEntriesAsync(hostEntries, ct);

            if (result.Success)
            {
                _logger.LogInformation("Hosts file configured successfully. opId={OpId}", opId);
                ReportProgress(UpdateStage.ConfiguringHosts, 100, "Network configured successfully");
            }
            else
            {
                // The three failure kinds differ only in log text and message; each one ends at
                // 100 percent.
                if (result.BlockedBySecuritySoftware)
                {
                    _logger.LogWarning("Security software is blocking hosts file modifications. User may need to add an exclusion for the launcher. opId={OpId}", opId);
                    ReportProgress(UpdateStage.ConfiguringHosts, 100, "Network configuration blocked by security software");
                }
                else if (result.RequiresElevation)
                {
                    _logger.LogWarning("Hosts file modification requires administrator privileges. The game may require manual hosts file configuration or running the launcher as administrator. opId={OpId}", opId);
                    ReportProgress(UpdateStage.ConfiguringHosts, 100, "Network configuration skipped (admin required)");
                }
                else
                {
                    _logger.LogWarning("Failed to configure hosts file: {Error}. opId={OpId}", result.Error, opId);
                    ReportProgress(UpdateStage.ConfiguringHosts, 100, "Network configuration failed (non-critical)");
                }
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error configuring hosts file (non-fatal). opId={OpId}", opId);
            ReportProgress(UpdateStage.ConfiguringHosts, 100, "Network configuration failed (non-critical)");
        }
    }

    /// <summary>
    /// Reads only cached sources. Entries from the cached CDN config take precedence; when it
    /// yields none, the cached release manifest is tried, and otherwise an empty list is returned.
    /// The two sources are never merged.
    /// </summary>
    private async Task<List<HostEntry>> GetHostEntriesWithFallbackAsync(string opId)
    {
        var cachedConfig = await _cdnConfigService.GetCachedConfigAsync();
        var hostEntries = _hostsService.GetHostEntriesFromConfig(cachedConfig);

        if (hostEntries.Count > 0)
        {
            _logger.LogInformation("Using {Count} host entries from CDN config. opId={OpId}", hostEntries.Count, opId);
            return hostEntries;
        }

        var manifest = await _manifestService.GetCachedManifestAsync();
        if (manifest != null)
        {
            hostEntries = _hostsService.GetHostEntriesFromManifest(manifest);
            if (hostEntries.Count > 0)
            {
                _logger.LogInformation("Using {Count} host entries from manifest (fallback). opId={OpId}", hostEntries.Count, opId);
                return hostEntries;
            }
        }

        _logger.LogDebug("No host entries found in CDN config or manifest. opId={OpId}", opId);
        return new List<HostEntry>();
    }

    /// <summary>
    /// Applies host entries outside an update. Without a manifest argument it first tries to
    /// refresh the CDN config so the cache read below is current, and a failed fetch is ignored.
    /// Finding no entries counts as success. It runs with CancellationToken.None, so Cancel does
    /// not stop it, and any exception becomes a failed HostsResult.
    /// </summary>
    public async Task<HostsResult> EnsureHostsConfiguredAsync(ReleaseManifest? manifest = null)
    {
        var opId = Guid.NewGuid().ToString("N");
        try
        {
            if (manifest == null)
            {
                var config = await _configService.LoadAsync();
                try
                {
                    await _cdnConfigService.FetchConfigAsync(config.ConfigUrl);
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, "Failed to fetch CDN config during EnsureHostsConfiguredAsync (will use cache/fallbacks)");
                }
            }

            var hostEntries = await GetHostEntriesWithFallbackAsync(opId);

            if (hostEntries.Count == 0)
            {
                _logger.LogInformation("Ensure hosts config skipped: no entries found. opId={OpId}", opId);
                return HostsResult.Succeeded();
            }

            _logger.LogInformation("Ensure hosts config start. entries={Count}, opId={OpId}", hostEntries.Count, opId);
            var result = await _hostsService.ApplyHostEntriesAsync(hostEntries, CancellationToken.None);
            _logger.LogInformation(
                "Ensure hosts config result: success={Success}, requiresElevation={RequiresElevation}, error={Error}, opId={OpId}",
                result.Success, result.RequiresElevation, result.Error ?? "none", opId);
            return result;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error ensuring hosts configuration. opId={OpId}", opId);
            return HostsResult.Failed(ex.Message);
        }
    }

    /// <summary>
    /// Throws InvalidOperationException for paths that a move or delete will not touch: network
    /// paths, drive roots, relative paths, several well-known system and user folders, and anything
    /// with fewer than three segments. Protected folders are matched by exact equality only, so a
    /// folder below one of them is judged by the segment rule alone.
    /// </summary>
    private void ValidatePathSafety(string path, string paramName)
    {
        if (path.StartsWith(@"\\", StringComparison.Ordinal) || path.StartsWith("//", StringComparison.Ordinal))
        {
            throw new InvalidOperationException($"Network paths (UNC) are not supported for {paramName}: {path}");
        }

        // A relative path has an empty root and is refused here. So is the root written without
        // its trailing separator, for example 'C:' for root 'C:\'.
        var root = Path.GetPathRoot(path);
        if (string.IsNullOrEmpty(root) || path.Equals(root.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException($"Refusing to operate on drive root: {path}");
        }

        var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var documentsPath = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        var musicPath = Environment.GetFolderPath(Environment.SpecialFolder.MyMusic);
        var videosPath = Environment.GetFolderPath(Environment.SpecialFolder.MyVideos);
        var picturesPath = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
        var desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);

        // The parent of the user profile is resolved through '..' and GetFullPath, so the folder
        // holding all profiles is protected as well. Folders the platform does not define come
        // back as empty strings and are skipped in the loop.
        var protectedPaths = new[] {
            Environment.GetFolderPath(Environment.SpecialFolder.Windows),
            Environment.GetFolderPath(Environment.SpecialFolder.System),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            userProfile,
            Path.GetFullPath(Path.Combine(userProfile, "..")),
            desktopPath,
            documentsPath,
            musicPath,
            videosPath,
            picturesPath,
            documentsPath
        };

        foreach (var protectedPath in protectedPaths)
        {
            if (!string.IsNullOrEmpty(protectedPath))
            {
                // Only trailing separators on the protected entry are trimmed; the path argument
                // is compared as given, and MoveDirectoryAsync passes full paths here.
                var normalizedProtected = protectedPath.TrimEnd(Path.DirectorySeparatorChar);
                if (path.Equals(normalizedProtected, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException($"Refusing to operate on protected path: {path}");
                }
            }
        }

        // Both separators are split on and empty pieces dropped. C:\Games\Game gives C:, Games and
        // Game, exactly three, and is accepted, while C:\Games gives two and is refused.
        var segments = path.Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries);
        if (segments.Length < 3)
        {
            throw new InvalidOperationException($"Path must have at least 3 segments (drive + 2 folders): {path}");
        }
    }

    /// <summary>
    /// Every directory move goes through this method. It normalises both paths and refuses
    /// identical, nested or rejected paths and a missing source. It then renames in place when both
    /// paths share a root, and uses MoveDirectoryCrossVolumeAsync when the roots differ or the
    /// rename throws an IOException.
    /// </summary>
    private async Task MoveDirectoryAsync(string sourcePath, string destPath, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();

        if (string.IsNullOrWhiteSpace(sourcePath))
        {
            throw new ArgumentException("Source path cannot be null or empty.", nameof(sourcePath));
        }

        if (string.IsNullOrWhiteSpace(destPath))
        {
            throw new ArgumentException("Destination path cannot be null or empty.", nameof(destPath));
        }

        sourcePath = Path.GetFullPath(sourcePath);
        destPath = Path.GetFullPath(destPath);

        if (string.Equals(sourcePath, destPath, StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException($"Source and destination paths must be different. Both are: {sourcePath}");
        }

        // Appending the separator catches only true nesting: C:\G\a and C:\G\a\b are refused,
        // while C:\G\a and C:\G\ab are allowed.
        if (sourcePath.StartsWith(destPath + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ||
            destPath.StartsWith(sourcePath + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException($"Source and destination cannot be parent/child of each other. Source: {sourcePath}, Dest: {destPath}");
        }

        ValidatePathSafety(sourcePath, nameof(sourcePath));
        ValidatePathSafety(destPath, nameof(destPath));

        if (!Directory.Exists(sourcePath))
        {
            throw new InvalidOperationException($"Source directory does not exist: {sourcePath}");
        }

        // Roots are compared as text, for example C:\ against D:\. Directory.Move cannot move
        // between volumes, so differing roots go straight to copy and delete.
        var sourceRoot = Path.GetPathRoot(sourcePath);
        var destRoot = Path.GetPathRoot(destPath);
        var isSameVolume = string.Equals(sourceRoot, destRoot, StringComparison.OrdinalIgnoreCase);

        if (isSameVolume)
        {
            try
            {
                _logger.LogDebug("Moving directory (same volume): {Source} -> {Dest}", sourcePath, destPath);
                Directory.Move(sourcePath, destPath);
                return;
            }
            catch (IOException ioEx)
            {
                _logger.LogWarning(ioEx, "Fast move failed on same volume, falling back to copy+delete: {Source} -> {Dest}", sourcePath, destPath);
            }
        }
        else
        {
            _logger.LogInformation("Cross-volume move detected (source: {SourceRoot}, dest: {DestRoot}), using copy+delete: {Source} -> {Dest}", sourceRoot, destRoot, sourcePath, destPath);
        }

        await MoveDirectoryCrossVolumeAsync(sourcePath, destPath, ct);
    }

    /// <summary>
    /// Treats a folder as a game install only if its version.json parses as JSON with both
    /// 'version' and 'build' at the top level. A missing, unreadable or malformed file, or a root
    /// that is not an object (TryGetProperty then throws), gives false.
    /// </summary>
    private bool IsLorvoTixInstallation(string path)
    {
        var versionFile = Path.Combine(path, "version.json");
        if (!File.Exists(versionFile))
        {
            return false;
        }

        try
        {
            var json = File.ReadAllText(versionFile);
            using var doc = JsonDocument.Parse(json);
            return doc.RootElement.TryGetProperty("version", out _) &&
                   doc.RootElement.TryGetProperty("build", out _);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Copies the source tree to the destination, compares file count and total size with the
    /// source, and deletes the source only after both checks pass; on any failure it rethrows with
    /// the source left intact. An existing destination is deleted first only when it is empty or
    /// holds a valid version.json.
    /// </summary>
    private async Task MoveDirectoryCrossVolumeAsync(string sourcePath, string destPath, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();

        // A failed count leaves sourceFileCount at 0, which turns off the count comparison later;
        // a source that really has no files skips the comparison as well.
        long sourceFileCount = 0;
        try
        {
            sourceFileCount = CountFilesRecursive(sourcePath);
            _logger.LogDebug("Source directory contains {FileCount} files", sourceFileCount);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to count source files. Copy validation will be skipped - proceeding with caution.");
        }

        try
        {
            var parentDir = Path.GetDirectoryName(destPath);
            if (!string.IsNullOrEmpty(parentDir) && !Directory.Exists(parentDir))
            {
                Directory.CreateDirectory(parentDir);
            }

            // The existing destination must pass ValidatePathSafety, and then be empty or hold a
            // version.json with version and build, before the recursive delete below runs.
            if (Directory.Exists(destPath))
            {
                ValidatePathSafety(destPath, nameof(destPath));

                var existingFiles = Directory.GetFiles(destPath);
                var existingDirs = Directory.GetDirectories(destPath);

                var isEmpty = existingFiles.Length == 0 && existingDirs.Length == 0;
                var isOurInstall = IsLorvoTixInstallation(destPath);

                if (!isEmpty && !isOurInstall)
                {
                    throw new InvalidOperationException(
                        $"Destination directory exists but does not appear to be a LorvoTix installation: {destPath}. " +
                        "Refusing to delete to prevent data loss. Please remove the directory manually or choose a different install path.");
                }

                _logger.LogDebug("Removing existing destination: {Path} (empty={Empty}, ourInstall={OurInstall})", destPath, isEmpty, isOurInstall);
                Directory.Delete(destPath, recursive: true);
            }

            _logger.LogDebug("Starting recursive copy: {Source} -> {Dest}", sourcePath, destPath);
            await CopyDirectoryRecursiveAsync(sourcePath, destPath, ct);

            long destFileCount = 0;
            try
            {
                destFileCount = CountFilesRecursive(destPath);
                _logger.LogDebug("Destination directory contains {FileCount} files after copy", destFileCount);

                // For example, 1,204 files before and 1,203 after means a file did not arrive, so
                // the method throws before the source is touched. The catch below logs and
                // rethrows both this exception and any counting error.
                if (sourceFileCount > 0 && destFileCount != sourceFileCount)
                {
                    _logger.LogError(
                        "File count mismatch after copy: source had {SourceCount} files, destination has {DestCount}. Aborting deletion of source to prevent data loss.",
                        sourceFileCount, destFileCount);

                    throw new InvalidOperationException(
                        $"Copy validation failed: source had {sourceFileCount} files but destination has {destFileCount}. " +
                        "Source directory preserved. Manual intervention required.");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to validate copy completion. Source preserved to prevent data loss.");
                throw;
            }

            // Size is a second check after the count. A value of -1 from either side means the
            // size could not be computed; then only a warning is logged, and the source is still
            // deleted if the counts matched.
            var sourceSize = GetDirectorySizeRecursive(sourcePath);
            var destSize = GetDirectorySizeRecursive(destPath);

            if (sourceSize < 0 || destSize < 0)
            {
                _logger.LogWarning("Size validation skipped due to calculation failure: sourceSize={SourceSize}, destSize={DestSize}",
                    sourceSize, destSize);
            }
            else if (sourceSize != destSize)
            {
                _logger.LogError("Size mismatch after copy: source {SourceSize} bytes, destination {DestSize} bytes. Source preserved.", sourceSize, destSize);
                throw new InvalidOperationException($"Copy size validation failed: source {sourceSize} bytes vs destination {destSize} bytes.");
            }

            _logger.LogDebug("Copy validated, deleting source: {Source}", sourcePath);
            // Reached only after both checks, so the source goes only once the destination matches
            // by count and, when it could be measured, by size.
            Directory.Delete(sourcePath, recursive: true);
            _logger.LogInformation("Directory moved successfully via copy+delete: {Source} -> {Dest}", sourcePath, destPath);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Cross-volume move failed: {Source} -> {Dest}. Source directory preserved, destination may be partial.", sourcePath, destPath);
            throw;
        }
    }

    /// <summary>
    /// Runs operation until it succeeds, retrying only IOException and UnauthorizedAccessException
    /// with a fixed delay. The filters let the last attempt's exception escape unchanged: with
    /// maxAttempts 3, failures in attempts 1 and 2 are caught and followed by a 500 ms wait, and a
    /// failure in attempt 3 goes to the caller. Other exception types are never retried.
    /// </summary>
    private async Task RetryFileOperationAsync(Func<Task> operation, string operationDescription, int maxAttempts = 3, int delayMs = 500, CancellationToken ct = default)
    {
        for (int attempt = 1; attempt <= maxAttempts; attempt++)
        {
            try
            {
                await operation();
                return;
            }
            catch (IOException ioEx) when (attempt < maxAttempts)
            {
                _logger.LogWarning(ioEx, "Attempt {Attempt}/{Max} failed for {Operation}, retrying in {DelayMs}ms", attempt, maxAttempts, operationDescription, delayMs);
                // Cancelling during the wait throws a TaskCanceledException, which is an
                // OperationCanceledException, so callers treat it as cancellation.
                await Task.Delay(delayMs, ct);
            }
            catch (UnauthorizedAccessException uaEx) when (attempt < maxAttempts)
            {
                _logger.LogWarning(uaEx, "Attempt {Attempt}/{Max} failed for {Operation} (access denied), retrying in {DelayMs}ms", attempt, maxAttempts, operationDescription, delayMs);
                await Task.Delay(delayMs, ct);
            }
        }

        await operation();
    }

    /// <summary>
    /// Copies the files first, then recurses into each subfolder. Folders that are reparse points,
    /// such as symbolic links and junctions, are skipped with a warning, so the copy does not
    /// follow them. Errors are logged at each level and rethrown, so one failure aborts the whole
    /// copy.
    /// </summary>
    private async Task CopyDirectoryRecursiveAsync(string sourceDir, string destDir, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();

        try
        {
            if (!Directory.Exists(destDir))
            {
                Directory.CreateDirectory(destDir);
            }

            var sourceInfo = new DirectoryInfo(sourceDir);

            foreach (var file in sourceInfo.GetFiles())
            {
                ct.ThrowIfCancellationRequested();
                var destFile = Path.Combine(destDir, file.Name);

                try
                {
                    await RetryFileOperationAsync(() =>
                    {
                        // Overwrite is on, so files left by an earlier partial copy are replaced.
                        file.CopyTo(destFile, true);
                        return Task.CompletedTask;
                    }, $"Copy file {file.Name}", maxAttempts: 3, delayMs: 500, ct);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to copy file after retries: {Source} -> {Dest}", file.FullName, destFile);
                    throw;
                }
            }

            foreach (var subDir in sourceInfo.GetDirectories())
            {
                ct.ThrowIfCancellationRequested();

                if ((subDir.Attributes & FileAttributes.ReparsePoint) != 0)
                {
                    _logger.LogWarning("Skipping symbolic link or junction point: {Path}", subDir.FullName);
                    continue;
                }

                var destSubDir = Path.Combine(destDir, subDir.Name);
                await CopyDirectoryRecursiveAsync(subDir.FullName, destSubDir, ct);
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error during recursive copy: {Source} -> {Dest}", sourceDir, destDir);
            throw;
        }
    }

    /// <summary>
    /// Sums the length of every file under the folder. A file whose length cannot be read adds
    /// nothing. If enumeration itself fails, -1 is returned, which the caller reads as size
    /// unknown.
    /// </summary>
    private long GetDirectorySizeRecursive(string directory)
    {
        long size = 0;

        try
        {
            foreach (string file in Directory.EnumerateFiles(directory, "*", SearchOption.AllDirectories))
            {
                try
                {
                    size += new FileInfo(file).Length;
                }
                catch
                {
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Could not calculate directory size for: {Path}", directory);
            return -1;
        }

        return size;
    }

    /// <summary>
    /// Counts the files in this folder and adds the counts of its subfolders recursively. Any error
    /// is logged with the folder that failed and rethrown; MoveDirectoryCrossVolumeAsync decides
    /// whether that is fatal.
    /// </summary>
    private long CountFilesRecursive(string directory)
    {
        try
        {
            long count = 0;

            var dir = new DirectoryInfo(directory);
            count += dir.GetFiles().Length;

            foreach (var subDir in dir.GetDirectories())
            {
                count += CountFilesRecursive(subDir.FullName);
            }

            return count;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error counting files in directory: {Directory}", directory);
            throw;
        }
    }
}
