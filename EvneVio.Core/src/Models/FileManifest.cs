/*
 * Defines the stages an update moves through and the JSON shape of a per-build file list. Each
 * entry carries a path, a SHA-256 checksum and a size in bytes, so installed files can be checked
 * one entry at a time.
 */
using System.Text.Json.Serialization;

namespace EvneVio.Core.Models;

/// <summary>
/// Idle is the first member and therefore the default value of a fresh UpdateStage field.
/// </summary>
public enum UpdateStage
{
    Idle,
    CheckingForUpdates,
    FetchingManifest,
    Downloading,
    VerifyingZip,
    Extracting,
    VerifyingFiles,
    BackingUp,
    Applying,
    ConfiguringHosts,
    CleaningUp,
    Complete,
    Failed,
    Cancelled
}

/// <summary>
/// Per-file manifest structure matching the {build}-manifest.json schema from the Publisher.
/// Used for verification and repair operations.
/// </summary>
public class FileManifest
{
    [JsonPropertyName("version")]
    public string Version { get; set; } = "";

    [JsonPropertyName("build")]
    public int Build { get; set; }

    [JsonPropertyName("generatedUtc")]
    public string GeneratedUtc { get; set; } = "";

    [JsonPropertyName("totalSizeBytes")]
    public long TotalSizeBytes { get; set; }

    [JsonPropertyName("fileCount")]
    public int FileCount { get; set; }

    [JsonPropertyName("files")]
    public List<FileEntry> Files { get; set; } = new();
}

public class FileEntry
{
    [JsonPropertyName("path")]
    public string Path { get; set; } = "";

    [JsonPropertyName("checksum")]
    public string Checksum { get; set; } = ""; // SHA256, lowercase hex

    [JsonPropertyName("sizeBytes")]
    public long SizeBytes { get; set; }
}
