using EvneVio.Core.Services;

namespace EvneVio.ViewModels;

/// <summary>Static access to <see cref="ILocalizationService"/> for XAML and AXAML.</summary>
public static class LauncherLocalization
{
    public static ILocalizationService? Localization { get; set; }

    public static string L(string key) => Localization?.GetString(key) ?? key;

    public static string L(string key, params object[] args) =>
        Localization?.GetString(key, args) ?? key;
}
