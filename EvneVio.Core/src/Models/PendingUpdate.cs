/*
 * Records an update whose files sit in a staging directory but have not yet been applied, saved as
 * JSON so it outlives the running process. CreatedUtc is kept as a string, not a DateTime.
 */
using System.Text.Json.Serialization;

namespace EvneVio.Core.Models;

/// <summary>
/// Persisted record of an update that has been staged but not yet applied.
/// </summary>
public class PendingUpdate
{
    [JsonPropertyName("version")]
    public string Version { get; set; } = "";

    [JsonPropertyName("build")]
    public int Build { get; set; }

    [JsonPropertyName("stagingPath")]
    public string StagingPath { get; set; } = "";

    [JsonPropertyName("createdUtc")]
    public string CreatedUtc { get; set; } = "";

    [JsonPropertyName("manifestUrl")]
    public string? ManifestUrl { get; set; }
}
