/*
 * Decides whether the drive holding a path can take a downloaded archive and its unpacked
 * contents. ValidateSpace reads free space through GetAvailableSpace, adds the archive size, the
 * unpacked size and a fixed 100 MB margin via CalculateRequiredSpace, and compares the two.
 * FormatBytes renders the byte counts for logs and for the failure message. Any failure to read
 * the drive counts as zero free bytes, so checks fail rather than throw.
 */
using Microsoft.Extensions.Logging;

namespace EvneVio.Core.Services;

/// <summary>
/// Service for checking available disk space before operations
/// </summary>
public class DiskSpaceService : IDiskSpaceService
{
    private readonly ILogger<DiskSpaceService> _logger;
    /// <summary>
    /// Added on top of the archive and unpacked sizes so the drive is not filled to the last byte;
    /// 100 * 1024 * 1024 = 104,857,600 bytes.
    /// </summary>
    private const long SafetyBufferBytes = 100 * 1024 * 1024; // 100MB safety buffer

    public DiskSpaceService(ILogger<DiskSpaceService> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Resolves the drive from the path's root by string alone, so a folder that does not exist yet
    /// is still measured on its drive. A rootless relative path, a drive that is not ready, or any
    /// exception yields 0, which callers read as no space.
    /// </summary>
    public long GetAvailableSpace(string path)
    {
        try
        {
            var rootPath = Path.GetPathRoot(path);
            if (string.IsNullOrEmpty(rootPath))
            {
                _logger.LogWarning("Could not determine drive root for path: {Path}", path);
                return 0;
            }

            var driveInfo = new DriveInfo(rootPath);
            if (!driveInfo.IsReady)
            {
                _logger.LogWarning("Drive {Drive} is not ready", rootPath);
                return 0;
            }

            var available = driveInfo.AvailableFreeSpace;
            _logger.LogDebug("Available space on {Drive}: {Space} bytes ({Formatted})",
                rootPath, available, FormatBytes(available));

            return available;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting available space for path: {Path}", path);
            return 0;
        }
    }

    /// <summary>
    /// Both the archive and its contents are counted because they sit on disk together while
    /// unpacking: 500 MB archive + 1.5 GB unpacked + 100 MB margin = 2.1 GB.
    /// </summary>
    public long CalculateRequiredSpace(long zipSizeBytes, long uncompressedSizeBytes)
    {
        // Required space = ZIP size + Uncompressed size + 100MB buffer
        var required = zipSizeBytes + uncompressedSizeBytes + SafetyBufferBytes;

        _logger.LogDebug("Required space calculation: ZIP={ZipSize} + Uncompressed={UncompressedSize} + Buffer={Buffer} = Total={Total}",
            FormatBytes(zipSizeBytes), FormatBytes(uncompressedSizeBytes), FormatBytes(SafetyBufferBytes), FormatBytes(required));

        return required;
    }

    /// <summary>
    /// Because unreadable drives report 0, this returns false for any positive requirement when the
    /// drive cannot be read.
    /// </summary>
    public bool HasSufficientSpace(string path, long requiredBytes)
    {
        return GetAvailableSpace(path) >= requiredBytes;
    }

    /// <summary>
    /// Both values go into the result whether the check passes or fails, so callers can show the
    /// shortfall.
    /// </summary>
    public DiskSpaceValidationResult ValidateSpace(string path, long zipSizeBytes, long uncompressedSizeBytes)
    {
        var availableBytes = GetAvailableSpace(path);
        var requiredBytes = CalculateRequiredSpace(zipSizeBytes, uncompressedSizeBytes);

        if (availableBytes >= requiredBytes)
        {
            _logger.LogInformation("Disk space check passed: {Available} available, {Required} required",
                FormatBytes(availableBytes), FormatBytes(requiredBytes));
            return DiskSpaceValidationResult.Success(availableBytes, requiredBytes);
        }

        var errorMessage = $"Insufficient disk space: need {FormatBytes(requiredBytes)}, only {FormatBytes(availableBytes)} available";
        _logger.LogWarning(errorMessage);
        return DiskSpaceValidationResult.Failed(availableBytes, requiredBytes, errorMessage);
    }

    /// <summary>
    /// Divides by 1024 while the value is at least 1024, stopping at TB, and prints up to two
    /// decimals: 1536 becomes "1.5 KB" and 1,610,612,736 becomes "1.5 GB". Negative values skip the
    /// loop and print as bytes.
    /// </summary>
    public string FormatBytes(long bytes)
    {
        string[] sizes = ["B", "KB", "MB", "GB", "TB"];
        var order = 0;
        double size = bytes;

        while (size >= 1024 && order < sizes.Length - 1)
        {
            order++;
            size /= 1024;
        }

        return $"{size:0.##} {sizes[order]}";
    }
}
