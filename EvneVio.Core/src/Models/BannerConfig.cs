/*
 * Describes the JSON shape of the remote launcher config: optional host redirect entries, HTML
 * snippets nested two string keys deep, and an optional alert banner. Every top-level member is
 * nullable, so a document missing a section still deserializes and callers must check each part
 * for null.
 */
using System.Text.Json.Serialization;

namespace EvneVio.Core.Models;

/// <summary>
/// Root structure of the CDN config-v2.json file.
/// </summary>
public class CdnConfig
{
    [JsonPropertyName("hosts")]
    public List<HostEntry>? Hosts { get; set; }

    [JsonPropertyName("htmlContent")]
    public Dictionary<string, Dictionary<string, string>>? HtmlContent { get; set; }

    [JsonPropertyName("alert")]
    public AlertBanner? Alert { get; set; }
}

/// <summary>
/// Alert banner configuration from CDN.
/// </summary>
public class AlertBanner
{
    /// <summary>
    /// Defaults to false, so an alert object without this field stays hidden.
    /// </summary>
    [JsonPropertyName("active")]
    public bool Active { get; set; }

    /// <summary>
    /// Severity level: "info", "warning", or "danger".
    /// </summary>
    [JsonPropertyName("severity")]
    public string Severity { get; set; } = "info";
    
    /// <summary>
    /// Multi-language messages: { "en": "...", "ar": "...", etc. }
    /// </summary>
    [JsonPropertyName("messages")]
    public Dictionary<string, string>? Messages { get; set; }
}
