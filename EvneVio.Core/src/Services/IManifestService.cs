using EvneVio.Core.Models;

namespace EvneVio.Core.Services;

/// <summary>
/// Service for fetching, validating, and comparing release manifests and file manifests.
/// </summary>
public interface IManifestService
{
    /// <summary>
    /// Fetch and parse the release manifest from the specified URL.
    /// </summary>
    /// <param name="manifestUrl">URL to the release manifest.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>Parsed release manifest, or null if the fetch fails.</returns>
    Task<ReleaseManifest?> FetchManifestAsync(string manifestUrl, CancellationToken ct = default);

    /// <summary>
    /// Fetch and parse the file manifest from the specified URL.
    /// </summary>
    /// <param name="fileManifestUrl">URL to the file manifest.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>Parsed file manifest, or null if the fetch fails.</returns>
    Task<FileManifest?> FetchFileManifestAsync(string fileManifestUrl, CancellationToken ct = default);

    /// <summary>
    /// Get the cached release manifest if available.
    /// </summary>
    Task<ReleaseManifest?> GetCachedManifestAsync();

    /// <summary>
    /// Cache a release manifest for offline use.
    /// </summary>
    Task CacheManifestAsync(ReleaseManifest manifest);

    /// <summary>
    /// Evaluate whether an update is needed by comparing versions.
    /// </summary>
    /// <param name="manifest">Release manifest from CDN.</param>
    /// <param name="currentVersion">Currently installed version.</param>
    /// <param name="currentBuild">Currently installed build number.</param>
    /// <returns>Update decision with mandatory flag if applicable.</returns>
    UpdateDecision EvaluateUpdate(ReleaseManifest manifest, string? currentVersion, int? currentBuild);

    /// <summary>
    /// Get the installed version information.
    /// </summary>
    /// <param name="installPath">Installation directory path.</param>
    /// <returns>Version and build from installed files, or null if not installed.</returns>
    Task<(string? version, int? build)> GetInstalledVersionAsync(string installPath);
}
