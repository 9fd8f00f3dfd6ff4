using System.Text.Json.Serialization;

namespace EvneVio.Core.Models;

/// <summary>
/// Defines a launchable application/game with its UI configuration and update source.
/// </summary>
public class AppDefinition
{
    /// <summary>
    /// Unique identifier for this app (e.g., "rok", "cod").
    /// </summary>
    [JsonPropertyName("id")]
    public string Id { get; set; } = "";

    /// <summary>
    /// Display name localization key (fallback if API fails).
    /// </summary>
    [JsonPropertyName("nameKey")]
    public string NameKey { get; set; } = "";

    /// <summary>
    /// Header title localization key (fallback if API fails).
    /// </summary>
    [JsonPropertyName("headerTitleKey")]
    public string HeaderTitleKey { get; set; } = "";

    /// <summary>
    /// Slogan localization key (fallback if API fails).
    /// </summary>
    [JsonPropertyName("sloganKey")]
    public string SloganKey { get; set; } = "";

    /// <summary>
    /// Gradient start color for header background (hex format).
    /// </summary>
    [JsonPropertyName("headerGradientStart")]
    public string HeaderGradientStart { get; set; } = "#D4AF37";

    /// <summary>
    /// Gradient end color for header background (hex format).
    /// </summary>
    [JsonPropertyName("headerGradientEnd")]
    public string HeaderGradientEnd { get; set; } = "#B8962E";

    /// <summary>
    /// App image path for display in carousel.
    /// </summary>
    [JsonPropertyName("imagePath")]
    public string ImagePath { get; set; } = "";

    /// <summary>
    /// Release manifest URL for this app.
    /// </summary>
    [JsonPropertyName("manifestUrl")]
    public string ManifestUrl { get; set; } = "";

    /// <summary>
    /// Local features HTML file path for this app (e.g., "features_rok.html").
    /// </summary>
    [JsonPropertyName("featuresHtmlPath")]
    public string FeaturesHtmlPath { get; set; } = "";

    /// <summary>
    /// Whether this app is coming soon (blocks navigation).
    /// </summary>
    [JsonPropertyName("isComingSoon")]
    public bool IsComingSoon { get; set; }

    /// <summary>
    /// Subdirectory name under LocalAppData for installation.
    /// e.g., "LorvoTix" for RoK, "LorvoTixCoD" for CoD.
    /// </summary>
    [JsonPropertyName("installSubdirectory")]
    public string InstallSubdirectory { get; set; } = "";

    /// <summary>
    /// Creates a default Rise of Kingdoms app definition.
    /// </summary>
    public static AppDefinition CreateRoK() => new()
    {
        Id = "rok",
        NameKey = "App.RoK.Name",
        HeaderTitleKey = "App.RoK.HeaderTitle",
        SloganKey = "App.RoK.Slogan",
        HeaderGradientStart = "#F4CF47",
        HeaderGradientEnd = "#D4AF37",
        ImagePath = "avares://EvneVio/Assets/Images/RisePrime.png",
        ManifestUrl = "https://releases.example/releases/manifest.json",
        FeaturesHtmlPath = "features_rok.html",
        IsComingSoon = false,
        InstallSubdirectory = "LorvoTix"
    };

    /// <summary>
    /// Creates a Call of Dragons app definition (coming soon).
    /// </summary>
    public static AppDefinition CreateCoD() => new()
    {
        Id = "cod",
        NameKey = "App.CoD.Name",
        HeaderTitleKey = "App.CoD.HeaderTitle",
        SloganKey = "App.CoD.Slogan",
        HeaderGradientStart = "#FF8C00",
        HeaderGradientEnd = "#FF6600",
        ImagePath = "avares://EvneVio/Assets/Images/CodPrime.png",
        ManifestUrl = "",
        FeaturesHtmlPath = "features_cod.html",
        IsComingSoon = true,
        InstallSubdirectory = "LorvoTixCoD"
    };
}
