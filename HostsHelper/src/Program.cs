/*
 * Command-line entry point that takes the first argument, lowercases it, and dispatches it to the
 * apply, remove, verify or restore handler, each of which hands the file work to HostsFileManager.
 * Apply and verify read the JSON file named after --input or -i and deserialize it into HostsInput
 * with case-insensitive property names, so lowercase "entries", "domain" and "target" bind to the
 * PascalCase properties. Exit code 0 means success or a match, 1 means failure or a mismatch, and
 * 2 means an argument problem; any exception that escapes a handler becomes 1 in Main.
 */
using System.Text.Json;
using EvneVio.HostsHelper;

/// <summary>
/// LorvoTix Hosts Helper - Elevated helper for managing hosts file entries.
///
/// Usage:
///   LorvoTixHostsHelper.exe apply --input <file.json>   Apply entries from JSON file
///   LorvoTixHostsHelper.exe remove                       Remove all LorvoTix entries
///   LorvoTixHostsHelper.exe verify --input <file.json>  Check if entries match
///   LorvoTixHostsHelper.exe restore                      Restore hosts file from backup
///
/// JSON Input Format:
/// {
///   "entries": [
///     { "domain": "example.com", "target": "1.2.3.4" },
///     { "domain": "test.com", "target": "5.6.7.8" }
///   ]
/// }
/// </summary>
class Program
{
    static int Main(string[] args)
    {
        if (args.Length == 0)
        {
            PrintUsage();
            // Running with no arguments counts as an argument error, so the code is 2, not the 0
            // that an explicit help request returns.
            return 2;
        }

        var command = args[0].ToLowerInvariant();

        try
        {
            // Because the command was lowercased above, "APPLY" or "-H" select the same branch as
            // their lowercase forms.
            return command switch
            {
                "apply" => HandleApply(args),
                "remove" => HandleRemove(),
                "verify" => HandleVerify(args),
                "restore" => HandleRestore(),
                "--help" or "-h" or "help" => PrintUsageAndReturn(0),
                _ => HandleUnknownCommand(command)
            };
        }
        catch (UnauthorizedAccessException ex)
        {
            // A write to the hosts file without elevation usually surfaces as this exception, so
            // it gets the extra administrator hint before the general handler below.
            Console.Error.WriteLine($"Access denied: {ex.Message}");
            Console.Error.WriteLine("This tool must be run with administrator privileges.");
            return 1;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"Error: {ex.Message}");
            return 1;
        }
    }

    internal static int HandleApply(string[] args)
    {
        var inputPath = ParseArg(args, "--input");
        if (inputPath == null)
        {
            Console.Error.WriteLine("Missing --input argument for apply command.");
            return 2;
        }

        if (!File.Exists(inputPath))
        {
            Console.Error.WriteLine($"Input file not found: {inputPath}");
            return 1;
        }

        var json = File.ReadAllText(inputPath);
        // Malformed JSON throws here and ends as exit code 1 in Main; a document that is just the
        // literal null deserializes to null, which the check below catches.
        var input = JsonSerializer.Deserialize<HostsInput>(json, new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true
        });

        // Apply rejects an empty entry list, unlike verify, which accepts one and then matches
        // only a managed section with no parsed entries.
        if (input?.Entries == null || input.Entries.Count == 0)
        {
            Console.Error.WriteLine("No entries found in input file.");
            return 1;
        }

        // Validate entries
        var validationErrors = HostsFileManager.ValidateEntries(input.Entries);
        // ApplyEntries validates again and throws a single-line ArgumentException; checking here
        // first prints each error on its own line and returns 1 without touching the file.
        if (validationErrors.Count > 0)
        {
            Console.Error.WriteLine("Validation failed:");
            foreach (var error in validationErrors)
            {
                Console.Error.WriteLine($"  - {error}");
            }
            return 1;
        }

        Console.WriteLine($"Applying {input.Entries.Count} host entries...");
        foreach (var entry in input.Entries)
        {
            Console.WriteLine($"  {entry.Target}\t{entry.Domain}");
        }

        // ApplyEntries replaces everything between the existing markers with these entries, or
        // appends a new marked section when none exists.
        HostsFileManager.ApplyEntries(input.Entries);

        Console.WriteLine("Host entries applied successfully.");
        return 0;
    }

    private static int HandleRemove()
    {
        Console.WriteLine("Removing all LorvoTix host entries...");
        HostsFileManager.RemoveAllEntries();
        Console.WriteLine("Host entries removed successfully.");
        return 0;
    }

    internal static int HandleVerify(string[] args)
    {
        var inputPath = ParseArg(args, "--input");
        if (inputPath == null)
        {
            Console.Error.WriteLine("Missing --input argument for verify command.");
            return 2;
        }

        if (!File.Exists(inputPath))
        {
            Console.Error.WriteLine($"Input file not found: {inputPath}");
            return 1;
        }

        var json = File.ReadAllText(inputPath);
        var input = JsonSerializer.Deserialize<HostsInput>(json, new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true
        });

        if (input?.Entries == null)
        {
            Console.Error.WriteLine("Invalid input file format.");
            return 1;
        }

        // VerifyEntries fails on any difference in entry count, then looks up each expected domain
        // case-insensitively and compares its target, so missing or extra entries both give exit
        // code 1.
        if (HostsFileManager.VerifyEntries(input.Entries))
        {
            Console.WriteLine("Host entries match expected configuration.");
            return 0;
        }
        else
        {
            Console.WriteLine("Host entries do not match expected configuration.");
            return 1;
        }
    }

    private static int HandleRestore()
    {
        // RestoreFromBackup would throw FileNotFoundException in this case; checking first lets
        // the message include the expected backup location.
        if (!HostsFileManager.BackupExists())
        {
            Console.Error.WriteLine("No backup file found to restore from.");
            Console.Error.WriteLine($"Expected backup location: {HostsFileManager.GetBackupPath()}");
            return 1;
        }

        Console.WriteLine($"Restoring hosts file from backup: {HostsFileManager.GetBackupPath()}");
        HostsFileManager.RestoreFromBackup();
        Console.WriteLine("Hosts file restored successfully.");
        return 0;
    }

    private static int HandleUnknownCommand(string command)
    {
        Console.Error.WriteLine($"Unknown command: {command}");
        PrintUsage();
        return 2;
    }

    private static int PrintUsageAndReturn(int code)
    {
        PrintUsage();
        return code;
    }

    static void PrintUsage()
    {
        Console.WriteLine(@"LorvoTixHostsHelper - Elevated helper for hosts file management

Usage:
  LorvoTixHostsHelper.exe apply --input <file.json>   Apply entries from JSON file
  LorvoTixHostsHelper.exe remove                       Remove all LorvoTix entries
  LorvoTixHostsHelper.exe verify --input <file.json>  Check if entries match
  LorvoTixHostsHelper.exe restore                      Restore hosts file from backup

JSON Input Format:
  {
    ""entries"": [
      { ""domain"": ""example.com"", ""target"": ""1.2.3.4"" }
    ]
  }

Safety Features:
  - Atomic writes: Changes are written to a temp file first, then moved
  - Automatic backup: Original hosts file is backed up before modification
  - Validation: Domain and IP formats are validated before writing
  - Auto-restore: If write fails, backup is automatically restored

Exit Codes:
  0 - Success (or match for verify)
  1 - Failure (or mismatch for verify)
  2 - Invalid arguments");
    }

    internal static string? ParseArg(string[] args, string argName)
    {
        // The loop stops one short of the end, so a flag given as the last argument has no value
        // and yields null, which the caller reports as exit code 2. "-i" is accepted as an alias
        // for whatever name is requested, and the first match wins: for ["apply", "-i", "a.json"],
        // i = 1 matches and "a.json" is returned.
        for (var i = 0; i < args.Length - 1; i++)
        {
            if (args[i].Equals(argName, StringComparison.OrdinalIgnoreCase) ||
                args[i].Equals("-i", StringComparison.OrdinalIgnoreCase))
            {
                return args[i + 1];
            }
        }
        return null;
    }
}
