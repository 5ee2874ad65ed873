// Stand-in for the messenger's backend (the "BFF"), which can't be had here.
// Its state, kept in memory only, and the views of it that the client reads.
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using Ralvadex.Messenger.Core.Models;

namespace Ralvadex.Messenger.BffStandIn;

public sealed class Account
{
    public long Uin;
    public string? Phone;
    public string Password = "";
    public string? DisplayName;
    public string? AvatarUrl;
    public long? GuardianUin;
    // No payment can be made here: every account stays on the free tariff; only a test sets "family", in-process.
    public string Tariff = "free";
    public JsonObject Profile = new();
    public List<Contact> Contacts = new();
    public List<JsonObject> Photos = new(), AvatarHistory = new();
    public Dictionary<string, string> NotificationOverrides = new();
    public Dictionary<string, JsonObject> Devices = new();
    public Dictionary<string, JsonObject> MessageReminders = new();
    public HashSet<long> DismissedSystemMessages = new();

    public string? Field(string key) => Profile.Str(key);

    public UserDto User(Store store) => User(store.FamilySection(this));

    /// <summary>A member who sees the Family section (on the family tariff, or inheriting it) has the family tariff's access.</summary>
    private UserDto User(UserFamilyDto family) => new()
    {
        Id = Uin,
        Uin = Uin,
        DisplayName = DisplayName,
        Phone = Phone,
        Email = Field("email"),
        City = Field("city"),
        AvatarUrl = AvatarUrl,
        Gender = Field("gender"),
        MessengerStatusText = Field("messenger_status_text"),
        MessengerStatusSmileUrl = Field("messenger_status_smile_url"),
        FamilyModeEnabled = Profile.Bool("family_mode_enabled"),
        GuardianUin = GuardianUin,
        Tariff = Tariff,
        TariffEffective = family.SectionVisible == true ? "family" : null,
        TariffActive = Tariff == "family",
        Family = family,
        Permissions = Permissions(Tariff == "family" && GuardianUin is null),
    };

    /// <summary>The family branch is managed from an account on the family tariff that is not a dependent.</summary>
    private static UserPermissionsDto Permissions(bool branch) => new()
    {
        CreateGroup = true,
        CreateChannel = true,
        ManageFamilyBranch = branch,
        InviteToFamily = branch,
        CreateDependentAccounts = branch,
    };
}

public sealed class Contact
{
    public long Id, Uin;
    public string? Alias, GroupName, Note;
    public bool Removed;
}

public sealed class Session
{
    public required string Access, Refresh, DeviceId;
    public long Uin;
    public DateTimeOffset AccessUntil, RefreshUntil;
}

public sealed class Media
{
    public long Id;
    public byte[] Data = [];
    public string Mime = "application/octet-stream", Name = "", Url = "";
    public int? DurationMs;
    public int[]? Peaks;
    public string? Artist, Title;

    public string Kind => Mime.StartsWith("image/") ? "image" : Mime.StartsWith("video/") ? "video" : Mime.StartsWith("audio/") ? "audio" : "file";
}

public sealed class Chat
{
    public long Id, CreatedBy;
    public bool IsPrivate, IsChannel;
    public Dictionary<long, string> Members = new();
    public Dictionary<string, string> Form = new();
    public Dictionary<long, string> Identity = new();
    public Dictionary<long, long> LastRead = new();
    public HashSet<long> CommentsBanned = new();
    public string? AvatarUrl, Username;
    public long? Pinned;
    public List<Msg> Messages = new();
}

public sealed class Msg
{
    public long Id, ChatId, Sender;
    public string Type = "text", CreatedAt = Store.Now();
    public string? Body, ClientId, Caption, Quote, EditedAt, DeletedAt, DeliveredAt, ReadAt;
    public long? ReplyTo;
    public bool AsChannel;
    public List<(long Media, string Kind, int Position)> Attachments = new();
    public Dictionary<long, string> Reactions = new();
    public Dictionary<(long Media, long Uin), string> MediaReactions = new();
    public HashSet<long> FavouredBy = new(), HiddenFor = new();
    public Poll? Poll;
    public ChatChecklistDto? Checklist;
    public ChannelPostDto? ChannelPost;
}

