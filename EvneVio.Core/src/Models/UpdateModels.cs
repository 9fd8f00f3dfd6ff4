/*
 * Holds the data passed between update checking, downloading, installing, launching and
 * verification: an update decision, progress snapshots and result objects. Most results are built
 * by static factories that set Success or AllValid together with the fields for that case. Callers
 * read the flag first and then only the fields that case fills. DownloadProgress derives a percent
 * and readable size and speed strings from raw byte counts.
 */
namespace EvneVio.Core.Models;

/// <summary>
/// Outcome of comparing the installed version against the release manifest.
/// </summary>
public class UpdateDecision
{
    public bool UpdateAvailable { get; set; }
    public bool IsMandatory { get; set; }
    public string? TargetVersion { get; set; }
    public int? TargetBuild { get; set; }
    public string? DownloadUrl { get; set; }
    public string? ZipChecksum { get; set; }
    public long? ZipSizeBytes { get; set; }
    public string? FileManifestUrl { get; set; }
    public string? Changelog { get; set; }
    public string? Reason { get; set; }

    /// <summary>
    /// A null reason becomes "Already up to date", so Reason is never null on a no-update decision
    /// built here.
    /// </summary>
    public static UpdateDecision NoUpdate(string? reason = null) => new()
    {
        UpdateAvailable = false,
        Reason = reason ?? "Already up to date"
    };

    /// <summary>
    /// Leaves ZipChecksum, ZipSizeBytes and FileManifestUrl null; a caller that needs them sets
    /// them after this call.
    /// </summary>
    public static UpdateDecision Available(string version, int build, string downloadUrl, bool mandatory = false, string? changelog = null) => new()
    {
        UpdateAvailable = true,
        IsMandatory = mandatory,
        TargetVersion = version,
        TargetBuild = build,
        DownloadUrl = downloadUrl,
        Changelog = changelog
    };
}

/// <summary>
/// Progress information reported during a download.
/// </summary>
public class DownloadProgress
{
    public long BytesDownloaded { get; set; }
    public long TotalBytes { get; set; }
    /// <summary>
    /// Gives 0 when TotalBytes is 0 or negative, avoiding division by zero; 512 of 2048 bytes gives
    /// 25.
    /// </summary>
    public double Percent => TotalBytes > 0 ? (double)BytesDownloaded / TotalBytes * 100 : 0;
    public double SpeedBytesPerSecond { get; set; }
    public TimeSpan? EstimatedTimeRemaining { get; set; }

    /// <summary>
    /// 1,572,864 of 3,145,728 bytes renders as "1.5 MB / 3.0 MB (50.0%)" under a culture with a dot
    /// decimal separator.
    /// </summary>
    public string FormattedProgress => $"{FormatBytes(BytesDownloaded)} / {FormatBytes(TotalBytes)} ({Percent:F1}%)";

    /// <summary>
    /// The speed is truncated to whole bytes before formatting, so 1500.9 B/s shows as "1.5 KB/s".
    /// </summary>
    public string FormattedSpeed => $"{FormatBytes((long)SpeedBytesPerSecond)}/s";

    /// <summary>
    /// Picks the largest 1024-based unit the value reaches. Bytes below 1 KB stay whole, KB and MB
    /// get one decimal and GB gets two; for example, 5,368,709,120 gives "5.00 GB". Negative values
    /// fall into the plain bytes branch.
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        const long kb = 1024;
        const long mb = kb * 1024;
        const long gb = mb * 1024;

        if (bytes < kb)
            return $"{bytes} B";
        if (bytes < mb)
            return $"{bytes / (double)kb:F1} KB";
        if (bytes < gb)
            return $"{bytes / (double)mb:F1} MB";
        return $"{bytes / (double)gb:F2} GB";
    }
}

