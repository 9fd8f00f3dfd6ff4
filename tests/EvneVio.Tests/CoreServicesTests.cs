/*
 * Tests the core launcher services against a loopback HTTP server and a throwaway data folder.
 * xUnit builds a new instance for each test, so each test gets its own temp directory as
 * XDG_DATA_HOME, and ConfigurationService puts its config and cache files there. Dispose restores
 * the previous variable and deletes the folder. The nested Server answers from its mutable Routes
 * table. A test can serve a body, then clear Routes so later requests get 404, and check that the
 * services fall back to a cache or return null.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using EvneVio.Core;
using EvneVio.Core.Models;
using EvneVio.Core.Services;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace EvneVio.Tests;

/// <summary>
/// The "DataFolder" collection turns off parallel runs, because these tests change the process-wide
/// XDG_DATA_HOME.
/// </summary>
[Collection("DataFolder")]
public sealed class CoreServicesTests : IDisposable
{
    private readonly string _dataHome = Directory.CreateTempSubdirectory("evnevio-core-").FullName;
    /// <summary>
    /// Field initializers run before the constructor, so this reads the value from before the
    /// constructor replaces it.
    /// </summary>
    private readonly string? _oldDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    private readonly ConfigurationService _config = new(NullLogger<ConfigurationService>.Instance);
    private readonly HttpClient _http = new();
    private readonly Server _server = new();

    public CoreServicesTests() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dataHome);

    public void Dispose()
    {
        // Restoring the variable first keeps later tests from resolving paths inside the folder
        // deleted below.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _oldDataHome);
        _server.Dispose();
        _http.Dispose();
        Directory.Delete(_dataHome, recursive: true);
    }

    [Fact]
    public void EvaluateUpdate_InstallsUpdatesAndBlocksRevokedBuilds()
    {
        var service = new ManifestService(NullLogger<ManifestService>.Instance, _http, _config);
        var manifest = new ReleaseManifest
        {
            Latest = new() { Version = "2.0.0", Build = 10, Changelog = "notes" },
            MinSupported = new() { Build = 5 },
            Platforms = new() { Windows = new() { DownloadUrl = "u", ZipChecksum = "c", ZipSizeBytes = 9, FileManifestUrl = "f" } }
        };

        // With no installed version or build, the result is a fresh install of the latest build
        // with the Windows platform fields.
        var install = service.EvaluateUpdate(manifest, null, null);
        Assert.True(install.UpdateAvailable);
        Assert.Equal((10, "u", "c", 9L, "f", "notes"), (install.TargetBuild!.Value, install.DownloadUrl, install.ZipChecksum, install.ZipSizeBytes!.Value, install.FileManifestUrl, install.Changelog));
        // The installed build equals Latest.Build (10), so there is nothing to update.
        Assert.False(service.EvaluateUpdate(manifest, "2.0.0", 10).UpdateAvailable);
        // Build 7 is at least MinSupported (5) but below 10, so the update is offered but not
        // mandatory.
        var newer = service.EvaluateUpdate(manifest, "1.5.0", 7);
        Assert.True(newer.UpdateAvailable && !newer.IsMandatory);
        // Build 3 is below MinSupported 5, so the update is mandatory.
        Assert.True(service.EvaluateUpdate(manifest, "1.0.0", 3).IsMandatory);

        // Once latest build 10 is revoked, the same build-7 client from above gets no update, and
        // Reason explains why.
        manifest.RevokedBuilds = [10];
        var revoked = service.EvaluateUpdate(manifest, "1.5.0", 7);
        Assert.False(revoked.UpdateAvailable);
        Assert.Contains("revoked", revoked.Reason);
    }

    [Fact]
    public async Task FetchManifest_CachesOnSuccess_AndGivesNullOnFailure()
    {
        var service = new ManifestService(NullLogger<ManifestService>.Instance, _http, _config);
        // The key must match AbsolutePath, with its leading slash, while Url already ends in a
        // slash.
        _server.Routes["/manifest.json"] = """{"latest":{"version":"1.2.0","build":12}}""";

        Assert.Equal(12, (await service.FetchManifestAsync(_server.Url + "manifest.json"))!.Latest.Build);
        // With Routes empty the fetch gets 404 and returns null, but the copy cached by the first
        // fetch is still readable.
        _server.Routes.Clear();
        Assert.Null(await service.FetchManifestAsync(_server.Url + "manifest.json"));
        Assert.Null(await service.FetchFileManifestAsync(_server.Url + "12-manifest.json"));
        Assert.Equal(12, (await service.GetCachedManifestAsync())!.Latest.Build);
    }

    [Fact]
    public async Task Load_MigratesConfigUrlUnlessDisabled_AndFillsDefaultInstallPath()
    {
        var baseDir = _config.GetBaseDirectory();
        Assert.StartsWith(_dataHome, baseDir);
        Assert.Equal(baseDir, Path.GetDirectoryName(_config.GetDefaultInstallPath()));

        // The old ConfigUrl is replaced with BuildEnvironment.ConfigUrl, written back to the file,
        // and the empty InstallPath is filled with the default.
        await WriteConfigAsync(new() { ConfigUrl = "http://127.0.0.1:1/old.json" });
        var migrated = await _config.LoadAsync();
        Assert.Equal(BuildEnvironment.ConfigUrl, migrated.ConfigUrl);
        Assert.Contains(BuildEnvironment.ConfigUrl, await File.ReadAllTextAsync(_config.GetConfigFilePath()));
        Assert.Equal(_config.GetDefaultInstallPath(), migrated.InstallPath);

        // With DisableUrlMigration set, the same load keeps the local URL.
        await WriteConfigAsync(new() { ConfigUrl = "http://127.0.0.1:1/local.json", DisableUrlMigration = true });
        Assert.Equal("http://127.0.0.1:1/local.json", (await _config.LoadAsync()).ConfigUrl);
    }

    [Fact]
    public async Task FetchHtml_UsesFetchedConfig_ElseCache_ElseNull()
    {
        var cdnConfig = new CdnConfigService(NullLogger<CdnConfigService>.Instance, _http, _config);
        var content = new CdnContentService(cdnConfig, _config);
        await WriteConfigAsync(new() { ConfigUrl = _server.Url + "config.json", DisableUrlMigration = true });
        _server.Routes["/config.json"] = """{"htmlContent":{"updates":{"en":"<p>v1</p>"}}}""";

        Assert.Equal("<p>v1</p>", await content.FetchHtmlAsync("updates", "en"));
        // Only "en" exists for "updates", so another language gives null instead of a fallback.
        Assert.Null(await content.FetchHtmlAsync("updates", "ar"));
        _server.Routes.Clear();
        // The server now returns 404, so the HTML comes from the cached config file.
        Assert.Equal("<p>v1</p>", await content.FetchHtmlAsync("updates", "en"));
        // With neither the server nor the cache file left, there is no source and the result is
        // null.
        File.Delete(Path.Combine(_config.GetBaseDirectory(), "cdn-config-cache.json"));
        Assert.Null(await content.FetchHtmlAsync("updates", "en"));
    }

    [Fact]
    public async Task Download_ResumesThePartialFile_AndKeepsItOnAnErrorStatus()
    {
        var downloads = new DownloadService(NullLogger<DownloadService>.Instance, _http);
        var path = Path.Combine(_dataHome, "game.zip");
        _server.Routes["/game.zip"] = "0123456789abcdef";
        // A 4-byte partial stands for an interrupted 16-byte download.
        await File.WriteAllTextAsync(path + ".partial", "0123");

        // A 404 fails the download but leaves the partial file untouched for a later resume.
        Assert.False((await downloads.DownloadWithResumeAsync(_server.Url + "gone.zip", path, 16)).Success);
        Assert.Equal("0123", await File.ReadAllTextAsync(path + ".partial"));

        // Another process holds the partial file for the first two opens; the 206 tail is appended.
        var held = new FileStream(path + ".partial", FileMode.Open, FileAccess.Read, FileShare.None);
        // The lock is released after 1.5 s, so the opens that follow succeed.
        _ = Task.Delay(1500).ContinueWith(_ => held.Dispose());
        Assert.True((await downloads.DownloadWithResumeAsync(_server.Url + "game.zip", path, 16)).Success);
        // The final file is the partial's 4 bytes plus the 12 bytes the server returns for
        // bytes=4-.
        Assert.Equal("0123456789abcdef", await File.ReadAllTextAsync(path));
    }

    [Fact]
    public void Typography_SplitsMixedScriptWords_ButNotScriptOrStyleCode()
    {
        // Text inside style and script must stay unchanged; only the paragraph's "E世" is split
        // into one span per script.
        var html = HtmlTypography.Apply("<body><style>p{content:'B世'}</style><script>var s='D世';</script><p>E世</p></body>", "en");
        Assert.Equal("<body><style>p{content:'B世'}</style><script>var s='D世';</script><p><span>E</span><span>世</span></p></body>", html);
    }

    private async Task WriteConfigAsync(LauncherConfig config)
    {
        // A fresh temp folder has no base directory yet, so it is created before the write.
        Directory.CreateDirectory(_config.GetBaseDirectory());
        await File.WriteAllTextAsync(_config.GetConfigFilePath(), JsonSerializer.Serialize(config));
    }

    /// <summary>Serves Routes on a free 127.0.0.1 port, with "Range: bytes=N-"; any other path gets 404.</summary>
    private sealed class Server : IDisposable
    {
        private readonly HttpListener _listener = new();
        public Dictionary<string, string> Routes { get; } = new();
        public string Url { get; }

        public Server()
        {
            Url = $"http://127.0.0.1:{LauncherHarness.FreePort()}/";
            _listener.Prefixes.Add(Url);
            _listener.Start();
            // The loop runs in the background, so the constructor returns as soon as the listener
            // is bound.
            _ = Task.Run(ServeAsync);
        }

        private async Task ServeAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                // GetContextAsync throws after Dispose closes the listener, and the catch ends the
                // loop.
                try { ctx = await _listener.GetContextAsync(); } catch { return; }
                var found = Routes.TryGetValue(ctx.Request.Url!.AbsolutePath, out var body);
                ctx.Response.StatusCode = found ? 200 : 404;
                // A missing route sends an empty body with 404.
                var bytes = Encoding.UTF8.GetBytes(body ?? "");
                // "Range: bytes=N-" gets the bytes from N on, as 206
                if (found && ctx.Request.Headers["Range"] is { } range)
                {
                    ctx.Response.StatusCode = 206;
                    // For "bytes=4-", this strips the prefix and the dash, parses 4, and sends
                    // bytes[4..].
                    bytes = bytes[int.Parse(range["bytes=".Length..].TrimEnd('-'))..];
                }
                await ctx.Response.OutputStream.WriteAsync(bytes);
                ctx.Response.Close();
            }
        }

        /// <summary>
        /// Closing the listener makes the pending GetContextAsync throw, which stops ServeAsync.
        /// </summary>
        public void Dispose() => _listener.Close();
    }
}
