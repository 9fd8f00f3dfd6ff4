/*
 * Runs the built launcher as a separate dotnet process on a fresh Xvfb display, while the harness
 * publishes a release and supplies the data folder. The first run installs into a given folder
 * with --auto-install. A second run must hand over to the running one and exit with code 0.
 */
using System.Diagnostics;
using System.Text.Json;

namespace EvneVio.Tests;

/// <summary>
/// The launcher started the way a user starts it: the built program in a real window under Xvfb,
/// with the local release server behind its config.json.
/// </summary>
[Collection("DataFolder")]
public class ProgramStartTests
{
    /// <summary>
    /// Both output streams are redirected and drained asynchronously with empty handlers, so the
    /// child cannot stall on a full pipe.
    /// </summary>
    private static Process Start(string fileName, IDictionary<string, string> env, params string[] args)
    {
        var start = new ProcessStartInfo(fileName) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var arg in args) start.ArgumentList.Add(arg);
        foreach (var (key, value) in env) start.Environment[key] = value;
        var process = Process.Start(start)!;
        process.OutputDataReceived += (_, _) => { };
        process.ErrorDataReceived += (_, _) => { };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        return process;
    }

    [Fact]
    public void AutoInstall_InstallsWithoutThePicker_AndASecondStartHandsOverAndExits()
    {
        using var h = new LauncherHarness();
        h.Publish("1.0.0", 1);
        // A random display number from 100 to 899 makes a clash with an X server already running
        // on the machine less likely.
        var display = ":" + Random.Shared.Next(100, 900);
        using var xvfb = Start("Xvfb", new Dictionary<string, string>(), display, "-screen", "0", "1280x800x24");
        var env = new Dictionary<string, string> { ["DISPLAY"] = display, ["XDG_DATA_HOME"] = h.DataDir };
        var program = Path.Combine(AppContext.BaseDirectory, "EvneVio.dll");
        var target = Path.Combine(h.DataDir, "Picked", "LorvoTix");
        // Gives Xvfb a moment to open the display before the launcher connects to it.
        Thread.Sleep(1000);
        using var launcher = Start("dotnet", env, program, "--auto-install", target);
        try
        {
            // Also stops on an early exit, so a crashed launcher fails at the next assert instead
            // of waiting out the timeout.
            LauncherHarness.WaitFor(() => File.Exists(Path.Combine(target, "version.json")) || launcher.HasExited, 90);
            Assert.False(launcher.HasExited);
            using (var config = JsonDocument.Parse(File.ReadAllText(Path.Combine(h.BaseDir, "config.json"))))
                Assert.Equal(target, config.RootElement.GetProperty("installPath").GetString());
            Assert.NotEmpty(Directory.GetFiles(Path.Combine(h.BaseDir, "logs"), "launcher-*.log"));

            using var second = Start("dotnet", env, program);
            Assert.True(second.WaitForExit(30_000));
            Assert.Equal(0, second.ExitCode);
            Assert.False(launcher.HasExited);
        }
        finally
        {
            // Kill(true) ends the whole process tree, so neither the launcher nor the X server
            // outlives the test.
            launcher.Kill(true);
            xvfb.Kill(true);
        }
    }
}
