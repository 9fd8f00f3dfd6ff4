using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.Json;
using Avalonia.Threading;
using EvneVio.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace EvneVio.Tests;

/// <summary>
/// One launcher as App.axaml.cs joins it: App's own service registration, a data folder of the
/// test's own (LocalApplicationData follows XDG_DATA_HOME) and the local release server
/// (stubs/ReleaseServer) as the remote side, reached only through config.json.
/// Launcher start-up writes /etc/hosts, so these tests run only under tests/run.sh.
/// </summary>
public sealed class LauncherHarness : IDisposable
{
    private static readonly string RepoRoot = FindRepoRoot();
    private readonly int _port = FreePort();
    private Process? _server;

    public string DataDir { get; } = Directory.CreateTempSubdirectory("evnevio-data-").FullName;
    public string ReleaseRoot { get; } = Directory.CreateTempSubdirectory("evnevio-release-").FullName;
    public string BaseDir => Path.Combine(DataDir, "LorvoTix");
    public string InstallDir => Path.Combine(BaseDir, "LorvoTix");
    public string ServerUrl => $"http://127.0.0.1:{_port}";
    public ServiceProvider Services { get; }

    public LauncherHarness(Dictionary<string, object>? config = null)
    {
        Assert.True(Environment.GetEnvironmentVariable("PRIVATE_ETC") == "1",
            "Launcher tests write /etc/hosts: run them with tests/run.sh (a private copy of /etc).");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataDir);
        Environment.SetEnvironmentVariable("HS_LAUNCHER_UI_DEV", null);

        var settings = new Dictionary<string, object>
        {
            ["manifestUrl"] = $"{ServerUrl}/releases/manifest.json",
            ["configUrl"] = $"{ServerUrl}/releases/launcher/config.json",
            ["disableUrlMigration"] = true,
        };
        foreach (var (key, value) in config ?? new()) settings[key] = value;
        Directory.CreateDirectory(BaseDir);
        File.WriteAllText(Path.Combine(BaseDir, "config.json"), JsonSerializer.Serialize(settings));

        var services = new ServiceCollection();
        typeof(App).GetMethod("ConfigureServices", BindingFlags.NonPublic | BindingFlags.Static)!
            .Invoke(null, new object[] { services });
        Services = services.BuildServiceProvider();
    }

    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    /// <summary>Starts (or restarts) the release server publishing this build.</summary>
    public void Publish(string version, int build, params string[] extraArgs)
    {
        StopServer();
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var arg in new[]
                 {
                     Path.Combine(RepoRoot, "stubs", "ReleaseServer", "bin", BuildConfiguration, "net10.0", "ReleaseServer.dll"),
                     "--port", _port.ToString(), "--root", ReleaseRoot, "--game", Path.Combine(RepoRoot, "stubs", "game"),
                     "--version", version, "--build", build.ToString(),
                 }.Concat(extraArgs))
            start.ArgumentList.Add(arg);
        _server = Process.Start(start)!;
        _server.ErrorDataReceived += (_, _) => { };
        _server.BeginErrorReadLine();
        string? line;
        while ((line = _server.StandardOutput.ReadLine()) != null && !line.StartsWith("Listening on")) { }
        Assert.NotNull(line);
        _ = _server.StandardOutput.ReadToEndAsync();
    }

    public void StopServer()
    {
        if (_server == null) return;
        _server.Kill(true);
        _server.WaitForExit();
        _server.Dispose();
        _server = null;
    }

    /// <summary>Runs the UI thread's jobs until the condition holds, or fails after the timeout.</summary>
    public static void WaitFor(Func<bool> condition, int seconds = 60)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition() && DateTime.UtcNow < until)
        {
            Dispatcher.UIThread.RunJobs();
            Thread.Sleep(20);
        }
        Dispatcher.UIThread.RunJobs();
        Assert.True(condition(), "condition not reached in time");
    }

    /// <summary>Awaits a task while pumping the UI thread (Progress and Post callbacks run there).</summary>
    public static T Run<T>(Task<T> task)
    {
        WaitFor(() => task.IsCompleted, 120);
        return task.GetAwaiter().GetResult();
    }

    public static void Run(Task task) => Run(task.ContinueWith(t => { t.GetAwaiter().GetResult(); return 0; }));

    /// <summary>A started launcher, its start-up checks finished.</summary>
    public LauncherViewModel StartLauncher()
    {
        var launcher = Get<LauncherViewModel>();
        Run(launcher.InitializeAsync());
        return launcher;
    }

    public void Dispose()
    {
        StopServer();
        Services.Dispose();
        foreach (var dir in new[] { DataDir, ReleaseRoot })
            try { Directory.Delete(dir, true); } catch (IOException) { }
    }

#if DEBUG
    private const string BuildConfiguration = "Debug";
#else
    private const string BuildConfiguration = "Release";
#endif

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private static string FindRepoRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir != null && !File.Exists(Path.Combine(dir.FullName, "EvneVio.sln"))) dir = dir.Parent;
        return dir!.FullName;
    }
}
