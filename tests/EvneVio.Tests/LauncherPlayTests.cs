/*
 * Checks play, verify, uninstall, retry, application choice, remote content and start-up texts.
 * Each test builds its own LauncherHarness and drives the launcher's view models with the services
 * App registers. Install puts the published build into the default folder through
 * LauncherViewModel. StartWindow starts a MainWindowViewModel without awaiting it and then pumps
 * the UI thread until a given condition holds. Expected messages come from ILocalizationService
 * through L, so they follow the current language.
 */
using System.Text.Json;
using Avalonia.Headless.XUnit;
using EvneVio.Core.Services;
using EvneVio.ViewModels;

namespace EvneVio.Tests;

/// <summary>
/// Play, verify, uninstall, retry, application choice, remote content and start-up texts, each
/// through the launcher's view models with the services App registers and the local release server.
/// </summary>
[Collection("DataFolder")]
public class LauncherPlayTests
{
    private const string HostsFile = "/etc/hosts";

    /// <summary>
    /// Returns the localized text for key in the current language, formatted with args, for example
    /// the version inside Status.UpdateRequiredBeforeLaunch.
    /// </summary>
    private static string L(LauncherHarness h, string key, params object[] args) =>
        h.Get<ILocalizationService>().GetString(key, args);

    /// <summary>A started launcher that installed the published build into the default folder.</summary>
    private static LauncherViewModel Install(LauncherHarness h)
    {
        // The start-up check must run before UpdateOrInstallCommand, since it finds the published
        // build to install.
        var launcher = h.StartLauncher();
        LauncherHarness.Run(launcher.UpdateOrInstallCommand.ExecuteAsync(null)); // no folder picker set
        Assert.Equal(LauncherState.Ready, launcher.State);
        return launcher;
    }

    /// <summary>A window view model started as App starts it, once the condition holds.</summary>
    private static MainWindowViewModel StartWindow(LauncherHarness h, Func<MainWindowViewModel, bool> started)
    {
        var window = h.Get<MainWindowViewModel>();
        // InitializeAsync is not awaited. The WaitFor on the following line pumps UI jobs until
        // the caller's condition shows start-up has reached the wanted point.
        window.InitializeAsync();
        LauncherHarness.WaitFor(() => started(window));
        return window;
    }

    [AvaloniaFact]
    public void Play_ChecksHostsAndUpdates_RunsGameInInstallFolder_Exit42RechecksAndNewerBuildBlocks()
    {
        using var h = new LauncherHarness();
        h.Publish("1.0.0", 1);
        var launcher = Install(h);
        var log = Path.Combine(h.DataDir, "game.log");
        // These variables are set in this process, and the game the launcher starts inherits them
        // through its environment.
        Environment.SetEnvironmentVariable("GAME_RUN_SECONDS", "0");
        Environment.SetEnvironmentVariable("GAME_LOG", log);
        try
        {
            Environment.SetEnvironmentVariable("GAME_EXIT_CODE", "0");
            // The hosts entries are cleared first, so their return shows that Play checks and
            // writes them before launching.
            LauncherHarness.Run(h.Get<IHostsService>().RemoveAllEntriesAsync());
            LauncherHarness.Run(launcher.PlayCommand.ExecuteAsync(null));
            Assert.Equal(LauncherState.Ready, launcher.State);
            Assert.Equal(L(h, "Status.ReadyToPlay"), launcher.StatusMessage);
            // The log line records the working folder, showing the game runs in the install
            // folder.
            Assert.Contains($"started in {h.InstallDir}, pid", File.ReadAllText(log));
            Assert.Contains("game.lorvotix.test", File.ReadAllText(HostsFile));

            // Only InitializeAsync sets this text, so its return shows the start-up checks re-ran.
            launcher.LauncherAppVersionText = "";
            // Exit code 42 makes the launcher re-run its start-up checks after the game ends.
            Environment.SetEnvironmentVariable("GAME_EXIT_CODE", "42");
            LauncherHarness.Run(launcher.PlayCommand.ExecuteAsync(null));
            Assert.Equal("v1.0.0 (b1)", launcher.LauncherAppVersionText);
            Assert.Equal(LauncherState.Ready, launcher.State);
            // Two log lines mean two launches so far.
            Assert.Equal(2, File.ReadAllLines(log).Length);

            h.Publish("1.0.1", 2);
            // With 1.0.1 published, Play checks for updates first and refuses to start the game.
            LauncherHarness.Run(launcher.PlayCommand.ExecuteAsync(null));
            Assert.Equal(LauncherState.UpdateAvailable, launcher.State);
            Assert.Equal(L(h, "Status.UpdateRequiredBeforeLaunch", "1.0.1"), launcher.StatusMessage);
            Assert.False(launcher.CanPlay);
            Assert.True(launcher.CanUpdate);
            // The log still has two lines, so the blocked Play did not start the game.
            Assert.Equal(2, File.ReadAllLines(log).Length);
        }
        finally
        {
            // Cleared in finally so games started by later tests do not inherit these settings.
            foreach (var name in new[] { "GAME_RUN_SECONDS", "GAME_LOG", "GAME_EXIT_CODE" })
                Environment.SetEnvironmentVariable(name, null);
        }
    }

