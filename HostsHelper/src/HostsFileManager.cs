using System.Text;
using System.Text.RegularExpressions;

namespace EvneVio.HostsHelper;

/// <summary>
/// Represents a host entry to be added to the hosts file.
/// </summary>
public class HostEntry
{
    public string Domain { get; set; } = string.Empty;
    public string Target { get; set; } = string.Empty;
}

/// <summary>
/// Input format for the helper program.
/// </summary>
public class HostsInput
{
    public List<HostEntry> Entries { get; set; } = new();
}

/// <summary>
/// Manages hosts file operations with safety features.
/// </summary>
public static class HostsFileManager
{
    private static readonly string HostsFilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.System),
        "drivers", "etc", "hosts");

    private static readonly string HostsDirectory = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.System),
        "drivers", "etc");

    private static readonly string BackupFilePath = Path.Combine(HostsDirectory, "hosts.lorvotix.bak");

    private const string MarkerStart = "# LorvoTix Launcher - DO NOT EDIT BELOW";
    private const string MarkerEnd = "# LorvoTix Launcher - DO NOT EDIT ABOVE";

    // Domain validation regex: allows letters, numbers, hyphens, and dots
    // First label cannot start or end with hyphen, each label 1-63 chars
    private static readonly Regex DomainRegex = new(
        @"^(?!-)[A-Za-z0-9-]{1,63}(?<!-)(\.[A-Za-z0-9-]{1,63})*$",
        RegexOptions.Compiled);

    // Retry configuration for Windows file locking issues (AV/EDR/shell handlers).
    private const int WriteRetryCount = 5;
    private const int WriteRetryBaseDelayMs = 150;

    /// <summary>
    /// Applies host entries to the hosts file.
    /// Uses atomic write (temp file + move) for safety.
    /// </summary>
    public static void ApplyEntries(IEnumerable<HostEntry> entries)
    {
        var entryList = entries.ToList();

        // Validate all entries first
        var validationErrors = ValidateEntries(entryList);
        if (validationErrors.Count > 0)
        {
            throw new ArgumentException($"Invalid host entries: {string.Join("; ", validationErrors)}");
        }

        // Read current hosts file
        var currentLines = ReadHostsFile();
        var newLines = new List<string>();
        var foundExistingSection = false;
        var insideOurSection = false;
        var sectionLines = new List<string>();

        foreach (var line in currentLines)
        {
            if (line.Trim() == MarkerStart)
            {
                insideOurSection = true;
                foundExistingSection = true;
                newLines.Add(line);

                // Write new entries
                foreach (var entry in entryList)
                {
                    if (!string.IsNullOrWhiteSpace(entry.Domain) && !string.IsNullOrWhiteSpace(entry.Target))
                    {
                        newLines.Add($"{entry.Target}\t{entry.Domain}");
                    }
                }
                continue;
            }

            if (line.Trim() == MarkerEnd)
            {
                insideOurSection = false;
                sectionLines.Clear();
                newLines.Add(line);
                continue;
            }

            if (!insideOurSection)
            {
                newLines.Add(line);
            }
            else
            {
                sectionLines.Add(line);
            }
        }

        // Without an end marker nothing shows where the old section ended: the new section is
        // closed here and every line after the start marker is kept.
        if (insideOurSection)
        {
            newLines.Add(MarkerEnd);
            newLines.AddRange(sectionLines);
        }

        // If no existing section found, add one at the end
        if (!foundExistingSection)
        {
            if (newLines.Count > 0 && !string.IsNullOrWhiteSpace(newLines[^1]))
            {
                newLines.Add("");
            }
            newLines.Add(MarkerStart);
            foreach (var entry in entryList)
            {
                if (!string.IsNullOrWhiteSpace(entry.Domain) && !string.IsNullOrWhiteSpace(entry.Target))
                {
                    newLines.Add($"{entry.Target}\t{entry.Domain}");
                }
            }
            newLines.Add(MarkerEnd);
        }

        // Write atomically
        WriteHostsFileAtomic(newLines);
    }

    /// <summary>
    /// Validates host entries.
    /// </summary>
    public static List<string> ValidateEntries(IEnumerable<HostEntry> entries)
    {
        var errors = new List<string>();

        foreach (var entry in entries)
        {
            if (string.IsNullOrWhiteSpace(entry.Domain))
            {
                errors.Add("Domain cannot be empty");
                continue;
            }

            if (string.IsNullOrWhiteSpace(entry.Target))
            {
                errors.Add($"Target IP for '{entry.Domain}' cannot be empty");
                continue;
            }

            // Validate IP address
            if (!System.Net.IPAddress.TryParse(entry.Target, out _))
            {
                errors.Add($"Invalid IP address '{entry.Target}' for domain '{entry.Domain}'");
            }

            // Validate domain format (basic check)
            if (!entry.Domain.Equals("localhost", StringComparison.OrdinalIgnoreCase) && !DomainRegex.IsMatch(entry.Domain))
            {
                errors.Add($"Invalid domain format '{entry.Domain}'");
            }
        }

        return errors;
    }

    /// <summary>
    /// Removes all LorvoTix entries from the hosts file.
    /// </summary>
    public static void RemoveAllEntries()
    {
        var currentLines = ReadHostsFile();
        var newLines = new List<string>();
        var insideOurSection = false;
        var sectionStartIndex = -1;
        var sectionEndIndex = -1;
        var sectionLines = new List<string>();

        for (var i = 0; i < currentLines.Count; i++)
        {
            var line = currentLines[i].Trim();
            if (line == MarkerStart)
            {
                sectionStartIndex = newLines.Count;
                insideOurSection = true;
            }
            else if (line == MarkerEnd)
            {
                sectionEndIndex = i;
                insideOurSection = false;
                sectionLines.Clear();
            }
            else if (!insideOurSection)
            {
                newLines.Add(currentLines[i]);
            }
            else
            {
                sectionLines.Add(currentLines[i]);
            }
        }

        // Without an end marker the lines after the start marker may be the user's: they stay.
        if (insideOurSection)
        {
            newLines.AddRange(sectionLines);
        }

        // Remove trailing empty lines left behind by our section
        if (sectionStartIndex >= 0 && sectionEndIndex >= 0)
        {
            while (newLines.Count > 0 && string.IsNullOrWhiteSpace(newLines[^1]))
            {
                newLines.RemoveAt(newLines.Count - 1);
            }
        }

        WriteHostsFileAtomic(newLines);
    }

    /// <summary>
    /// Verifies that the current hosts file contains the expected entries.
    /// </summary>
    public static bool VerifyEntries(IEnumerable<HostEntry> expectedEntries)
    {
        var expected = expectedEntries.ToList();
        var current = GetCurrentEntries();

        if (expected.Count != current.Count)
        {
            return false;
        }

        foreach (var entry in expected)
        {
            var found = current.FirstOrDefault(e =>
                e.Domain.Equals(entry.Domain, StringComparison.OrdinalIgnoreCase));

            if (found == null)
            {
                return false;
            }

            if (!found.Target.Equals(entry.Target, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Gets current LorvoTix entries from the hosts file.
    /// </summary>
    public static List<HostEntry> GetCurrentEntries()
    {
        var entries = new List<HostEntry>();
        var lines = ReadHostsFile();
        var insideOurSection = false;

        foreach (var line in lines)
        {
            if (line.Trim() == MarkerStart)
            {
                insideOurSection = true;
                continue;
            }
            if (line.Trim() == MarkerEnd)
            {
                insideOurSection = false;
                continue;
            }

            if (insideOurSection)
            {
                var parts = ParseHostsLine(line);
                if (parts.target != null && parts.domain != null)
                {
                    entries.Add(new HostEntry { Domain = parts.domain, Target = parts.target });
                }
            }
        }

        return entries;
    }

    private static List<string> ReadHostsFile()
    {
        if (!File.Exists(HostsFilePath))
        {
            return new List<string>();
        }

        var content = File.ReadAllText(HostsFilePath);
        return content.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None).ToList();
    }

    private static void WriteHostsFileAtomic(List<string> lines)
    {
        var content = string.Join("\r\n", lines);
        var cleared = TryClearReadOnlyIfPresent();

        // Use shorter temp filename to reduce Windows 260 char path limit issues
        var tempFilePath = Path.Combine(HostsDirectory, $"hosts.tmp.{Guid.NewGuid():N}");
        var backupCreated = false;

        try
        {
            // Create backup first if original exists
            if (File.Exists(HostsFilePath))
            {
                CreateBackup();
                backupCreated = true;
                Console.WriteLine($"Backup created at {BackupFilePath}");
            }

            // Write to temp file with retry loop for transient IOException
            WriteTempFile(tempFilePath, content, cleared);

            // Atomically replace original with retry loop for transient IOException
            for (var attempt = 1; attempt <= WriteRetryCount; attempt++)
            {
                try
                {
                    // Best effort: some security tooling/shell handlers may mark hosts read-only.
                    if (File.Exists(HostsFilePath))
                    {
                        TryClearReadOnlyIfPresent();
                    }

                    File.Move(tempFilePath, HostsFilePath, overwrite: true);
                    Console.WriteLine("Hosts file updated successfully (atomic write).");
                    return;
                }
                catch (IOException ex) when (attempt < WriteRetryCount)
                {
                    Console.Error.WriteLine($"Atomic move attempt {attempt} failed: {ex.GetType().Name} {ex.Message}. Retrying...");
                    Thread.Sleep(WriteRetryBaseDelayMs * attempt);
                }
            }

            throw new IOException($"Failed to replace hosts file after {WriteRetryCount} attempts");
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"Hosts write failed: {ex.GetType().Name} {ex.Message}");
            TryDeleteFile(tempFilePath);

            // Restore from backup if we made one
            if (backupCreated)
            {
                try
                {
                    RestoreFromBackup();
                    Console.WriteLine("Restored hosts file from backup after failed write.");
                }
                catch (Exception restoreEx)
                {
                    Console.Error.WriteLine($"Failed to restore backup: {restoreEx.Message}");
                    Console.Error.WriteLine($"Manual restore may be needed from: {BackupFilePath}");
                }
            }

            throw;
        }
    }

    private static void WriteTempFile(string tempFilePath, string content, bool clearedReadOnly)
    {
        for (var attempt = 1; attempt <= WriteRetryCount; attempt++)
        {
            try
            {
                File.WriteAllText(tempFilePath, content, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
                return;
            }
            catch (IOException ex) when (attempt < WriteRetryCount)
            {
                Console.Error.WriteLine(
                    $"Temp file write attempt {attempt} failed: {ex.GetType().Name} {ex.Message}. {GetHostsFileDiagnostics()}, readOnlyCleared={clearedReadOnly}");
                Thread.Sleep(WriteRetryBaseDelayMs * attempt);
            }
        }

        throw new IOException($"Failed to write temp file after {WriteRetryCount} attempts");
    }

    private static void CreateBackup()
    {
        if (File.Exists(HostsFilePath))
        {
            TryDeleteFile(BackupFilePath);
            File.Copy(HostsFilePath, BackupFilePath, overwrite: true);
        }
    }

    /// <summary>
    /// Restores hosts file from backup.
    /// </summary>
    public static void RestoreFromBackup()
    {
        if (!File.Exists(BackupFilePath))
        {
            throw new FileNotFoundException("No backup file found to restore from.", BackupFilePath);
        }

        _ = TryClearReadOnlyIfPresent();
        File.Copy(BackupFilePath, HostsFilePath, overwrite: true);
        Console.WriteLine($"Hosts file restored from backup: {BackupFilePath}");
    }

    /// <summary>
    /// Checks if a backup file exists.
    /// </summary>
    public static bool BackupExists()
    {
        return File.Exists(BackupFilePath);
    }

    /// <summary>
    /// Gets the backup file path.
    /// </summary>
    public static string GetBackupPath()
    {
        return BackupFilePath;
    }

    private static void TryDeleteFile(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"Warning: Failed to delete {path}: {ex.Message}");
        }
    }

    private static bool TryClearReadOnlyIfPresent()
    {
        if (!File.Exists(HostsFilePath))
        {
            return false;
        }

        try
        {
            var attrs = File.GetAttributes(HostsFilePath);
            if ((attrs & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
            {
                var updated = attrs & ~FileAttributes.ReadOnly;
                File.SetAttributes(HostsFilePath, updated);
                Console.Error.WriteLine($"Hosts file was read-only. Cleared attribute. {GetHostsFileDiagnostics()}");
                return true;
            }
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"Failed checking or updating hosts file attributes: {ex.GetType().Name} {ex.Message}. {GetHostsFileDiagnostics()}");
            throw;
        }

        return false;
    }

    private static string GetHostsFileDiagnostics()
    {
        var exists = File.Exists(HostsFilePath);
        var attrs = "n/a";
        if (exists)
        {
            try
            {
                attrs = File.GetAttributes(HostsFilePath).ToString();
            }
            catch (Exception ex)
            {
                attrs = $"error:{ex.GetType().Name}";
            }
        }

        return $"path={HostsFilePath}, exists={exists}, attributes={attrs}";
    }

    private static (string? target, string? domain) ParseHostsLine(string line)
    {
        var trimmed = line.Trim();
        if (string.IsNullOrEmpty(trimmed) || trimmed.StartsWith('#'))
        {
            return (null, null);
        }

        // Handle various separator types: space, tab, multiple spaces/tabs
        var parts = Regex.Split(trimmed, @"\s+");
        if (parts.Length >= 2)
        {
            return (parts[0], parts[1]);
        }

        return (null, null);
    }
}
