/*
 * Opens the real main window on the headless platform, using the app's own service container, and
 * checks its cards, tabs, language list and card clicks. Environment variables are shared by the
 * whole process, so the class sits in the "DataFolder" collection and restores XDG_DATA_HOME after
 * each test.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using EvneVio.ViewModels;
using EvneVio.Views;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace EvneVio.Tests;

[Collection("DataFolder")]
public class MainWindowTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own empty data folder, which Dispose deletes.
    /// </summary>
    private readonly string _dataDir = Directory.CreateTempSubdirectory("evnevio-window-").FullName;
    private readonly string? _oldDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

    public MainWindowTests()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dataDir);
        Environment.SetEnvironmentVariable("HS_LAUNCHER_UI_DEV", "1");
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _oldDataHome);
        Directory.Delete(_dataDir, true);
    }

    [AvaloniaFact]
    public void Window_ShowsCardsTabsAndLanguages_AndACardClickSwitchesTheHeader()
    {
        var vm = App.Services.GetRequiredService<MainWindowViewModel>();
        var window = new MainWindow { DataContext = vm };
        window.Show();
        // Polls until the view model has loaded a selected application and both content tabs, so
        // the counts below see a filled window rather than an empty one.
        LauncherHarness.WaitFor(() => vm.SelectedApplication != null && vm.ContentTabs.Count == 2);

        var cards = window.GetVisualDescendants().OfType<Button>().Where(b => b.DataContext is AppViewModel).ToList();
        var tabs = window.FindControl<ItemsControl>("TabsList")!.GetVisualDescendants().OfType<Button>().ToList();
        Assert.Equal(2, cards.Count);
        Assert.Equal(2, tabs.Count);
        Assert.Equal(10, window.FindControl<ComboBox>("LanguageSelector")!.ItemCount);

        var header = window.FindControl<TextBlock>("HeaderTitleText")!;
        var titleBefore = header.Text;
        // Single also fails the test unless exactly one card is marked coming soon.
        var comingSoon = cards.Single(b => ((AppViewModel)b.DataContext!).IsComingSoon);
        comingSoon.Command!.Execute(comingSoon.CommandParameter);
        LauncherHarness.WaitFor(() => header.Text != titleBefore);
        window.Close();
    }
}
