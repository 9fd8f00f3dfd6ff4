using EvneVio.Core.Models;

namespace EvneVio.Core.Services;

/// <summary>
/// Service for downloading files with resume support.
/// </summary>
public interface IDownloadService
{
    /// <summary>
    /// Download a file with progress reporting.
    /// </summary>
    /// <param name="url">URL to download from.</param>
    /// <param name="destinationPath">Local path to save file.</param>
    /// <param name="progress">Progress callback.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>Download result with success/failure status.</returns>
    Task<DownloadResult> DownloadFileAsync(
        string url,
        string destinationPath,
        IProgress<DownloadProgress>? progress = null,
        CancellationToken ct = default);

    /// <summary>
    /// Download with resume support - continues from existing partial file.
    /// </summary>
    /// <param name="url">URL to download from.</param>
    /// <param name="destinationPath">Local path to save file.</param>
    /// <param name="expectedSize">Expected total file size.</param>
    /// <param name="progress">Progress callback.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>Download result.</returns>
    Task<DownloadResult> DownloadWithResumeAsync(
        string url,
        string destinationPath,
        long expectedSize,
        IProgress<DownloadProgress>? progress = null,
        CancellationToken ct = default);

    /// <summary>
    /// Get file size from URL without downloading.
    /// </summary>
    Task<long> GetRemoteFileSizeAsync(string url, CancellationToken ct = default);
}
