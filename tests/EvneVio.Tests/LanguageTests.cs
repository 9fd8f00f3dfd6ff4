/*
 * Checks the localization in two ways. The first test switches the language on a
 * MainWindowViewModel taken from a LauncherHarness and checks the window labels, tab titles, the
 * HTML page and the tray menu. The tray menu is built from App's own localization service, not the
 * harness's. The second test reads the JSON files under Assets/Localization and compares them with
 * en.json. It then scans the C# sources and local HTML pages for key literals and requires that
 * every key found exists in English.
 */
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using EvneVio.Core.Services;
using EvneVio.ViewModels;
using EvneVio.Views;
using Microsoft.Extensions.DependencyInjection;

namespace EvneVio.Tests;

/// <summary>L12: switching the language, and the language files the switch rests on.</summary>
[Collection("DataFolder")]
public class LanguageTests
{
    /// <summary>
    /// The language files copied beside the test binary; the key test expects exactly ten of them
    /// here, en.json included.
    /// </summary>
    private static readonly string LocalizationDir = Path.Combine(AppContext.BaseDirectory, "Assets", "Localization");

    /// <summary>
    /// AvaloniaFact runs the test on a headless Avalonia UI thread, which the view model's async
    /// page loads and the MainWindow construction need.
    /// </summary>
    [AvaloniaFact]
    public void SwitchingLanguage_ChangesWindowTexts_Tabs_Html_AndTray_ArabicHtmlRightAligned()
    {
        // No release server: the tabs show the local Assets/Content pages.
        using var h = new LauncherHarness();
        var loc = h.Get<ILocalizationService>();
        var vm = h.Get<MainWindowViewModel>();
        // Single throws if a language is missing from AvaloniaFact's list or appears twice, so the
        // helper also checks that each language is offered once.
        LanguageItem Item(SupportedLanguage l) => vm.AvailableLanguages.Single(i => i.Language == l);

        // English is selected first so the captured baseline is English whatever language the view
        // model starts in.
        vm.SelectedLanguageItem = Item(SupportedLanguage.English);
        // Pages load asynchronously. WaitFor pumps UI jobs until both local tabs exist and the
        // page holds the translated heading for the current language.
        LauncherHarness.WaitFor(() => vm.ContentTabs.Count == 2 && vm.FeaturesHtml.Contains(loc.GetString("Html.WhatsNew.1")));
        // Captured so the later NotEqual can show that switching to German really changed these
        // texts.
        var english = (vm.ApplicationsLabel, vm.StatusLabel, vm.PlayButtonText, vm.Launcher.StatusMessage, vm.ContentTabs[0].Title);
        var englishNews = loc.GetString("Html.WhatsNew.1");

        vm.SelectedLanguageItem = Item(SupportedLanguage.German);
        // CurrentLanguage changes as soon as the setter runs, while the page reload is waited for
        // on the next line.
        Assert.Equal(SupportedLanguage.German, loc.CurrentLanguage);
        LauncherHarness.WaitFor(() => vm.FeaturesHtml.Contains(loc.GetString("Html.WhatsNew.1")));
        // Expected texts are read from the service in the new language, so the test hard-codes no
        // translation.
        var german = (loc.GetString("Sidebar.Applications"), loc.GetString("Header.Status"), loc.GetString("Button.Play"),
            loc.GetString("Status.Initializing"), loc.GetString("Tab.Updates"));
        // The first tab's title comes from Tab.Updates and the second's from Tab.Welcome.
        Assert.Equal(german, (vm.ApplicationsLabel, vm.StatusLabel, vm.PlayButtonText, vm.Launcher.StatusMessage, vm.ContentTabs[0].Title));
        // Without this, German values that merely copied English would pass the equality check
        // even if no switch took place.
        Assert.NotEqual(english, german);
        Assert.Equal(loc.GetString("Tab.Welcome"), vm.ContentTabs[1].Title);
        Assert.DoesNotContain(englishNews, vm.FeaturesHtml);
        // A leftover {{key}} would mean a placeholder in the local page was not replaced.
        Assert.DoesNotContain("{{", vm.FeaturesHtml);

        // Arabic: HtmlTypography right-aligns the page's body.
        vm.SelectedLanguageItem = Item(SupportedLanguage.Arabic);
        LauncherHarness.WaitFor(() => vm.FeaturesHtml.Contains(loc.GetString("Html.WhatsNew.1")));
        // For Arabic the page's body tag starts with a right-alignment style.
        Assert.Contains("<body style=\"text-align: right;", vm.FeaturesHtml);

        // The tray menu follows App's localization; its items are private fields of MainWindow.
        var appLoc = App.Services.GetRequiredService<ILocalizationService>();
        var window = new MainWindow();
        // MainWindow does not expose its tray item, so the private _showItem field is read by
        // reflection; a renamed field makes this throw.
        var show = (NativeMenuItem)typeof(MainWindow).GetField("_showItem", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(window)!;
        // App.Services is shared across tests, so the language is put back in finally to keep
        // German from leaking into later ones.
        var before = appLoc.CurrentLanguage;
        try
        {
            appLoc.SetLanguage(SupportedLanguage.German);
            Assert.Equal(appLoc.GetString("Tray.Show"), show.Header);
        }
        finally
        {
            appLoc.SetLanguage(before);
        }
    }

    /// <summary>
    /// A plain Fact: this test only reads files and needs no UI thread.
    /// </summary>
    [Fact]
    public void LanguageFiles_HoldEnglishKeysAndPlaceholders_AndEveryKeyTheCodeAsksForIsInEnglish()
    {
        // Each file must be a flat JSON object of string to string; nested values would fail to
        // deserialize.
        Dictionary<string, string> Read(string file) => JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(file))!;
        // Collects composite-format items such as {0} or {1:N0}, sorted and joined, so a
        // translation may reorder them but not drop or add one. For example, "Found {1} of {0}"
        // gives "{0},{1}". A {{key}} is not matched, because a digit must follow the brace.
        static string Placeholders(string text) => string.Join(",", Regex.Matches(text, @"\{\d+[^}]*\}").Select(m => m.Value).Order());
        var english = Read(Path.Combine(LocalizationDir, "en.json"));
        var files = Directory.GetFiles(LocalizationDir, "*.json");
        // Adding or removing a language file means changing this count.
        Assert.Equal(10, files.Length);
        foreach (var file in files)
        {
            var texts = Read(file);
            // Keys are compared after sorting, so order within a file does not matter, but a
            // missing or extra key fails.
            Assert.True(english.Keys.Order().SequenceEqual(texts.Keys.Order()), $"{Path.GetFileName(file)}: keys differ from en.json");
            // texts[key] cannot throw here because the key sets were just shown to be equal.
            foreach (var (key, text) in english)
                Assert.True(Placeholders(text) == Placeholders(texts[key]), $"{Path.GetFileName(file)}: {key} placeholders");
        }

        // Literal keys in the code ("Section.Name" with a section English has) and {{key}} in the local pages.
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(root.FullName, "EvneVio.sln"))) root = root.Parent!;
        // A key's section is its first dot segment, for example Error in Error.InstallPath.Empty.
        // Keeping only literals whose section English has leaves out dotted strings such as
        // namespaces.
        var sections = english.Keys.Select(k => k.Split('.')[0]).ToHashSet();
        // Covers the C# under both source trees plus the local HTML pages, which use {{key}}.
        var sources = new[] { "EvneVio/src", "EvneVio.Core/src" }
            .SelectMany(d => Directory.GetFiles(Path.Combine(root.FullName, d), "*.cs", SearchOption.AllDirectories))
            .Concat(Directory.GetFiles(Path.Combine(root.FullName, "EvneVio/Assets/Content"), "*.html"));
        // Group 1 matches a quoted literal that starts with a capital and has at least one dot
        // segment; group 2 matches {{key}} in HTML. For example, "Status.ReadyToPlay" in quotes
        // yields Status.ReadyToPlay.
        var used = sources
            .SelectMany(f => Regex.Matches(File.ReadAllText(f), @"""([A-Z]\w*(?:\.\w+)+)""|\{\{([\w.]+)\}\}"))
            .Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value)
            .Where(k => sections.Contains(k.Split('.')[0]))
            .ToHashSet();
        // A known key must be found, so a wrong folder or broken pattern cannot pass with an empty
        // set.
        Assert.Contains("Error.InstallPath.Empty", used);
        // Comparing with an empty array makes the failure message list each missing key by name.
        Assert.Equal(Array.Empty<string>(), used.Where(k => !english.ContainsKey(k)).Order());
    }
}
