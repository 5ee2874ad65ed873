/*
 * Turns a chat message DTO into the list of media items the feed shows, and decides how they are
 * laid out and captioned. ResolveFeedMedia picks the video or image path from the message type.
 * Each path tries its sources in a fixed order: typed attachments first, then album URI entries
 * (image path only), then a JSON media payload in PlainText, then a bare id or URL in PlainText.
 * Media ids become a bff/api/media/{id}/preview path, and every path is joined to baseUrl through
 * AbsoluteUrl. The counting helpers size the album grid, and the caption helpers drop plain text
 * that is only a media reference.
 */
using System.Text.Json;
using Ralvadex.Messenger.Core.Models;

namespace Ralvadex.Messenger.Core.Chat;

/// <summary>Резолв медиа для отображения в ленте (как SignalR / PHP).</summary>
public static class ChatMediaResolver
{
    /// <summary>
    /// The type is trimmed and lowercased, so " Video " takes the video path; null and every other
    /// type take the image path.
    /// </summary>
    public static IReadOnlyList<MediaItem> ResolveFeedMedia(ChatMessageDto m, string baseUrl)
    {
        var mt = (m.MessageType ?? "").Trim().ToLowerInvariant();
        if (mt is "video" or "video_note")
            return ResolveVideoItems(m, baseUrl);
        return ResolveImageItems(m, baseUrl);
    }

    /// <summary>Альбом сетки — сервер AlbumBlockShown (2+ медиа).</summary>
    public static bool ShowsAlbumBlock(ChatMessageDto m)
    {
        // Deleted messages never get an album block, whatever media they still carry.
        if (!string.IsNullOrWhiteSpace(m.DeletedAt) || m.IsDeletedForEveryone == true)
            return false;
        var mt = (m.MessageType ?? "").Trim().ToLowerInvariant();
        if (mt is "video" or "video_note")
            return false;
        // A message with slot count 3 but a single album URI counts as 3 here, so it still shows
        // the grid.
        return MediaItemCount(m) >= 2;
    }

    /// <summary>Как srv/ChatMessageExtensions.IsVisualMediaMessage.</summary>
    public static bool IsVisualMediaMessage(ChatMessageDto m)
    {
        if (!string.IsNullOrWhiteSpace(m.DeletedAt) || m.IsDeletedForEveryone == true)
            return false;
        var mt = (m.MessageType ?? "").Trim().ToLowerInvariant();
        if (mt is "image" or "media" or "album")
            return true;
        // Any one image-like attachment is enough, even if other attachments are videos.
        if (m.Attachments is { Count: > 0 } && m.Attachments.Any(IsImageAttachment))
            return true;
        if (m.ImageAlbumUris is { Count: > 0 })
            return true;
        // With no type, attachment or album hint left, a JSON media payload in the text still
        // marks the message as visual.
        return LooksLikeMediaJson(m.PlainText?.Trim() ?? "");
    }

    /// <summary>Как srv MediaItemCount: слоты альбома, вложения, dedupe через reserved.</summary>
    public static int MediaItemCount(ChatMessageDto m)
    {
        var mt = (m.MessageType ?? "").Trim().ToLowerInvariant();
        // The reserved count already takes the maximum of slots, image-tagged URIs, JSON image
        // items and image attachments; the raw URI count is added because it includes untagged and
        // video entries. With slot 1 and URIs "image|a" and "video|b", reserved is 1 and the
        // result is 2.
        if (mt == "image")
        {
            var reserved = ImageReservedSlotCount(m);
            var fromAlbum = m.ImageAlbumUris?.Count ?? 0;
            return Math.Max(reserved, fromAlbum);
        }

        // For these types every attachment and every JSON item counts, not only images.
        if (mt is "media" or "album")
            return ReservedSlotCount(m);

        // Other types take the largest of the declared slots, the URI count and the image
        // attachment count; the three are never summed.
        var slot = m.ImageAlbumSlotCount ?? 0;
        var uris = m.ImageAlbumUris?.Count ?? 0;
        var att = ImageAttachments(m).Count();
        return Math.Max(slot, Math.Max(uris, att));
    }

