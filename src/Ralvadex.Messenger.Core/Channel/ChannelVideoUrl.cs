using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace Ralvadex.Messenger.Core.Channel;

/// <summary>Публичная ссылка на видео (YouTube, RuTube, VK, Яндекс) в посте канала.</summary>
public static class ChannelVideoUrl
{
    /// <summary>
    /// Matches an 11-character id right after /embed/, /shorts/, /live/ or /v/ at the start of the
    /// path; for example, "/shorts/abcDEF12345" yields "abcDEF12345".
    /// </summary>
    private static readonly Regex YoutubePath = new(
        @"^/(?:embed|shorts|live|v)/([A-Za-z0-9_-]{11})",
        RegexOptions.Compiled);
    /// <summary>
    /// Not anchored, so the 32-hex id may follow any of these segments anywhere in the path.
    /// </summary>
    private static readonly Regex RutubePath = new(
        @"/(?:video|shorts|live|v|play/embed)/([a-fA-F0-9]{32})",
        RegexOptions.Compiled);
    private static readonly Regex YoutubeId = new(
        @"^[A-Za-z0-9_-]{11}$",
        RegexOptions.Compiled);

    /// <summary>
    /// Returns true only when the entire trimmed text is one recognised link with no whitespace in
    /// it.
    /// </summary>
    public static bool IsOnly(string raw)
    {
        var t = (raw ?? "").Trim();
        if (t.Length == 0 || t.Any(char.IsWhiteSpace)) return false;
        return Parse(t) is not null;
    }

    public static ChannelVideoRef? FirstIn(string raw)
    {
        var t = (raw ?? "").Trim();
        var exact = Parse(t);
        if (exact is not null) return exact;
        var m = Regex.Match(t, @"https://[^\s<>""']+");
        return m.Success ? Parse(m.Value.TrimEnd('.', ',', ')', ';')) : null;
    }

