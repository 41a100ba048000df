/*
 * Resolves the download server's addresses and reads its mod manifest. Cdn builds every URL from
 * one base address, which is read afresh from an environment variable on each access and falls
 * back to a built-in default. CdnManifest.Fetch downloads and parses the manifest in one blocking
 * attempt and yields null on any failure. Match then picks the entry that can be fetched by its
 * file key for a mod the server announced.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using Newtonsoft.Json;

namespace norvirel;

/// <summary>
/// Where the CDN is. The base address can be overridden through an environment variable.
/// </summary>
public static class Cdn
{
    public const string DefaultBaseUrl = "https://mods-cdn.example/server-mods";

    /// <summary>Overrides the base address.</summary>
    public const string BaseUrlEnvVar = "NORVIREL_CDN_BASE";

    public const string ManifestKey = "manifest.json";

    /// <summary>No trailing slash, whatever the caller passed.</summary>
    public static string BaseUrl
    {
        get
        {
            // Read on every access, not cached, so a changed variable takes effect on the next URL
            // built.
            var fromEnv = Environment.GetEnvironmentVariable(BaseUrlEnvVar);
            if (string.IsNullOrWhiteSpace(fromEnv))
            {
                return DefaultBaseUrl;
            }
            // Surrounding whitespace and every trailing slash are removed, so a value ending in
            // "//" still joins with a single slash in ManifestUrl and ObjectUrl.
            return fromEnv.Trim().TrimEnd('/');
        }
    }

    public static string ManifestUrl => BaseUrl + "/" + ManifestKey;

    public static string ObjectUrl(string fileKey)
    {
        // Leading slashes of the key are dropped, so "/a.zip" and "a.zip" give the same URL.
        return BaseUrl + "/" + fileKey.TrimStart('/');
    }
}

/// <summary>
/// One line of the manifest.
/// </summary>
public sealed class CdnModEntry
{
    [JsonProperty("modid")]
    public string Modid { get; init; } = "";

    [JsonProperty("version")]
    public string Version { get; init; } = "";

    [JsonProperty("filename")]
    public string FileName { get; init; } = "";

    [JsonProperty("size")]
    public long Size { get; init; }

    [JsonProperty("sha256")]
    public string Sha256 { get; init; } = "";

    [JsonProperty("file_key")]
    public string FileKey { get; init; } = "";
}

public sealed class CdnManifest
{
    /// <summary>
    /// The most the manifest fetch may take, end to end.
    /// </summary>
    public const int FetchBudgetMs = 10_000;

    /// <summary>
    /// HttpClient is thread-safe and wants to be shared.
    /// </summary>
    private static readonly HttpClient Client = new(
        new SocketsHttpHandler
        {
            ConnectTimeout = TimeSpan.FromSeconds(5),
            PooledConnectionLifetime = TimeSpan.FromMinutes(5)
        })
    {
        Timeout = TimeSpan.FromMilliseconds(FetchBudgetMs)
    };

    [JsonProperty("version")]
    public int Version { get; init; }

    [JsonProperty("generated_at")]
    public string GeneratedAt { get; init; } = "";

    [JsonProperty("game_version")]
    public string GameVersion { get; init; } = "";

    [JsonProperty("mods")]
    public List<CdnModEntry> Mods { get; init; } = new();

    /// <summary>
    /// The entry that agrees with the server's mod in modid, version, size and SHA-256 and
    /// has a file key, or null when there is none.
    /// </summary>
    public CdnModEntry Match(ServerModDownloadInfo mod)
    {
        // The first entry in list order that passes every test wins; a null element in the JSON
        // array is skipped.
        foreach (var entry in Mods)
        {
            if (entry == null)
            {
                continue;
            }
            // Modid and hash compare without regard to case, and version compares exactly. An
            // entry with an empty file key cannot be fetched and never matches.
            if (string.Equals(entry.Modid, mod.Modid, StringComparison.OrdinalIgnoreCase)
                && string.Equals(entry.Version, mod.Version, StringComparison.Ordinal)
                && entry.Size == mod.SizeBytes
                && string.Equals(entry.Sha256, mod.Sha256, StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrEmpty(entry.FileKey))
            {
                return entry;
            }
        }
        return null;
    }

    /// <summary>
    /// One attempt, <see cref="FetchBudgetMs"/> end to end. Returns null on any failure,
    /// with the reason logged.
    /// </summary>
    public static CdnManifest Fetch(Action<string> log)
    {
        var url = Cdn.ManifestUrl;
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            // Send blocks, and ResponseContentRead buffers the whole body before returning, so the
            // client's 10 s Timeout bounds connect, headers and body together; the 5 s connect
            // timeout sits inside that.
            using var response = Client.Send(request, HttpCompletionOption.ResponseContentRead);
            if (!response.IsSuccessStatusCode)
            {
                log?.Invoke($"manifest: HTTP {(int)response.StatusCode} from {url}");
                return null;
            }
            using var reader = new StreamReader(response.Content.ReadAsStream());
            var manifest = JsonConvert.DeserializeObject<CdnManifest>(reader.ReadToEnd());
            // Catches an empty body, which deserialises to null, and an explicit "mods": null. A
            // document without a mods key keeps the initialised empty list and passes.
            if (manifest?.Mods == null)
            {
                log?.Invoke("manifest: no mods array");
                return null;
            }
            log?.Invoke($"manifest: {manifest.Mods.Count} mod(s), generated {manifest.GeneratedAt}");
            return manifest;
        }
        catch (Exception ex)
        {
            // Timeouts, network errors and malformed JSON all end here; the caller only sees null
            // and learns the reason from the log.
            log?.Invoke("manifest: " + ex.GetType().Name + ": " + ex.Message);
            return null;
        }
    }
}
