/*
 * Compile-time constants for one environment: remote endpoints, the environment name, the local
 * data folder name, a single-instance base name, a window title suffix and the default game
 * executable. Because they are const, their values are copied into calling code when it compiles.
 */
namespace EvneVio.Core;

/// <summary>
/// Build-time environment constants.
/// </summary>
public static class BuildEnvironment
{
    public const string CdnBase = "https://releases.example/releases";
    public const string ManifestUrl = "https://releases.example/releases/manifest.json";
    public const string ConfigUrl = "https://releases.example/releases/launcher/config.json";
    public const string LauncherUpdateUrl = "https://releases.example/releases/launcher/velopack/windows/";
    public const string EnvironmentName = "prod";
    public const string DataFolderName = "LorvoTix";
    public const string SingleInstanceBaseName = "EvneVio.SingleInstance";
    public const string WindowTitleSuffix = "";
    public const string DefaultGameExecutable = "LorvoTix.exe";
}
