/*
 * Outcome of a hosts-file change. Unlike the other result types, its properties have public
 * setters, so a result from a factory can still be changed afterwards. Each factory sets Success
 * together with at most one cause flag and a fixed English error text.
 */
namespace EvneVio.Core.Services;

/// <summary>
/// Result of modifying the system hosts file.
/// </summary>
public class HostsResult
{
    /// <summary>
    /// Whether the modification succeeded.
    /// </summary>
    public bool Success { get; set; }

    /// <summary>
    /// Error message if failed.
    /// </summary>
    public string? Error { get; set; }

    /// <summary>
    /// Whether elevation (UAC) is required.
    /// </summary>
    public bool RequiresElevation { get; set; }

    /// <summary>
    /// Whether blocked by security software (antivirus, etc.)
    /// </summary>
    public bool BlockedBySecuritySoftware { get; set; }

    /// <summary>
    /// Whether to skip verification of the hosts file.
    /// </summary>
    public bool SkipVerification { get; set; }

    /// <summary>
    /// Every flag other than Success stays false and Error stays null. None of the factories sets
    /// SkipVerification.
    /// </summary>
    public static HostsResult Succeeded() => new() { Success = true };

    public static HostsResult Failed(string error) => new() { Success = false, Error = error };

    /// <summary>
    /// RequiresElevation lets a caller tell this case apart from a general failure without parsing
    /// the Error text.
    /// </summary>
    public static HostsResult NeedsElevation() => new()
    {
        Success = false,
        RequiresElevation = true,
        Error = "Administrator privileges required"
    };

    public static HostsResult SecurityBlocked() => new()
    {
        Success = false,
        BlockedBySecuritySoftware = true,
        Error = "Hosts file changes reverted by security software"
    };
}
