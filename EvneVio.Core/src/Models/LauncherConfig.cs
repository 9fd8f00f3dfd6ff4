using System.Text.Json.Serialization;

namespace EvneVio.Core.Models;

/// <summary>
/// Persisted launcher settings (config.json).
/// </summary>
public class LauncherConfig
{
    /// <summary>
    /// Custom installation directory. Null/empty means use the default install path.
    /// </summary>
    [JsonPropertyName("installPath")]
    public string InstallPath { get; set; } = "";

    /// <summary>
    /// Override URL for the release manifest (dev/troubleshooting).
    /// </summary>
    [JsonPropertyName("manifestUrl")]
    public string ManifestUrl { get; set; } = "https://releases.example/releases/manifest.json";

    /// <summary>
    /// Override URL for the launcher banner config (dev/troubleshooting).
    /// </summary>
    [JsonPropertyName("configUrl")]
    public string ConfigUrl { get; set; } = "https://releases.example/releases/launcher/config.json";

    /// <summary>
    /// Override URL for launcher self-updates via Velopack (dev/troubleshooting).
    /// </summary>
    [JsonPropertyName("launcherUpdateUrl")]
    public string LauncherUpdateUrl { get; set; } = "https://releases.example/releases/launcher/velopack/windows/";

    /// <summary>
    /// Automatically check for and apply game updates on launch.
    /// </summary>
    [JsonPropertyName("autoUpdate")]
    public bool AutoUpdate { get; set; } = true;

    /// <summary>
    /// Minimize to system tray instead of closing when X is clicked.
    /// </summary>
    [JsonPropertyName("minimizeToTray")]
    public bool MinimizeToTray { get; set; } = true;

    /// <summary>
    /// Number of old version backups to keep during updates.
    /// </summary>
    [JsonPropertyName("maxBackups")]
    public int MaxBackups { get; set; } = 2;

    /// <summary>
    /// Allow resume of interrupted downloads using Range headers.
    /// </summary>
    [JsonPropertyName("downloadResumeEnabled")]
    public bool DownloadResumeEnabled { get; set; } = true;

    /// <summary>
    /// User-selected language code (e.g., "en-US", "ar-SA").
    /// Null/empty uses system language detection.
    /// </summary>
    [JsonPropertyName("language")]
    public string Language { get; set; } = "en-US";

    /// <summary>
    /// User-selected theme ("dark", "light").
    /// </summary>
    [JsonPropertyName("theme")]
    public string Theme { get; set; } = "dark";

    /// <summary>
    /// Last selected application ID (e.g., "rok", "cod").
    /// Used to persist selection across launcher restarts.
    /// </summary>
    [JsonPropertyName("selectedAppId")]
    public string SelectedAppId { get; set; } = "rok";

    /// <summary>
    /// Close the launcher after the game process exits.
    /// Notifies tray (if available) and invokes OnGameExited when launcher stays open.
    /// </summary>
    [JsonPropertyName("closeOnGameExit")]
    public bool CloseOnGameExit { get; set; } = false;

    /// <summary>
    /// Skip ConfigURL migration on next launch (troubleshooting override).
    /// When true, migration will not run even if ConfigURL is outdated.
    /// </summary>
    [JsonPropertyName("disableUrlMigration")]
    public bool DisableUrlMigration { get; set; } = false;
}
