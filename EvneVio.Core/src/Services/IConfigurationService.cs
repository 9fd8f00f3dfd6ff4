using EvneVio.Core.Models;

namespace EvneVio.Core.Services;

/// <summary>
/// Configuration persistence and path resolution for the launcher and game.
/// </summary>
public interface IConfigurationService
{
    /// <summary>
    /// Loads the launcher configuration from disk.
    /// Returns default config if file doesn't exist.
    /// </summary>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>The loaded configuration.</returns>
    Task<LauncherConfig> LoadAsync(CancellationToken ct = default);

    /// <summary>
    /// Saves the launcher configuration to disk.
    /// </summary>
    /// <param name="config">Configuration to save.</param>
    /// <param name="ct">Cancellation token.</param>
    Task SaveAsync(LauncherConfig config, CancellationToken ct = default);

    /// <summary>
    /// Gets the base data directory path.
    /// </summary>
    string GetBaseDirectory();

    /// <summary>
    /// Gets the full path to the config file.
    /// </summary>
    string GetConfigFilePath();

    /// <summary>
    /// Gets the default installation path.
    /// </summary>
    string GetDefaultInstallPath();

    /// <summary>
    /// Gets the installation path for a specific app based on its subdirectory.
    /// </summary>
    /// <param name="appSubfolder">The app's subdirectory name (e.g., "LorvoTix", "LorvoTixCoD").</param>
    /// <returns>Path to the app's installation directory.</returns>
    string GetDefaultInstallPath(string appSubfolder);

    /// <summary>
    /// Gets the path to pending-update.json.
    /// </summary>
    string GetPendingUpdateFilePath();

    /// <summary>
    /// Gets the downloads directory path.
    /// </summary>
    string GetDownloadsDirectory();

    /// <summary>
    /// Gets the staging directory path.
    /// </summary>
    string GetStagingDirectory();

    /// <summary>
    /// Gets the backups directory path.
    /// </summary>
    string GetBackupsDirectory();

    /// <summary>
    /// Gets the logs directory path.
    /// </summary>
    string GetLogsDirectory();
}
