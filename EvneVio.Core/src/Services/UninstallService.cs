/*
 * Removes a game installation in phases. It first checks that the folder exists, is not protected
 * and holds version.json. It then builds a delete list from a downloaded file manifest (keeping
 * only entries inside the install folder) or from a full folder scan, deletes each file with
 * retries, and removes emptied folders deepest first. After that it sweeps leftover files,
 * optionally deletes backups and finally tries to strip hosts-file entries. Progress is reported
 * per phase and per file. Files that could not be deleted are collected and turn the result into a
 * failure, while cancellation gives a Cancelled result. Helpers also measure install size and test
 * for an install by its version.json.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using EvneVio.Core.Models;

namespace EvneVio.Core.Services;

/// <summary>
/// Service for uninstalling and cleaning up the game installation.
/// </summary>
public class UninstallService : IUninstallService
{
    private readonly ILogger<UninstallService> _logger;
    private readonly IConfigurationService _configService;
    private readonly IManifestService _manifestService;
    private readonly IInstallPathValidator _pathValidator;
    private readonly IHostsService _hostsService;

    private const int MaxRetryAttempts = 5;
    /// <summary>
    /// Attempt n (n of 1 or more) first waits RetryDelaysMs[n-1]. With five attempts, attempts 1 to
    /// 4 wait 200, 400, 800 and 1600 ms, so one file can spend about 3 s waiting before it is given
    /// up.
    /// </summary>
    private static readonly int[] RetryDelaysMs = { 200, 400, 800, 1600, 3200 };

    public UninstallService(
        ILogger<UninstallService> logger,
        IConfigurationService configService,
        IManifestService manifestService,
        IInstallPathValidator pathValidator,
        IHostsService hostsService)
    {
        _logger = logger;
        _configService = configService;
        _manifestService = manifestService;
        _pathValidator = pathValidator;
        _hostsService = hostsService;
    }

    /// <inheritdoc />
    public async Task<UninstallResult> UninstallAsync(
        string installPath,
        string? fileManifestUrl = null,
        bool deleteBackups = false,
        IProgress<UninstallProgress>? progress = null,
        CancellationToken ct = default)
    {
        // Three guards run before anything is deleted: the folder exists, it is not protected, and
        // version.json is present. Each one returns a failed result without touching files.
        if (!Directory.Exists(installPath))
        {
            _logger.LogWarning("Install path does not exist: {Path}", installPath);
            return UninstallResult.Failed("Installation directory not found");
        }

        // SECURITY: Validate path is not a protected system location
        if (_pathValidator.IsProtectedPath(installPath))
        {
            _logger.LogError("SECURITY: Refusing to uninstall protected path {Path}", installPath);
            return UninstallResult.Failed("Cannot uninstall from a protected system location.");
        }

        // SECURITY: Verify this is a LorvoTix installation by checking for version.json
        var versionFile = Path.Combine(installPath, "version.json");
        if (!File.Exists(versionFile))
        {
            _logger.LogError("SECURITY: Refusing to uninstall {Path} - missing version.json. Not a LorvoTix installation.", installPath);
            return UninstallResult.Failed("This directory does not appear to be a valid LorvoTix installation.");
        }

        _logger.LogInformation("Starting uninstall from {Path}", installPath);

        try
        {
            // Phase 1: Fetch file manifest
            progress?.Report(new UninstallProgress
            {
                Stage = UninstallStage.Scanning,
                Message = "Fetching file manifest..."
            });

            FileManifest? manifest = null;
            // A missing URL, or a manifest with no files, switches to the full-folder scan further
            // down.
            if (!string.IsNullOrEmpty(fileManifestUrl))
            {
                manifest = await _manifestService.FetchFileManifestAsync(fileManifestUrl, ct);
            }

            List<string> filesToDelete;
            long totalSize;

            if (manifest != null && manifest.Files.Count > 0)
            {
                _logger.LogInformation("Using manifest-based deletion with {FileCount} files", manifest.Files.Count);

                // Validate manifest paths and deduplicate with install-directory enumeration
                var fullInstallPath = Path.GetFullPath(installPath)
                    .TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;

                filesToDelete = new List<string>();
                // An entry is dropped if it is blank, contains "..", or is rooted. Any survivor
                // whose resolved path leaves the install folder is dropped too. Entries whose file
                // is already absent are skipped, so they count as neither deleted nor failed.
                foreach (var entry in manifest.Files)
                {
                    // Reject paths with traversal or rooted paths
                    if (string.IsNullOrWhiteSpace(entry.Path) || entry.Path.Contains("..") || Path.IsPathRooted(entry.Path))
                    {
                        _logger.LogWarning("Skipping suspicious manifest entry: {Path}", entry.Path);
                        continue;
                    }

                    // Forward slashes become the platform separator before combining. For example,
                    // "Data/a.pak" under C:\Game resolves to C:\Game\Data\a.pak.
                    var fullPath = Path.GetFullPath(Path.Combine(installPath, entry.Path.Replace('/', Path.DirectorySeparatorChar)));

                    // Ensure resolved path is inside install directory
                    if (!fullPath.StartsWith(fullInstallPath, StringComparison.OrdinalIgnoreCase))
                    {
                        _logger.LogWarning("Skipping manifest entry that escapes install directory: {Path} -> {FullPath}", entry.Path, fullPath);
                        continue;
                    }

                    if (File.Exists(fullPath))
                    {
                        filesToDelete.Add(fullPath);
                    }
                }

                // The reported size is the manifest's total, even when some listed files were
                // missing or skipped.
                totalSize = manifest.TotalSizeBytes;

                // Also check version.json which might not be in manifest
                if (File.Exists(versionFile) && !filesToDelete.Contains(versionFile))
                {
                    // The guard above proved version.json exists, so it joins the list unless that
                    // exact path string is already present.
                    filesToDelete.Add(versionFile);
                }
            }
            else
            {
                // Fallback to file system enumeration
                _logger.LogWarning("No manifest available, using fallback file scan");
                // Every file under the folder is listed. A file whose length cannot be read counts
                // as 0 bytes.
                filesToDelete = Directory.GetFiles(installPath, "*", SearchOption.AllDirectories).ToList();
                totalSize = filesToDelete.Sum(f =>
                {
                    try { return new FileInfo(f).Length; } catch { return 0; }
                });
            }

            var failedFiles = new List<string>();
            int filesDeleted = 0;

            _logger.LogInformation("Found {FileCount} files to delete", filesToDelete.Count);

            // Phase 2: Delete files with retry logic
            for (int i = 0; i < filesToDelete.Count; i++)
            {
                // Cancellation is checked before each file. It is caught further down as a
                // Cancelled result, and files already deleted stay deleted.
                ct.ThrowIfCancellationRequested();

                var file = filesToDelete[i];
                // FilesProcessed is the count before this file, so the first report is 0 of N and
                // the last is N-1 of N.
                progress?.Report(new UninstallProgress
                {
                    Stage = UninstallStage.DeletingFiles,
                    Message = $"Deleting {Path.GetFileName(file)}...",
                    FilesProcessed = i,
                    TotalFiles = filesToDelete.Count
                });

                if (await TryDeleteFileAsync(file, ct))
                {
                    filesDeleted++;
                }
                else
                {
                    // A failed file is recorded and the loop continues with the rest.
                    failedFiles.Add(file);
                }
            }

            // Phase 3: Clean up empty directories
            progress?.Report(new UninstallProgress
            {
                Stage = UninstallStage.DeletingDirectories,
                Message = "Removing empty directories...",
                FilesProcessed = filesToDelete.Count,
                TotalFiles = filesToDelete.Count
            });

            // This pass may remove installPath itself once it is empty, which is why the next step
            // checks that it still exists.
            var dirsDeleted = await CleanupEmptyDirectoriesAsync(installPath, ct);

            // Phase 3.5: Clean up any remaining files not in manifest (runtime files, etc.)
            if (Directory.Exists(installPath))
            {
                progress?.Report(new UninstallProgress
                {
                    Stage = UninstallStage.CleaningUp,
                    Message = "Removing runtime files...",
                    FilesProcessed = filesToDelete.Count,
                    TotalFiles = filesToDelete.Count
                });

                // This sweep catches files the delete list did not name, such as files created at
                // run time. Failures here are not added to failedFiles, so they leave files on
                // disk without failing the result.
                var remainingFiles = Directory.GetFiles(installPath, "*", SearchOption.AllDirectories);
                if (remainingFiles.Length > 0)
                {
                    _logger.LogInformation("Cleaning up {Count} remaining runtime files", remainingFiles.Length);
                    foreach (var file in remainingFiles)
                    {
                        ct.ThrowIfCancellationRequested();
                        if (await TryDeleteFileAsync(file, ct))
                        {
                            filesDeleted++;
                        }
                    }
                    dirsDeleted += await CleanupEmptyDirectoriesAsync(installPath, ct);
                }

                // Try to remove the main directory if empty
                if (TryDeleteEmptyDirectory(installPath))
                {
                    dirsDeleted++;
                    _logger.LogInformation("Removed install directory: {Path}", installPath);
                }
            }

            // Phase 4: Optionally delete backups
            if (deleteBackups)
            {
                progress?.Report(new UninstallProgress
                {
                    Stage = UninstallStage.CleaningUp,
                    Message = "Cleaning up backups...",
                    FilesProcessed = filesToDelete.Count,
                    TotalFiles = filesToDelete.Count
                });

                // Backups come from the configured backups directory, not from the install folder,
                // and are removed only when requested.
                await DeleteBackupsAsync(ct);
            }

            progress?.Report(new UninstallProgress
            {
                Stage = UninstallStage.Completed,
                Message = "Uninstall complete",
                FilesProcessed = filesToDelete.Count,
                TotalFiles = filesToDelete.Count
            });

            // The failure result is returned after the Completed report and any backup deletion.
            // In this case the hosts-file cleanup does not run.
            if (failedFiles.Count > 0)
            {
                _logger.LogWarning("Uninstall completed with {FailedCount} failed files", failedFiles.Count);
                return UninstallResult.Failed(
                    $"Uninstall completed but {failedFiles.Count} files could not be deleted",
                    failedFiles);
            }

            // Hosts cleanup follows this log and never changes the result, since
            // RemoveHostsEntryAsync catches its own errors.
            _logger.LogInformation(
                "Uninstall completed: {Files} files, {Dirs} directories, {Size} bytes freed",
                filesDeleted, dirsDeleted, totalSize);

            // Best-effort cleanup: remove all LorvoTix hosts file entries (can fail without elevation)
            await RemoveHostsEntryAsync(ct);

            return UninstallResult.Succeeded(filesDeleted, dirsDeleted, totalSize);
        }
        catch (OperationCanceledException)
        {
            // Cancellation thrown from the retry delays or from the explicit checks ends up here
            // as one Cancelled result.
            _logger.LogInformation("Uninstall cancelled by user");
            return UninstallResult.Cancelled();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error during uninstall");
            return UninstallResult.Failed($"Uninstall failed: {ex.Message}");
        }
    }

    /// <inheritdoc />
    public async Task<long> GetInstallSizeAsync(string installPath, CancellationToken ct = default)
    {
        // A missing folder reports 0.
        if (!Directory.Exists(installPath))
            return 0;

        return await Task.Run(() =>
        {
            try
            {
                return Directory.GetFiles(installPath, "*", SearchOption.AllDirectories)
                    .Sum(f =>
                    {
                        // Cancellation raised inside the sum is caught by the general handler
                        // below, so it returns 0 instead of throwing. Only a token already
                        // cancelled before Task.Run starts makes the await throw.
                        ct.ThrowIfCancellationRequested();
                        try
                        {
                            return new FileInfo(f).Length;
                        }
                        catch
                        {
                            return 0;
                        }
                    });
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Error calculating install size for {Path}", installPath);
                return 0;
            }
        }, ct);
    }

    /// <inheritdoc />
    public bool IsInstalled(string installPath)
    {
        // Uses the same version.json marker that UninstallAsync requires before it deletes
        // anything.
        if (!Directory.Exists(installPath))
            return false;

        var versionFile = Path.Combine(installPath, "version.json");
        return File.Exists(versionFile);
    }

    /// <summary>
    /// Runs on a worker thread. dirsDeleted is written inside the closure and read only after the
    /// await. A cancellation thrown in the loop is caught by the general handler, so the method
    /// returns the count reached so far instead of throwing.
    /// </summary>
    private async Task<int> CleanupEmptyDirectoriesAsync(string rootPath, CancellationToken ct)
    {
        int dirsDeleted = 0;

        await Task.Run(() =>
        {
            try
            {
                // Get directories sorted by depth (deepest first)
                var directories = Directory.GetDirectories(rootPath, "*", SearchOption.AllDirectories)
                    .OrderByDescending(d => d.Count(c => c == Path.DirectorySeparatorChar))
                    .ToList();

                foreach (var dir in directories)
                {
                    ct.ThrowIfCancellationRequested();
                    if (TryDeleteEmptyDirectory(dir))
                    {
                        dirsDeleted++;
                    }
                }

                // Try to delete the root if empty
                if (TryDeleteEmptyDirectory(rootPath))
                {
                    dirsDeleted++;
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Error cleaning up directories in {Path}", rootPath);
            }
        }, ct);

        return dirsDeleted;
    }

    /// <summary>
    /// Attempt 0 deletes without waiting. IOException and UnauthorizedAccessException are retried
    /// while attempt &lt; 4. On attempt 4 their filters fail, so the general handler logs the error
    /// and returns false. File.Delete does not throw for a missing file, so a file that vanished
    /// after listing counts as deleted.
    /// </summary>
    private async Task<bool> TryDeleteFileAsync(string filePath, CancellationToken ct)
    {
        for (int attempt = 0; attempt < MaxRetryAttempts; attempt++)
        {
            try
            {
                ct.ThrowIfCancellationRequested();

                if (attempt > 0)
                {
                    // Math.Min keeps the index inside the delay table whatever the attempt number.
                    await Task.Delay(RetryDelaysMs[Math.Min(attempt - 1, RetryDelaysMs.Length - 1)], ct);
                }

                File.Delete(filePath);
                return true;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (IOException ex) when (attempt < MaxRetryAttempts - 1)
            {
                _logger.LogDebug("Retry {Attempt}/{Max} deleting {File}: {Error}",
                    attempt + 1, MaxRetryAttempts, filePath, ex.Message);
            }
            catch (UnauthorizedAccessException ex) when (attempt < MaxRetryAttempts - 1)
            {
                // File might be read-only, try to remove that flag
                try
                {
                    var attrs = File.GetAttributes(filePath);
                    if ((attrs & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                    {
                        File.SetAttributes(filePath, attrs & ~FileAttributes.ReadOnly);
                    }
                }
                catch { }

                _logger.LogDebug("Retry {Attempt}/{Max} deleting {File}: {Error}",
                    attempt + 1, MaxRetryAttempts, filePath, ex.Message);
            }
            catch (Exception ex)
            {
                _logger.LogWarning("Failed to delete file {File}: {Error}", filePath, ex.Message);
                return false;
            }
        }

        return false;
    }

    /// <summary>
    /// The entry check happens first, and the delete is non-recursive, so only a folder already
    /// empty is removed. Any failure is logged at debug level and reported as false.
    /// </summary>
    private bool TryDeleteEmptyDirectory(string dirPath)
    {
        try
        {
            if (Directory.Exists(dirPath) && !Directory.EnumerateFileSystemEntries(dirPath).Any())
            {
                Directory.Delete(dirPath, false);
                return true;
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug("Could not delete directory {Dir}: {Error}", dirPath, ex.Message);
        }
        return false;
    }

    /// <summary>
    /// All the work runs synchronously and a completed task is returned. Each backup subfolder is
    /// deleted recursively, while files directly inside the backups folder and the folder itself
    /// stay. A cancellation thrown in the loop is caught by the outer handler, so it stops the
    /// deletion without propagating.
    /// </summary>
    private Task DeleteBackupsAsync(CancellationToken ct)
    {
        var backupsPath = _configService.GetBackupsDirectory();
        if (!Directory.Exists(backupsPath))
            return Task.CompletedTask;

        _logger.LogInformation("Deleting backups from {Path}", backupsPath);

        try
        {
            var dirs = Directory.GetDirectories(backupsPath);
            foreach (var dir in dirs)
            {
                ct.ThrowIfCancellationRequested();
                try
                {
                    Directory.Delete(dir, true);
                    _logger.LogDebug("Deleted backup: {Dir}", dir);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning("Failed to delete backup {Dir}: {Error}", dir, ex.Message);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error cleaning up backups");
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Best-effort removal of all LorvoTix entries from the system hosts file.
    /// Does not require elevation; if permissions prevent the edit, the uninstall still completes.
    /// </summary>
    private async Task RemoveHostsEntryAsync(CancellationToken ct = default)
    {
        // The opId ties together the log lines of one removal attempt.
        var opId = Guid.NewGuid().ToString("N");
        try
        {
            _logger.LogInformation("Removing all LorvoTix hosts entries. opId={OpId}", opId);
            // The result is checked in order: success, needs elevation, then any other error. No
            // outcome here, not even an exception, changes the uninstall result.
            var result = await _hostsService.RemoveAllEntriesAsync(ct);
            if (result.Success)
            {
                _logger.LogInformation("Hosts entries removed successfully. opId={OpId}", opId);
            }
            else if (result.RequiresElevation)
            {
                _logger.LogWarning("Hosts entry removal requires administrator privileges. opId={OpId}", opId);
            }
            else
            {
                _logger.LogWarning("Failed to remove hosts entries: {Error}. opId={OpId}", result.Error, opId);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error removing hosts entries (non-fatal). opId={OpId}", opId);
        }
    }

}