    [AvaloniaFact]
    public void VerifyIntegrity_ReportsChangedAndMissingFiles_AndReinstallRepairsThem()
    {
        using var h = new LauncherHarness();
        h.Publish("1.0.0", 1);
        var launcher = Install(h);
        var changed = Path.Combine(h.InstallDir, "data", "settings.ini");
        var missing = Path.Combine(h.InstallDir, "data", "readme.txt");
        var original = File.ReadAllText(changed);
        File.AppendAllText(changed, "changed");
        // One file is changed and one deleted, so verification must count two bad files.
        File.Delete(missing);

        LauncherHarness.Run(launcher.VerifyIntegrityCommand.ExecuteAsync(null));
        Assert.Equal(LauncherState.Error, launcher.State);
        // The count of bad files is passed as the format argument of Error.FilesCorrupted.
        Assert.Equal(L(h, "Error.FilesCorrupted", 2), launcher.ErrorMessage);
        Assert.True(launcher.CanUpdate);

        // Running UpdateOrInstallCommand after a failed verification reinstalls and restores both
        // files.
        LauncherHarness.Run(launcher.UpdateOrInstallCommand.ExecuteAsync(null));
        Assert.Equal(LauncherState.Ready, launcher.State);
        Assert.Equal(original, File.ReadAllText(changed));
        Assert.True(File.Exists(missing));

        LauncherHarness.Run(launcher.VerifyIntegrityCommand.ExecuteAsync(null));
        // A second verification after the repair passes.
        Assert.Equal(L(h, "Status.VerificationPassed"), launcher.StatusMessage);
    }

    [AvaloniaFact]
    public void Uninstall_RemovesFilesAndLeftoversAndHostsEntries_AndReinstallWorks()
    {
        using var h = new LauncherHarness();
        h.Publish("1.0.0", 1);
        var launcher = Install(h);
        // Writes a file the build's file manifest does not list, to show that uninstall removes
        // leftovers as well.
        File.WriteAllText(Path.Combine(h.InstallDir, "data", "runtime.log"), "not in the file manifest");
        Assert.Contains("game.lorvotix.test", File.ReadAllText(HostsFile));

        LauncherHarness.Run(launcher.UninstallCommand.ExecuteAsync(null));
        Assert.Equal(LauncherState.UpdateAvailable, launcher.State);
        Assert.Equal(L(h, "Status.UninstallComplete"), launcher.StatusMessage);
        Assert.True(launcher.CanUpdate);
        Assert.False(Directory.Exists(h.InstallDir));
        // Every lorvotix.test entry is gone from the hosts file, not just the game domain.
        Assert.DoesNotContain("lorvotix.test", File.ReadAllText(HostsFile));

        LauncherHarness.Run(launcher.UpdateOrInstallCommand.ExecuteAsync(null));
        Assert.Equal(LauncherState.Ready, launcher.State);
        // Reinstalling after uninstall puts the game binary back in the default folder.
        Assert.True(File.Exists(Path.Combine(h.InstallDir, "LorvoTixRoK")));
    }

