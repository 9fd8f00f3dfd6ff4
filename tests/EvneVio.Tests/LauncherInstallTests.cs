/*
 * Checks install, update, cancel, staged update, rollback, the periodic update check and resumed
 * download. Each test builds its own LauncherHarness, with a fresh data folder and release server,
 * and resolves LauncherViewModel and services from the same container App fills. A test publishes
 * a build before starting a launcher, because start-up reads the server's manifest. Publishing
 * again restarts the server with a newer build, which the next started launcher sees. AvaloniaFact
 * tests drive the commands through LauncherHarness.Run, which pumps the headless UI thread while
 * the task runs.
 */
using System.IO.Compression;
using System.Reflection;
using System.Text.Json;
using Avalonia.Headless.XUnit;
using EvneVio.Core.Models;
using EvneVio.Core.Services;
using EvneVio.ViewModels;

namespace EvneVio.Tests;

/// <summary>
/// Install, update, cancel, staged update, rollback and the periodic check, through
/// LauncherViewModel and the services App registers, against the local release server.
/// </summary>
[Collection("DataFolder")]
public class LauncherInstallTests
{
    /// <summary>
    /// Starts a launcher, runs its start-up checks, then runs UpdateOrInstallCommand to completion.
    /// No FolderPickerCallback is set, so an install goes to the harness's default InstallDir.
    /// Asserting Ready makes a failed install or update stop the calling test here.
    /// </summary>
    private static LauncherViewModel StartAndInstallOrUpdate(LauncherHarness h)
    {
        var launcher = h.StartLauncher();
        LauncherHarness.Run(launcher.UpdateOrInstallCommand.ExecuteAsync(null));
        Assert.Equal(LauncherState.Ready, launcher.State);
        return launcher;
    }

    /// <summary>
    /// The game's data/build.txt names the build in a folder, for example "version 1.0.0 build 1",
    /// so it tells which build sits in the install or a backup.
    /// </summary>
    private static string BuildText(string installDir) => File.ReadAllText(Path.Combine(installDir, "data", "build.txt")).Trim();

