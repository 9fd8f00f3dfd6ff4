/*
 * STAND-IN: a local stand-in for the release CDN, for trying the launcher on one machine. It is not
 * part of the product.
 *
 * At start it builds a release tree under --root from the stand-in game folder (--game) for the
 * version and build given on the command line, then serves everything under --root as static
 * files (HTTP Range supported) on 127.0.0.1 only:
 *   /releases/manifest.json                               release manifest (ReleaseManifest)
 *   /releases/launcher/config.json                        launcher config (CdnConfig)
 *   /releases/builds/{build}/LorvoTix-{version}-b{build}.zip   game ZIP (unix modes kept)
 *   /releases/builds/{build}/{build}-manifest.json        per-build file list (FileManifest)
 * Sizes and checksums are computed from the files. Starting it again on the same --root with a
 * higher --build publishes that build; the older build folders stay.
 *
 * The manifest's minimum supported release is version 1.0.0, build 1.
 *
 * Arguments: --port PORT (default 5080), --root DIR (default a temp folder), --game DIR (default
 * stubs/game), --version 1.0.0, --build 1, --alert info|warning|danger|off, --hosts off (no hosts
 * entries in either JSON), --launcher-config FILE (writes manifestUrl, configUrl and
 * disableUrlMigration into that launcher config.json, keeping its other keys).
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using EvneVio.Core.Models;
using Microsoft.Extensions.FileProviders;

var opts = ParseArgs(args);
string Opt(string name, string fallback) => opts.TryGetValue(name, out var v) ? v : fallback;

// The server always binds 127.0.0.1.
var port = int.Parse(Opt("port", "5080"));
var baseUrl = $"http://127.0.0.1:{port}";

var version = Opt("version", "1.0.0");
if (!int.TryParse(Opt("build", "1"), out var build) || build < 0) return Fail("--build must be a number");
var root = Path.GetFullPath(Opt("root", Path.Combine(Path.GetTempPath(), "lorvotix-release-root")));
var game = Path.GetFullPath(opts.TryGetValue("game", out var g) ? g : FindGameFolder() ?? "");
if (!Directory.Exists(game)) return Fail($"game folder not found: '{game}' (give --game DIR)");

var json = new JsonSerializerOptions
{
    WriteIndented = true,
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
};

BuildReleaseTree();

if (opts.TryGetValue("launcher-config", out var launcherConfigPath))
    WriteLauncherConfig(launcherConfigPath);

var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = Array.Empty<string>() });
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.WebHost.UseUrls(baseUrl);
var app = builder.Build();
app.UseStaticFiles(new StaticFileOptions
{
    FileProvider = new PhysicalFileProvider(root),
    ServeUnknownFileTypes = true,
    DefaultContentType = "application/octet-stream",
    OnPrepareResponse = ctx => ctx.Context.Response.Headers.CacheControl = "no-cache",
});
await app.StartAsync();
Console.WriteLine($"Release root: {root}");
Console.WriteLine($"Manifest: {baseUrl}/releases/manifest.json");
Console.WriteLine($"Config: {baseUrl}/releases/launcher/config.json");
Console.WriteLine($"Listening on {baseUrl}");
await app.WaitForShutdownAsync();
return 0;

void BuildReleaseTree()
{
    var releases = Path.Combine(root, "releases");
    var buildDir = Path.Combine(releases, "builds", build.ToString());
    var staging = Path.Combine(buildDir, "files");
    if (Directory.Exists(buildDir)) Directory.Delete(buildDir, recursive: true);
    Directory.CreateDirectory(staging);

    // Copy the game, then add a data file naming this build, so every build differs.
    foreach (var src in Directory.EnumerateFiles(game, "*", SearchOption.AllDirectories))
    {
        var dest = Path.Combine(staging, Path.GetRelativePath(game, src));
        Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
        File.Copy(src, dest);
    }
    Directory.CreateDirectory(Path.Combine(staging, "data"));
    File.WriteAllText(Path.Combine(staging, "data", "build.txt"), $"version {version} build {build}\n");

    var files = Directory.EnumerateFiles(staging, "*", SearchOption.AllDirectories)
        .Select(f => (Full: f, Rel: Path.GetRelativePath(staging, f).Replace('\\', '/')))
        .OrderBy(f => f.Rel, StringComparer.Ordinal).ToList();

    // ZIP: entries at the archive root, forward slashes, a fixed time (same files give the same
    // bytes), unix mode in the high 16 bits of ExternalAttributes so extraction restores it.
    var zipName = $"LorvoTix-{version}-b{build}.zip";
    var zipPath = Path.Combine(buildDir, zipName);
    using (var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
    {
        foreach (var (full, rel) in files)
        {
            var entry = zip.CreateEntry(rel, CompressionLevel.Optimal);
            entry.LastWriteTime = new DateTimeOffset(2024, 1, 1, 0, 0, 0, TimeSpan.Zero);
            entry.ExternalAttributes = (0x8000 | UnixMode(full, rel)) << 16; // S_IFREG | mode
            using var input = File.OpenRead(full);
            using var output = entry.Open();
            input.CopyTo(output);
        }
    }

    var fileManifest = new FileManifest
    {
        Version = version,
        Build = build,
        GeneratedUtc = DateTime.UtcNow.ToString("o"),
        Files = files.Select(f => new FileEntry
        {
            Path = f.Rel,
            Checksum = Sha256(f.Full),
            SizeBytes = new FileInfo(f.Full).Length,
        }).ToList(),
    };
    fileManifest.FileCount = fileManifest.Files.Count;
    fileManifest.TotalSizeBytes = fileManifest.Files.Sum(f => f.SizeBytes);
    var fileManifestName = $"{build}-manifest.json";
    WriteJson(Path.Combine(buildDir, fileManifestName), fileManifest);
    Directory.Delete(staging, recursive: true);

    List<HostEntry>? hosts = Opt("hosts", "on") == "off" ? null : new()
    {
        new() { Domain = "game.lorvotix.test", Target = "127.0.0.2" },
        new() { Domain = "api.lorvotix.test", Target = "127.0.0.3" },
    };
    var buildUrl = $"{baseUrl}/releases/builds/{build}";
    var manifest = new ReleaseManifest
    {
        Channel = "prod",
        Latest = new ReleaseVersionInfo
        {
            Version = version,
            Build = build,
            Notes = $"Stand-in build {build}",
            Changelog = $"Version {version} (build {build}) of the stand-in game.",
            PublishedUtc = DateTime.UtcNow.ToString("o"),
        },
        MinSupported = new ReleaseVersionInfo { Version = "1.0.0", Build = 1 },
        Hosts = hosts,
    };
    manifest.Platforms.Windows.DownloadUrl = $"{buildUrl}/{zipName}";
    manifest.Platforms.Windows.FileManifestUrl = $"{buildUrl}/{fileManifestName}";
    manifest.Platforms.Windows.ZipChecksum = Sha256(zipPath);
    manifest.Platforms.Windows.ZipSizeBytes = new FileInfo(zipPath).Length;
    WriteJson(Path.Combine(releases, "manifest.json"), manifest);

    var alert = Opt("alert", "info");
    var config = new CdnConfig
    {
        Hosts = hosts,
        HtmlContent = new()
        {
            ["updates"] = new()
            {
                ["en"] = Html("en", "Updates", $"Version {version} (build {build}) is available."),
                ["de"] = Html("de", "Neuigkeiten", $"Version {version} (Build {build}) ist verfügbar."),
                ["ar"] = Html("ar", "التحديثات", $"الإصدار {version} (البناء {build}) متاح الآن."),
            },
            ["welcome"] = new()
            {
                ["en"] = Html("en", "Welcome", "This page comes from the local stand-in release server."),
                ["de"] = Html("de", "Willkommen", "Diese Seite kommt vom lokalen Ersatz-Release-Server."),
                ["ar"] = Html("ar", "مرحبا", "هذه الصفحة من خادم الإصدارات المحلي البديل."),
            },
        },
        Alert = new AlertBanner
        {
            Active = alert != "off",
            Severity = alert == "off" ? "info" : alert,
            Messages = new()
            {
                ["en"] = $"Stand-in server: build {build} is published.",
                ["de"] = $"Ersatz-Server: Build {build} ist veröffentlicht.",
                ["ar"] = $"الخادم البديل: تم نشر البناء {build}.",
            },
        },
    };
    WriteJson(Path.Combine(releases, "launcher", "config.json"), config);
}

void WriteLauncherConfig(string path)
{
    path = Path.GetFullPath(path);
    var node = File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path)) as JsonObject ?? new() : new JsonObject();
    node["manifestUrl"] = $"{baseUrl}/releases/manifest.json";
    node["configUrl"] = $"{baseUrl}/releases/launcher/config.json";
    node["disableUrlMigration"] = true;
    Directory.CreateDirectory(Path.GetDirectoryName(path)!);
    File.WriteAllText(path, node.ToJsonString(json));
    Console.WriteLine($"Launcher config: {path}");
}

void WriteJson<T>(string path, T value)
{
    Directory.CreateDirectory(Path.GetDirectoryName(path)!);
    File.WriteAllText(path, JsonSerializer.Serialize(value, json));
}

static string Html(string lang, string title, string text)
{
    var dir = lang == "ar" ? "rtl" : "ltr";
    return $"<!DOCTYPE html><html lang=\"{lang}\" dir=\"{dir}\"><head><meta charset=\"utf-8\"><style>body {{ font-family: 'Inter', 'Noto Sans Arabic', 'Segoe UI', Arial, sans-serif; }}</style></head>"
        + $"<body><h1>{title}</h1><p>{text}</p></body></html>";
}

static string Sha256(string path)
{
    using var s = File.OpenRead(path);
    return Convert.ToHexStringLower(SHA256.HashData(s));
}

static int UnixMode(string path, string rel)
{
    var mode = OperatingSystem.IsWindows() ? 0b110_100_100 : (int)File.GetUnixFileMode(path);
    return rel == "LorvoTixRoK" ? mode | 0b001_001_001 : mode; // the game script is always executable
}

static string? FindGameFolder()
{
    foreach (var start in new[] { AppContext.BaseDirectory, Directory.GetCurrentDirectory() })
        for (var d = new DirectoryInfo(start); d != null; d = d.Parent)
            foreach (var candidate in new[] { Path.Combine(d.FullName, "game"), Path.Combine(d.FullName, "stubs", "game") })
                if (File.Exists(Path.Combine(candidate, "LorvoTixRoK"))) return candidate;
    return null;
}

static Dictionary<string, string> ParseArgs(string[] args)
{
    var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    for (var i = 0; i < args.Length; i++)
    {
        if (!args[i].StartsWith("--")) continue;
        var name = args[i][2..];
        var eq = name.IndexOf('=');
        if (eq >= 0) result[name[..eq]] = name[(eq + 1)..];
        else if (i + 1 < args.Length && !args[i + 1].StartsWith("--")) result[name] = args[++i];
        else result[name] = "true";
    }
    return result;
}

static int Fail(string message)
{
    Console.Error.WriteLine($"ReleaseServer: {message}");
    return 2;
}
