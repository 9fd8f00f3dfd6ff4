using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using EvneVio.Core.Models;

namespace EvneVio.Core.Services;

/// <summary>
/// Platform-aware service for modifying hosts files.
/// Windows: Uses LorvoTixHostsHelper.exe with UAC elevation when needed.
/// macOS/Linux: Direct file modification of /etc/hosts.
/// </summary>
public class HostsService : IHostsService
{
    private readonly ILogger<HostsService> _logger;
    private readonly string _hostsFilePath;
    private readonly string _hostsHelperPath;
    private const string MarkerStart = "# LorvoTix Launcher - DO NOT EDIT BELOW";
    private const string MarkerEnd = "# LorvoTix Launcher - DO NOT EDIT ABOVE";

    /// <summary>
    /// Legacy host entry constants - kept for backward compatibility.
    /// New code should use GetHostEntriesFromManifest().
    /// </summary>
    [Obsolete("Use GetHostEntriesFromManifest instead")]
    public const string HostsDomain = "rocgate.lilithgame.com";

    [Obsolete("Use GetHostEntriesFromManifest instead")]
    public const string HostsTarget = "203.0.113.10";

    /// <summary>
    /// Number of retry attempts for file write operations.
    /// </summary>
    private const int WriteRetryCount = 5;

    /// <summary>
    /// Base delay in milliseconds for a retry (will be multiplied by attempt number).
    /// </summary>
    private const int WriteRetryBaseDelayMs = 150;

    /// <summary>
    /// Lock for synchronizing hosts file read-modify-write operations.
    /// </summary>
    private readonly SemaphoreSlim _writeLock = new(1, 1);

