/*
 * Backs the launcher's main window: the application list and the selected app, the localized
 * labels, the content area's HTML and tabs, the alert strip and a cycling banner. Selecting an app
 * saves its id to config.json, hands its definition to Launcher and rebuilds the content. A
 * language change re-reads every label, rebuilds the content in the new language and picks the
 * alert message again. An ordinary app's content comes from two tabs, each fetching remote HTML
 * with a local file as fallback, while a coming-soon app gets one generated page. Each rebuild
 * replaces _htmlGenerationCts, whose token lets late results from an earlier rebuild be dropped.
 */
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Net.Http;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EvneVio.Core.Models;
using EvneVio.Core.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using NuGet.Versioning;
using Velopack;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;
using System.Collections.ObjectModel;

namespace EvneVio.ViewModels;

/// <summary>
/// View model for the main launcher window.
/// </summary>
public partial class MainWindowViewModel : ViewModelBase
{
    private readonly ILocalizationService _localization;
    private readonly IConfigurationService _configurationService;
    private readonly ICdnContentService _cdnContentService;
    /// <summary>
    /// Read only in InitializeAsync, for the cached copy's alert; later alerts arrive through
    /// _updateService's CdnConfigUpdated event.
    /// </summary>
    private readonly ICdnConfigService _cdnConfigService;
    private readonly IUpdateService _updateService;

    // Cached from last load so ApplyAlertBanner can re-filter on language change
    private LauncherConfig? _cachedConfig;
    /// <summary>
    /// Last alert applied; RefreshLocalizedText passes it to ApplyAlertBanner again, so a language
    /// switch picks that alert's message in the new language.
    /// </summary>
    private AlertBanner? _cachedAlert;

    /// <summary>
    /// Its CurrentVersion, StatusMessage and CanPlay are copied onto the RoK entry by
    /// OnLauncherPropertyChanged, InitializeAsync and app or language switches.
    /// </summary>
    public LauncherViewModel Launcher { get; }

    /// <summary>
    /// Written by GenerateLocalizedHtml for a coming-soon app, from the selected tab's HTML
    /// otherwise, and with an error paragraph when generation or loading fails.
    /// </summary>
    [ObservableProperty]
    private string _featuresHtml = string.Empty;

    [ObservableProperty]
    private ObservableCollection<ContentTab> _contentTabs = new();

    /// <summary>
    /// Kept in step with each ContentTab's IsSelected flag by SelectTabAsync and
    /// InitializeContentTabs; its Id carries the choice across a tab rebuild.
    /// </summary>
    [ObservableProperty]
    private ContentTab? _selectedTab;

    [ObservableProperty]
    private string _windowTitle = string.Empty;

    [ObservableProperty]
    private string _sidebarTitle = string.Empty;

    [ObservableProperty]
    private string _sidebarSubtitle = string.Empty;

    [ObservableProperty]
    private string _applicationsLabel = string.Empty;

    [ObservableProperty]
    private string _languageLabel = string.Empty;

    [ObservableProperty]
    private string _headerTitle = string.Empty;

    [ObservableProperty]
    private string _headerSlogan = string.Empty;

    /// <summary>
    /// These defaults hold until an app is selected; OnSelectedApplicationChanged then copies the
    /// app definition's gradient colours, and language changes leave them alone.
    /// </summary>
    [ObservableProperty]
    private string _headerGradientStart = "#D4AF37";

    [ObservableProperty]
    private string _headerGradientEnd = "#B8962E";

    [ObservableProperty]
    private string _versionLabel = string.Empty;

    [ObservableProperty]
    private string _statusLabel = string.Empty;

    [ObservableProperty]
    private string _sidebarVersionLabel = string.Empty;

    [ObservableProperty]
    private string _sidebarStatusLabel = string.Empty;

    [ObservableProperty]
    private string _discordTooltip = string.Empty;

    [ObservableProperty]
    private string _websiteTooltip = string.Empty;

    [ObservableProperty]
    private string _playButtonText = string.Empty;

    [ObservableProperty]
    private string _updateButtonText = string.Empty;

    [ObservableProperty]
    private string _installButtonText = string.Empty;

    [ObservableProperty]
    private string _cancelButtonText = string.Empty;

    [ObservableProperty]
    private string _retryButtonText = string.Empty;

    [ObservableProperty]
    private string _updateAvailableLabel = string.Empty;

    [ObservableProperty]
    private string _launcherUpdateAvailableLabel = string.Empty;

    [ObservableProperty]
    private string _launcherUpdateRequiredLabel = string.Empty;

    [ObservableProperty]
    private string _updateLauncherButtonText = string.Empty;

    [ObservableProperty]
    private string _updatingLauncherText = string.Empty;

    [ObservableProperty]
    private string _verifyIntegrityLabel = string.Empty;

    [ObservableProperty]
    private string _uninstallLabel = string.Empty;

    [ObservableProperty]
    private LanguageItem? _selectedLanguageItem;

    [ObservableProperty]
    private List<LanguageItem> _availableLanguages = new();

    [ObservableProperty]
    private bool _backgroundImageVisible = true;

    [ObservableProperty]
    private ObservableCollection<AppViewModel> _applications = new();

    [ObservableProperty]
    private AppViewModel? _selectedApplication;

    /// <summary>
    /// Main banner layer; OnBannerCycleTimerTick loads each new image into BannerImagePathAlt first
    /// and copies it here 800 ms later, as IsBannerFading is cleared.
    /// </summary>
    [ObservableProperty]
    private string _bannerImagePath = "avares://EvneVio/Assets/Images/LauncherPrime-0.png";

    [ObservableProperty]
    private string _bannerImagePathAlt = "avares://EvneVio/Assets/Images/LauncherPrime-0.png";

    [ObservableProperty]
    private bool _isBannerFading;

    /// <summary>
    /// Set only by ApplyAlertBanner; InitializeAsync reads it to decide whether the cached alert is
    /// needed.
    /// </summary>
    [ObservableProperty]
    private bool _isAlertVisible;

    [ObservableProperty]
    private string _alertMessage = string.Empty;

    /// <summary>
    /// 'info' matches no case in AlertSeverityConverter, so it gets that converter's default brush;
    /// ApplyAlertBanner also falls back to 'info' when the alert has no severity.
    /// </summary>
    [ObservableProperty]
    private string _alertSeverity = "info";