    [AvaloniaFact]
    public void Install_ValidatesPickedFolder_ThenDownloadsVerifiesAndPlacesTheGame()
    {
        using var h = new LauncherHarness();
        h.Publish("1.0.0", 1);
        var launcher = h.StartLauncher();
        var hosts = h.Get<IHostsService>();
        // Start-up already wrote the hosts entries, so they are cleared here; the final hosts
        // check then proves the install itself writes them.
        LauncherHarness.Run(hosts.RemoveAllEntriesAsync());
        Assert.DoesNotContain("game.lorvotix.test", File.ReadAllText("/etc/hosts"));
        var picked = "/";
        // The callback reads picked when it is called, so reassigning picked later changes the
        // folder the next install receives.
        launcher.FolderPickerCallback = _ => Task.FromResult<string?>(picked);

        LauncherHarness.Run(launcher.UpdateOrInstallCommand.ExecuteAsync(null));
        // The root folder is refused with the protected-folder error, and nothing is created at
        // the default install path.
        Assert.Equal(LauncherState.Error, launcher.State);
        Assert.Equal(h.Get<ILocalizationService>().GetString("Error.InstallPath.ContainsProtectedFolder"), launcher.ErrorMessage);
        Assert.False(Directory.Exists(h.InstallDir));

        // The launcher installs into a LorvoTix subfolder of the picked folder, which the saved
        // installPath then shows.
        picked = Path.Combine(h.DataDir, "Games");
        var target = Path.Combine(picked, "LorvoTix");
        var states = new HashSet<LauncherState>();
        // Collects each state the launcher passes through; Subset then checks that all four stages
        // were visited, not their order.
        launcher.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(launcher.State)) states.Add(launcher.State); };
        LauncherHarness.Run(launcher.UpdateOrInstallCommand.ExecuteAsync(null));

        Assert.Equal(LauncherState.Ready, launcher.State);
        Assert.True(launcher.CanPlay);
        Assert.Equal("1.0.0", launcher.CurrentVersion);
        Assert.False(launcher.IsUpdateMandatory);
        Assert.Subset(states, new HashSet<LauncherState> { LauncherState.Downloading, LauncherState.Verifying, LauncherState.Extracting, LauncherState.Applying });
        using (var config = JsonDocument.Parse(File.ReadAllText(Path.Combine(h.BaseDir, "config.json"))))
            Assert.Equal(target, config.RootElement.GetProperty("installPath").GetString());
        // The extracted game binary must be executable by its owner, or Play could not start it.
        Assert.True(File.GetUnixFileMode(Path.Combine(target, "LorvoTixRoK")).HasFlag(UnixFileMode.UserExecute));
        Assert.Equal("version 1.0.0 build 1", BuildText(target));
        // The install writes version.json with the build number, which later start-ups read as the
        // installed version.
        Assert.Contains("\"build\": 1", File.ReadAllText(Path.Combine(target, "version.json")));
        Assert.Contains("127.0.0.2\tgame.lorvotix.test", File.ReadAllText("/etc/hosts"));
    }

    [AvaloniaFact]
    public void Update_MovesOldInstallToBackups_PrunesToMaxBackups_AndRollbackRestoresNewest()
    {
        // maxBackups is written into config.json by the harness, so a single backup folder is
        // kept.
        using var h = new LauncherHarness(new() { ["maxBackups"] = 1 });
        var backups = Path.Combine(h.BaseDir, "backups");
        h.Publish("1.0.0", 1);
        StartAndInstallOrUpdate(h);

        // Publish restarts the server with build 2, and a newly started launcher sees it as an
        // update.
        h.Publish("1.0.1", 2);
        var launcher = StartAndInstallOrUpdate(h);
        Assert.True(launcher.CanPlay);
        Assert.Equal("1.0.1", launcher.CurrentVersion);
        Assert.Equal("version 1.0.1 build 2", BuildText(h.InstallDir));
        // The update moved the 1.0.0 install into backups rather than deleting it.
        Assert.Equal("version 1.0.0 build 1", BuildText(Assert.Single(Directory.GetDirectories(backups))));

        h.Publish("1.0.2", 3);
        StartAndInstallOrUpdate(h);
        Assert.Equal("version 1.0.2 build 3", BuildText(h.InstallDir));
        // With maxBackups at 1, the third install prunes the 1.0.0 backup, leaving only the 1.0.1
        // one.
        Assert.Equal("version 1.0.1 build 2", BuildText(Assert.Single(Directory.GetDirectories(backups))));

        // RollbackAsync moves the newest backup (1.0.1) back over 1.0.2 and uses it up, which is
        // why backups is empty afterwards.
        Assert.True(LauncherHarness.Run(h.Get<IUpdateService>().RollbackAsync()));
        Assert.Equal("version 1.0.1 build 2", BuildText(h.InstallDir));
        Assert.Empty(Directory.GetDirectories(backups));
    }

    [AvaloniaFact]
    public void Cancel_DuringInstallOrUpdateDownload_OffersItAgain_AndLeavesTheInstallAlone()
    {
        using var h = new LauncherHarness();
        h.Publish("1.0.0", 1);
        var launcher = h.StartLauncher();
        // While true, the progress handler cancels each run as soon as it reaches the download
        // stage.
        var cancel = true;
        // The user cancels as the download stage starts; DownloadService then stops on the token.
        h.Get<IUpdateService>().ProgressChanged += (_, e) =>
        {
            // The lambda captures the launcher variable, not its value, so after launcher is
            // reassigned below it cancels the new launcher's run.
            if (cancel && e.Stage == UpdateStage.Downloading) launcher.CancelCommand.Execute(null);
        };

        LauncherHarness.Run(launcher.UpdateOrInstallCommand.ExecuteAsync(null));
        // A cancelled first install returns to UpdateAvailable with the cancel message and leaves
        // no install folder.
        Assert.Equal(LauncherState.UpdateAvailable, launcher.State);
        Assert.Equal(h.Get<ILocalizationService>().GetString("Status.UpdateCancelled"), launcher.StatusMessage);
        Assert.True(launcher.CanUpdate);
        Assert.False(launcher.CanPlay);
        Assert.False(Directory.Exists(h.InstallDir));

        cancel = false;
        // With cancelling off, the same launcher completes the install of 1.0.0.
        LauncherHarness.Run(launcher.UpdateOrInstallCommand.ExecuteAsync(null));
        Assert.Equal(LauncherState.Ready, launcher.State);

        h.Publish("1.0.1", 2);
        launcher = h.StartLauncher();
        cancel = true;
        LauncherHarness.Run(launcher.UpdateOrInstallCommand.ExecuteAsync(null));
        Assert.Equal(LauncherState.UpdateAvailable, launcher.State);
        Assert.True(launcher.CanUpdate);
        // Cancelling the 1.0.1 update leaves the 1.0.0 install in place.
        Assert.Equal("version 1.0.0 build 1", BuildText(h.InstallDir));
    }

    [AvaloniaFact]
    public void StagedUpdate_RecordedInPendingUpdateJson_IsAppliedAtStart()
    {
        using var h = new LauncherHarness();
        h.Publish("1.0.0", 1);
        StartAndInstallOrUpdate(h);
        h.Publish("1.0.1", 2);

        // Nothing in the program stages an update, so the test writes what ApplyStagedUpdateAsync
        // reads: the extracted build under staging/ and pending-update.json naming it.
        var build = Path.Combine(h.ReleaseRoot, "releases", "builds", "2");
        // The staging folder is named after the build's zip file, LorvoTix-1.0.1-b2.
        var staging = Path.Combine(h.BaseDir, "staging", "LorvoTix-1.0.1-b2");
        // The zip is taken from the release root the server publishes into, so the staged files
        // match build 2.
        ZipFile.ExtractToDirectory(Path.Combine(build, "LorvoTix-1.0.1-b2.zip"), staging);
        // The pending-update file path comes from IConfigurationService, so the test writes where
        // the launcher reads.
        var pendingFile = h.Get<IConfigurationService>().GetPendingUpdateFilePath();
        // CreatedUtc uses the round-trip "o" format. ManifestUrl points at build 2's own file
        // manifest on the server.
        File.WriteAllText(pendingFile, JsonSerializer.Serialize(new PendingUpdate
        {
            Version = "1.0.1", Build = 2, StagingPath = staging, CreatedUtc = DateTime.UtcNow.ToString("o"),
            ManifestUrl = $"{h.ServerUrl}/releases/builds/2/2-manifest.json",
        }));

        // The staged build is applied during InitializeAsync, before the launcher reports Ready.
        var launcher = h.StartLauncher();
        Assert.Equal(LauncherState.Ready, launcher.State);
        Assert.True(launcher.CanPlay);
        Assert.Equal("1.0.1", launcher.CurrentVersion);
        Assert.Equal("version 1.0.1 build 2", BuildText(h.InstallDir));
        // Applying the staged update removes both the pending-update file and the staging folder.
        Assert.False(File.Exists(pendingFile));
        Assert.False(Directory.Exists(staging));
    }

    [AvaloniaFact]
    public void PeriodicCheck_OffersABuildPublishedAfterStart()
    {
        using var h = new LauncherHarness();
        h.Publish("1.0.0", 1);
        var launcher = StartAndInstallOrUpdate(h);

        // The private timer runs every 5 minutes; a test cannot wait that long, so it is shortened.
        var timer = (System.Timers.Timer)typeof(LauncherViewModel)
            .GetField("_updateCheckTimer", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(launcher)!;
        // The periodic check timer is running once an install has reached Ready.
        Assert.True(timer.Enabled);
        // Set to 200 milliseconds before publishing, so the next tick runs soon after 1.0.1
        // appears.
        timer.Interval = 200;
        h.Publish("1.0.1", 2);

        // WaitFor keeps pumping the UI thread until a tick has found the new build, failing after
        // its 60-second default.
        LauncherHarness.WaitFor(() => launcher.State == LauncherState.UpdateAvailable);
        // Stopped so the timer does not keep checking a server the harness kills on dispose.
        timer.Stop();
        Assert.Equal("1.0.1", launcher.LatestVersion);
        Assert.True(launcher.CanUpdate);
        Assert.False(launcher.CanPlay);
    }

    /// <summary>
    /// A plain Fact: the download service is called and awaited directly, with no view model or UI
    /// thread.
    /// </summary>
    [Fact]
    public async Task Download_ResumesALeftoverPartialWithARangeRequest()
    {
        using var h = new LauncherHarness();
        h.Publish("1.0.0", 1);
        var zip = File.ReadAllBytes(Path.Combine(h.ReleaseRoot, "releases", "builds", "1", "LorvoTix-1.0.0-b1.zip"));
        var dest = Path.Combine(h.DataDir, "game.zip");
        // Zeros stand in for the first half: if they are kept, only the rest was fetched (Range).
        var leftover = new byte[zip.Length / 2];
        // A leftover .partial file of half the zip's length. For example, a 1001-byte zip gets 500
        // zero bytes, so 501 bytes remain to be fetched.
        File.WriteAllBytes(dest + ".partial", leftover);

        // The expected total length is passed, so the service knows how many bytes the finished
        // file should hold.
        var result = await h.Get<IDownloadService>().DownloadWithResumeAsync(
            $"{h.ServerUrl}/releases/builds/1/LorvoTix-1.0.0-b1.zip", dest, zip.Length);

        Assert.True(result.Success);
        // The result must be the leftover bytes followed by the zip from that offset on. A full
        // re-download would give the zip's own first half instead of the leftover bytes.
        Assert.Equal(leftover.Concat(zip[leftover.Length..]), File.ReadAllBytes(dest));
        // On success the .partial file no longer exists beside the destination.
        Assert.False(File.Exists(dest + ".partial"));
    }
}
