/*
 * Streams one mod file from a URL into its .part path while hashing it, then checks the byte count
 * and SHA-256 against what the caller expects. A one-second timer watches a timestamp that every
 * read refreshes. When no data has arrived for IdleTimeoutMs, it cancels a token linked with the
 * caller's, which tells a stall apart from the caller's own cancellation. Every failure goes
 * through Fail, which tries to delete the .part file and returns the reason. One shared HttpClient
 * serves all parallel downloads.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace norvirel;

/// <summary>
/// Downloads a mod straight off the CDN over HTTPS into its .part file and checks it
/// against the expected size and SHA-256. A transfer that stops delivering bytes is
/// aborted rather than waited out.
/// </summary>
public static class HttpModDownloader
{
    /// <summary>
    /// The most a transfer may go without a byte arriving before it is treated as stuck.
    /// </summary>
    public const int IdleTimeoutMs = 30_000;

    /// <summary>
    /// How many mods one client downloads at once.
    /// </summary>
    public const int ParallelDownloads = 3;

    private const int BufferSize = 64 * 1024;

    private static readonly HttpClient Client = CreateClient();

    private static HttpClient CreateClient()
    {
        var handler = new SocketsHttpHandler
        {
            ConnectTimeout = TimeSpan.FromSeconds(15),
            PooledConnectionLifetime = TimeSpan.FromMinutes(5),
            // Served files are already compressed; decompressing here would break the byte count.
            AutomaticDecompression = DecompressionMethods.None,
            AllowAutoRedirect = true
        };

        var client = new HttpClient(handler)
        {
            // No overall timeout: a mod pack over a slow link must be allowed to finish. Stalls are
            // bounded by the activity watchdog inside DownloadAsync instead.
            Timeout = Timeout.InfiniteTimeSpan
        };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("norvirel/1.1.0");
        return client;
    }

    /// <summary>
    /// Download one mod to its .part file and verify it. Returns null on success, or a short
    /// reason on any failure - including a stall - after deleting the .part file.
    /// </summary>
    public static async Task<string> DownloadAsync(
        string url,
        string partPath,
        long expectedSize,
        string expectedSha256,
        Action<long> onBytes,
        CancellationToken ct)
    {
        try
        {
            // ResponseHeadersRead returns once the headers arrive, so the body can be streamed.
            // Until then only ct and the 15 s connect timeout bound the wait, because the watchdog
            // starts later.
            using var response = await Client
                .GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct)
                .ConfigureAwait(false);

            if (!response.IsSuccessStatusCode)
            {
                return Fail($"{url}: HTTP {(int)response.StatusCode}", partPath);
            }

            // A size that disagrees with the expected one fails here, before any bytes are read.
            var announced = response.Content.Headers.ContentLength;
            // Without a Content-Length header this check is skipped, and the written-byte count
            // below catches a mismatch.
            if (announced.HasValue && announced.Value != expectedSize)
            {
                return Fail($"{url}: the CDN announces {announced.Value} bytes, the manifest says {expectedSize}",
                    partPath);
            }

            var dir = Path.GetDirectoryName(partPath);
            if (!String.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }

            // Once a second, cancel the transfer if no bytes arrived within IdleTimeoutMs.
            var activity = new Activity();
            using var idle = new CancellationTokenSource();
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, idle.Token);
            using var watchdog = new Timer(_ =>
            {
                // Example: the last byte came at tick 100000 and the timer fires at 130500; 30500
                // > 30000, so the idle token is cancelled and the pending read or write throws.
                if (Environment.TickCount64 - Volatile.Read(ref activity.Ticks) <= IdleTimeoutMs)
                {
                    return;
                }
                try
                {
                    // A callback that is already running while the sources are being disposed
                    // would hit ObjectDisposedException, which is ignored.
                    idle.Cancel();
                }
                catch (ObjectDisposedException)
                {
                }
            }, null, 1000, 1000);
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);

            var buffer = new byte[BufferSize];
            long written = 0;
            try
            {
                await using var source = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
                // FileMode.Create truncates any existing .part file, so each attempt starts from
                // zero.
                await using var target = new FileStream(partPath, FileMode.Create, FileAccess.Write,
                    FileShare.None, BufferSize, FileOptions.Asynchronous);
                while (true)
                {
                    var read = await source.ReadAsync(buffer.AsMemory(), linked.Token).ConfigureAwait(false);
                    if (read <= 0)
                    {
                        break;
                    }
                    await target.WriteAsync(buffer.AsMemory(0, read), linked.Token).ConfigureAwait(false);
                    // Hashing the bytes as they pass avoids reading the file a second time.
                    hash.AppendData(buffer, 0, read);
                    written += read;
                    // Refreshed after every read, so only a gap with no read at all trips the
                    // watchdog, however slow the transfer.
                    Volatile.Write(ref activity.Ticks, Environment.TickCount64);
                    onBytes?.Invoke(read);
                }
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                // Only a cancellation not requested by the caller counts as a stall; the caller's
                // own cancellation goes to the outer handler.
                return Fail($"{url}: no data for {IdleTimeoutMs / 1000} s", partPath);
            }

            // Catches a body that ended early, including one sent without Content-Length.
            if (written != expectedSize)
            {
                return Fail($"{url}: received {written} bytes, expected {expectedSize}", partPath);
            }

            var digest = Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
            if (!String.Equals(digest, expectedSha256, StringComparison.OrdinalIgnoreCase))
            {
                return Fail($"{url}: SHA-256 is {digest}, the manifest says {expectedSha256}", partPath);
            }

            // On success the verified data stays in the .part file.
            return null;
        }
        catch (OperationCanceledException)
        {
            return Fail($"{url}: cancelled", partPath);
        }
        catch (Exception e)
        {
            return Fail($"{url}: {e.GetType().Name}: {e.Message}", partPath);
        }
    }

    private static string Fail(string reason, string partPath)
    {
        try
        {
            if (File.Exists(partPath))
            {
                File.Delete(partPath);
            }
        }
        catch
        {
        }
        return reason;
    }

    private sealed class Activity
    {
        /// <summary>
        /// A class holding a field, so the timer callback and the read loop share one location that
        /// Volatile can access by ref.
        /// </summary>
        internal long Ticks = Environment.TickCount64;
    }
}
