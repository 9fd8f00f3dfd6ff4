using EvneVio.Core.Models;

namespace EvneVio.Core.Services;

/// <summary>
/// Service to fetch the runtime CDN configuration (banners & hosts).
/// </summary>
public interface ICdnConfigService
{
    /// <summary>
    /// Fetches the latest banner config from the CDN.
    /// </summary>
    /// <param name="configUrl">URL to the config-v2.json file.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>The deserialized banner config, or null if fetch fails.</returns>
    Task<CdnConfig?> FetchConfigAsync(string configUrl, CancellationToken ct = default);

    /// <summary>
    /// Gets the last successfully fetched config from local cache, if available.
    /// </summary>
    Task<CdnConfig?> GetCachedConfigAsync();

    /// <summary>
    /// Caches the successfully fetched config locally.
    /// </summary>
    Task CacheConfigAsync(CdnConfig config);
}
