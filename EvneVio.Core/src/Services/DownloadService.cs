/*
 * Streams a file from a URL into the destination path plus ".partial" and moves it to the final
 * name only after the body has been read to the end. A leftover partial file is resumed with an
 * HTTP Range request when the server answers 206, or discarded and rewritten when the server sends
 * the whole body. Opening and deleting the partial file are retried with short delays because
 * other processes may hold it briefly. While copying, progress is reported at most every 250 ms,
 * with speed and time left measured over the span since the previous report. Errors come back as a
 * failed DownloadResult rather than as exceptions.
 */
using System.Diagnostics;
using System.Net;
using EvneVio.Core.Models;
using Microsoft.Extensions.Logging;

namespace EvneVio.Core.Services;

/// <summary>
/// Service for downloading files with progress tracking and resume capability
/// </summary>
public partial class DownloadService : IDownloadService
{
    private readonly ILogger<DownloadService> _logger;
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Used both as the FileStream buffer and as the read buffer for each copy step.
    /// </summary>
    private const int BufferSize = 81920; // 80KB buffer
    private const int ProgressUpdateIntervalMs = 250;

    public DownloadService(ILogger<DownloadService> logger, HttpClient httpClient)
    {
        _logger = logger;
        _httpClient = httpClient;
    }

    /// <summary>
    /// Passes -1 as the expected size, so the already-complete shortcut never triggers and the
    /// total comes from the response's Content-Length.
    /// </summary>
    public async Task<DownloadResult> DownloadFileAsync(
        string url,
        string destinationPath,
        IProgress<DownloadProgress>? progress = null,
        CancellationToken ct = default)
    {
        // Use resume-capable download by default
        return await DownloadWithResumeAsync(url, destinationPath, -1, progress, ct);
    }

    public async Task<DownloadResult> DownloadWithResumeAsync(
        string url,
        string destinationPath,
        long expectedSize,
        IProgress<DownloadProgress>? progress = null,
        CancellationToken ct = default)
    {
        _logger.LogInformation("Starting download from {Url} to {Path}", url, destinationPath);

        // Created up front so the partial file can be opened in a directory that does not exist
        // yet.
        var directory = Path.GetDirectoryName(destinationPath);
        if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
        {
            Directory.CreateDirectory(directory);
        }

        long existingBytes = 0;
        // Data always lands here first, so an interrupted run leaves its bytes in this file, where
        // the next call finds them and resumes.
        var partialPath = destinationPath + ".partial";

        // Check for partial download
        if (File.Exists(partialPath))
        {
            try
            {
                // This length becomes the resume offset and the starting count for progress and
                // speed.
                existingBytes = new FileInfo(partialPath).Length;
                _logger.LogInformation("Found partial download with {Bytes} bytes", existingBytes);

                // If file appears complete, just verify and finish
                if (expectedSize > 0 && existingBytes >= expectedSize)
                {
                    _logger.LogInformation("Partial file is already complete, renaming to final destination");
                    await RenameWithRetryAsync(partialPath, destinationPath, ct);
                    return DownloadResult.Succeeded(destinationPath, existingBytes);
                }
            }
            catch (IOException)
            {
                // File is locked - this usually means another download process is active
                // or crashed without releasing the file
                _logger.LogWarning("Partial file is locked, attempting to delete and restart download");
                // After the delete attempt the download starts again from byte 0.
                await TryDeleteLockedFileAsync(partialPath, ct);
                existingBytes = 0;
            }
        }

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, url);

            // Add range header for resume capability
            if (existingBytes > 0)
            {
                // Sends "Range: bytes=N-", asking only for the bytes after the ones already on
                // disk.
                request.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(existingBytes, null);
            }

