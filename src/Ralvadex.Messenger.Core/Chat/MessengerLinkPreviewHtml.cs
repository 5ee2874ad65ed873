/*
 * Turns the raw HTML of a fetched page into chat link-preview fields, and recognises links to the
 * messenger's own site as chats, numeric IDs or community usernames. Parse is the entry point for
 * previews. It takes title, description, image and icon candidates from meta tags, JSON-like
 * fragments and link tags, HTML-decodes and length-limits the text, drops challenge or
 * access-denied pages, and resolves image and icon addresses against the page URL.
 * FirstDranelorEntity walks link hits in message text and returns the first own-site link,
 * classified by the shape of its path. The only shared state is the read-only compiled regexes.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;

namespace Ralvadex.Messenger.Core.Chat;

/// <summary>Превью ссылок в чате: OG-теги, тайтл, иконка; сущности Dranelor.ru — разбор ссылок на чаты, профили и сообщества.</summary>
public static class MessengerLinkPreviewHtml
{
    /// <summary>
    /// FirstDranelorEntity fills exactly one of ChatId, Uin or Username and leaves the other two
    /// null; Url keeps the link text as it was found.
    /// </summary>
    public readonly record struct DranelorEntityLink(
        string Url,
        long? ChatId,
        long? Uin,
        string? Username = null);

    /// <summary>
    /// Returns the first qualifying hit, so a later matching link in the same text is ignored;
    /// null, blank text or text with no qualifying link gives null.
    /// </summary>
    public static DranelorEntityLink? FirstDranelorEntity(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return null;
        foreach (var hit in MessengerLinkUrls.Find(text))
        {
            // Hits without an explicit http or https prefix are skipped before any parsing, so
            // bare-domain mentions never count.
            if (!hit.Display.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                && !hit.Display.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                continue;
            var url = hit.Display;
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)
                || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
                || !IsDranelorHost(uri.Host))
                continue;

            var segs = uri.AbsolutePath.Trim('/')
                .Split('/', StringSplitOptions.RemoveEmptyEntries);
            // For example, /chat/42 gives ChatId 42, while /chat/0 fails the positive check and,
            // having two segments, matches nothing else, so the loop moves on to the next hit.
            if (segs.Length == 2
                && segs[0].Equals("chat", StringComparison.OrdinalIgnoreCase)
                && long.TryParse(segs[1], NumberStyles.None, CultureInfo.InvariantCulture, out var cid)
                && cid > 0)
                return new DranelorEntityLink(url, cid, null, null);

            if (segs.Length == 1)
            {
                // The digit test runs before the username check, so /12345 becomes a Uin; a
                // username cannot collide with it because the username regex requires a leading
                // letter.
                var seg0 = segs[0];
                // Только цифры — вход через /ID (найденный чат или профиль).
                if (seg0.All(char.IsDigit)
                    && long.TryParse(seg0, NumberStyles.None, CultureInfo.InvariantCulture, out var eid)
                    && eid > 0)
                    return new DranelorEntityLink(url, null, eid, null);

                // The URL is parsed a second time here so that this branch applies exactly the
                // same host and path rules as the public method.
                var username = ParseCommunityUsername(url);
                if (username != null)
                    return new DranelorEntityLink(url, null, null, username);
            }
        }

        return null;
    }

    /// <summary>
    /// Accepts the bare domain or any subdomain; the leading dot in the suffix keeps a host that
    /// merely ends with the same letters from matching.
    /// </summary>
    private static bool IsDranelorHost(string host) =>
        host.Equals("dranelor.ru", StringComparison.OrdinalIgnoreCase)
        || host.EndsWith(".dranelor.ru", StringComparison.OrdinalIgnoreCase);

    /// <summary><c>https://dranelor.ru/username</c> — сообщество/канал по @username.</summary>
    public static string? ParseCommunityUsername(string? raw)
    {
        // Null input is treated as empty, which fails absolute-URI parsing and returns null.
        if (!Uri.TryCreate((raw ?? "").Trim(), UriKind.Absolute, out var uri))
            return null;
        if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
            return null;
        if (!IsDranelorHost(uri.Host))
            return null;

        var segs = uri.AbsolutePath.Trim('/')
            .Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (segs.Length != 1)
            return null;

        var username = segs[0];
        // The pattern allows 5 to 32 characters: a leading letter, 3 to 30 letters, digits or
        // underscores, and a final letter or digit. A double underscore is rejected separately, so
        // news_feed passes but news__feed does not.
        if (!UsernameRegex.IsMatch(username)
            || username.Contains("__", StringComparison.Ordinal))
            return null;

        return username;
    }

    public static string? FirstOpenUrl(string? text) =>
        MessengerLinkUrls.FirstOpenUrl(text);

    /// <summary>
    /// The page URL is escaped whole into the query so that its own ? and &amp; cannot break the
    /// outer query; the icon size is fixed at 64.
    /// </summary>
    public static string GoogleFaviconUrl(string pageUrl) =>
        "https://t0.gstatic.com/faviconV2?client=SOCIAL&type=FAVICON&fallback_opts=TYPE,SIZE,URL&url=" +
        Uri.EscapeDataString(pageUrl) + "&size=64";

    /// <summary>Хост без www — показываем вместо имени сайта, если <c>og:site_name</c> пустой.</summary>
    public static string? HostLabel(string pageUrl)
    {
        if (!Uri.TryCreate(pageUrl, UriKind.Absolute, out var uri))
            return null;
        var host = uri.Host;
        if (host.StartsWith("www.", StringComparison.OrdinalIgnoreCase))
            host = host[4..];

        return host.Length > 0 ? host : null;
    }

    public static Parsed Parse(string? html, string pageUrl)
    {
        // Blank HTML yields a Parsed with every field null, and no extraction is attempted.
        if (string.IsNullOrWhiteSpace(html))
            return new Parsed(null, null, null, null);

        var title = Decode(ExtractPageTitle(html));
        var description = Decode(ExtractPageDescription(html));
        // A title or description from a bot-check or access-denied page is discarded on its own,
        // while any image or icon still found is kept.
        if (IsBlockedPreview(title))
            title = null;
        if (IsBlockedPreview(description))
            description = null;
        // The image is not passed through Decode, so ResolveHttp handles the &amp; entity itself.
        var imageUrl = ResolveHttp(ExtractPageImage(html), pageUrl);

        // если тайтл — просто хост, без каких-либо метаданных — пропускаем, чтобы показать чистое имя сайта
        var host = HostLabel(pageUrl);
        var siteName = Decode(ExtractMeta(html, "og:site_name"));
        // For example, if the title is Example, og:site_name is Example, and there is no
        // description or image, the title is nulled so the card shows only the site name or host.
        if (title != null
            && description == null
            && imageUrl == null
            && ((siteName != null && title.Equals(siteName, StringComparison.OrdinalIgnoreCase))
                || (host != null && title.Equals(host, StringComparison.OrdinalIgnoreCase))))
            title = null;

        return new Parsed(
            string.IsNullOrWhiteSpace(title) ? null : title,
            string.IsNullOrWhiteSpace(description) ? null : description,
            ResolveFavicon(html, pageUrl),
            imageUrl);
    }

    /// <summary>
    /// Candidates are taken in priority order: og or twitter title, then a JSON headline, then the
    /// title tag with inner tags stripped and whitespace collapsed. The first candidate that
    /// differs from og:site_name wins. If all of them equal the site name, the first candidate is
    /// returned anyway.
    /// </summary>
    private static string? ExtractPageTitle(string html)
    {
        var siteName = ExtractMeta(html, "og:site_name");
        var raw = ExtractMeta(html, "og:title", "twitter:title");
        var headline = UnescapeJson(HeadlineRegex.Match(html));
        var tm = TitleTagRegex.Match(html);
        var titleTag = tm.Success
            ? WhitespaceRegex.Replace(StripTagsRegex.Replace(tm.Groups[1].Value, " "), " ").Trim()
            : null;
        if (string.IsNullOrWhiteSpace(titleTag))
            titleTag = null;

        var candidates = new[] { raw, headline, titleTag }
            .Where(c => !string.IsNullOrWhiteSpace(c))
            .Select(c => c!.Trim())
            .ToList();
        if (candidates.Count == 0)
            return null;

        foreach (var candidate in candidates)
        {
            if (siteName is null || !string.Equals(candidate, siteName, StringComparison.OrdinalIgnoreCase))
                return candidate;
        }

        return candidates[0];
    }

    private static string? ExtractPageImage(string html)
    {
        var m = ExtractMeta(
            html,
            "og:image:secure_url", "og:image", "og:image:url", "twitter:image", "twitter:image:src");
        if (!string.IsNullOrWhiteSpace(m))
            return m.Trim();

        // A nested image object with a url is tried before a plain image string. Both captures are
        // capped at 2000 characters, so a longer value does not match at all rather than being
        // cut.
        var ldImage = Regex.Match(html, "\"image\"\\s*:\\s*\\{\\s*\"url\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.){1,2000})\"", RegexOptions.IgnoreCase);
        if (ldImage.Success)
            return UnescapeJson(ldImage);

        return UnescapeJson(Regex.Match(html, "\"image\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.){1,2000})\"", RegexOptions.IgnoreCase));
    }

    private static bool IsBlockedPreview(string? title)
    {
        if (string.IsNullOrWhiteSpace(title))
            return false;
        // Matching is a lower-cased substring test, so a normal page whose title merely contains
        // one of these phrases is dropped too.
        var t = title.ToLowerInvariant();

        return t.Contains("just a moment")
               || t.Contains("attention required")
               || t.Contains("access denied")
               || t.Contains("qrator")
               || t.Contains("доступ ограничен")
               || t.Contains("доступ запрещ")
               || t.Contains("не робот")
               || t.Contains("checking your browser")
               || t.Contains("cloudflare");
    }

    /// <summary>Превращает ссылку из meta/json-ld в абсолютный http(s) URL.</summary>
    private static string? ResolveHttp(string? raw, string pageUrl)
    {
        var u = raw?.Trim();
        if (string.IsNullOrEmpty(u))
            return null;

        // Addresses that start with data: are refused, and protocol-relative ones are assumed to
        // be https.
        u = u.Replace("&amp;", "&", StringComparison.Ordinal);
        if (u.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
            return null;
        if (u.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            || u.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            return u;
        if (u.StartsWith("//", StringComparison.Ordinal))
            return "https:" + u;
        if (!Uri.TryCreate(pageUrl, UriKind.Absolute, out var baseUri))
            return null;

        var origin = baseUri.GetLeftPart(UriPartial.Authority);
        if (u.StartsWith('/'))
            return origin + u;

        return Uri.TryCreate(baseUri, u, out var resolved) ? resolved.AbsoluteUri : null;
    }

    /// <summary>
    /// Meta tags take priority; the JSON description is only a fallback and is capped at 600
    /// characters by its regex.
    /// </summary>
    private static string? ExtractPageDescription(string html) =>
        ExtractMeta(html, "og:description", "twitter:description", "description")
        ?? UnescapeJson(LdDescriptionRegex.Match(html));

    /// <summary>Читает <c>content</c> у первого совпавшего meta-тега (любой порядок атрибутов).</summary>
    private static string? ExtractMeta(string html, params string[] names)
    {
        // Names are tried in the order given, and each name is tried against all three patterns
        // before the next name. The patterns cover name-before-content, content-before-name and an
        // unquoted name. An empty or blank content value is skipped, so the search falls through
        // instead of returning it.
        foreach (var name in names)
        {
            var n = Regex.Escape(name);
            foreach (var pattern in new[]
                     {
                         "<meta\\b[^>]*\\b(?:property|name)\\s*=\\s*[\"']" + n + "[\"'][^>]*\\bcontent\\s*=\\s*[\"']([^\"']*)[\"']",
                         "<meta\\b[^>]*\\bcontent\\s*=\\s*[\"']([^\"']*)[\"'][^>]*\\b(?:property|name)\\s*=\\s*[\"']" + n + "[\"']",
                         "<meta\\b[^>]*\\b(?:property|name)\\s*=\\s*" + n + "\\b[^>]*\\bcontent\\s*=\\s*[\"']([^\"']*)[\"']",
                     })
            {
                var m = Regex.Match(html, pattern, RegexOptions.IgnoreCase | RegexOptions.Singleline);
                if (m.Success && !string.IsNullOrWhiteSpace(m.Groups[1].Value))
                    return m.Groups[1].Value.Trim();
            }
        }

        return null;
    }

    /// <summary>Иконка сайта — favicon или apple-touch-icon из <c>&lt;link&gt;</c>, иначе null.</summary>
    private static string? ResolveFavicon(string html, string pageUrl)
    {
        if (!Uri.TryCreate(pageUrl, UriKind.Absolute, out var baseUri))
            return null;

        // Only rel values of exactly icon, shortcut icon or apple-touch-icon match. A relative
        // href is resolved against the full page URL, and any result whose scheme is not http or
        // https is refused.
        var href = MatchLinkHref(html, "(?:shortcut )?icon|apple-touch-icon");
        if (string.IsNullOrWhiteSpace(href))
            return null;

        if (!Uri.TryCreate(baseUri, href, out var resolved))
            return null;
        if (resolved.Scheme != Uri.UriSchemeHttp && resolved.Scheme != Uri.UriSchemeHttps)
            return null;

        return resolved.AbsoluteUri;
    }

    private static string? MatchLinkHref(string html, string relPattern)
    {
        // href до/после rel в любом порядке атрибутов
        var m = Regex.Match(
            html,
            "<link\\s[^>]*rel\\s*=\\s*[\"'](" + relPattern + ")[\"'][^>]*href\\s*=\\s*[\"']([^\"']+)[\"']",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);

        // The rel-before-href form wins whenever it matches anywhere in the page, even if an
        // href-before-rel tag comes earlier.
        if (m.Success && !string.IsNullOrWhiteSpace(m.Groups[2].Value))
            return m.Groups[2].Value.Trim();

        var m2 = Regex.Match(
            html,
            "<link\\s[^>]*href\\s*=\\s*[\"']([^\"']+)[\"'][^>]*rel\\s*=\\s*[\"'](" + relPattern + ")[\"']",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);

        return m2.Success && !string.IsNullOrWhiteSpace(m2.Groups[1].Value)
            ? m2.Groups[1].Value.Trim()
            : null;
    }

    private static string? UnescapeJson(Match m)
    {
        if (!m.Success)
            return null;

        var t = m.Groups[1].Value
            .Replace("\\\"", "\"", StringComparison.Ordinal)
            .Replace("\\/", "/", StringComparison.Ordinal)
            .Trim();

        return string.IsNullOrWhiteSpace(t) ? null : t;
    }

    private static string? Decode(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return null;

        var t = WebUtility.HtmlDecode(raw);
        t = WhitespaceRegex.Replace(t, " ").Trim();

        // HTML entities are decoded and whitespace runs collapsed before the 280-character cut, so
        // the limit counts visible characters rather than markup.
        return t.Length > 280 ? t[..280] : t.Length > 0 ? t : null;
    }

    private static string TrimUrlTail(string url)
    {
        var end = url.Length;
        while (end > 0
               && url[end - 1] is '!' or '"' or '\'' or ')' or ',' or '.' or ':' or ';' or '?' or ']' or '}' or '»' or '›')
            end--;

        return end == url.Length ? url : url[..end];
    }

    private static readonly Regex UsernameRegex = new(
        "^[A-Za-z][A-Za-z0-9_]{3,30}[A-Za-z0-9]$",
        RegexOptions.CultureInvariant | RegexOptions.Compiled);

    /// <summary>
    /// The lazy match stops at the first closing title tag, and the unescaped class lets the title
    /// span line breaks.
    /// </summary>
    private static readonly Regex TitleTagRegex = new(
        @"<title[^>]*>([\s\S]*?)</title>",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Capped at 400 characters; a longer headline does not match, so the title tag is used
    /// instead.
    /// </summary>
    private static readonly Regex HeadlineRegex = new(
        @"""headline""\s*:\s*""((?:[^""\\]|\\.){1,400})""",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex LdDescriptionRegex = new(
        @"""description""\s*:\s*""((?:[^""\\]|\\.){1,600})""",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex StripTagsRegex = new(@"<[^>]+>", RegexOptions.Compiled);

    private static readonly Regex WhitespaceRegex = new(@"\s+", RegexOptions.Compiled);

    /// <summary>
    /// FaviconUrl is null when the page has no usable icon link tag; ImageUrl is null when no image
    /// source resolves to an http(s) address.
    /// </summary>
    public sealed record Parsed(string? Title, string? Description, string? FaviconUrl, string? ImageUrl = null);
}
