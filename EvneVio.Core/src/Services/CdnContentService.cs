/*
 * Looks up a content tab's HTML for one language in the remote launcher config's htmlContent
 * section. The config is fetched from the configured ConfigUrl, or read from the cached copy when
 * the fetch fails; null means neither has that tab and language, and the caller uses its own
 * local page instead.
 */
namespace EvneVio.Core.Services;

public class CdnContentService : ICdnContentService
{
    private readonly ICdnConfigService _cdnConfigService;
    private readonly IConfigurationService _configService;

    public CdnContentService(ICdnConfigService cdnConfigService, IConfigurationService configService)
    {
        _cdnConfigService = cdnConfigService;
        _configService = configService;
    }

    /// <summary>
    /// The language code must match a key exactly (e.g. "zh-CN"); there is no fallback to another
    /// language, so the caller's localized local page wins over remote text in a different one.
    /// </summary>
    public async Task<string?> FetchHtmlAsync(string tabId, string languageCode, CancellationToken ct = default)
    {
        var launcherConfig = await _configService.LoadAsync(ct);
        var config = await _cdnConfigService.FetchConfigAsync(launcherConfig.ConfigUrl, ct)
                     ?? await _cdnConfigService.GetCachedConfigAsync();

        return config?.HtmlContent != null
               && config.HtmlContent.TryGetValue(tabId, out var byLanguage)
               && byLanguage != null
               && byLanguage.TryGetValue(languageCode, out var html)
               && !string.IsNullOrEmpty(html)
            ? html
            : null;
    }
}