            // Returns once the headers arrive, so the body is streamed in chunks instead of being
            // buffered in memory.
            using var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);

            // Check if server supports resume
            if (existingBytes > 0 && response.StatusCode != HttpStatusCode.PartialContent &&
                (response.IsSuccessStatusCode || response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable))
            {
                // A plain 200 here carries the whole file from byte 0, and appending it would
                // duplicate the start; a 416 says the partial file cannot be resumed. The partial
                // file is removed, and the reset count makes the write use Create. Any other error
                // status keeps it for the next attempt.
                _logger.LogWarning("Server does not support range requests, restarting download");
                existingBytes = 0;
                if (File.Exists(partialPath))
                {
                    File.Delete(partialPath);
                }
            }

            // A 206 already counts as success. Any other status outside 2xx ends the download with
            // the status code in the result.
            if (!response.IsSuccessStatusCode && response.StatusCode != HttpStatusCode.PartialContent)
            {
                _logger.LogError("Download failed with status code {StatusCode}", response.StatusCode);
                return DownloadResult.Failed(
                    $"HTTP error: {response.StatusCode} {response.ReasonPhrase}",
                    (int)response.StatusCode);
            }

            // For a 206, Content-Length counts only the remainder: 400 bytes on disk plus 600
            // remaining gives 1000. Without any length the total stays at expectedSize, which is
            // -1 when called through DownloadFileAsync.
            var totalBytes = response.Content.Headers.ContentLength ?? expectedSize;
            if (response.StatusCode == HttpStatusCode.PartialContent)
            {
                // For partial content, content length is remaining bytes
                totalBytes = (response.Content.Headers.ContentLength ?? 0) + existingBytes;
            }

            _logger.LogInformation("Total file size: {TotalBytes} bytes", totalBytes);

            await using var contentStream = await response.Content.ReadAsStreamAsync(ct);

            // Antivirus and other processes may briefly lock files after they're closed
            // Retry opening the file with a delay to handle this
            FileStream? fileStream = null;
            // Append continues after the resumed bytes; Create truncates any existing file.
            var fileMode = existingBytes > 0 ? FileMode.Append : FileMode.Create;
            var maxRetries = 3;
            var retryDelayMs = 1000;

            for (var attempt = 0; attempt < maxRetries; attempt++)
            {
                try
                {
                    // FileShare.None keeps every other handle off the file while it is being
                    // written.
                    fileStream = new FileStream(
                        partialPath,
                        fileMode,
                        FileAccess.Write,
                        FileShare.None,
                        BufferSize,
                        useAsync: true);
                    break; // Success, exit the retry loop
                }
                catch (IOException) when (attempt < maxRetries - 1)
                {
                    _logger.LogWarning("File is locked, attempt {Attempt}/3, waiting before retry...",
                        attempt + 1);
                    await Task.Delay(retryDelayMs, ct);

                    // If still locked after a few tries, switch to create mode (start fresh)
                    // This handles cases where the partial file got corrupted/incomplete
                    if (attempt == 1 && response.StatusCode != HttpStatusCode.PartialContent)
                    {
                        // After the second failed open the partial file is deleted, and the last
                        // attempt starts a fresh file with Create. A 206 body holds only the
                        // bytes after the partial file, so for it the last attempt appends.
                        await TryDeleteLockedFileAsync(partialPath, ct);
                        existingBytes = 0;
                        fileMode = FileMode.Create;
                    }
                }
            }

            if (fileStream == null)
            {
                return DownloadResult.Failed("Could not access download file - it may be locked by another process. Please close any other launcher instances and try again.");
            }

            var buffer = new byte[BufferSize];
            var bytesDownloaded = existingBytes;
            // Started after the file is open, so the time in the completion log covers only the
            // transfer.
            var stopwatch = Stopwatch.StartNew();
            var lastProgressUpdate = stopwatch.ElapsedMilliseconds;
            var lastBytesForSpeed = existingBytes;
            var lastSpeedUpdate = stopwatch.ElapsedMilliseconds;

            try
            {
                int bytesRead;
                while ((bytesRead = await contentStream.ReadAsync(buffer, ct)) > 0)
                {
                    await fileStream.WriteAsync(buffer.AsMemory(0, bytesRead), ct);
                    bytesDownloaded += bytesRead;

                    // Update progress periodically
                    var currentTime = stopwatch.ElapsedMilliseconds;
                    // Throttles reports to at most one per 250 ms. With no progress receiver,
                    // speed and time left are never computed.
                    if (progress != null && (currentTime - lastProgressUpdate) >= ProgressUpdateIntervalMs)
                    {
                        // Speed covers only the window since the last report: 2,000,000 bytes in
                        // 0.5 s gives 4,000,000 B/s, and 8,000,000 bytes remaining then gives an
                        // estimate of 2 s.
                        var elapsedSeconds = (currentTime - lastSpeedUpdate) / 1000.0;
                        var speed = elapsedSeconds > 0
                            ? (bytesDownloaded - lastBytesForSpeed) / elapsedSeconds
                            : 0;

                        TimeSpan? eta = null;
                        if (totalBytes > 0 && speed > 0)
                        {
                            var remainingBytes = totalBytes - bytesDownloaded;
                            eta = TimeSpan.FromSeconds(remainingBytes / speed);
                        }

                        // When the size is unknown, TotalBytes carries the bytes so far, so the
                        // receiver never gets a zero or negative total.
                        progress.Report(new DownloadProgress
                        {
                            BytesDownloaded = bytesDownloaded,
                            TotalBytes = totalBytes > 0 ? totalBytes : bytesDownloaded,
                            SpeedBytesPerSecond = speed,
                            EstimatedTimeRemaining = eta
                        });

                        lastProgressUpdate = currentTime;
                        lastBytesForSpeed = bytesDownloaded;
                        lastSpeedUpdate = currentTime;
                    }
                }

                // Pushes buffered data to disk before the handle is closed and the file is
                // renamed.
                await fileStream.FlushAsync(ct);
            }
            finally
            {
                // Runs on cancellation and errors too, releasing the handle so the partial file
                // stays on disk for a later resume.
                await fileStream.DisposeAsync();
            }

            // Final progress report
            progress?.Report(new DownloadProgress
            {
                BytesDownloaded = bytesDownloaded,
                TotalBytes = bytesDownloaded,
                SpeedBytesPerSecond = 0,
                EstimatedTimeRemaining = TimeSpan.Zero
            });

            // Rename partial file to final destination with retry for locked files
            await RenameWithRetryAsync(partialPath, destinationPath, ct);

            _logger.LogInformation("Download completed: {Bytes} bytes in {Seconds:F1}s",
                bytesDownloaded, stopwatch.Elapsed.TotalSeconds);

            return DownloadResult.Succeeded(destinationPath, bytesDownloaded);
        }
        catch (OperationCanceledException)
        {
            _logger.LogInformation("Download cancelled");
            // The partial file is left in place, so a later call resumes from it.
            return DownloadResult.Failed("Download was cancelled");
        }
        catch (HttpRequestException httpEx)
        {
            _logger.LogError(httpEx, "HTTP error during download");
            return DownloadResult.Failed($"Network error: {httpEx.Message}");
        }
        catch (IOException ioEx)
        {
            _logger.LogError(ioEx, "IO error during download");
            return DownloadResult.Failed($"File error: {ioEx.Message}");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Unexpected error during download");
            return DownloadResult.Failed($"Unexpected error: {ex.Message}");
        }
    }

    /// <summary>
    /// Asks with HEAD, so no body is transferred. A result of -1 means the size is unknown, the
    /// status was not a success, or an error occurred.
    /// </summary>
    public async Task<long> GetRemoteFileSizeAsync(string url, CancellationToken ct = default)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Head, url);
            using var response = await _httpClient.SendAsync(request, ct);

            if (response.IsSuccessStatusCode)
            {
                return response.Content.Headers.ContentLength ?? -1;
            }

            return -1;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to get remote file size for {Url}", url);
            return -1;
        }
    }

    /// <summary>
    /// Try to delete a locked file with retries
    /// </summary>
    private async Task TryDeleteLockedFileAsync(string filePath, CancellationToken ct)
    {
        // Up to three tries, 500 ms apart.
        const int maxRetries = 3;
        const int retryDelayMs = 500;

        for (var attempt = 0; attempt < maxRetries; attempt++)
        {
            try
            {
                // A file that is already gone counts as done.
                if (File.Exists(filePath))
                {
                    File.Delete(filePath);
                    _logger.LogInformation("Deleted locked partial file: {Path}", filePath);
                }
                return;
            }
            catch (IOException) when (attempt < maxRetries - 1)
            {
                _logger.LogWarning("Could not delete file, attempt {Attempt}/3, waiting...",
                    attempt + 1);
                await Task.Delay(retryDelayMs, ct);
            }
            catch (Exception ex)
            {
                // An IOException on the last try skips the filtered handler and lands here, so a
                // file that stays locked is logged and left in place rather than raising an error.
                _logger.LogWarning(ex, "Failed to delete partial file: {Path}", filePath);
                return;
            }
        }
    }

    /// <summary>
    /// Move the finished partial file over the destination, retrying while it is locked
    /// </summary>
    private async Task RenameWithRetryAsync(string sourcePath, string destinationPath, CancellationToken ct)
    {
        // Up to three tries, 500 ms apart.
        const int maxRetries = 3;
        const int retryDelayMs = 500;

        for (var attempt = 0; ; attempt++)
        {
            try
            {
                File.Move(sourcePath, destinationPath, overwrite: true);
                return;
            }
            catch (IOException) when (attempt < maxRetries - 1)
            {
                _logger.LogWarning("Could not rename file, attempt {Attempt}/3, waiting...",
                    attempt + 1);
                await Task.Delay(retryDelayMs, ct);
            }
        }
    }
}
