/*
 * Turns a page URL into link-preview data (title, description, image, favicon) and announces each
 * result through Updated. Request is fire-and-forget: it returns if memory already holds a valid
 * entry, and otherwise shares one LoadAsync per trimmed URL through Inflight. LoadAsync tries the
 * disk cache, then fetches over HTTP under a two-slot semaphore with a browser user agent and then
 * a crawler one, remembers the result in memory and writes useful results to disk. Empty results
 * expire from memory after 90 seconds so they are retried. Fetches reach public addresses only,
 * checked both on the URL and on every resolved IP at connect time.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Ralvadex.Messenger.Core;
using Ralvadex.Messenger.Core.Chat;

namespace Ralvadex.Messenger.App.Services;

/// <summary>
/// Fetches Open Graph / meta tags for link previews (Telegram-style).
/// </summary>
public static class LinkPreviewService
{
    /// <summary>og:image can appear after head-adjacent markup on crawler HTML.</summary>
    const int ReadChars = 1_000_000;

    /// <summary>
    /// FaviconUrl is always filled, falling back to a Google favicon URL. HasUsefulMetadata ignores
    /// it, so favicon-only data counts as empty for disk caching and memory expiry.
    /// </summary>
    public sealed record Data(string? Title, string? Description, string FaviconUrl, string? ImageUrl = null)
    {
        public bool HasUsefulMetadata =>
            !string.IsNullOrWhiteSpace(Title)
            || !string.IsNullOrWhiteSpace(Description)
            || !string.IsNullOrWhiteSpace(ImageUrl);
    }

    /// <summary>
    /// Raised with the trimmed URL for every result LoadAsync remembers, including empty ones and
    /// failures. Because of ConfigureAwait(false), handlers may run on a thread-pool thread.
    /// </summary>
    public static event Action<string, Data>? Updated;

    const string ChromeUa =
        "Mozilla/5.0 (Linux; Android 13; Mobile) AppleWebKit/537.36 (KHTML, like Gecko) "
        + "Chrome/120.0.0.0 Mobile Safari/537.36";

    const string CrawlerUa =
        "facebookexternalhit/1.1 (+http://www.facebook.com/externalhit_uatext.php)";

    /// <summary>Empty metadata (incl. Google favicon only) stays in RAM briefly.</summary>
    static readonly TimeSpan EmptyMemoryTtl = TimeSpan.FromSeconds(90);

    /// <summary>
    /// Redirects are followed automatically, up to five, and every new connection opens through
    /// ConnectPublicAsync, so redirect targets face the same address check.
    /// </summary>
    static readonly HttpClient Http = new(new SocketsHttpHandler
    {
        AllowAutoRedirect = true,
        MaxAutomaticRedirections = 5,
        AutomaticDecompression = DecompressionMethods.All,
        ConnectCallback = ConnectPublicAsync,
    })
    {
        Timeout = TimeSpan.FromSeconds(12),
    };

    /// <summary>
    /// Memory and MemoryStoredAt are written together by Remember and removed together by
    /// PeekMemory; the timestamp only matters for empty entries.
    /// </summary>
    static readonly ConcurrentDictionary<string, Data> Memory = new(StringComparer.Ordinal);
    static readonly ConcurrentDictionary<string, long> MemoryStoredAt = new(StringComparer.Ordinal);
    /// <summary>
    /// Holds the running load per key, so repeated Requests for one URL share it until LoadAsync's
    /// finally removes it.
    /// </summary>
    static readonly ConcurrentDictionary<string, Task> Inflight = new(StringComparer.Ordinal);
    /// <summary>
    /// Caps the network fetches in progress at two; disk reads do not wait on it.
    /// </summary>
    static readonly SemaphoreSlim Network = new(2, 2);

    /// <summary>Synchronous RAM check (incl. empty result still within <see cref="EmptyMemoryTtl"/>).</summary>
    public static Data? PeekMemory(string pageUrl)
    {
        // Trimming makes " x " and "x" share one entry. An expired empty entry is deleted here on
        // read, so the next Request loads again.
        var key = pageUrl.Trim();
        if (!Memory.TryGetValue(key, out var cached))
            return null;
        if (MemoryHitValid(key, cached))
            return cached;
        Memory.TryRemove(key, out _);
        MemoryStoredAt.TryRemove(key, out _);
        return null;
    }

    public static void Request(string pageUrl)
    {
        var key = pageUrl.Trim();
        if (key.Length == 0)
            return;
        if (PeekMemory(key) is not null)
            return;
        _ = Inflight.GetOrAdd(key, k => LoadAsync(k));
    }

    static async Task LoadAsync(string key)
    {
        try
        {
            // ReadDisk runs off the caller's thread and returns null for entries without useful
            // metadata, so only good disk hits skip the network.
            var disk = await Task.Run(() => ReadDisk(key)).ConfigureAwait(false);
            if (disk is not null && disk.HasUsefulMetadata)
            {
                Remember(key, disk, raise: true);
                return;
            }

            await Network.WaitAsync().ConfigureAwait(false);
            try
            {
                // Re-read: a concurrent request may have finished while we waited on Network.
                if (PeekMemory(key) is not null)
                    return;

                // FetchAsync can throw, for example on timeout or when no public address exists;
                // the outer catch handles that after the finally releases the semaphore.
                var fetched = await FetchAsync(key).ConfigureAwait(false);
                Remember(key, fetched, raise: true);
                if (fetched.HasUsefulMetadata)
                {
                    await Task.Run(() => WriteDisk(key, fetched)).ConfigureAwait(false);
                }
            }
            finally
            {
                Network.Release();
            }
        }
        catch
        {
            // Any failure caches favicon-only data for the 90-second empty window and still raises
            // Updated, so listeners always get a result.
            Remember(key, Empty(key), raise: true);
        }
        finally
        {
            // Clearing Inflight here, after success or failure, lets a later Request start a fresh
            // load once an empty entry has expired.
            Inflight.TryRemove(key, out _);
        }
    }

    static void Remember(string key, Data data, bool raise)
    {
        Memory[key] = data;
        MemoryStoredAt[key] = Environment.TickCount64;
        if (raise)
            Updated?.Invoke(key, data);
    }

    /// <summary>
    /// Useful data never expires in memory, and an empty entry with no timestamp is invalid. For
    /// example, stored at tick 1,000,000, it is valid at 1,089,999 (89,999 &lt; 90,000 ms) and
    /// expired at 1,090,000.
    /// </summary>
    static bool MemoryHitValid(string key, Data data)
    {
        if (data.HasUsefulMetadata)
            return true;
        if (!MemoryStoredAt.TryGetValue(key, out var storedAt))
            return false;
        return Environment.TickCount64 - storedAt < EmptyMemoryTtl.TotalMilliseconds;
    }

    static Data Empty(string pageUrl) =>
        new(null, null, MessengerLinkPreviewHtml.GoogleFaviconUrl(pageUrl));

    /// <summary>
    /// Two passes: browser UA (cookies/consent on normal pages), then crawler UA
    /// (Open Graph on SPAs such as music.yandex.ru).
    /// </summary>
    static async Task<Data> FetchAsync(string pageUrl)
    {
        // If neither pass finds metadata, the browser pass is returned, with the favicon it found
        // or the fallback.
        var primary = await FetchOnceAsync(pageUrl, ChromeUa).ConfigureAwait(false);
        if (primary.HasUsefulMetadata)
            return primary;

        var crawler = await FetchOnceAsync(pageUrl, CrawlerUa).ConfigureAwait(false);
        return crawler.HasUsefulMetadata ? crawler : primary;
    }

    /// <summary>
    /// A relative URL, or one IsPublicHttp rejects, returns favicon-only data without sending
    /// anything. A non-success status or an empty head does the same.
    /// </summary>
    static async Task<Data> FetchOnceAsync(string pageUrl, string userAgent)
    {
        var fav = MessengerLinkPreviewHtml.GoogleFaviconUrl(pageUrl);
        if (!Uri.TryCreate(pageUrl, UriKind.Absolute, out var uri) || !IsPublicHttp(uri))
            return new Data(null, null, fav);

        using var req = new HttpRequestMessage(HttpMethod.Get, uri);
        req.Headers.TryAddWithoutValidation("User-Agent", userAgent);
        req.Headers.TryAddWithoutValidation(
            "Accept",
            "text/html,application/xhtml+xml,application/xml;q=0.9,image/avif,image/webp,*/*;q=0.8");
        req.Headers.TryAddWithoutValidation("Accept-Language", "ru-RU,ru;q=0.9,en-US;q=0.8,en;q=0.7");

        // ResponseHeadersRead leaves the body unbuffered, so ReadHeadAsync can stop after its byte
        // limit.
        using var resp = await Http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead)
            .ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode)
            return new Data(null, null, fav);

        var html = ClipHead(await ReadHeadAsync(resp).ConfigureAwait(false));
        if (html.Length == 0)
            return new Data(null, null, fav);

        // After automatic redirects, RequestMessage.RequestUri holds the address where the
        // redirects ended, and that address is what Parse receives.
        var finalUrl = resp.RequestMessage?.RequestUri?.AbsoluteUri ?? pageUrl;
        var parsed = MessengerLinkPreviewHtml.Parse(html, finalUrl);
        return new Data(parsed.Title, parsed.Description, parsed.FaviconUrl ?? fav, parsed.ImageUrl);
    }

    /// <summary>Cut HTML at &lt;/head&gt; so we never scan the body (meta stays, SPA shell skipped).</summary>
    static string ClipHead(string html)
    {
        // The match ignores case, and without a closing head tag the whole text is kept. For
        // example, "<head><meta x></HEAD><body>" becomes "<head><meta x>".
        var end = html.IndexOf("</head>", StringComparison.OrdinalIgnoreCase);
        return end >= 0 ? html[..end] : html;
    }

    static async Task<string> ReadHeadAsync(HttpResponseMessage resp)
    {
        await using var stream = await resp.Content.ReadAsStreamAsync().ConfigureAwait(false);
        // At most 2,000,000 bytes are read, then decoded as UTF-8 whatever charset the page
        // declares, and cut to 1,000,000 characters.
        var buf = new byte[2_000_000];
        var read = 0;
        while (read < buf.Length)
        {
            var n = await stream.ReadAsync(buf.AsMemory(read, buf.Length - read)).ConfigureAwait(false);
            if (n <= 0)
                break;
            read += n;
        }

        if (read == 0)
            return "";

        var text = Encoding.UTF8.GetString(buf, 0, read);
        return text.Length <= ReadChars ? text : text[..ReadChars];
    }

    /// <summary>
    /// Rejects schemes other than http and https, URLs with user info, and empty hosts. It also
    /// rejects localhost and the .localhost, .local and .internal suffixes, where trimming the
    /// trailing dot catches "localhost.". Literal loopback, private and link-local IPs fail too.
    /// Host names that pass here still have their resolved addresses checked in ConnectPublicAsync.
    /// </summary>
    static bool IsPublicHttp(Uri uri)
    {
        if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
            return false;
        if (!string.IsNullOrEmpty(uri.UserInfo))
            return false;

        var host = uri.IdnHost.Trim().TrimEnd('.');
        if (host.Length == 0)
            return false;
        if (host.Equals("localhost", StringComparison.OrdinalIgnoreCase)
            || host.EndsWith(".localhost", StringComparison.OrdinalIgnoreCase)
            || host.EndsWith(".local", StringComparison.OrdinalIgnoreCase)
            || host.EndsWith(".internal", StringComparison.OrdinalIgnoreCase))
            return false;

        if (IPAddress.TryParse(host, out var ip))
        {
            if (IPAddress.IsLoopback(ip) || ip.IsIPv6LinkLocal || ip.IsIPv6SiteLocal || ip.IsIPv6UniqueLocal)
                return false;
            if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
            {
                var b = ip.GetAddressBytes();
                if (b[0] == 10 || b[0] == 0 || b[0] == 127)
                    return false;
                if (b[0] == 169 && b[1] == 254)
                    return false;
                if (b[0] == 172 && b[1] is >= 16 and <= 31)
                    return false;
                if (b[0] == 192 && b[1] == 168)
                    return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Every connection, redirects included, goes only to an address that <see cref="IsPublicHttp"/> allows,
    /// checked after DNS, so neither a redirect nor a host name can lead into the local network.
    /// </summary>
    static async ValueTask<Stream> ConnectPublicAsync(SocketsHttpConnectionContext context, CancellationToken ct)
    {
        foreach (var address in await Dns.GetHostAddressesAsync(context.DnsEndPoint.Host, ct).ConfigureAwait(false))
        {
            var ip = address.IsIPv4MappedToIPv6 ? address.MapToIPv4() : address;
            if (!IsPublicHttp(new UriBuilder(Uri.UriSchemeHttp, ip.ToString()).Uri))
                continue;
            var socket = new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
            try
            {
                // Addresses are tried in DNS order and the first successful connection wins; the
                // stream owns the socket, and failed sockets are disposed before the next try.
                await socket.ConnectAsync(ip, context.DnsEndPoint.Port, ct).ConfigureAwait(false);
                return new NetworkStream(socket, ownsSocket: true);
            }
            catch
            {
                socket.Dispose();
            }
        }
        // Reached when every address was non-public or failed to connect; the exception surfaces
        // from SendAsync into LoadAsync's catch.
        throw new HttpRequestException($"No public address for {context.DnsEndPoint.Host}");
    }

    static string CacheDir()
    {
        var dir = AppIdentity.Combine("cache", "link_preview");
        Directory.CreateDirectory(dir);
        return dir;
    }

    static string CachePath(string key)
    {
        // The lowercase hex SHA-256 of the UTF-8 key gives every URL a fixed 64-character file
        // name; CacheDir creates the folder on each call.
        var hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(key)))
            .ToLowerInvariant();
        return Path.Combine(CacheDir(), hash + ".json");
    }

    static Data? ReadDisk(string key)
    {
        try
        {
            var path = CachePath(key);
            if (!File.Exists(path))
                return null;
            // A missing, unreadable or corrupt file, or an entry without useful metadata, gives
            // null.
            var data = JsonSerializer.Deserialize<Data>(File.ReadAllText(path));
            return data is not null && data.HasUsefulMetadata ? data : null;
        }
        catch
        {
            return null;
        }
    }

    static void WriteDisk(string key, Data data)
    {
        try
        {
            var path = CachePath(key);
            var tmp = path + ".tmp";
            // Writing to a temporary file and then moving it over the target means ReadDisk sees
            // the old file or the complete new one, never a partial write.
            File.WriteAllText(tmp, JsonSerializer.Serialize(data));
            File.Move(tmp, path, overwrite: true);
        }
        catch
        {
            // display-only cache
        }
    }
}