    // Random banner cycling
    private static readonly string[] BannerImages =
    {
        "avares://EvneVio/Assets/Images/LauncherPrime-0.png",
        "avares://EvneVio/Assets/Images/LauncherPrime-1.png",
        "avares://EvneVio/Assets/Images/LauncherPrime-2.png",
        "avares://EvneVio/Assets/Images/LauncherPrime-3.png",
        "avares://EvneVio/Assets/Images/LauncherPrime-4.png",
        "avares://EvneVio/Assets/Images/LauncherPrime-5.png",
        "avares://EvneVio/Assets/Images/LauncherPrime-6.png",
        "avares://EvneVio/Assets/Images/LauncherPrime-7.png"
    };

    /// <summary>
    /// Index into BannerImages of the image on screen; it starts at a random slot and is shared by
    /// each tick and its reset timer.
    /// </summary>
    private int _currentBannerIndex;
    private readonly DispatcherTimer _bannerCycleTimer;
    /// <summary>
    /// With ticks 10 s apart and an 800 ms fade reset, each cycle's reset ends well before the next
    /// tick.
    /// </summary>
    private const int BannerCycleIntervalSeconds = 10;

    // Cancellation for HTML generation to prevent stale updates
    private CancellationTokenSource? _htmlGenerationCts;

    private const string DiscordUrl = "https://discord.gg/INVITE_CODE";
    private const string WebsiteUrl = "https://launcher-site.example";

    public MainWindowViewModel(
        LauncherViewModel launcher,
        ILocalizationService localization,
        IConfigurationService configurationService,
        ICdnContentService cdnContentService,
        ICdnConfigService cdnConfigService,
        IUpdateService updateService)
    {
        Launcher = launcher;
        _localization = localization;
        _configurationService = configurationService;
        _cdnContentService = cdnContentService;
        _cdnConfigService = cdnConfigService;
        _updateService = updateService;

        // Initialize banner path to a random image from the start
        _currentBannerIndex = Random.Shared.Next(BannerImages.Length);
        // Both layers start on the same image, so the first fade goes from the picture already
        // shown to the next one.
        BannerImagePath = BannerImages[_currentBannerIndex];
        BannerImagePathAlt = BannerImages[_currentBannerIndex];

        // Initialize banner cycling timer (10 seconds)
        _bannerCycleTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(BannerCycleIntervalSeconds)
        };
        _bannerCycleTimer.Tick += OnBannerCycleTimerTick;
        _bannerCycleTimer.Start();

        _localization.LanguageChanged += OnLanguageChanged;
        Launcher.PropertyChanged += OnLauncherPropertyChanged;
        // OnCdnConfigUpdated posts its work to the UI dispatcher, so the event may be raised from
        // any thread.
        _updateService.CdnConfigUpdated += OnCdnConfigUpdated;

        // Built once; display names come from GetLanguageDisplayName and are not read again when
        // the language changes.
        AvailableLanguages = _localization.GetAvailableLanguages()
            .Select(l => new LanguageItem(l, _localization.GetLanguageDisplayName(l)))
            .ToList();

        // Assigns the backing field, so OnSelectedLanguageItemChanged does not run and SetLanguage
        // is not called during construction; null when the current language is not in the list.
        _selectedLanguageItem = AvailableLanguages.FirstOrDefault(l => l.Language == _localization.CurrentLanguage);

