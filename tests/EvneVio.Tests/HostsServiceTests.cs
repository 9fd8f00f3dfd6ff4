using Avalonia.Headless.XUnit;
using EvneVio.Core.Models;
using EvneVio.Core.Services;
using Microsoft.Extensions.Logging.Abstractions;

namespace EvneVio.Tests;

/// <summary>
/// IHostsService on Linux writes /etc/hosts: these tests run only under tests/run.sh (a private
/// copy of /etc), each from a hosts file of its own writing.
/// </summary>
[Collection("DataFolder")]
public class HostsServiceTests
{
    private const string Original = "127.0.0.1\tlocalhost\n::1\tlocalhost ip6-localhost\n";
    private const string Start = "# LorvoTix Launcher - DO NOT EDIT BELOW";
    private const string End = "# LorvoTix Launcher - DO NOT EDIT ABOVE";
    private static readonly HostEntry Game = new() { Domain = "game.lorvotix.test", Target = "127.0.0.2" };
    private static readonly HostEntry Api = new() { Domain = "api.lorvotix.test", Target = "127.0.0.3" };

    private static void WriteOriginalHosts()
    {
        Assert.True(Environment.GetEnvironmentVariable("PRIVATE_ETC") == "1",
            "Hosts tests write /etc/hosts: run them with tests/run.sh (a private copy of /etc).");
        File.WriteAllText("/etc/hosts", Original);
    }

    /// <summary>HostsService as App registers it (its only dependency is a logger).</summary>
    private static IHostsService NewHostsService()
    {
        WriteOriginalHosts();
        return new HostsService(NullLogger<HostsService>.Instance);
    }

    private static string Hosts() => File.ReadAllText("/etc/hosts").TrimEnd('\n');

    private static string Section(params HostEntry[] entries) =>
        string.Join("\n", new[] { Start }.Concat(entries.Select(e => $"{e.Target}\t{e.Domain}")).Append(End));

    [Fact]
    public async Task ApplyEntries_WritesTheMarkedSection_MatchCheck_AndRemoveAll()
    {
        var hosts = NewHostsService();

        Assert.True((await hosts.ApplyHostEntriesAsync(new[] { Game, Api })).Success);
        Assert.Equal(Original + "\n" + Section(Game, Api), Hosts());
        Assert.True(hosts.EntriesMatch(new[] { Api, Game }));
        Assert.False(hosts.EntriesMatch(new[] { Game, new HostEntry { Domain = Api.Domain, Target = "127.0.0.9" } }));

        // A set that drops an entry replaces the section (the match check is exact, not a subset).
        Assert.False(hosts.EntriesMatch(new[] { Game }));
        Assert.True((await hosts.ApplyHostEntriesAsync(new[] { Game })).Success);
        Assert.Equal(Original + "\n" + Section(Game), Hosts());

        Assert.True((await hosts.RemoveAllEntriesAsync()).Success);
        Assert.Equal(Original.TrimEnd('\n'), Hosts());
        Assert.Empty(hosts.GetCurrentEntries());

        // A section whose end marker was removed: the lines after its start stay.
        var broken = Original + Start + "\n10.0.0.5\tnas.home\n";
        File.WriteAllText("/etc/hosts", broken);
        Assert.True((await hosts.ApplyHostEntriesAsync(new[] { Game })).Success);
        Assert.Equal(Original + Section(Game) + "\n10.0.0.5\tnas.home", Hosts());
        File.WriteAllText("/etc/hosts", broken);
        Assert.True((await hosts.RemoveAllEntriesAsync()).Success);
        Assert.Equal(Original + "10.0.0.5\tnas.home", Hosts());
    }

    [Fact]
    public async Task SingleEntryCalls_Add_Has_Remove()
    {
        var hosts = NewHostsService();

        Assert.True((await hosts.AddHostEntryAsync(Game.Domain, "127.0.0.9")).Success);
        Assert.True((await hosts.AddHostEntryAsync(Game.Domain, Game.Target)).Success);
        Assert.True((await hosts.AddHostEntryAsync(Api.Domain, Api.Target)).Success);
        Assert.Equal(Original + "\n" + Section(Game, Api), Hosts());
        Assert.True(hosts.HasHostEntry(Api.Domain));

        Assert.True((await hosts.RemoveHostEntryAsync(Game.Domain)).Success);
        Assert.False(hosts.HasHostEntry(Game.Domain));
        Assert.Equal(Original + "\n" + Section(Api), Hosts());

        // Removing the last entry removes the empty section too.
        Assert.True((await hosts.RemoveHostEntryAsync(Api.Domain)).Success);
        Assert.Equal(Original.TrimEnd('\n'), Hosts());
    }

    [Fact]
    public void Entries_FromLauncherConfig_AndFromManifest()
    {
        var hosts = NewHostsService();
        var blank = new HostEntry { Domain = "", Target = "127.0.0.4" };

        Assert.Equal(new[] { Game.Domain, Api.Domain },
            hosts.GetHostEntriesFromConfig(new CdnConfig { Hosts = new() { Game, blank, Api } }).Select(e => e.Domain));
        Assert.Empty(hosts.GetHostEntriesFromConfig(new CdnConfig()));

#pragma warning disable CS0618 // the manifest is the documented fallback source
        Assert.Equal(new[] { Api.Domain },
            hosts.GetHostEntriesFromManifest(new ReleaseManifest { Hosts = new() { Api, blank } }).Select(e => e.Domain));
        var legacy = new ReleaseManifest();
        legacy.Platforms.Windows.HostsDomain = Game.Domain;
        legacy.Platforms.Windows.HostsTarget = Game.Target;
        var entry = Assert.Single(hosts.GetHostEntriesFromManifest(legacy));
        Assert.Equal((Game.Domain, Game.Target), (entry.Domain, entry.Target));
        Assert.Empty(hosts.GetHostEntriesFromManifest(new ReleaseManifest()));
#pragma warning restore CS0618
    }

    [AvaloniaFact]
    public void StartUp_AppliesTheConfigEntries_ElseTheManifestEntries()
    {
        using var h = new LauncherHarness();
        WriteOriginalHosts();
        h.Publish("1.0.0", 1);

        h.StartLauncher();
        Assert.Equal(Original + "\n" + Section(Game, Api), Hosts());

        // The launcher config has no entries now; the cached manifest still has them.
        WriteOriginalHosts();
        h.Publish("1.0.0", 1, "--hosts", "off");
        var result = LauncherHarness.Run(h.Get<IUpdateService>().EnsureHostsConfiguredAsync());
        Assert.True(result.Success);
        Assert.Null(LauncherHarness.Run(h.Get<ICdnConfigService>().GetCachedConfigAsync())!.Hosts);
        Assert.Equal(Original + "\n" + Section(Game, Api), Hosts());
    }
}