/// <summary>
/// Progress information reported during an update.
/// </summary>
public class UpdateProgress
{
    public UpdateStage Stage { get; set; }
    public double OverallPercent { get; set; }
    public DownloadProgress? DownloadProgress { get; set; }
    public int? FilesVerified { get; set; }
    public int? TotalFiles { get; set; }
    public string Message { get; set; } = "";
}

/// <summary>
/// Result of checking for updates.
/// </summary>
public class UpdateCheckResult
{
    public bool Success { get; set; }
    public string? Error { get; set; }
    public ReleaseManifest? Manifest { get; set; }
    public string? CurrentVersion { get; set; }
    public int? CurrentBuild { get; set; }
    /// <summary>
    /// Starts as a no-update decision, so even a failed check has a non-null Decision.
    /// </summary>
    public UpdateDecision Decision { get; set; } = UpdateDecision.NoUpdate();
}

/// <summary>
/// Result of applying an update.
/// </summary>
public class UpdateResult
{
    public bool Success { get; set; }
    public string? Error { get; set; }
    public string? NewVersion { get; set; }
    /// <summary>
    /// Only Cancelled sets this, so callers can tell a user cancel from a failure even though
    /// Success is false in both.
    /// </summary>
    public bool WasCancelled { get; set; }

    public static UpdateResult Succeeded(string version) => new()
    {
        Success = true,
        NewVersion = version
    };

    public static UpdateResult Failed(string error) => new()
    {
        Success = false,
        Error = error
    };

    public static UpdateResult Cancelled() => new()
    {
        Success = false,
        WasCancelled = true,
        Error = "Update was cancelled"
    };
}

/// <summary>
/// Result of a fresh installation.
/// </summary>
public class InstallResult
{
    public bool Success { get; set; }
    public string? Error { get; set; }
    public string? InstalledVersion { get; set; }
    public string? InstallPath { get; set; }

    public static InstallResult Succeeded(string version, string path) => new()
    {
        Success = true,
        InstalledVersion = version,
        InstallPath = path
    };

    public static InstallResult Failed(string error) => new()
    {
        Success = false,
        Error = error
    };
}

/// <summary>
/// Result of launching the game process.
/// </summary>
public class LaunchResult
{
    public bool Success { get; set; }
    public string? Error { get; set; }
    public int ProcessId { get; set; }

    public static LaunchResult Succeeded(int processId) => new()
    {
        Success = true,
        ProcessId = processId
    };

    public static LaunchResult Failed(string error) => new()
    {
        Success = false,
        Error = error
    };
}

/// <summary>
/// Result of a file download.
/// </summary>
public class DownloadResult
{
    public bool Success { get; set; }
    public string? Error { get; set; }
    public string? LocalPath { get; set; }
    public long BytesDownloaded { get; set; }
    /// <summary>
    /// Stays 0 unless a failure passes a status code; Succeeded never sets it.
    /// </summary>
    public int StatusCode { get; set; }

    public static DownloadResult Succeeded(string path, long bytes) => new()
    {
        Success = true,
        LocalPath = path,
        BytesDownloaded = bytes
    };

    public static DownloadResult Failed(string error, int statusCode = 0) => new()
    {
        Success = false,
        Error = error,
        StatusCode = statusCode
    };
}

/// <summary>
/// Result of verifying installed files against a file manifest.
/// </summary>
public class VerificationResult
{
    /// <summary>
    /// Failed sets AllValid to false with an Error but leaves InvalidFiles and MissingFiles empty,
    /// so empty lists alone do not mean every file matched.
    /// </summary>
    public bool AllValid { get; set; }
    public int TotalFilesChecked { get; set; }
    public List<string> InvalidFiles { get; set; } = new();
    public List<string> MissingFiles { get; set; } = new();
    public string? Error { get; set; }

    public static VerificationResult Success(int filesChecked) => new()
    {
        AllValid = true,
        TotalFilesChecked = filesChecked
    };

    public static VerificationResult Failed(string error) => new()
    {
        AllValid = false,
        Error = error
    };
}
