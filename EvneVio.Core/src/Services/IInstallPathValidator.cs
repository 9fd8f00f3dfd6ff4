/*
 * Checks a proposed install directory for one app and reports the outcome in an
 * InstallPathValidationResult. IsProtectedPath answers the system-location question on its own.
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
