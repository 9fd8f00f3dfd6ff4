/*
 * Immutable outcome of path validation. It pairs a localisation key for the interface with an
 * English message for logs and, in some failures, a replacement path.
 */
namespace EvneVio.Core.Services;

/// <summary>
/// Result of install path validation.
/// </summary>
public class InstallPathValidationResult
{
    /// <summary>
    /// Whether the path is valid for installation.
    /// </summary>
    public bool IsValid { get; init; }

    /// <summary>
    /// Localization key of the error if invalid.
    /// </summary>
    public string? ErrorKey { get; init; }

    /// <summary>
    /// Error message in English (for logging).
    /// </summary>
    public string? ErrorMessage { get; init; }

    /// <summary>
    /// Suggested alternative path if the original is invalid.
    /// </summary>
    public string? SuggestedPath { get; init; }

    /// <summary>
    /// ErrorKey, ErrorMessage and SuggestedPath all stay null.
    /// </summary>
    public static InstallPathValidationResult Valid() => new() { IsValid = true };

    public static InstallPathValidationResult Invalid(string errorKey, string errorMessage) => new()
    {
        IsValid = false,
        ErrorKey = errorKey,
        ErrorMessage = errorMessage
    };

    /// <summary>
    /// Validate also uses this for folders it would accept once a subfolder is added. IsValid false
    /// here does not always mean the location is refused; SuggestedPath holds the path to offer
    /// instead.
    /// </summary>
    public static InstallPathValidationResult InvalidWithSuggestion(string errorKey, string errorMessage, string suggestedPath) => new()
    {
        IsValid = false,
        ErrorKey = errorKey,
        ErrorMessage = errorMessage,
        SuggestedPath = suggestedPath
    };
}
