/*
 * Immutable result of a free-space check that records both byte counts and whether the check
 * passed. It is created only through Success or Failed.
 */
namespace EvneVio.Core.Services;

/// <summary>
/// Result of disk space validation.
/// </summary>
public class DiskSpaceValidationResult
{
    /// <summary>
    /// Whether there is sufficient disk space.
    /// </summary>
    public bool HasSufficientSpace { get; init; }

    /// <summary>
    /// Available free space in bytes.
    /// </summary>
    public long AvailableBytes { get; init; }

    /// <summary>
    /// Required space in bytes.
    /// </summary>
    public long RequiredBytes { get; init; }

    /// <summary>
    /// Error message if not sufficient.
    /// </summary>
    public string? ErrorMessage { get; init; }

    /// <summary>
    /// ErrorMessage stays null here, so callers test HasSufficientSpace rather than the message.
    /// </summary>
    public static DiskSpaceValidationResult Success(long available, long required) => new()
    {
        HasSufficientSpace = true,
        AvailableBytes = available,
        RequiredBytes = required
    };

    /// <summary>
    /// No comparison happens here: the flag is false whatever the two counts are, and the counts
    /// are stored exactly as passed.
    /// </summary>
    public static DiskSpaceValidationResult Failed(long available, long required, string error) => new()
    {
        HasSufficientSpace = false,
        AvailableBytes = available,
        RequiredBytes = required,
        ErrorMessage = error
    };
}