public sealed class Poll
{
    public required JsonObject Spec;
    public List<(long Id, string Text)> Options = new();
    public Dictionary<long, long[]> Votes = new();
    public string? ClosedAt;

    public string? Closed() =>
        ClosedAt ?? (DateTimeOffset.TryParse(Spec.Str("closes_at"), out var at) && at <= DateTimeOffset.UtcNow ? at.ToString("O") : null);

    public ChatPollDto View(long viewer, long owner)
    {
        var closed = Closed();
        var mine = Votes.GetValueOrDefault(viewer) ?? [];
        var reveal = closed is not null || mine.Length > 0;
        var correct = Spec.Long("correct_index");
        return new ChatPollDto
        {
            Question = Spec.Str("question"),
            CloseMode = Spec.Str("close_mode"),
            ClosesAt = Spec.Str("closes_at"),
            ClosedAt = closed,
            Anonymous = Spec.Bool("anonymous"),
            HideResults = Spec.Bool("hide_results"),
            Quiz = Spec.Bool("quiz"),
            Multiple = Spec.Bool("multiple"),
            MaxChoices = (int?)Spec.Long("max_choices"),
            MyOptionId = mine.Length > 0 ? mine[0] : null,
            MyOptionIds = mine.ToList(),
            Total = Votes.Values.Sum(v => v.Length),
            Respondents = Votes.Values.Count(v => v.Length > 0),
            Options = Options.Select((o, i) => new PollOptionDto
            {
                Id = o.Id,
                Text = o.Text,
                Votes = Votes.Values.Count(v => v.Contains(o.Id)),
                Correct = Spec.Bool("quiz") == true && reveal ? i == correct : null,
            }).ToList(),
            CanClose = viewer == owner && closed is null,
        };
    }
}

