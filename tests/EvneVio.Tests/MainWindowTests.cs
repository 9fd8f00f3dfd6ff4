using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using EvneVio.ViewModels;
using EvneVio.Views;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace EvneVio.Tests;

[Collection("DataFolder")]
public class MainWindowTests : IDisposable
{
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
    public void Window_shows_cards_tabs_and_languages_and_the_coming_soon_card_disables_play()
    {
        var vm = App.Services.GetRequiredService<MainWindowViewModel>();
        var window = new MainWindow { DataContext = vm };
        window.Show();
        WaitFor(() => vm.SelectedApplication != null && vm.ContentTabs.Count == 2);

        var cards = window.GetVisualDescendants().OfType<Button>().Where(b => b.DataContext is AppViewModel).ToList();
        var tabs = window.FindControl<ItemsControl>("TabsList")!.GetVisualDescendants().OfType<Button>().ToList();
        Assert.Equal(2, cards.Count);
        Assert.Equal(2, tabs.Count);
        Assert.Equal(10, window.FindControl<ComboBox>("LanguageSelector")!.ItemCount);

        var header = window.FindControl<TextBlock>("HeaderTitleText")!;
        var play = window.FindControl<Button>("PlayButton")!;
        var titleBefore = header.Text;
        vm.Launcher.CanPlay = true;
        Dispatcher.UIThread.RunJobs();
        Assert.True(play.IsEffectivelyEnabled);

        var comingSoon = cards.Single(b => ((AppViewModel)b.DataContext!).IsComingSoon);
        comingSoon.Command!.Execute(comingSoon.CommandParameter);
        WaitFor(() => header.Text != titleBefore);

        Assert.False(play.IsEffectivelyEnabled);
        window.Close();
    }

    private static void WaitFor(Func<bool> condition)
    {
        for (var i = 0; i < 500 && !condition(); i++)
        {
            Dispatcher.UIThread.RunJobs();
            Thread.Sleep(10);
        }
        Dispatcher.UIThread.RunJobs();
        Assert.True(condition());
    }
}
