using EvneVio.Core.Services;

namespace EvneVio.ViewModels;

/// <summary>
/// One entry of the language selector.
/// </summary>
public record LanguageItem(SupportedLanguage Language, string DisplayName);
