/*
 * Carries the stage, progress and outcome of an uninstall. Progress objects are immutable
 * snapshots with init setters. Results come from three factories: success with counts, failure
 * with an error and an optional failed-file list, and cancellation.
 */
namespace EvneVio.Core.Models;

public enum UninstallStage
{
    Idle,
    Scanning,
    DeletingFiles,
    DeletingDirectories,
    CleaningUp,
    Completed,
    Failed
}

/// <summary>
/// Progress information reported during uninstall.
/// </summary>
public class UninstallProgress
{
    public UninstallStage Stage { get; init; }

    public int FilesProcessed { get; init; }

    public int TotalFiles { get; init; }

    /// <summary>
    /// Returns 0 instead of dividing by zero when TotalFiles is 0; for example, 30 of 120 files
    /// gives 25.
    /// </summary>
    public double ProgressPercent => TotalFiles > 0 ? (double)FilesProcessed / TotalFiles * 100 : 0;

    public string Message { get; init; } = string.Empty;
}

/// <summary>
/// Result of an uninstall operation.
/// </summary>
public class UninstallResult
{
    public bool Success { get; init; }

    public string? Error { get; init; }

    public int FilesDeleted { get; init; }

    public int DirectoriesDeleted { get; init; }

    public long BytesFreed { get; init; }

    public List<string> FailedFiles { get; init; } = new();

    public static UninstallResult Succeeded(int filesDeleted, int directoriesDeleted, long bytesFreed) => new()
    {
        Success = true,
        FilesDeleted = filesDeleted,
        DirectoriesDeleted = directoriesDeleted,
        BytesFreed = bytesFreed
    };

    public static UninstallResult Failed(string error, List<string>? failedFiles = null) => new()
    {
        Success = false,
        Error = error,
        FailedFiles = failedFiles ?? new List<string>()
    };

    /// <summary>
    /// Cancellation counts as a failure with a fixed message and an empty FailedFiles list.
    /// </summary>
    public static UninstallResult Cancelled() => new()
    {
        Success = false,
        Error = "Uninstall cancelled by user"
    };
}
