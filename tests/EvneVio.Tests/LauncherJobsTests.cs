/*
 * Checks what the start-up check offers in four cases: nothing installed, the current build
 * installed, an older build installed, and the server gone. An installed build is faked by writing
 * version.json straight into the install folder.
 */
using Avalonia.Headless.XUnit;
using EvneVio.ViewModels;

namespace EvneVio.Tests;

/// <summary>
/// The launcher's jobs, each through LauncherViewModel with the services App registers and the
/// local release server as the remote side.
/// </summary>
[Collection("DataFolder")]
public class LauncherJobsTests
{
    /// <summary>
    /// Writes version.json in the install folder, for example {"version":"1.0.0","build":1}, so
    /// start-up takes that build as installed without running an install.
    /// </summary>
    private static void WriteInstalledVersion(LauncherHarness h, string version, int build)
    {
        Directory.CreateDirectory(h.InstallDir);
        File.WriteAllText(Path.Combine(h.InstallDir, "version.json"), $"{{\"version\":\"{version}\",\"build\":{build}}}");
    }

    [AvaloniaFact]
    public void StartUpCheck_OffersInstall_Play_MandatoryUpdate_OrOfflinePlay()
    {
        using var h = new LauncherHarness();
        h.Publish("1.0.0", 1);

        // With no install, start-up offers an install as UpdateAvailable and does not allow play.
        var notInstalled = h.StartLauncher();
        Assert.Equal(LauncherState.UpdateAvailable, notInstalled.State);
        Assert.True(notInstalled.CanUpdate);
        Assert.False(notInstalled.CanPlay);

        WriteInstalledVersion(h, "1.0.0", 1);
        var current = h.StartLauncher();
        Assert.Equal(LauncherState.Ready, current.State);
        Assert.True(current.CanPlay);

        h.Publish("1.0.1", 2);
        // Once build 2 is published, an install of build 1 must update before it can play.
        var outdated = h.StartLauncher();
        Assert.Equal(LauncherState.UpdateAvailable, outdated.State);
        Assert.True(outdated.IsUpdateMandatory);
        Assert.Equal("1.0.1", outdated.LatestVersion);
        Assert.False(outdated.CanPlay);

        WriteInstalledVersion(h, "1.0.1", 2);
        // With the server stopped, start-up still allows play of the installed build and reports
        // its version.
        h.StopServer();
        var offline = h.StartLauncher();
        Assert.True(offline.CanPlay);
        Assert.Equal("1.0.1", offline.CurrentVersion);
    }
}
