namespace EvneVio.Core.Services;

/// <summary>
/// Service for computing and verifying SHA256 checksums of files.
/// </summary>
public interface IChecksumService
{
    /// <summary>
    /// Compute SHA256 hash of a file.
    /// </summary>
    /// <param name="filePath">Absolute path to the file.</param>
    /// <returns>Lowercase hex string of SHA256 hash.</returns>
    Task<string> ComputeFileHashAsync(string filePath, CancellationToken ct = default);

    /// <summary>
    /// Verify a file matches the expected SHA256 hash.
    /// </summary>
    /// <param name="filePath">Absolute path to the file.</param>
    /// <param name="expectedHash">Expected SHA256 hash (lowercase hex).</param>
    /// <returns>True if file hash matches expected, false otherwise.</returns>
    Task<bool> VerifyFileHashAsync(string filePath, string expectedHash, CancellationToken ct = default);

    /// <summary>
    /// Compute SHA256 hash from a stream.
    /// </summary>
    Task<string> ComputeStreamHashAsync(Stream stream, CancellationToken ct = default);
}
