using System.Globalization;

namespace EvneVio.Core.Services;

/// <summary>
/// Message catalog for localized strings.
/// </summary>
public interface ILocalizationService
{
    /// <summary>
    /// Gets the current language culture code.
    /// </summary>
    SupportedLanguage CurrentLanguage { get; }

    /// <summary>
    /// Gets the current culture info.
    /// </summary>
    CultureInfo CurrentCulture { get; }

    /// <summary>
    /// Gets a localized string by key.
    /// </summary>
    /// <param name="key">Resource key.</param>
    /// <returns>Localized string.</returns>
    string GetString(string key);

    /// <summary>
    /// Gets a localized string with format arguments.
    /// </summary>
    /// <param name="key">Resource key.</param>
    /// <param name="args">Format arguments.</param>
    /// <returns>Formatted localized string.</returns>
    string GetString(string key, params object[] args);

    /// <summary>
    /// Sets the current language.
    /// </summary>
    /// <param name="language">Language to set.</param>
    void SetLanguage(SupportedLanguage language);

    /// <summary>
    /// Detects the system language.
    /// </summary>
    /// <returns>Detected language, or English if unknown.</returns>
    SupportedLanguage DetectSystemLanguage();

    /// <summary>
    /// Gets available languages.
    /// </summary>
    IReadOnlyList<SupportedLanguage> GetAvailableLanguages();

    /// <summary>
    /// Gets the display name for a language.
    /// </summary>
    string GetLanguageDisplayName(SupportedLanguage language);

    /// <summary>
    /// Gets the culture code for a language.
    /// </summary>
    string GetLanguageCultureCode(SupportedLanguage language);

    /// <summary>
    /// Whether the current language is right-to-left.
    /// </summary>
    bool IsRtlLanguage { get; }

    /// <summary>
    /// Raised when the language changes.
    /// </summary>
    event EventHandler? LanguageChanged;
}