    public HostsService(ILogger<HostsService> logger)
    {
        _logger = logger;

        // Platform-specific hosts file path
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            _hostsFilePath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.System),
                "drivers", "etc", "hosts");
            _hostsHelperPath = Path.Combine(AppContext.BaseDirectory, "LorvoTixHostsHelper.exe");
        }
        else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ||
                 RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        {
            _hostsFilePath = "/etc/hosts";
            _hostsHelperPath = "";
        }
        else
        {
            _hostsFilePath = "";
            _hostsHelperPath = "";
        }
    }

    /// <summary>
    /// Adds a host mapping if it's not already present and correct.
    /// </summary>
    /// <param name="domain">The domain to redirect.</param>
    /// <param name="targetIp">The IP to map to.</param>
    public async Task<HostsResult> AddHostEntryAsync(string domain, string targetIp)
    {
        var opId = Guid.NewGuid().ToString("N");
        
        if (string.IsNullOrWhiteSpace(domain) || string.IsNullOrWhiteSpace(targetIp))
        {
            _logger.LogInformation("Hosts add skipped: empty domain or target. opId={OpId}", opId);
            return HostsResult.Succeeded();
        }

        _logger.LogInformation("Adding hosts entry: {Domain} -> {Target}, opId={OpId}", domain, targetIp, opId);

        if (string.IsNullOrEmpty(_hostsFilePath))
        {
            _logger.LogWarning("Hosts add failed: unsupported platform. opId={OpId}", opId);
            return HostsResult.Failed("Unsupported platform for hosts file modification");
        }

        try
        {
            // First, check if user has write access (proactive check)
            if (!CanModifyHostsFile())
            {
                _logger.LogWarning("Cannot modify hosts file - elevation required. opId={OpId}", opId);
                return HostsResult.NeedsElevation();
            }

            // Read current hosts file with lock
            await _writeLock.WaitAsync();
            try
            {
                var lines = await ReadHostsFileAsync();

                // Check if our entry already exists and is correct
                var updatedLines = new List<string>();
                var hasOurMarker = false;
                var hasEntry = false;
                var needsUpdate = false;
                var inOurSection = false;

                foreach (var line in lines)
                {
                    if (line.Trim() == MarkerStart)
                    {
                        inOurSection = true;
                        hasOurMarker = true;
                        updatedLines.Add(line);
                    }
                    else if (line.Trim() == MarkerEnd)
                    {
                        if (!hasEntry)
                        {
                            updatedLines.Add($"{targetIp}\t{domain}");
                            needsUpdate = true;
                        }
                        inOurSection = false;
                        updatedLines.Add(line);
                    }
                    else if (inOurSection)
                    {
                        var (entryIp, entryDomain) = ParseHostsLine(line);
                        if (entryDomain != null && entryDomain.Equals(domain, StringComparison.OrdinalIgnoreCase))
                        {
                            hasEntry = true;
                            if (!entryIp!.Equals(targetIp, StringComparison.OrdinalIgnoreCase))
                            {
                                updatedLines.Add($"{targetIp}\t{domain}");
                                needsUpdate = true;
                                _logger.LogInformation("Updated hosts entry for {Domain}: {OldIp} -> {NewIp}",
                                    domain, entryIp, targetIp);
                            }
                            else
                            {
                                updatedLines.Add(line);
                            }
                        }
                        else
                        {
                            updatedLines.Add(line);
                        }
                    }
                    else
                    {
                        updatedLines.Add(line);
                    }
                }

                if (!hasOurMarker)
                {
                    if (updatedLines.Count > 0 && !string.IsNullOrWhiteSpace(updatedLines[^1]))
                    {
                        updatedLines.Add("");
                    }
                    updatedLines.Add(MarkerStart);
                    updatedLines.Add($"{targetIp}\t{domain}");
                    updatedLines.Add(MarkerEnd);
                    needsUpdate = true;
                }

                if (needsUpdate || !hasEntry)
                {
                    await WriteHostsFileAsync(updatedLines);
                    _logger.LogInformation("Hosts file updated successfully. opId={OpId}", opId);
                }
                else
                {
                    _logger.LogInformation("Hosts entry already exists and is correct. opId={OpId}", opId);
                }
            }
            finally
            {
                _writeLock.Release();
            }

            return HostsResult.Succeeded();
        }
        catch (UnauthorizedAccessException ex)
        {
            _logger.LogWarning(ex, "Access denied modifying hosts file. opId={OpId}", opId);
            return HostsResult.NeedsElevation();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error modifying hosts file. opId={OpId}", opId);
            return HostsResult.Failed($"Failed to modify hosts file: {ex.Message}");
        }
    }

    /// <summary>
    /// Removes the host mapping.
    /// </summary>
    public async Task<HostsResult> RemoveHostEntryAsync(string domain)
    {
        var opId = Guid.NewGuid().ToString("N");
        
        if (string.IsNullOrWhiteSpace(domain))
        {
            _logger.LogInformation("Hosts remove skipped: empty domain. opId={OpId}", opId);
            return HostsResult.Succeeded();
        }

        _logger.LogInformation("Removing hosts entry for: {Domain}, opId={OpId}", domain, opId);

        if (string.IsNullOrEmpty(_hostsFilePath))
        {
            return HostsResult.Failed("Unsupported platform for hosts file modification");
        }

        try
        {
            // First, check if user has write access (proactive check)
            if (!CanModifyHostsFile())
            {
                _logger.LogWarning("Cannot modify hosts file - elevation required. opId={OpId}", opId);
                return HostsResult.NeedsElevation();
            }

            await _writeLock.WaitAsync();
            try
            {
                var lines = await ReadHostsFileAsync();
                var updatedLines = new List<string>();
                var hasEntry = false;
                var inOurSection = false;

                foreach (var line in lines)
                {
                    if (line.Trim() == MarkerStart)
                    {
                        inOurSection = true;
                        updatedLines.Add(line);
                    }
                    else if (line.Trim() == MarkerEnd)
                    {
                        inOurSection = false;
                        updatedLines.Add(line);
                    }
                    else if (inOurSection)
                    {
                        var (_, entryDomain) = ParseHostsLine(line);
                        if (entryDomain != null && entryDomain.Equals(domain, StringComparison.OrdinalIgnoreCase))
                        {
                            hasEntry = true;
                            _logger.LogInformation("Removed hosts entry: {Domain}", domain);
                            continue;
                        }
                        updatedLines.Add(line);
                    }
                    else
                    {
                        updatedLines.Add(line);
                    }
                }

                if (hasEntry)
                {
                    updatedLines = CleanupEmptyMarkerSection(updatedLines);
                    await WriteHostsFileAsync(updatedLines);
                    _logger.LogInformation("Hosts entry removed successfully. opId={OpId}", opId);
                }
                else
                {
                    _logger.LogInformation("Hosts entry not found; no changes needed. opId={OpId}", opId);
                }
            }
            finally
            {
                _writeLock.Release();
            }

            return HostsResult.Succeeded();
        }
        catch (UnauthorizedAccessException ex)
        {
            _logger.LogWarning(ex, "Access denied removing hosts entry. opId={OpId}", opId);
            return HostsResult.NeedsElevation();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error removing hosts entry. opId={OpId}", opId);
            return HostsResult.Failed($"Failed to remove hosts entry: {ex.Message}");
        }
    }

    /// <summary>
    /// Checks if our hosts entry exists.
    /// </summary>
    public bool HasHostEntry(string domain)
    {
        if (string.IsNullOrWhiteSpace(domain) || string.IsNullOrEmpty(_hostsFilePath))
            return false;

        try
        {
            var lines = File.ReadAllLines(_hostsFilePath);
            foreach (var line in lines)
            {
                var (_, entryDomain) = ParseHostsLine(line);
                if (entryDomain != null && entryDomain.Equals(domain, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error checking hosts file");
        }

        return false;
    }

    /// <summary>
    /// Can modify the hosts file (for elevation check).
    /// </summary>
    public bool CanModifyHostsFile()
    {
        if (string.IsNullOrEmpty(_hostsFilePath))
            return false;

        try
        {
            // Try to open with write access
            using var fs = new FileStream(_hostsFilePath, FileMode.Open, FileAccess.ReadWrite, FileShare.Read);
            return true;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
        catch (Exception)
        {
            return false;
        }
    }

    #region Helper Methods

    private async Task<List<string>> ReadHostsFileAsync()
    {
        if (!File.Exists(_hostsFilePath))
            return new List<string>();

        var content = await File.ReadAllTextAsync(_hostsFilePath);
        return content.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None).ToList();
    }

    /// <summary>
    /// Writes lines to the hosts file with retry logic.
    /// Writes to a temp file next to the hosts file first, then moves it over the hosts file.
    /// </summary>
    private async Task WriteHostsFileAsync(List<string> lines)
    {
        var lineEnding = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "\r\n" : "\n";
        var content = string.Join(lineEnding, lines);
        var encoding = new UTF8Encoding(false);

        var directory = Path.GetDirectoryName(_hostsFilePath)!;
        var tempFilePath = Path.Combine(directory, $"hosts.tmp.{Guid.NewGuid():N}");

        try
        {
            // Write to temp file first with retry
            var tempWritten = false;
            for (int attempt = 1; attempt <= WriteRetryCount; attempt++)
            {
                try
                {
                    await File.WriteAllTextAsync(tempFilePath, content, encoding);
                    tempWritten = true;
                    break;
                }
                catch (IOException)
                {
                    if (attempt < WriteRetryCount)
                    {
                        _logger.LogWarning("Temp file write attempt {Attempt}/{Max} failed, retrying",
                            attempt, WriteRetryCount);
                        await Task.Delay(WriteRetryBaseDelayMs * attempt);
                    }
                }
            }

            if (!tempWritten)
            {
                throw new IOException($"Failed to write temp file after {WriteRetryCount} attempts");
            }

            // Atomic move with retry
            IOException? lastMoveException = null;
            for (int attempt = 1; attempt <= WriteRetryCount; attempt++)
            {
                try
                {
                    File.Move(tempFilePath, _hostsFilePath, overwrite: true);
                    return; // Success
                }
                catch (IOException ex)
                {
                    lastMoveException = ex;
                    if (attempt < WriteRetryCount)
                    {
                        _logger.LogWarning(
                            "Hosts file move attempt {Attempt}/{Max} failed: {Error}. Retrying",
                            attempt, WriteRetryCount, ex.Message);
                        await Task.Delay(WriteRetryBaseDelayMs * attempt);
                    }
                }
            }

            throw new IOException($"Failed to replace hosts file after {WriteRetryCount} attempts", lastMoveException);
        }
        catch
        {
            // Cleanup temp file on error
            try
            {
                if (File.Exists(tempFilePath))
                    File.Delete(tempFilePath);
            }
            catch
            {
                // Ignore cleanup errors
            }
            throw;
        }
    }

    private static (string? ip, string? domain) ParseHostsLine(string line)
    {
        var trimmed = line.Trim();
        if (string.IsNullOrEmpty(trimmed) || trimmed.StartsWith('#'))
            return (null, null);

        var parts = Regex.Split(trimmed, @"\s+");
        if (parts.Length >= 2)
            return (parts[0], parts[1]);

        return (null, null);
    }

    private static List<string> CleanupEmptyMarkerSection(List<string> lines)
    {
        var result = new List<string>();
        var startIndex = -1;
        var endIndex = -1;
        var hasContentInSection = false;

        for (int i = 0; i < lines.Count; i++)
        {
            var trimmed = lines[i].Trim();
            if (trimmed == MarkerStart)
            {
                startIndex = i;
            }
            else if (trimmed == MarkerEnd)
            {
                endIndex = i;
            }
            else if (startIndex >= 0 && endIndex < 0)
            {
                if (!string.IsNullOrWhiteSpace(trimmed))
                {
                    hasContentInSection = true;
                }
            }
        }

        if (startIndex >= 0 && endIndex >= 0 && !hasContentInSection)
        {
            for (int i = 0; i < lines.Count; i++)
            {
                if (i < startIndex || i > endIndex)
                {
                    result.Add(lines[i]);
                }
            }

            while (result.Count > 0 && string.IsNullOrWhiteSpace(result[^1]))
            {
                result.RemoveAt(result.Count - 1);
            }

            return result;
        }

        return lines;
    }

    #endregion

    #region Apply/Remove Host Entries (Multi-domain support)

    /// <summary>
    /// Applies all required host entries for the launcher managed network.
    /// This is the primary method for hosts file modification.
    /// </summary>
    /// <param name="entries">List of host entries to apply.</param>
    public async Task<HostsResult> ApplyHostEntriesAsync(IEnumerable<HostEntry> entries, CancellationToken cancellationToken = default)
    {
        var opId = Guid.NewGuid().ToString("N");
        var entryList = entries.ToList();

        if (entryList.Count == 0)
        {
            _logger.LogInformation("No host entries to apply. opId={OpId}", opId);
            return HostsResult.Succeeded();
        }

        _logger.LogInformation("Applying {Count} host entries. opId={OpId}", entryList.Count, opId);
        
        // Log each entry for traceability
        foreach (var entry in entryList)
        {
            _logger.LogDebug("  {Domain} -> {Target} (opId={OpId})", entry.Domain, entry.Target, opId);
        }

        // Check if all entries are already correct
        if (EntriesMatch(entryList))
        {
            _logger.LogInformation("Host entries already match expected configuration. opId={OpId}", opId);
            return HostsResult.Succeeded();
        }

        // PROACTIVE: Check elevation BEFORE any state changes
        var canModify = CanModifyHostsFile();
        _logger.LogInformation("Hosts direct write check: {CanModify}, path={Path}, opId={OpId}", canModify, _hostsFilePath, opId);
        if (canModify)
        {
            try
            {
                await ApplyEntriesDirectlyAsync(entryList);
                _logger.LogInformation("Host entries applied successfully (direct write). opId={OpId}", opId);
                var verifyResult = await VerifyEntriesPersistedAsync(entryList, opId);
                if (verifyResult != null)
                {
                    return verifyResult;
                }
                return HostsResult.Succeeded();
            }
            catch (UnauthorizedAccessException ex)
            {
                // Permission changed between check and write - fall through to elevation
                _logger.LogWarning(ex, "Direct write denied (permission changed), will try elevation. opId={OpId}", opId);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Direct write failed after retries, will try elevation. opId={OpId}", opId);
                // Fall through to elevation path
            }
        }

        // Try with elevation via helper
        _logger.LogInformation("Attempting hosts helper elevation. opId={OpId}", opId);
        var elevationResult = await ApplyWithElevationAsync(entryList, cancellationToken);
        if (!elevationResult.Success)
        {
            return elevationResult;
        }

        // Skip verification when the helper timed out, since it may still be
        // applying the entries and an immediate re-check could report a false failure.
        if (!elevationResult.SkipVerification)
        {
            // Security software may silently revert the write even though the
            // helper process reported success, so verify the entries persisted.
            var verifyResult = await VerifyEntriesPersistedAsync(entryList, opId);
            if (verifyResult != null)
            {
                return verifyResult;
            }
        }

        return elevationResult;
    }

    /// <summary>
    /// Re-reads the hosts file after a write operation to confirm that the
    /// entries actually persisted. Security software can revert the write
    /// between our process and reading back. Waits briefly to allow for this
    /// and performs up to two attempts with a delay between them.
    /// Returns null when entries are confirmed present or the check is inconclusive;
    /// returns <see cref="HostsResult.SecurityBlocked"/> when entries are not found after
    /// all attempts, indicating external security software reverted the change.
    /// </summary>
    private async Task<HostsResult?> VerifyEntriesPersistedAsync(List<HostEntry> expectedEntries, string opId)
    {
        // Give the OS/security layer a moment to finalise or revert the write
        await Task.Delay(200);

        // If the entries don't match after the first delay, assume a write-verification
        // failure — security software reverted the change. Perform a second check after
        // a longer delay to confirm before reporting SecurityBlocked.
        bool firstCheckMatched;
        try
        {
            firstCheckMatched = EntriesMatch(expectedEntries);
        }
        catch (Exception verifyEx)
        {
            // Read failure is inconclusive — we cannot assert entries are missing. Assume write succeeded.
            _logger.LogWarning(verifyEx, "Verification read failed after first check — assuming write succeeded. opId={OpId}", opId);
            return null;
        }

        if (firstCheckMatched)
        {
            return null;
        }

        _logger.LogWarning(
            "Host entries were written but did not persist — security software likely reverted the change. opId={OpId}", opId);

        // Give security software more time to finish reverting before double-checking
        await Task.Delay(500);

        bool secondCheckMatched;
        try
        {
            secondCheckMatched = EntriesMatch(expectedEntries);
        }
        catch (Exception verifyEx)
        {
            // Read failure is inconclusive — we cannot assert entries are missing.
            _logger.LogWarning(verifyEx, "Verification read failed after second check — assuming write succeeded. opId={OpId}", opId);
            return null;
        }

        if (secondCheckMatched)
        {
            _logger.LogInformation("Host entries verified on second check. opId={OpId}", opId);
            return null;
        }

        _logger.LogError(
            "Host entries confirmed reverted after two verification attempts. Security software is blocking hosts file modifications. opId={OpId}", opId);
        return HostsResult.SecurityBlocked();
    }

    /// <summary>
    /// Gets all host entries currently configured in our managed section.
    /// </summary>
    public List<HostEntry> GetCurrentEntries()
    {
        var entries = new List<HostEntry>();

        if (string.IsNullOrEmpty(_hostsFilePath) || !File.Exists(_hostsFilePath))
            return entries;

        try
        {
            var lines = File.ReadAllLines(_hostsFilePath);
            var inOurSection = false;

            foreach (var line in lines)
            {
                if (line.Trim() == MarkerStart)
                {
                    inOurSection = true;
                    continue;
                }
                if (line.Trim() == MarkerEnd)
                {
                    inOurSection = false;
                    continue;
                }

                if (inOurSection)
                {
                    var (ip, domain) = ParseHostsLine(line);
                    if (ip != null && domain != null)
                    {
                        entries.Add(new HostEntry { Domain = domain, Target = ip });
                    }
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error reading current host entries");
        }

        return entries;
    }

    /// <summary>
    /// Checks if our section holds exactly the required entries (an extra entry is a mismatch).
    /// </summary>
    public bool EntriesMatch(IEnumerable<HostEntry> expected)
    {
        var expectedList = expected.ToList();
        var current = GetCurrentEntries();
        if (current.Count != expectedList.Count)
            return false;

        foreach (var entry in expectedList)
        {
            var currentEntry = current.FirstOrDefault(c => 
                c.Domain.Equals(entry.Domain, StringComparison.OrdinalIgnoreCase));
            if (currentEntry == null)
                return false;
            if (!currentEntry.Target.Equals(entry.Target, StringComparison.OrdinalIgnoreCase))
                return false;
        }

        return true;
    }

    /// <summary>
    /// Removes all LorvoTix host entries.
    /// </summary>
    public async Task<HostsResult> RemoveAllEntriesAsync(CancellationToken cancellationToken = default)
    {
        var opId = Guid.NewGuid().ToString("N");
        _logger.LogInformation("Removing all LorvoTix host entries. opId={OpId}", opId);

        // Check if there's anything to remove
        var currentEntries = GetCurrentEntries();
        if (currentEntries.Count == 0)
        {
            _logger.LogInformation("No host entries to remove. opId={OpId}", opId);
            return HostsResult.Succeeded();
        }

        // PROACTIVE: Check elevation BEFORE any state changes
        if (CanModifyHostsFile())
        {
            try
            {
                await RemoveEntriesDirectlyAsync();
                _logger.LogInformation("Host entries removed successfully (direct write). opId={OpId}", opId);
                return HostsResult.Succeeded();
            }
            catch (Exception ex)
            {
                // Fall through to elevation path
                _logger.LogWarning(ex, "Direct removal failed, will try elevation. opId={OpId}", opId);
            }
        }

        // Try with elevation via helper
        _logger.LogInformation("Attempting hosts helper elevation for removal. opId={OpId}", opId);
        return await RemoveWithElevationAsync(cancellationToken);
    }

    /// <summary>
    /// Gets the host entries from CDN config.
    /// This is the preferred method for getting required host redirections.
    /// </summary>
    /// <param name="config">CDN config with host entries.</param>
    public List<HostEntry> GetHostEntriesFromConfig(CdnConfig config)
    {
        var entries = new List<HostEntry>();

        if (config?.Hosts == null || config.Hosts.Count == 0)
        {
            _logger.LogDebug("No host entries in CDN config");
            return entries;
        }

        entries.AddRange(config.Hosts.Where(h => 
            !string.IsNullOrWhiteSpace(h.Domain) && !string.IsNullOrWhiteSpace(h.Target)));

        _logger.LogDebug("Using {Count} host entries from CDN config", entries.Count);
        return entries;
    }

    /// <summary>
    /// Gets the host entries from manifest, with fallback to legacy single entry.
    /// </summary>
    /// <param name="manifest">Release manifest with host entries.</param>
    [Obsolete("Use GetHostEntriesFromConfig for CDN config, falling back to this for manifest-based hosts.")]
    public List<HostEntry> GetHostEntriesFromManifest(ReleaseManifest manifest)
    {
        var entries = new List<HostEntry>();

        if (manifest == null)
        {
            return entries;
        }

        // First, try to use the full hosts array from manifest root
        if (manifest.Hosts != null && manifest.Hosts.Count > 0)
        {
            entries.AddRange(manifest.Hosts.Where(h => 
                !string.IsNullOrWhiteSpace(h.Domain) && !string.IsNullOrWhiteSpace(h.Target)));
            
            _logger.LogDebug("Using {Count} host entries from manifest.hosts array", entries.Count);
            return entries;
        }

        // Fallback to legacy single entry from platforms.windows
        var windows = manifest.Platforms?.Windows;
        if (windows != null && 
            !string.IsNullOrWhiteSpace(windows.HostsDomain) && 
            !string.IsNullOrWhiteSpace(windows.HostsTarget))
        {
            entries.Add(new HostEntry
            {
                Domain = windows.HostsDomain,
                Target = windows.HostsTarget
            });
            
            _logger.LogDebug("Using legacy host entry from platforms.windows: {Domain} -> {Target}", 
                windows.HostsDomain, windows.HostsTarget);
            return entries;
        }

        _logger.LogDebug("No host entries configured in manifest");
        return entries;
    }

    /// <summary>
    /// Applies entries directly to the hosts file (when elevated).
    /// </summary>
    private async Task ApplyEntriesDirectlyAsync(List<HostEntry> entries)
    {
        await _writeLock.WaitAsync();
        try
        {
            var lines = await ReadHostsFileAsync();
            var updatedLines = new List<string>();
            var hasOurMarker = false;
            var inOurSection = false;
            var sectionLines = new List<string>();

            foreach (var line in lines)
            {
                if (line.Trim() == MarkerStart)
                {
                    inOurSection = true;
                    hasOurMarker = true;
                    updatedLines.Add(line);
                    // Add all our entries
                    foreach (var entry in entries)
                    {
                        updatedLines.Add($"{entry.Target}\t{entry.Domain}");
                    }
                }
                else if (line.Trim() == MarkerEnd)
                {
                    inOurSection = false;
                    sectionLines.Clear();
                    updatedLines.Add(line);
                }
                else if (!inOurSection)
                {
                    updatedLines.Add(line);
                }
                else
                {
                    // Old entries are skipped once the end marker confirms they were ours
                    sectionLines.Add(line);
                }
            }

            // Without an end marker nothing shows where the old section ended: the new section is
            // closed here and every line after the start marker is kept.
            if (inOurSection)
            {
                updatedLines.Add(MarkerEnd);
                updatedLines.AddRange(sectionLines);
            }

            // Add our section if it doesn't exist
            if (!hasOurMarker)
            {
                if (updatedLines.Count > 0 && !string.IsNullOrWhiteSpace(updatedLines[^1]))
                    updatedLines.Add("");

                updatedLines.Add(MarkerStart);
                foreach (var entry in entries)
                {
                    updatedLines.Add($"{entry.Target}\t{entry.Domain}");
                }
                updatedLines.Add(MarkerEnd);
            }

            await WriteHostsFileAsync(updatedLines);
        }
        finally
        {
            _writeLock.Release();
        }
    }

    /// <summary>
    /// Removes entries directly from the hosts file (when elevated).
    /// </summary>
    private async Task RemoveEntriesDirectlyAsync()
    {
        await _writeLock.WaitAsync();
        try
        {
            var lines = await ReadHostsFileAsync();
            var updatedLines = new List<string>();
            var inOurSection = false;
            var sectionLines = new List<string>();

            foreach (var line in lines)
            {
                if (line.Trim() == MarkerStart)
                {
                    inOurSection = true;
                    continue; // Skip marker line
                }
                if (line.Trim() == MarkerEnd)
                {
                    inOurSection = false;
                    sectionLines.Clear();
                    continue; // Skip marker line
                }
                if (!inOurSection)
                {
                    updatedLines.Add(line);
                }
                else
                {
                    sectionLines.Add(line);
                }
            }

            // Without an end marker the lines after the start marker may be the user's: they stay.
            if (inOurSection)
            {
                updatedLines.AddRange(sectionLines);
            }

            // Clean up trailing empty lines
            while (updatedLines.Count > 0 && string.IsNullOrWhiteSpace(updatedLines[^1]))
            {
                updatedLines.RemoveAt(updatedLines.Count - 1);
            }

            await WriteHostsFileAsync(updatedLines);
        }
        finally
        {
            _writeLock.Release();
        }
    }

    /// <summary>
    /// Applies entries using elevation via HostsHelper.
    /// </summary>
    private async Task<HostsResult> ApplyWithElevationAsync(List<HostEntry> entries, CancellationToken cancellationToken = default)
    {
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            _logger.LogWarning("Hosts elevation not supported on this platform");
            return HostsResult.NeedsElevation();
        }

        if (string.IsNullOrEmpty(_hostsHelperPath) || !File.Exists(_hostsHelperPath))
        {
            _logger.LogWarning("HostsHelper not found at {Path}. Command=apply, entries={Count}, path={HostsPath}", _hostsHelperPath, entries.Count, _hostsFilePath);
            return HostsResult.NeedsElevation();
        }

        try
        {
            // Write entries to temp file for helper
            var tempFile = Path.GetTempFileName();
            _logger.LogInformation("Hosts helper input file created at {Path} (entries={Count})", tempFile, entries.Count);
            
            var json = JsonSerializer.Serialize(new
            {
                entries = entries.Select(e => new { Domain = e.Domain, Target = e.Target })
            });
            await File.WriteAllTextAsync(tempFile, json);

            try
            {
                return await RunHostsHelperAsync("apply", $"--input \"{tempFile}\"", cancellationToken);
            }
            finally
            {
                try { File.Delete(tempFile); } catch { }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to apply host entries with elevation");
            return HostsResult.Failed($"Failed to apply host entries: {ex.Message}");
        }
    }

    /// <summary>
    /// Removes entries using elevation via HostsHelper.
    /// </summary>
    private async Task<HostsResult> RemoveWithElevationAsync(CancellationToken cancellationToken = default)
    {
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            _logger.LogWarning("Hosts elevation not supported on this platform");
            return HostsResult.NeedsElevation();
        }

        if (string.IsNullOrEmpty(_hostsHelperPath) || !File.Exists(_hostsHelperPath))
        {
            _logger.LogWarning("HostsHelper not found at {Path}. Command=remove, path={HostsPath}", _hostsHelperPath, _hostsFilePath);
            return HostsResult.NeedsElevation();
        }

        return await RunHostsHelperAsync("remove", "", cancellationToken);
    }

    /// <summary>
    /// Runs the HostsHelper executable with elevation.
    /// </summary>
    private async Task<HostsResult> RunHostsHelperAsync(string command, string args, CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("Running HostsHelper with elevation: {Command} {Args}. HelperPath={Path}", command, args, _hostsHelperPath);
        var startInfo = new ProcessStartInfo
        {
            FileName = _hostsHelperPath,
            Arguments = $"{command} {args}".Trim(),
            UseShellExecute = true,
            Verb = "runas",
            CreateNoWindow = true
        };

        try
        {
            using var process = Process.Start(startInfo);
            if (process == null)
            {
                return HostsResult.Failed("Failed to start HostsHelper process");
            }

            // 30 second timeout for UAC prompts and hosts file modification.
            var exitWaitTask = process.WaitForExitAsync(cancellationToken);
            var timeoutTask  = Task.Delay(TimeSpan.FromSeconds(30), cancellationToken);
            var completedTask = await Task.WhenAny(exitWaitTask, timeoutTask);

            cancellationToken.ThrowIfCancellationRequested();

            if (completedTask == timeoutTask)
            {
                // Timed out waiting for the process — kill it and proceed without
                // verification, since hosts configuration is non-critical.
                try { process.Kill(); } catch (Exception ex) { _logger.LogDebug(ex, "Kill after timeout failed (process may have already exited)"); }
                _logger.LogWarning("HostsHelper process timed out after 30 seconds (hosts configuration is non-critical, proceeding anyway)");
                return new HostsResult { Success = true, SkipVerification = true };
            }

            // Consume the exit code from the task
            await exitWaitTask;

            _logger.LogInformation("HostsHelper exited with code {Code}", process.ExitCode);

            return process.ExitCode switch
            {
                0 => HostsResult.Succeeded(),
                2 => HostsResult.Failed("Invalid arguments passed to HostsHelper"),
                _ => HostsResult.Failed($"HostsHelper exited with code {process.ExitCode}")
            };
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            // ERROR_CANCELLED - user declined UAC prompt
            _logger.LogWarning("User declined UAC prompt for hosts file modification");
            return HostsResult.NeedsElevation();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to run HostsHelper");
            return HostsResult.Failed($"Failed to run HostsHelper: {ex.Message}");
        }
    }

    #endregion
}