    public static IReadOnlyList<MediaItem> ResolveImageItems(ChatMessageDto m, string baseUrl)
    {
        // Attachments win outright: if any image attachment resolves, album URIs and PlainText are
        // ignored.
        var items = ImageAttachments(m)
            .Select(a => ToItem(a, baseUrl))
            .Where(i => i != null)
            .Cast<MediaItem>()
            .ToList();
        if (items.Count > 0)
            return items;

        // Untagged album entries and JSON items default to video only when the message type itself
        // is video.
        var defaultType = string.Equals(m.MessageType, "video", StringComparison.OrdinalIgnoreCase) ? "video" : "image";

        if (m.ImageAlbumUris is { Count: > 0 })
        {
            // Entries tagged video| are dropped. Untagged entries take defaultType, so for a
            // video-typed message they are dropped as well.
            var fromUris = m.ImageAlbumUris
                .Select(u => DecodeAlbumEntry(u, defaultType))
                .Where(x => x.Type == "image")
                .Select(x => FromRaw(x.Raw, baseUrl, "image"))
                .Where(i => i != null)
                .Cast<MediaItem>()
                .ToList();

            var raw = m.PlainText?.Trim() ?? "";
            if (LooksLikeMediaJson(raw))
            {
                var fromJson = ParseJsonItems(raw, defaultType, baseUrl).Where(i => i.Kind == "image").ToList();
                // The JSON payload replaces the URI list only when it yields strictly more images;
                // on a tie the URIs are kept.
                if (fromJson.Count > fromUris.Count)
                    return fromJson;
            }

            return fromUris;
        }

        var p = m.PlainText?.Trim() ?? "";
        if (LooksLikeMediaJson(p))
            return ParseJsonItems(p, defaultType, baseUrl).Where(i => i.Kind == "image").ToList();
        // An image message whose text is a single id, path or URL becomes one item.
        if (string.Equals(m.MessageType, "image", StringComparison.OrdinalIgnoreCase) &&
            !string.IsNullOrWhiteSpace(p) &&
            !LooksLikeMediaJson(p))
        {
            var one = FromRaw(p, baseUrl, "image");
            if (one != null)
                return new[] { one };
        }

        return Array.Empty<MediaItem>();
    }

    /// <summary>
    /// Same order as the image path, but album URIs are never consulted for video.
    /// </summary>
    private static IReadOnlyList<MediaItem> ResolveVideoItems(ChatMessageDto m, string baseUrl)
    {
        var items = VideoAttachments(m)
            .Select(a => ToVideoItem(a, baseUrl))
            .Where(i => i != null)
            .Cast<MediaItem>()
            .ToList();
        if (items.Count > 0)
            return items;

        var raw = m.PlainText?.Trim() ?? "";
        if (LooksLikeMediaJson(raw))
        {
            // Only items whose kind is video are kept; untagged entries get video as their
            // default, so they stay.
            var fromJson = ParseJsonItems(raw, "video", baseUrl).Where(i => i.Kind == "video").ToList();
            if (fromJson.Count > 0)
                return fromJson;
        }

        // Any other non-empty text is treated as one video reference, for example a numeric id or
        // a URL.
        if (!string.IsNullOrWhiteSpace(raw) && !LooksLikeMediaJson(raw))
        {
            var one = FromRaw(raw, baseUrl, "video");
            if (one != null)
                return new[] { one };
        }

        return Array.Empty<MediaItem>();
    }

    /// <summary>Подпись под медиа, без base64/JSON/UUID (как srv StripBase64).</summary>
    public static string? CaptionText(ChatMessageDto m)
    {
        // An explicit caption is preferred unless it is itself just a media id, URL or JSON
        // payload.
        if (!string.IsNullOrWhiteSpace(m.ImageCaption))
        {
            var c = m.ImageCaption.Trim();
            if (!IsBareMediaIdOrUrl(c))
                return c;
        }

        var raw = m.PlainText?.Trim();
        if (string.IsNullOrEmpty(raw))
            return null;

        // For a JSON payload only its caption field can become the caption; the rest of the JSON
        // is never shown.
        if (LooksLikeMediaJson(raw))
            return CaptionFromMediaJson(raw);

        if (IsBareMediaIdOrUrl(raw))
            return null;

        // Plain text that is not a media reference is the caption, trimmed.
        return raw;
    }

