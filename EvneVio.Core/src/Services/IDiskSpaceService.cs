using EvneVio.Core.Models;

namespace EvneVio.Core.Services;

/// <summary>
/// Service for disk space validation and calculation.
/// </summary>
public interface IDiskSpaceService
{
    /// <summary>
    /// Get available space on the specified path's drive.
    /// </summary>
    long GetAvailableSpace(string path);

    /// <summary>
    /// Calculate required space for update installation.
    /// </summary>
    /// <param name="zipSizeBytes">Zip archive size</param>
    /// <param name="uncompressedSizeBytes">Estimated uncompressed size</param>
    /// <returns>Total required space including buffer</returns>
    long CalculateRequiredSpace(long zipSizeBytes, long uncompressedSizeBytes);

    /// <summary>
    /// Check if sufficient space is available.
    /// </summary>
    bool HasSufficientSpace(string path, long requiredBytes);

    /// <summary>
    /// Perform full space validation and return result.
    /// </summary>
    DiskSpaceValidationResult ValidateSpace(string path, long zipSizeBytes, long uncompressedSizeBytes);

    /// <summary>
    /// Format bytes as human-readable string (e.g., "450 MB", "2.1 GB").
    /// </summary>
    string FormatBytes(long bytes);
}
