/*
 * The JSON plumbing that ManifestService and CdnConfigService share: fetch a document over HTTP,
 * and read or write the copy each keeps in a file under the data folder. A failed fetch or read
 * gives null, except a cancellation the caller asked for, which throws. A write failure is logged
 * and swallowed, so it never turns a good fetch into a failed one.
 */
using Microsoft.Extensions.Logging;
using System.Text.Json;

namespace EvneVio.Core.Services;

internal static class JsonCache
{
    public static async Task<T?> FetchAsync<T>(HttpClient httpClient, string url, ILogger logger, CancellationToken ct)
        where T : class
    {
        try
        {
            return JsonSerializer.Deserialize<T>(await httpClient.GetStringAsync(url, ct));
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Failed to fetch {Type} from {Url}", typeof(T).Name, url);
            return null;
        }
    }

    public static async Task<T?> ReadAsync<T>(string path, ILogger logger) where T : class
    {
        if (!File.Exists(path))
            return null;
        try
        {
            return JsonSerializer.Deserialize<T>(await File.ReadAllTextAsync(path));
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Could not read cache file {Path}", path);
            return null;
        }
    }

    public static async Task WriteAsync<T>(string path, T value, ILogger logger)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            await File.WriteAllTextAsync(path, JsonSerializer.Serialize(value));
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Could not write cache file {Path}", path);
        }
    }
}