    /// <summary>Как srv messages JS: вытаскивает caption из JSON ленты.</summary>
    public static string? CaptionFromMediaJson(string raw)
    {
        // Returns null for non-JSON input, a missing or non-string caption, or a caption that is
        // only a media reference. Malformed JSON is caught and also gives null.
        if (string.IsNullOrWhiteSpace(raw) || !LooksLikeMediaJson(raw))
            return null;
        try
        {
            using var doc = JsonDocument.Parse(raw);
            if (!doc.RootElement.TryGetProperty("caption", out var cap) || cap.ValueKind != JsonValueKind.String)
                return null;
            var text = cap.GetString()?.Trim();
            if (string.IsNullOrEmpty(text) || IsBareMediaIdOrUrl(text))
                return null;
            return text;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>Для нетекстовых сообщений в plain_text иногда id вложения — скрываем.</summary>
    public static bool HidePlainTextAsMediaPayload(ChatMessageDto m)
    {
        // A null type counts as text, so plain text is never hidden for text, system or empty
        // types.
        var mt = (m.MessageType ?? "text").Trim().ToLowerInvariant();
        if (mt is "" or "text" or "system")
            return false;
        return IsBareMediaIdOrUrl(m.PlainText ?? "");
    }

    /// <summary>
    /// True for media JSON, known URL, scheme and path prefixes, rooted paths, and ids. "42" gives
    /// true through TryParseMediaId, while "0" gives false because plain ids must be positive.
    /// </summary>
    public static bool IsBareMediaIdOrUrl(string? t)
    {
        t = t?.Trim();
        if (string.IsNullOrWhiteSpace(t))
            return false;
        if (LooksLikeMediaJson(t))
            return true;
        if (t.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
            t.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ||
            t.StartsWith("file://", StringComparison.OrdinalIgnoreCase) ||
            t.StartsWith("bff/", StringComparison.OrdinalIgnoreCase) ||
            t.StartsWith("/bff/", StringComparison.OrdinalIgnoreCase) ||
            t.StartsWith("image|", StringComparison.OrdinalIgnoreCase) ||
            t.StartsWith("video|", StringComparison.OrdinalIgnoreCase) ||
            t.StartsWith("/storage/", StringComparison.OrdinalIgnoreCase) ||
            Path.IsPathRooted(t))
            return true;
        if (TryParseMediaId(t) is not null)
            return true;
        return false;
    }

    private static IEnumerable<MediaDescriptorDto> ImageAttachments(ChatMessageDto m)
    {
        if (m.Attachments is null)
            yield break;
        // Attachments without a Position sort last, and Id breaks ties so the order is stable.
        foreach (var a in m.Attachments.OrderBy(x => x.Position ?? int.MaxValue).ThenBy(x => x.Id))
        {
            if (IsImageAttachment(a))
                yield return a;
        }
    }

    private static bool IsImageAttachment(MediaDescriptorDto a)
    {
        var kind = (a.Kind ?? "").Trim().ToLowerInvariant();
        if (kind.Contains("video"))
            return false;
        if (kind is "image" or "photo" or "media" or "")
            return true;
        // An unrecognised kind falls back to the mime type.
        return (a.MimeType ?? "").ToLowerInvariant().StartsWith("image/");
    }

    private static IEnumerable<MediaDescriptorDto> VideoAttachments(ChatMessageDto m)
    {
        if (m.Attachments is null)
            yield break;
        foreach (var a in m.Attachments.OrderBy(x => x.Position ?? int.MaxValue).ThenBy(x => x.Id))
        {
            var kind = (a.Kind ?? "").Trim().ToLowerInvariant();
            var mime = (a.MimeType ?? "").ToLowerInvariant();
            if (kind.Contains("video") || mime.StartsWith("video/"))
                yield return a;
        }
    }

    private static MediaItem? ToVideoItem(MediaDescriptorDto a, string baseUrl)
    {
        // Videos use only PreviewUrl and never FullUrl, so the item URL is always a preview path.
        var preview = FirstNonEmpty(a.PreviewUrl);
        if (string.IsNullOrWhiteSpace(preview))
            preview = $"bff/api/media/{a.Id}/preview";
        else if (LooksLikeBffMedia(preview, a.Id) && !preview.Contains("/preview", StringComparison.OrdinalIgnoreCase))
            preview = EnsurePreviewPath(preview);

        var url = AbsoluteUrl(baseUrl, preview);
        return url is null
            ? null
            : new MediaItem(a.Id, url, "video", a.Width, a.Height, a.DurationMs);
    }

    private static MediaItem? ToItem(MediaDescriptorDto a, string baseUrl)
    {
        // Images fall back to FullUrl when PreviewUrl is blank, and to the generated preview path
        // when both are blank.
        var preview = FirstNonEmpty(a.PreviewUrl, a.FullUrl);
        if (string.IsNullOrWhiteSpace(preview))
            preview = $"bff/api/media/{a.Id}/preview";
        else if (LooksLikeBffMedia(preview, a.Id) && !preview.Contains("/preview", StringComparison.OrdinalIgnoreCase))
            preview = EnsurePreviewPath(preview);

        var url = AbsoluteUrl(baseUrl, preview);
        return url is null ? null : new MediaItem(a.Id, url, "image", a.Width, a.Height);
    }

    private static MediaItem? FromRaw(string raw, string baseUrl, string kind)
    {
        var val = raw.Trim();
        if (string.IsNullOrEmpty(val))
            return null;

        var id = TryParseMediaId(val);
        // Ids given as a bff path or a number are rewritten to the preview endpoint, so
        // "bff/api/media/5/full" becomes base + "/bff/api/media/5/preview". Text starting with
        // http is used as is.
        if (id is not null && !val.StartsWith("http", StringComparison.OrdinalIgnoreCase))
        {
            var idUrl = AbsoluteUrl(baseUrl, $"bff/api/media/{id.Value}/preview");
            return idUrl is null ? null : new MediaItem(id.Value, idUrl, kind, null, null);
        }

        // The parsed id, if any, is still attached to the item.
        var url = AbsoluteUrl(baseUrl, val);
        return url is null ? null : new MediaItem(id, url, kind, null, null);
    }

    private static (string Type, string Raw) DecodeAlbumEntry(string value, string defaultType)
    {
        // The prefix match ignores case, but the returned type is always lowercase. "IMAGE|x/1"
        // gives ("image", "x/1").
        if (value.StartsWith("image|", StringComparison.OrdinalIgnoreCase))
            return ("image", value[(value.IndexOf('|') + 1)..]);
        if (value.StartsWith("video|", StringComparison.OrdinalIgnoreCase))
            return ("video", value[(value.IndexOf('|') + 1)..]);
        return (defaultType, value);
    }

    /// <summary>
    /// Three shapes are tried in order: a media_items array, then a media_ids array, then a root
    /// media_id or id; the first that yields items wins. Any exception ends parsing and returns
    /// whatever items were gathered.
    /// </summary>
    private static List<MediaItem> ParseJsonItems(string raw, string defaultType, string baseUrl)
    {
        var list = new List<MediaItem>();
        try
        {
            using var doc = JsonDocument.Parse(raw);
            var root = doc.RootElement;

            if (root.TryGetProperty("media_items", out var arr) && arr.ValueKind == JsonValueKind.Array)
            {
                foreach (var el in arr.EnumerateArray())
                {
                    long mid = 0;
                    // media_id is preferred over id. A non-integer value leaves mid at 0, and the
                    // element is skipped.
                    if (el.TryGetProperty("media_id", out var mediaIdEl))
                        mediaIdEl.TryGetInt64(out mid);
                    else if (el.TryGetProperty("id", out var idEl))
                        idEl.TryGetInt64(out mid);
                    if (mid <= 0)
                        continue;
                    var type = el.TryGetProperty("type", out var tEl) ? (tEl.GetString() ?? "") : "";
                    // Only a type containing "video" forces video. Any other type, including
                    // "image", takes defaultType.
                    var kind = type.Contains("video", StringComparison.OrdinalIgnoreCase) ? "video" : defaultType;
                    var url = AbsoluteUrl(baseUrl, $"bff/api/media/{mid}/preview");
                    if (url is not null)
                        list.Add(new MediaItem(mid, url, kind, null, null));
                }

                if (list.Count > 0)
                    return list;
            }

            if (root.TryGetProperty("media_ids", out var ids) && ids.ValueKind == JsonValueKind.Array)
            {
                foreach (var idEl in ids.EnumerateArray())
                {
                    // Non-integer and non-positive ids are skipped.
                    if (!idEl.TryGetInt64(out var mid) || mid <= 0)
                        continue;
                    var url = AbsoluteUrl(baseUrl, $"bff/api/media/{mid}/preview");
                    if (url is not null)
                        list.Add(new MediaItem(mid, url, defaultType, null, null));
                }

                if (list.Count > 0)
                    return list;
            }

            // The root fallback produces at most one item.
            long rootId = 0;
            if (root.TryGetProperty("media_id", out var rootMediaIdEl))
                rootMediaIdEl.TryGetInt64(out rootId);
            else if (root.TryGetProperty("id", out var rootIdEl))
                rootIdEl.TryGetInt64(out rootId);

            if (rootId > 0)
            {
                var url = AbsoluteUrl(baseUrl, $"bff/api/media/{rootId}/preview");
                if (url is not null)
                    list.Add(new MediaItem(rootId, url, defaultType, null, null));
            }
        }
        catch
        {
            // не JSON
        }

        return list;
    }

    /// <summary>Сколько слотов занято: альбом + вложения + сырой JSON в plain_text.</summary>
    private static int ImageReservedSlotCount(ChatMessageDto m)
    {
        // Sources are combined by maximum, not sum, because they usually describe the same media.
        // With 2 image URIs, 3 JSON images and 1 attachment, the result is 3.
        var defaultType = string.Equals(m.MessageType, "video", StringComparison.OrdinalIgnoreCase) ? "video" : "image";
        var fromUris = m.ImageAlbumUris?.Count(u => DecodeAlbumEntry(u, defaultType).Type == "image") ?? 0;
        var raw = m.PlainText?.Trim() ?? "";
        var fromJson = LooksLikeMediaJson(raw)
            ? ParseJsonItems(raw, defaultType, "https://x").Count(i => i.Kind == "image")
            : 0;
        var fromAtt = ImageAttachments(m).Count();
        return Math.Max(m.ImageAlbumSlotCount ?? 0, Math.Max(fromUris, Math.Max(fromJson, fromAtt)));
    }

    private static int ReservedSlotCount(ChatMessageDto m)
    {
        var slot = m.ImageAlbumSlotCount ?? 0;
        var uris = m.ImageAlbumUris?.Count ?? 0;
        var raw = m.PlainText?.Trim() ?? "";
        var defaultType = string.Equals(m.MessageType, "video", StringComparison.OrdinalIgnoreCase) ? "video" : "image";
        // Unlike the image count, every JSON item and every attachment counts here, whatever its
        // kind.
        var fromJson = LooksLikeMediaJson(raw) ? ParseJsonItems(raw, defaultType, "https://x").Count : 0;
        var att = m.Attachments?.Count ?? 0;
        return Math.Max(slot, Math.Max(uris, Math.Max(fromJson, att)));
    }

    public static bool LooksLikeMediaJson(string raw)
    {
        // A text test only: it must start with '{' and mention one of the three quoted keys. It
        // does not parse the JSON, so callers that parse still catch JSON errors.
        var t = raw.Trim();
        if (!t.StartsWith('{'))
            return false;
        return t.Contains("\"media_id\"", StringComparison.Ordinal)
               || t.Contains("\"media_ids\"", StringComparison.Ordinal)
               || t.Contains("\"media_items\"", StringComparison.Ordinal);
    }

    private static long? TryParseMediaId(string raw)
    {
        // Leading slashes are removed, so "/bff/api/media/12/preview" gives 12 from the first
        // segment after the prefix. Otherwise the whole text must be a positive integer.
        var t = raw.Trim().TrimStart('/');
        if (t.StartsWith("bff/api/media/", StringComparison.OrdinalIgnoreCase))
        {
            var parts = t[("bff/api/media/".Length)..].Split('/', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length > 0 && long.TryParse(parts[0], out var id))
                return id;
        }

        if (long.TryParse(t, out var plain) && plain > 0)
            return plain;
        return null;
    }

    private static bool LooksLikeBffMedia(string url, long id) =>
        url.Contains($"media/{id}", StringComparison.OrdinalIgnoreCase);

    private static string EnsurePreviewPath(string url)
    {
        // Trailing slashes are trimmed first, so "…/7/" becomes "…/7/preview" and never
        // "…/7//preview".
        var u = url.TrimEnd('/');
        if (u.EndsWith("/preview", StringComparison.OrdinalIgnoreCase))
            return u;
        return u + "/preview";
    }

    private static string? AbsoluteUrl(string baseUrl, string? url)
    {
        if (string.IsNullOrWhiteSpace(url))
            return null;
        // Absolute http, https, file and pack URLs are returned unchanged.
        if (url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
            url.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ||
            url.StartsWith("file://", StringComparison.OrdinalIgnoreCase) ||
            url.StartsWith("pack://", StringComparison.OrdinalIgnoreCase))
            return url;
        // «/path» — путь на сервере, а не локальный файл.
        if (!url.StartsWith('/') && Path.IsPathRooted(url))
        {
            try
            {
                return new Uri(Path.GetFullPath(url)).AbsoluteUri;
            }
            catch
            {
                return url;
            }
        }
        var b = (baseUrl ?? "").TrimEnd('/');
        if (!url.StartsWith('/'))
            return $"{b}/{url.TrimStart('/')}";
        return $"{b}{url}";
    }

    /// <summary>
    /// Returns the first value that is not blank, trimmed, or null when all are blank.
    /// </summary>
    private static string? FirstNonEmpty(params string?[] values)
    {
        foreach (var v in values)
        {
            if (!string.IsNullOrWhiteSpace(v))
                return v.Trim();
        }

        return null;
    }

    /// <summary>
    /// Kind is "image" or "video" as passed by the resolvers. Width, Height and DurationMs come
    /// only from attachments, and DurationMs only from video attachments.
    /// </summary>
    public sealed record MediaItem(
        long? MediaId,
        string Url,
        string Kind,
        int? Width,
        int? Height,
        int? DurationMs = null);
}