        // InitializeApplications is async void and returns to the constructor at its first
        // unfinished await (loading config), so RefreshLocalizedText can run before an app is
        // selected and show the launcher-level header; the later selection sets the app header and
        // starts a newer content build that cancels this one.
        InitializeApplications();
        RefreshLocalizedText();
    }

    /// <summary>
    /// Adds the two entries in a fixed order, then selects the saved one once config.json has been
    /// read.
    /// </summary>
    private async void InitializeApplications()
    {
        // Create application ViewModels
        var rokApp = AppDefinition.CreateRoK();
        var codApp = AppDefinition.CreateCoD();

        var rokVm = new AppViewModel(rokApp, _localization);
        var codVm = new AppViewModel(codApp, _localization);

        // RoK is added first, so it is the fallback selection below.
        Applications.Add(rokVm);
        Applications.Add(codVm);

        // Load configuration and select the saved application
        // Default to RoK only if the saved app is truly unknown/missing
        _cachedConfig = await _configurationService.LoadAsync();
        // No saved id means 'rok'; an id matching neither entry falls back to the first entry,
        // rokVm. Assigning SelectedApplication runs OnSelectedApplicationChanged, which also
        // writes the id back to config.json.
        var selectedId = _cachedConfig.SelectedAppId ?? "rok";
        SelectedApplication = Applications.FirstOrDefault(a => a.Id == selectedId) ?? Applications.First();
    }

    /// <summary>
    /// Only CurrentVersion, StatusMessage and CanPlay changes matter here; other Launcher
    /// properties are ignored.
    /// </summary>
    private void OnLauncherPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Update RoK app's version/status when launcher state changes
        var rokApp = Applications.FirstOrDefault(a => a.Id == "rok");
        // The RoK entry is found by its id, 'rok'; without one the change is ignored.
        if (rokApp == null) return;

        if (e.PropertyName == nameof(LauncherViewModel.CurrentVersion))
        {
            // The version is copied whichever app is selected, so the RoK card stays current even
            // while a coming-soon app is shown.
            rokApp.SetVersion(Launcher.CurrentVersion);
        }
        else if (e.PropertyName == nameof(LauncherViewModel.StatusMessage) ||
                 e.PropertyName == nameof(LauncherViewModel.CanPlay))
        {
            // Only update if we're viewing RoK
            if (SelectedApplication?.IsComingSoon != true)
            {
                // While a coming-soon app is selected the RoK status stays as it was;
                // OnSelectedApplicationChanged sets it again when RoK is selected.
                rokApp.SetStatus(Launcher.StatusMessage, Launcher.CanPlay);
            }
        }
    }

    /// <summary>
    /// Runs on the UI dispatcher every 10 s. Example: index 7 advances to (7 + 1) % 8 = 0, wrapping
    /// to the first image.
    /// </summary>
    private void OnBannerCycleTimerTick(object? sender, EventArgs e)
    {
        // Move to next banner index (cycles through all 8)
        _currentBannerIndex = (_currentBannerIndex + 1) % BannerImages.Length;

        // Load new image into alt layer, then trigger fade
        BannerImagePathAlt = BannerImages[_currentBannerIndex];
        IsBannerFading = true;

        // Wait for fade animation to complete before swapping back to main layer
        var resetTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(800) };
        // A new one-shot timer is made for each tick, and its handler stops it after its first
        // tick, so each fade gets exactly one reset.
        resetTimer.Tick += (_, _) =>
        {
            // Reads the shared index when the reset fires; with 10 s between ticks it still holds
            // the value this tick set.
            BannerImagePath = BannerImages[_currentBannerIndex];
            IsBannerFading = false;
            resetTimer.Stop();
        };
        resetTimer.Start();
    }

    private async void SaveSelectedAppAsync(string appId)
    {
        // Async void, started fire-and-forget by OnSelectedApplicationChanged, so every failure
        // has to be caught here; an exception leaving an async void method would reach the
        // dispatcher.
        try
        {
            // Read what config.json holds now, so settings saved since start-up are kept.
            _cachedConfig = await _configurationService.LoadAsync();
            _cachedConfig.SelectedAppId = appId;
            // LoadAsync fills an empty InstallPath with the default, so this save writes that
            // default into config.json. Two quick selections can run two load/save pairs at once;
            // SaveAsync's rename keeps the file whole, and the rename that lands last decides the
            // stored id.
            await _configurationService.SaveAsync(_cachedConfig);
        }
        catch (Exception)
        {
            // The choice is only not remembered for the next start (config.json locked or not
            // writable); the launcher goes on.
        }
    }

    /// <summary>
    /// Handler for the service's LanguageChanged, which SetLanguage raises after switching
    /// language.
    /// </summary>
    private void OnLanguageChanged(object? sender, EventArgs e)
    {
        // RefreshLocalizedText also rebuilds the content and applies the cached alert again in the
        // new language.
        RefreshLocalizedText();
        // Refresh localized text for all applications in the list
        foreach (var app in Applications)
        {
            app.RefreshLocalizedText();
        }
        // Update the selected app's description text
        if (SelectedApplication != null && !SelectedApplication.IsComingSoon)
        {
            // Set after every app's RefreshLocalizedText, so the selected app ends with Launcher's
            // current version and status whatever that refresh left; a selected coming-soon app
            // keeps its own text.
            SelectedApplication.SetVersion(Launcher.CurrentVersion);
            SelectedApplication.SetStatus(Launcher.StatusMessage, Launcher.CanPlay);
        }
    }

    /// <summary>
    /// Post queues the work on the UI thread, so this handler returns before the alert is applied.
    /// </summary>
    private void OnCdnConfigUpdated(object? sender, CdnConfig cdnConfig)
    {
        // Marshal to UI thread
        Dispatcher.UIThread.Post(() =>
        {
            // A null config clears the cached alert and hides the strip; the alert is cached so
            // that language switches can apply it again.
            _cachedAlert = cdnConfig?.Alert;
            ApplyAlertBanner(_cachedAlert);
        });
    }

    private void ApplyAlertBanner(AlertBanner? alert)
    {
        // Hiding leaves AlertMessage and AlertSeverity as they were; only the visibility flag
        // changes.
        if (alert == null || !alert.Active || alert.Messages == null || alert.Messages.Count == 0)
        {
            IsAlertVisible = false;
            return;
        }

        // Resolve message for current language — full code first, base code fallback, then "en"
        var cultureCode = _localization.GetLanguageCultureCode(_localization.CurrentLanguage);
        // Example with LocalizationService's codes: for Korean, 'ko-KR' is tried first, then 'ko',
        // then 'en'; for English all three lookups use 'en'.
        var baseCode = cultureCode.Split('-')[0].ToLowerInvariant();

        string? message = null;
        if (alert.Messages.TryGetValue(cultureCode, out var m0)) message = m0;
        else if (alert.Messages.TryGetValue(baseCode, out var m1)) message = m1;
        else if (alert.Messages.TryGetValue("en", out var m2)) message = m2;

        // A key that exists with blank text ends the search, so a blank entry for the current
        // language hides the strip even when 'en' has text.
        if (string.IsNullOrWhiteSpace(message))
        {
            IsAlertVisible = false;
            return;
        }

        AlertMessage = message;
        // A missing severity becomes 'info'; AlertSeverityConverter gives its own brushes only to
        // 'danger' and 'warning' and treats everything else alike.
        AlertSeverity = alert.Severity ?? "info";
        IsAlertVisible = true;
    }

    private void RefreshLocalizedText()
    {
        WindowTitle = _localization.GetString("Window.Title") ?? "";
        SidebarTitle = _localization.GetString("Sidebar.Title");
        SidebarSubtitle = _localization.GetString("Sidebar.Subtitle");
        ApplicationsLabel = _localization.GetString("Sidebar.Applications");
        LanguageLabel = _localization.GetString("Sidebar.Language");
        SidebarVersionLabel = _localization.GetString("Sidebar.Version");
        SidebarStatusLabel = _localization.GetString("Sidebar.Status");

        // Content-area header uses the selected game's title/slogan,
        // falling back to the launcher-level title when nothing is selected.
        if (SelectedApplication != null)
        {
            // The header follows the selected app's keys; with LocalizationService, a key missing
            // from both the current language and English shows as the key itself.
            HeaderTitle = _localization.GetString(SelectedApplication.Definition.HeaderTitleKey);
            HeaderSlogan = _localization.GetString(SelectedApplication.Definition.SloganKey);
        }
        else
        {
            HeaderTitle = _localization.GetString("Header.Title");
            HeaderSlogan = "";
        }

        VersionLabel = _localization.GetString("Header.Version");
        StatusLabel = _localization.GetString("Header.Status");
        PlayButtonText = _localization.GetString("Button.Play");
        UpdateButtonText = _localization.GetString("Button.Update");
        InstallButtonText = _localization.GetString("Button.Install");
        CancelButtonText = _localization.GetString("Button.Cancel");
        RetryButtonText = _localization.GetString("Button.Retry");
        UpdateAvailableLabel = _localization.GetString("Update.Available");
        LauncherUpdateAvailableLabel = _localization.GetString("LauncherUpdate.Available");
        LauncherUpdateRequiredLabel = _localization.GetString("LauncherUpdate.Required");
        UpdateLauncherButtonText = _localization.GetString("Button.UpdateLauncher");
        UpdatingLauncherText = _localization.GetString("LauncherUpdate.Updating");
        VerifyIntegrityLabel = _localization.GetString("Menu.VerifyIntegrity");
        UninstallLabel = _localization.GetString("Menu.Uninstall");
        DiscordTooltip = _localization.GetString("Tooltip.Discord");
        WebsiteTooltip = _localization.GetString("Tooltip.Website");

        // Content and alert come last, after all labels, and run on every call, from the
        // constructor and from each language switch alike.
        GenerateLocalizedHtml();
        ApplyAlertBanner(_cachedAlert);
    }

    /// <summary>
    /// Gets the file:// URI for the Images folder (for use in HTML src attributes).
    /// </summary>
    private string GetImagesBasePath()
    {
        var assemblyPath = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) ?? ".";
        var imagesPath = Path.Combine(assemblyPath, "Assets", "Images");
        return new Uri(imagesPath + Path.DirectorySeparatorChar).AbsoluteUri.TrimEnd('/');
    }

    // Cache base64 data URIs for images by filename
    private readonly ConcurrentDictionary<string, string> _imageDataUriCache = new();

    /// <summary>
    /// Reads the whole asset into memory and labels it image/png whatever its content; base64 turns
    /// every 3 bytes into 4 characters, so a 30,000-byte PNG becomes 40,000 characters inside the
    /// HTML. A missing asset makes AssetLoader.Open throw, and ConvertImagesToDataUris catches
    /// that.
    /// </summary>
    private static string? PngDataUriFromAvares(string avaresUri)
    {
        using var stream = Avalonia.Platform.AssetLoader.Open(new Uri(avaresUri));
        using var ms = new MemoryStream();
        stream.CopyTo(ms);
        var base64 = Convert.ToBase64String(ms.ToArray());
        return $"data:image/png;base64,{base64}";
    }

    /// <summary>
    /// Replaces ./Images/ or ../Images/ references with embedded data URIs loaded from Avares.
    /// </summary>
    private string ConvertImagesToDataUris(string html)
    {
        // Only these six file names are embedded; any other image reference in the HTML is left as
        // written.
        var imageFiles = new[] { "hs_logo_no_ultra.png", "hs_ultra_logo.png", "hs_ultra_alone.png", "brametec-logo.png", "HSweb.png", "lorvotix-logo.png" };
        foreach (var fileName in imageFiles)
        {
            // A failing image is skipped with its references unchanged, and the remaining names
            // are still processed.
            try
            {
                string? dataUri;
                // A file whose load failed is not cached, so it is tried again on the next call;
                // TryAdd keeps the first URI if two conversions race.
                if (!_imageDataUriCache.TryGetValue(fileName, out dataUri))
                {
                    var avaresUri = "avares://EvneVio/Assets/Images/" + fileName;
                    dataUri = PngDataUriFromAvares(avaresUri);
                    if (dataUri != null)
                        _imageDataUriCache.TryAdd(fileName, dataUri);
                }
                if (dataUri != null)
                {
                    // Only double-quoted src values that begin exactly with ./Images/ or
                    // ../Images/ are replaced; single quotes or other paths stay as they are.
                    html = html.Replace("src=\"./Images/" + fileName + "\"", "src=\"" + dataUri + "\"");
                    html = html.Replace("src=\"../Images/" + fileName + "\"", "src=\"" + dataUri + "\"");
                }
            }
            catch (Exception) { }
        }
        return html;
    }

    /// <summary>
    /// Loads HTML content from Assets/Content folder.
    /// </summary>
    private string LoadHtmlFromFile(string fileName)
    {
        var assemblyDir = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) ?? ".";
        var contentPath = Path.Combine(assemblyDir, "Assets", "Content", fileName);

        // A missing file gives an error paragraph as the page instead of throwing, so the tab
        // still shows something.
        if (!File.Exists(contentPath))
        {
            return $"<p style='color: #EF4444;'>HTML file not found: {fileName}</p>";
        }

        // Order: placeholders first, then HtmlTypography on the translated text, then images, so
        // typography never sees the base64 data.
        var html = File.ReadAllText(contentPath);

        // Replace localization placeholders ({{key}})
        html = LocalizationPlaceholderRegex().Replace(html, match =>
        {
            // Example: '{{Tab.Welcome}}' becomes GetString('Tab.Welcome'); with
            // LocalizationService an unknown key is written out as the key itself.
            var key = match.Groups[1].Value;
            return _localization.GetString(key);
        });

        // Apply typography rules for the current culture
        html = HtmlTypography.Apply(html, _localization.GetLanguageCultureCode(_localization.CurrentLanguage));

        // Convert PNG images to data URIs
        html = ConvertImagesToDataUris(html);

        return html;
    }

    /// <summary>
    /// Generates the HTML content for the selected application.
    /// </summary>
    private async void GenerateLocalizedHtml()
    {
        // Cancel any in-flight HTML generation to prevent stale updates
        _htmlGenerationCts?.Cancel();
        // Cancel comes before Dispose, so code still holding the old token sees it cancelled and
        // drops its result.
        _htmlGenerationCts?.Dispose();
        // The token is captured locally because _htmlGenerationCts can be replaced by a newer call
        // before this one resumes.
        var cts = _htmlGenerationCts = new CancellationTokenSource();
        var token = cts.Token;

        try
        {
            // If the token is already cancelled when Task.Run would start the delegate, the
            // delegate is skipped and the await throws OperationCanceledException, which is
            // handled below.
            var html = await Task.Run(() =>
            {
                token.ThrowIfCancellationRequested();
                var imagesBase = GetImagesBasePath();
                if (SelectedApplication?.IsComingSoon == true)
                    return GenerateCoDHtml(imagesBase);
                else
                    return GenerateRoKHtml(imagesBase);
            }, token);

            // A language or app switch during the run cancels this token, so an older result does
            // not replace newer content.
            token.ThrowIfCancellationRequested();

            if (SelectedApplication?.IsComingSoon == true)
            {
                // CoD is coming soon - no tabs, just show static content
                ContentTabs.Clear();
                // A coming-soon app has no tabs; the generated page is the whole content.
                FeaturesHtml = html;
            }
            else
            {
                // For other apps the content comes from the tabs; InitializeContentTabs is not
                // awaited and picks up this generation's token from _htmlGenerationCts.
                InitializeContentTabs();
            }
        }
        catch (OperationCanceledException)
        {
            // Expected when language changes rapidly
        }
        catch (Exception ex)
        {
            FeaturesHtml = $"<p style='color: #EF4444;'>Failed to generate content: {ex.Message}</p>";
        }
    }

    /// <summary>
    /// Initializes content tabs from CDN content or falls back to HTML files.
    /// </summary>
    private async void InitializeContentTabs()
    {
        // Cancelled when an app or language switch starts a newer generation
        var token = _htmlGenerationCts?.Token ?? CancellationToken.None;
        // Async void, started by GenerateLocalizedHtml; exceptions are caught here and shown as
        // the page.
        try
        {
            // Preserve the currently selected tab by its stable Id across a clear+rebuild
            var previousTabId = SelectedTab?.Id;
            // The Id read before Clear decides which new tab starts selected: none or 'updates'
            // selects Updates, and 'welcome' selects Welcome, so exactly one of the two starts
            // selected.
            ContentTabs.Clear();

            // Updates tab — always first
            var updatesTab = new ContentTab(
                "updates",
                _localization.GetString("Tab.Updates"),
                // Prefers CDN content when available, otherwise the local
                // Assets/Content/updates.html.
                async () =>
                {
                    var lang = _localization.GetLanguageCultureCode(_localization.CurrentLanguage);
                    // Each run fetches anew: FetchHtmlAsync loads the settings and requests
                    // ConfigUrl, falling back to the cached config, so selecting a tab again
                    // fetches again. The language is read when the tab is opened, not when it was
                    // built. No token is passed; a stale result is dropped by the callers' checks
                    // instead.
                    var cdnHtml = await _cdnContentService.FetchHtmlAsync("updates", lang);
                    if (cdnHtml != null)
                    {
                        // Remote HTML gets typography and embedded images but no {{key}}
                        // replacement; only local files get that.
                        return ConvertImagesToDataUris(HtmlTypography.Apply(cdnHtml, lang));
                    }
                    // Used when neither the fetch nor the cache has this tab in exactly this
                    // language.
                    return LoadHtmlFromFile("updates.html");
                },
                isSelected: previousTabId == null || previousTabId == "updates");
            ContentTabs.Add(updatesTab);

            // Welcome tab — always second
            var welcomeTab = new ContentTab(
                "welcome",
                _localization.GetString("Tab.Welcome"),
                async () =>
                {
                    var lang = _localization.GetLanguageCultureCode(_localization.CurrentLanguage);
                    var cdnHtml = await _cdnContentService.FetchHtmlAsync("welcome", lang);
                    if (cdnHtml != null)
                    {
                        return ConvertImagesToDataUris(HtmlTypography.Apply(cdnHtml, lang));
                    }
                    return LoadHtmlFromFile("welcome.html");
                },
                isSelected: previousTabId == "welcome");
            ContentTabs.Add(welcomeTab);

            SelectedTab = ContentTabs.FirstOrDefault(t => t.IsSelected) ?? ContentTabs.First();

            if (SelectedTab != null)
            {
                var tab = SelectedTab;
                // Exceptions from the fetch or from reading the local file reach the catch below
                // and replace the page with an error paragraph.
                var html = await tab.GenerateHtmlAsync();
                // A tab, app or language switch during the fetch has set newer content
                if (SelectedTab == tab && !token.IsCancellationRequested)
                    FeaturesHtml = html;
            }
        }
        catch (Exception ex)
        {
            FeaturesHtml = $"<p style='color: #EF4444;'>Failed to load tab content: {ex.Message}</p>";
        }
    }

    private string GenerateRoKHtml(string imagesBase)
    {
        // With LocalizationService only Arabic counts as right-to-left, so only Arabic gets
        // dir="rtl" on the body.
        var rtlDir = _localization.IsRtlLanguage ? " dir=\"rtl\"" : "";
        return $@"<html>
<body{rtlDir} style=""font-family: 'Inter', 'Noto Sans Arabic', 'Segoe UI', Arial, sans-serif; background-color: #1a1a1a; color: #e5e5e5; margin: 0; padding: 0; font-size: 12px;"">

<div style=""margin-bottom: 16px; padding-bottom: 12px; border-bottom: 1px solid #3a3a3a; text-align: center;"">
    <img src=""{imagesBase}/hs_logo_no_ultra.png"" height=""100"" style=""border-radius: 4px;""/>
    <br/>
    <img src=""{imagesBase}/hs_ultra_alone.png"" height=""32"" style=""margin-top: 8px; border-radius: 4px;""/>
    <br/>
    <span style=""color: #9ca3af; font-size: 11px;"">{_localization.GetString("Html.Tagline")}</span>
</div>

<div style=""color: #D4AF37; font-size: 14px; font-weight: bold; margin: 16px 0 8px 0; border-bottom: 1px solid #3a3a3a; padding-bottom: 6px;"">{_localization.GetString("Html.CoreFeatures")}</div>

<div style=""background: #252525; border: 1px solid #3a3a3a; padding: 10px; margin-bottom: 8px;"">
    <span style=""color: #F4CF47; font-weight: bold;"">{_localization.GetString("Html.Feature.DataTracking")}</span><br/>
    <span style=""color: #9ca3af; font-size: 11px;"">{_localization.GetString("Html.Feature.DataTracking.Desc")}</span>
</div>

<div style=""background: #252525; border: 1px solid #3a3a3a; padding: 10px; margin-bottom: 8px;"">
    <span style=""color: #F4CF47; font-weight: bold;"">{_localization.GetString("Html.Feature.Overlay")}</span><br/>
    <span style=""color: #9ca3af; font-size: 11px;"">{_localization.GetString("Html.Feature.Overlay.Desc")}</span>
</div>

<div style=""background: #252525; border: 1px solid #3a3a3a; padding: 10px; margin-bottom: 8px;"">
    <span style=""color: #F4CF47; font-weight: bold;"">{_localization.GetString("Html.Feature.Pilots")}</span><br/>
    <span style=""color: #9ca3af; font-size: 11px;"">{_localization.GetString("Html.Feature.Pilots.Desc")}</span>
</div>

<div style=""background: #252525; border: 1px solid #3a3a3a; padding: 10px; margin-bottom: 8px;"">
    <span style=""color: #F4CF47; font-weight: bold;"">{_localization.GetString("Html.Feature.Analytics")}</span><br/>
    <span style=""color: #9ca3af; font-size: 11px;"">{_localization.GetString("Html.Feature.Analytics.Desc")}</span>
</div>

<div style=""background: #252525; border: 1px solid #3a3a3a; padding: 10px; margin-bottom: 8px;"">
    <span style=""color: #F4CF47; font-weight: bold;"">{_localization.GetString("Html.Feature.Alerts")}</span><br/>
    <span style=""color: #9ca3af; font-size: 11px;"">{_localization.GetString("Html.Feature.Alerts.Desc")}</span>
</div>

<div style=""background: #252525; border: 1px solid #3a3a3a; padding: 10px; margin-bottom: 8px;"">
    <span style=""color: #F4CF47; font-weight: bold;"">{_localization.GetString("Html.Feature.Alliance")}</span><br/>
    <span style=""color: #9ca3af; font-size: 11px;"">{_localization.GetString("Html.Feature.Alliance.Desc")}</span>
</div>

<div style=""color: #D4AF37; font-size: 14px; font-weight: bold; margin: 20px 0 8px 0; border-bottom: 1px solid #3a3a3a; padding-bottom: 6px;"">{_localization.GetString("Html.SubscriptionPlans")}</div>

<div style=""background: #252525; border: 1px solid #3a3a3a; padding: 12px; margin-bottom: 8px;"">
    <span style=""color: #ffffff; font-size: 14px; font-weight: bold;"">{_localization.GetString("Html.Tier.Bronze")}</span>
    <span style=""color: #D4AF37; font-size: 18px; font-weight: bold; margin-left: 12px;"">$4.99</span><span style=""color: #9ca3af;"">/mo</span><br/>
    <span style=""color: #9ca3af; font-size: 11px;"">
        <span style=""color: #22C55E;"">&#10003;</span> {_localization.GetString("Html.Feature.FullTracking")} &nbsp;
        <span style=""color: #22C55E;"">&#10003;</span> {_localization.GetString("Html.Feature.BrowsePilots")} &nbsp;
        <span style=""color: #22C55E;"">&#10003;</span> {_localization.GetString("Html.Feature.BasicAnalytics")}
    </span>
</div>

<div style=""background: #252525; border: 1px solid #3a3a3a; padding: 12px; margin-bottom: 8px;"">
    <span style=""color: #ffffff; font-size: 14px; font-weight: bold;"">{_localization.GetString("Html.Tier.Silver")}</span>
    <span style=""color: #D4AF37; font-size: 18px; font-weight: bold; margin-left: 12px;"">$9.99</span><span style=""color: #9ca3af;"">/mo</span>
    <span style=""color: #6b7280; font-size: 10px; margin-left: 8px;"">{_localization.GetString("Html.TokensIncluded", 3)}</span><br/>
    <span style=""color: #9ca3af; font-size: 11px;"">
        <span style=""color: #22C55E;"">&#10003;</span> {_localization.GetString("Html.Feature.EverythingIn", _localization.GetString("Html.Tier.Bronze"))} &nbsp;
        <span style=""color: #22C55E;"">&#10003;</span> <span style=""color: #D4AF37;"">{_localization.GetString("Html.Feature.RealtimeOverlay")}</span> &nbsp;
        <span style=""color: #22C55E;"">&#10003;</span> {_localization.GetString("Html.Feature.FavoritesList")}
    </span>
</div>

<div style=""background: #2a2518; border: 2px solid #D4AF37; padding: 12px; margin-bottom: 8px;"">
    <span style=""background: #D4AF37; color: #1a1a1a; font-size: 9px; font-weight: bold; padding: 2px 6px;"">{_localization.GetString("Html.Popular")}</span><br/>
    <span style=""color: #ffffff; font-size: 14px; font-weight: bold;"">{_localization.GetString("Html.Tier.Gold")}</span>
    <span style=""color: #D4AF37; font-size: 18px; font-weight: bold; margin-left: 12px;"">$14.99</span><span style=""color: #9ca3af;"">/mo</span>
    <span style=""color: #6b7280; font-size: 10px; margin-left: 8px;"">{_localization.GetString("Html.TokensIncluded", 5)}</span><br/>
    <span style=""color: #9ca3af; font-size: 11px;"">
        <span style=""color: #22C55E;"">&#10003;</span> {_localization.GetString("Html.Feature.EverythingIn", _localization.GetString("Html.Tier.Silver"))} &nbsp;
        <span style=""color: #22C55E;"">&#10003;</span> <span style=""color: #D4AF37;"">{_localization.GetString("Html.Feature.UnlimitedPiloting")}</span> &nbsp;
        <span style=""color: #22C55E;"">&#10003;</span> {_localization.GetString("Html.Feature.PrioritySupport")}
    </span>
</div>

<div style=""background: #252525; border: 1px solid #3a3a3a; padding: 12px; margin-bottom: 8px;"">
    <span style=""color: #ffffff; font-size: 14px; font-weight: bold;"">{_localization.GetString("Html.Tier.Diamond")}</span>
    <span style=""color: #D4AF37; font-size: 18px; font-weight: bold; margin-left: 12px;"">$19.99</span><span style=""color: #9ca3af;"">/mo</span>
    <span style=""color: #6b7280; font-size: 10px; margin-left: 8px;"">{_localization.GetString("Html.TokensIncluded", 8)}</span><br/>
    <span style=""color: #9ca3af; font-size: 11px;"">
        <span style=""color: #22C55E;"">&#10003;</span> {_localization.GetString("Html.Feature.EverythingIn", _localization.GetString("Html.Tier.Gold"))} &nbsp;
        <span style=""color: #22C55E;"">&#10003;</span> <span style=""color: #D4AF37;"">{_localization.GetString("Html.Feature.FreePilotHiring")}</span> &nbsp;
        <span style=""color: #22C55E;"">&#10003;</span> {_localization.GetString("Html.Feature.EarlyAccess")}
    </span>
</div>

<div style=""height: 1px; background: #2f2f2f; margin: 18px 0 16px 0;""></div>
<div style=""background: #2a1f3d; border: 1px solid #9400D3; padding: 12px; margin: 0 0 8px 0; border-radius: 6px;"">
    <span style=""color: #9400D3; font-size: 13px; font-weight: bold;"">{_localization.GetString("Html.BecomePilot")}</span><br/>
    <span style=""color: #9ca3af; font-size: 11px;"">
        <strong style=""color: #9400D3;"">{_localization.GetString("Html.Tier.Pilot")}</strong> $19.99/mo - {_localization.GetString("Html.Pilot.Desc")}<br/>
        <strong style=""color: #FF1493;"">{_localization.GetString("Html.Tier.PilotPro")}</strong> $24.99/mo - {_localization.GetString("Html.PilotPro.Desc")}
    </span>
</div>

<div style=""background: #252525; border-left: 3px solid #D4AF37; padding: 10px; margin: 12px 0;"">
    <span style=""color: #D4AF37; font-weight: bold;"">{_localization.GetString("Html.TokenSystem")}</span>
    <span style=""color: #9ca3af; font-size: 11px;"">{_localization.GetString("Html.TokenSystem.Desc")}</span>
</div>

<div style=""color: #D4AF37; font-size: 14px; font-weight: bold; margin: 16px 0 8px 0; border-bottom: 1px solid #3a3a3a; padding-bottom: 6px;"">{_localization.GetString("Html.WhatsNew")}</div>

<div style=""color: #9ca3af; font-size: 11px; padding: 4px 0; border-bottom: 1px solid #2f2f2f;""><span style=""color: #D4AF37;"">&#8250;</span> {_localization.GetString("Html.WhatsNew.1")}</div>
<div style=""color: #9ca3af; font-size: 11px; padding: 4px 0; border-bottom: 1px solid #2f2f2f;""><span style=""color: #D4AF37;"">&#8250;</span> {_localization.GetString("Html.WhatsNew.2")}</div>
<div style=""color: #9ca3af; font-size: 11px; padding: 4px 0; border-bottom: 1px solid #2f2f2f;""><span style=""color: #D4AF37;"">&#8250;</span> {_localization.GetString("Html.WhatsNew.3")}</div>
<div style=""color: #9ca3af; font-size: 11px; padding: 4px 0; border-bottom: 1px solid #2f2f2f;""><span style=""color: #D4AF37;"">&#8250;</span> {_localization.GetString("Html.WhatsNew.4")}</div>
<div style=""color: #9ca3af; font-size: 11px; padding: 4px 0;""><span style=""color: #D4AF37;"">&#8250;</span> {_localization.GetString("Html.WhatsNew.5")}</div>

</body>
</html>";
    }

    private string GenerateCoDHtml(string imagesBase)
    {
        // Same right-to-left rule and page frame as GenerateRoKHtml, with the coming-soon texts
        // and no prices.
        var rtlDir = _localization.IsRtlLanguage ? " dir=\"rtl\"" : "";
        return $@"<html>
<body{rtlDir} style=""font-family: 'Inter', 'Noto Sans Arabic', 'Segoe UI', Arial, sans-serif; background-color: #1a1a1a; color: #e5e5e5; margin: 0; padding: 0; font-size: 12px;"">

<div style=""margin-bottom: 16px; padding-bottom: 12px; border-bottom: 1px solid #3a3a3a; text-align: center;"">
    <img src=""{imagesBase}/hs_logo_no_ultra.png"" height=""100"" style=""border-radius: 4px;""/>
    <br/>
    <img src=""{imagesBase}/hs_ultra_alone.png"" height=""32"" style=""margin-top: 8px; border-radius: 4px;""/>
    <br/>
    <span style=""color: #9ca3af; font-size: 11px;"">{_localization.GetString("Html.CoD.Tagline")}</span>
</div>

<div style=""background: #2a2a2a; border: 2px solid #6b7280; padding: 20px; margin: 20px 0; text-align: center;"">
    <span style=""color: #9ca3af; font-size: 24px; font-weight: bold;"">{_localization.GetString("Html.CoD.ComingSoonTitle")}</span>
    <br/><br/>
    <span style=""color: #6b7280; font-size: 13px;"">{_localization.GetString("Html.CoD.ComingSoonDesc")}</span>
</div>

<div style=""color: #6b7280; font-size: 14px; font-weight: bold; margin: 20px 0 8px 0; border-bottom: 1px solid #3a3a3a; padding-bottom: 6px;"">{_localization.GetString("Html.CoD.PlannedFeatures")}</div>

<div style=""background: #252525; border: 1px solid #3a3a3a; padding: 10px; margin-bottom: 8px; opacity: 0.7;"">
    <span style=""color: #9ca3af; font-weight: bold;"">{_localization.GetString("Html.CoD.Feature.DataTracking")}</span><br/>
    <span style=""color: #6b7280; font-size: 11px;"">{_localization.GetString("Html.CoD.Feature.DataTracking.Desc")}</span>
</div>

<div style=""background: #252525; border: 1px solid #3a3a3a; padding: 10px; margin-bottom: 8px; opacity: 0.7;"">
    <span style=""color: #9ca3af; font-weight: bold;"">{_localization.GetString("Html.CoD.Feature.Overlay")}</span><br/>
    <span style=""color: #6b7280; font-size: 11px;"">{_localization.GetString("Html.CoD.Feature.Overlay.Desc")}</span>
</div>

<div style=""background: #252525; border: 1px solid #3a3a3a; padding: 10px; margin-bottom: 8px; opacity: 0.7;"">
    <span style=""color: #9ca3af; font-weight: bold;"">{_localization.GetString("Html.CoD.Feature.Pilots")}</span><br/>
    <span style=""color: #6b7280; font-size: 11px;"">{_localization.GetString("Html.CoD.Feature.Pilots.Desc")}</span>
</div>

<div style=""text-align: center; margin-top: 30px; color: #6b7280; font-size: 12px;"">
    {_localization.GetString("Html.CoD.StayTuned")}
</div>

</body>
</html>";
    }

    /// <summary>
    /// Initialize the launcher once UI is ready.
    /// </summary>
    public async void InitializeAsync()
    {
        // Any exception from Launcher.InitializeAsync or the cache read ends the method quietly,
        // leaving the steps after it undone.
        try
        {
            // Initialize with RoK first
            await Launcher.InitializeAsync();

            // Update RoK app's version display
            var rokApp = Applications.FirstOrDefault(a => a.Id == "rok");
            if (rokApp != null)
            {
                // Set directly after initialization, so the RoK card shows Launcher's values even
                // if no PropertyChanged arrived for them.
                rokApp.SetVersion(Launcher.CurrentVersion);
                rokApp.SetStatus(Launcher.StatusMessage, Launcher.CanPlay);
            }

            // Switch to selected application if it's a coming soon app (for CoD preview)
            if (SelectedApplication != null && SelectedApplication.IsComingSoon)
            {
                // Launcher.InitializeAsync runs first; then a selected coming-soon app is handed
                // to Launcher again, so it stays Launcher's current app.
                Launcher.SetCurrentApp(SelectedApplication.Definition);
            }

            // If no alert is shown yet, use the alert from the cached CDN config
            if (!IsAlertVisible)
            {
                // Read only when no alert is showing yet, so an alert already applied from
                // CdnConfigUpdated is not replaced by the cached copy.
                var cdnConfig = await _cdnConfigService.GetCachedConfigAsync();
                if (cdnConfig?.Alert != null)
                {
                    // Stored even when inactive, so later language switches apply the same alert
                    // again, and keep it hidden.
                    _cachedAlert = cdnConfig.Alert;
                    ApplyAlertBanner(_cachedAlert);
                }
            }
        }
        catch (Exception)
        {
            // Ignore initialization errors
        }
    }

    /// <summary>
    /// Matches dotted word keys in double braces, e.g. '{{Tab.Updates}}' gives the group
    /// 'Tab.Updates'; '{{ Tab }}' or '{{a-b}}' don't match and stay in the page as written.
    /// </summary>
    [GeneratedRegex(@"\{\{(\w+(?:\.\w+)*)\}\}")]
    private static partial Regex LocalizationPlaceholderRegex();

    [RelayCommand]
    private void SelectApplication(AppViewModel app)
    {
        // The generated setter ignores an unchanged value, so clicking the selected app again
        // saves and rebuilds nothing.
        SelectedApplication = app;
        // SelectedApplication setter saves the config
    }

    [RelayCommand]
    private void OpenDiscord() => OpenUrl(DiscordUrl);

    [RelayCommand]
    private void OpenWebsite() => OpenUrl(WebsiteUrl);

    /// <summary>
    /// The toolkit generates SelectTabCommand, an async command, from this method.
    /// </summary>
    [RelayCommand]
    private async Task SelectTabAsync(ContentTab tab)
    {
        // Clicking the selected tab again does not fetch its content again.
        if (tab == null || SelectedTab == tab) return;

        // The flags and SelectedTab change together, so exactly one tab is marked selected.
        foreach (var t in ContentTabs)
            t.IsSelected = t == tab;

        SelectedTab = tab;
        // The current generation's token: an app or language switch while this fetch runs cancels
        // it, and the result is then dropped.
        var token = _htmlGenerationCts?.Token ?? CancellationToken.None;

        try
        {
            var html = await tab.GenerateHtmlAsync();
            // A tab, app or language switch during the fetch has set newer content
            if (SelectedTab == tab && !token.IsCancellationRequested)
                FeaturesHtml = html;
        }
        catch (Exception ex)
        {
            FeaturesHtml = $"<p style='color: #EF4444;'>Failed to load tab content: {ex.Message}</p>";
        }
    }

    partial void OnSelectedLanguageItemChanged(LanguageItem? value)
    {
        if (value != null)
        {
            // SetLanguage raises LanguageChanged, and OnLanguageChanged then refreshes labels,
            // apps, content and alert; a null selection is ignored.
            _localization.SetLanguage(value.Language);
        }
    }

    /// <summary>
    /// Generated hook that runs after SelectedApplication changes and keeps the selection flags,
    /// the saved choice, the header, Launcher and the content in step.
    /// </summary>
    partial void OnSelectedApplicationChanged(AppViewModel? value)
    {
        if (value == null) return;

        // Update selection state for all apps
        foreach (var app in Applications)
        {
            // Compared by Id, so exactly one card is marked selected.
            app.IsSelected = app.Id == value.Id;
        }

        // Runs on every selection, including the first one from InitializeApplications, so loading
        // the saved app writes config.json again.
        SaveSelectedAppAsync(value.Id); // fire-and-forget

        // Update header with selected app's localized info
        HeaderTitle = _localization.GetString(value.Definition.HeaderTitleKey);
        // RefreshLocalizedText sets these same header texts on a language switch; here they follow
        // an app switch.
        HeaderSlogan = _localization.GetString(value.Definition.SloganKey);
        // Gradients come from the definition and are not localized, so only this handler changes
        // them.
        HeaderGradientStart = value.Definition.HeaderGradientStart;
        HeaderGradientEnd = value.Definition.HeaderGradientEnd;

        // Update LauncherViewModel so it knows which app to launch
        Launcher.SetCurrentApp(value.Definition);

        // Update description text from the app
        if (!value.IsComingSoon)
        {
            // Coming-soon apps keep their own texts; only an ordinary app takes Launcher's version
            // and status.
            value.SetVersion(Launcher.CurrentVersion);
            value.SetStatus(Launcher.StatusMessage, Launcher.CanPlay);
        }

        // Regenerate HTML content
        GenerateLocalizedHtml();
    }

    private static void OpenUrl(string url)
    {
        try
        {
            // Windows opens the URL through the shell, Linux through xdg-open and macOS through
            // open; any other platform does nothing, and a failed start, such as a missing
            // xdg-open, is swallowed.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                System.Diagnostics.Process.Start("xdg-open", url);
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                System.Diagnostics.Process.Start("open", url);
            }
        }
        catch
        {
            // Silently fail if URL cannot be opened
        }
    }
}
