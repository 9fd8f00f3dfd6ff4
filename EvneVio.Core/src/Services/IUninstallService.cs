using EvneVio.Core.Models;

namespace EvneVio.Core.Services;

/// <summary>
/// Service for uninstalling the game with safety verification.
/// </summary>
public interface IUninstallService
{
    /// <summary>
    /// Uninstall the game by removing all manifest-listed files.
    /// </summary>
    /// <param name="installPath">Installation directory path.</param>
    /// <param name="fileManifestUrl">URL to fetch file manifest.</param>
    /// <param name="deleteBackups">If true, delete backup folders. If false, preserve user data.</param>
    /// <param name="progress">Progress reporting callback.</param>
    /// <param name="ct">Cancellation token.</param>
    Task<UninstallResult> UninstallAsync(
        string installPath,
        string? fileManifestUrl = null,
        bool deleteBackups = false,
        IProgress<UninstallProgress>? progress = null,
        CancellationToken ct = default);

    /// <summary>
    /// Calculate the total size of the installation directory.
    /// </summary>
    Task<long> GetInstallSizeAsync(string installPath, CancellationToken ct = default);

    /// <summary>
    /// Check if a game installation exists at the given path.
    /// </summary>
    bool IsInstalled(string installPath);
}
