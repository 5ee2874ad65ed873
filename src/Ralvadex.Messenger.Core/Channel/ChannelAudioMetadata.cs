/*
 * Looks up artist, title and cover for music-service links posted in a chat channel, which gives
 * null on failure so callers can fall back to the link itself. FetchAsync picks a route from the
 * link's provider and kind: Yandex Music REST, Spotify oEmbed, Zvuk GraphQL, or the page's Open
 * Graph tags. Every request goes through SendAsync on one shared HttpClient with a shared cookie
 * container and an 8-second timeout. Text fields are trimmed and cut to 120 characters by Clip,
 * and every cover address must pass CoverUrl. Results with a non-empty title are cached per link
 * for the life of the process; failures are not cached, so they are retried.
 */
namespace Ralvadex.Messenger.Core.Channel
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Net;
    using System.Net.Http;
    using System.Text;
    using System.Text.Json;
    using System.Text.RegularExpressions;
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// Поиск тегов цифрового потока по адресу в чате. Яндекс Музыка — публичные методы api.music.yandex.net (без входа),
    /// Spotify — oEmbed, Звук — GraphQL с запасным чтением og-меток, ВКонтакте — og-метки страницы.
    /// <para>
    /// Любой отказ даёт null, а вызывающая сторона подставляет адрес, поэтому плохой ответ всегда обходится дешевле,
    /// чем неверная надпись. Исключение в том, что отмена токена всегда пробрасывается: иначе выгрузка канала
    /// оставляла бы после себя обращения к сети.
    /// </para>
    /// </summary>
    public static class ChannelAudioMetadata
    {
        /// <summary>
        /// Общий браузерный UA для запросов к сервисам и загрузки обложек.
        /// </summary>
        public const string UserAgent =
            "Mozilla/5.0 (Linux; Android 14) AppleWebKit/537.36 (KHTML, like Gecko) " +
            "Chrome/120.0.0.0 Mobile Safari/537.36";

        /// <summary>
        /// Shared by the HttpClient handler and by DressImageRequest, so cookies that Zvuk
        /// responses set during metadata lookups are sent again when covers from Zvuk hosts are
        /// downloaded.
        /// </summary>
        private static readonly CookieContainer SharedCookies = new CookieContainer();

        // Запрос GraphQL Звука для вида ссылки: текст запроса, имя операции, ключ ответа и форма разбора.
        private readonly record struct ZvukSpec(
            string Query,
            string Operation,
            string Key,
            string Shape);

        /// <summary>
        /// Declared after SharedCookies because static field initializers run in textual order;
        /// above it, CreateHttpClient would read a container that is not yet assigned.
        /// </summary>
        private static readonly HttpClient Http = CreateHttpClient();

        // Удачный результат сохраняется на каждую ссылку, чтобы не обращаться к сервису повторно.
        private static readonly ConcurrentDictionary<string, ChannelAudioTags> Hits =
            new ConcurrentDictionary<string, ChannelAudioTags>(StringComparer.Ordinal);

        /// <summary>Общее хранилище cookie для запросов метаданных и загрузки обложек.</summary>
        public static CookieContainer Cookies => SharedCookies;

        /// <summary>
        /// Добавляет общий UA, Referer и Cookie к запросам обложек с хостов Звука; остальные запросы не меняются.
        /// </summary>
        public static void DressImageRequest(HttpRequestMessage req, Uri uri)
        {
            var host = uri.Host.ToLowerInvariant();
            if (host.StartsWith("www.", StringComparison.Ordinal))
            {
                host = host[4..];
            }

            // The leading dot in ".zvuk.com" limits the suffix match to real subdomains such as
            // "cdn.zvuk.com", so a host like "notzvuk.com" does not match.
            if (host is not ("zvuk.com" or "m.zvuk.com") &&
                !host.EndsWith(".zvuk.com", StringComparison.Ordinal))
            {
                return;
            }

            req.Headers.TryAddWithoutValidation("User-Agent", UserAgent);
            req.Headers.TryAddWithoutValidation("Referer", "https://zvuk.com/");
            // GetCookieHeader returns only the cookies stored for this address, as an empty string
            // when there are none, and an empty Cookie header is never added.
            var cookie = Cookies.GetCookieHeader(uri);
            if (cookie.Length > 0)
            {
                req.Headers.TryAddWithoutValidation("Cookie", cookie);
            }
        }

        /// <summary>
        /// Одна политика для адресов обложек: только https, без учётных данных в адресе и только с известных хостов
        /// Spotify, Яндекса, Звука и ВКонтакте.
        /// </summary>
        public static string CoverUrl(string raw)
        {
            // Null is treated as empty, and anything longer than 2048 characters is refused before
            // any parsing.
            var value = (raw ?? "").Trim();
            if (value.Length == 0 || value.Length > 2048)
            {
                return null;
            }

            // A protocol-relative address such as "//i.scdn.co/image/x" is given the https scheme
            // before the scheme check below.
            if (value.StartsWith("//", StringComparison.Ordinal))
            {
                value = $"https:{value}";
            }

            if (!value.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            if (!Uri.TryCreate(value, UriKind.Absolute, out var uri))
            {
                return null;
            }

            // Учётные записи «https://user@host/…» — классический обход проверки хоста.
            if (!string.IsNullOrEmpty(uri.UserInfo))
            {
                return null;
            }

            // The host is normalized only for the comparison; the method returns the original
            // trimmed value, not a rebuilt address.
            var host = uri.Host.ToLowerInvariant();
            if (host.StartsWith("www.", StringComparison.Ordinal))
            {
                host = host[4..];
            }

            // Hosts in the first list match only exactly, while the five suffix checks also admit
            // subdomains. So "i.scdn.co" passes, but "x.avatars.yandex.net" is refused.
            var hostOk =
                host is "scdn.co" or "spotifycdn.com" or "avatars.yandex.net" or
                    "avatars.mds.yandex.net" or "zvuk.com" or "m.vk.com" or
                    "userapi.com" or "vkuser.net" or "vk.com" ||
                // Обложки отдаются и с поддоменов.
                host.EndsWith(".scdn.co", StringComparison.Ordinal) ||
                host.EndsWith(".spotifycdn.com", StringComparison.Ordinal) ||
                host.EndsWith(".zvuk.com", StringComparison.Ordinal) ||
                host.EndsWith(".userapi.com", StringComparison.Ordinal) ||
                host.EndsWith(".vkuser.net", StringComparison.Ordinal);
            return hostOk ? value : null;
        }

        /// <summary>
        /// Обложка Яндекса: «%%» заменяется размером, адреса без схемы получают «https».
        /// </summary>
        public static string YandexCover(string raw)
        {
            // Yandex fields can hold the literal text "null", which counts as no cover.
            var value = (raw ?? "").Trim();
            if (value.Length == 0 || value == "null")
            {
                return null;
            }

            value = value.Replace("%%", "200x200", StringComparison.Ordinal);
            if (value.StartsWith("//", StringComparison.Ordinal))
            {
                value = $"https:{value}";
            }

            if (!value.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            {
                value = $"https://{value}";
            }

            return CoverUrl(value);
        }

        /// <summary>Сборка меток из ответа Яндекса по виду ссылки.</summary>
        public static ChannelAudioTags ParseYandexBody(string json, string kind)
        {
            // Malformed JSON and any exception from the shape-specific parsers both end in null.
            // Any kind other than artist, playlist or album is parsed as a track.
            try
            {
                using var doc = JsonDocument.Parse(json);
                return kind switch
                {
                    "artist" => YandexArtist(doc.RootElement),
                    "playlist" => YandexPlaylist(doc.RootElement),
                    "album" => YandexAlbum(doc.RootElement),
                    _ => YandexTrack(doc.RootElement),
                };
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the cached or freshly fetched tags, or null. Only cancellation of ct escapes as
        /// an exception; all other failures, including unknown providers, become null.
        /// </summary>
        public static async Task<ChannelAudioTags> FetchAsync(ChannelAudioStreamRef stream, CancellationToken ct = default)
        {
            // Удачный результат берётся из кеша, чтобы не обращаться к источнику повторно.
            if (Hits.TryGetValue(stream.Url, out var cached))
            {
                return cached;
            }

            // Stays null for providers the switch does not know, which then fails the title check
            // below.
            ChannelAudioTags found = null;
            try
            {
                // Источник выбирается по провайдеру ссылки.
                found = stream.Provider switch
                {
                    "yandex_music" => await YandexAsync(stream, ct).ConfigureAwait(false),
                    "spotify" => await SpotifyAsync(stream, ct).ConfigureAwait(false),
                    "zvuk" => await ZvukAsync(stream, ct).ConfigureAwait(false),
                    "vk_music" => await OpenGraphAsync(
                        stream.Url,
                        stream.Kind == "playlist",
                        ct).ConfigureAwait(false),
                    _ => null,
                };

                // Если API Яндекса ничего не дал, читаются og-метки страницы.
                if (found is null && stream.Provider == "yandex_music")
                {
                    // The Yandex page is read with keepTitle false, so an og:title such as "Artist
                    // — Song" is split into artist and title.
                    found = await OpenGraphAsync(stream.Url, false, ct).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Отмена пробрасывается наружу; таймаут клиента — обычный отказ.
                throw;
            }
            catch
            {
                // This covers network errors, invalid link addresses and the HttpClient timeout,
                // which arrives as a cancellation not tied to ct. Nothing is cached here, so a
                // later call tries again.
                return null;
            }

            // The pattern rejects both a null result and tags whose Title is null or empty.
            if (found is not { Title.Length: > 0 })
            {
                return null;
            }

            // Two concurrent calls for the same link can both miss the cache and both fetch; the
            // indexer keeps whichever result is written last.
            Hits[stream.Url] = found;
            return found;
        }

        private static async Task<ChannelAudioTags> YandexAsync(
            ChannelAudioStreamRef stream,
            CancellationToken ct)
        {
            // An unparsable link makes the Uri constructor throw, and FetchAsync's catch turns
            // that into null.
            var path = new Uri(stream.Url).AbsolutePath;
            string restPath;
            switch (stream.Kind)
            {
                case "album":
                {
                    // Only the first "/album/<digits>" in the path is used. So
                    // "/album/123/track/456" read as an album gives "123".
                    var albumId = Id(path, @"/album/(\d+)");
                    if (albumId is null)
                    {
                        return null;
                    }

                    restPath = $"albums/{albumId}";
                    break;
                }

                case "artist":
                {
                    var artistId = Id(path, @"/artist/(\d+)");
                    if (artistId is null)
                    {
                        return null;
                    }

                    restPath = $"artists/{artistId}";
                    break;
                }

                case "playlist":
                    // Returns null when the path has no users/<login>/playlists/<id> part, and the
                    // check after the switch stops the request.
                    restPath = YandexPlaylistPath(path);
                    break;

                default:
                {
                    // Номер трека берётся после «/track/».
                    var trackId = Id(path, @"/track/(\d+)");
                    if (trackId is null)
                    {
                        return null;
                    }

                    restPath = $"tracks?track-ids={trackId}&with-positions=false";
                    break;
                }
            }

            if (restPath is null)
            {
                return null;
            }

            var body = await GetStringAsync($"https://api.music.yandex.net/{restPath}", ct, yandex: true)
                .ConfigureAwait(false);
            // A null or empty kind is parsed as a track, the same default the switch above uses
            // for building the path.
            return body is null ? null : ParseYandexBody(body, stream.Kind is { Length: > 0 } k ? k : "track");
        }

        private static string YandexPlaylistPath(string path)
        {
            // For "/users/some.user/playlists/1003" this builds "users/some.user/playlists/1003".
            // The login is escaped, so reserved characters cannot change the API path.
            var m = Regex.Match(path, @"/users/([^/]+)/playlists/(\d+)");
            return m.Success ? $"users/{Uri.EscapeDataString(m.Groups[1].Value)}/playlists/{m.Groups[2].Value}" : null;
        }

        private static async Task<ChannelAudioTags> SpotifyAsync(ChannelAudioStreamRef stream, CancellationToken ct)
        {
            // oEmbed Spotify отдаёт название, автора и обложку без Web API и токенов.
            var body = await GetStringAsync(
                $"https://open.spotify.com/oembed?url={Uri.EscapeDataString(stream.Url)}",
                ct,
                yandex: false).ConfigureAwait(false);
            if (body is null)
            {
                return null;
            }

            try
            {
                using var doc = JsonDocument.Parse(body);
                var title = Clip(Str(doc.RootElement, "title"));
                // A title that is only a service name, such as "Spotify", counts as a failure, so
                // the link is shown instead.
                if (title.Length == 0 || Useless(title))
                {
                    return null;
                }

                // author_name becomes the artist and may be empty. A thumbnail refused by CoverUrl
                // only leaves the cover null and does not fail the lookup.
                return new ChannelAudioTags(
                    Clip(Str(doc.RootElement, "author_name")),
                    title,
                    CoverUrl(Str(doc.RootElement, "thumbnail_url")));
            }
            catch
            {
                return null;
            }
        }

        private static async Task<ChannelAudioTags> ZvukAsync(ChannelAudioStreamRef stream, CancellationToken ct)
        {
            // The id is the run of digits at the very end of the path, so "/track/12345" gives
            // "12345" but "/track/12345/" gives null. An unknown kind also stops here, before any
            // network request.
            var query = ZvukQuery(stream.Kind);
            var id = Id(new Uri(stream.Url).AbsolutePath, @"/(\d+)$");
            if (query is null || id is null)
            {
                return null;
            }
            // A fresh token is requested on every Zvuk lookup; this method does not keep it.
            var token = await ZvukTokenAsync(ct).ConfigureAwait(false);
            if (token is null)
            {
                // Без токена остаются только og-метки страницы.
                return await OpenGraphAsync(stream.Url, false, ct).ConfigureAwait(false);
            }

            // JsonSerializer.Serialize produces quoted and escaped JSON strings, so the query text
            // and id are embedded as valid literals. The id is sent as a string inside the ids
            // array.
            var payload =
                "{\"query\":" + JsonSerializer.Serialize(query.Value.Query) +
                ",\"operationName\":" + JsonSerializer.Serialize(query.Value.Operation) +
                ",\"variables\":{\"ids\":[" + JsonSerializer.Serialize(id) + "]}}";
            using var req = new HttpRequestMessage(HttpMethod.Post, "https://zvuk.com/api/v1/graphql");
            req.Headers.TryAddWithoutValidation("Accept", "application/json");
            req.Headers.TryAddWithoutValidation("User-Agent", UserAgent);
            req.Headers.TryAddWithoutValidation("Referer", "https://zvuk.com/");
            req.Headers.TryAddWithoutValidation("Origin", "https://zvuk.com");
            req.Headers.TryAddWithoutValidation("X-Auth-Token", token);
            req.Content = new StringContent(payload, Encoding.UTF8, "application/json");
            // allowHtml is left false, so an HTML page or bot-check page in place of JSON counts
            // as a failure.
            var body = await SendAsync(req, ct).ConfigureAwait(false);
            if (body is null)
            {
                return null;
            }

            try
            {
                using var doc = JsonDocument.Parse(body);
                // The response must hold data.<Key> as a non-empty array, and only its first
                // element is read.
                if (!doc.RootElement.TryGetProperty("data", out var data) ||
                    !data.TryGetProperty(query.Value.Key, out var nodes) ||
                    nodes.ValueKind != JsonValueKind.Array ||
                    nodes.GetArrayLength() == 0)
                {
                    return null;
                }

                return ZvukTags(nodes[0], query.Value.Shape);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Maps a link kind to its GraphQL request. "abook" shares the release query and
        /// "selection" shares the playlist query. Shape tells ZvukTags which fields hold the artist
        /// and cover.
        /// </summary>
        private static ZvukSpec? ZvukQuery(string kind) => kind switch
        {
            "track" => new ZvukSpec(
                "query getTracks($ids: [ID!]!) { getTracks(ids: $ids) { title artists { title } release { image { src } } } }",
                "getTracks",
                "getTracks",
                "track"),

            "abook" or "release" => new ZvukSpec(
                "query getReleases($ids: [ID!]!) { getReleases(ids: $ids) { title artists { title } image { src } } }",
                "getReleases",
                "getReleases",
                "release"),

            "playlist" or "selection" => new ZvukSpec(
                "query getPlaylists($ids: [ID!]!) { getPlaylists(ids: $ids) { title image { src } } }",
                "getPlaylists",
                "getPlaylists",
                "playlist"),

            "artist" => new ZvukSpec(
                "query getArtists($ids: [ID!]!) { getArtists(ids: $ids) { title image { src } } }",
                "getArtists",
                "getArtists",
                "artist"),

            "podcast" => new ZvukSpec(
                "query getPodcasts($ids: [ID!]!) { getPodcasts(ids: $ids) { title authors { name } image { src } } }",
                "getPodcasts",
                "getPodcasts",
                "podcast"),

            _ => null,
        };

        private static ChannelAudioTags ZvukTags(JsonElement item, string shape)
        {
            // Every shape needs a non-empty title; otherwise there are no tags at all.
            var title = Clip(Str(item, "title"));
            if (title.Length == 0)
            {
                return null;
            }

            return shape switch
            {
                // Трек хранит обложку внутри выпуска.
                "track" => new ChannelAudioTags(
                    Joined(item, "artists", "title"),
                    title,
                    ZvukCover(item.TryGetProperty("release", out var release) ? release : default)),
                "release" => new ChannelAudioTags(Joined(item, "artists", "title"), title, ZvukCover(item)),

                // У подборки и артиста исполнителя нет.
                "playlist" or "artist" => new ChannelAudioTags("", title, ZvukCover(item)),
                "podcast" => new ChannelAudioTags(Joined(item, "authors", "name"), title, ZvukCover(item)),
                _ => null,
            };
        }

        /// <summary>
        /// Returns null when the node is not an object or has no image.src.
        /// </summary>
        private static string ZvukCover(JsonElement node)
        {
            if (node.ValueKind != JsonValueKind.Object ||
                !node.TryGetProperty("image", out var image))
            {
                return null;
            }

            // У Звука обложка лежит в поле «src», может быть относительной и содержать маркер «{size}».
            var src = Str(image, "src");
            if (src.Length == 0 || src == "null")
            {
                return null;
            }

            if (src.StartsWith("//", StringComparison.Ordinal))
            {
                src = $"https:{src}";
            }

            if (src.StartsWith("/", StringComparison.Ordinal))
            {
                src = $"https://zvuk.com{src}";
            }

            src = src.Replace("{size}", "200x200", StringComparison.Ordinal);
            if (!src.Contains("size=", StringComparison.Ordinal))
            {
                src += src.Contains('?', StringComparison.Ordinal) ? "&size=200x200" : "?size=200x200";
            }

            return CoverUrl(src);
        }

        /// <summary>
        /// Sends no credentials. Any cookies set by the response are stored in SharedCookies
        /// through the client handler.
        /// </summary>
        private static async Task<string> ZvukTokenAsync(CancellationToken ct)
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, "https://zvuk.com/api/tiny/profile");
            req.Headers.TryAddWithoutValidation("User-Agent", UserAgent);
            req.Headers.TryAddWithoutValidation("Accept", "application/json, text/plain, */*");
            req.Headers.TryAddWithoutValidation("Referer", "https://zvuk.com/");
            req.Headers.TryAddWithoutValidation("Origin", "https://zvuk.com");
            var body = await SendAsync(req, ct).ConfigureAwait(false);
            if (body is null)
            {
                return null;
            }

            try
            {
                using var doc = JsonDocument.Parse(body);
                // Returns the token only when the body has a "result" object with a non-empty
                // string "token"; a number or null there gives null.
                return doc.RootElement.TryGetProperty("result", out var result)
                    ? Str(result, "token") is { Length: > 0 } token ? token : null
                    : null;
            }
            catch
            {
                return null;
            }
        }

        private static async Task<ChannelAudioTags> OpenGraphAsync(string page, bool keepTitle, CancellationToken ct)
        {
            // allowHtml is set because the page itself is HTML, which SendAsync would otherwise
            // refuse.
            var html = await GetStringAsync(page, ct, yandex: false, allowHtml: true).ConfigureAwait(false);
            if (html is null)
            {
                return null;
            }

            // Only the first 150,000 characters are searched, which bounds the regex work; meta
            // tags after that point are not found.
            if (html.Length > 150_000)
            {
                html = html[..150_000];
            }

            // Meta returns only non-empty, unescaped values, so a page without og:title fails
            // here.
            var raw = Meta(html, "og:title");
            if (raw is null)
            {
                return null;
            }

            // Заголовок страницы делится по тире на две части; у подборок он берётся целиком.
            string artist;
            string title;
            // Without keepTitle, "Artist — Song" becomes artist "Artist" and title "Song". With
            // keepTitle, the whole heading is the title and the artist is empty.
            if (!keepTitle)
            {
                (artist, title) = SplitCredit(raw);
            }
            else
            {
                title = Clip(raw);
                artist = "";
            }

            if (title.Length == 0)
            {
                title = Clip(raw);
            }

            // This also rejects an empty title, for example when og:title was the literal "null",
            // which Clip empties.
            if (Useless(title))
            {
                return null;
            }

            // A missing or refused og:image leaves the cover null without failing the lookup.
            return new ChannelAudioTags(artist, title, CoverUrl(Meta(html, "og:image")));
        }

        private static async Task<string> GetStringAsync(
            string url,
            CancellationToken ct,
            bool yandex,
            bool allowHtml = false)
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            req.Headers.TryAddWithoutValidation("User-Agent", UserAgent);
            // Yandex calls ask for JSON only, while other calls also accept HTML for Open Graph
            // pages.
            req.Headers.TryAddWithoutValidation("Accept", yandex ? "application/json" : "text/html,application/json");
            if (yandex)
            {
                // Заголовок клиента Android-приложения.
                req.Headers.TryAddWithoutValidation("X-Yandex-Music-Client", "YandexMusicAndroid/24024131");
            }

            // Redirects are followed by the handler, so the returned body may come from a
            // different final address.
            return await SendAsync(req, ct, allowHtml).ConfigureAwait(false);
        }

        /// <summary>
        /// Тело успешного ответа. Если HTML не ожидается, страница или заглушка от ботов в начале тела считается отказом.
        /// </summary>
        private static async Task<string> SendAsync(HttpRequestMessage req, CancellationToken ct, bool allowHtml = false)
        {
            // The response is disposed when the method returns. Transport errors are not caught
            // here and reach FetchAsync's catch.
            using var resp = await Http.SendAsync(req, ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
            {
                return null;
            }

            var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            if (allowHtml)
            {
                return body;
            }

            // Only the first 200 characters are checked. For example, a JSON body that mentions
            // "<html" later on is still returned.
            var head = body.Length > 200 ? body[..200] : body;
            return head.Contains("<html", StringComparison.OrdinalIgnoreCase) ||
                   head.Contains("bot activity", StringComparison.OrdinalIgnoreCase)
                ? null
                : body;
        }

        private static ChannelAudioTags YandexTrack(JsonElement json)
        {
            // YandexObject accepts an array result, an object with "title", or the first item of
            // "tracks".
            var track = YandexObject(json, "title");
            if (track is null)
            {
                return null;
            }

            var title = Clip(Str(track.Value, "title"));
            if (title.Length == 0)
            {
                return null;
            }

            // The cover is tried in this order: the track's coverUri, its ogImage, then the
            // coverUri and ogImage of its first album.
            var cover = YandexCover(Str(track.Value, "coverUri")) ?? YandexCover(Str(track.Value, "ogImage"));
            if (cover is null &&
                track.Value.TryGetProperty("albums", out var albums) &&
                albums.ValueKind == JsonValueKind.Array &&
                albums.GetArrayLength() > 0)
            {
                var release = albums[0];
                cover = YandexCover(Str(release, "coverUri")) ?? YandexCover(Str(release, "ogImage"));
            }

            // Artist names are joined from artists[].name, for example "A, B"; with no artists
            // list the artist is empty.
            return new ChannelAudioTags(Joined(track.Value, "artists", "name"), title, cover);
        }

        private static ChannelAudioTags YandexAlbum(JsonElement json)
        {
            var album = YandexObject(json, "title");
            if (album is null)
            {
                return null;
            }

            var title = Clip(Str(album.Value, "title"));
            if (title.Length == 0)
            {
                return null;
            }

            var cover = YandexCover(Str(album.Value, "coverUri")) ?? YandexCover(Str(album.Value, "ogImage"));
            return new ChannelAudioTags(Joined(album.Value, "artists", "name"), title, cover);
        }

        private static ChannelAudioTags YandexArtist(JsonElement json)
        {
            // An "error" field that holds anything other than null means the request failed.
            if (json.TryGetProperty("error", out var err) &&
                err.ValueKind is not (JsonValueKind.Null or JsonValueKind.Undefined))
            {
                return null;
            }

            // Ответ /artists/{id} может класть исполнителя в «result.artist».
            var body = json.TryGetProperty("result", out var result) ? result : json;
            // This reads the artist from result.artist, from result itself, or from the top-level
            // object, whichever comes first.
            var artist = body.TryGetProperty("artist", out var inner) ? inner : body;
            var name = Clip(Str(artist, "name"));
            // The artist's name is used as the title and the artist field is left empty, because
            // the link names the artist.
            if (name.Length == 0 || Useless(name))
            {
                return null;
            }

            string cover = null;
            // Cover order is cover.uri, then ogImage, then coverUri.
            if (artist.TryGetProperty("cover", out var coverNode))
            {
                cover = YandexCover(Str(coverNode, "uri"));
            }

            cover ??= YandexCover(Str(artist, "ogImage")) ?? YandexCover(Str(artist, "coverUri"));
            return new ChannelAudioTags("", name, cover);
        }

        /// <summary>Плейлист: владелец берётся по имени, а без него — по логину.</summary>
        private static ChannelAudioTags YandexPlaylist(JsonElement json)
        {
            JsonElement? playlist = YandexObject(json, "title");
            if (playlist is null)
            {
                return null;
            }

            var title = Clip(Str(playlist.Value, "title"));
            if (title.Length == 0)
            {
                return null;
            }

            var owner = "";
            // A playlist without an owner object gets an empty artist. A missing name falls back
            // to the login.
            if (playlist.Value.TryGetProperty("owner", out var ownerNode))
            {
                owner = Clip(Str(ownerNode, "name"));
                if (owner.Length == 0)
                {
                    owner = Clip(Str(ownerNode, "login"));
                }
            }

            string cover = null;
            // Cover order is cover.uri, then ogImage, then coverUri, the same order as for
            // artists.
            if (playlist.Value.TryGetProperty("cover", out var coverNode))
            {
                cover = YandexCover(Str(coverNode, "uri"));
            }

            cover ??= YandexCover(Str(playlist.Value, "ogImage")) ?? YandexCover(Str(playlist.Value, "coverUri"));
            return new ChannelAudioTags(owner, title, cover);
        }

        /// <summary>
        /// Достаёт объект из «result»: первый элемент массива, сам объект с нужным ключом или первый из «tracks».
        /// </summary>
        private static JsonElement? YandexObject(JsonElement json, string titleKey)
        {
            // Any error value other than null, whether a string or an object, makes the whole
            // response unusable.
            if (json.TryGetProperty("error", out var err) &&
                err.ValueKind is not (JsonValueKind.Null or JsonValueKind.Undefined))
            {
                return null;
            }

            if (!json.TryGetProperty("result", out var result))
            {
                return null;
            }

            // An empty array gives null rather than an empty element.
            if (result.ValueKind == JsonValueKind.Array)
            {
                return result.GetArrayLength() > 0 ? result[0] : null;
            }

            if (result.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            // Only the key's presence is checked here; the callers check whether the title is
            // empty.
            if (result.TryGetProperty(titleKey, out _))
            {
                return result;
            }

            // An object result without the title key is treated as a wrapper, and the first entry
            // of its "tracks" array is used.
            return result.TryGetProperty("tracks", out var list) &&
                   list.ValueKind == JsonValueKind.Array && list.GetArrayLength() > 0
                ? list[0]
                : null;
        }

        private static string Joined(JsonElement node, string key, string name)
        {
            // A missing key or a non-array value gives an empty string, not null.
            if (!node.TryGetProperty(key, out var list) || list.ValueKind != JsonValueKind.Array)
            {
                return "";
            }

            // For example, [{name:"A"},{name:""},{name:"B"}] gives "A, B". Empty names are
            // skipped, and the joined text is clipped to 120 characters again.
            var names = new List<string>();
            foreach (var item in list.EnumerateArray())
            {
                var part = Clip(Str(item, name));
                if (part.Length > 0)
                {
                    names.Add(part);
                }
            }

            return Clip(string.Join(", ", names));
        }

        /// <summary>Значение meta-метки: порядок атрибутов и вид кавычек бывают разными.</summary>
        private static string Meta(string html, string property)
        {
            // The property name is escaped so it is matched literally inside the patterns.
            var key = Regex.Escape(property);
            // There are four orderings: property before content and content before property, each
            // with double or with single quotes. Mixed quotes and tags that use name= instead of
            // property= are not matched.
            string[] patterns =
            {
                $"property=\"{key}\"[^>]*content=\"([^\"]*)\"",
                $"property='{key}'[^>]*content='([^']*)'",
                $"content=\"([^\"]*)\"[^>]*property=\"{key}\"",
                $"content='([^']*)'[^>]*property='{key}'",
            };
            foreach (var pattern in patterns)
            {
                // IgnoreCase also lets "PROPERTY=" and "Content=" match.
                var m = Regex.Match(html, pattern, RegexOptions.IgnoreCase);
                if (m.Success)
                {
                    var value = Unescape(m.Groups[1].Value);
                    // A match whose content is empty after unescaping does not end the search; the
                    // next pattern is tried.
                    if (value.Length > 0)
                    {
                        return value;
                    }
                }
            }

            return null;
        }

        /// <summary>Заголовок делится по тире, только если тире в нём ровно одно.</summary>
        private static (string Artist, string Title) SplitCredit(string text)
        {
            // Separators are tried in order: em dash, en dash, then hyphen, each with a space on
            // both sides. "A - B - C" splits into three parts with the hyphen and is left whole.
            foreach (var sep in new[] { " — ", " – ", " - " })
            {
                var parts = text.Split(sep);
                if (parts.Length == 2)
                {
                    var artist = Clip(parts[0]);
                    var title = Clip(parts[1]);
                    if (artist.Length > 0 && title.Length > 0)
                    {
                        return (artist, title);
                    }
                }
            }

            // When no separator gives exactly two non-empty parts, the whole clipped text is the
            // title and the artist is empty.
            return ("", Clip(text));
        }

        /// <summary>Голые названия сервисов вместо заголовка ничего не говорят, и готовый адрес лучше них.</summary>
        private static bool Useless(string title)
        {
            // The comparison is made after trimming and lowercasing, so "  Spotify " counts as
            // useless too.
            var low = title.Trim().ToLowerInvariant();
            return low.Length == 0 ||
                   low is "vk" or "vkontakte" or "вконтакте" or "vk музыка" or "яндекс музыка" or
                       "yandex music" or "spotify" or "звук";
        }

        /// <summary>
        /// Раскрывает основные именованные сущности HTML и числовые ссылки на допустимые символы Unicode;
        /// прочие сущности остаются как есть.
        /// </summary>
        private static string Unescape(string raw)
        {
            // Named entities are decoded before numeric ones, and "&amp;" last, so "&amp;lt;"
            // becomes "&lt;" and not "<".
            var named = raw
                .Replace("&quot;", "\"", StringComparison.Ordinal)
                .Replace("&#34;", "\"", StringComparison.Ordinal)
                .Replace("&#39;", "'", StringComparison.Ordinal)
                .Replace("&apos;", "'", StringComparison.Ordinal)
                .Replace("&lt;", "<", StringComparison.Ordinal)
                .Replace("&gt;", ">", StringComparison.Ordinal);
            var decoded = Regex.Replace(
                named,
                @"&#(\d+);",
                match =>
                {
                    // Decimal codes that overflow int, exceed U+10FFFF or fall in the surrogate
                    // range stay as written. char.ConvertFromUtf32 would throw on them. Hex
                    // references such as "&#x41;" are not matched at all.
                    if (!int.TryParse(match.Groups[1].Value, out var code) ||
                        code < 0 || code > 0x10FFFF ||
                        code is >= 0xD800 and <= 0xDFFF)
                    {
                        return match.Value;
                    }

                    return char.ConvertFromUtf32(code);
                });
            // The result is trimmed, so entity-decoded padding is removed too.
            return decoded.Replace("&amp;", "&", StringComparison.Ordinal).Trim();
        }

        private static string Id(string path, string pattern)
        {
            // Returns the first capture group of the first match, or null when the pattern does
            // not match.
            var m = Regex.Match(path, pattern);
            return m.Success ? m.Groups[1].Value : null;
        }

        /// <summary>
        /// Gives "" for a non-object node, a missing property, or a value that is not a string,
        /// such as a number or JSON null.
        /// </summary>
        private static string Str(JsonElement node, string name) =>
            node.ValueKind == JsonValueKind.Object &&
            node.TryGetProperty(name, out var value) &&
            value.ValueKind == JsonValueKind.String
                ? value.GetString() ?? ""
                : "";

        private static string Clip(string raw)
        {
            // Null becomes empty. For example, a 130-character title keeps its first 120
            // characters.
            var value = (raw ?? "").Trim();
            if (value == "null")
            {
                // Литеральное «null» означает пустое значение.
                return "";
            }

            return value.Length <= 120
                ? value
                : value[..120];
        }

        private static HttpClient CreateHttpClient()
        {
            // The handler stores and sends cookies through SharedCookies and follows redirects.
            var handler = new HttpClientHandler
            {
                CookieContainer = SharedCookies,
                UseCookies = true,
                AllowAutoRedirect = true,
            };
            // The 8-second timeout covers each whole request. When it expires, the cancellation
            // does not come from the caller's token, so FetchAsync returns null instead of
            // rethrowing.
            return new HttpClient(handler)
            {
                Timeout = TimeSpan.FromSeconds(8),
            };
        }
    }
}