    [AvaloniaFact]
    public void Retry_AfterStartingWithTheServerDown_OffersInstall()
    {
        using var h = new LauncherHarness();
        // Nothing has been published, so no server listens on the harness port and start-up fails
        // to fetch the manifest.
        var launcher = h.StartLauncher();
        Assert.Equal(LauncherState.Error, launcher.State);
        Assert.Equal(L(h, "Error.FailedToFetchManifest"), launcher.ErrorMessage);

        h.Publish("1.0.0", 1);
        // Once a build is published, Retry re-runs the check and offers the install.
        LauncherHarness.Run(launcher.RetryCommand.ExecuteAsync(null));
        Assert.Equal(LauncherState.UpdateAvailable, launcher.State);
        Assert.True(launcher.CanUpdate);
        // Retry clears the earlier error message to an empty string.
        Assert.Equal("", launcher.ErrorMessage);
    }

    [AvaloniaFact]
    public void SelectApplication_ComingSoonShowsItsPageWithoutPlay_KeepsThePickedFolder_AndIsRestoredAtNextStart()
    {
        using var h = new LauncherHarness();
        h.Publish("1.0.0", 1);
        var config = Path.Combine(h.BaseDir, "config.json");
        // Re-reads config.json on each call, because the selection is saved asynchronously and is
        // polled with WaitFor.
        string? Setting(string name) => JsonDocument.Parse(File.ReadAllText(config)).RootElement.GetProperty(name).GetString();
        // The first start leaves the game not installed, so it waits for UpdateAvailable and the
        // visible alert.
        var window = StartWindow(h, w => w.Launcher.State == LauncherState.UpdateAvailable && w.IsAlertVisible);
        var target = Path.Combine(h.DataDir, "Games", "LorvoTix");
        // The picker returns the parent of target, and the launcher adds the LorvoTix folder to
        // it.
        window.Launcher.FolderPickerCallback = _ => Task.FromResult<string?>(Path.GetDirectoryName(target));
        LauncherHarness.Run(window.Launcher.UpdateOrInstallCommand.ExecuteAsync(null));
        Assert.Equal(target, Setting("installPath"));
        var game = window.SelectedApplication!;
        var comingSoon = window.Applications.Single(a => a.IsComingSoon);

        // Choosing the coming-soon app shows its header and page, empties the tabs and disables
        // Play.
        window.SelectApplicationCommand.Execute(comingSoon);
        Assert.Equal(L(h, comingSoon.Definition.HeaderTitleKey), window.HeaderTitle);
        Assert.False(window.Launcher.CanPlay);
        LauncherHarness.WaitFor(() => window.FeaturesHtml.Contains(L(h, "Html.CoD.ComingSoonTitle")));
        Assert.Empty(window.ContentTabs);
        LauncherHarness.WaitFor(() => Setting("selectedAppId") == comingSoon.Id);
        window.SelectApplicationCommand.Execute(game);
        LauncherHarness.WaitFor(() => Setting("selectedAppId") == game.Id);
        // Switching apps keeps the install path saved by the earlier install.
        Assert.Equal(target, Setting("installPath"));

        // A new window model starts Ready because the game is now installed.
        var installed = StartWindow(h, w => w.Launcher.State == LauncherState.Ready);
        Assert.True(installed.Launcher.CanPlay);
        installed.SelectApplicationCommand.Execute(installed.Applications.Single(a => a.IsComingSoon));
        LauncherHarness.WaitFor(() => Setting("selectedAppId") == comingSoon.Id);

        // The alert is shown during the update check, before the window's own last step.
        var next = StartWindow(h, w => w.IsAlertVisible && w.Launcher.StatusMessage == L(h, "Status.ComingSoon"));
        // The next start restores the saved coming-soon selection and offers neither play nor
        // update.
        Assert.Equal(comingSoon.Id, next.SelectedApplication!.Id);
        Assert.False(next.Launcher.CanPlay);
        Assert.False(next.Launcher.CanUpdate);
    }

