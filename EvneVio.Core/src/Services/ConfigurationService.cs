/*
 * Keeps the launcher settings in config.json under the local data folder and names the files and
 * folders that live beside it: pending-update.json, downloads/, staging/, backups/ and logs/. The
 * path getters only build paths; whoever writes into a folder creates it. Loading fills in
 * defaults for a missing or unreadable file, applies the ConfigURL migration unless
 * disableUrlMigration is set, and turns an empty install path into the default one.
 */
using EvneVio.Core.Models;
using Microsoft.Extensions.Logging;
using System.Text.Json;

namespace EvneVio.Core.Services;

public class ConfigurationService : IConfigurationService
{
    private static readonly JsonSerializerOptions WriteOptions = new() { WriteIndented = true };
    private readonly ILogger<ConfigurationService> _logger;

    public ConfigurationService(ILogger<ConfigurationService> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// The migration is saved before the install path is filled in, so the default install path is
    /// returned to the caller but not written to config.json by the load itself.
    /// </summary>
    public async Task<LauncherConfig> LoadAsync(CancellationToken ct = default)
    {
        var path = GetConfigFilePath();
        var config = new LauncherConfig();
        if (File.Exists(path))
        {
            try
            {
                config = JsonSerializer.Deserialize<LauncherConfig>(await File.ReadAllTextAsync(path, ct)) ?? config;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogWarning(ex, "Could not read {Path}, using default settings", path);
            }
        }

        if (!config.DisableUrlMigration && config.ConfigUrl != BuildEnvironment.ConfigUrl)
        {
            _logger.LogInformation("Migrating configUrl {Old} -> {New}", config.ConfigUrl, BuildEnvironment.ConfigUrl);
            config.ConfigUrl = BuildEnvironment.ConfigUrl;
            await SaveAsync(config, ct);
        }

        if (string.IsNullOrWhiteSpace(config.InstallPath))
            config.InstallPath = GetDefaultInstallPath();
        return config;
    }

    /// <summary>
    /// Writes to a temporary file and renames it over config.json, so a reader never sees a
    /// half-written file and two concurrent saves do not collide.
    /// </summary>
    public async Task SaveAsync(LauncherConfig config, CancellationToken ct = default)
    {
        Directory.CreateDirectory(GetBaseDirectory());
        var path = GetConfigFilePath();
        var tempPath = $"{path}.{Guid.NewGuid():N}.tmp";
        await File.WriteAllTextAsync(tempPath, JsonSerializer.Serialize(config, WriteOptions), ct);
        File.Move(tempPath, path, overwrite: true);
    }

    /// <summary>
    /// Resolved on every call, so it follows the current LocalApplicationData (XDG_DATA_HOME on
    /// Linux).
    /// </summary>
    public string GetBaseDirectory() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), BuildEnvironment.DataFolderName);

    public string GetConfigFilePath() => Path.Combine(GetBaseDirectory(), "config.json");

    public string GetDefaultInstallPath() => GetDefaultInstallPath(AppDefinition.CreateRoK().InstallSubdirectory);

    /// <summary>
    /// A subfolder of the base folder, never the base folder itself, since an install folder
    /// holding backups/ could not be moved into it.
    /// </summary>
    public string GetDefaultInstallPath(string appSubfolder) => Path.Combine(GetBaseDirectory(), appSubfolder);

    public string GetPendingUpdateFilePath() => Path.Combine(GetBaseDirectory(), "pending-update.json");

    public string GetDownloadsDirectory() => Path.Combine(GetBaseDirectory(), "downloads");

    public string GetStagingDirectory() => Path.Combine(GetBaseDirectory(), "staging");

    public string GetBackupsDirectory() => Path.Combine(GetBaseDirectory(), "backups");

    public string GetLogsDirectory() => Path.Combine(GetBaseDirectory(), "logs");
}