    public static ChannelVideoRef? Parse(string raw)
    {
        var t = (raw ?? "").Trim();
        if (t.Length == 0 || t.Length > 2048) return null;
        if (!t.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return null;
        if (!Uri.TryCreate(t, UriKind.Absolute, out var uri)) return null;
        if (!string.IsNullOrEmpty(uri.UserInfo)) return null;
        var host = uri.Host.ToLowerInvariant();
        if (host.StartsWith("www.", StringComparison.Ordinal)) host = host[4..];
        var path = uri.AbsolutePath ?? "";
        if (host is "youtube.com" or "m.youtube.com" or "youtube-nocookie.com" or "youtu.be")
        {
            var id = Youtube(host, path, uri.Query);
            return id is null ? null : new("youtube", id, $"https://www.youtube.com/watch?v={id}");
        }
        if (host == "rutube.ru")
        {
            // Private RuTube links are rejected outright.
            if (path.Contains("/private/", StringComparison.OrdinalIgnoreCase)) return null;
            var m = RutubePath.Match(path);
            if (!m.Success) return null;
            // Lowercasing makes ids that differ only in hex case produce the same canonical URL.
            var id = m.Groups[1].Value.ToLowerInvariant();
            return new("rutube", id, $"https://rutube.ru/video/{id}/");
        }
        if (host is "vk.com" or "m.vk.com" or "vkvideo.ru") return Vk(uri, path);
        if (host is "yandex.ru" or "ya.ru")
        {
            // Requires 8 to 32 digits after /video/preview/ or /video/touch/preview/.
            var m = Regex.Match(path, @"/video/(?:touch/)?preview/(\d{8,32})");
            if (!m.Success) return null;
            var id = m.Groups[1].Value;
            return new("yandex", id, $"https://yandex.ru/video/preview/{id}");
        }
        return null;
    }

    private static ChannelVideoRef? Vk(Uri uri, string path)
    {
        var oid = Query(uri.Query, "oid") ?? "";
        var id = Query(uri.Query, "id") ?? "";
        if (Regex.IsMatch(oid, @"^-?\d+$") && Regex.IsMatch(id, @"^\d+$"))
        {
            var full = oid + "_" + id;
            return new("vk", full, "https://vk.com/video" + full);
        }
        var m = Regex.Match(path + uri.Query, @"(?:video|clip)(-?\d+_\d+)");
        return m.Success ? new ChannelVideoRef("vk", m.Groups[1].Value, "https://vk.com/video" + m.Groups[1].Value) : null;
    }

    /// <summary>
    /// Only https URLs pass, and any provider other than "rutube" is checked against the YouTube
    /// image hosts.
    /// </summary>
    public static bool ThumbnailAllowed(string provider, string url)
    {
        url = (url ?? "").Trim();
        if (!url.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return false;
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return false;
        var host = uri.Host.ToLowerInvariant();
        if (host.StartsWith("www.", StringComparison.Ordinal)) host = host[4..];
        var allowed = provider == "rutube"
            ? new[] { "pic.rutube.ru", "preview.rutube.ru" }
            : new[] { "i.ytimg.com", "img.youtube.com" };
        return allowed.Contains(host);
    }

    /// <summary>
    /// Joins both parts as "author - title", or returns whichever part is non-empty, or "".
    /// </summary>
    public static string Credit(string? author, string? title)
    {
        var a = (author ?? "").Trim();
        var t = (title ?? "").Trim();
        if (a.Length > 0 && t.Length > 0) return a + " - " + t;
        return a.Length > 0 ? a : t;
    }

    public static string FileLabel(string? author, string? title, string? fileName)
    {
        var c = Credit(author, title);
        return c.Length > 0 ? c : (fileName ?? "").Trim();
    }

    /// <summary>
    /// The file name becomes the title only when both author and title are blank.
    /// </summary>
    public static (string Artist, string Title) AudioLines(string? author, string? title, string? fileName = null)
    {
        var a = (author ?? "").Trim();
        var t = (title ?? "").Trim();
        if (a.Length == 0 && t.Length == 0)
            return ("", (fileName ?? "").Trim());
        return (a, t);
    }

    private static string? Youtube(string host, string path, string query)
    {
        string? id = null;
        if (host == "youtu.be")
        {
            // Takes the first path segment, so "/abcDEF12345/" gives "abcDEF12345".
            id = path.Trim('/').Split('/')[0];
        }
        else
        {
            var m = YoutubePath.Match(path);
            id = m.Success ? m.Groups[1].Value : Query(query, "v");
        }
        // The id is checked against the 11-character pattern whatever its source, and a missing v
        // parameter yields null.
        return id is not null && YoutubeId.IsMatch(id) ? id : null;
    }

    /// <summary>
    /// Returns the first pair whose unescaped name matches; pairs without "=" are skipped.
    /// </summary>
    private static string? Query(string query, string name)
    {
        foreach (var pair in query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var kv = pair.Split('=', 2);
            if (kv.Length == 2 && string.Equals(Uri.UnescapeDataString(kv[0]), name, StringComparison.Ordinal))
                return Uri.UnescapeDataString(kv[1]);
        }
        return null;
    }

    /// <summary>
    /// Unparseable or relative targets and about: or blob: URLs are allowed. Other non-http(s)
    /// schemes are blocked, and http(s) targets must match the provider's embed host and path.
    /// Unknown providers allow nothing.
    /// </summary>
    public static bool AllowsPlayerNavigation(string provider, string raw)
    {
        if (!Uri.TryCreate(raw, UriKind.Absolute, out var uri)) return true;
        if (string.Equals(uri.Scheme, "about", StringComparison.OrdinalIgnoreCase)
            || string.Equals(uri.Scheme, "blob", StringComparison.OrdinalIgnoreCase))
            return true;
        if (!string.Equals(uri.Scheme, "https", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(uri.Scheme, "http", StringComparison.OrdinalIgnoreCase))
            return false;
        var host = uri.Host.ToLowerInvariant();
        if (host.StartsWith("www.", StringComparison.Ordinal)) host = host[4..];
        var path = uri.AbsolutePath ?? "";
        return provider switch
        {
            "youtube" => (host is "youtube.com" or "youtube-nocookie.com" or "m.youtube.com")
                         && path.StartsWith("/embed", StringComparison.Ordinal),
            "rutube" => host == "rutube.ru"
                        && path.Contains("/play/embed", StringComparison.Ordinal),
            "vk" => host is "vk.com" or "m.vk.com" or "vkvideo.ru"
                    && path.Contains("video_ext.php", StringComparison.Ordinal),
            _ => false
        };
    }
}
