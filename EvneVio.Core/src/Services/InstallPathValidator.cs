/*
 * Decides whether a folder may receive the game install and, if not, returns a localisation key,
 * an English message and sometimes a better path. Validate normalises the input once and then runs
 * checks whose sequence decides which result wins. The checks are: empty input, drive root, the
 * suggest-subfolder folders, the hard-blocked system folders, download and cloud folders, a ".."
 * in the raw input, and finally whether the path already ends in the app subfolder. Both
 * special-folder tables are resolved through Environment.GetFolderPath on every call, and
 * IsProtectedPath reuses them to give a plain yes or no. All comparisons ignore case after
 * trailing separators are trimmed.
 */
using Microsoft.Extensions.Logging;

namespace EvneVio.Core.Services;

/// <summary>
/// Validates installation paths to prevent installing in protected system locations
/// and to suggest appropriate subfolders when installing directly to user folders.
/// </summary>
public class InstallPathValidator : IInstallPathValidator
{
    private readonly ILogger<InstallPathValidator> _logger;

    // Folders where installing directly is discouraged and a subfolder is suggested
    private static readonly Environment.SpecialFolder[] SuggestSubfolderFor =
    {
        Environment.SpecialFolder.MyDocuments,
        Environment.SpecialFolder.Desktop,
        Environment.SpecialFolder.MyMusic,
        Environment.SpecialFolder.MyPictures,
        Environment.SpecialFolder.MyVideos,
        Environment.SpecialFolder.MyDocuments,
        Environment.SpecialFolder.Favorites,
        Environment.SpecialFolder.CommonDocuments,
        Environment.SpecialFolder.CommonMusic,
        Environment.SpecialFolder.CommonPictures,
        Environment.SpecialFolder.CommonVideos,
        Environment.SpecialFolder.CommonDesktopDirectory,
        Environment.SpecialFolder.ProgramFiles,
        Environment.SpecialFolder.ProgramFilesX86,
        Environment.SpecialFolder.CommonProgramFiles,
        Environment.SpecialFolder.CommonProgramFilesX86
    };

    // Hard-blocked paths (system folders)
    private static readonly Environment.SpecialFolder[] HardBlockedFolders =
    {
        Environment.SpecialFolder.UserProfile,
        Environment.SpecialFolder.Windows,
        Environment.SpecialFolder.System,
        Environment.SpecialFolder.SystemX86,
        Environment.SpecialFolder.ApplicationData,
        Environment.SpecialFolder.CommonApplicationData,
        Environment.SpecialFolder.StartMenu,
        Environment.SpecialFolder.CommonStartMenu,
        Environment.SpecialFolder.Recent,
        Environment.SpecialFolder.SendTo,
        Environment.SpecialFolder.Templates,
        Environment.SpecialFolder.Fonts
    };

