/*
 * Starts the desktop app. On framework startup it points Serilog at a daily rolling file in the
 * logs directory, builds the dependency container and exposes it through Services, and opens the
 * main window with its view model. It also listens for later launches, so a second start can bring
 * this window forward. The logger is set before the container is built so that AddSerilog picks up
 * the file logger. The container is built before any view model is resolved.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Data.Core.Plugins;
using Avalonia.Markup.Xaml;
using Serilog;
using Serilog.Extensions.Logging;
using System.Linq;
using EvneVio.ViewModels;
using EvneVio.Views;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using EvneVio.Core.Services;

namespace EvneVio;

public class App : Application
{
    /// <summary>
    /// Null until OnFrameworkInitializationCompleted assigns the built provider, so it must not be
    /// read before that.
    /// </summary>
    public static IServiceProvider Services { get; private set; } = null!;

    /// <summary>
    /// Owned by this instance and stops the single-instance listener; it is cancelled, disposed and
    /// cleared when the desktop lifetime exits.
    /// </summary>
    private CancellationTokenSource? _singleInstanceCts;

    /// <summary>
    /// True when the variable equals "1" or any command-line argument is "--ui-dev", both compared
    /// case-insensitively.
    /// </summary>
    public static bool IsUiDevMode
    {
        get
        {
            var env = Environment.GetEnvironmentVariable("HS_LAUNCHER_UI_DEV");
            if (string.Equals(env, "1", StringComparison.OrdinalIgnoreCase))
                return true;
            return Environment.GetCommandLineArgs().Any(a => string.Equals(a, "--ui-dev", StringComparison.OrdinalIgnoreCase));
        }
    }

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // Setup logging
        var loggerFactory = new SerilogLoggerFactory(new LoggerConfiguration().CreateLogger(), false);
        // This logger comes from a Serilog logger with no sinks, so anything logged while the logs
        // directory is resolved is dropped.
        var tempLogger = loggerFactory.CreateLogger<ConfigurationService>();
        var tempConfig = new ConfigurationService(tempLogger);
        string logsDir = tempConfig.GetLogsDirectory();
        // Files are named from "launcher-.log" with the date added, each is capped at 1 GB, and
        // only the newest seven are kept.
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Debug()
            .WriteTo.File(
                path: Path.Combine(logsDir, "launcher-.log"),
                rollingInterval: RollingInterval.Day,
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                fileSizeLimitBytes: 1_073_741_824, // 1GB
                retainedFileCountLimit: 7
            )
            .CreateLogger();

        // Configure services
        var services = new ServiceCollection();
        ConfigureServices(services);
        Services = services.BuildServiceProvider();

        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            DisableAvaloniaDataAnnotationValidation();

            var mainWindow = Services.GetRequiredService<MainWindowViewModel>();
            desktop.MainWindow = new MainWindow
            {
                DataContext = mainWindow
            };

            // Single instance: listen for another process launch to bring up this window
            _singleInstanceCts = new CancellationTokenSource();
            // Not awaited: the listener runs in the background until the token is cancelled. The
            // window work is sent to the UI thread because the callback may run elsewhere.
            SingleInstance.StartServerAsync(async msg =>
            {
                // Any message other than SHOW, compared case-insensitively, is ignored.
                if (!string.Equals(msg, "SHOW", StringComparison.OrdinalIgnoreCase)) return;
                await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
                {
                    desktop.MainWindow?.Show();
                    if (desktop.MainWindow != null)
                        desktop.MainWindow.WindowState = Avalonia.Controls.WindowState.Normal;
                    desktop.MainWindow?.Activate();
                });
            }, _singleInstanceCts.Token);

            // Not awaited, so the window is shown while initialization continues.
            mainWindow.InitializeAsync();

            desktop.Exit += (_, _) =>
            {
                // Exceptions from Cancel are swallowed so that Dispose still runs on exit.
                try { _singleInstanceCts?.Cancel(); } catch { }
                _singleInstanceCts?.Dispose();
                _singleInstanceCts = null;
            };
        }

        base.OnFrameworkInitializationCompleted();
    }

    private static void ConfigureServices(IServiceCollection services)
    {
        // Logging
        services.AddLogging(builder =>
        {
            builder.AddSerilog(dispose: true);
        });

        // HttpClient
        var httpClient = new HttpClient
        {
            Timeout = TimeSpan.FromMinutes(30)
        };
        // One client instance is shared by every service that takes an HttpClient. The 30-minute
        // timeout applies to each request made through it.
        services.AddSingleton(httpClient);

        // Localization
        string localizationPath = Path.Combine(AppContext.BaseDirectory, "Assets", "Localization");
        // The path is computed once, relative to the app's base directory, and captured by the
        // factory.
        services.AddSingleton<ILocalizationService>(_ => new LocalizationService(localizationPath));

        // Core Services
        services.AddSingleton<IConfigurationService, ConfigurationService>();
        services.AddSingleton<IChecksumService, ChecksumService>();
        services.AddSingleton<IDiskSpaceService, DiskSpaceService>();
        services.AddSingleton<IInstallPathValidator, InstallPathValidator>();
        services.AddSingleton<IHostsService, HostsService>();
        services.AddSingleton<IDownloadService, DownloadService>();
        services.AddSingleton<IManifestService, ManifestService>();
        services.AddSingleton<ICdnConfigService, CdnConfigService>();
        services.AddSingleton<ICdnContentService, CdnContentService>();
        services.AddSingleton<IProcessService, ProcessService>();
        services.AddSingleton<IUninstallService, UninstallService>();
        services.AddSingleton<IUpdateService, UpdateService>();

        // ViewModels
        services.AddTransient<MainWindowViewModel>();
        services.AddTransient<LauncherViewModel>();
    }

    private void DisableAvaloniaDataAnnotationValidation()
    {
        // Remove Avalonia's built-in data annotation validators
        var validators = BindingPlugins.DataValidators.OfType<DataAnnotationsValidationPlugin>().ToArray();
        foreach (var validator in validators)
        {
            BindingPlugins.DataValidators.Remove(validator);
        }
    }
}