    [AvaloniaFact]
    public void ContentTabsAndAlert_FromRemoteConfigInCurrentLanguage_ElseLocalPages()
    {
        using var h = new LauncherHarness();
        // Without a server, start-up ends in Error and the page falls back to the local HTML, with
        // no alert shown.
        var offline = StartWindow(h, w => w.Launcher.State == LauncherState.Error && w.FeaturesHtml.Contains("<body"));
        Assert.Contains(L(h, "Html.WhatsNew.1"), offline.FeaturesHtml);
        Assert.DoesNotContain("{{", offline.FeaturesHtml);
        Assert.False(offline.IsAlertVisible);

        // Restarts the server so its launcher config carries a warning alert.
        h.Publish("1.0.0", 1, "--alert", "warning");
        var online = StartWindow(h, w => w.IsAlertVisible && w.FeaturesHtml.Contains("Version 1.0.0 (build 1) is available."));
        Assert.Equal("Stand-in server: build 1 is published.", online.AlertMessage);
        Assert.Equal("warning", online.AlertSeverity);

        // The welcome tab's page is fetched from the server.
        LauncherHarness.Run(online.SelectTabCommand.ExecuteAsync(online.ContentTabs.Single(t => t.Id == "welcome")));
        Assert.Contains("This page comes from the local stand-in release server.", online.FeaturesHtml);
        online.SelectedLanguageItem = online.AvailableLanguages.Single(l => l.Language == SupportedLanguage.German);
        // The alert text follows a language switch without another fetch.
        Assert.Equal("Ersatz-Server: Build 1 ist veröffentlicht.", online.AlertMessage);

        h.Publish("1.0.0", 1, "--alert", "off");
        LauncherHarness.Run(online.Launcher.CheckForUpdatesCommand.ExecuteAsync(null));
        // With the alert removed from the server config, a manual update check hides it.
        LauncherHarness.WaitFor(() => !online.IsAlertVisible);

        // A tab's fetch that ends after the coming-soon app is picked leaves that app's page.
        var slow = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        // This listener accepts a connection but never answers, which keeps the harness's config
        // fetch pending.
        slow.Start();
        var fetch = slow.AcceptTcpClientAsync();
        using var pending = new LauncherHarness(new() { ["configUrl"] = $"http://{slow.LocalEndpoint}/config.json" });
        var window = pending.Get<MainWindowViewModel>();
        // Waits until the local tabs are shown and the fetch has connected, so the request is
        // pending before the app switch.
        LauncherHarness.WaitFor(() => window.ContentTabs.Count == 2 && fetch.IsCompleted);
        // Switching to the coming-soon app while the fetch is pending empties the tab list.
        window.SelectApplicationCommand.Execute(window.Applications.Single(a => a.IsComingSoon));
        LauncherHarness.WaitFor(() => window.ContentTabs.Count == 0);
        slow.Stop();
        // Stopping the listener and closing the accepted connection ends the pending fetch.
        fetch.Result.Dispose();
        var until = DateTime.UtcNow.AddSeconds(2);
        // Pumps UI jobs for two seconds so any work that follows the ended fetch can run before
        // the page is checked.
        LauncherHarness.WaitFor(() => DateTime.UtcNow > until);
        // The late fetch must not replace the coming-soon page.
        Assert.Contains(L(pending, "Html.CoD.ComingSoonTitle"), window.FeaturesHtml);
    }

    [AvaloniaFact]
    public void StartUpTexts_UiDevModeSkipsTheServer_VersionFromVersionJsonBesideTheExecutable()
    {
        using var h = new LauncherHarness();
        h.Publish("1.0.0", 1);
        var manifestCache = Path.Combine(h.BaseDir, "manifest-cache.json");
        // Dev mode is set only around this start and cleared in finally, so later launchers start
        // normally.
        Environment.SetEnvironmentVariable("HS_LAUNCHER_UI_DEV", "1");
        LauncherViewModel dev;
        try { dev = h.StartLauncher(); }
        finally { Environment.SetEnvironmentVariable("HS_LAUNCHER_UI_DEV", null); }
        Assert.Equal("DEV", dev.LauncherAppVersionText);
        Assert.Equal(LauncherState.Ready, dev.State);
        Assert.False(dev.CanPlay || dev.CanUpdate);
        // In dev mode no manifest cache is written, showing that the server was not contacted.
        Assert.False(File.Exists(manifestCache));

        // The launcher's version text comes from the version.json beside the running executable,
        // which must exist in the test output.
        Assert.True(File.Exists(Path.Combine(AppContext.BaseDirectory, "version.json")));
        var normal = h.StartLauncher();
        Assert.Equal("v1.0.0 (b1)", normal.LauncherAppVersionText);
        // A normal start caches the fetched manifest to manifest-cache.json.
        Assert.True(File.Exists(manifestCache));
    }
}
