using System.Diagnostics;
using System.Text.Json;

namespace EvneVio.Tests;

/// <summary>
/// Runs the built LorvoTixHostsHelper in a temporary folder: off Windows its hosts file is
/// drivers/etc/hosts under the current folder.
/// </summary>
public class HostsHelperTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("hosts-helper-").FullName;
    private string HostsPath => Path.Combine(_dir, "drivers", "etc", "hosts");

    public HostsHelperTests()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(HostsPath)!);
        File.WriteAllText(HostsPath, "127.0.0.1 localhost\n");
    }

    public void Dispose() => Directory.Delete(_dir, true);

    private (int Code, string Output) Run(params string[] args)
    {
        var start = new ProcessStartInfo("dotnet") { WorkingDirectory = _dir, RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "LorvoTixHostsHelper.dll"));
        foreach (var arg in args) start.ArgumentList.Add(arg);
        using var process = Process.Start(start)!;
        var output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output);
    }

    private string WriteInput(string name, params (string Domain, string Target)[] entries)
    {
        // The shape HostsService.ApplyWithElevationAsync writes for the helper.
        var path = Path.Combine(_dir, name);
        File.WriteAllText(path, JsonSerializer.Serialize(new
        {
            entries = entries.Select(e => new { Domain = e.Domain, Target = e.Target })
        }));
        return path;
    }

    [Fact]
    public void Apply_Verify_Remove_Restore_WorkOnTheMarkedSection()
    {
        Assert.Equal(1, Run("restore").Code); // no backup yet

        var input = WriteInput("in.json", ("game.lorvotix.test", "127.0.0.2"), ("api.lorvotix.test", "127.0.0.3"));
        var other = WriteInput("other.json", ("game.lorvotix.test", "127.0.0.9"));

        Assert.Equal(0, Run("apply", "--input", input).Code);
        var hosts = File.ReadAllText(HostsPath);
        Assert.StartsWith("127.0.0.1 localhost", hosts);
        Assert.Contains("127.0.0.2\tgame.lorvotix.test", hosts);
        Assert.Equal(0, Run("verify", "--input", input).Code);
        Assert.Equal(1, Run("verify", "--input", other).Code);

        Assert.Equal(0, Run("remove").Code);
        Assert.DoesNotContain("lorvotix", File.ReadAllText(HostsPath));
        Assert.Equal(1, Run("verify", "--input", input).Code);

        Assert.Equal(0, Run("restore").Code);
        Assert.Contains("game.lorvotix.test", File.ReadAllText(HostsPath));

        // A section whose end marker was removed: the lines after its start stay.
        const string broken = "# LorvoTix Launcher - DO NOT EDIT BELOW\n10.0.0.5 nas.home\n";
        File.WriteAllText(HostsPath, broken);
        Assert.Equal(0, Run("apply", "--input", input).Code);
        Assert.Contains("10.0.0.5 nas.home", File.ReadAllText(HostsPath));
        Assert.Equal(0, Run("verify", "--input", input).Code);
        File.WriteAllText(HostsPath, broken);
        Assert.Equal(0, Run("remove").Code);
        Assert.Contains("10.0.0.5 nas.home", File.ReadAllText(HostsPath));
    }

    [Fact]
    public void BadArguments_PrintUsage()
    {
        var bad = WriteInput("bad.json", ("not a domain", "127.0.0.2"));

        Assert.Equal(2, Run().Code);
        Assert.Equal(0, Run("help").Code);
        var unknown = Run("frobnicate");
        Assert.Equal(2, unknown.Code);
        Assert.Contains("Usage", unknown.Output);
        Assert.Equal(2, Run("apply").Code);
        Assert.Equal(2, Run("verify").Code);
        Assert.Equal(1, Run("apply", "--input", Path.Combine(_dir, "missing.json")).Code);
        Assert.Equal(1, Run("apply", "--input", bad).Code);
        Assert.Equal("127.0.0.1 localhost\n", File.ReadAllText(HostsPath));
    }
}
