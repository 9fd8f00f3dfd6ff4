/*
 * Serves the interface texts of the ten supported languages. Each language has one flat JSON file,
 * <culture code>.json (key -> text), in the folder passed to the constructor; all of them are read
 * once at start, and a missing or malformed file leaves that language empty. A lookup falls back
 * from the current language to English and then to the key itself. The service starts in the
 * system language; SetLanguage switches language and culture and raises LanguageChanged.
 */
using System.Globalization;
using System.Text.Json;

namespace EvneVio.Core.Services;

public class LocalizationService : ILocalizationService
{
    private static readonly SupportedLanguage[] Languages = Enum.GetValues<SupportedLanguage>();

    private static readonly Dictionary<SupportedLanguage, (string Code, string Name)> LanguageInfo = new()
    {
        [SupportedLanguage.English] = ("en", "English"),
        [SupportedLanguage.Spanish] = ("es", "Español"),
        [SupportedLanguage.French] = ("fr", "Français"),
        [SupportedLanguage.German] = ("de", "Deutsch"),
        [SupportedLanguage.ChineseSimplified] = ("zh-CN", "简体中文"),
        [SupportedLanguage.Japanese] = ("ja", "日本語"),
        [SupportedLanguage.Korean] = ("ko-KR", "한국어"),
        [SupportedLanguage.Russian] = ("ru", "Русский"),
        [SupportedLanguage.Arabic] = ("ar", "العربية"),
        [SupportedLanguage.Vietnamese] = ("vi", "Tiếng Việt"),
    };

    private readonly Dictionary<SupportedLanguage, Dictionary<string, string>> _strings = new();

    public LocalizationService(string localizationFolderPath)
    {
        foreach (var language in Languages)
        {
            var file = Path.Combine(localizationFolderPath, GetLanguageCultureCode(language) + ".json");
            try
            {
                _strings[language] = File.Exists(file)
                    ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(file)) ?? new()
                    : new();
            }
            catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
            {
                _strings[language] = new();
            }
        }

        CurrentLanguage = DetectSystemLanguage();
        CurrentCulture = CultureInfo.GetCultureInfo(GetLanguageCultureCode(CurrentLanguage));
    }

    public SupportedLanguage CurrentLanguage { get; private set; }

    public CultureInfo CurrentCulture { get; private set; }

    public bool IsRtlLanguage => CurrentLanguage == SupportedLanguage.Arabic;

    public event EventHandler? LanguageChanged;

    public string GetString(string key)
        => _strings[CurrentLanguage].TryGetValue(key, out var text) || _strings[SupportedLanguage.English].TryGetValue(key, out text)
            ? text
            : key;

    /// <summary>
    /// Formats with the current culture.
    /// </summary>
    public string GetString(string key, params object[] args) => string.Format(CurrentCulture, GetString(key), args);

    /// <summary>
    /// Only this service's CurrentCulture changes; the thread's CultureInfo settings are left alone.
    /// </summary>
    public void SetLanguage(SupportedLanguage language)
    {
        CurrentLanguage = language;
        CurrentCulture = CultureInfo.GetCultureInfo(GetLanguageCultureCode(language));
        LanguageChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Matches the UI culture's two-letter language (so any "zh" culture gives Simplified Chinese);
    /// anything else, the invariant culture included, gives English.
    /// </summary>
    public SupportedLanguage DetectSystemLanguage()
    {
        var twoLetter = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
        return Languages.FirstOrDefault(l => GetLanguageCultureCode(l).Split('-')[0] == twoLetter);
    }

    public IReadOnlyList<SupportedLanguage> GetAvailableLanguages() => Languages;

    public string GetLanguageDisplayName(SupportedLanguage language) => LanguageInfo[language].Name;

    public string GetLanguageCultureCode(SupportedLanguage language) => LanguageInfo[language].Code;
}