public sealed class Store
{
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };

    public readonly SemaphoreSlim Gate = new(1, 1);
    public readonly IConfiguration Settings;
    public readonly List<Account> Accounts = new();
    public readonly Dictionary<string, Session> ByAccess = new(), ByRefresh = new();
    public readonly Dictionary<string, string> Codes = new();
    public readonly List<Chat> Chats = new();
    public readonly Dictionary<long, Media> Media = new();
    public readonly Dictionary<string, JsonNode?> Docs = new();
    public readonly Dictionary<string, List<JsonObject>> Items = new();
    public readonly List<(long Uin, Channel<string> Events)> Streams = new();
    public readonly List<SystemMessageDto> SystemMessages = new();
    public readonly List<(long Id, long From, long To, long ContactId)> Invitations = new();
    public readonly Dictionary<long, (JsonObject Share, DateTimeOffset At)> Locations = new();
    public readonly List<JsonObject> Events = new();
    private long _nextId = 1000, _nextUin = 100000;

    public Store(IConfiguration settings) => Settings = settings;

    public static string Now() => DateTimeOffset.UtcNow.ToString("O");

    public long NextId() => ++_nextId;

    public Account? Find(long? uin) => Accounts.FirstOrDefault(a => a.Uin == uin);

    public Account? ByPhone(string? phone) => Phone(phone) is { } p ? Accounts.FirstOrDefault(a => a.Phone == p) : null;

    /// <summary>A UIN or a phone number, as the sign-in and recovery screens take it.</summary>
    public Account? ByIdentifier(string? id) => ByPhone(id) ?? (long.TryParse(id?.Trim(), out var uin) ? Find(uin) : null);

    /// <summary>As the client's AuthPhone: +7 and ten digits, or null.</summary>
    public static string? Phone(string? input)
    {
        var digits = new string((input ?? "").Where(char.IsDigit).ToArray());
        if (digits.Length == 10) digits = "7" + digits;
        else if (digits.Length == 11 && digits[0] == '8') digits = "7" + digits[1..];
        return digits.Length == 11 && digits[0] == '7' ? "+" + digits : null;
    }

    public Account AddAccount(string? phone, string password, string? name)
    {
        var account = new Account { Uin = ++_nextUin, Phone = phone, Password = password, DisplayName = name };
        Accounts.Add(account);
        return account;
    }

    /// <summary>No SMS or call can be made here: the code goes to the console.</summary>
    public void SendCode(string key)
    {
        var code = RandomNumberGenerator.GetInt32(1000, 10000).ToString();
        Codes[key] = code;
        Console.WriteLine($"[код] {key}: {code}");
    }

    public bool TakeCode(string key, string? code) =>
        Codes.TryGetValue(key, out var sent) && sent == code?.Trim() && Codes.Remove(key);

    public JsonObject SignIn(Account account, string? deviceId)
    {
        var session = new Session
        {
            Access = Token(),
            Refresh = Token(),
            DeviceId = string.IsNullOrWhiteSpace(deviceId) ? "dev-" + Token()[..8] : deviceId,
            Uin = account.Uin,
            AccessUntil = DateTimeOffset.UtcNow.AddMinutes(Settings.GetValue("AccessTokenMinutes", 60)),
            RefreshUntil = DateTimeOffset.UtcNow.AddDays(30),
        };
        ByAccess[session.Access] = session;
        ByRefresh[session.Refresh] = session;
        return Node(new
        {
            Ok = true,
            SessionToken = session.Access,
            RefreshToken = session.Refresh,
            session.DeviceId,
            ExpiresAt = session.AccessUntil.ToString("O"),
            RefreshExpiresAt = session.RefreshUntil.ToString("O"),
            User = account.User(this),
        });
    }

    public void EndSession(Session session)
    {
        ByAccess.Remove(session.Access);
        ByRefresh.Remove(session.Refresh);
    }

    private static string Token() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();

    public static JsonObject Node(object value) => (JsonObject)JsonSerializer.SerializeToNode(value, Json)!;

    public Media AddMedia(byte[] data, string name, string? mime, string baseUrl)
    {
        if (string.IsNullOrEmpty(mime) || mime == "application/octet-stream")
            new Microsoft.AspNetCore.StaticFiles.FileExtensionContentTypeProvider().TryGetContentType(name, out mime);
        var media = new Media { Id = NextId(), Data = data, Name = name, Mime = mime ?? "application/octet-stream" };
        media.Url = $"{baseUrl}bff/api/media/{media.Id}";
        Media[media.Id] = media;
        return media;
    }

    public bool Online(long uin) => Streams.Any(s => s.Uin == uin);

    /// <summary>The owner's contact for this UIN, added if there is none.</summary>
    public Contact Contact(Account owner, long uin)
    {
        var contact = owner.Contacts.FirstOrDefault(c => c.Uin == uin);
        if (contact is null)
            owner.Contacts.Add(contact = new Contact { Id = NextId(), Uin = uin });
        contact.Removed = false;
        return contact;
    }

    public const string FamilyGroup = "Семья";

    /// <summary>An account's family: its contacts in the group «Семья» and its dependents (as the Family screens count them), and its guardian.</summary>
    public List<Account> Family(Account a) => Accounts.Where(o => o.Uin == a.GuardianUin || o.GuardianUin == a.Uin
        || a.Contacts.Any(c => c.Uin == o.Uin && string.Equals(c.GroupName?.Trim(), FamilyGroup, StringComparison.OrdinalIgnoreCase))).ToList();

    /// <summary>
    /// The Family section: visible for an account on the family tariff and, inherited, for one in the family of
    /// such an account (its dependents, and the contacts it keeps in «Семья», e.g. by an accepted invitation);
    /// enabled by the account's family mode, or for a dependent.
    /// </summary>
    public UserFamilyDto FamilySection(Account a)
    {
        var inherited = Accounts.Any(f => f.Tariff == "family" && Family(f).Contains(a));
        return new UserFamilyDto
        {
            SectionVisible = a.Tariff == "family" || inherited,
            SectionEnabled = a.GuardianUin is not null || a.Profile.Bool("family_mode_enabled") == true,
            Inherited = inherited,
        };
    }

    /// <summary>Sends an event to the open event streams of these accounts.</summary>
    public void Push(IEnumerable<long> uins, string type, JsonObject data)
    {
        data["type"] = type;
        var frame = $"event: {type}\ndata: {data.ToJsonString()}\n\n";
        var to = uins.ToHashSet();
        foreach (var (uin, events) in Streams)
            if (to.Contains(uin))
                events.Writer.TryWrite(frame);
    }

    public void Push(Chat chat, string type, JsonObject data, long? except = null)
    {
        data["chat_id"] = chat.Id;
        Push(chat.Members.Keys.Where(u => u != except), type, data);
    }

    /// <summary>To the private-chat partners, in their chat (a contact's status otherwise comes with the contact list).</summary>
    public void PushPresence(long uin, bool online)
    {
        foreach (var chat in Chats.Where(c => c.IsPrivate && c.Members.ContainsKey(uin)))
            Push(chat, "contact_presence", new JsonObject { ["uin"] = uin, ["is_online"] = online }, except: uin);
    }

    public static string Preview(Msg m) => m.DeletedAt is not null ? "Сообщение удалено" : m.Type switch
    {
        "image" => "Фото",
        "video" => "Видео",
        "voice_note" => "Голосовое сообщение",
        "video_note" => "Видеосообщение",
        "location" => "Местоположение",
        _ => m.Body ?? "",
    };

    public ContactDto View(Contact c, Account owner)
    {
        var who = Find(c.Uin);
        return new ContactDto
        {
            Id = c.Id,
            ContactUin = c.Uin,
            Alias = c.Alias,
            DisplayName = who?.DisplayName,
            AvatarUrl = who?.AvatarUrl,
            GroupName = c.GroupName,
            Note = c.Note,
            IsOnline = Online(c.Uin),
            MessengerStatusText = who?.Field("messenger_status_text"),
            MessengerStatusSmileUrl = who?.Field("messenger_status_smile_url"),
            RemovedFromContacts = c.Removed,
            IsDependentOfMe = who?.GuardianUin == owner.Uin,
        };
    }

    public JsonObject Profile(Account a)
    {
        var profile = (JsonObject)a.Profile.DeepClone();
        profile["uin"] = a.Uin;
        profile["display_name"] = a.DisplayName;
        profile["phone"] = a.Phone;
        profile["avatar_url"] = a.AvatarUrl;
        profile["photos"] = new JsonArray(a.Photos.Select(p => (JsonNode)p.DeepClone()).ToArray());
        profile["photos_count"] = a.Photos.Count;
        return profile;
    }

    public ChatDto View(Chat c, long viewer, string baseUrl)
    {
        var visible = c.Messages.Where(m => !m.HiddenFor.Contains(viewer)).ToList();
        var last = visible.LastOrDefault();
        var role = c.Members.GetValueOrDefault(viewer);
        var dto = new ChatDto
        {
            Id = c.Id,
            IsPrivate = c.IsPrivate,
            IsChannel = c.IsChannel,
            UnreadCount = visible.Count(m => m.Sender != viewer && m.Id > c.LastRead.GetValueOrDefault(viewer)),
            LastMessagePreview = last is null ? null : Preview(last),
            LastMessageId = last?.Id,
            LastMessageAt = last?.CreatedAt,
            HasPinnedMessage = c.Pinned is not null,
            PinnedMessageId = c.Pinned,
            ParticipantCount = c.Members.Count,
            MyRole = role,
            CanWriteMessages = !c.IsChannel || role is "creator" or "admin",
            Participants = c.Members.Select(p => new ChatParticipantDto
            {
                UserId = p.Key,
                Uin = p.Key,
                DisplayName = c.Identity.GetValueOrDefault(p.Key) ?? Find(p.Key)?.DisplayName,
                Role = p.Value,
                AvatarUrl = Find(p.Key)?.AvatarUrl,
                ChannelCommentsBanned = c.CommentsBanned.Contains(p.Key),
            }).ToList(),
        };
        if (c.IsPrivate)
        {
            var other = Find(c.Members.Keys.FirstOrDefault(u => u != viewer, viewer));
            dto.OtherUin = other?.Uin;
            dto.OtherDisplayName = other?.DisplayName;
            dto.OtherUserAvatarUrl = other?.AvatarUrl;
            dto.OtherUserStatus = other is not null && Online(other.Uin) ? "online" : "offline";
            dto.OtherMessengerStatusText = other?.Field("messenger_status_text");
            dto.OtherMessengerStatusSmileUrl = other?.Field("messenger_status_smile_url");
            return dto;
        }

        string? F(string key) => c.Form.GetValueOrDefault(key);
        bool? B(string key) => F(key) is { } v ? v is "1" or "true" : null;
        var owner = role == "creator";
        dto.GroupName = F("name");
        dto.ShortDescription = F("short_description");
        dto.GroupType = F("type") ?? "private";
        dto.GroupAvatarUrl = c.AvatarUrl;
        dto.PublicUsername = c.Username;
        dto.PublicUrl = PublicUrl(c, baseUrl);
        dto.CreatedBy = c.CreatedBy;
        dto.ChannelDescription = F("description");
        dto.ChannelTopic = F("topic");
        dto.ChannelAgeRestriction = int.TryParse(F("age_restriction"), out var age) ? age : null;
        dto.AllowChannelComments = B("allow_channel_comments");
        dto.MyChannelCommentsBanned = c.CommentsBanned.Contains(viewer);
        dto.MembersCanInvite = B("members_can_invite");
        dto.AllowMembersPinMessages = B("allow_members_pin_messages");
        dto.CalendarEnabled = B("calendar_enabled");
        dto.CalendarMembersCanCreate = B("calendar_members_can_create");
        dto.IsCommunityOwner = owner;
        dto.CanTransferOwnership = owner;
        dto.CanDeleteCommunity = owner;
        dto.CanLeaveCommunity = role is not null;
        dto.CanManageCommunity = role is "creator" or "admin";
        dto.CanInviteMembers = dto.CanManageCommunity == true || (!c.IsChannel && dto.MembersCanInvite != false);
        return dto;
    }

    public static string? PublicUrl(Chat c, string baseUrl) => c.Username is null ? null : $"{baseUrl}c/{c.Username}";

    public List<MediaDescriptorDto> Attachments(Msg m) => m.Attachments
        .Where(a => Media.ContainsKey(a.Media))
        .Select(a =>
        {
            var media = Media[a.Media];
            return new MediaDescriptorDto
            {
                Id = media.Id,
                Kind = a.Kind,
                MimeType = media.Mime,
                PreviewUrl = media.Url,
                FullUrl = media.Url,
                DurationMs = media.DurationMs,
                AudioPeaks = media.Peaks,
                AudioArtist = media.Artist,
                AudioTitle = media.Title,
                OriginalName = media.Name,
                Position = a.Position,
            };
        }).ToList();

    public ChatMessageDto View(Msg m, long viewer)
    {
        var sender = Find(m.Sender);
        var dto = new ChatMessageDto
        {
            Id = m.Id,
            ChatId = m.ChatId,
            ClientMessageId = m.ClientId,
            SenderUin = m.Sender,
            SenderDisplayName = sender?.DisplayName,
            SenderAvatarUrl = sender?.AvatarUrl,
            PostedAsChannel = m.AsChannel ? true : null,
            MessageType = m.Type,
            CreatedAt = m.CreatedAt,
            DeliveredAt = m.DeliveredAt,
            ReadAt = m.ReadAt,
            EditedAt = m.EditedAt,
            DeletedAt = m.DeletedAt,
            IsDeletedForEveryone = m.DeletedAt is not null ? true : null,
            IsFavorite = m.FavouredBy.Contains(viewer),
            ReplyToMessageId = m.ReplyTo,
            ReplyQuoteText = m.Quote,
        };
        if (m.DeletedAt is not null)
            return dto;
        dto.PlainText = m.Body;
        dto.ImageCaption = m.Caption;
        dto.Reactions = m.Reactions.GroupBy(r => r.Value).Select(g => new MessageReactionDto
        {
            SmileName = g.Key,
            Count = g.Count(),
            ReactedByMe = g.Any(r => r.Key == viewer),
        }).ToList();
        dto.MediaReactions = m.MediaReactions.Select(r => new MessageMediaReactionDto
        {
            MediaId = r.Key.Media,
            UserId = r.Key.Uin,
            SenderUin = r.Key.Uin,
            SmileName = r.Value,
        }).ToList();
        dto.Attachments = Attachments(m);
        dto.Poll = m.Poll?.View(viewer, m.Sender);
        dto.Polls = dto.Poll is null ? null : [dto.Poll];
        dto.Checklist = m.Checklist;
        dto.ChannelPost = m.ChannelPost;
        return dto;
    }

    /// <summary>The new_message event, in the names that ChatSessionViewModel.HandleSse reads.</summary>
    public JsonObject NewMessageEvent(Msg m)
    {
        var sender = Find(m.Sender);
        return new JsonObject
        {
            ["message_id"] = m.Id,
            ["id"] = m.Id,
            ["sender_uin"] = m.Sender,
            ["sender_display_name"] = sender?.DisplayName,
            ["sender_avatar_url"] = sender?.AvatarUrl,
            ["message_type"] = m.Type,
            ["message_preview"] = Preview(m),
            ["plain_text"] = m.Body,
            ["created_at"] = m.CreatedAt,
            ["client_message_id"] = m.ClientId,
            ["attachments_json"] = m.Attachments.Count > 0 ? JsonSerializer.Serialize(Attachments(m)) : null,
        };
    }

    public void Seed()
    {
        var anna = AddAccount("+79990000001", "dranelor1", "Анна Образцова");
        var boris = AddAccount("+79990000002", "dranelor2", "Борис Пробный");
        anna.Contacts.Add(new Contact { Id = NextId(), Uin = boris.Uin });
        boris.Contacts.Add(new Contact { Id = NextId(), Uin = anna.Uin });
        SystemMessages.Add(new SystemMessageDto(1, "Это сервер-заглушка: все данные живут только в памяти и пропадут при его остановке."));
    }
}

public sealed record SystemMessageDto(long Id, string Body);

public static class JsonObjectExtensions
{
    public static string? Str(this JsonObject o, string key) => o[key] switch
    {
        null => null,
        JsonValue v when v.TryGetValue(out string? s) => s,
        var n => n.ToJsonString(),
    };

    public static long? Long(this JsonObject o, string key) =>
        o[key] is JsonValue v && v.TryGetValue(out long l) ? l : long.TryParse(o.Str(key), out var p) ? p : null;

    public static bool? Bool(this JsonObject o, string key) =>
        o[key] is JsonValue v && v.TryGetValue(out bool b) ? b : o.Str(key) is { } s ? s is "1" or "true" : null;

    public static List<long> Longs(this JsonObject o, string key) =>
        (o[key] as JsonArray ?? []).Select(n => n is JsonValue v && v.TryGetValue(out long l) ? l : 0).Where(l => l != 0).ToList();
}