    public InstallPathValidator(ILogger<InstallPathValidator> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Validates an installation path based on expected subfolder.
    /// </summary>
    /// <param name="path">Target installation path</param>
    /// <param name="appSubfolder">Expected subfolder name (e.g., "LorvoTix")</param>
    /// <returns>Validation result with suggested path if invalid</returns>
    public InstallPathValidationResult Validate(string path, string appSubfolder)
    {
        // Null, empty and whitespace-only input stop here, before GetFullPath sees them.
        if (string.IsNullOrWhiteSpace(path))
        {
            return InstallPathValidationResult.Invalid(
                "Error.InstallPath.Empty",
                "Installation path cannot be empty.");
        }

        string normalizedPath;
        try
        {
            // Trimming trailing separators lets "D:\Games\" and "D:\Games" compare the same way
            // against folder paths that are trimmed the same way.
            normalizedPath = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }
        catch (Exception ex)
        {
            // Any exception from GetFullPath, such as one for an unsupported format, becomes an
            // InvalidFormat result instead of propagating.
            _logger.LogWarning(ex, "Invalid path format: {Path}", path);
            return InstallPathValidationResult.Invalid(
                "Error.InstallPath.InvalidFormat",
                "The specified path is not valid.");
        }

        // Check if it's a drive root (e.g., C:\, D:\) - BLOCK
        var pathRoot = Path.GetPathRoot(normalizedPath);
        // For "C:\" the normalised path is "C:" and the root "C:\" trims to "C:", so the two
        // match. "C:\Games" has the same root but differs from it, so validation continues.
        if (!string.IsNullOrEmpty(pathRoot) &&
            normalizedPath.Equals(pathRoot.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                StringComparison.OrdinalIgnoreCase))
        {
            _logger.LogWarning("Blocked drive root path: {Path}", path);
            return InstallPathValidationResult.Invalid(
                "Error.InstallPath.DriveRoot",
                "Cannot install to the root of a drive. Please select or create a subfolder.");
        }

        // Check if it's a user folder (suggest subfolder) - Allow but suggest
        foreach (var specialFolder in SuggestSubfolderFor)
        {
            string folderPath;
            try
            {
                // A folder with no mapping on this system gives an empty string and is skipped,
                // and an exception from the lookup skips that folder too.
                folderPath = Environment.GetFolderPath(specialFolder);
                if (string.IsNullOrEmpty(folderPath)) continue;

                folderPath = folderPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            }
            catch
            {
                continue; // Folder not available on this system
            }

            // Check if path is exactly the special folder (not a subfolder)
            if (normalizedPath.Equals(folderPath, StringComparison.OrdinalIgnoreCase))
            {
                // Path is exactly a special folder - suggest a subfolder
                var suggestedPath = Path.Combine(folderPath, appSubfolder);
                // ProgramFiles is in this table, so choosing "C:\Program Files" itself yields the
                // suggestion "C:\Program Files\LorvoTix" rather than a block.
                _logger.LogInformation("Suggesting subfolder for {Path}: {Suggested}", path, suggestedPath);

                return InstallPathValidationResult.InvalidWithSuggestion(
                    "Error.InstallPath.SuggestSubfolder",
                    $"Installing directly to {GetFriendlyFolderName(specialFolder)} is not recommended. Use a subfolder instead.",
                    suggestedPath);
            }

            // Check if path contains a protected folder (but isn't exactly it)
            // e.g., C:\Users\Name\Documents\Games is allowed (it's a subfolder)
            // e.g., C:\Users\Name is NOT allowed (contains Documents)
            if (folderPath.StartsWith(normalizedPath + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                // Path contains a protected folder - this is outside the allowed subfolder
                _logger.LogWarning("Blocked path containing protected folder: {Path} contains {SpecialFolder}", path, specialFolder);

                // The separator appended to normalizedPath stops siblings from matching:
                // "C:\Users\Na\" is not a prefix of "C:\Users\Name\Documents". This loop runs
                // before the hard-blocked one, so "C:\Users\Name" is reported as containing
                // Documents rather than as the user profile. A path inside a listed folder matches
                // neither test and moves on.
                return InstallPathValidationResult.Invalid(
                    "Error.InstallPath.ContainsProtectedFolder",
                    $"Cannot install here because it contains {GetFriendlyFolderName(specialFolder)}. Please select a different location.");
            }
        }

        // Check hard-blocked system folders
        foreach (var specialFolder in HardBlockedFolders)
        {
            string folderPath;
            try
            {
                folderPath = Environment.GetFolderPath(specialFolder);
                if (string.IsNullOrEmpty(folderPath)) continue;

                folderPath = folderPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            }
            catch
            {
                continue;
            }

            if (normalizedPath.Equals(folderPath, StringComparison.OrdinalIgnoreCase))
            {
                // An exact match with a system folder, such as the Windows folder itself, is
                // refused outright with no suggestion.
                _logger.LogWarning("Blocked system folder: {Path} (matches {SpecialFolder})", path, specialFolder);

                return InstallPathValidationResult.Invalid(
                    "Error.InstallPath.ProtectedFolder",
                    $"Cannot install to {GetFriendlyFolderName(specialFolder)}. Please select a different location.");
            }

            // Check if path contains a hard-blocked system folder
            if (folderPath.StartsWith(normalizedPath + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                // For example, "C:\Users\Name\AppData" passes every earlier test, but the
                // ApplicationData path under it starts with "C:\Users\Name\AppData\", so it is
                // refused as containing "AppData".
                _logger.LogWarning("Blocked path containing system folder: {Path} contains {SpecialFolder}", path, specialFolder);

                return InstallPathValidationResult.Invalid(
                    "Error.InstallPath.ContainsProtectedFolder",
                    $"Cannot install here because it contains {GetFriendlyFolderName(specialFolder)}. Please select a different location.");
            }
        }

        // Check for downloads and cloud sync folders (OneDrive, Dropbox, Google Drive) - BLOCK
        var cloudSyncPatterns = new[] { @"\Downloads", @"\OneDrive", @"\Dropbox", @"\Google Drive", @"\iCloud", @"\Box" };
        // A pattern counts when it is the last segment or is followed by a separator. So
        // "D:\Downloads" and "D:\Downloads\Games" match, while "D:\DownloadsOld" does not.
        foreach (var pattern in cloudSyncPatterns)
        {
            if (normalizedPath.EndsWith(pattern, StringComparison.OrdinalIgnoreCase) ||
                normalizedPath.Contains(pattern + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                // Only block if there's no indication it's a LorvoTix folder within
                if (!normalizedPath.Contains("LorvoTix", StringComparison.OrdinalIgnoreCase))
                {
                    // This line is reached only when the text "LorvoTix" appears nowhere in the
                    // path. That literal does not depend on appSubfolder, so
                    // "D:\Downloads\LorvoTix" passes. The name shown is the pattern without its
                    // backslash, such as "Google Drive".
                    var cloudService = pattern.TrimStart('\\');
                    _logger.LogWarning("Blocked sync/cloud folder: {Path} (matches pattern {Pattern})",
                        path, pattern);

                    return InstallPathValidationResult.Invalid(
                        "Error.InstallPath.CloudSyncFolder",
                        $"Installing to {cloudService} is not recommended as it may cause sync conflicts. Please select a different location.");
                }
            }
        }

        // Check for directory traversal attempts
        if (path.Contains(".."))
        {
            // The raw input is tested because GetFullPath has already folded ".." segments out of
            // normalizedPath. Any two dots in a row reject the path, even inside a name such as
            // "a..b". Earlier checks run first, so "C:\Windows\.." normalises to "C:" and is
            // reported as a drive root.
            _logger.LogWarning("Blocked path with traversal: {Path}", path);

            return InstallPathValidationResult.Invalid(
                "Error.InstallPath.PathTraversal",
                "The path contains invalid characters.");
        }

        // Suggest the app subfolder unless the path already ends with it
        // (e.g., user typed C:\Users\Name\Documents\LorvoTix directly)
        if (!normalizedPath.EndsWith(Path.DirectorySeparatorChar + appSubfolder, StringComparison.OrdinalIgnoreCase))
        {
            // For example, "D:\Games" gives "D:\Games\LorvoTix" with IsValid false. Because the
            // test includes the separator, "D:\MyLorvoTix" does not count as ending with the
            // subfolder. The message names LorvoTix whatever appSubfolder is.
            var suggestedPath = Path.Combine(normalizedPath, appSubfolder);
            _logger.LogInformation("Suggesting subfolder for cleaner install: {Path} -> {Suggested}", path, suggestedPath);

            return InstallPathValidationResult.InvalidWithSuggestion(
                "Error.InstallPath.SuggestSubfolder",
                "A 'LorvoTix' subfolder will be created for the installation.",
                suggestedPath);
        }

        // This is the only route to a Valid result, so an accepted path always ends with the
        // separator followed by appSubfolder.
        _logger.LogDebug("Path validation passed: {Path}", path);
        return InstallPathValidationResult.Valid();
    }

    /// <summary>
    /// Checks if a path is a protected system folder that shouldn't be used for installation.
    /// </summary>
    public bool IsProtectedPath(string path)
    {
        // Empty input and GetFullPath failures count as protected instead of throwing.
        if (string.IsNullOrWhiteSpace(path))
            return true;

        string normalizedPath;
        try
        {
            normalizedPath = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }
        catch
        {
            return true;
        }

        // Check drive root
        var pathRoot = Path.GetPathRoot(normalizedPath);
        // This uses the same drive-root rule as Validate, so "C:\" normalises to "C:" and returns
        // true.
        if (!string.IsNullOrEmpty(pathRoot) &&
            normalizedPath.Equals(pathRoot.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Check hard-blocked folders
        foreach (var specialFolder in HardBlockedFolders)
        {
            // An exception while resolving or comparing one folder is swallowed, and the next
            // folder is checked.
            try
            {
                var folderPath = Environment.GetFolderPath(specialFolder);
                if (string.IsNullOrEmpty(folderPath)) continue;

                folderPath = folderPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

                // An exact match or an ancestor of a listed folder returns true; a path inside a
                // listed folder does not.
                if (normalizedPath.Equals(folderPath, StringComparison.OrdinalIgnoreCase))
                    return true;

                if (folderPath.StartsWith(normalizedPath + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            catch
            {
                // Ignore if folder path is inaccessible
            }
        }

        // Check suggest-subfolder folders
        foreach (var specialFolder in SuggestSubfolderFor)
        {
            // Folders here are only discouraged by Validate but count as protected here, so
            // "C:\Program Files" returns true while "C:\Program Files\Game" returns false.
            try
            {
                var folderPath = Environment.GetFolderPath(specialFolder);
                if (string.IsNullOrEmpty(folderPath)) continue;

                folderPath = folderPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

                if (normalizedPath.Equals(folderPath, StringComparison.OrdinalIgnoreCase))
                    return true;

                if (folderPath.StartsWith(normalizedPath + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            catch
            {
                // Ignore if folder path is inaccessible
            }
        }

        // Cloud and download folders, "..", and the app-subfolder rule play no part here, so
        // "D:\Downloads" returns false although Validate refuses it.
        return false;
    }

    /// <summary>
    /// Folders missing from the switch, such as Fonts, StartMenu or CommonMusic, fall back to "a
    /// protected system folder". The name only appears inside the English ErrorMessage, never in
    /// ErrorKey.
    /// </summary>
    private static string GetFriendlyFolderName(Environment.SpecialFolder folder)
    {
        return folder switch
        {
            Environment.SpecialFolder.MyDocuments => "Documents",
            Environment.SpecialFolder.Desktop => "Desktop",
            Environment.SpecialFolder.MyMusic => "Music",
            Environment.SpecialFolder.MyPictures => "Pictures",
            Environment.SpecialFolder.MyVideos => "Videos",
            Environment.SpecialFolder.UserProfile => "your user profile folder",
            Environment.SpecialFolder.Windows => "the Windows folder",
            Environment.SpecialFolder.System or Environment.SpecialFolder.SystemX86 => "a system folder",
            Environment.SpecialFolder.ProgramFiles or Environment.SpecialFolder.ProgramFilesX86 => "Program Files",
            Environment.SpecialFolder.Favorites => "Favorites",
            Environment.SpecialFolder.ApplicationData => "AppData",
            Environment.SpecialFolder.CommonApplicationData => "ProgramData",
            Environment.SpecialFolder.CommonDocuments => "Public Documents",
            Environment.SpecialFolder.CommonDesktopDirectory => "Public Desktop",
            _ => "a protected system folder"
        };
    }
}
