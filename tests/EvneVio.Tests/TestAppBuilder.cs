using Avalonia;
using Avalonia.Headless;
using EvneVio.Tests;

[assembly: AvaloniaTestApplication(typeof(TestAppBuilder))]

namespace EvneVio.Tests;

/// <summary>
/// Starts the real App on the headless platform; its log goes to a temporary data folder.
/// </summary>
public class TestAppBuilder
{
    public static AppBuilder BuildAvaloniaApp()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("evnevio-app-").FullName);
        Environment.SetEnvironmentVariable("HS_LAUNCHER_UI_DEV", "1");
        return AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
    }
}
