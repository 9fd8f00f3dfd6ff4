/*
 * Ten interface languages; English is value zero and so the enum's default.
 */
namespace EvneVio.Core.Services;

public enum SupportedLanguage
{
    English,
    Spanish,
    French,
    German,
    ChineseSimplified,
    Japanese,
    Korean,
    Russian,
    Arabic,
    Vietnamese
}
