/*
 * Maps the release list JSON to typed objects: a channel, the latest and minimum-supported version
 * records, per-platform download data, optional host redirects and an optional list of revoked
 * build numbers. Non-nullable members start as empty strings or fresh objects, so a missing
 * section yields blank values rather than null. Hosts and RevokedBuilds stay null when their keys
 * are absent. Deserialization only builds the object graph; nothing here validates or compares
 * versions.
 */
using System.Text.Json.Serialization;

namespace EvneVio.Core.Models;

/// <summary>
/// Root manifest structure matching the latest.json schema from the Publisher.
/// </summary>
public class ReleaseManifest
{
    /// <summary>
    /// Defaults to "prod" when the field is missing from the JSON.
    /// </summary>
    [JsonPropertyName("channel")]
    public string Channel { get; set; } = "prod";

    [JsonPropertyName("latest")]
    public ReleaseVersionInfo Latest { get; set; } = new();

    /// <summary>
    /// When the key is absent this holds an empty version and build 0, so any build comparison
    /// against it sees 0.
    /// </summary>
    [JsonPropertyName("minSupported")]
    public ReleaseVersionInfo MinSupported { get; set; } = new();

    [JsonPropertyName("platforms")]
    public ReleasePlatforms Platforms { get; set; } = new();

    /// <summary>
    /// Null when the JSON omits the key, which is distinct from an empty list.
    /// </summary>
    [JsonPropertyName("hosts")]
    public List<HostEntry>? Hosts { get; set; }
    
    /// <summary>
    /// List of build numbers that are known to be broken or problematic.
    /// Updates to these builds will be blocked.
    /// </summary>
    [JsonPropertyName("revokedBuilds")]
    public List<int>? RevokedBuilds { get; set; }
}

public class ReleaseVersionInfo
{
    [JsonPropertyName("version")]
    public string Version { get; set; } = "";

    /// <summary>
    /// Integer build number, 0 when missing from the JSON.
    /// </summary>
    [JsonPropertyName("build")]
    public int Build { get; set; }

    [JsonPropertyName("notes")]
    public string Notes { get; set; } = "";

    [JsonPropertyName("changelog")]
    public string Changelog { get; set; } = "";

    [JsonPropertyName("publishedUtc")]
    public string PublishedUtc { get; set; } = "";
}

/// <summary>
/// Every platform block is created empty up front, so a manifest listing only Windows still yields
/// non-null Android, iOS, Mac and Linux objects holding default values.
/// </summary>
public class ReleasePlatforms
{
    [JsonPropertyName("windows")]
    public ReleasePlatformWindows Windows { get; set; } = new();

    [JsonPropertyName("android")]
    public ReleasePlatformAndroid Android { get; set; } = new();

    [JsonPropertyName("ios")]
    public ReleasePlatformIos Ios { get; set; } = new();

    [JsonPropertyName("mac")]
    public ReleasePlatformMac Mac { get; set; } = new();

    [JsonPropertyName("linux")]
    public ReleasePlatformLinux Linux { get; set; } = new();
}

public class ReleasePlatformWindows
{
    [JsonPropertyName("downloadUrl")]
    public string DownloadUrl { get; set; } = "";

    [JsonPropertyName("fileManifestUrl")]
    public string FileManifestUrl { get; set; } = "";

    [JsonPropertyName("zipChecksum")]
    public string ZipChecksum { get; set; } = "";

    /// <summary>
    /// Stored as a long so archives over 2 GB fit; 0 when missing.
    /// </summary>
    [JsonPropertyName("zipSizeBytes")]
    public long ZipSizeBytes { get; set; }

    [JsonPropertyName("executableName")]
    public string? ExecutableName { get; set; }

    [JsonPropertyName("hostsDomain")]
    public string? HostsDomain { get; set; }

    [JsonPropertyName("hostsTarget")]
    public string? HostsTarget { get; set; }
}

public class ReleasePlatformAndroid
{
    /// <summary>
    /// Whether in-app game updates are enabled for this platform.
    /// Android should be set to false - players update through Play Store.
    /// </summary>
    [JsonPropertyName("inAppUpdatesEnabled")]
    public bool InAppUpdatesEnabled { get; set; } = false;

    [JsonPropertyName("playStoreUrl")]
    public string PlayStoreUrl { get; set; } = "";
}

public class ReleasePlatformIos
{
    [JsonPropertyName("appStoreUrl")]
    public string AppStoreUrl { get; set; } = "";
}

public class ReleasePlatformMac
{
    [JsonPropertyName("downloadUrl")]
    public string DownloadUrl { get; set; } = "";
}

public class ReleasePlatformLinux
{
    [JsonPropertyName("downloadUrl")]
    public string DownloadUrl { get; set; } = "";
}

public class HostEntry
{
    [JsonPropertyName("domain")]
    public string Domain { get; set; } = "";

    [JsonPropertyName("target")]
    public string Target { get; set; } = "";
}
