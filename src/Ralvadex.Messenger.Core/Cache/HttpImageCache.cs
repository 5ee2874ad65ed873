/*
 * Downloads HTTP(S) media once into a directory and serves later requests from the files on disk.
 * Each file is named by a hash of its URL. A lookup checks an in-memory map first, then probes
 * each known extension on disk, and a miss leads to DownloadAsync. EnsureLocal merges concurrent
 * requests for one URL into a single background download whose callbacks queue in _waiters, while
 * EnsureLocalAsync awaits its own download with no merging. A 503 puts the URL into a five-minute
 * cooldown, and a 404 carrying a known marker records it as gone for the instance's lifetime;
 * either makes the Ensure methods return null, and _gate guards all shared collections.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Ralvadex.Messenger.Core.Channel;

namespace Ralvadex.Messenger.Core.Cache;

/// <summary>
/// Offline-first кэш HTTP-медиа поста. Файл скачивается один раз и дальше
/// отдаётся с диска.
/// </summary>
public sealed class HttpImageCache
{
    public static HttpImageCache Shared { get; } = new();

    /// <summary>
    /// One client is shared by every instance, with a 30-second timeout on each send.
    /// </summary>
    private static readonly HttpClient Http = new()
    {
        Timeout = TimeSpan.FromSeconds(30)
    };

    /// <summary>
    /// FindLocalPath probes these in this order, and the first existing file wins.
    /// </summary>
    private static readonly string[] KnownExts =
    {
        ".jpg", ".jpeg", ".png", ".webp", ".gif", ".mp4", ".mov", ".webm", ".m4v", ".bin"
    };

    private readonly string _root;
    private readonly object _gate = new();
    /// <summary>
    /// A URL is present here only while a background download for it runs, so the key doubles as an
    /// "in flight" flag.
    /// </summary>
    private readonly Dictionary<string, List<Action<string>>> _waiters = new(StringComparer.Ordinal);
    /// <summary>
    /// Maps a hash key to its cached file path so that repeat lookups skip the disk probe.
    /// </summary>
    private readonly Dictionary<string, string> _pathByKey = new(StringComparer.Ordinal);
    /// <summary>
    /// Maps a URL to the Environment.TickCount64 deadline of its cooldown.
    /// </summary>
    private readonly Dictionary<string, long> _unavailableUntilTick = new(StringComparer.Ordinal);
    /// <summary>
    /// URLs the server reported as gone; entries are only added, never removed.
    /// </summary>
    private readonly HashSet<string> _fileGone = new(StringComparer.Ordinal);

    public HttpImageCache(string? root = null)
    {
        _root = root ?? AppIdentity.Combine("cache", "http");
        Directory.CreateDirectory(_root);
    }

    /// <summary>
    /// Its value is sent verbatim as the Authorization header, and only when ShouldAttachAuth
    /// approves the URL.
    /// </summary>
    public Func<string?>? AuthHeaderProvider { get; set; }

    /// <summary>
    /// A null or blank result turns off auth for every download.
    /// </summary>
    public Func<string?>? ApiBaseUrlProvider { get; set; }

    public string Root => _root;

    /// <summary>
    /// Expired cooldowns are removed lazily here, when they are read.
    /// </summary>
    public bool IsUnavailable(string? url)
    {
        if (string.IsNullOrWhiteSpace(url)) return false;
        lock (_gate)
        {
            if (!_unavailableUntilTick.TryGetValue(url, out var until)) return false;
            if (Environment.TickCount64 < until) return true;
            _unavailableUntilTick.Remove(url);
            return false;
        }
    }

    public bool IsFileGone(string? url)
    {
        if (string.IsNullOrWhiteSpace(url)) return false;
        lock (_gate)
            return _fileGone.Contains(url);
    }

    /// <summary>
    /// A map entry whose file has vanished falls through to the disk probe. During a cooldown this
    /// returns null even if the file exists.
    /// </summary>
    public string? FindLocalPath(string? url)
    {
        if (string.IsNullOrWhiteSpace(url) || !IsHttp(url)) return null;
        if (IsUnavailable(url)) return null;
        var key = HashKey(url);
        lock (_gate)
            if (_pathByKey.TryGetValue(key, out var mem) && File.Exists(mem))
                return mem;

        foreach (var ext in KnownExts)
        {
            var p = Path.Combine(_root, key + ext);
            if (!File.Exists(p)) continue;
            lock (_gate)
                _pathByKey[key] = p;
            return p;
        }

        return null;
    }

    /// <summary>
    /// A cached hit invokes onReady synchronously and returns the path. Without onReady a miss
    /// returns null and starts nothing. Otherwise the path arrives later through onReady on a
    /// thread-pool thread, and on failure no callback is invoked at all.
    /// </summary>
    public string? EnsureLocal(string? url, Action<string>? onReady = null)
    {
        if (string.IsNullOrWhiteSpace(url)) return null;
        if (!IsHttp(url)) return null;
        if (IsUnavailable(url) || IsFileGone(url)) return null;
        var localPath = FindLocalPath(url);
        if (localPath is not null)
        {
            onReady?.Invoke(localPath);
            return localPath;
        }
        if (onReady is null) return null;

        var start = false;
        lock (_gate)
        {
            if (_waiters.TryGetValue(url, out var bucket))
            {
                bucket.Add(onReady);
            }
            else
            {
                _waiters[url] = new List<Action<string>> { onReady };
                start = true;
            }
        }
        // Only the caller that created the bucket starts the download; later callers just wait in
        // it.
        if (!start) return null;

        _ = Task.Run(async () =>
        {
            string? path = null;
            try { path = await DownloadAsync(url).ConfigureAwait(false); }
            catch { }
            List<Action<string>>? waiters;
            lock (_gate)
            {
                // The bucket is taken out under the lock before callbacks run, so a later call
                // finds no entry and starts a fresh download.
                _waiters.TryGetValue(url, out waiters);
                _waiters.Remove(url);
            }
            if (path is null || waiters is null) return;
            foreach (var w in waiters)
            {
                // A throwing callback is ignored so that the remaining waiters still get the path.
                try { w(path); }
                catch { }
            }
        });
        return null;
    }

    /// <summary>
    /// Unlike EnsureLocal, this does not merge concurrent calls, and exceptions or cancellation
    /// from the download reach the caller.
    /// </summary>
    public async Task<string?> EnsureLocalAsync(string? url, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(url) || !IsHttp(url)) return null;
        if (IsUnavailable(url) || IsFileGone(url)) return null;
        var localPath = FindLocalPath(url);
        if (localPath is not null) return localPath;
        return await DownloadAsync(url, ct).ConfigureAwait(false);
    }

    private async Task<string?> DownloadAsync(string url, CancellationToken ct = default)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        if (Uri.TryCreate(url, UriKind.Absolute, out var direct))
            ChannelAudioMetadata.DressImageRequest(req, direct);
        // The token is attached only for URLs on the API host.
        if (ShouldAttachAuth(url))
        {
            var h = AuthHeaderProvider?.Invoke();
            if (!string.IsNullOrWhiteSpace(h))
                req.Headers.TryAddWithoutValidation("Authorization", h);
        }
        using var resp = await Http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        if (resp.StatusCode == HttpStatusCode.ServiceUnavailable)
        {
            // 503: короткий backoff против шторма повторных запросов.
            MarkUnavailable(url, TimeSpan.FromMinutes(5));
            return null;
        }
        // A 404 without the marker is not recorded, so the URL is tried again next time.
        if (resp.StatusCode == HttpStatusCode.NotFound)
        {
            var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            if (body.Contains("media_file_unavailable", StringComparison.Ordinal)
                || body.Contains("Файл больше недоступен на сервере", StringComparison.Ordinal))
            {
                lock (_gate)
                    _fileGone.Add(url);
            }
            return null;
        }
        // Other failure statuses are not remembered.
        if (!resp.IsSuccessStatusCode) return null;
        var ext = GuessExt(url, resp.Content.Headers.ContentType?.MediaType);
        var key = HashKey(url);
        var finalPath = Path.Combine(_root, key + ext);
        // A unique temp name keeps concurrent downloads of one URL, possible through
        // EnsureLocalAsync, from writing the same file, so the final path only receives complete
        // content.
        var temp = finalPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        await using (var fs = File.Create(temp))
        {
            await resp.Content.CopyToAsync(fs, ct).ConfigureAwait(false);
        }
        File.Copy(temp, finalPath, overwrite: true);
        File.Delete(temp);
        lock (_gate)
        {
            _pathByKey[key] = finalPath;
            // A success ends any cooldown left over from an earlier 503.
            _unavailableUntilTick.Remove(url);
        }
        return finalPath;
    }

    private void MarkUnavailable(string url, TimeSpan ttl)
    {
        lock (_gate)
            _unavailableUntilTick[url] = Environment.TickCount64 + (long)ttl.TotalMilliseconds;
    }

    private static bool IsHttp(string url)
        => url.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
           || url.StartsWith("https://", StringComparison.OrdinalIgnoreCase);

    private bool ShouldAttachAuth(string url)
    {
        var apiBase = ApiBaseUrlProvider?.Invoke();
        if (string.IsNullOrWhiteSpace(apiBase)) return false;
        try
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out var u)) return false;
            if (u.Scheme is not ("http" or "https")) return false;
            if (!Uri.TryCreate(apiBase, UriKind.Absolute, out var api)) return false;
            if (api.Scheme is not ("http" or "https")) return false;
            // Токен API не уходит открытым текстом, если само API на https.
            if (api.Scheme == "https" && u.Scheme != "https") return false;
            return HostEquals(u.Host, api.Host);
        }
        catch { return false; }
    }

    private static bool HostEquals(string a, string b)
    {
        static string Norm(string h)
        {
            h = (h ?? "").Trim().TrimEnd('.').ToLowerInvariant();
            return h.StartsWith("www.", StringComparison.Ordinal) ? h[4..] : h;
        }
        return Norm(a) == Norm(b);
    }

    /// <summary>
    /// Hashes the trimmed URL as UTF-8 with SHA-256 and keeps the first 32 hex characters, which is
    /// 128 bits. URLs that differ only in surrounding whitespace therefore share a file.
    /// </summary>
    private static string HashKey(string url)
    {
        var bytes = Encoding.UTF8.GetBytes(url.Trim());
        var hash = SHA256.HashData(bytes);
        return Convert.ToHexString(hash).ToLowerInvariant()[..32];
    }

    /// <summary>
    /// A MIME substring match wins first, so "image/png" gives ".png". Otherwise the URL path's
    /// extension is used if it is 2 to 5 characters long counting the dot, so "/a/photo.JPEG" gives
    /// ".jpeg". Anything else falls back to ".bin".
    /// </summary>
    private static string GuessExt(string url, string? mime)
    {
        if (mime is not null)
        {
            if (mime.Contains("png", StringComparison.OrdinalIgnoreCase)) return ".png";
            if (mime.Contains("jpeg", StringComparison.OrdinalIgnoreCase) ||
                mime.Contains("jpg", StringComparison.OrdinalIgnoreCase)) return ".jpg";
            if (mime.Contains("webp", StringComparison.OrdinalIgnoreCase)) return ".webp";
            if (mime.Contains("gif", StringComparison.OrdinalIgnoreCase)) return ".gif";
            if (mime.Contains("mp4", StringComparison.OrdinalIgnoreCase)) return ".mp4";
            if (mime.Contains("webm", StringComparison.OrdinalIgnoreCase)) return ".webm";
            if (mime.Contains("quicktime", StringComparison.OrdinalIgnoreCase)) return ".mov";
        }
        try
        {
            var ext = Path.GetExtension(new Uri(url).AbsolutePath);
            if (!string.IsNullOrWhiteSpace(ext) && ext.Length is >= 2 and <= 5)
                return ext.ToLowerInvariant();
        }
        catch { }
        return ".bin";
    }
}
