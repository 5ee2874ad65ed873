/*
 * Wraps the messenger server's HTTP API for a desktop client. Each public method builds a request
 * under the session's base URL, sends it, and maps the JSON reply into DTOs or plain values. Most
 * calls go through Authed, which attaches the bearer token from the shared SessionStore, and then
 * SendWithRefreshAsync, which on a 401 refreshes the session through RefreshAsync and resends.
 * Login, code verification and refresh write the returned tokens and user fields into the
 * SessionStore state and save it, so later requests pick up the new token. ReadAsync turns failure
 * replies into HttpRequestException with the server's error text and deserializes successful ones
 * with the shared snake_case options. File uploads are streamed as multipart, optionally through a
 * wrapper stream that reports upload progress.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Ralvadex.Messenger.Api.Contracts;
using Ralvadex.Messenger.Core.Chat;
using Ralvadex.Messenger.Core.Logging;
using Ralvadex.Messenger.Core.Models;

namespace Ralvadex.Messenger.Api;

/// <summary>
/// Keeps no state of its own beyond the injected HttpClient and SessionStore. Every token, device
/// id and cached user field it reads or writes lives in SessionStore.State, so instances sharing
/// one store see each other's logins.
/// </summary>
public sealed class BffClient
{
    /// <summary>
    /// Shared transport. Requests here are built with absolute URIs from ApiUri, so they do not
    /// depend on BaseAddress being set.
    /// </summary>
    private readonly HttpClient _http;
    /// <summary>
    /// Holds the base URL, tokens, device id and cached user fields. It is read on every request
    /// and written after login, refresh, GetMeAsync and logout.
    /// </summary>
    private readonly SessionStore _session;

    public BffClient(HttpClient http, SessionStore session)
    {
        _http = http;
        _session = session;
    }

    /// <summary>
    /// Sets BaseAddress only while it is still null. A later change of the session's base URL is
    /// not applied to the client by calling this again.
    /// </summary>
    public void ApplyBaseUrl()
    {
        if (_http.BaseAddress != null)
            return;
        _http.BaseAddress = BaseUri();
    }

    /// <summary>
    /// Forces exactly one trailing slash, so "host/app" and "host/app//" both become "host/app/".
    /// Without the slash, resolving "bff/me" against "host/app" would replace the "app" segment
    /// instead of appending after it.
    /// </summary>
    private Uri BaseUri() =>
        new(_session.State.BaseUrl.TrimEnd('/') + "/");

    /// <summary>
    /// Leading slashes are stripped because a rooted path such as "/bff/me" would resolve against
    /// the host root and drop the base path. "bff/me" against "host/app/" gives "host/app/bff/me".
    /// </summary>
    private Uri ApiUri(string relativePath) =>
        new(BaseUri(), relativePath.TrimStart('/'));

    /// <summary>
    /// Скачивает медиа в temp и возвращает абсолютный путь.
    /// </summary>
    public async Task<string> DownloadMediaFileAsync(long mediaId, string extension, CancellationToken ct = default)
    {
        // Downloads go to a fixed folder under the user's temp directory and are named by media id
        // plus the given extension, so media 42 with ".ogg" becomes 42.ogg. Later calls for the
        // same id and extension reuse that file.
        var dir = Path.Combine(Path.GetTempPath(), "dranelor-channel-audio");
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, mediaId + extension);
        // A zero-length file counts as missing and is downloaded again.
        if (File.Exists(path) && new FileInfo(path).Length > 0)
            return path;

        using var req = Authed(HttpMethod.Get, $"bff/api/media/{mediaId}");
        // SendWithRefreshAsync throws only on a 401 it cannot refresh. Every other failure status
        // reaches the check below.
        var resp = await SendWithRefreshAsync(req, ct);
        if (!resp.IsSuccessStatusCode)
            throw new HttpRequestException("Не удалось воспроизвести запись");

        // The body is written to a ".part" file first and moved into place only after the copy
        // finishes. A download that is cut short therefore leaves nothing at the final name, and
        // the cache check above never returns partial content.
        var tmp = path + ".part";
        await using (var fs = File.Create(tmp))
            await resp.Content.CopyToAsync(fs, ct);
        // File.Move without overwrite fails when the target exists, so a file already at the final
        // path, such as an empty one, is deleted first.
        if (File.Exists(path))
            File.Delete(path);
        File.Move(tmp, path);
        return path;
    }

    /// <summary>Без обязательной авторизации.</summary>
    public async Task<bool> ReportAppLaunchAsync(string installId, string platform, string appVersion, CancellationToken ct = default)
    {
        // Every failure, including network errors and cancellation, is logged as a warning and
        // returned as false. This method does not throw.
        try
        {
            // Sent on the plain HttpClient rather than through Authed. No bearer token is attached
            // and a 401 is not retried.
            using var resp = await _http.PostAsJsonAsync(
                ApiUri("api/app-launches"),
                new AppLaunchPingBody
                {
                    InstallId = installId,
                    Platform = platform,
                    AppVersion = appVersion,
                },
                JsonOpts,
                ct);
            // Only the status code is used; the response body is ignored.
            return resp.IsSuccessStatusCode;
        }
        catch (Exception ex)
        {
            AppLog.Warn("app", "launch ping", ex);
            return false;
        }
    }

    public async Task<LoginResponse> LoginAsync(LoginBody body, CancellationToken ct = default)
    {
        // A DeviceId supplied by the caller wins. Otherwise the session's device id is created or
        // reused, so the same id goes out on each login from this session store.
        body.DeviceId ??= _session.EnsureDeviceId();
        var resp = await _http.PostAsJsonAsync(ApiUri("bff/auth/login"), body, JsonOpts, ct);
        // ReadAsync throws on a failure status, so tokens are stored only after a successful
        // login.
        var parsed = await ReadAsync<LoginResponse>(resp, ct);
        // Stores the tokens and user fields in the session and saves it. A reply without a session
        // token leaves the session unchanged, because ApplySessionTokens returns early.
        ApplyLogin(parsed);
        return parsed;
    }

    public async Task<OkResponse> RequestCodeAsync(string phone, string? delivery = null, CancellationToken ct = default)
    {
        // Sent without a token and without refresh-retry. A null Delivery is left out of the JSON
        // by JsonOpts.
        var resp = await _http.PostAsJsonAsync(ApiUri("bff/auth/request-code"), new RequestCodeBody { Phone = phone, Delivery = delivery }, JsonOpts, ct);
        return await ReadAsync<OkResponse>(resp, ct);
    }

    public async Task<VerifyCodeResponse> VerifyCodeAsync(VerifyCodeBody body, CancellationToken ct = default)
    {
        body.DeviceId ??= _session.EnsureDeviceId();
        // Uses the machine name when the caller gives no device name.
        body.DeviceName ??= Environment.MachineName;
        var resp = await _http.PostAsJsonAsync(ApiUri("bff/auth/verify-code"), body, JsonOpts, ct);
        var parsed = await ReadAsync<VerifyCodeResponse>(resp, ct);
        // Stores tokens the same way as LoginAsync, through the VerifyCodeResponse overload of
        // ApplyLogin.
        ApplyLogin(parsed);
        return parsed;
    }

    public async Task<OkResponse> RecoverRequestCodeAsync(string identifier, CancellationToken ct = default)
    {
        // Unlike the other auth bodies, the device id here always comes from the session and
        // cannot be overridden by the caller.
        var payload = new RecoverRequestCodeBody
        {
            Identifier = identifier,
            DeviceId = _session.EnsureDeviceId(),
        };
        var resp = await _http.PostAsJsonAsync(ApiUri("bff/auth/recover/request-code"), payload, JsonOpts, ct);
        return await ReadAsync<OkResponse>(resp, ct);
    }

    public async Task<OkResponse> RecoverResetAsync(RecoverResetBody body, CancellationToken ct = default)
    {
        // Fills the device id from the session only when the caller left it null.
        body.DeviceId ??= _session.EnsureDeviceId();
        var resp = await _http.PostAsJsonAsync(ApiUri("bff/auth/recover/reset"), body, JsonOpts, ct);
        return await ReadAsync<OkResponse>(resp, ct);
    }

    public async Task<bool> RefreshAsync(CancellationToken ct = default)
    {
        // Refresh needs both the stored refresh token and the device id. If either is blank, no
        // request is made and false is returned, which makes SendWithRefreshAsync throw
        // SessionExpiredException.
        var refresh = _session.State.RefreshToken;
        var device = _session.State.DeviceId;
        if (string.IsNullOrWhiteSpace(refresh) || string.IsNullOrWhiteSpace(device))
            return false;

        var resp = await _http.PostAsJsonAsync(
            ApiUri("bff/auth/refresh"),
            new RefreshSessionBody
            {
                RefreshToken = refresh,
                DeviceId = device,
            },
            JsonOpts,
            ct);
        // A rejected refresh returns false without throwing and without touching the stored
        // tokens.
        if (!resp.IsSuccessStatusCode)
            return false;

        var parsed = await ReadAsync<LoginResponse>(resp, ct);
        // Stores the new access token and saves. The old refresh token is kept when the reply
        // carries none.
        ApplyLogin(parsed);
        // Returns true only when the reply actually carried a session token. A 2xx reply with a
        // blank token reports failure, and ApplySessionTokens stored nothing from it.
        return !string.IsNullOrWhiteSpace(parsed.SessionToken);
    }

    public async Task LogoutAsync(CancellationToken ct = default)
    {
        try
        {
            // Uses the current token but bypasses SendWithRefreshAsync. A 401 here is not retried,
            // and the response status is not inspected.
            using var req = Authed(HttpMethod.Post, "bff/auth/logout");
            await _http.SendAsync(req, ct);
        }
        catch
        {
            // сервер может быть недоступен — локально всё равно выходим
        }
        finally
        {
            _session.ClearTokens();
        }
    }

    public async Task<UserDto?> GetMeAsync(CancellationToken ct = default)
    {
        using var req = Authed(HttpMethod.Get, "bff/me");
        var resp = await SendWithRefreshAsync(req, ct);
        // The reply may have no user. In that case null is returned and the session keeps its
        // previous user fields.
        var me = await ReadAsync<MeResponse>(resp, ct);
        var user = me.User?.ToDto();
        if (user is not null)
        {
            // Writes the same identity fields that ApplySessionTokens fills at login, then saves
            // them in one Save call.
            _session.State.UserId = user.Id;
            _session.State.Uin = user.Uin;
            _session.State.DisplayName = user.DisplayName;
            _session.State.AvatarUrl = user.AvatarUrl;
            _session.Save();
        }

        return user;
    }

    /// <summary>Системные сообщения мессенджера.</summary>
    public async Task<IReadOnlyList<SystemMessageWire>> GetSystemMessagesAsync(CancellationToken ct = default)
    {
        using var req = Authed(HttpMethod.Get, "bff/api/system-messages");
        // Added with TryAddWithoutValidation. This is the one custom header that
        // SendWithRefreshAsync copies onto its retry, so it still goes out if the first attempt
        // gets a 401.
        req.Headers.TryAddWithoutValidation("X-Dranelor-Invite", "app");
        var resp = await SendWithRefreshAsync(req, ct);
        var paged = await ReadAsync<SystemMessagesResponse>(resp, ct);
        // A reply with no messages array yields an empty list rather than null.
        return paged.Messages ?? [];
    }

    public async Task DismissSystemMessageAsync(long id, CancellationToken ct = default)
    {
        using var req = Authed(HttpMethod.Post, $"bff/api/system-messages/{id}/dismiss");
        // Sends an empty JSON object as the body, so the POST carries "{}" with a JSON content
        // type instead of no content.
        req.Content = JsonContent.Create(new { }, options: JsonOpts);
        await SendWithRefreshAsync(req, ct);
    }

    public async Task RecordInviteShareAsync(string source, CancellationToken ct = default)
    {
        using var req = Authed(HttpMethod.Post, "bff/api/invites/share");
        // The anonymous object is serialized with JsonOpts, producing {"source": "..."}.
        req.Content = JsonContent.Create(new { source }, options: JsonOpts);
        await SendWithRefreshAsync(req, ct);
    }

    public async Task RegisterDeviceAsync(string? pushToken = null, string? deviceLabel = null, CancellationToken ct = default)
    {
        using var req = Authed(HttpMethod.Post, "bff/api/devices/register");
        // Device registration sends fixed platform and push provider strings. The device id comes
        // from the session, the name defaults to the machine name, and the push token may be null.
        req.Content = JsonContent.Create(
            new RegisterDeviceBody
            {
                DeviceId = _session.EnsureDeviceId(),
                DeviceName = deviceLabel ?? Environment.MachineName,
                Platform = "windows",
                PushProvider = "wns",
                PushToken = pushToken,
                HardwareFingerprint = _session.HardwareFingerprint,
            },
            options: JsonOpts);
        // The response status is not checked, so a non-401 failure here goes unnoticed by the
        // caller.
        await SendWithRefreshAsync(req, ct);
    }

    public async Task SetPasswordBySessionAsync(string password, CancellationToken ct = default)
    {
        using var req = Authed(HttpMethod.Post, "bff/auth/set-password");
        req.Content = JsonContent.Create(
            new SetPasswordBody
            {
                Password = password,
                PasswordConfirmation = password,
            },
            options: JsonOpts);
        // Reading the body as OkResponse makes a failure status throw with the server's error
        // text. Calls that only await SendWithRefreshAsync ignore failure statuses.
        await ReadAsync<OkResponse>(await SendWithRefreshAsync(req, ct), ct);
    }

    public async Task UploadProfileAvatarAsync(string filePath, CancellationToken ct = default)
    {
        // The file is streamed, not loaded into memory. It stays open until the upload finishes
        // and is closed when the method returns.
        await using var fs = File.OpenRead(filePath);
        using var content = new MultipartFormDataContent();
        var part = new StreamContent(fs);
        part.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("image/png");
        // The file goes in the form field "avatar", under the file's own name.
        content.Add(part, "avatar", Path.GetFileName(filePath));
        using var req = Authed(HttpMethod.Post, "bff/api/profile/avatar");
        req.Content = content;
        await SendWithRefreshAsync(req, ct);
    }

    public async Task<IReadOnlyList<ProfileAlbumPhotoDto>> UploadProfilePhotoAsync(string filePath, CancellationToken ct = default)
    {
        await using var fs = File.OpenRead(filePath);
        using var content = new MultipartFormDataContent();
        var part = new StreamContent(fs);
        var ext = Path.GetExtension(filePath).ToLowerInvariant();
        // The declared type comes from the lowercased extension, so ".JPG" gives image/jpeg.
        // Anything unlisted, including a missing extension, is sent as image/png.
        var mime = ext switch
        {
            ".jpg" or ".jpeg" => "image/jpeg",
            ".webp" => "image/webp",
            ".gif" => "image/gif",
            _ => "image/png",
        };
        part.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(mime);
        content.Add(part, "photo", Path.GetFileName(filePath));
        using var req = Authed(HttpMethod.Post, "bff/api/profile/photos");
        req.Content = content;
        var resp = await ReadAsync<ProfilePhotosMutationResponse>(await SendWithRefreshAsync(req, ct), ct);
        // The reply is read in two shapes. A Photos list wins; otherwise a single Photo becomes a
        // one-item list; with neither, the result is empty.
        return resp.Photos?.Select(p => p.ToDto()).ToList()
               ?? (resp.Photo is not null ? new List<ProfileAlbumPhotoDto> { resp.Photo.ToDto() } : []);
    }

    public async Task<IReadOnlyList<ProfileAlbumPhotoDto>> DeleteProfilePhotoAsync(long photoId, CancellationToken ct = default)
    {
        using var req = Authed(HttpMethod.Delete, $"bff/api/profile/photos/{photoId}");
        var resp = await ReadAsync<ProfilePhotosMutationResponse>(await SendWithRefreshAsync(req, ct), ct);
        // Returns the album as given in the reply's Photos, or an empty list when the reply has
        // none.
        return resp.Photos?.Select(p => p.ToDto()).ToList() ?? [];
    }

    public async Task<IReadOnlyList<ChatDto>> GetChatsAsync(CancellationToken ct = default)
    {
        using var req = Authed(HttpMethod.Get, "bff/api/chats");
        var resp   = await SendWithRefreshAsync(req, ct);
        var parsed = await ReadAsync<ChatsResponse>(resp, ct);
        // A reply without a chats array yields an empty list.
        return parsed.Chats?.Select(c => c.ToDto()).ToList() ?? new List<ChatDto>();
    }

    /// <summary>Один чат по id.</summary>
    public async Task<ChatDto> GetChatAsync(long chatId, CancellationToken ct = default)
    {
        using var req = Authed(HttpMethod.Get, $"bff/api/chats/{chatId}");
        var resp = await SendWithRefreshAsync(req, ct);
        // This endpoint's reply is deserialized as ChatWire at the JSON root, not wrapped in a
        // container like the chat list.
        var chat = await ReadAsync<ChatWire>(resp, ct);
        return chat.ToDto();
    }

    public async Task JoinPublicChatAsync(long chatId, CancellationToken ct = default)
    {
        using var req = Authed(HttpMethod.Post, $"bff/api/chats/{chatId}/join");
        // Sends "{}" as the body, as DismissSystemMessageAsync does.
        req.Content = JsonContent.Create(new { }, options: JsonOpts);
        await SendWithRefreshAsync(req, ct);
    }

    public async Task<CommunityPublicPreviewWire> GetCommunityPublicPreviewAsync(long chatId, CancellationToken ct = default)
    {
        using var req = Authed(HttpMethod.Get, $"bff/api/chats/{chatId}/public-preview");
        var resp = await SendWithRefreshAsync(req, ct);
        return await ReadAsync<CommunityPublicPreviewWire>(resp, ct);
    }

    public async Task<CommunityPublicPreviewWire> GetCommunityPublicPreviewByUsernameAsync(string username, CancellationToken ct = default)
    {
        // The username is percent-escaped because it becomes a path segment. "a b" becomes
        // "a%20b", and a "/" or "?" cannot change the route.
        var encoded = Uri.EscapeDataString(username);
        using var req = Authed(HttpMethod.Get, $"bff/api/chats/by-username/{encoded}/public-preview");
        var resp = await SendWithRefreshAsync(req, ct);
        return await ReadAsync<CommunityPublicPreviewWire>(resp, ct);
    }

    public async Task<PublicUsernameCheckWire> CheckPublicUsernameAsync(long chatId, string username, CancellationToken ct = default)
    {
        var encoded = Uri.EscapeDataString(username);
        // Escaped as a query value, so "x&y" becomes "x%26y" and is not split into two parameters.
        using var req = Authed(HttpMethod.Get, $"bff/api/chats/{chatId}/public-username/check?username={encoded}");
        var resp = await SendWithRefreshAsync(req, ct);
        return await ReadAsync<PublicUsernameCheckWire>(resp, ct);
    }

    public async Task<PublicUsernameCheckWire> SavePublicUsernameAsync(long chatId, string username, CancellationToken ct = default)
    {
        using var req = Authed(HttpMethod.Put, $"bff/api/chats/{chatId}/public-username");
        // Here the username travels unescaped inside the JSON body. The reply is read as the same
        // check shape that CheckPublicUsernameAsync returns.
        req.Content = JsonContent.Create(new { username }, options: JsonOpts);
        var resp = await SendWithRefreshAsync(req, ct);
        return await ReadAsync<PublicUsernameCheckWire>(resp, ct);
    }

    public async Task<UserPublicPreviewWire> GetUserPublicPreviewAsync(long uin, CancellationToken ct = default)
    {
        using var req = Authed(HttpMethod.Get, $"bff/api/users/{uin}/public-preview");
        var resp = await SendWithRefreshAsync(req, ct);
        return await ReadAsync<UserPublicPreviewWire>(resp, ct);
    }

    public async Task<IReadOnlyList<ContactDto>> GetContactsAsync(CancellationToken ct = default)
    {
        using var req = Authed(HttpMethod.Get, "bff/api/contacts");
        var resp   = await SendWithRefreshAsync(req, ct);
        var parsed = await ReadAsync<ContactsResponse>(resp, ct);
        return parsed.Contacts?.Select(c => c.ToDto()).ToList() ?? new List<ContactDto>();
    }

    public async Task<IReadOnlyList<ChatMessageDto>> GetMessagesAsync(
        long chatId,
        long? afterId = null,
        long? aroundMessageId = null,
        int? limit = null,
        bool background = false,
        CancellationToken ct = default)
    {
        // The background flag is passed on as peek, and no page number is sent.
        var page = await GetMessagesPageAsync(chatId, afterId, aroundMessageId, limit, background, null, ct);
        return page.Messages;
    }

    public async Task<ChatMessagesPage> GetMessagesPageAsync(
        long chatId,
        long? afterId = null,
        long? aroundMessageId = null,
        int? limit = null,
        bool peek = false,
        int? pageNumber = null,
        CancellationToken ct = default)
    {
        // Each query parameter is added only when set, in a fixed order. For example, afterId 10,
        // limit 50 and peek true give "?after_id=10&per_page=50&peek=1". With nothing set, no "?"
        // is appended.
        var parts = new List<string>();
        if (afterId is not null)
            parts.Add($"after_id={afterId}");
        if (aroundMessageId is not null)
            parts.Add($"around_message_id={aroundMessageId}");
        if (limit is not null)
            parts.Add($"per_page={limit}");
        // Only positive page numbers are sent; null, zero and negative values are skipped.
        if (pageNumber is > 0)
            parts.Add($"page={pageNumber}");
        if (peek)
            parts.Add("peek=1");
        var path = $"bff/api/chats/{chatId}/messages";
        if (parts.Count > 0)
            path += "?" + string.Join("&", parts);
        using var req = Authed(HttpMethod.Get, path);
        var resp = await SendWithRefreshAsync(req, ct);
        var parsed = await ReadAsync<ChatMessagesResponse>(resp, ct);
        // Messages default to an empty list, and LastPage stays null when the reply has no meta
        // block.
        return new ChatMessagesPage
        {
            Messages = parsed.Messages?.Select(m => m.ToDto()).ToList() ?? [],
            LastPage = parsed.Meta?.LastPage,
        };
    }

    public async Task<ChatMessageDto?> SendTextAsync(
        long chatId,
        string text,
        string clientMessageId,
        long? replyTo = null,
        string? quote = null,
        CancellationToken ct = default)
    {
        // A null replyTo or quote is omitted from the JSON by JsonOpts.
        var body = new SendMessageBody
        {
            Body = text,
            MessageType = "text",
            ClientMessageId = clientMessageId,
            ReplyToMessageId = replyTo,
            ReplyQuoteText = quote,
        };
        using var req = Authed(HttpMethod.Post, $"bff/api/chats/{chatId}/messages");
        req.Content  = JsonContent.Create(body, options: JsonOpts);
        var resp   = await SendWithRefreshAsync(req, ct);
        var parsed = await ReadAsync<SendMessageResponse>(resp, ct);
        // Returns the created message when the reply contains one, otherwise null.
        return parsed.Message?.ToDto();
    }

    public async Task SaveAudioCardAsync(long mediaId, int[] peaks, int durationMs, string? artist, string? title, string? fileName, CancellationToken ct = default)
    {
        // Blank artist, title or file name become null and are then omitted by JsonOpts instead of
        // being sent as empty strings.
        var body = new AudioCardBody
        {
            Peaks = peaks,
            DurationMs = durationMs,
            Artist = string.IsNullOrWhiteSpace(artist) ? null : artist,
            Title = string.IsNullOrWhiteSpace(title) ? null : title,
            FileName = string.IsNullOrWhiteSpace(fileName) ? null : fileName,
        };
        using var req = Authed(HttpMethod.Put, $"bff/api/media/{mediaId}/audio-card");
        req.Content = JsonContent.Create(body, options: JsonOpts);
        var resp = await SendWithRefreshAsync(req, ct);
        // Throws its own message instead of going through ReadAsync, so the server's error text is
        // not used. On success the body is never read.
        if (!resp.IsSuccessStatusCode)
            throw new HttpRequestException("Не удалось сохранить волну");
    }

    /// <summary>voice_note / video_note после предварительной загрузки медиа.</summary>
    public async Task<ChatMessageDto?> SendClipAsync(
        long chatId,
        string text,
        string messageType,
        long mediaId,
        string kind,
        string clientMessageId,
        long? replyTo = null,
        string? quote = null,
        CancellationToken ct = default)
    {
        // Exactly one attachment reference, at position 0, points to the media uploaded
        // beforehand. The kind and message type come from the caller.
        var body = new SendMessageBody
        {
            Body = text,
            MessageType = messageType,
            ClientMessageId = clientMessageId,
            ReplyToMessageId = replyTo,
            ReplyQuoteText = quote,
            AttachmentRefs =
            [
                new MessageAttachmentRefBody { MediaFileId = mediaId, Position = 0, Kind = kind },
            ],
        };
        using var req = Authed(HttpMethod.Post, $"bff/api/chats/{chatId}/messages");
        req.Content = JsonContent.Create(body, options: JsonOpts);
        var resp = await SendWithRefreshAsync(req, ct);
        var parsed = await ReadAsync<SendMessageResponse>(resp, ct);
        return parsed.Message?.ToDto();
    }

    public async Task<ChatMessageDto?> SendPollAsync(
        long chatId,
        string question,
        string closeMode,
        string? closesAt,
        IReadOnlyList<string> options,
        bool anonymous,
        bool hideResults,
        bool quiz,
        bool multiple,
        int maxChoices,
        int? correctIndex,
        string clientMessageId,
        CancellationToken ct = default)
    {
        // The poll is built as a dictionary with explicit snake_case keys. closes_at is always
        // present as a key, while correct_index is added only when an index is given.
        var poll = new Dictionary<string, object?>
        {
            ["question"] = question,
            ["close_mode"] = closeMode,
            ["closes_at"] = closesAt,
            ["options"] = options.ToArray(),
            ["anonymous"] = anonymous,
            ["hide_results"] = hideResults,
            ["quiz"] = quiz,
            ["multiple"] = multiple,
            ["max_choices"] = maxChoices,
        };
        if (correctIndex is not null)
            poll["correct_index"] = correctIndex.Value;

        // The visible body is the fixed prefix "Опрос: " plus the question. The same text is
        // reused below as PlainText in the returned DTO.
        var body = new Dictionary<string, object?>
        {
            ["message_type"] = "poll",
            ["body"] = "Опрос: " + question,
            ["client_message_id"] = clientMessageId,
            ["poll"] = poll,
        };
        using var req = Authed(HttpMethod.Post, $"bff/api/chats/{chatId}/messages");
        req.Content = JsonContent.Create(body, options: JsonOpts);
        var resp = await SendWithRefreshAsync(req, ct);
        var parsed = await ReadAsync<PollActionResponse>(resp, ct);
        // "is not > 0" is true for null as well as for zero or negative values. A reply without a
        // positive id therefore returns null.
        if (parsed.Id is not > 0)
            return null;
        // Prefers a non-empty Polls list and otherwise wraps the single Poll. The DTO's Poll is
        // the first entry of that list, falling back to parsed.Poll.
        List<ChatPollDto>? polls = parsed.Polls is { Count: > 0 }
            ? parsed.Polls
            : (parsed.Poll is null ? null : [parsed.Poll]);
        // The DTO is assembled locally from the request values plus the reply's id, polls and
        // timestamp, because this endpoint's reply is read as PollActionResponse rather than as a
        // full message.
        return new ChatMessageDto
        {
            Id = parsed.Id.Value,
            ChatId = chatId,
            ClientMessageId = clientMessageId,
            MessageType = "poll",
            PlainText = "Опрос: " + question,
            Poll = polls?.FirstOrDefault() ?? parsed.Poll,
            Polls = polls,
            CreatedAt = parsed.CreatedAt,
        };
    }

    public async Task<PollActionResponse> VotePollAsync(long chatId, long messageId, IReadOnlyList<long> optionIds, CancellationToken ct = default)
    {
        using var req = Authed(HttpMethod.Post, $"bff/api/chats/{chatId}/messages/{messageId}/poll/vote");
        req.Content = JsonContent.Create(new { option_ids = optionIds.ToArray() }, options: JsonOpts);
        var resp = await SendWithRefreshAsync(req, ct);
        // A 409 Conflict is handled before ReadAsync so its body can be parsed into the poll state
        // it carries. A body that is not valid JSON leaves the state null, and PollClosedException
        // is thrown in both cases.
        if (resp.StatusCode == HttpStatusCode.Conflict)
        {
            var raw = await resp.Content.ReadAsStringAsync(ct);
            PollActionResponse? stale = null;
            try
            {
                stale = JsonSerializer.Deserialize<PollActionResponse>(raw, JsonOpts);
            }
            catch
            {
            }

            throw new PollClosedException(stale);
        }

        return await ReadAsync<PollActionResponse>(resp, ct);
    }

    public async Task<ChatMessageDto?> SendChecklistAsync(
        long chatId,
        string title,
        string permission,
        IReadOnlyList<(string Text, bool Checked)> items,
        string clientMessageId,
        CancellationToken ct = default)
    {
        // Each (Text, Checked) tuple becomes {"text": ..., "checked": ...}. The items keep the
        // caller's order.
        var checklistItems = items.Select(item => new Dictionary<string, object?>
        {
            ["text"] = item.Text,
            ["checked"] = item.Checked,
        }).ToArray();

        var body = new Dictionary<string, object?>
        {
            ["message_type"] = "checklist",
            ["body"] = Ralvadex.Messenger.Core.Chat.ChecklistText.PlainBody(title),
            ["client_message_id"] = clientMessageId,
            ["checklist"] = new Dictionary<string, object?>
            {
                ["title"] = title,
                ["permission"] = permission,
                ["items"] = checklistItems,
            },
        };
        using var req = Authed(HttpMethod.Post, $"bff/api/chats/{chatId}/messages");
        req.Content = JsonContent.Create(body, options: JsonOpts);
        var resp = await SendWithRefreshAsync(req, ct);
        var parsed = await ReadAsync<ChecklistActionResponse>(resp, ct);
        // Same rule as for polls: a reply without a positive id returns null.
        if (parsed.Id is not > 0)
            return null;

        return new ChatMessageDto
        {
            Id = parsed.Id.Value,
            ChatId = chatId,
            ClientMessageId = clientMessageId,
            MessageType = "checklist",
            PlainText = parsed.PlainText ?? Ralvadex.Messenger.Core.Chat.ChecklistText.PlainBody(title),
            Checklist = parsed.Checklist,
            CreatedAt = parsed.CreatedAt,
        };
    }

    public async Task<ChecklistActionResponse> ChecklistOpAsync(
        long chatId,
        long messageId,
        int baseRevision,
        string op,
        long? itemId,
        string? clientItemId,
        string? text,
        bool? isChecked,
        bool? closed,
        CancellationToken ct = default)
    {
        using var req = Authed(HttpMethod.Post, $"bff/api/chats/{chatId}/messages/{messageId}/checklist/ops");
        // One operation per call. base_revision, op and the item fields go as given in a
        // dictionary with explicit keys.
        req.Content = JsonContent.Create(new Dictionary<string, object?>
        {
            ["base_revision"] = baseRevision,
            ["op"] = op,
            ["item_id"] = itemId,
            ["client_item_id"] = clientItemId,
            ["text"] = text,
            ["checked"] = isChecked,
            ["closed"] = closed,
        }, options: JsonOpts);
        var resp = await SendWithRefreshAsync(req, ct);
        // A 409 reply body is parsed, if it is valid JSON, and passed to
        // ChecklistConflictException. Otherwise the exception carries null.
        if (resp.StatusCode == HttpStatusCode.Conflict)
        {
            ChecklistActionResponse? conflict = null;
            try
            {
                var raw = await resp.Content.ReadAsStringAsync(ct);
                conflict = JsonSerializer.Deserialize<ChecklistActionResponse>(raw, JsonOpts);
            }
            catch
            {
            }

            throw new ChecklistConflictException(conflict);
        }

        return await ReadAsync<ChecklistActionResponse>(resp, ct);
    }

    public async Task<PollActionResponse> ClosePollAsync(long chatId, long messageId, CancellationToken ct = default)
    {
        using var req = Authed(HttpMethod.Post, $"bff/api/chats/{chatId}/messages/{messageId}/poll/close");
        // Sends no body. ReadAsync throws on a failure status.
        var resp = await SendWithRefreshAsync(req, ct);
        return await ReadAsync<PollActionResponse>(resp, ct);
    }

    public async Task<ChatMessageDto?> SendLocationAsync(
        long chatId,
        double latitude,
        double longitude,
        string clientMessageId,
        string? caption = null,
        string? address = null,
        CancellationToken ct = default)
    {
        // The location is encoded as a JSON string inside the message body, for example
        // {"latitude":55.75,"longitude":37.61,"caption":"here"}. The caption and address keys
        // appear only when non-blank.
        var payload = new Dictionary<string, object?>
        {
            ["latitude"] = latitude,
            ["longitude"] = longitude,
        };
        if (!string.IsNullOrWhiteSpace(caption))
            payload["caption"] = caption;
        if (!string.IsNullOrWhiteSpace(address))
            payload["address"] = address;
        // Serialized with default options, so the keys are written exactly as given here and not
        // through JsonOpts.
        var locationJson = JsonSerializer.Serialize(payload);
        var body = new SendMessageBody
        {
            Body = locationJson,
            MessageType = "location",
            ClientMessageId = clientMessageId,
        };
        using var req = Authed(HttpMethod.Post, $"bff/api/chats/{chatId}/messages");
        req.Content = JsonContent.Create(body, options: JsonOpts);
        var resp = await SendWithRefreshAsync(req, ct);
        var parsed = await ReadAsync<SendMessageResponse>(resp, ct);
        return parsed.Message?.ToDto();
    }

    public async Task TypingAsync(long chatId, CancellationToken ct = default)
    {
        using var req = Authed(HttpMethod.Post, $"bff/api/chats/{chatId}/typing");
        // The response status is ignored; only a 401 has an effect, by triggering the refresh.
        await SendWithRefreshAsync(req, ct);
    }

    public async Task MarkReadAsync(long chatId, IEnumerable<long> messageIds, CancellationToken ct = default)
    {
        // The ids are materialized once, so a lazy sequence is enumerated only here.
        var body = new MarkReadBody { MessageIds = messageIds.ToList() };
        using var req = Authed(HttpMethod.Post, $"bff/api/chats/{chatId}/messages/read");
        req.Content  = JsonContent.Create(body, options: JsonOpts);
        await SendWithRefreshAsync(req, ct);
    }

    public async Task ReactAsync(long chatId, long messageId, string smile, CancellationToken ct = default)
    {
        var body = new ReactionBody { SmileName = smile };
        using var req = Authed(HttpMethod.Post, $"bff/api/chats/{chatId}/messages/{messageId}/reaction");
        req.Content  = JsonContent.Create(body, options: JsonOpts);
        await SendWithRefreshAsync(req, ct);
    }

    public async Task DeleteReactionAsync(long chatId, long messageId, CancellationToken ct = default)
    {
        using var req = Authed(HttpMethod.Delete, $"bff/api/chats/{chatId}/messages/{messageId}/reaction");
        await SendWithRefreshAsync(req, ct);
    }

    public async Task SetMediaReactionAsync(
        long chatId,
        long messageId,
        long mediaId,
        string smile = "heart",
        CancellationToken ct = default)
    {
        // A blank smile also falls back to "heart", not only an omitted argument.
        var body = new ReactionBody { SmileName = string.IsNullOrWhiteSpace(smile) ? "heart" : smile };
        using var req = Authed(HttpMethod.Post, $"bff/api/chats/{chatId}/messages/{messageId}/media/{mediaId}/reaction");
        req.Content = JsonContent.Create(body, options: JsonOpts);
        await SendWithRefreshAsync(req, ct);
    }

    public async Task ClearMediaReactionAsync(
        long chatId,
        long messageId,
        long mediaId,
        CancellationToken ct = default)
    {
        using var req = Authed(HttpMethod.Delete, $"bff/api/chats/{chatId}/messages/{messageId}/media/{mediaId}/reaction");
        await SendWithRefreshAsync(req, ct);
    }

    public async Task FavoriteMessageAsync(long chatId, long messageId, CancellationToken ct = default)
    {
        using var req = Authed(HttpMethod.Post, $"bff/api/chats/{chatId}/messages/{messageId}/favorite");
        await SendWithRefreshAsync(req, ct);
    }

    public async Task UnfavoriteMessageAsync(long chatId, long messageId, CancellationToken ct = default)
    {
        using var req = Authed(HttpMethod.Delete, $"bff/api/chats/{chatId}/messages/{messageId}/favorite");
        await SendWithRefreshAsync(req, ct);
    }

    public async Task EditMessageAsync(long chatId, long messageId, string body, CancellationToken ct = default)
    {
        using var req = Authed(HttpMethod.Patch, $"bff/api/chats/{chatId}/messages/{messageId}");
        // The anonymous object produces {"body": "..."} for the edited text.
        req.Content  = JsonContent.Create(new { body }, options: JsonOpts);
        await SendWithRefreshAsync(req, ct);
    }

    /// <summary>Пост в канале (админ): текст и/или media_id.</summary>
    public async Task<ChatMessageDto?> SendChannelPostAsync(long chatId, IReadOnlyDictionary<string, object?> body, CancellationToken ct = default)
    {
        // The dictionary is sent unchanged, so the caller chooses every key, including the text
        // and the media id.
        using var req = Authed(HttpMethod.Post, $"bff/api/chats/{chatId}/messages");
        req.Content = JsonContent.Create(body, options: JsonOpts);
        var resp = await SendWithRefreshAsync(req, ct);
        var parsed = await ReadAsync<SendMessageResponse>(resp, ct);
        return parsed.Message?.ToDto();
    }

    /// <summary>Правка поста канала / подписи к media-посту.</summary>
    public async Task EditChannelPostAsync(long chatId, long messageId, IReadOnlyDictionary<string, object?> body, CancellationToken ct = default)
    {
        using var req = Authed(HttpMethod.Patch, $"bff/api/chats/{chatId}/messages/{messageId}");
        req.Content = JsonContent.Create(body, options: JsonOpts);
        await SendWithRefreshAsync(req, ct);
    }

    public async Task SetChannelCommentBanAsync(long chatId, long participantUserId, bool banned, CancellationToken ct = default)
    {
        using var req = Authed(HttpMethod.Post, $"bff/api/chats/{chatId}/participants/{participantUserId}/comments-ban");
        // Sends {"banned": true} or {"banned": false}.
        req.Content = JsonContent.Create(new { banned }, options: JsonOpts);
        await SendWithRefreshAsync(req, ct);
    }

    public async Task PinMessageAsync(long chatId, long messageId, CancellationToken ct = default)
    {
        using var req = Authed(HttpMethod.Post, $"bff/api/chats/{chatId}/messages/{messageId}/pin");
        await SendWithRefreshAsync(req, ct);
    }

    public async Task UnpinMessageAsync(long chatId, long messageId, CancellationToken ct = default)
    {
        using var req = Authed(HttpMethod.Delete, $"bff/api/chats/{chatId}/messages/{messageId}/pin");
        await SendWithRefreshAsync(req, ct);
    }

    public async Task<ChatMessageDto?> ForwardMessageAsync(
        long toChatId,
        long fromChatId,
        long messageId,
        string body,
        string messageType,
        string clientMessageId,
        CancellationToken ct = default)
    {
        var payload = new SendMessageBody
        {
            Body = body,
            MessageType = string.IsNullOrWhiteSpace(messageType) ? "text" : messageType,
            ClientMessageId = clientMessageId,
            ForwardFromChatId = fromChatId,
            ForwardFromMessageId = messageId,
        };
        using var req = Authed(HttpMethod.Post, $"bff/api/chats/{toChatId}/messages");
        req.Content = JsonContent.Create(payload, options: JsonOpts);
        var resp = await SendWithRefreshAsync(req, ct);
        var parsed = await ReadAsync<SendMessageResponse>(resp, ct);
        return parsed.Message?.ToDto();
    }

    public async Task PutMessageReminderAsync(
        long chatId,
        long messageId,
        DateTimeOffset triggerAt,
        string body,
        CancellationToken ct = default)
    {
        var payload = new Dictionary<string, object?>
        {
            ["chat_id"] = chatId,
            ["message_id"] = messageId,
            ["trigger_at"] = triggerAt.ToUniversalTime().ToString("O"),
            ["body"] = body,
        };
        using var req = Authed(HttpMethod.Put, "bff/api/me/message-reminders");
        req.Content = JsonContent.Create(payload, options: JsonOpts);
        await SendWithRefreshAsync(req, ct);
    }

    public async Task DeleteMessageReminderAsync(long chatId, long messageId, CancellationToken ct = default)
    {
        // Identifies the reminder by the same chat_id and message_id pair that
        // PutMessageReminderAsync sends, here passed in the query string.
        using var req = Authed(HttpMethod.Delete, $"bff/api/me/message-reminders?chat_id={chatId}&message_id={messageId}");
        await SendWithRefreshAsync(req, ct);
    }

    public async Task DeleteMessageAsync(long chatId, long messageId, string scope, CancellationToken ct = default)
    {
        // The scope string is inserted into the query without escaping.
        using var req = Authed(HttpMethod.Delete, $"bff/api/chats/{chatId}/messages/{messageId}?scope={scope}");
        await SendWithRefreshAsync(req, ct);
    }

    public async Task<ChatDto?> OpenPrivateChatAsync(long uin, CancellationToken ct = default)
    {
        using var req = Authed(HttpMethod.Post, "bff/api/chats/private");
        req.Content = JsonContent.Create(new CreatePrivateChatBody { Uin = uin }, options: JsonOpts);
        var resp = await SendWithRefreshAsync(req, ct);
        // The body is parsed without a status check. A non-JSON body makes JsonDocument.Parse
        // throw JsonException, and JSON without a usable id leads to InvalidOperationException
        // below.
        var body = await resp.Content.ReadAsStringAsync(ct);
        using var doc = JsonDocument.Parse(body);
        long chatId;
        // Reads the chat id from "chat_id" first, then from "id". Either value must be a JSON
        // number that fits in a long.
        if (!doc.RootElement.TryGetProperty("chat_id", out var idEl) || !idEl.TryGetInt64(out chatId))
        {
            if (!doc.RootElement.TryGetProperty("id", out var idEl2) || !idEl2.TryGetInt64(out chatId))
                throw new InvalidOperationException("Не удалось открыть личный чат");
        }

        // A second request fetches the full chat for the id just obtained.
        using var getReq = Authed(HttpMethod.Get, $"bff/api/chats/{chatId}");
        var getResp = await SendWithRefreshAsync(getReq, ct);
        // If reading that reply fails, including on an error status, a minimal private ChatDto is
        // returned instead of an exception. It holds only the id and the other user's uin.
        try
        {
            var chat = await ReadAsync<ChatWire>(getResp, ct);
            return chat.ToDto();
        }
        catch
        {
            return new ChatDto { Id = chatId, IsPrivate = true, OtherUin = uin };
        }
    }

    /// <summary>
    /// Groups and channels created here use type "private". They go through the same multipart path
    /// as CreateCommunityAsync.
    /// </summary>
    public Task<ChatDto?> CreateGroupAsync(
        string name,
        IEnumerable<long> memberUins,
        bool channel,
        CancellationToken ct = default)
        => CreateCommunityAsync(new CommunityWriteRequest
        {
            Name = name,
            Type = "private",
            Channel = channel,
            MemberUins = memberUins.ToList(),
        }, ct);

    public async Task<ChatDto?> CreateCommunityAsync(CommunityWriteRequest body, CancellationToken ct = default)
    {
        // includeCreateDefaults true fills every unset flag with its create-time default, so a new
        // chat receives a full set of fields.
        using var content = BuildCommunityMultipart(body, includeCreateDefaults: true);
        // The Channel flag alone selects the channel or group creation endpoint.
        var path = body.Channel ? "bff/api/chats/channel" : "bff/api/chats/group";
        using var req = Authed(HttpMethod.Post, path);
        req.Content = content;
        var resp = await SendWithRefreshAsync(req, ct);
        var chat = await ReadAsync<ChatWire>(resp, ct);
        return chat.ToDto();
    }

    public async Task<ChatDto?> UpdateCommunityAsync(long chatId, CommunityWriteRequest body, CancellationToken ct = default)
    {
        // With includeCreateDefaults false, fields the caller left unset are simply absent from
        // the form.
        using var content = BuildCommunityMultipart(body, includeCreateDefaults: false);
        var kind = body.Channel ? "channel" : "group";
        // Updates are POSTs to the chat's own path, suffixed "channel" or "group" according to
        // body.Channel.
        using var req = Authed(HttpMethod.Post, $"bff/api/chats/{chatId}/{kind}");
        req.Content = content;
        var resp = await SendWithRefreshAsync(req, ct);
        var chat = await ReadAsync<ChatWire>(resp, ct);
        return chat.ToDto();
    }

    /// <summary>
    /// Sets only Channel and AvatarPath on the request. Since each optional flag is sent only when
    /// set, the form carries the avatar file, if it exists, and no flag parts.
    /// </summary>
    public async Task<ChatDto?> UploadCommunityAvatarAsync(long chatId, bool channel, string filePath, CancellationToken ct = default)
        => await UpdateCommunityAsync(chatId, new CommunityWriteRequest { Channel = channel, AvatarPath = filePath }, ct);

    public async Task<InviteToChatResponse?> InviteToChatAsync(long chatId, IEnumerable<long> uins, CancellationToken ct = default)
    {
        using var req = Authed(HttpMethod.Post, $"bff/api/chats/{chatId}/invite");
        // Sends {"uins": [...]}, with the list materialized from the sequence first.
        req.Content = JsonContent.Create(new { uins = uins.ToList() }, options: JsonOpts);
        var resp = await SendWithRefreshAsync(req, ct);
        return await ReadAsync<InviteToChatResponse>(resp, ct);
    }

    public async Task LeaveCommunityAsync(long chatId, long participantUserId, CancellationToken ct = default)
    {
        // Removes the given participant from the chat with a DELETE. The response status is
        // ignored.
        using var req = Authed(HttpMethod.Delete, $"bff/api/chats/{chatId}/participants/{participantUserId}");
        await SendWithRefreshAsync(req, ct);
    }

    public async Task TransferCommunityOwnershipAsync(
        long chatId,
        long newOwnerUserId,
        bool leaveAfter,
        CancellationToken ct = default)
    {
        using var req = Authed(HttpMethod.Post, $"bff/api/chats/{chatId}/transfer-ownership");
        // Sends the new owner id and the leave-after flag together in one body.
        req.Content = JsonContent.Create(
            new TransferChatOwnershipBody { NewOwnerUserId = newOwnerUserId, LeaveAfter = leaveAfter },
            options: JsonOpts);
        await SendWithRefreshAsync(req, ct);
    }

    public async Task DeleteCommunityAsync(long chatId, CancellationToken ct = default)
    {
        using var req = Authed(HttpMethod.Delete, $"bff/api/chats/{chatId}");
        await SendWithRefreshAsync(req, ct);
    }

    /// <summary>Собственная витрина участника в сообществе или «как в профиле».</summary>
    public async Task UpdateMyCommunityIdentityAsync(
        long chatId,
        long participantUserId,
        bool useProfileIdentity,
        string? displayName = null,
        string? avatarHistoryFilename = null,
        string? avatarPath = null,
        CancellationToken ct = default)
    {
        using var content = new MultipartFormDataContent();
        // use_profile_identity is always sent, as "1" or "0". The name and avatar parts are added
        // only when it is "0".
        AddPart(content, "use_profile_identity", BoolPart(useProfileIdentity));
        if (!useProfileIdentity)
        {
            // A null display name is sent as an empty string, so the field is present whenever
            // custom identity is chosen.
            AddPart(content, "display_name", displayName ?? "");
            // A history filename takes precedence over a local file. The local file is attached
            // only when its path exists; with neither, only the name is sent.
            if (!string.IsNullOrWhiteSpace(avatarHistoryFilename))
                AddPart(content, "avatar_history_filename", avatarHistoryFilename);
            else if (!string.IsNullOrWhiteSpace(avatarPath) && File.Exists(avatarPath))
            {
                // The stream is owned by the multipart content and is closed when that content is
                // disposed by its using declaration.
                var filePart = new StreamContent(File.OpenRead(avatarPath));
                // The content type comes from the extension: ".png" and ".webp" map directly, and
                // every other extension, ".jpg" included, is declared image/jpeg.
                var ext = Path.GetExtension(avatarPath).ToLowerInvariant();
                filePart.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(
                    ext switch
                    {
                        ".png" => "image/png",
                        ".webp" => "image/webp",
                        _ => "image/jpeg",
                    });
                content.Add(filePart, "avatar", Path.GetFileName(avatarPath));
            }
        }

        using var req = Authed(HttpMethod.Post, $"bff/api/chats/{chatId}/participants/{participantUserId}");
        req.Content = content;
        // Reading the body as OkResponse makes a failure status throw.
        await ReadAsync<OkResponse>(await SendWithRefreshAsync(req, ct), ct);
    }

    private static MultipartFormDataContent BuildCommunityMultipart(CommunityWriteRequest body, bool includeCreateDefaults)
    {
        // The caller owns the returned content. Both callers dispose it with using, which also
        // closes the avatar file stream.
        var content = new MultipartFormDataContent();
        AddPart(content, "name", body.Name);
        // Uses the caller's short description when set. Otherwise it is sent as "" on create and
        // omitted on update.
        AddPart(content, "short_description", body.ShortDescription ?? (includeCreateDefaults ? "" : null));
        AddPart(content, "type", body.Type);
        if (body.Channel)
        {
            // On create, an unset comments flag is sent as "0"; on update it is sent only when
            // set.
            if (body.AllowChannelComments is not null || includeCreateDefaults)
                AddPart(content, "allow_channel_comments", BoolPart(body.AllowChannelComments ?? false));
            AddPart(content, "description", body.Description);
            AddPart(content, "topic", body.Topic);
            if (body.AgeRestriction is { } age)
                AddPart(content, "age_restriction", age.ToString());
        }
        else
        {
            // Group defaults on create are members_can_invite "1" and allow_members_pin_messages
            // "0". On update, each is sent only when set.
            if (body.MembersCanInvite is not null || includeCreateDefaults)
                AddPart(content, "members_can_invite", BoolPart(body.MembersCanInvite ?? true));
            if (body.AllowMembersPinMessages is not null || includeCreateDefaults)
                AddPart(content, "allow_members_pin_messages", BoolPart(body.AllowMembersPinMessages ?? false));
        }

        // Calendar parts go out only when CalendarEnabled has a value. members-can-create is
        // forced to "0" when the calendar is off: enabled false with create true gives "0" and
        // "0", and enabled true with create null gives "1" and "0".
        if (body.CalendarEnabled is { } calOn)
        {
            AddPart(content, "calendar_enabled", BoolPart(calOn));
            AddPart(content, "calendar_members_can_create", BoolPart(calOn && body.CalendarMembersCanCreate == true));
        }
        // Member uins go as one comma-joined field, so [101, 202] becomes "101,202". An empty or
        // null list sends nothing.
        if (body.MemberUins is { Count: > 0 })
            AddPart(content, "member_uins", string.Join(",", body.MemberUins));
        // A path that does not exist is skipped without error, and the request goes out without an
        // avatar.
        if (!string.IsNullOrWhiteSpace(body.AvatarPath) && File.Exists(body.AvatarPath))
        {
            var filePart = new StreamContent(File.OpenRead(body.AvatarPath));
            var ext = Path.GetExtension(body.AvatarPath).ToLowerInvariant();
            filePart.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(
                ext switch
                {
                    ".png" => "image/png",
                    ".webp" => "image/webp",
                    _ => "image/jpeg",
                });
            content.Add(filePart, "avatar", Path.GetFileName(body.AvatarPath));
        }

        return content;
    }

    private static void AddPart(MultipartFormDataContent content, string name, string? value)
    {
        // Null values are skipped, which is how unset fields stay out of the form. An empty string
        // is still sent as a part.
        if (value is null)
            return;
        content.Add(new StringContent(value), name);
    }

    /// <summary>
    /// Booleans are form-encoded as "1" and "0".
    /// </summary>
    private static string BoolPart(bool value) => value ? "1" : "0";

    public async Task AddContactAsync(
        long uin,
        string? alias = null,
        string? requestComment = null,
        CancellationToken ct = default)
    {
        var body = new Dictionary<string, object?>
        {
            ["contact_uin"] = uin,
            ["alias"] = alias,
            ["request_comment"] = string.IsNullOrWhiteSpace(requestComment) ? null : requestComment.Trim(),
        };
        using var req = Authed(HttpMethod.Post, "bff/api/contacts");
        req.Content  = JsonContent.Create(body, options: JsonOpts);
        await SendWithRefreshAsync(req, ct);
    }

    public async Task DeleteContactAsync(long contactId, bool keepHistory, CancellationToken ct = default)
    {
        // keep_history=1 is appended only when history is to be kept.
        var path = keepHistory
            ? $"bff/api/contacts/{contactId}?keep_history=1"
            : $"bff/api/contacts/{contactId}";
        using var req = Authed(HttpMethod.Delete, path);
        await SendWithRefreshAsync(req, ct);
    }

    public async Task<IReadOnlyDictionary<string, string>> GetMessengerNotificationOverridesAsync(CancellationToken ct = default)
    {
        using var req  = Authed(HttpMethod.Get, "bff/api/messenger/notification-overrides");
        var       resp = await SendWithRefreshAsync(req, ct);
        var       parsed = await ReadAsync<MessengerNotificationOverridesResponse>(resp, ct);
        // A reply without an overrides map yields an empty dictionary.
        return parsed.Overrides ?? new Dictionary<string, string>();
    }

    public async Task PutMessengerNotificationOverrideAsync(string key, string mode, CancellationToken ct = default)
    {
        var body = new Dictionary<string, object?>
        {
            ["target_key"] = key,
            ["mode"] = mode,
        };
        using var req = Authed(HttpMethod.Put, "bff/api/messenger/notification-overrides");
        req.Content = JsonContent.Create(body, options: JsonOpts);
        await SendWithRefreshAsync(req, ct);
    }

    public async Task ProfileAsync(CancellationToken ct = default)
    {
        // Полная модель сервера — см. <see cref="ProfileWire"/> и <see cref="ProfileDto"/>.
        await GetProfileAsync(ct);
    }

    public async Task<ProfileDto?> GetProfileAsync(CancellationToken ct = default)
    {
        using var req  = Authed(HttpMethod.Get, "bff/api/profile");
        var       resp = await SendWithRefreshAsync(req, ct);
        var       parsed = await ReadAsync<ProfileResponse>(resp, ct);
        // Reads the profile from "profile" and falls back to "user". With neither present, the
        // result is null.
        return (parsed.Profile ?? parsed.User)?.ToDto();
    }

    public async Task UpdateProfileAsync(Dictionary<string, object?> fields, CancellationToken ct = default)
    {
        using var req = Authed(HttpMethod.Put, "bff/api/profile");
        // The fields dictionary is sent as is, under the keys the caller chose.
        req.Content  = JsonContent.Create(fields, options: JsonOpts);
        await SendWithRefreshAsync(req, ct);
    }

    public async Task<IReadOnlyList<AvatarHistoryItemDto>> GetProfileAvatarHistoryAsync(CancellationToken ct = default)
    {
        using var req = Authed(HttpMethod.Get, "bff/api/profile/avatar-history");
        var resp = await SendWithRefreshAsync(req, ct);
        var parsed = await ReadAsync<AvatarHistoryResponse>(resp, ct);
        return parsed.Items?.Select(i => i.ToDto()).ToList() ?? [];
    }

    public async Task ApplyProfileAvatarHistoryAsync(string filename, CancellationToken ct = default)
    {
        // The filename is escaped because it becomes a path segment.
        using var req = Authed(HttpMethod.Post, $"bff/api/profile/avatar-history/{Uri.EscapeDataString(filename)}/apply");
        await SendWithRefreshAsync(req, ct);
    }

    public async Task DeleteProfileAvatarHistoryAsync(string filename, CancellationToken ct = default)
    {
        using var req = Authed(HttpMethod.Delete, $"bff/api/profile/avatar-history/{Uri.EscapeDataString(filename)}");
        await SendWithRefreshAsync(req, ct);
    }

    public async Task<IReadOnlyList<DependentAccountDto>> GetDependentsAsync(CancellationToken ct = default)
    {
        using var req      = Authed(HttpMethod.Get, "bff/api/dependent-accounts");
        var       resp     = await SendWithRefreshAsync(req, ct);
        var       parsed   = await ReadAsync<DependentAccountsResponse>(resp, ct);
        // A reply without a dependents list yields an empty list.
        return parsed.Dependents?.Select(d => d.ToDto()).ToList() ?? [];
    }

    public async Task CreateDependentAccountAsync(string? displayName, string password, string passwordConfirmation, CancellationToken ct = default)
    {
        using var  req = Authed(HttpMethod.Post, "bff/api/dependent-accounts");
        req.Content    = JsonContent.Create(new CreateDependentAccountBody
        {
            DisplayName           = string.IsNullOrWhiteSpace(displayName) ? null : displayName.Trim(),
            Password               = password,
            PasswordConfirmation   = passwordConfirmation,
        }, options: JsonOpts);
        await ReadAsync<OkResponse>(await SendWithRefreshAsync(req, ct), ct);
    }

    public async Task DeleteDependentAccountAsync(long uin, CancellationToken ct = default)
    {
        using var req = Authed(HttpMethod.Delete, $"bff/api/dependent-accounts/{uin}");
        await SendWithRefreshAsync(req, ct);
    }

    public async Task SetDependentAccountPasswordAsync(long uin, string password, string passwordConfirmation, CancellationToken ct = default)
    {
        using var req = Authed(HttpMethod.Put, $"bff/api/dependent-accounts/{uin}/password");
        req.Content    = JsonContent.Create(new SetDependentAccountPasswordBody
        {
            Password              = password,
            PasswordConfirmation  = passwordConfirmation,
        }, options: JsonOpts);
        await ReadAsync<OkResponse>(await SendWithRefreshAsync(req, ct), ct);
    }

    public async Task PromoteDependentToIndependentAsync(
        long uin,
        string phone,
        string code,
        bool consentPd,
        bool consentOffer,
        CancellationToken ct = default)
    {
        using var req = Authed(HttpMethod.Post, $"bff/api/dependent-accounts/{uin}/promote");
        req.Content = JsonContent.Create(
            new PromoteDependentToIndependentBody
            {
                Phone = phone,
                Code = code,
                ConsentPersonalData = consentPd,
                ConsentOffer = consentOffer,
            },
            options: JsonOpts);
        // Reading the body as OkResponse makes a failure status throw with the server's error
        // text.
        await ReadAsync<OkResponse>(await SendWithRefreshAsync(req, ct), ct);
    }

    public async Task<(IReadOnlyList<IncomingFamilyInvitationDto> Incoming, IReadOnlyList<OutgoingFamilyInvitationDto> Outgoing)> GetFamilyInvitationsAsync(CancellationToken ct = default)
    {
        using var req = Authed(HttpMethod.Get, "bff/api/family-invitations");
        var resp = await SendWithRefreshAsync(req, ct);
        var parsed = await ReadAsync<FamilyInvitationsWire>(resp, ct);
        // Nested inviter and invitee objects are flattened. A missing nested object gives null
        // uin, name and avatar, and a missing list gives an empty one.
        var incoming = (parsed.Invitations ?? [])
            .Select(i => new IncomingFamilyInvitationDto
            {
                Id = i.Id,
                InviterUin = i.Inviter?.Uin,
                InviterDisplayName = i.Inviter?.DisplayName,
                InviterAvatarUrl = i.Inviter?.AvatarUrl,
            })
            .ToList();
        var outgoing = (parsed.OutgoingInvitations ?? [])
            .Select(o => new OutgoingFamilyInvitationDto
            {
                Id = o.Id,
                ContactId = o.ContactId,
                InviteeUin = o.Invitee?.Uin,
                InviteeDisplayName = o.Invitee?.DisplayName,
                InviteeAvatarUrl = o.Invitee?.AvatarUrl,
            })
            .ToList();
        return (incoming, outgoing);
    }

    public async Task InviteContactToFamilyAsync(long contactId, CancellationToken ct = default)
    {
        using var req = Authed(HttpMethod.Post, "bff/api/family-invitations");
        req.Content = JsonContent.Create(new FamilyInviteBody { ContactId = contactId }, options: JsonOpts);
        await SendWithRefreshAsync(req, ct);
    }

    public async Task AcceptFamilyInvitationAsync(long id, CancellationToken ct = default)
    {
        using var req = Authed(HttpMethod.Post, $"bff/api/family-invitations/{id}/accept");
        await SendWithRefreshAsync(req, ct);
    }

    public async Task DeclineFamilyInvitationAsync(long id, CancellationToken ct = default)
    {
        using var req = Authed(HttpMethod.Post, $"bff/api/family-invitations/{id}/decline");
        await SendWithRefreshAsync(req, ct);
    }

    public async Task UpdateContactAsync(
        long contactId,
        string? alias,
        string? groupName,
        bool clearGroup = false,
        string? note = null,
        CancellationToken ct = default)
    {
        // Local options without JsonOpts' ignore condition, so the serializer writes every entry
        // the dictionary holds, including an explicit null.
        var jsonOpts = new JsonSerializerOptions
        {
            PropertyNamingPolicy     = JsonNamingPolicy.SnakeCaseLower,
            PropertyNameCaseInsensitive = true,
        };
        var body = new Dictionary<string, object?>();
        if (alias is not null)
            body["alias"] = alias;
        // clearGroup wins over groupName and writes group_name as null. Otherwise group_name is
        // sent only when given. For example, alias "Ann" with clearGroup true sends
        // {"alias":"Ann","group_name":null}.
        if (clearGroup)
            body["group_name"] = null;
        else if (groupName is not null)
            body["group_name"] = groupName;
        // A null note leaves the key out. A blank note is sent as null, and any other note is
        // trimmed.
        if (note is not null)
            body["note"] = string.IsNullOrWhiteSpace(note) ? null : note.Trim();

        using var req = Authed(HttpMethod.Put, $"bff/api/contacts/{contactId}");
        req.Content = JsonContent.Create(body, options: jsonOpts);
        await SendWithRefreshAsync(req, ct);
    }

    public async Task RequestSmsCodeAsync(string phone, bool forPasswordRecovery = false, CancellationToken ct = default)
    {
        var body = new Dictionary<string, object?> { ["phone"] = phone };
        if (forPasswordRecovery)
            body["for_password_recovery"] = true;
        // Posted to a path without the "bff/" prefix and without a token. for_password_recovery
        // appears only when it is true.
        var resp = await _http.PostAsJsonAsync(ApiUri("api/auth/request-sms-code"), body, JsonOpts, ct);
        await ReadAsync<OkResponse>(resp, ct);
    }

    public async Task<MapsCatalogDto> GetMapsCatalogAsync(CancellationToken ct = default)
    {
        using var req  = Authed(HttpMethod.Get, "bff/api/maps/catalog");
        var       resp = await SendWithRefreshAsync(req, ct);
        var       o    = await ReadAsync<MapsCatalogWire>(resp, ct);
        // Presets without a style URL are dropped. The label falls back to the id, then to
        // "Стиль", and a missing id becomes "".
        return new MapsCatalogDto
        {
            StyleUrl = o.StyleUrl,
            AttributionText = o.AttributionText,
            StylePresets = o.StylePresets?
                .Where(p => !string.IsNullOrWhiteSpace(p.StyleUrl))
                .Select(p => new MapStylePresetDto
                {
                    Id = p.Id ?? "",
                    Label = p.Label ?? p.Id ?? "Стиль",
                    StyleUrl = p.StyleUrl,
                })
                .ToList() ?? [],
        };
    }

    public async Task<IReadOnlyList<VisibleLocationDto>> GetVisibleLocationsAsync(CancellationToken ct = default)
    {
        using var req  = Authed(HttpMethod.Get, "bff/api/location/visible");
        var       resp = await SendWithRefreshAsync(req, ct);
        var       list = await ReadAsync<VisibleLocationsWire>(resp, ct);
        // Each location is copied field by field. A missing list gives an empty result.
        return (list.Locations ?? [])
            .Select(x => new VisibleLocationDto
            {
                Uin = x.Uin,
                DisplayName = x.DisplayName,
                AvatarUrl = x.AvatarUrl,
                Latitude = x.Latitude,
                Longitude = x.Longitude,
                AccuracyM = x.AccuracyM,
                Mode = x.Mode,
                UpdatedAt = x.UpdatedAt,
                ExpiresAt = x.ExpiresAt,
                BatteryLevel = x.BatteryLevel,
                IsCurrent = x.IsCurrent,
            })
            .ToList();
    }

    public async Task<FamilyLocationSettingsDto> GetFamilyLocationSettingsAsync(CancellationToken ct = default)
    {
        using var req = Authed(HttpMethod.Get, "bff/api/location/family-settings");
        var resp = await SendWithRefreshAsync(req, ct);
        var o = await ReadAsync<FamilyLocationSettingsWire>(resp, ct);
        // Get and put both return the full settings and share one mapper.
        return MapFamilyLocationSettings(o);
    }

    public async Task<FamilyLocationSettingsDto> PutFamilyLocationSettingsAsync(PutFamilyLocationSettingsBody body, CancellationToken ct = default)
    {
        using var req = Authed(HttpMethod.Put, "bff/api/location/family-settings");
        req.Content = JsonContent.Create(body, options: JsonOpts);
        var resp = await SendWithRefreshAsync(req, ct);
        var o = await ReadAsync<FamilyLocationSettingsWire>(resp, ct);
        return MapFamilyLocationSettings(o);
    }

    /// <summary>
    /// A reply without members yields an empty member list.
    /// </summary>
    private static FamilyLocationSettingsDto MapFamilyLocationSettings(FamilyLocationSettingsWire w) =>
        new()
        {
            SharingEnabled = w.SharingEnabled,
            Members = (w.Members ?? [])
                .Select(m => new FamilyLocationMemberDto
                {
                    Uin = m.Uin,
                    DisplayName = m.DisplayName,
                    AvatarUrl = m.AvatarUrl,
                    CanSeeMyLocation = m.CanSeeMyLocation,
                    SharesWithMe = m.SharesWithMe,
                    ShowOnMyMap = m.ShowOnMyMap,
                })
                .ToList(),
        };

    public async Task PutMyLocationShareAsync(PutLocationShareBody body, CancellationToken ct = default)
    {
        using var req = Authed(HttpMethod.Put, "bff/api/location/me");
        req.Content = JsonContent.Create(body, options: JsonOpts);
        await SendWithRefreshAsync(req, ct);
    }

    public async Task DeleteMyLocationShareAsync(CancellationToken ct = default)
    {
        using var req = Authed(HttpMethod.Delete, "bff/api/location/me");
        await SendWithRefreshAsync(req, ct);
    }

    public async Task RequestLocationRefreshAsync(long uin, bool automatic = false, CancellationToken ct = default)
    {
        using var req = Authed(HttpMethod.Post, "bff/api/location/request-refresh");
        var body = new RequestLocationRefreshBody { Uin = uin };
        // Automatic is set only when true and otherwise keeps the body's default value.
        if (automatic)
            body.Automatic = true;
        req.Content = JsonContent.Create(body, options: JsonOpts);
        await SendWithRefreshAsync(req, ct);
    }

    public async Task<IReadOnlyList<long>> RequestAllLocationRefreshAsync(CancellationToken ct = default)
    {
        using var req = Authed(HttpMethod.Post, "bff/api/location/request-refresh-all");
        var resp = await SendWithRefreshAsync(req, ct);
        var o = await ReadAsync<LocationRefreshAllWire>(resp, ct);
        // Returns the reply's Requested ids, or an empty list when the reply has none.
        return o.Requested ?? [];
    }

    public async Task<FamilyCalendarSettingsDto> GetFamilyCalendarSettingsAsync(CancellationToken ct = default)
    {
        using var req = Authed(HttpMethod.Get, "bff/api/family/calendar/settings");
        var resp = await SendWithRefreshAsync(req, ct);
        var wire = await ReadAsync<FamilyCalendarSettingsWire>(resp, ct);
        return MapFamilyCalendarSettings(wire);
    }

    public async Task<FamilyCalendarSettingsDto> PutFamilyCalendarSettingsAsync(PutFamilyCalendarSettingsBody body, CancellationToken ct = default)
    {
        using var req = Authed(HttpMethod.Put, "bff/api/family/calendar/settings");
        req.Content = JsonContent.Create(body, options: JsonOpts);
        var resp = await SendWithRefreshAsync(req, ct);
        var wire = await ReadAsync<FamilyCalendarSettingsWire>(resp, ct);
        return MapFamilyCalendarSettings(wire);
    }

    private static FamilyCalendarSettingsDto MapFamilyCalendarSettings(FamilyCalendarSettingsWire w) =>
        new()
        {
            SharingEnabled = w.SharingEnabled,
            Members = (w.Members ?? [])
                .Select(m => new FamilyCalendarMemberDto
                {
                    Uin = m.Uin,
                    DisplayName = m.DisplayName,
                    AvatarUrl = m.AvatarUrl,
                    CanSeeMyEvents = m.CanSeeMyEvents,
                    SharesEventsWithMe = m.SharesEventsWithMe,
                    ShowOnMyCalendar = m.ShowOnMyCalendar,
                })
                .ToList(),
        };

    public async Task<IReadOnlyList<FamilyCalendarEventDto>> GetFamilyCalendarEventsAsync(
        string from,
        string to,
        CancellationToken ct = default)
    {
        // from and to are escaped as query values and passed on as strings, in whatever format the
        // caller supplies.
        using var req = Authed(HttpMethod.Get, $"bff/api/family/calendar/events?from={Uri.EscapeDataString(from)}&to={Uri.EscapeDataString(to)}");
        var resp = await SendWithRefreshAsync(req, ct);
        var o = await ReadAsync<FamilyCalendarEventsWire>(resp, ct);
        return (o.Events ?? [])
            .Where(e => !e.IsDeleted)
            .Select(MapCalendarEvent)
            .ToList();
    }

    public async Task<FamilyCalendarEventDto?> CreateFamilyCalendarEventAsync(
        PutFamilyCalendarEventBody body,
        CancellationToken ct = default)
    {
        using var req = Authed(HttpMethod.Post, "bff/api/family/calendar/events");
        req.Content = JsonContent.Create(body, options: JsonOpts);
        var resp = await SendWithRefreshAsync(req, ct);
        var o = await ReadAsync<FamilyCalendarEventResponseWire>(resp, ct);
        // Returns null when the reply has no event object.
        return o.Event is null ? null : MapCalendarEvent(o.Event);
    }

    public async Task<FamilyCalendarEventDto?> UpdateFamilyCalendarEventAsync(
        long id,
        PutFamilyCalendarEventBody body,
        CancellationToken ct = default)
    {
        using var req = Authed(HttpMethod.Put, $"bff/api/family/calendar/events/{id}");
        req.Content = JsonContent.Create(body, options: JsonOpts);
        var resp = await SendWithRefreshAsync(req, ct);
        var o = await ReadAsync<FamilyCalendarEventResponseWire>(resp, ct);
        return o.Event is null ? null : MapCalendarEvent(o.Event);
    }

    public async Task DeleteFamilyCalendarEventAsync(long id, CancellationToken ct = default)
    {
        using var req = Authed(HttpMethod.Delete, $"bff/api/family/calendar/events/{id}");
        await SendWithRefreshAsync(req, ct);
    }

    /// <summary>
    /// A field-by-field copy that keeps IsDeleted, so create and update results still carry the
    /// flag.
    /// </summary>
    private static FamilyCalendarEventDto MapCalendarEvent(FamilyCalendarEventWire e) =>
        new()
        {
            Id = e.Id,
            CreatorUin = e.CreatorUin,
            CreatorDisplayName = e.CreatorDisplayName,
            CreatorAvatarUrl = e.CreatorAvatarUrl,
            Title = e.Title,
            EventDate = e.EventDate,
            EventTime = e.EventTime,
            ReminderAt = e.ReminderAt,
            VisibleUins = e.VisibleUins,
            CanEdit = e.CanEdit,
            IsDeleted = e.IsDeleted,
        };

    public async Task<IReadOnlyList<SmileSetDto>> GetSmileSetsAsync(CancellationToken ct = default)
    {
        // First tries the anonymous endpoint without a token. Any exception there falls through to
        // the authenticated attempt.
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, ApiUri("bff/smiles/sets"));
            var resp = await _http.SendAsync(req, ct);
            if (resp.IsSuccessStatusCode)
            {
                var fromBff = MapSmileSets(await ReadAsync<SmileSetsResponse>(resp, ct));
                // An anonymous reply with no sets also falls through to the session endpoint
                // instead of returning an empty result.
                if (fromBff.Count > 0)
                    return fromBff;
            }
        }
        catch
        {
            // anon недоступен — пробуем сессию
        }

        try
        {
            using var req = Authed(HttpMethod.Get, "bff/api/smiles/sets");
            var resp = await SendWithRefreshAsync(req, ct);
            return MapSmileSets(await ReadAsync<SmileSetsResponse>(resp, ct));
        }
        catch
        {
            // Any failure of the second attempt, including an expired session or cancellation,
            // yields an empty list. This method does not throw.
            return [];
        }
    }

    /// <summary>
    /// Missing sets or items become empty lists at each level.
    /// </summary>
    private static List<SmileSetDto> MapSmileSets(SmileSetsResponse parsed)
        => parsed.Sets?.Select(s => new SmileSetDto
        {
            SetName = s.SetName,
            DisplayName = s.DisplayName,
            Items = s.Items?.Select(i => new SmileItemDto { Name = i.Name, Url = i.Url }).ToList() ?? [],
        }).ToList() ?? [];

    public async Task<string> UploadMediaAsync(long chatId, string filePath, CancellationToken ct = default)
    {
        // The file is streamed into the upload and closed when the method returns.
        await using var fs = File.OpenRead(filePath);
        return await UploadMediaAsync(chatId, fs, Path.GetFileName(filePath), ct);
    }

    public async Task<string> UploadMediaAsync(
        long chatId,
        string filePath,
        IProgress<int> progress,
        CancellationToken ct = default)
    {
        // The length is read once and serves both as the progress denominator and as the part's
        // Content-Length.
        var fileLen = new FileInfo(filePath).Length;
        await using var fs = File.OpenRead(filePath);
        // The wrapper counts bytes as the multipart body reads the file and reports them through
        // progress.
        var reporting = new UploadProgressStream(fs, fileLen, progress);
        return await UploadMediaAsync(chatId, reporting, Path.GetFileName(filePath), fileLen, ct);
    }

    /// <summary>Поток сообщения об известной длине — без <c>Transfer-Encoding: chunked</c>.</summary>
    public Task<string> UploadMediaAsync(
        long chatId,
        Stream contentStream,
        string fileName,
        CancellationToken ct = default) =>
        UploadMediaAsync(
            chatId,
            contentStream,
            fileName,
            contentStream.CanSeek ? contentStream.Length : null,
            ct);

    /// <summary>
    /// A non-seekable stream reaching this overload through the one above has no length, so its
    /// part is sent without Content-Length.
    /// </summary>
    public async Task<string> UploadMediaAsync(
        long chatId,
        Stream contentStream,
        string fileName,
        long? contentLength,
        CancellationToken ct = default)
    {
        using var content = new MultipartFormDataContent();
        var part = new StreamContent(contentStream);
        // A negative length is ignored, in the same way as null.
        if (contentLength is { } len && len >= 0)
            part.Headers.ContentLength = len;

        part.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/octet-stream");
        // A blank file name is replaced by "image.png". The chat id goes in its own text field.
        content.Add(part, "file", string.IsNullOrWhiteSpace(fileName) ? "image.png" : fileName);
        content.Add(new StringContent(chatId.ToString()), "chat_id");
        using var req = Authed(HttpMethod.Post, "bff/api/media/upload");
        req.Content = content;
        var resp = await SendWithRefreshAsync(req, ct);
        // The body is read once as a string and used for both error extraction and success
        // parsing.
        var raw  = await resp.Content.ReadAsStringAsync(ct);
        if (!resp.IsSuccessStatusCode)
        {
            string? err = null;
            try
            {
                using var errDoc = JsonDocument.Parse(raw);
                if (errDoc.RootElement.TryGetProperty("error", out var e))
                    err = e.GetString();
                else if (errDoc.RootElement.TryGetProperty("message", out var m))
                    err = m.GetString();
            }
            catch
            {
                // не JSON
            }

            throw new HttpRequestException(err ?? $"Загрузка медиа: HTTP {(int)resp.StatusCode}");
        }

        using var doc = JsonDocument.Parse(raw);
        // Accepts "id" or "media_file_id". JsonElement.ToString returns a number's raw text, so 42
        // becomes "42", and a string id comes back as its value.
        if (doc.RootElement.TryGetProperty("id", out var id))
            return id.ToString();
        if (doc.RootElement.TryGetProperty("media_file_id", out var mid))
            return mid.ToString();
        throw new InvalidOperationException("Ответ upload без id медиа");
    }

    public async Task<string> StartTelegramImportAsync(long chatId, CancellationToken ct = default)
    {
        using var req = Authed(HttpMethod.Post, $"bff/api/chats/{chatId}/telegram-import/start");
        var resp = await SendWithRefreshAsync(req, ct);
        var parsed = await ReadAsync<TelegramImportStartResponse>(resp, ct);
        // The import id returned here must be passed to the posts and finish calls that follow.
        if (string.IsNullOrWhiteSpace(parsed.ImportId))
            throw new InvalidOperationException("Сервер не вернул import_id.");
        return parsed.ImportId;
    }

    public async Task ImportTelegramPostsAsync(
        long chatId,
        string importId,
        IReadOnlyList<Dictionary<string, object?>> posts,
        CancellationToken ct = default)
    {
        var body = new Dictionary<string, object?>
        {
            ["import_id"] = importId,
            ["posts"] = posts,
        };
        using var req = Authed(HttpMethod.Post, $"bff/api/chats/{chatId}/telegram-import/posts");
        req.Content = JsonContent.Create(body, options: JsonOpts);
        // The reply is parsed only so that failures throw; its content is discarded.
        _ = await ReadAsync<TelegramImportPostsResponse>(await SendWithRefreshAsync(req, ct), ct);
    }

    public async Task FinishTelegramImportAsync(long chatId, string importId, CancellationToken ct = default)
    {
        var body = new Dictionary<string, object?> { ["import_id"] = importId };
        using var req = Authed(HttpMethod.Post, $"bff/api/chats/{chatId}/telegram-import/finish");
        req.Content = JsonContent.Create(body, options: JsonOpts);
        _ = await ReadAsync<TelegramImportFinishResponse>(await SendWithRefreshAsync(req, ct), ct);
    }

    /// <summary>Фото (сначала все <c>/media/upload</c>), затем одно сообщение.</summary>
    public async Task<ChatMessageDto?> SendMediaMessageAsync(
        long chatId,
        IReadOnlyList<long> mediaIds,
        string caption,
        string clientMessageId,
        CancellationToken ct = default)
    {
        // An empty id list throws before any request is made.
        if (mediaIds.Count == 0)
            throw new ArgumentException("Нет media id", nameof(mediaIds));

        // A null caption is treated as empty and trimmed, so a whitespace-only caption counts as
        // none.
        var cap = (caption ?? "").Trim();
        string bodyJson;
        // The body encoding depends on the count and the caption. One id without a caption is the
        // bare id, such as "42". One id with a caption gives {"media_id":42,"caption":"Hi"}.
        // Several ids give {"media_ids":[1,2]}, with the caption added when present.
        if (mediaIds.Count == 1)
        {
            bodyJson = string.IsNullOrEmpty(cap)
                ? mediaIds[0].ToString()
                : JsonSerializer.Serialize(new Dictionary<string, object?>
                {
                    ["media_id"] = mediaIds[0],
                    ["caption"] = cap,
                });
        }
        else
        {
            var multiRoot = new Dictionary<string, object?>
            {
                ["media_ids"] = mediaIds.ToArray(),
            };
            if (!string.IsNullOrEmpty(cap))
                multiRoot["caption"] = cap;
            bodyJson = JsonSerializer.Serialize(multiRoot);
        }

        // Each id gets a reference with kind "image" and its zero-based position in list order, so
        // [7, 9] gives positions 0 and 1.
        var refs = mediaIds.Select((id, i) => new Dictionary<string, object?>
        {
            ["media_file_id"] = id,
            ["position"] = i,
            ["kind"] = "image",
        }).ToList();

        var payload = new Dictionary<string, object?>
        {
            ["message_type"] = "image",
            ["body"] = bodyJson,
            ["client_message_id"] = clientMessageId,
            ["attachment_refs"] = refs,
        };
        // A non-empty caption is also repeated as attachment_caption, in addition to its place
        // inside the body JSON.
        if (!string.IsNullOrEmpty(cap))
            payload["attachment_caption"] = cap;

        using var req = Authed(HttpMethod.Post, $"bff/api/chats/{chatId}/messages");
        req.Content  = JsonContent.Create(payload, options: JsonOpts);
        var resp = await SendWithRefreshAsync(req, ct);
        var parsed = await ReadAsync<SendMessageResponse>(resp, ct);
        return parsed.Message?.ToDto();
    }

    /// <summary>
    /// long.Parse throws FormatException when the id string is not a plain integer.
    /// </summary>
    public Task<ChatMessageDto?> SendMediaMessageAsync(
        long chatId,
        string mediaId,
        string caption,
        string clientMessageId,
        CancellationToken ct = default) =>
        SendMediaMessageAsync(
            chatId,
            new[] { long.Parse(mediaId) },
            caption,
            clientMessageId,
            ct);

    /// <summary>Универсальный GET для расширений.</summary>
    public async Task<JsonDocument> GetJsonAsync(string relativePath, CancellationToken ct = default)
    {
        // The status is not checked, so error bodies are parsed too, and a non-JSON body throws
        // JsonException. The caller owns the returned JsonDocument and must dispose it.
        using var req  = Authed(HttpMethod.Get, relativePath.TrimStart('/'));
        var       resp = await SendWithRefreshAsync(req, ct);
        return JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
    }

    /// <summary>Универсальный POST JSON для расширений.</summary>
    public async Task PostJsonAsync(string relativePath, object body, CancellationToken ct = default)
    {
        // The response status is ignored; only a 401 has an effect, by triggering the refresh.
        using var req = Authed(HttpMethod.Post, relativePath.TrimStart('/'));
        req.Content = JsonContent.Create(body, options: JsonOpts);
        await SendWithRefreshAsync(req, ct);
    }

    /// <summary>Оплата пожертвования.</summary>
    public async Task<SupportCheckoutWire?> CreateSupportCheckoutAsync(
        decimal amount,
        string paymentMethod,
        string? receiptEmail,
        CancellationToken ct = default)
    {
        // The amount is written as a JSON number and platform is the fixed value "web".
        var body = new Dictionary<string, object?>
        {
            ["amount"] = amount,
            ["payment_method"] = paymentMethod,
            ["receipt_email"] = receiptEmail,
            ["platform"] = "web",
        };
        using var req = Authed(HttpMethod.Post, "bff/api/subscriptions/support");
        req.Content = JsonContent.Create(body, options: JsonOpts);
        var resp = await SendWithRefreshAsync(req, ct);
        return await ReadAsync<SupportCheckoutWire>(resp, ct);
    }

    private HttpRequestMessage Authed(HttpMethod method, string path)
    {
        var req = new HttpRequestMessage(method, ApiUri(path));
        // The Authorization header is attached only when an access token exists; otherwise the
        // request is sent without one.
        if (!string.IsNullOrWhiteSpace(_session.State.AccessToken))
            req.Headers.Authorization = System.Net.Http.Headers.AuthenticationHeaderValue.Parse(
                _session.State.Bearer);
        return req;
    }

    /// <summary>После 401 обновляем сессию и повторяем запрос один раз.</summary>
    /// <remarks>Файлы (multipart) уходят потоком и для повтора перематываются, а не копируются в память.</remarks>
    private async Task<HttpResponseMessage> SendWithRefreshAsync(HttpRequestMessage req, CancellationToken ct)
    {
        byte[]? bodyBytes = null;
        System.Net.Http.Headers.MediaTypeHeaderValue? contentType = null;
        // Non-multipart bodies are read into a byte array and replaced by a ByteArrayContent with
        // the same content type, so the same bytes can be sent again on the retry. Multipart
        // bodies keep their original content.
        if (req.Content is not null and not MultipartContent)
        {
            bodyBytes = await req.Content.ReadAsByteArrayAsync(ct);
            contentType = req.Content.Headers.ContentType;
            req.Content = new ByteArrayContent(bodyBytes);
            if (contentType is not null)
                req.Content.Headers.ContentType = contentType;
        }

        // Sets the header again from the session at send time, so it reflects the current token
        // even if the request was built earlier.
        if (!string.IsNullOrWhiteSpace(_session.State.AccessToken))
            req.Headers.Authorization = System.Net.Http.Headers.AuthenticationHeaderValue.Parse(
                _session.State.Bearer);

        var resp = await _http.SendAsync(req, ct);
        // Any status other than 401, including other errors, is returned to the caller unchanged.
        if (resp.StatusCode != HttpStatusCode.Unauthorized)
            return resp;

        // Authed needs a path relative to the base URL, so the base path is cut off the front.
        // With base path "/app/" (length 5), the request "/app/bff/me?x=1" becomes "bff/me?x=1".
        var path = req.RequestUri?.PathAndQuery[BaseUri().AbsolutePath.Length..];
        var method = req.Method;
        // The 401 response is disposed before refreshing, since it is not returned.
        resp.Dispose();

        // If the path could not be recovered or RefreshAsync reports failure, the call ends in
        // SessionExpiredException without retrying.
        if (string.IsNullOrEmpty(path) || !await RefreshAsync(ct))
            throw new SessionExpiredException();

        // The new request carries the refreshed token. Of the original headers, only
        // X-Dranelor-Invite is copied over.
        using var retry = Authed(method, path);
        if (req.Headers.TryGetValues("X-Dranelor-Invite", out var inviteOnRetry))
        {
            foreach (var v in inviteOnRetry)
                retry.Headers.TryAddWithoutValidation("X-Dranelor-Invite", v);
        }

        // Buffered bodies are sent again from the saved bytes. Multipart content is attached to
        // the retry as the same object.
        if (bodyBytes is not null)
        {
            retry.Content = new ByteArrayContent(bodyBytes);
            if (contentType is not null)
                retry.Content.Headers.ContentType = contentType;
        }
        else
            retry.Content = req.Content;

        // The retry's response is returned whatever its status, so a second 401 reaches the caller
        // without another refresh.
        return await _http.SendAsync(retry, ct);
    }

    /// <summary>
    /// Two overloads exist because login and verify-code replies are different types. Both pass the
    /// same six fields to ApplySessionTokens.
    /// </summary>
    private void ApplyLogin(LoginResponse parsed)
    {
        ApplySessionTokens(parsed.SessionToken, parsed.RefreshToken, parsed.DeviceId,
            parsed.ExpiresAt, parsed.RefreshExpiresAt, parsed.User);
    }

    private void ApplyLogin(VerifyCodeResponse parsed)
    {
        ApplySessionTokens(parsed.SessionToken, parsed.RefreshToken, parsed.DeviceId,
            parsed.ExpiresAt, parsed.RefreshExpiresAt, parsed.User);
    }

    private void ApplySessionTokens(string? sessionToken, string? refreshToken, string? deviceId,
        string? expiresAt, string? refreshExpiresAt, UserWire? user)
    {
        // A blank token stores nothing, not even user fields, and skips the save.
        if (string.IsNullOrWhiteSpace(sessionToken))
            return;
        _session.State.AccessToken = sessionToken;
        // The stored refresh token is kept when the reply omits one.
        _session.State.RefreshToken = refreshToken ?? _session.State.RefreshToken;
        // The device id comes from the reply, then from the stored value, and only then from
        // EnsureDeviceId.
        _session.State.DeviceId = deviceId ?? _session.State.DeviceId ?? _session.EnsureDeviceId();
        // An expiry string that is null or fails to parse leaves the previous expiry in place.
        if (DateTimeOffset.TryParse(expiresAt, out var exp))
            _session.State.AccessExpiresAt = exp;
        if (DateTimeOffset.TryParse(refreshExpiresAt, out var refreshExp))
            _session.State.RefreshExpiresAt = refreshExp;
        if (user is not null)
        {
            _session.State.UserId = user.Id;
            _session.State.Uin = user.Uin;
            _session.State.DisplayName = user.DisplayName;
            _session.State.AvatarUrl = user.AvatarUrl;
        }

        // A single save at the end persists all updated fields together.
        _session.Save();
    }

    private static async Task<T> ReadAsync<T>(HttpResponseMessage resp, CancellationToken ct)
    {
        // The body is read before the status check so it can supply the error text.
        var json = await resp.Content.ReadAsStringAsync(ct);
        if (!resp.IsSuccessStatusCode)
        {
            string? apiError = null;
            try
            {
                using var errDoc = System.Text.Json.JsonDocument.Parse(json);
                if (errDoc.RootElement.TryGetProperty("error", out var errEl))
                    apiError = errEl.GetString();
                else if (errDoc.RootElement.TryGetProperty("message", out var msgEl))
                    apiError = msgEl.GetString();
            }
            catch { /* not JSON */ }

            var path = resp.RequestMessage?.RequestUri?.PathAndQuery ?? "?";
            // Without an "error" or "message" field, the message falls back to the status and the
            // truncated body, for example "HTTP 500: " plus the first 200 characters.
            var message = apiError ?? $"HTTP {(int)resp.StatusCode}: {Truncate(json)}";
            // The failure is logged with the status and request path before it is thrown.
            AppLog.Warn("bff", $"{(int)resp.StatusCode} {path} — {message}", null);
            throw new HttpRequestException(message);
        }

        // A literal JSON null deserializes to null and is reported as an empty response. An empty
        // or malformed body makes the deserializer throw JsonException instead.
        var result = JsonSerializer.Deserialize<T>(json, JsonOpts);
        if (result is null)
            throw new InvalidOperationException("Пустой ответ API");
        return result;
    }

    /// <summary>Счётчик отправленных байт multipart upload (без загрузки всего файла в память).</summary>
    private sealed class UploadProgressStream : Stream
    {
        private readonly Stream _inner;
        private readonly long _length;
        private readonly IProgress<int> _progress;
        /// <summary>
        /// The running count of bytes read through the wrapper, also returned as Position.
        /// </summary>
        private long _done;
        /// <summary>
        /// Starts at -1 so the first computed percentage, even 0, gets reported.
        /// </summary>
        private int _last = -1;

        public UploadProgressStream(Stream inner, long length, IProgress<int> progress)
        {
            _inner = inner;
            _length = length;
            _progress = progress;
        }

        public override bool CanRead => true;
        public override bool CanSeek => _inner.CanSeek;
        public override bool CanWrite => false;
        public override long Length => _length;
        public override long Position
        {
            get => _done;
            set => _inner.Position = _done = value;
        }

        public override void Flush()
        {
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            // Both Read overloads report the byte count they receive from the inner stream.
            var n = _inner.Read(buffer, offset, count);
            Report(n);
            return n;
        }

        public override int Read(Span<byte> buffer)
        {
            var n = _inner.Read(buffer);
            Report(n);
            return n;
        }

        /// <summary>
        /// Seeking is refused even when the inner stream could seek.
        /// </summary>
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();

        public override void Write(byte[] buffer, int offset, int count) =>
            throw new NotSupportedException();

        private void Report(int n)
        {
            // Reads of zero bytes, such as end of stream, and unknown or zero lengths are not
            // reported, which also avoids dividing by zero.
            if (n <= 0 || _length <= 0)
                return;
            _done += n;
            // до 99 % — 100 % только после отправки сообщения.
            var p = (int)Math.Min(99, _done * 100 / _length);
            // Repeated percentages are suppressed. A 1 MB file read in 4 KB chunks advances about
            // 0.4 percent per read, so several reads share one reported value.
            if (p == _last)
                return;
            _last = p;
            _progress?.Report(p);
        }
    }

    /// <summary>
    /// Keeps at most 200 characters and marks a cut with an ellipsis.
    /// </summary>
    private static string Truncate(string s) =>
        s.Length <= 200 ? s : s[..200] + "…";

    /// <summary>
    /// Shared options: PascalCase properties become snake_case (ClientMessageId becomes
    /// client_message_id), null properties are omitted when writing, and reply names match
    /// case-insensitively.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy        = JsonNamingPolicy.SnakeCaseLower,
        DefaultIgnoreCondition      = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// Serialized through JsonOpts as install_id, platform and app_version.
    /// </summary>
    private sealed class AppLaunchPingBody
    {
        public string InstallId { get; set; } = "";
        public string Platform { get; set; } = "";
        public string AppVersion { get; set; } = "";
    }
}
