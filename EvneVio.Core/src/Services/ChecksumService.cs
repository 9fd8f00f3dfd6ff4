/*
 * Computes SHA-256 digests of files and streams as lowercase hex strings and checks a file against
 * an expected digest, ignoring the case of the expected value.
 */
using Microsoft.Extensions.Logging;
using System.Security.Cryptography;

namespace EvneVio.Core.Services;

public class ChecksumService : IChecksumService
{
    private readonly ILogger<ChecksumService> _logger;

    public ChecksumService(ILogger<ChecksumService> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Opened with FileShare.Read, so a file another process is only reading can still be hashed.
    /// </summary>
    public async Task<string> ComputeFileHashAsync(string filePath, CancellationToken ct = default)
    {
        await using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read,
            bufferSize: 81920, useAsync: true);
        return await ComputeStreamHashAsync(stream, ct);
    }

    /// <summary>
    /// A file that cannot be read counts as a mismatch; cancellation still throws.
    /// </summary>
    public async Task<bool> VerifyFileHashAsync(string filePath, string expectedHash, CancellationToken ct = default)
    {
        try
        {
            var actual = await ComputeFileHashAsync(filePath, ct);
            if (string.Equals(actual, expectedHash.Trim(), StringComparison.OrdinalIgnoreCase))
                return true;
            _logger.LogWarning("Checksum mismatch for {Path}: expected {Expected}, got {Actual}", filePath, expectedHash, actual);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(ex, "Could not hash {Path}", filePath);
        }
        return false;
    }

    /// <summary>
    /// Hashes from the stream's current position to its end.
    /// </summary>
    public async Task<string> ComputeStreamHashAsync(Stream stream, CancellationToken ct = default)
        => Convert.ToHexStringLower(await SHA256.HashDataAsync(stream, ct));
}
