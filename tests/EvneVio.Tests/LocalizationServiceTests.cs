/*
 * Checks that LocalizationService loads per-language JSON files from a folder, raises
 * LanguageChanged on each switch, falls back to the English text or to the key itself, and formats
 * placeholders with the chosen language's culture.
 */
using EvneVio.Core.Services;
using Xunit;

namespace EvneVio.Tests;

public class LocalizationServiceTests
{
    [Fact]
    public void SetLanguage_SwitchesTexts_FallsBack_AndFormatsWithCulture()
    {
        var folder = Directory.CreateTempSubdirectory("evnevio-l10n-").FullName;
        try
        {
            File.WriteAllText(Path.Combine(folder, "en.json"), """{"Hi":"Hello","Only.En":"English only","Of":"{0} of {1}"}""");
            // The German file has no "Only.En" entry, so that key must be served from the English
            // file.
            File.WriteAllText(Path.Combine(folder, "de.json"), """{"Hi":"Hallo","Of":"{0} von {1}"}""");
            var service = new LocalizationService(folder);
            var raised = 0;
            service.LanguageChanged += (_, _) => raised++;

            service.SetLanguage(SupportedLanguage.English);
            Assert.Equal("Hello", service.GetString("Hi"));
            service.SetLanguage(SupportedLanguage.German);
            Assert.Equal(2, raised);
            Assert.Equal("Hallo", service.GetString("Hi"));
            Assert.Equal("English only", service.GetString("Only.En"));
            Assert.Equal("Missing.Key", service.GetString("Missing.Key"));
            // German culture writes 1.5 as "1,5", so the comma shows the formatting follows the
            // selected language.
            Assert.Equal("1,5 von 2", service.GetString("Of", 1.5, 2));
        }
        finally
        {
            Directory.Delete(folder, recursive: true);
        }
    }
}
