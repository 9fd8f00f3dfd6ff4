/*
 * Starts the installed game, keeps track of the one process it started, waits for that process (or
 * any other by id) to exit, closes it gently and then by force, and scans the machine for game
 * processes running from a given install folder. One `_gameProcess` field, guarded by
 * `_processLock`, is shared by every public method. LaunchGameAsync sets it, disposing a previous
 * one that has exited. WaitForExitAsync and CloseGameAsync dispose and clear it. IsGameRunning and
 * GetRunningGameProcessId clear it when querying the process throws. On Windows the executable name
 * comes from the cached manifest, and fixed names are used elsewhere. The directory scan works on
 * its own process lookups and never touches the tracked field.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using EvneVio.Core.Models;

namespace EvneVio.Core.Services;

/// <summary>
/// Service for game process launch and monitoring.
/// </summary>
public class ProcessService : IProcessService
{
    private readonly ILogger<ProcessService> _logger;
    private readonly IManifestService _manifestService;
    private const string DefaultWindowsExecutable = "LorvoTix.exe";
    private const string LegacyWindowsExecutable = "LorvoTix RoK.exe";
    private const string DefaultMacExecutable = "LorvoTix RoK.app";
    private const string DefaultLinuxExecutable = "LorvoTixRoK";
    /// <summary>
    /// The process launched by this instance. It is read and written only under _processLock, and
    /// is null when nothing is tracked or after an exit or close has cleaned it up.
    /// </summary>
    private Process? _gameProcess;
    private readonly object _processLock = new();

    public ProcessService(ILogger<ProcessService> logger, IManifestService manifestService)
    {
        _logger = logger;
        _manifestService = manifestService;
    }

    /// <inheritdoc />
    public async Task<LaunchResult> LaunchGameAsync(string gamePath, string[]? args = null)
    {
        try
        {
            // If path is a directory, find the executable
            var executablePath = gamePath;
            // A directory gets the platform executable name appended, while a file path is used as
            // given. The legacy name is tried only when the primary file is missing, so when both
            // exist the primary wins. This fallback runs on every platform.
            if (Directory.Exists(gamePath))
            {
                var exeName = await GetExecutableNameAsync();
                executablePath = Path.Combine(gamePath, exeName);

                // Check for legacy exe name as fallback
                if (!File.Exists(executablePath))
                {
                    var legacyPath = Path.Combine(gamePath, LegacyWindowsExecutable);
                    if (File.Exists(legacyPath))
                    {
                        _logger.LogInformation("Primary executable not found, using legacy name: {Legacy}", LegacyWindowsExecutable);
                        executablePath = legacyPath;
                    }
                }
            }

            // One existence check covers both the direct file path and the resolved directory
            // path; a macOS app bundle is a folder. A missing executable therefore becomes a
            // failed result instead of an exception from Process.Start.
            if (!File.Exists(executablePath) && !(RuntimeInformation.IsOSPlatform(OSPlatform.OSX) && Directory.Exists(executablePath)))
            {
                _logger.LogError("Game executable not found at {Path}", executablePath);
                return LaunchResult.Failed($"Game executable not found: {executablePath}");
            }

            // The working directory is the executable's own folder, so relative paths the game
            // opens resolve there.
            var startInfo = new ProcessStartInfo
            {
                FileName = executablePath,
                WorkingDirectory = Path.GetDirectoryName(executablePath),
                UseShellExecute = true
            };

            if (args != null && args.Length > 0)
            {
                // Values are joined with single spaces exactly as given, so callers must quote any
                // argument that contains a space. For example, {"-mode", "a b"} arrives as "-mode
                // a b".
                startInfo.Arguments = string.Join(" ", args);
            }

            _logger.LogInformation("Launching game: {Path}", executablePath);

            // Starting and assigning inside the lock means other methods see either the previous
            // process or the new one, never a half-finished launch.
            lock (_processLock)
            {
                // A previous process that has exited is released before it is replaced. One still
                // running is left to a wait that may hold it; that wait disposes it when it ends.
                if (_gameProcess?.HasExited == true)
                {
                    _gameProcess.Dispose();
                }

                _gameProcess = Process.Start(startInfo);
                // A null return leaves the field null, so nothing is tracked after a failed start.
                if (_gameProcess == null)
                {
                    _logger.LogError("Failed to start game process");
                    return LaunchResult.Failed("Failed to start game process");
                }

                _logger.LogInformation("Game launched with PID {ProcessId}", _gameProcess.Id);
                return LaunchResult.Succeeded(_gameProcess.Id);
            }
        }
        catch (Exception ex)
        {
            // Any exception is turned into a failed result, including one from manifest lookup,
            // path resolution or Process.Start, so this method does not throw.
            _logger.LogError(ex, "Error launching game at {Path}", gamePath);
            return LaunchResult.Failed($"Error launching game: {ex.Message}");
        }
    }

    /// <inheritdoc />
    public async Task<int> WaitForExitAsync(int processId, CancellationToken ct = default)
    {
        try
        {
            Process process;
            lock (_processLock)
            {
                // The tracked object is reused when the id matches. Otherwise the method attaches
                // by id. GetProcessById throws ArgumentException when no such process runs, and
                // that case returns -1, the same value used for any other error below.
                if (_gameProcess?.Id == processId)
                {
                    process = _gameProcess;
                }
                else
                {
                    try
                    {
                        process = Process.GetProcessById(processId);
                    }
                    catch (ArgumentException)
                    {
                        _logger.LogWarning("Process {ProcessId} not found, may have already exited", processId);
                        return -1;
                    }
                }
            }

            _logger.LogInformation("Waiting for process {ProcessId} to exit", processId);
            // The wait runs outside the lock so other methods are not blocked for the whole game
            // session.
            await process.WaitForExitAsync(ct);

            int exitCode = process.ExitCode;
            _logger.LogInformation("Process {ProcessId} exited with code {ExitCode}", processId, exitCode);

            // The field is cleared only if it still holds this id, so a process launched during
            // the wait stays tracked. Disposal comes after ExitCode has been read, because reading
            // it needs the live object. An object attached by id is disposed here as well.
            lock (_processLock)
            {
                if (_gameProcess?.Id == processId)
                {
                    _gameProcess.Dispose();
                    _gameProcess = null;
                }
                else
                {
                    process.Dispose();
                }
            }

            return exitCode;
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown, not mapped to -1, so callers can tell a cancelled wait
            // from a failure. The tracked process is left in place.
            _logger.LogInformation("Wait for process {ProcessId} was cancelled", processId);
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error waiting for process {ProcessId}", processId);
            return -1;
        }
    }

    /// <inheritdoc />
    public bool IsGameRunning()
    {
        // Refresh drops cached process data before HasExited is read. Any exception while querying
        // clears the field, so later calls return false at once.
        lock (_processLock)
        {
            if (_gameProcess == null)
                return false;

            try
            {
                _gameProcess.Refresh();
                return !_gameProcess.HasExited;
            }
            catch
            {
                _gameProcess = null;
                return false;
            }
        }
    }

    /// <inheritdoc />
    public int? GetRunningGameProcessId()
    {
        // Same pattern as IsGameRunning, but it returns the id. An exited process yields null yet
        // stays tracked until a wait or close clears it.
        lock (_processLock)
        {
            if (_gameProcess == null)
                return null;

            try
            {
                _gameProcess.Refresh();
                return _gameProcess.HasExited ? null : _gameProcess.Id;
            }
            catch
            {
                _gameProcess = null;
                return null;
            }
        }
    }

    /// <inheritdoc />
    public async Task<bool> CloseGameAsync(int timeoutMs = 5000)
    {
        // With nothing tracked, closing counts as success. The reference is copied under the lock,
        // and the slow close then runs outside it. The lock is taken again only to dispose and
        // clear.
        Process? process;
        lock (_processLock)
        {
            process = _gameProcess;
            if (process == null)
            {
                _logger.LogDebug("No game process to close");
                return true;
            }
        }

        try
        {
            _logger.LogInformation("Attempting to close game process {ProcessId}", process.Id);

            // Try graceful close first
            process.CloseMainWindow();

            // Wait for exit with timeout
            using var cts = new CancellationTokenSource(timeoutMs);
            // CloseMainWindow only asks the main window to close. The token cancels after
            // timeoutMs (5000 ms by default), and that cancellation leads into the forced-kill
            // branch.
            try
            {
                await process.WaitForExitAsync(cts.Token);
                _logger.LogInformation("Game closed gracefully");

                lock (_processLock)
                {
                    process.Dispose();
                    if (_gameProcess == process) _gameProcess = null;
                }
                return true;
            }
            catch (OperationCanceledException)
            {
                // Force kill if graceful close failed
                _logger.LogWarning("Game did not close gracefully, forcing termination");
                // Killing the whole tree also ends child processes the game started. Both branches
                // return true. If Kill itself throws, the outer handler returns false.
                process.Kill(entireProcessTree: true);

                lock (_processLock)
                {
                    process.Dispose();
                    if (_gameProcess == process) _gameProcess = null;
                }
                return true;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error closing game process");
            return false;
        }
    }

    /// <summary>
    /// Only Windows consults the manifest, and a missing or empty name there falls back to the
    /// default. macOS and Linux always use their fixed names, and an unrecognised platform gets the
    /// Windows name.
    /// </summary>
    private async Task<string> GetExecutableNameAsync()
    {
        // First, try to get executable name from manifest
        var manifest = await _manifestService.GetCachedManifestAsync();
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            var manifestExeName = manifest?.Platforms?.Windows?.ExecutableName;
            if (!string.IsNullOrEmpty(manifestExeName))
            {
                return manifestExeName;
            }
            return DefaultWindowsExecutable;
        }
        else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            return DefaultMacExecutable;
        }
        else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        {
            return DefaultLinuxExecutable;
        }

        _logger.LogWarning("Unknown platform, defaulting to Windows executable name");
        return DefaultWindowsExecutable;
    }

    /// <inheritdoc />
    public List<string> GetRunningGameProcessesInDirectory(string installPath)
    {
        // Every name in the list below is searched, on whatever platform this runs.
        var runningProcesses = new List<string>();
        // Include legacy exe name for backwards compatibility with older installations
        var gameProcessNames = new[] 
        { 
            DefaultWindowsExecutable, 
            "LorvoTixDev.exe", 
            "LorvoTixOverlay.exe", 
            "LorvoTixOverlayDev.exe",
            LegacyWindowsExecutable  // Legacy name for older installations
        };

        try
        {
            // A trailing separator is appended so a match must cross a full folder boundary. With
            // install C:\Games\HS\, a process at C:\Games\HS2\LorvoTix.exe does not match.
            var fullInstallPath = Path.GetFullPath(installPath).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;

            foreach (var processName in gameProcessNames)
            {
                try
                {
                    // Process names carry no extension, so "LorvoTix RoK.exe" is searched as
                    // "LorvoTix RoK". A failed lookup for one name is logged, and the loop
                    // goes on to the next name.
                    var processes = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(processName));
                    foreach (var process in processes)
                    {
                        try
                        {
                            // Check if this process is running from our install directory
                            var processPath = process.MainModule?.FileName;
                            // Reading MainModule can throw for processes the caller cannot
                            // inspect. That lands in the catch below, and such a process is
                            // skipped.
                            if (!string.IsNullOrEmpty(processPath))
                            {
                                var fullProcessPath = Path.GetFullPath(processPath).TrimEnd(Path.DirectorySeparatorChar);
                                if (fullProcessPath.StartsWith(fullInstallPath, StringComparison.OrdinalIgnoreCase))
                                {
                                    runningProcesses.Add(Path.GetFileName(processPath) ?? processName);
                                    _logger.LogWarning("Found running game process: {ProcessName} at {Path}", processName, processPath);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // Process may have exited or we don't have permission to access it
                            _logger.LogDebug(ex, "Could not access process details for {ProcessName}", processName);
                        }
                        finally
                        {
                            // Each Process object is disposed whether or not it matched, because
                            // only file names leave this method.
                            process.Dispose();
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, "Error checking for process {ProcessName}", processName);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error checking for running game processes in {InstallPath}", installPath);
        }

        // Errors never propagate. An empty list means either no matching process was found or the
        // scan failed entirely.
        return runningProcesses;
    }
}
