/*
 * Starts the game and tracks its process by ID. A caller launches from an executable path, keeps
 * the ProcessId from the returned LaunchResult, and can later wait on that ID for the exit code.
 * The running-process checks, the forced close and the per-directory check let callers hold back
 * updates or uninstalls while the game is running. CloseGameAsync takes its wait limit in
 * milliseconds.
 */
using EvneVio.Core.Models;

namespace EvneVio.Core.Services;

/// <summary>
/// Service for launching and monitoring the game process.
/// </summary>
public interface IProcessService
{
    /// <summary>
    /// Launches the game process with the specified executable path.
    /// </summary>
    /// <param name="gamePath">Full path to the game executable.</param>
    /// <param name="args">Optional command-line arguments.</param>
    /// <returns>Launch result with process ID.</returns>
    Task<LaunchResult> LaunchGameAsync(string gamePath, string[]? args = null);

    /// <summary>
    /// Waits for the specified process to exit.
    /// </summary>
    /// <param name="processId">Process ID to wait for.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>Task that completes when process exits.</returns>
    Task<int> WaitForExitAsync(int processId, CancellationToken ct = default);

    /// <summary>
    /// Checks if any LorvoTix.exe process is currently running.
    /// </summary>
    bool IsGameRunning();
    /// <summary>
    /// The nullable result covers the case where no game process is found, so one call both tests
    /// for the game and identifies it.
    /// </summary>
    int? GetRunningGameProcessId();

    /// <summary>
    /// Gracefully closes the running game process.
    /// Attempts normal close first, then forces termination if needed.
    /// </summary>
    /// <param name="timeoutMs">Maximum time to wait for normal close (default 5000ms).</param>
    /// <returns>True if process was closed, false if no process was running.</returns>
    Task<bool> CloseGameAsync(int timeoutMs = 5000);

    /// <summary>
    /// Checks if any game process is running from the specified installation directory.
    /// Used to prevent uninstall while game is running from that location.
    /// </summary>
    /// <param name="installPath">Installation directory to check.</param>
    /// <returns>List of process IDs running from that directory (empty if none).</returns>
    List<string> GetRunningGameProcessesInDirectory(string installPath);
}
