/*
 * Manages launcher-owned redirect entries in the system hosts file. Entries are taken from the
 * release manifest or the remote config and applied as a set through ApplyHostEntriesAsync. They
 * are compared with EntriesMatch and removed together through RemoveAllEntriesAsync, while
 * single-domain add, remove and lookup work by domain name. Writes are asynchronous and return a
 * HostsResult; read-only checks are synchronous, and CanModifyHostsFile lets a caller check
 * permission before trying a write.
 */
using EvneVio.Core.Models;
using System.Collections.Generic;

namespace EvneVio.Core.Services;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Service for managing hosts file entries for CDN domain redirection.
/// </summary>
public interface IHostsService
{
    /// <summary>
    /// Add or update a hosts entry for the specified domain.
    /// </summary>
    /// <param name="domain">Domain to redirect.</param>
    /// <param name="targetIp">Target IP address.</param>
    /// <returns>Local runtime hosts operation result.</returns>
    Task<HostsResult> AddHostEntryAsync(string domain, string targetIp);

    /// <summary>
    /// Remove a hosts entry for the specified domain.
    /// </summary>
    /// <param name="domain">Domain to remove.</param>
    /// <returns>Local runtime hosts operation result.</returns>
    Task<HostsResult> RemoveHostEntryAsync(string domain);

    /// <summary>
    /// Check if a hosts entry exists for the specified domain.
    /// </summary>
    /// <param name="domain">Domain to check.</param>
    /// <returns>True if entry exists, false otherwise.</returns>
    bool HasHostEntry(string domain);

    /// <summary>
    /// Check if launcher has permission to modify hosts file.
    /// </summary>
    /// <returns>True if permission granted, false otherwise.</returns>
    bool CanModifyHostsFile();

    /// <summary>
    /// Applies launcher-managed entries idempotently.
    /// </summary>
    /// <param name="entries">Entries from loaded config.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>Local runtime hosts operation result.</returns>
    Task<HostsResult> ApplyHostEntriesAsync(
        IEnumerable<HostEntry> entries,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns launcher-managed entries currently present in the hosts file.
    /// </summary>
    /// <returns>Current launcher-managed hosts entries.</returns>
    List<HostEntry> GetCurrentEntries();

    /// <summary>
    /// Checks whether the current launcher-managed hosts block exactly matches
    /// the expected launcher-managed entries.
    /// </summary>
    /// <param name="expected">Expected launcher-managed entries.</param>
    /// <returns>True if the current managed entries match exactly; otherwise false.</returns>
    bool EntriesMatch(IEnumerable<HostEntry> expected);

    /// <summary>
    /// Removes all launcher-managed host redirects. No-op if nothing tracked.
    /// </summary>
    Task<HostsResult> RemoveAllEntriesAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Obsolete: Use GetHostEntriesFromConfig instead, which pulls hosts from the CDN config-v2.json.
    /// </summary>
    [Obsolete("Use GetHostEntriesFromConfig for CDN config, falling back to this for manifest-based hosts.")]
    List<HostEntry> GetHostEntriesFromManifest(ReleaseManifest manifest);
    /// <summary>
    /// Reads entries from a CdnConfig. Its Hosts list is nullable, so a config without a hosts
    /// section is an input this method receives.
    /// </summary>
    List<HostEntry> GetHostEntriesFromConfig(CdnConfig config);
}
