namespace EvneVio.Core.Services;

/// <summary>
/// Service to fetch tab content (HTML) from the dynamic CDN.
/// </summary>
public interface ICdnContentService
{
    /// <summary>
    /// Fetches the HTML content for a specific tab and culture from the CDN.
    /// </summary>
    /// <param name="tabId">The specific tab ID (e.g., "info", "features", "servers")</param>
    /// <param name="languageCode">The target language culture code (e.g., "en-US", "ar-SA")</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>The HTML string if successful, or null if offline/failed.</returns>
    Task<string?> FetchHtmlAsync(string tabId, string languageCode, CancellationToken ct = default);
}
