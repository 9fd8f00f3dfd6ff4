/*
 * Checks a proposed install directory for one app and reports the outcome in a value struct
 * holding a valid flag, an optional error, warnings and the app subfolder name. IsProtectedPath
 * answers the system-location question on its own.
 */
namespace EvneVio.Core.Services;

/// <summary>
/// Service for validating install paths.
/// </summary>
public interface IInstallPathValidator
{
    /// <summary>
    /// Validate a proposed install path.
    /// </summary>
    /// <param name="path">Path to validate</param>
    /// <param name="appSubfolder">The app's subdirectory name (e.g., "LorvoTix", "LorvoTixCoD")</param>
    /// <returns>Validation result</returns>
    InstallPathValidationResult Validate(string path, string appSubfolder);

    /// <summary>
    /// Check if a path is a protected system location.
    /// </summary>
    bool IsProtectedPath(string path);
}

/// <summary>
/// Result of install path validation.
/// </summary>
public struct InstallPathValidationResult
{
    public bool Valid { get; set; }
    public string? Error { get; set; }
    /// <summary>
    /// A default-constructed struct leaves this null; only the factory methods guarantee a list, so
    /// results should be built through them.
    /// </summary>
    public List<string> Warnings { get; set; }
    public string AppSubfolder { get; set; }

    /// <summary>
    /// This overload and Failed leave AppSubfolder null despite its non-nullable type.
    /// </summary>
    public static InstallPathValidationResult Ok() => new()
    {
        Valid = true,
        Warnings = new List<string>()
    };

    public static InstallPathValidationResult Ok(string appSubfolder) => new()
    {
        Valid = true,
        Warnings = new List<string>(),
        AppSubfolder = appSubfolder
    };

    public static InstallPathValidationResult Ok(string appSubfolder, string warning) => new()
    {
        Valid = true,
        Warnings = new List<string> { warning },
        AppSubfolder = appSubfolder
    };

    public static InstallPathValidationResult Failed(string error) => new()
    {
        Valid = false,
        Error = error,
        Warnings = new List<string>()
    };
}
