/*
 * Drives a desktop launcher screen for one game. It reads the installed launcher and game
 * versions, checks and enforces launcher self-updates through Velopack, checks for game updates,
 * and runs install, update, integrity check, uninstall and play on user commands. Results reach
 * the UI through observable properties, and most state changes go through SetState or SetError,
 * which derive the Play, Update and menu flags that callers then adjust. A pending update decision
 * and a shared cancellation token source carry data between the checks, the install or update
 * command and Cancel. InitializeAsync ends by starting a timer that repeats the game and launcher
 * checks in the background, and installs into protected folders restart the process elevated and
 * resume through a command-line flag.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text.Json;
using System.Timers;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using EvneVio.Core.Models;
using EvneVio.Core.Services;
using Velopack;

namespace EvneVio.ViewModels;

/// <summary>
/// Primary view model for launcher state and interactions.
/// </summary>
public partial class LauncherViewModel : ViewModelBase
{
    private readonly ILogger<LauncherViewModel> _logger;
    private readonly IConfigurationService _configService;
    private readonly IManifestService _manifestService;
    private readonly IUpdateService _updateService;
    private readonly IProcessService _processService;
    private readonly IUninstallService _uninstallService;
    private readonly IInstallPathValidator _pathValidator;
    private readonly ILocalizationService _localization;
    private readonly HttpClient _httpClient;

    /// <summary>
    /// Shared by CheckForUpdatesAsync, UpdateOrInstallAsync, PlayAsync, VerifyIntegrityAsync and
    /// UninstallAsync, each of which replaces it with a fresh source; Cancel cancels whichever
    /// source was stored last.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// The update to install. It is set by the foreground and background checks, by a failed
    /// integrity check and after an uninstall. UpdateOrInstallAsync requires it with a download URL
    /// and clears it after success, and SetError reads its UpdateAvailable flag to decide whether
    /// Play stays allowed.
    /// </summary>
    private UpdateDecision? _pendingDecision;
    /// <summary>
    /// Process id returned by the launch, used only to wait for the game to exit.
    /// </summary>
    private int _gameProcessId;
    private string? _rawErrorMessage; // Stored raw error for language switching

    /// <summary>
    /// The launcher's own version and build, read from the application folder at startup.
    /// CheckLauncherUpdateAsync compares them with the minimum-supported policy and treats a
    /// missing build as 0.
    /// </summary>
    private string? _launcherSelfVersion;
    private int? _launcherSelfBuild;
    /// <summary>
    /// Stored by CheckLauncherUpdateAsync so the user-triggered UpdateLauncherAsync reaches the
    /// same update source.
    /// </summary>
    private string? _launcherUpdateUrl;
    /// <summary>
    /// Release found by the last launcher check, reused by UpdateLauncherAsync so a click does not
    /// query the source again; cleared at the start of each check.
    /// </summary>
    private UpdateInfo? _launcherUpdateInfo;

    /// <summary>
    /// Shape of the launcher-policy.json file. It is deserialized case-insensitively, so keys such
    /// as minSupportedVersion bind to these properties, and either both split fields or the
    /// combined string make a usable policy.
    /// </summary>
    private sealed class LauncherUpdatePolicy
    {
        public string? MinSupportedVersion { get; set; }
        /// <summary>
        /// Paired with MinSupportedVersion. The policy is enforced only when both a version string
        /// and a build number are known, whether they come from these two fields or from the
        /// combined field.
        /// </summary>
        public int? MinSupportedBuild { get; set; }

        // Alternative schema: "1.0.53-b305"
        public string? MinSupported { get; set; }
    }

    // Periodic update checking
    private System.Timers.Timer? _updateCheckTimer;
    /// <summary>
    /// The timer fires every 5 minutes, but the launcher part runs only once this much time has
    /// passed since its last run. Example: a run at minute 5 is skipped at minute 10, because only
    /// 5 minutes have elapsed, and runs again at minute 15 once the full 10 minutes are reached.
    /// </summary>
    private static readonly TimeSpan LauncherSelfUpdateCheckInterval = TimeSpan.FromMinutes(10);
    /// <summary>
    /// MinValue makes the first timer tick always run the launcher check; the startup check in
    /// InitializeAsync does not update this field.
    /// </summary>
    private DateTime _lastLauncherSelfUpdateCheckUtc = DateTime.MinValue;
    private const double UpdateCheckIntervalMs = 300000; // 5 minutes
    /// <summary>
    /// Keeps a second tick from starting a check while the previous one is still awaiting; only the
    /// timer handler sets and clears it.
    /// </summary>
    private bool _isPeriodicCheckInProgress;

    /// <summary>
    /// Folder picker callback set by MainWindow. Parameter is the suggested initial directory.
    /// </summary>
    public Func<string, Task<string?>>? FolderPickerCallback { get; set; }

    /// <summary>
    /// Set only by the auto-install path after elevation, so that UpdateOrInstallAsync installs to
    /// the path from the command line instead of asking; UpdateOrInstallAsync resets it on every
    /// call that passes its first guard.
    /// </summary>
    private bool _skipFolderPicker;

    // State
    [ObservableProperty]
    private LauncherState _state = LauncherState.Initializing;

    /// <summary>
    /// CommunityToolkit generates a public property from each [ObservableProperty] field, named
    /// without the underscore and capitalized, which raises change notifications; the partial
    /// On...Changed hooks below run when the generated setter changes the value.
    /// </summary>
    [ObservableProperty]
    private bool _isLauncherUpdateAvailable;

    [ObservableProperty]
    private bool _isLauncherUpdateRequired;

    /// <summary>
    /// Derived flag for the optional-update button; only RecomputeLauncherUpdateVisibility writes
    /// it.
    /// </summary>
    [ObservableProperty]
    private bool _isOptionalLauncherUpdateAvailable;

    /// <summary>
    /// Example: available and not required gives true; available and required gives false, because
    /// a required update goes through the forced path in CheckLauncherUpdateAsync instead of the
    /// optional button.
    /// </summary>
    private void RecomputeLauncherUpdateVisibility()
    {
        IsOptionalLauncherUpdateAvailable = IsLauncherUpdateAvailable && !IsLauncherUpdateRequired;
    }

    /// <summary>
    /// Both inputs call the same recompute, so the derived flag is correct whichever of the two is
    /// set last.
    /// </summary>
    partial void OnIsLauncherUpdateAvailableChanged(bool value) => RecomputeLauncherUpdateVisibility();

    partial void OnIsLauncherUpdateRequiredChanged(bool value) => RecomputeLauncherUpdateVisibility();

    /// <summary>
    /// Written by almost every path, including progress callbacks. RefreshStatusMessage can
    /// re-localize it only for the fixed states, so dynamic texts keep the language they were built
    /// in.
    /// </summary>
    [ObservableProperty]
    private string _statusMessage = "";

    [ObservableProperty]
    private string _launcherAppVersionText = "";

    [ObservableProperty]
    private string _currentVersion = "";

    [ObservableProperty]
    private string _latestVersion = "";

    /// <summary>
    /// Drives CanPlay and the menu. It is set from whether a version could be read from the install
    /// path, and changed by install, update and uninstall results.
    /// </summary>
    [ObservableProperty]
    private bool _isGameInstalled;

    [ObservableProperty]
    private double _progressPercent;

    [ObservableProperty]
    private string _progressText = "";

    [ObservableProperty]
    private string _downloadSpeed = "";

    [ObservableProperty]
    private string _changelog = "";

    [ObservableProperty]
    private string _errorMessage = "";

    /// <summary>
    /// CanPlay, CanUpdate and CanCancel are first derived by SetState or SetError and often
    /// overwritten by the caller right after, so the final values are the ones each method sets
    /// last.
    /// </summary>
    [ObservableProperty]
    private bool _canPlay;

    [ObservableProperty]
    private bool _canUpdate;

    [ObservableProperty]
    private bool _canCancel;

    /// <summary>
    /// Set whenever a check finds an update and cleared after a successful update; a game update
    /// blocks Play rather than being offered as optional.
    /// </summary>
    [ObservableProperty]
    private bool _isUpdateMandatory;

    [ObservableProperty]
    private bool _isVerifyingIntegrity;

    [ObservableProperty]
    private bool _isUninstalling;

    /// <summary>
    /// Computed by UpdateCanShowMenu, but some paths (coming-soon apps, the start of verify and
    /// uninstall) set it directly until the next recompute.
    /// </summary>
    [ObservableProperty]
    private bool _canShowMenu;

    [ObservableProperty]
    private string _launcherUpdateLatestVersion = "";

    [ObservableProperty]
    private bool _canUpdateLauncher;

    /// <summary>
    /// Guards UpdateLauncherAsync against a second run and marks that a forced update is being
    /// applied.
    /// </summary>
    [ObservableProperty]
    private bool _isUpdatingLauncher;

    // Current app being launched
    private AppDefinition? _currentApp;

    /// <summary>
    /// Wires the services, registers for progress and language events, and prepares the periodic
    /// timer without starting it; InitializeAsync starts the timer at the end of a successful
    /// startup.
    /// </summary>
    public LauncherViewModel(
        ILogger<LauncherViewModel> logger,
        IConfigurationService configService,
        IManifestService manifestService,
        IUpdateService updateService,
        IProcessService processService,
        IUninstallService uninstallService,
        IInstallPathValidator pathValidator,
        ILocalizationService localization,
        HttpClient httpClient)
    {
        _logger = logger;
        _configService = configService;
        _manifestService = manifestService;
        _updateService = updateService;
        _processService = processService;
        _uninstallService = uninstallService;
        _pathValidator = pathValidator;
        _localization = localization;
        _httpClient = httpClient;

        // Static holder, so any code reading LauncherLocalization.Localization uses this view
        // model's service.
        LauncherLocalization.Localization = localization;

        // Progress raised as events goes through the same handler as the Progress<UpdateProgress>
        // callbacks created for each operation.
        _updateService.ProgressChanged += OnUpdateProgressChanged;
        _localization.LanguageChanged += OnLanguageChanged;
        // Assigned to the field rather than the property, so no change notification is raised
        // during construction.
        _statusMessage = L("Status.Initializing");

        // Setup periodic update checker
        _updateCheckTimer = new System.Timers.Timer(UpdateCheckIntervalMs);
        // AutoReset true makes the timer fire repeatedly; with no synchronizing object, Elapsed is
        // raised on a thread-pool thread, not the UI thread.
        _updateCheckTimer.Elapsed += OnUpdateCheckTimerElapsed;
        _updateCheckTimer.AutoReset = true;
    }

    /// <summary>
    /// Sets the current application to launch.
    /// </summary>
    public void SetCurrentApp(AppDefinition app)
    {
        // A null app is ignored and the previous app stays current.
        if (app == null) return;

        _currentApp = app;
        _logger.LogInformation("Switched to app: {AppId} ({AppName})", app.Id, app.NameKey);

        // Update UI for coming soon apps
        if (app.IsComingSoon)
        {
            // Coming-soon apps get every action disabled and a placeholder version. State is set
            // directly rather than through SetState, so the Ready state does not turn Play back
            // on.
            CanPlay = false;
            CanUpdate = false;
            CanCancel = false;
            CanShowMenu = false;
            CurrentVersion = "--";
            StatusMessage = L("Status.ComingSoon");
            State = LauncherState.Ready;
            return;
        }

        // Update menu state
        UpdateCanShowMenu();

        // Refresh button states based on installation
        UpdateButtonStates();
    }

    /// <summary>
    /// Updates button states based on installation status.
    /// </summary>
    private void UpdateButtonStates()
    {
        // Maps the current State to button flags and a status text. The working states, from
        // downloading to installing, only enable Cancel and leave the progress-driven status text
        // untouched. Unlisted states such as Initializing change something only when the game is
        // installed.
        switch (State)
        {
            case LauncherState.Ready:
                CanPlay = IsGameInstalled;
                CanUpdate = !IsGameInstalled;
                CanCancel = false;
                // In Ready, Update is offered only when the game is missing, where it acts as
                // install.
                StatusMessage = IsGameInstalled ? L("Status.ReadyToPlay") : L("Status.InstallRequired");
                break;
            case LauncherState.UpdateAvailable:
                CanPlay = IsGameInstalled;
                CanUpdate = true;
                CanCancel = false;
                StatusMessage = L("Status.UpdateAvailable");
                break;
            case LauncherState.Downloading:
            case LauncherState.Verifying:
            case LauncherState.Extracting:
            case LauncherState.Applying:
            case LauncherState.Installing:
                CanPlay = false;
                CanUpdate = false;
                CanCancel = true;
                break;
            case LauncherState.Running:
                CanPlay = false;
                CanUpdate = false;
                CanCancel = false;
                StatusMessage = L("Status.GameRunning");
                break;
            case LauncherState.Error:
                // Error still allows Play for an installed game here, unlike SetError, which also
                // blocks Play while an update is pending or the launcher must update.
                CanPlay = IsGameInstalled;
                CanUpdate = false;
                CanCancel = false;
                StatusMessage = L("Status.Error");
                break;
            default:
                if (IsGameInstalled)
                {
                    StatusMessage = L("Status.ReadyToPlay");
                    CanPlay = true;
                }
                break;
        }
    }

    /// <summary>
    /// Starts periodic update checking.
    /// </summary>
    private void StartPeriodicUpdateChecks()
    {
        // Called at the end of InitializeAsync; the null-conditional covers the nullable field.
        _updateCheckTimer?.Start();
        _logger.LogInformation("Periodic update checking started (interval: {Interval}ms)", UpdateCheckIntervalMs);
    }

    /// <summary>
    /// Stops periodic update checking.
    /// </summary>
    private void StopPeriodicUpdateChecks()
    {
        _updateCheckTimer?.Stop();
        _logger.LogInformation("Periodic update checking stopped");
    }

    /// <summary>
    /// Handles periodic update check timer elapsed.
    /// </summary>
    private async void OnUpdateCheckTimerElapsed(object? sender, ElapsedEventArgs e)
    {
        // Don't check if already in progress
        if (_isPeriodicCheckInProgress)
            return;

        // Don't check during active game operations
        if (State == LauncherState.Downloading ||
            State == LauncherState.Extracting ||
            State == LauncherState.Applying ||
            State == LauncherState.Installing ||
            State == LauncherState.Running ||
            State == LauncherState.Launching ||
            IsVerifyingIntegrity ||
            IsUninstalling)
        {
            // Skipped while the game is being changed, launched or run, or while verify or
            // uninstall is busy, so the background check cannot replace the state those operations
            // are showing.
            return;
        }

        // The handler is async void, so exceptions are caught below and none escape the timer
        // callback. The game check runs before the launcher check, and an exception from the first
        // skips the second for this tick.
        _isPeriodicCheckInProgress = true;
        _logger.LogDebug("Periodic update check starting...");

        try
        {
            await CheckForUpdatesInBackgroundAsync();
            await CheckLauncherSelfUpdatesInBackgroundAsync();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Periodic update check failed");
        }
        finally
        {
            _isPeriodicCheckInProgress = false;
        }
    }

    /// <summary>
    /// Performs a silent background update check.
    /// </summary>
    private async Task CheckForUpdatesInBackgroundAsync()
    {
        try
        {
            // A 30-second timeout bounds each background check; when it expires, the
            // OperationCanceledException handler below only logs at debug level.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));

            var result = await _updateService.CheckForUpdatesAsync(cts.Token);

            // A failed background check changes nothing visible, so offline play or an existing
            // error stays as it was.
            if (!result.Success)
            {
                _logger.LogDebug("Background update check failed: {Error}", result.Error);
                return;
            }

            // If an update is available, notify the user
            if (result.Decision.UpdateAvailable)
            {
                _logger.LogInformation("Background check found update: {Version}",
                    result.Decision.TargetVersion);

                // Update UI on the main thread
                Dispatcher.UIThread.Post(() =>
                {
                    // Runs on the UI thread because the timer callback runs on a pool thread.
                    // SetState to UpdateAvailable already yields CanUpdate true and CanPlay false,
                    // matching the explicit assignments after it. When no update is found nothing
                    // is posted, and the state from the last check stays.
                    _pendingDecision = result.Decision;
                    LatestVersion = result.Decision.TargetVersion ?? "";
                    Changelog = result.Decision.Changelog ?? "";
                    SetState(LauncherState.UpdateAvailable, L("Status.UpdateAvailableVersion", result.Decision.TargetVersion ?? ""));
                    CanUpdate = true;
                    CanPlay = false;
                });
            }
            else
            {
                _logger.LogDebug("Background update check: no update available");
            }
        }
        catch (OperationCanceledException)
        {
            _logger.LogDebug("Background update check timed out");
        }
    }

    /// <summary>
    /// Runs an async function on the UI thread and returns a task that completes when the function
    /// finishes. Post alone does not wait, so the TaskCompletionSource carries completion and any
    /// exception back to the caller, whose catch can then log it.
    /// </summary>
    private static Task RunOnUiThreadAsync(Func<Task> action)
    {
        var tcs = new TaskCompletionSource();

        Dispatcher.UIThread.Post(async () =>
        {
            try
            {
                // ConfigureAwait(true) keeps the rest of the lambda on the UI thread.
                await action().ConfigureAwait(true);
                tcs.SetResult();
            }
            catch (Exception ex)
            {
                tcs.SetException(ex);
            }
        });

        return tcs.Task;
    }

    /// <summary>
    /// Timer-driven launcher self-update check, Windows only and limited by
    /// LauncherSelfUpdateCheckInterval. The timestamp is stored before the attempt, so a failing
    /// check is also not retried until the interval has passed.
    /// </summary>
    private async Task CheckLauncherSelfUpdatesInBackgroundAsync()
    {
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            return;

        var now = DateTime.UtcNow;
        if (now - _lastLauncherSelfUpdateCheckUtc < LauncherSelfUpdateCheckInterval)
            return;

        _lastLauncherSelfUpdateCheckUtc = now;

        try
        {
            // The config is loaded off the UI thread, then the check itself runs on the UI thread
            // because it sets bound properties and may call SetError.
            var config = await _configService.LoadAsync().ConfigureAwait(false);
            await RunOnUiThreadAsync(() => CheckLauncherUpdateAsync(config)).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Any failure, including one forwarded from the UI-thread run, is only logged at debug
            // level.
            _logger.LogDebug(ex, "Background launcher self-update check failed (non-fatal)");
        }
    }

    /// <summary>
    /// Handles language change by refreshing displayed messages.
    /// </summary>
    private void OnLanguageChanged(object? sender, EventArgs e)
    {
        // Re-localize the current status message based on state
        RefreshStatusMessage();

        // Re-localize CurrentVersion if showing "Not Installed"
        if (!IsGameInstalled)
        {
            // Only the not-installed placeholder is localized; an installed version number needs
            // no translation.
            CurrentVersion = L("Status.NotInstalled");
        }

        // Re-localize error message if in error state
        if (State == LauncherState.Error && !string.IsNullOrEmpty(_rawErrorMessage))
        {
            // Rebuilt from the stored raw text, so only errors set through SetErrorFromRaw change
            // language; errors passed to SetError already localized stay as they were.
            ErrorMessage = LocalizeError(_rawErrorMessage);
        }
    }

    /// <summary>
    /// Refreshes the status message based on current state.
    /// </summary>
    private void RefreshStatusMessage()
    {
        // Fixed states map to fixed keys. Progress-driven states and UpdateAvailable keep their
        // current text, because it may hold versions or progress details that cannot be rebuilt
        // from the state alone.
        StatusMessage = State switch
        {
            LauncherState.Initializing => L("Status.Initializing"),
            LauncherState.CheckingForUpdates => L("Status.Checking"),
            LauncherState.Ready => L("Status.ReadyToPlay"),
            LauncherState.Launching => L("Status.LaunchingGame"),
            LauncherState.Running => L("Status.GameRunning"),
            LauncherState.Error => L("Status.Error"),
            _ => StatusMessage // Keep existing for dynamic states
        };
    }

    /// <summary>
    /// Shorthands for the localization service; the params overload passes format arguments such as
    /// versions or counts.
    /// </summary>
    private string L(string key) => _localization.GetString(key);
    private string L(string key, params object?[] args) => _localization.GetString(key, args);

    /// <summary>
    /// Localizes a raw error message based on known error patterns.
    /// </summary>
    private string LocalizeError(string? error)
    {
        // Maps known raw English messages from the services to localization keys. Null or empty
        // becomes the generic update-failed text, a case-insensitive prefix match catches the
        // close-before-updating message whatever text follows it, and the remaining messages need
        // an exact, case-sensitive match. Anything else is returned unchanged.
        if (string.IsNullOrEmpty(error))
            return L("Error.UpdateFailed");

        // Check against known error patterns from UpdateService
        if (error.StartsWith("Please close LorvoTix before updating", StringComparison.OrdinalIgnoreCase))
            return L("Error.GameRunningDuringUpdate");

        return error switch
        {
            "Failed to fetch release manifest" => L("Error.FailedToFetchManifest"),
            "Failed to check for updates" => L("Error.FailedToCheckUpdates"),
            "Update failed" => L("Error.UpdateFailed"),
            "Failed to launch game" => L("Error.FailedToLaunchGame"),
            _ => error // Return raw error if not recognized (may be localized elsewhere)
        };
    }

    /// <summary>
    /// Initializes the view model and checks for updates.
    /// </summary>
    public async Task InitializeAsync()
    {
        // Startup runs in a fixed order: launcher version; config and the launcher self-update
        // check; installed game version; a staged update; the game update check; hosts
        // configuration; a pending auto-install; and finally the periodic timer. RetryAsync runs
        // it again, and so does a game exit with code 42.
        _logger.LogInformation("Launcher initializing...");
        SetState(LauncherState.Initializing, L("Status.Initializing"));

        try
        {
            // UI dev mode returns before any service call and before the timer starts, leaving a
            // static screen.
            if (App.IsUiDevMode)
            {
                _logger.LogWarning("HS_LAUNCHER_UI_DEV enabled; skipping update checks and install detection.");
                // SetState first: it enables Play for Ready, which the lines below turn off again.
                SetState(LauncherState.Ready, "UI Dev Mode");
                LauncherAppVersionText = "DEV";
                CurrentVersion = "--";
                LatestVersion = "";
                IsGameInstalled = false;
                CanPlay = false;
                CanUpdate = false;
                CanCancel = false;
                CanShowMenu = false;
                return;
            }

            // Read launcher's own version from version.json
            try
            {
                // The launcher reads its own version file from its application folder with the
                // same call used for the game install folder. A failure only changes the displayed
                // text and does not touch the stored self version.
                var (launcherVersion, launcherBuild) = await _manifestService
                    .GetInstalledVersionAsync(AppContext.BaseDirectory);

                _launcherSelfVersion = launcherVersion;
                _launcherSelfBuild = launcherBuild;
                if (!string.IsNullOrWhiteSpace(launcherVersion))
                {
                    // Example: version "1.0.53" with build 305 shows "v1.0.53 (b305)", and without
                    // a build it shows "v1.0.53".
                    LauncherAppVersionText = launcherBuild.HasValue
                        ? $"v{launcherVersion} (b{launcherBuild.Value})"
                        : $"v{launcherVersion}";
                }
                else
                {
                    LauncherAppVersionText = "v-- (b--)";
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to read launcher version.json (non-fatal)");
                LauncherAppVersionText = "v-- (b--)";
            }

            // Load configuration (independent of app version)
            var config = await _configService.LoadAsync();

            // Self-update check should never depend on the game being installed.
            await CheckLauncherUpdateAsync(config);

            // A launcher below its minimum supported version stays blocked with the error the
            // check has shown; the game checks below would set Ready again.
            if (IsLauncherUpdateRequired)
                return;

            // Get installed game version (optional)
            var (installedVersion, _) = await _manifestService
                .GetInstalledVersionAsync(config.InstallPath);

            // A null or empty installed version counts as not installed and shows the localized
            // placeholder.
            IsGameInstalled = !string.IsNullOrEmpty(installedVersion);
            CurrentVersion = installedVersion ?? L("Status.NotInstalled");

            // Check for pending staged update
            var pendingUpdate = await _updateService.CheckPendingUpdateAsync();
            if (pendingUpdate != null)
            {
                _logger.LogInformation("Found pending update: {Version}", pendingUpdate.Version);
                // A staged update is applied first. If applying it fails, startup stops in the
                // error state without running the update check, the hosts setup or the timer.
                SetState(LauncherState.Applying, L("Status.ApplyingStagedUpdate"));

                var progress = new Progress<UpdateProgress>(OnUpdateProgress);
                var applyResult = await _updateService.ApplyStagedUpdateAsync(pendingUpdate, progress);

                if (applyResult.Success)
                {
                    // If the service returns no new version, the version read earlier stays
                    // displayed.
                    CurrentVersion = applyResult.NewVersion ?? CurrentVersion;
                    IsGameInstalled = true;
                }
                else
                {
                    SetError(LocalizeError(applyResult.Error));
                    return;
                }
            }

            // Check for updates
            await CheckForUpdatesAsync();

            // Ensure hosts file is configured (non-blocking)
            await EnsureHostsConfiguredAsync();

            // Check for auto-install requested via command line (after self-elevation)
            await CheckAndRunAutoInstallAsync();

            // Reached only when no step above returned early or threw; those paths do not start
            // the timer.
            StartPeriodicUpdateChecks();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error during initialization");
            // The exception text is embedded into the localized message; this error is not stored
            // as raw text, so it is not re-localized on a language change.
            SetError(L("Error.InitializationError", ex.Message));
        }
    }

    /// <summary>
    /// Checks if we were started with --auto-install (after self-elevation) and runs install.
    /// </summary>
    private async Task CheckAndRunAutoInstallAsync()
    {
        // Example: the arguments ["launcher.exe", "--elevated", "--auto-install", "D:\Games"] give
        // index 2 and the path "D:\Games". A flag with no value after it is ignored.
        var args = Environment.GetCommandLineArgs();
        var autoInstallIndex = Array.FindIndex(args, a => a.Equals("--auto-install", StringComparison.OrdinalIgnoreCase));

        if (autoInstallIndex < 0 || autoInstallIndex + 1 >= args.Length)
            return;

        var installPath = args[autoInstallIndex + 1];
        _logger.LogInformation("Auto-install requested after elevation. Path={Path}", installPath);

        // Update config with the chosen path
        var config = await _configService.LoadAsync();
        if (config.InstallPath != installPath)
        {
            // The path is saved before installing because UpdateOrInstallAsync reloads the config
            // and installs to its InstallPath.
            config.InstallPath = installPath;
            await _configService.SaveAsync(config);
        }

        // If we have a pending decision, proceed with install
        if (_pendingDecision != null && CanUpdate)
        {
            // Relies on CheckForUpdatesAsync having run earlier in InitializeAsync, since that
            // check sets _pendingDecision and CanUpdate; without an available install the request
            // is only logged.
            _logger.LogInformation("Starting auto-install...");
            // Makes UpdateOrInstallAsync skip the folder picker and use the saved path.
            _skipFolderPicker = true;
            await Task.Delay(500); // Give UI time to settle
            await UpdateOrInstallAsync();
        }
        else
        {
            _logger.LogWarning("Auto-install requested but no pending decision or CanUpdate=false");
        }
    }

    /// <summary>
    /// Ensures DNS hosts file entries are configured (non-blocking).
    /// Won't auto-elevate - just logs if elevation is needed.
    /// </summary>
    private async Task EnsureHostsConfiguredAsync()
    {
        // Runs the hosts setup without raising errors to the caller. Only a security-software
        // block changes what the user sees, by replacing the status text, while elevation needs
        // and other errors are only logged. Because the branches are checked in order, a result
        // flagged both as blocked and as requiring elevation is reported as blocked.
        try
        {
            _logger.LogInformation("Checking hosts file configuration...");
            var result = await _updateService.EnsureHostsConfiguredAsync();

            if (result.Success)
            {
                _logger.LogInformation("Hosts file configuration verified");
            }
            else if (result.BlockedBySecuritySoftware)
            {
                _logger.LogWarning("Security software is blocking hosts file modifications");
                StatusMessage = L("Status.NetworkConfigBlockedBySecurity");
            }
            else if (result.RequiresElevation)
            {
                _logger.LogWarning("Hosts file requires elevation - game may have connection issues. Consider running the launcher as administrator.");
            }
            else if (!string.IsNullOrEmpty(result.Error))
            {
                _logger.LogWarning("Hosts file configuration issue: {Error}", result.Error);
            }
        }
        catch (Exception ex)
        {
            // Non-fatal - hosts config failure shouldn't prevent launcher from working
            _logger.LogWarning(ex, "Error checking hosts file (non-fatal)");
        }
    }

    /// <summary>
    /// Parses the combined minimum form by splitting on "-b". Example: "1.0.53-b305" gives version
    /// "1.0.53" and build 305, while "1.0.53" gives version "1.0.53", build null and true.
    /// "1.0.53-bxyz" keeps the version and leaves build null because the number does not parse.
    /// Blank input or a blank version part returns false.
    /// </summary>
    private static bool TryParseMinSupported(string value, out string version, out int? build)
    {
        version = "";
        build = null;

        if (string.IsNullOrWhiteSpace(value))
            return false;

        // Expected: "1.0.53-b305"
        var parts = value.Trim().Split("-b", StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0)
            return false;

        version = parts[0].Trim();

        if (parts.Length > 1 && int.TryParse(parts[1].Trim(), out var b))
            build = b;

        return !string.IsNullOrWhiteSpace(version);
    }

    /// <summary>
    /// Returns a negative, zero or positive value like CompareTo, comparing versions first and
    /// builds only when the versions tie. Example: 1.0.53 b300 against 1.0.53 b305 is negative, so
    /// an update is required; 1.0.54 b1 against 1.0.53 b305 is positive because the versions
    /// already differ.
    /// </summary>
    private static int CompareVersionAndBuild(string currentVersion, int currentBuild, string minVersion, int minBuild)
    {
        // If either version can't be parsed, treat current as newer than min.
        if (!Version.TryParse(currentVersion, out var cur))
            return 1; // treat unparseable current as newer than min to avoid false forced updates

        // An unparseable minimum also counts as satisfied, so a malformed policy cannot force an
        // update.
        if (!Version.TryParse(minVersion, out var min))
            return 1;

        var c = cur.CompareTo(min);
        if (c != 0)
            return c;

        return currentBuild.CompareTo(minBuild);
    }

    /// <summary>
    /// Fetches launcher-policy.json next to the update feed and returns it only when it carries a
    /// usable minimum. A failed request, a timeout, bad JSON, a null result or incomplete fields
    /// all return null, which CheckLauncherUpdateAsync treats as optional updates.
    /// </summary>
    private async Task<LauncherUpdatePolicy?> TryFetchLauncherUpdatePolicyAsync(string updateUrl, CancellationToken ct)
    {
        // Trailing slashes are trimmed so that exactly one slash joins the base URL and the file
        // name.
        var policyUrl = updateUrl.TrimEnd('/') + "/launcher-policy.json";
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // An 8-second limit on top of the caller's token; whichever fires first cancels the
            // request.
            cts.CancelAfter(TimeSpan.FromSeconds(8));

            _logger.LogInformation("Fetching launcher update policy: {Url}", policyUrl);

            var json = await _httpClient.GetStringAsync(policyUrl, cts.Token).ConfigureAwait(false);

            // Simple schema compatibility:
            // - minSupportedVersion/minSupportedBuild OR
            // - minSupported: "1.0.53-b305"
            var policy = JsonSerializer.Deserialize<LauncherUpdatePolicy>(json, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            });

            if (policy == null)
            {
                _logger.LogWarning("Launcher update policy file deserialized to null. Url={Url}", policyUrl);
                return null;
            }

            // Accepted when both split fields are present or the combined string is non-blank; a
            // version without a build and without the combined string is rejected. The combined
            // string is not parsed here, so a value that later fails TryParseMinSupported still
            // passes this check.
            if ((!string.IsNullOrWhiteSpace(policy.MinSupportedVersion) && policy.MinSupportedBuild.HasValue) ||
                !string.IsNullOrWhiteSpace(policy.MinSupported))
            {
                return policy;
            }

            _logger.LogWarning(
                "Launcher update policy missing minSupported fields. Url={Url} Json={Json}",
                policyUrl,
                json);
            return null;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to fetch launcher update policy (non-fatal). Url={Url}", policyUrl);
            return null;
        }
    }

    /// <summary>
    /// Launcher self-update check and enforcement, run at startup and from the timer on the UI
    /// thread. It resets every launcher-update flag, evaluates the minimum-supported policy, and
    /// prefers an update already downloaded and waiting for a restart over asking the source. When
    /// the policy marks the running launcher as too old, it applies the update at once. When no
    /// update can be found, or the check throws, a required update puts the launcher into an error
    /// that blocks Play.
    /// </summary>
    private async Task CheckLauncherUpdateAsync(LauncherConfig config)
    {
        // Launcher self-update is Windows-only (Velopack)
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            return;

        // Read update URL from the launcher configuration
        var updateUrl = config.LauncherUpdateUrl?.Trim();
        // With no configured URL there is no check, and the launcher flags keep their previous
        // values.
        if (string.IsNullOrWhiteSpace(updateUrl))
            return;

        _launcherUpdateUrl = updateUrl;

        try
        {
            // Flags are reset before any network call so that a previous result does not linger if
            // this check fails early; the catch below rebuilds the button state from what this run
            // found.
            IsLauncherUpdateAvailable = false;
            IsLauncherUpdateRequired = false;
            LauncherUpdateLatestVersion = "";
            CanUpdateLauncher = false;
            _launcherUpdateInfo = null;
            IsUpdatingLauncher = false;

            _logger.LogInformation("Checking for launcher updates (Velopack): {Url}", updateUrl);

            // IsInstalled is false when the launcher is not running from a Velopack install, so
            // such builds skip the whole check, including policy enforcement.
            var mgr = new UpdateManager(updateUrl);
            if (!mgr.IsInstalled)
            {
                _logger.LogInformation("Velopack self-update skipped (launcher not running from a Velopack install).");
                return;
            }

            // ConfigureAwait(true) keeps the later property writes on the UI thread.
            var policy = await TryFetchLauncherUpdatePolicyAsync(updateUrl, CancellationToken.None).ConfigureAwait(true);
            string? minVersion = policy?.MinSupportedVersion;
            int? minBuild = policy?.MinSupportedBuild;

            // If only 'minSupported' was given, parse that string.
            if (!string.IsNullOrWhiteSpace(policy?.MinSupported) &&
                TryParseMinSupported(policy.MinSupported, out var parsedVersion, out var parsedBuild))
            {
                // The split fields win when they are set, and the combined string only fills
                // whichever part is missing. Example: minSupportedVersion "1.0.60" with no build
                // and minSupported "1.0.53-b305" gives version 1.0.60 and build 305.
                minVersion ??= parsedVersion;
                minBuild ??= parsedBuild;
            }

            if (!string.IsNullOrWhiteSpace(minVersion) && minBuild.HasValue)
            {
                var selfVersion = _launcherSelfVersion ?? "";
                // A missing self version becomes an empty string, which fails to parse and so
                // counts as newer; a missing build counts as 0.
                var selfBuild = _launcherSelfBuild ?? 0;

                var cmp = CompareVersionAndBuild(selfVersion, selfBuild, minVersion, minBuild.Value);
                IsLauncherUpdateRequired = cmp < 0;

                _logger.LogInformation(
                    "Launcher minSupported policy evaluated. SelfVersion={SelfVersion} SelfBuild={SelfBuild} MinVersion={MinVersion} MinBuild={MinBuild} Required={Required}",
                    selfVersion,
                    selfBuild,
                    minVersion,
                    minBuild.Value,
                    IsLauncherUpdateRequired);
            }
            else
            {
                _logger.LogWarning(
                    "Launcher update policy missing or invalid; treating launcher updates as optional. Url={Url}",
                    updateUrl);
            }

            // Prefer an update that is already downloaded and waiting for a restart.
            var pendingAsset = mgr.UpdatePendingRestart;
            // A downloaded update waiting for a restart is shown as available. It is applied
            // immediately only when required; otherwise the user starts it with the
            // launcher-update command.
            if (pendingAsset != null)
            {
                IsLauncherUpdateAvailable = true;
                CanUpdateLauncher = true;
                LauncherUpdateLatestVersion = pendingAsset.Version.ToString();

                _logger.LogInformation("Launcher update pending restart (Velopack). Version={Version}", pendingAsset.Version);

                if (IsLauncherUpdateRequired)
                {
                    _logger.LogWarning("Launcher is below minSupported; applying pending update now.");
                    IsUpdatingLauncher = true;
                    CanUpdateLauncher = false;
                    // Hands over to Velopack to apply the pending update and restart the launcher.
                    mgr.ApplyUpdatesAndRestart(pendingAsset);
                }
                return;
            }

            // No pending update. Check the update source for a release.
            var updateInfo = await mgr.CheckForUpdatesAsync().ConfigureAwait(true);

            // With no newer release the launcher stays as it is. If the policy requires an update,
            // the error blocks Play, and InitializeAsync stops after this call.
            if (updateInfo == null)
            {
                _logger.LogInformation(
                    "No launcher updates available (Velopack). CurrentVersion={CurrentVersion}",
                    mgr.CurrentVersion);

                // Minimum-supported policy requires an update but none was found at this URL.
                if (IsLauncherUpdateRequired)
                {
                    SetError(L("Error.LauncherUpdateRequired"));
                }
                return;
            }

            _launcherUpdateInfo = updateInfo;
            IsLauncherUpdateAvailable = true;
            CanUpdateLauncher = true;
            LauncherUpdateLatestVersion = updateInfo.TargetFullRelease.Version.ToString();

            _logger.LogInformation(
                "Launcher update available (Velopack). CurrentVersion={CurrentVersion} TargetVersion={TargetVersion} IsDowngrade={IsDowngrade} Required={Required}",
                mgr.CurrentVersion,
                updateInfo.TargetFullRelease.Version,
                updateInfo.IsDowngrade,
                IsLauncherUpdateRequired);

            if (IsLauncherUpdateRequired)
            {
                _logger.LogWarning("Launcher is below minSupported; downloading/applying update now.");
                IsUpdatingLauncher = true;
                CanUpdateLauncher = false; // Prevent double-trigger while it applies

                // If the download throws, the catch below re-enables the button and shows the
                // required-update error.
                await DownloadAndApplyLauncherUpdateAsync(mgr, updateInfo).ConfigureAwait(true);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Launcher self-update (Velopack) failed or not applicable; continuing startup. Url={Url}", updateUrl);

            // Ensure the UI never gets stuck in a forced-update state if check fails.
            IsUpdatingLauncher = false;
            // The button comes back only if this run found an update before failing.
            CanUpdateLauncher = IsLauncherUpdateAvailable;
            if (IsLauncherUpdateRequired)
            {
                SetError(L("Error.LauncherUpdateRequired"));
            }
        }
    }

    /// <summary>
    /// Downloads and applies a launcher update via Velopack, restarting the launcher.
    /// Used for both the optional user-initiated update and minimum-supported-version
    /// enforcement at startup.
    /// </summary>
    private static async Task DownloadAndApplyLauncherUpdateAsync(UpdateManager mgr, UpdateInfo updateInfo)
    {
        // Downloads the release first, then applies it and restarts. ConfigureAwait(false) is
        // harmless here because nothing after the download touches bound properties.
        await mgr.DownloadUpdatesAsync(updateInfo).ConfigureAwait(false);
        mgr.ApplyUpdatesAndRestart(updateInfo.TargetFullRelease);
    }

    /// <summary>
    /// Downloads and applies an available launcher update on user request.
    /// </summary>
    [RelayCommand]
    private async Task UpdateLauncherAsync()
    {
        // A second click while an update is running is ignored. The URL comes from the last
        // CheckLauncherUpdateAsync, so without a configured URL nothing happens.
        if (IsUpdatingLauncher)
            return;

        var updateUrl = _launcherUpdateUrl?.Trim();
        if (string.IsNullOrWhiteSpace(updateUrl))
            return;

        try
        {
            // The button is disabled before any await so that double clicks cannot start two
            // downloads; the finally below clears IsUpdatingLauncher, and the catch re-enables the
            // button after a failure.
            IsUpdatingLauncher = true;
            CanUpdateLauncher = false;

            _logger.LogInformation("User requested launcher update (Velopack). Url={Url}", updateUrl);

            var mgr = new UpdateManager(updateUrl);
            if (!mgr.IsInstalled)
            {
                _logger.LogInformation("Launcher update skipped (not running from a Velopack install).");
                return;
            }

            // If an update is already downloaded, apply immediately.
            var pendingAsset = mgr.UpdatePendingRestart;
            if (pendingAsset != null)
            {
                _logger.LogInformation("Applying pending launcher update (Velopack). Version={Version}", pendingAsset.Version);
                mgr.ApplyUpdatesAndRestart(pendingAsset);
                return;
            }

            // Reuses the release found by the last check; the source is queried again only when
            // none is stored.
            var info = _launcherUpdateInfo ?? await mgr.CheckForUpdatesAsync().ConfigureAwait(true);
            if (info == null)
            {
                _logger.LogInformation("No launcher updates available at click time (Velopack).");
                // Withdraws the offer when the source has nothing newer at click time.
                IsLauncherUpdateAvailable = false;
                LauncherUpdateLatestVersion = "";
                return;
            }

            await DownloadAndApplyLauncherUpdateAsync(mgr, info).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to apply launcher update (Velopack). Url={Url}", updateUrl);
            CanUpdateLauncher = true;
        }
        finally
        {
            IsUpdatingLauncher = false;
        }
    }

    /// <summary>
    /// Checks for game updates.
    /// </summary>
    [RelayCommand]
    private async Task CheckForUpdatesAsync()
    {
        // Foreground game update check, used at startup and as a command. It ends in Ready,
        // UpdateAvailable or Error depending on whether the check succeeded and whether the game
        // is installed, and stores the decision that UpdateOrInstallAsync uses later.
        _cts = new CancellationTokenSource();
        SetState(LauncherState.CheckingForUpdates, L("Status.Checking"));
        // Cancel is not offered for this check, although the new token source lets Cancel stop it.
        CanCancel = false;

        try
        {
            var result = await _updateService.CheckForUpdatesAsync(_cts.Token);

            if (!result.Success)
            {
                // An installed game stays playable when the service reports a failure; without an
                // install the raw error is shown and kept for re-localization.
                if (IsGameInstalled)
                {
                    SetState(LauncherState.Ready, L("Status.ReadyToPlayOffline"));
                    CanPlay = true;
                }
                else
                {
                    SetErrorFromRaw(result.Error);
                }
                return;
            }

            _pendingDecision = result.Decision;
            // When no target version is given, the displayed latest version falls back to the
            // version the service reported as current.
            LatestVersion = result.Decision.TargetVersion ?? result.CurrentVersion ?? "";
            Changelog = result.Decision.Changelog ?? "";

            // Game updates are mandatory
            IsUpdateMandatory = result.Decision.UpdateAvailable;

            // A missing game is always offered for install, whether or not the decision reports an
            // update; the status is then replaced with the install-required text.
            if (!IsGameInstalled)
            {
                SetState(LauncherState.UpdateAvailable, L("Status.GameNotInstalled"));
                CanUpdate = true; // Always allow install
                CanPlay = false;
                StatusMessage = L("Status.InstallRequired");
            }
            else if (result.Decision.UpdateAvailable)
            {
                SetState(LauncherState.UpdateAvailable, L("Status.UpdateAvailableVersion", result.Decision.TargetVersion ?? ""));
                CanUpdate = true; // Mandatory!
                CanPlay = false; // Cannot play until updated
            }
            else
            {
                SetState(LauncherState.Ready, L("Status.ReadyToPlay"));
                CanPlay = true;
            }
        }
        catch (OperationCanceledException)
        {
            // A cancelled check returns an installed game to Ready.
            _logger.LogInformation("Update check cancelled");
            if (IsGameInstalled)
            {
                SetState(LauncherState.Ready, L("Status.ReadyToPlay"));
                CanPlay = true;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error checking for updates");

            // Unexpected exceptions follow the same split as a failed result: an installed game
            // gets offline play, and a missing one gets an error carrying the exception text.
            if (IsGameInstalled)
            {
                // Allow offline play
                SetState(LauncherState.Ready, L("Status.ReadyToPlayUpdateFailed"));
                CanPlay = true;
            }
            else
            {
                SetError(L("Error.UpdateCheckFailed", ex.Message));
            }
        }
    }

    /// <summary>
    /// Updates or installs the game.
    /// </summary>
    [RelayCommand]
    private async Task UpdateOrInstallAsync()
    {
        // Installs or updates from _pendingDecision. For a missing game it asks for a folder,
        // validates and saves it, and may restart elevated. It then runs the install or update
        // with progress and cancellation and settles in Ready, UpdateAvailable (after a cancel) or
        // Error.
        if (_pendingDecision == null || string.IsNullOrEmpty(_pendingDecision.DownloadUrl))
        {
            SetError(L("Error.NoUpdateInfo"));
            return;
        }

        var config = await _configService.LoadAsync();
        // Whether the game is installed decides between install and update, so a decision left by
        // an integrity check on an installed game takes the update path.
        var isInstall = !IsGameInstalled;

        // For new installations, let user pick the folder (unless skipping picker for auto-install after elevation)
        if (isInstall && FolderPickerCallback != null && !_skipFolderPicker)
        {
            var selectedPath = await FolderPickerCallback(config.InstallPath);

            // A null result from the picker ends the command without any state change.
            if (selectedPath == null)
            {
                // User cancelled - don't proceed with installation
                return;
            }

            // Validate and potentially adjust the install path
            var subfolderName = _currentApp?.InstallSubdirectory ?? "LorvoTix";
            // The validator checks the picked folder against the app's install subfolder name. An
            // invalid pick that comes with a suggested path is replaced by that path; otherwise
            // the error is shown, with a localization key preferred over the raw message.
            var validation = _pathValidator.Validate(selectedPath, subfolderName);

            if (!validation.IsValid)
            {
                // Check if we have a suggested alternative
                if (!string.IsNullOrEmpty(validation.SuggestedPath))
                {
                    _logger.LogInformation(
                        "Using suggested install path: {Original} -> {Suggested}",
                        selectedPath,
                        validation.SuggestedPath);
                    selectedPath = validation.SuggestedPath;
                }
                else
                {
                    // No suggestion available, show error to user
                    _logger.LogWarning(
                        "User selected invalid install path: {Path} - {Error}",
                        selectedPath,
                        validation.ErrorMessage);
                    SetError(validation.ErrorKey != null
                        ? L(validation.ErrorKey)
                        : validation.ErrorMessage ?? L("Error.InstallPath.Invalid"));
                    return;
                }
            }

            // Update config with the safe path (either original or suggested)
            if (selectedPath != config.InstallPath)
            {
                // Saved only when it differs; the install below reads the path from this config
                // object.
                config.InstallPath = selectedPath;
                await _configService.SaveAsync(config);
            }
        }

        // Reset skip flag after use
        _skipFolderPicker = false;

        // Check if we need elevation before attempting install
        if (RequiresElevation(config.InstallPath))
        {
            _logger.LogInformation("Install path requires elevation: {Path}", config.InstallPath);
            // RestartAsAdmin passes the path so the elevated instance installs there through
            // --auto-install, and on success it ends this process; on failure it shows an error
            // and this method stops.
            RestartAsAdmin(config.InstallPath);
            return;
        }

        // Each run gets a fresh token source. CanCancel is set before SetState so that
        // UpdateCanShowMenu, which SetState calls, hides the menu while the run lasts.
        _cts = new CancellationTokenSource();
        CanUpdate = false;
        CanPlay = false;
        CanCancel = true;
        SetState(
            isInstall ? LauncherState.Installing : LauncherState.Downloading,
            isInstall ? L("Status.Installing") : L("Status.DownloadingUpdate"));

        try
        {
            var progress = new Progress<UpdateProgress>(OnUpdateProgress);
            UpdateResult result;

            if (isInstall)
            {
                var installResult = await _updateService.InstallGameAsync(
                    _pendingDecision,
                    config.InstallPath,
                    progress,
                    _cts.Token);

                // The install result is converted into the same shape as an update result so that
                // one block below handles both.
                result = new UpdateResult
                {
                    Success = installResult.Success,
                    Error = installResult.Error,
                    NewVersion = installResult.InstalledVersion,
                    WasCancelled = _cts.IsCancellationRequested, // InstallResult carries no cancel flag
                };
            }
            else
            {
                result = await _updateService.PerformUpdateAsync(
                    _pendingDecision,
                    progress,
                    _cts.Token);
            }

            // Cleared before the SetState calls below so UpdateCanShowMenu treats the operation as
            // finished and can show the menu again.
            CanCancel = false;

            if (result.Success)
            {
                CurrentVersion = result.NewVersion ?? CurrentVersion;
                IsGameInstalled = true;
                SetState(LauncherState.Ready, isInstall ? L("Status.InstallationComplete") : L("Status.UpdateComplete"));
                CanPlay = true;
                // The decision is consumed, so a later UpdateOrInstallAsync needs a fresh check.
                _pendingDecision = null;
                IsUpdateMandatory = false;
            }
            else if (result.WasCancelled)
            {
                // A cancelled run returns to UpdateAvailable so the user can start it again,
                // whether the service reported the cancellation or threw.
                SetState(LauncherState.UpdateAvailable, L("Status.UpdateCancelled"));
                CanUpdate = true;
                CanPlay = false;
            }
            else
            {
                // Raw errors are localized here but not stored as raw text, so they do not change
                // language later.
                SetError(LocalizeError(result.Error));
            }
        }
        catch (OperationCanceledException)
        {
            SetState(LauncherState.UpdateAvailable, L("Status.Cancelled"));
            CanUpdate = true;
            CanPlay = false;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error during update");
            SetError(L("Error.UpdateError", ex.Message));
        }
        finally
        {
            CanCancel = false;
        }
    }

    /// <summary>
    /// Plays the game.
    /// </summary>
    [RelayCommand]
    private async Task PlayAsync()
    {
        // Play first re-checks for updates within 15 seconds. A found update blocks the launch,
        // while a failed or timed-out check lets it continue. It then configures hosts, launches
        // the game and waits for it to exit: exit code 42 re-runs startup, and a zero exit with
        // CloseOnGameExit set ends the launcher.
        if (!IsGameInstalled)
        {
            SetError(L("Error.GameNotInstalled"));
            return;
        }

        // Check for updates before launching
        SetState(LauncherState.CheckingForUpdates, L("Status.CheckingBeforeLaunch"));
        CanPlay = false;
        CanUpdate = false;

        try
        {
            using var checkCts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            var updateCheckResult = await _updateService.CheckForUpdatesAsync(checkCts.Token);

            // An unsuccessful check result also falls through to the launch, the same as an
            // exception.
            if (updateCheckResult.Success && updateCheckResult.Decision.UpdateAvailable)
            {
                _logger.LogInformation("Update required before launch: {Version}",
                    updateCheckResult.Decision.TargetVersion);

                // Update shows but user stays (blocks launch)
                _pendingDecision = updateCheckResult.Decision;
                LatestVersion = updateCheckResult.Decision.TargetVersion ?? "";
                Changelog = updateCheckResult.Decision.Changelog ?? "";
                IsUpdateMandatory = true;

                SetState(LauncherState.UpdateAvailable, L("Status.UpdateRequiredBeforeLaunch", updateCheckResult.Decision.TargetVersion ?? ""));
                CanUpdate = true;
                CanPlay = false;
                return;
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Pre-launch update check failed, continuing with launch");
            // Continue with launch if check fails (offline mode)
        }

        // Ensure hosts file is configured before launching
        await EnsureHostsConfiguredAsync();

        SetState(LauncherState.Launching, L("Status.LaunchingGame"));

        try
        {
            var config = await _configService.LoadAsync();
            var launchResult = await _processService.LaunchGameAsync(config.InstallPath);

            if (!launchResult.Success)
            {
                SetErrorFromRaw(launchResult.Error);
                return;
            }

            // Kept for the wait below.
            _gameProcessId = launchResult.ProcessId;
            SetState(LauncherState.Running, L("Status.GameRunning"));

            // Wait for game to exit
            _cts = new CancellationTokenSource();
            // A fresh token source here is what Cancel reaches while the game is running.
            var exitCode = await _processService.WaitForExitAsync(_gameProcessId, _cts.Token);

            _logger.LogInformation("Game exited with code {ExitCode}", exitCode);

            if (exitCode == 42)
            {
                // Game exited to apply update
                _logger.LogInformation("Game requested update (exit code 42)");

                // Re-check for updates after game closed
                await InitializeAsync();
            }
            else
            {
                // Normal exit
                if (config.CloseOnGameExit && exitCode == 0)
                {
                    // Only a clean exit closes the launcher; any other code returns to Ready.
                    Environment.Exit(0);
                }
                else
                {
                    SetState(LauncherState.Ready, L("Status.ReadyToPlay"));
                    CanPlay = true;
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error during game launch");
            SetError(L("Error.LaunchError", ex.Message));
        }
    }

    /// <summary>
    /// Cancels the current operation.
    /// </summary>
    [RelayCommand]
    private void Cancel()
    {
        // Cancels both the stored token source and the service's own operation. CanCancel is
        // cleared at once, and the running method settles the final state when it sees the
        // cancellation.
        _cts?.Cancel();
        _updateService.Cancel();
        CanCancel = false;
    }

    /// <summary>
    /// Clears the error text and repeats the full startup sequence, including the launcher
    /// self-update check.
    /// </summary>
    [RelayCommand]
    private async Task RetryAsync()
    {
        ErrorMessage = "";
        await InitializeAsync();
    }

    /// <summary>
    /// Adapter so that progress raised as a service event uses the same mapping as the
    /// per-operation Progress&lt;T&gt; callbacks.
    /// </summary>
    private void OnUpdateProgressChanged(object? sender, UpdateProgress e)
    {
        OnUpdateProgress(e);
    }

    /// <summary>
    /// Maps one progress report onto the bound percent, status text, state and progress text. The
    /// Progress&lt;T&gt; instances passed to the service are created in UI-thread command methods,
    /// and Progress&lt;T&gt; invokes its callbacks on the synchronization context captured at
    /// creation.
    /// </summary>
    private void OnUpdateProgress(UpdateProgress progress)
    {
        // Only hosts-stage messages with exact known English texts are translated; every other
        // message is shown as the service wrote it. Stages without a mapping keep the current
        // State, and Complete or Failed set State directly, so the Play and Update flags are left
        // for the calling command to settle.
        ProgressPercent = progress.OverallPercent;

        // Map backend messages to localized versions
        StatusMessage = progress.Stage switch
        {
            UpdateStage.ConfiguringHosts when progress.Message == "Configuring network..." => L("Status.ConfiguringHosts"),
            UpdateStage.ConfiguringHosts when progress.Message == "Network configured successfully" => L("Status.NetworkConfigured"),
            UpdateStage.ConfiguringHosts when progress.Message == "Network configuration blocked by security software" => L("Status.NetworkConfigBlockedBySecurity"),
            UpdateStage.ConfiguringHosts when progress.Message == "Network configuration skipped (admin required)" => L("Status.NetworkConfigSkipped"),
            UpdateStage.ConfiguringHosts when progress.Message == "Network configuration failed (non-critical)" => L("Status.NetworkConfigFailed"),
            _ => progress.Message
        };

        // Map update stage to launcher state
        State = progress.Stage switch
        {
            UpdateStage.Downloading => LauncherState.Downloading,
            UpdateStage.VerifyingZip or UpdateStage.VerifyingFiles => LauncherState.Verifying,
            UpdateStage.Extracting => LauncherState.Extracting,
            UpdateStage.BackingUp or UpdateStage.Applying or UpdateStage.ConfiguringHosts => LauncherState.Applying,
            UpdateStage.Complete => LauncherState.Ready,
            UpdateStage.Failed => LauncherState.Error,
            _ => State
        };

        // Update progress text and speed
        if (progress.DownloadProgress != null)
        {
            // Download figures take precedence, then a verified-file count, then the plain
            // message. Example: 120 of 400 files verified shows the VerifiedFiles text with 120
            // and 400 and clears the speed.
            ProgressText = progress.DownloadProgress.FormattedProgress;
            DownloadSpeed = progress.DownloadProgress.FormattedSpeed;
        }
        else if (progress.FilesVerified.HasValue && progress.TotalFiles.HasValue)
        {
            ProgressText = L("Status.VerifiedFiles", progress.FilesVerified.Value, progress.TotalFiles.Value);
            DownloadSpeed = "";
        }
        else
        {
            ProgressText = progress.Message;
            DownloadSpeed = "";
        }
    }

    /// <summary>
    /// Central state change. It sets State and the status text, derives CanPlay (Ready only) and
    /// CanUpdate (UpdateAvailable only), clears the error for any non-error state and recomputes
    /// the menu. CanCancel is not touched, so callers set it before this call when the menu should
    /// take it into account.
    /// </summary>
    private void SetState(LauncherState state, string message)
    {
        State = state;
        StatusMessage = message;
        CanPlay = state == LauncherState.Ready;
        CanUpdate = state == LauncherState.UpdateAvailable;

        // Clear error message when transitioning to non-error states
        // IMPORTANT: Must happen BEFORE UpdateCanShowMenu() so menu state is calculated correctly
        if (state != LauncherState.Error)
        {
            ErrorMessage = "";
        }

        UpdateCanShowMenu();
    }

    /// <summary>
    /// Enters the error state and decides whether the installed game stays playable: Play is
    /// blocked when the launcher must update or when the pending decision carries an update.
    /// Example: an installed game with no pending update and no launcher requirement gives CanPlay
    /// true and CanUpdate false. The menu is not recomputed here.
    /// </summary>
    private void SetError(string message)
    {
        _logger.LogError("Launcher error: {Message}", message);
        State = LauncherState.Error;
        StatusMessage = L("Status.Error");
        ErrorMessage = message;
        // If there's an update available (mandatory), don't allow play
        // Prevents server-side version mismatch errors
        var hasUpdate = _pendingDecision?.UpdateAvailable ?? false;
        // Launcher self-update enforcement blocks Play
        CanPlay = !IsLauncherUpdateRequired && IsGameInstalled && !hasUpdate;
        CanUpdate = hasUpdate;
        CanCancel = false;
    }

    /// <summary>
    /// Sets error from raw (unlocalized) error message and localizes on display.
    /// </summary>
    private void SetErrorFromRaw(string? rawError)
    {
        _rawErrorMessage = rawError; // Store for language switching
        SetError(LocalizeError(rawError));
    }

    /// <summary>
    /// Verifies the integrity of the installed game files.
    /// </summary>
    [RelayCommand]
    private async Task VerifyIntegrityAsync()
    {
        // Verifies the installed files against the file manifest listed in the cached release
        // manifest. The busy flags are set before SetState so the menu stays hidden, and every
        // outcome runs the finally block, which clears them and recomputes the menu.
        if (!IsGameInstalled)
        {
            SetError(L("Error.GameNotInstalled"));
            return;
        }

        _cts = new CancellationTokenSource();
        IsVerifyingIntegrity = true;
        CanPlay = false;
        CanUpdate = false;
        CanShowMenu = false;
        CanCancel = true;
        SetState(LauncherState.Verifying, L("Status.VerifyingIntegrity"));

        try
        {
            // The token source covers config loading and the verification; the cached manifest
            // read takes no token.
            var config = await _configService.LoadAsync(_cts.Token);
            var manifest = await _manifestService.GetCachedManifestAsync();

            if (manifest == null)
            {
                // The finally block still runs after these early errors and recomputes
                // CanShowMenu, replacing the true set here.
                SetError(L("Error.ManifestNotCached"));
                IsVerifyingIntegrity = false;
                CanCancel = false;
                CanShowMenu = true;
                CanPlay = true;
                return;
            }

            var fileManifestUrl = manifest.Platforms.Windows.FileManifestUrl;
            if (string.IsNullOrEmpty(fileManifestUrl))
            {
                SetError(L("Error.NoFileManifest"));
                IsVerifyingIntegrity = false;
                CanCancel = false;
                CanShowMenu = true;
                CanPlay = true;
                return;
            }

            var progress = new Progress<UpdateProgress>(OnUpdateProgress);
            var result = await _updateService.VerifyInstallationAsync(
                config.InstallPath,
                fileManifestUrl,
                progress,
                _cts.Token);

            CanCancel = false;

            if (result.AllValid)
            {
                SetState(LauncherState.Ready, L("Status.VerificationPassed"));
                CanPlay = true;
            }
            else if (result.InvalidFiles.Count + result.MissingFiles.Count == 0)
            {
                // Only a failed check has no file lists; a mismatch carries an Error summary too.
                SetError(L("Error.VerificationFailed", result.Error));
            }
            else
            {
                // Example: 3 invalid and 2 missing files are reported as 5 corrupted files.
                var corruptedCount = result.InvalidFiles.Count + result.MissingFiles.Count;
                SetError(L("Error.FilesCorrupted", corruptedCount));
                // Set after SetError, which derived CanUpdate from the old decision. The new
                // decision is what UpdateOrInstallAsync uses next, and it takes the update path
                // because the game still counts as installed.
                CanUpdate = true; // Allow re-install
                _pendingDecision = _manifestService.EvaluateUpdate(manifest, null, null); // the latest build, as for a fresh install
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation returns to Ready with Play enabled.
            SetState(LauncherState.Ready, L("Status.VerificationCancelled"));
            CanPlay = true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error during integrity verification");
            SetError(L("Error.VerificationError", ex.Message));
        }
        finally
        {
            IsVerifyingIntegrity = false;
            CanCancel = false;
            UpdateCanShowMenu();
        }
    }

    /// <summary>
    /// Removes the installed game, using the cached file manifest when one exists and keeping
    /// backups. On success the view switches to a not-installed state ready for reinstall and
    /// rebuilds a pending decision from the cached manifest's latest Windows release.
    /// </summary>
    [RelayCommand]
    private async Task UninstallAsync()
    {
        if (!IsGameInstalled)
        {
            SetError(L("Error.GameNotInstalled"));
            return;
        }

        _cts = new CancellationTokenSource();
        IsUninstalling = true;
        CanPlay = false;
        CanUpdate = false;
        CanShowMenu = false;
        CanCancel = true;
        SetState(LauncherState.Applying, L("Status.Uninstalling"));

        try
        {
            var config = await _configService.LoadAsync(_cts.Token);
            var manifest = await _manifestService.GetCachedManifestAsync();

            // Try to get file manifest URL from release manifest
            string? fileManifestUrl = null;
            // The manifest or its platform entries may be missing; the uninstall service then gets
            // null as the file manifest URL.
            if (manifest?.Platforms?.Windows?.FileManifestUrl != null)
            {
                fileManifestUrl = manifest.Platforms.Windows.FileManifestUrl;
                _logger.LogInformation("Using file manifest for uninstall: {Url}", fileManifestUrl);
            }

            var progress = new Progress<UninstallProgress>(OnUninstallProgress);
            var result = await _uninstallService.UninstallAsync(
                config.InstallPath,
                fileManifestUrl,
                deleteBackups: false,
                progress,
                _cts.Token);

            CanCancel = false;

            if (result.Success)
            {
                IsGameInstalled = false;
                CurrentVersion = L("Status.NotInstalled");
                // UpdateAvailable lets the Update button act as Install, and with IsGameInstalled
                // now false, UpdateOrInstallAsync will show the folder picker.
                SetState(LauncherState.UpdateAvailable, L("Status.UninstallComplete"));

                // Allow reinstall
                CanUpdate = true;

                // Re-fetch manifest and set up _pendingDecision for future reinstall
                var refreshedManifest = await _manifestService.GetCachedManifestAsync();

                // If no cached manifest is found, _pendingDecision keeps its previous value.
                if (refreshedManifest != null)
                {
                    // Built by hand from the Windows platform entry and the latest release.
                    // DownloadUrl is what UpdateOrInstallAsync requires, and UpdateAvailable true
                    // makes SetError offer Update after a later error.
                    _pendingDecision = new UpdateDecision
                    {
                        UpdateAvailable = true,
                        DownloadUrl = refreshedManifest.Platforms.Windows.DownloadUrl,
                        FileManifestUrl = refreshedManifest.Platforms.Windows.FileManifestUrl,
                        ZipChecksum = refreshedManifest.Platforms.Windows.ZipChecksum,
                        ZipSizeBytes = refreshedManifest.Platforms.Windows.ZipSizeBytes,
                        TargetVersion = refreshedManifest.Latest.Version,
                        TargetBuild = refreshedManifest.Latest.Build,
                        Changelog = refreshedManifest.Latest.Changelog
                    };
                }
            }
            else
            {
                // The service's error text is shown as given, without localization.
                SetError(result.Error ?? L("Error.UninstallFailed"));
            }
        }
        catch (OperationCanceledException)
        {
            SetState(LauncherState.Ready, L("Status.UninstallCancelled"));
            CanPlay = true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error during uninstall");
            SetError(L("Error.UninstallError", ex.Message));
        }
        finally
        {
            IsUninstalling = false;
            CanCancel = false;
            UpdateCanShowMenu();
        }
    }

    private void OnUninstallProgress(UninstallProgress progress)
    {
        StatusMessage = progress.Message;
        ProgressPercent = progress.ProgressPercent;
        // With TotalFiles 0 the message is repeated as the progress text; otherwise the counts are
        // shown, for example 50 of 200 files.
        ProgressText = progress.TotalFiles > 0
            ? L("Status.DeletingFiles", progress.FilesProcessed, progress.TotalFiles)
            : progress.Message;
        DownloadSpeed = "";
    }

    /// <summary>
    /// The menu needs an installed game and no running, launching, verifying, uninstalling or
    /// cancellable operation; CanCancel marks update and install runs. Callers must set
    /// IsGameInstalled, State and CanCancel before calling this.
    /// </summary>
    private void UpdateCanShowMenu()
    {
        // Menu is available when game is installed and not busy with critical operations
        CanShowMenu = IsGameInstalled &&
                      State != LauncherState.Running &&
                      State != LauncherState.Launching &&
                      !IsVerifyingIntegrity &&
                      !IsUninstalling &&
                      !CanCancel; // Not during update/install/verify
    }

    /// <summary>
    /// Checks if the current process is running with administrator privileges.
    /// </summary>
    private static bool IsRunningAsAdmin()
    {
        // Returns true off Windows, so no elevation path is taken there.
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            return true; // Non-Windows doesn't need this check

        using var identity = WindowsIdentity.GetCurrent();
        var principal = new WindowsPrincipal(identity);
        return principal.IsInRole(WindowsBuiltInRole.Administrator);
    }

    /// <summary>
    /// Checks if the specified path requires elevated permissions to write to.
    /// </summary>
    private bool RequiresElevation(string path)
    {
        // Elevation is needed only on Windows, only for a non-admin process, and only for a path
        // under Program Files or Program Files (x86) that fails a real write test. Example: a
        // non-admin user who picks a folder under Program Files gets true if creating the folder
        // or writing the probe file throws.
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            return false; // Non-Windows doesn't need this check

        if (IsRunningAsAdmin())
            return false; // Already running as admin

        // Check if path is under Program Files directories (write-protected without admin)
        var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        var programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        // GetFullPath resolves relative paths before the prefix match, and the match ignores case.
        var fullPath = Path.GetFullPath(path);

        var isProtectedPath = (!string.IsNullOrEmpty(programFiles) && fullPath.StartsWith(programFiles, StringComparison.OrdinalIgnoreCase)) ||
                              (!string.IsNullOrEmpty(programFilesX86) && fullPath.StartsWith(programFilesX86, StringComparison.OrdinalIgnoreCase));

        if (!isProtectedPath)
            return false;

        // Try to actually write a test file to see if we have permission
        try
        {
            // The probe file gets a random name so it cannot collide with an existing file, and it
            // is deleted right after; the folder created here stays.
            Directory.CreateDirectory(path);
            var testFile = Path.Combine(path, $".write_test_{Guid.NewGuid():N}");
            File.WriteAllText(testFile, "test");
            File.Delete(testFile);
            return false; // Could write - no elevation needed
        }
        catch (UnauthorizedAccessException)
        {
            return true; // Cannot write - needs elevation
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Write test failed for {Path}, assuming elevation needed", path);
            // Any other failure is also treated as needing elevation, which leads to the restart
            // path.
            return true; // Assume elevation needed for other errors
        }
    }

    /// <summary>
    /// Restarts the application with administrator privileges.
    /// </summary>
    private bool RestartAsAdmin(string? autoInstallPath = null)
    {
        // Starts a new elevated copy of the launcher and exits this one. The executable path comes
        // from the process path, then the main module, then the first command-line argument, and
        // each failure before the start shows an error and returns false.
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            _logger.LogWarning("Elevation not supported on this platform");
            SetError(L("Error.ElevationCancelled"));
            return false;
        }

        var exePath = Environment.ProcessPath;

        if (string.IsNullOrEmpty(exePath))
        {
            // Fallback: try to get from main module
            exePath = Process.GetCurrentProcess().MainModule?.FileName;
        }

        if (string.IsNullOrEmpty(exePath))
        {
            // Last fallback: try command line args
            var args = Environment.GetCommandLineArgs();
            if (args.Length > 0)
                exePath = args[0];
        }

        if (string.IsNullOrEmpty(exePath))
        {
            _logger.LogError("Could not determine executable path for elevation");
            SetError(L("Error.ElevationFailed"));
            return false;
        }

        // Guard against running from source (dotnet run) which would restart in wrong directory
        if (exePath.Contains($"{Path.DirectorySeparatorChar}bin{Path.DirectorySeparatorChar}") &&
            (exePath.Contains("Debug") || exePath.Contains("Release")))
        {
            // A path containing a bin folder together with Debug or Release is treated as a
            // development build and refused.
            _logger.LogWarning("Running in development mode - elevation not supported. Run as admin or choose a different install location.");
            SetError(L("Error.ElevationDevMode"));
            return false;
        }

        // Check that the executable exists
        if (!File.Exists(exePath))
        {
            _logger.LogError("Executable not found for elevation: {Path}", exePath);
            SetError(L("Error.ElevationFailed"));
            return false;
        }

        try
        {
            _logger.LogInformation("Restarting with elevation. ExePath={Path}", exePath);

            // Pass:
            // - --elevated: preserve waiting-mode/debug behavior for the new instance
            // - --auto-install <path>: automatically resume the install after elevation
            var args = "--elevated";
            if (!string.IsNullOrEmpty(autoInstallPath))
            {
                // The path is wrapped in quotes so that a path containing spaces reaches the new
                // process as one argument, which CheckAndRunAutoInstallAsync reads as the value
                // after --auto-install.
                args += $" --auto-install \"{autoInstallPath}\"";
            }

            // UseShellExecute with the runas verb is what makes Windows show the elevation prompt;
            // the working directory is the executable's folder.
            var startInfo = new ProcessStartInfo
            {
                FileName = exePath,
                Arguments = args,
                UseShellExecute = true,
                Verb = "runas",
                WorkingDirectory = Path.GetDirectoryName(exePath) ?? Environment.CurrentDirectory
            };

            var process = Process.Start(startInfo);

            if (process == null)
            {
                _logger.LogError("Process.Start returned null for elevation");
                SetError(L("Error.ElevationFailed"));
                return false;
            }

            _logger.LogInformation("Elevated process started. PID={Pid}, exiting current instance.", process.Id);
            // The current instance exits at once so that only the elevated one continues.
            Environment.Exit(0);
            return true; // Won't be reached
        }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            // User cancelled UAC prompt (ERROR_CANCELLED = 1223)
            _logger.LogWarning("User declined UAC prompt for elevation");
            SetError(L("Error.ElevationCancelled"));
            return false;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to restart with elevation. ExePath={Path}", exePath);
            SetError(L("Error.ElevationFailed"));
            return false;
        }
    }
}
