/*
 * Defines the JSON request and response shapes exchanged with the messenger server, and converts
 * the response shapes into Core DTOs. The keys are mostly snake_case, set through System.Text.Json
 * JsonPropertyName attributes. Properties without an attribute get their JSON name from whatever
 * serializer options are in use. Nearly every field is nullable, so a key missing from a reply
 * leaves null instead of a default. The exceptions are a few non-nullable ids and flags, which
 * fall back to 0 or false. ChatWire, ChatParticipantWire, ContactWire and ChatMessageWire each
 * expose ToDto, which copies field by field and projects nested lists item by item while keeping a
 * null list null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Ralvadex.Messenger.Core.Chat;
using Ralvadex.Messenger.Core.Models;

namespace Ralvadex.Messenger.Api.Contracts;

/// <summary>
/// One chat entry as received from the server. It holds private-chat, group and channel fields in a
/// single flat shape, and ToDto turns it into a ChatDto.
/// </summary>
public sealed class ChatWire
{
    /// <summary>
    /// Non-nullable with no attribute, so a reply lacking this key produces 0 rather than null. Its
    /// JSON name follows the serializer's naming options.
    /// </summary>
    public long Id { get; set; }

    /// <summary>
    /// Non-nullable, so an absent key reads as false. IsChannel just below stays null instead,
    /// letting callers tell "not sent" apart from "false".
    /// </summary>
    [JsonPropertyName("is_private")]
    public bool IsPrivate { get; set; }

    [JsonPropertyName("is_channel")]
    public bool? IsChannel { get; set; }

    [JsonPropertyName("group_name")]
    public string? GroupName { get; set; }

    [JsonPropertyName("other_display_name")]
    public string? OtherDisplayName { get; set; }

    [JsonPropertyName("other_uin")]
    public long? OtherUin { get; set; }

    [JsonPropertyName("other_user_avatar_url")]
    public string? OtherUserAvatarUrl { get; set; }

    [JsonPropertyName("group_avatar_url")]
    public string? GroupAvatarUrl { get; set; }

    /// <summary>Публичное имя сообщества.</summary>
    [JsonPropertyName("public_username")]
    public string? PublicUsername { get; set; }

    /// <summary>Полная ссылка приглашения.</summary>
    [JsonPropertyName("public_url")]
    public string? PublicUrl { get; set; }

    [JsonPropertyName("other_user_status")]
    public string? OtherUserStatus { get; set; }

    [JsonPropertyName("other_messenger_status_text")]
    public string? OtherMessengerStatusText { get; set; }

    [JsonPropertyName("other_messenger_status_smile_url")]
    public string? OtherMessengerStatusSmileUrl { get; set; }

    /// <summary>
    /// Null when the key is absent, which is distinct from 0. A caller summing or comparing counts
    /// has to decide how to treat null.
    /// </summary>
    [JsonPropertyName("unread_count")]
    public int? UnreadCount { get; set; }

    [JsonPropertyName("last_message_preview")]
    public string? LastMessagePreview { get; set; }

    [JsonPropertyName("last_message_id")]
    public long? LastMessageId { get; set; }

    /// <summary>
    /// Kept as the raw string from the reply. Nothing here parses it, so the format is whatever the
    /// server sends, and a bad value surfaces only where a caller parses it.
    /// </summary>
    [JsonPropertyName("last_message_at")]
    public string? LastMessageAt { get; set; }

    [JsonPropertyName("is_favorite")]
    public bool? IsFavorite { get; set; }

    /// <summary>Возраст канала из списка (для превью).</summary>
    [JsonPropertyName("channel_age_restriction")]
    public int? ChannelAgeRestriction { get; set; }

    /// <summary>Канал: комментарии разрешены для постов.</summary>
    [JsonPropertyName("allow_channel_comments")]
    public bool? AllowChannelComments { get; set; }

    /// <summary>Текущий пользователь отключил комментарии (только свои).</summary>
    [JsonPropertyName("my_channel_comments_banned")]
    public bool? MyChannelCommentsBanned { get; set; }

    /// <summary>Участники могут приглашать в группу.</summary>
    [JsonPropertyName("members_can_invite")]
    public bool? MembersCanInvite { get; set; }

    /// <summary>Участники могут закреплять сообщения.</summary>
    [JsonPropertyName("allow_members_pin_messages")]
    public bool? AllowMembersPinMessages { get; set; }

    /// <summary>Календарь группы включён.</summary>
    [JsonPropertyName("calendar_enabled")]
    public bool? CalendarEnabled { get; set; }

    /// <summary>Участники могут создавать календарные события.</summary>
    [JsonPropertyName("calendar_members_can_create")]
    public bool? CalendarMembersCanCreate { get; set; }

    /// <summary>
    /// Like the other can_* and is_* flags below, this is nullable. Null means the server did not
    /// send the key, not that the permission is denied, so callers should pick their own default.
    /// </summary>
    [JsonPropertyName("can_invite_members")]
    public bool? CanInviteMembers { get; set; }

    /// <summary>Текущий пользователь — владелец сообщества (передача / удаление).</summary>
    [JsonPropertyName("can_transfer_ownership")]
    public bool? CanTransferOwnership { get; set; }

    [JsonPropertyName("can_delete_community")]
    public bool? CanDeleteCommunity { get; set; }

    [JsonPropertyName("is_community_owner")]
    public bool? IsCommunityOwner { get; set; }

    [JsonPropertyName("can_leave_community")]
    public bool? CanLeaveCommunity { get; set; }

    /// <summary>Владелец или администратор — настройки, участники, календарь.</summary>
    [JsonPropertyName("can_manage_community")]
    public bool? CanManageCommunity { get; set; }

    [JsonPropertyName("community_archive_label")]
    public string? CommunityArchiveLabel { get; set; }

    /// <summary>
    /// Builds the ChatDto by copying every property one to one, including those declared further
    /// down the class. Participants is projected through ChatParticipantWire.ToDto into a new list:
    /// a null list stays null, and an empty list gives an empty list. Any property added to this
    /// class must also be added here, or it is deserialized and then silently dropped.
    /// </summary>
    public ChatDto ToDto() => new()
    {
        Id = Id,
        IsPrivate = IsPrivate,
        IsChannel = IsChannel,
        GroupName = GroupName,
        OtherDisplayName = OtherDisplayName,
        OtherUin = OtherUin,
        OtherUserAvatarUrl = OtherUserAvatarUrl,
        GroupAvatarUrl = GroupAvatarUrl,
        PublicUsername = PublicUsername,
        PublicUrl = PublicUrl,
        OtherUserStatus = OtherUserStatus,
        OtherMessengerStatusText = OtherMessengerStatusText,
        OtherMessengerStatusSmileUrl = OtherMessengerStatusSmileUrl,
        UnreadCount = UnreadCount,
        LastMessagePreview = LastMessagePreview,
        LastMessageId = LastMessageId,
        LastMessageAt = LastMessageAt,
        IsFavorite = IsFavorite,
        IsOfficialChannel = IsOfficialChannel,
        ShortDescription = ShortDescription,
        ParticipantCount = ParticipantCount,
        CanWriteMessages = CanWriteMessages,
        HasPinnedMessage = HasPinnedMessage,
        PinnedMessageId = PinnedMessageId,
        CreatedBy = CreatedBy,
        GroupType = GroupType,
        MyRole = MyRole,
        ChannelDescription = ChannelDescription,
        ChannelTopic = ChannelTopic,
        ChannelAgeRestriction = ChannelAgeRestriction,
        AllowChannelComments = AllowChannelComments,
        MyChannelCommentsBanned = MyChannelCommentsBanned,
        MembersCanInvite = MembersCanInvite,
        AllowMembersPinMessages = AllowMembersPinMessages,
        CalendarEnabled = CalendarEnabled,
        CalendarMembersCanCreate = CalendarMembersCanCreate,
        CanInviteMembers = CanInviteMembers,
        CanTransferOwnership = CanTransferOwnership,
        CanDeleteCommunity = CanDeleteCommunity,
        IsCommunityOwner = IsCommunityOwner,
        CanLeaveCommunity = CanLeaveCommunity,
        CanManageCommunity = CanManageCommunity,
        CommunityArchiveLabel = CommunityArchiveLabel,
        Participants = Participants?.Select(p => p.ToDto()).ToList()
    };

    /// <summary>
    /// These properties sit after ToDto, which changes nothing for serialization or mapping, since
    /// member order in the class does not matter.
    /// </summary>
    [JsonPropertyName("is_official_channel")]
    public bool? IsOfficialChannel { get; set; }

    [JsonPropertyName("short_description")]
    public string? ShortDescription { get; set; }

    [JsonPropertyName("participant_count")]
    public int? ParticipantCount { get; set; }

    /// <summary>Можно ли писать в чат (false для каналов-только-чтение).</summary>
    [JsonPropertyName("can_write_messages")]
    public bool? CanWriteMessages { get; set; }

    /// <summary>Есть ли закреплённое сообщение в чате.</summary>
    [JsonPropertyName("has_pinned_message")]
    public bool? HasPinnedMessage { get; set; }

    /// <summary>ID закреплённого сообщения, если есть.</summary>
    [JsonPropertyName("pinned_message_id")]
    public long? PinnedMessageId { get; set; }

    /// <summary>UIN создателя группы/канала.</summary>
    [JsonPropertyName("created_by")]
    public long? CreatedBy { get; set; }

    /// <summary><c>chats.group_type</c>: <c>"private"</c> или <c>"public"</c>.</summary>
    [JsonPropertyName("group_type")]
    public string? GroupType { get; set; }

    /// <summary>Если группа открыта: роль <c>creator</c> / <c>admin</c> / <c>member</c>.</summary>
    [JsonPropertyName("my_role")]
    public string? MyRole { get; set; }

    /// <summary>Канал: описание / about.</summary>
    [JsonPropertyName("channel_description")]
    public string? ChannelDescription { get; set; }

    /// <summary>Канал: тема / заголовок.</summary>
    [JsonPropertyName("channel_topic")]
    public string? ChannelTopic { get; set; }

    /// <summary>Список участников чата (private/public).</summary>
    public List<ChatParticipantWire>? Participants { get; set; }
}

/// <summary>
/// One chat member as received. Both user_id and uin are carried as separate nullable numbers, and
/// ToDto copies each unchanged.
/// </summary>
public sealed class ChatParticipantWire
{
    [JsonPropertyName("user_id")]
    public long? UserId { get; set; }

    /// <summary>
    /// No attribute, so the key name comes from the serializer options, the same as Role just
    /// below.
    /// </summary>
    public long? Uin { get; set; }

    [JsonPropertyName("display_name")]
    public string? DisplayName { get; set; }

    /// <summary><c>chat_participants.role</c>: <c>creator</c> / <c>admin</c> / <c>member</c>.</summary>
    public string? Role { get; set; }

    [JsonPropertyName("avatar_url")]
    public string? AvatarUrl { get; set; }

    /// <summary>Ограничение комментариев канала для участника.</summary>
    [JsonPropertyName("channel_comments_banned")]
    public bool? ChannelCommentsBanned { get; set; }

    /// <summary>
    /// Straight field copy into ChatParticipantDto with no defaults applied, so nulls from the
    /// reply pass through.
    /// </summary>
    public ChatParticipantDto ToDto() => new()
    {
        UserId = UserId,
        Uin = Uin,
        DisplayName = DisplayName,
        Role = Role,
        AvatarUrl = AvatarUrl,
        ChannelCommentsBanned = ChannelCommentsBanned,
    };
}

/// <summary>Ответ на приглашение в чат: <c>{ "invited": n, "skipped": n, "already_in_chat": bool }</c>.</summary>
public sealed class InviteToChatResponse
{
    /// <summary>
    /// Both counts are nullable, so a reply that omits them reads as null rather than zero.
    /// </summary>
    public int? Invited { get; set; }

    public int? Skipped { get; set; }

    [JsonPropertyName("already_in_chat")]
    public bool? AlreadyInChat { get; set; }
}

/// <summary>Тело запроса передачи владения чатом.</summary>
public sealed class TransferChatOwnershipBody
{
    /// <summary>
    /// Non-nullable, so a body built without setting it sends 0.
    /// </summary>
    [JsonPropertyName("new_owner_user_id")]
    public long NewOwnerUserId { get; set; }

    /// <summary>
    /// Left null unless set. How a null is written depends on the serializer options in use.
    /// </summary>
    [JsonPropertyName("leave_after")]
    public bool? LeaveAfter { get; set; }
}

/// <summary>
/// One contact entry. ToDto copies all fields into ContactDto without any conversion.
/// </summary>
public sealed class ContactWire
{
    /// <summary>
    /// Record identifier, held separately from ContactUin. Both are non-nullable and read as 0 if
    /// their key is missing.
    /// </summary>
    public long Id { get; set; }

    [JsonPropertyName("contact_uin")]
    public long ContactUin { get; set; }

    public string? Alias { get; set; }

    [JsonPropertyName("display_name")]
    public string? DisplayName { get; set; }

    [JsonPropertyName("avatar_url")]
    public string? AvatarUrl { get; set; }

    [JsonPropertyName("group_name")]
    public string? GroupName { get; set; }

    public string? Note { get; set; }

    [JsonPropertyName("is_online")]
    public bool? IsOnline { get; set; }

    /// <summary>Текст статуса контакта в мессенджере.</summary>
    [JsonPropertyName("messenger_status_text")]
    public string? MessengerStatusText { get; set; }

    [JsonPropertyName("messenger_status_smile_url")]
    public string? MessengerStatusSmileUrl { get; set; }

    /// <summary>Контакт удалён из контактов, но сохранён в мессенджере.</summary>
    [JsonPropertyName("removed_from_contacts")]
    public bool? RemovedFromContacts { get; set; }

    [JsonPropertyName("is_dependent_of_me")]
    public bool? IsDependentOfMe { get; set; }

    /// <summary>
    /// Field-for-field copy. Nullable flags such as IsOnline and RemovedFromContacts stay null when
    /// the server leaves them out.
    /// </summary>
    public ContactDto ToDto() => new()
    {
        Id = Id,
        ContactUin = ContactUin,
        Alias = Alias,
        DisplayName = DisplayName,
        AvatarUrl = AvatarUrl,
        GroupName = GroupName,
        Note = Note,
        IsOnline = IsOnline,
        MessengerStatusText = MessengerStatusText,
        MessengerStatusSmileUrl = MessengerStatusSmileUrl,
        RemovedFromContacts = RemovedFromContacts,
        IsDependentOfMe = IsDependentOfMe
    };
}

/// <summary>
/// Envelope for one page of chat history. Both the message list and the paging meta are nullable,
/// so a caller must check each before use.
/// </summary>
public sealed class ChatMessagesResponse
{
    public List<ChatMessageWire>? Messages { get; set; }

    public ChatMessagesMeta? Meta { get; set; }
}

/// <summary>
/// Paging counters copied from the reply. Each one is nullable, so the last-page test has to handle
/// a missing last_page.
/// </summary>
public sealed class ChatMessagesMeta
{
    [JsonPropertyName("current_page")]
    public int? CurrentPage { get; set; }

    [JsonPropertyName("last_page")]
    public int? LastPage { get; set; }

    [JsonPropertyName("per_page")]
    public int? PerPage { get; set; }
}

/// <summary>
/// Converted page handed on after mapping. Its properties are init-only, so a page cannot be
/// changed once built.
/// </summary>
public sealed class ChatMessagesPage
{
    /// <summary>
    /// Defaults to an empty array, so readers can iterate without a null check unless a creator
    /// explicitly sets null.
    /// </summary>
    public IReadOnlyList<ChatMessageDto> Messages { get; init; } = Array.Empty<ChatMessageDto>();
    public int? LastPage { get; init; }
}

/// <summary>
/// One message as received. ToDto produces the Core ChatMessageDto, adding a caption fallback and
/// projecting the reaction and attachment lists.
/// </summary>
public sealed class ChatMessageWire
{
    public long Id { get; set; }

    [JsonPropertyName("chat_id")]
    public long? ChatId { get; set; }

    /// <summary>
    /// Uses the same client_message_id key as SendMessageBody, so a value sent with a message has a
    /// matching field in the returned message.
    /// </summary>
    [JsonPropertyName("client_message_id")]
    public string? ClientMessageId { get; set; }

    [JsonPropertyName("sender_uin")]
    public long? SenderUin { get; set; }

    [JsonPropertyName("sender_display_name")]
    public string? SenderDisplayName { get; set; }

    [JsonPropertyName("sender_avatar_url")]
    public string? SenderAvatarUrl { get; set; }

    /// <summary>Пост от канала (подпись = имя канала).</summary>
    [JsonPropertyName("posted_as_channel")]
    public bool? PostedAsChannel { get; set; }

    [JsonPropertyName("message_type")]
    public string? MessageType { get; set; }

    [JsonPropertyName("created_at")]
    public string? CreatedAt { get; set; }

    [JsonPropertyName("delivered_at")]
    public string? DeliveredAt { get; set; }

    [JsonPropertyName("read_at")]
    public string? ReadAt { get; set; }

    /// <summary>
    /// Besides being copied as is, this text is handed to ChatMediaResolver.CaptionFromMediaJson
    /// whenever ImageCaption is blank.
    /// </summary>
    [JsonPropertyName("plain_text")]
    public string? PlainText { get; set; }

    /// <summary>
    /// May be null, empty or whitespace. ToDto then fills the DTO caption from PlainText instead of
    /// from this value.
    /// </summary>
    [JsonPropertyName("image_caption")]
    public string? ImageCaption { get; set; }

    [JsonPropertyName("edited_at")]
    public string? EditedAt { get; set; }

    [JsonPropertyName("deleted_at")]
    public string? DeletedAt { get; set; }

    [JsonPropertyName("is_deleted_for_everyone")]
    public bool? IsDeletedForEveryone { get; set; }

    [JsonPropertyName("is_favorite")]
    public bool? IsFavorite { get; set; }

    [JsonPropertyName("reply_to_message_id")]
    public long? ReplyToMessageId { get; set; }

    [JsonPropertyName("reply_quote_text")]
    public string? ReplyQuoteText { get; set; }

    /// <summary>Реакции на сообщение.</summary>
    public List<MessageReactionWire>? Reactions { get; set; }

    /// <summary>Реакции на конкретные медиа внутри сообщения.</summary>
    [JsonPropertyName("media_reactions")]
    public List<MessageMediaReactionWire>? MediaReactions { get; set; }

    /// <summary>
    /// Attachment descriptors. They are mapped one by one into MediaDescriptorDto by copying every
    /// field, including Position.
    /// </summary>
    public List<MediaDescriptorWire>? Attachments { get; set; }

    /// <summary>URI изображений альбома по слотам.</summary>
    [JsonPropertyName("image_album_uris")]
    public List<string>? ImageAlbumUris { get; set; }

    /// <summary>Число слотов альбома.</summary>
    [JsonPropertyName("image_album_slot_count")]
    public int? ImageAlbumSlotCount { get; set; }

    /// <summary>
    /// Poll, Polls, Checklist and ChannelPost are already typed as Core DTOs, so ToDto assigns them
    /// directly instead of projecting them.
    /// </summary>
    public ChatPollDto? Poll { get; set; }

    public List<ChatPollDto>? Polls { get; set; }

    public ChatChecklistDto? Checklist { get; set; }

    [JsonPropertyName("channel_post")]
    public ChannelPostDto? ChannelPost { get; set; }

    /// <summary>
    /// Maps the wire message to the Core DTO. Most fields are copied directly, but ImageCaption is
    /// chosen with string.IsNullOrWhiteSpace. If ImageCaption is "Sunset", it is kept. If it is
    /// null, "" or "  ", the DTO caption becomes whatever CaptionFromMediaJson returns for
    /// PlainText. Reactions, MediaReactions and Attachments are each rebuilt as new lists of Core
    /// DTOs, and a null source list gives a null result list.
    /// </summary>
    public ChatMessageDto ToDto()
    {
        // Object initializer order matches the DTO field list. It has no effect on the result,
        // because each member is assigned independently.
        return new ChatMessageDto
        {
            Id = Id,
            ChatId = ChatId,
            ClientMessageId = ClientMessageId,
            SenderUin = SenderUin,
            SenderDisplayName = SenderDisplayName,
            SenderAvatarUrl = SenderAvatarUrl,
            PostedAsChannel = PostedAsChannel,
            MessageType = MessageType,
            CreatedAt = CreatedAt,
            DeliveredAt = DeliveredAt,
            ReadAt = ReadAt,
            PlainText = PlainText,
            ImageCaption = string.IsNullOrWhiteSpace(ImageCaption)
                ? ChatMediaResolver.CaptionFromMediaJson(PlainText)
                : ImageCaption,
            EditedAt = EditedAt,
            DeletedAt = DeletedAt,
            IsDeletedForEveryone = IsDeletedForEveryone,
            IsFavorite = IsFavorite,
            ReplyToMessageId = ReplyToMessageId,
            ReplyQuoteText = ReplyQuoteText,
            Reactions = Reactions?.Select(r => new MessageReactionDto
            {
                SmileName = r.SmileName,
                Count = r.Count,
                ReactedByMe = r.ReactedByMe,
            }).ToList(),
            MediaReactions = MediaReactions?.Select(r => new MessageMediaReactionDto
            {
                MediaId = r.MediaId,
                UserId = r.UserId,
                SenderUin = r.SenderUin,
                SmileName = r.SmileName,
            }).ToList(),
            Attachments = Attachments?.Select(a => new MediaDescriptorDto
            {
                Id = a.Id,
                Kind = a.Kind,
                MimeType = a.MimeType,
                PreviewUrl = a.PreviewUrl,
                FullUrl = a.FullUrl,
                Width = a.Width,
                Height = a.Height,
                DurationMs = a.DurationMs,
                AudioPeaks = a.AudioPeaks,
                AudioArtist = a.AudioArtist,
                AudioTitle = a.AudioTitle,
                AudioCoverUrl = a.AudioCoverUrl,
                OriginalName = a.OriginalName,
                Position = a.Position
            }).ToList(),
            ImageAlbumUris = ImageAlbumUris,
            ImageAlbumSlotCount = ImageAlbumSlotCount,
            Poll = Poll,
            Polls = Polls,
            Checklist = Checklist,
            ChannelPost = ChannelPost,
        };
    }
}

/// <summary>
/// Aggregated reaction: one entry per smile name, with a count and whether the current user is
/// among the reactors. All parts are nullable.
/// </summary>
public sealed class MessageReactionWire
{
    [JsonPropertyName("smile_name")]
    public string? SmileName { get; set; }

    public int? Count { get; set; }

    [JsonPropertyName("reacted_by_me")]
    public bool? ReactedByMe { get; set; }
}

/// <summary>
/// Per-user reaction on a single media item, identified by media_id. It carries both user_id and
/// sender_uin as separate nullable values.
/// </summary>
public sealed class MessageMediaReactionWire
{
    [JsonPropertyName("media_id")]
    public long? MediaId { get; set; }

    [JsonPropertyName("user_id")]
    public long? UserId { get; set; }

    [JsonPropertyName("sender_uin")]
    public long? SenderUin { get; set; }

    [JsonPropertyName("smile_name")]
    public string? SmileName { get; set; }
}

/// <summary>
/// Descriptor of one attached media file. Nullable dimensions and duration let a reply leave out
/// what does not apply to the file's kind.
/// </summary>
public sealed class MediaDescriptorWire
{
    /// <summary>
    /// Non-nullable, so a descriptor without an id reads as 0.
    /// </summary>
    public long Id { get; set; }

    public string? Kind { get; set; }

    [JsonPropertyName("mime_type")]
    public string? MimeType { get; set; }

    [JsonPropertyName("preview_url")]
    public string? PreviewUrl { get; set; }

    [JsonPropertyName("full_url")]
    public string? FullUrl { get; set; }

    public int? Width { get; set; }

    public int? Height { get; set; }

    [JsonPropertyName("duration_ms")]
    public int? DurationMs { get; set; }

    /// <summary>
    /// Raw peak values passed unchanged into the DTO's AudioPeaks. Nothing here checks their length
    /// or range.
    /// </summary>
    [JsonPropertyName("audio_peaks")]
    public int[]? AudioPeaks { get; set; }

    [JsonPropertyName("audio_artist")]
    public string? AudioArtist { get; set; }

    [JsonPropertyName("audio_title")]
    public string? AudioTitle { get; set; }

    [JsonPropertyName("audio_cover_url")]
    public string? AudioCoverUrl { get; set; }

    [JsonPropertyName("original_name")]
    public string? OriginalName { get; set; }

    /// <summary>
    /// Nullable slot index, copied as is. Ordering of attachments is left to whoever reads the
    /// list.
    /// </summary>
    public int? Position { get; set; }
}

/// <summary>
/// Body for sending a message. MessageType defaults to "text", so a caller sending plain text only
/// has to set Body.
/// </summary>
public sealed class SendMessageBody
{
    [JsonPropertyName("message_type")]
    public string MessageType { get; set; } = "text";

    public string? Body { get; set; }

    /// <summary>
    /// Stays null unless the caller sets it. ChatMessageWire reads the same key back.
    /// </summary>
    [JsonPropertyName("client_message_id")]
    public string? ClientMessageId { get; set; }

    [JsonPropertyName("reply_to_message_id")]
    public long? ReplyToMessageId { get; set; }

    /// <summary>Цитата из сообщения, на которое отвечают.</summary>
    [JsonPropertyName("reply_quote_text")]
    public string? ReplyQuoteText { get; set; }

    /// <summary>ID чата-источника при пересылке.</summary>
    [JsonPropertyName("forward_from_chat_id")]
    public long? ForwardFromChatId { get; set; }

    /// <summary>ID исходного сообщения при пересылке.</summary>
    [JsonPropertyName("forward_from_message_id")]
    public long? ForwardFromMessageId { get; set; }

    /// <summary>Ссылки на уже загруженные вложения.</summary>
    [JsonPropertyName("attachment_refs")]
    public List<MessageAttachmentRefBody>? AttachmentRefs { get; set; }
}

/// <summary>
/// Reference to an already uploaded file, attached by id instead of being uploaded with the
/// message. Kind defaults to "audio", per its summary.
/// </summary>
public sealed class MessageAttachmentRefBody
{
    /// <summary>Только <c>audio</c> — остальное отправляется обычным multipart-путём.</summary>
    public string Kind { get; set; } = "audio";

    /// <summary>
    /// Non-nullable, so an unset reference sends 0.
    /// </summary>
    [JsonPropertyName("media_file_id")]
    public long MediaFileId { get; set; }

    /// <summary>
    /// Non-nullable and defaults to 0, so several refs left unset would all share position 0.
    /// </summary>
    public int Position { get; set; }
}

/// <summary>Метаданные аудио-карточки.</summary>
public sealed class AudioCardBody
{
    /// <summary>
    /// Fields of this card are non-nullable where a number is expected, so unset values go out as
    /// 0. Peaks defaults to an empty array rather than null.
    /// </summary>
    [JsonPropertyName("duration_ms")]
    public int DurationMs { get; set; }

    public int[] Peaks { get; set; } = Array.Empty<int>();

    public string? Artist { get; set; }

    public string? Title { get; set; }

    [JsonPropertyName("file_name")]
    public string? FileName { get; set; }
}

/// <summary>
/// Reply to a send. Message is nullable, and a caller converts it with ChatMessageWire.ToDto once
/// it is checked for null.
/// </summary>
public sealed class SendMessageResponse
{
    public ChatMessageWire? Message { get; set; }
}

/// <summary>
/// Reply after a poll action. No property has an attribute, so the key names follow the serializer
/// options. Either Poll or Polls, or both, may be null.
/// </summary>
public sealed class PollActionResponse
{
    public long? Id { get; set; }
    public string? CreatedAt { get; set; }
    public ChatPollDto? Poll { get; set; }
    public List<ChatPollDto>? Polls { get; set; }
}

/// <summary>
/// Reply after a checklist action. The same shape is also carried by ChecklistConflictException, so
/// success and conflict paths read the same fields.
/// </summary>
public sealed class ChecklistActionResponse
{
    public long? Id { get; set; }
    public string? CreatedAt { get; set; }
    public ChatChecklistDto? Checklist { get; set; }
    public string? PlainText { get; set; }
    public int? Revision { get; set; }
}

/// <summary>
/// Thrown with the checklist reply attached. Catch code can read Result instead of issuing a new
/// request. The exception message text is fixed and does not depend on the reply.
/// </summary>
public sealed class ChecklistConflictException : Exception
{
    /// <summary>
    /// Set once in the constructor and never reassigned. The constructor does not check for null,
    /// so Result is exactly what the thrower passed.
    /// </summary>
    public ChecklistActionResponse Result { get; }

    public ChecklistConflictException(ChecklistActionResponse result)
        : base("Список уже изменился.")
        => Result = result;
}

/// <summary>
/// Device registration body. Every string except PushToken and HardwareFingerprint has a default,
/// so those fields are never null when sent.
/// </summary>
public sealed class RegisterDeviceBody
{
    /// <summary>
    /// Defaults to an empty string and is expected to be set by the caller before sending.
    /// </summary>
    [JsonPropertyName("device_id")]
    public string DeviceId { get; set; } = "";

    [JsonPropertyName("device_name")]
    public string DeviceName { get; set; } = "Windows";

    public string Platform { get; set; } = "windows";

    [JsonPropertyName("push_provider")]
    public string PushProvider { get; set; } = "wns";

    [JsonPropertyName("push_token")]
    public string? PushToken { get; set; }

    /// <summary>Стабильный отпечаток при переустановке без удаления профиля.</summary>
    [JsonPropertyName("hardware_fingerprint")]
    public string? HardwareFingerprint { get; set; }
}

/// <summary>
/// Body for opening a private chat by number. Uin is non-nullable, so an unset value sends 0.
/// </summary>
public sealed class CreatePrivateChatBody
{
    public long Uin { get; set; }
}

/// <summary>
/// Body for creating a group. Name and Type have non-null defaults, and the summaries describe how
/// an empty Name is handled.
/// </summary>
public sealed class CreateGroupBody
{
    /// <summary>Пустая строка — сервер подставит имя по умолчанию для типа.</summary>
    public string Name { get; set; } = "";

    /// <summary><c>private</c> или <c>public</c> (чат с именем).</summary>
    public string Type { get; set; } = "private";

    [JsonPropertyName("short_description")]
    public string? ShortDescription { get; set; }

    /// <summary>
    /// Starts as an empty list, so callers can Add members directly and an unset body sends an
    /// empty array instead of null.
    /// </summary>
    [JsonPropertyName("member_uins")]
    public List<long> MemberUins { get; set; } = new();
}

/// <summary>
/// Collected input for creating or editing a community. None of its properties carry
/// JsonPropertyName, so any JSON names come from serializer options. Channel is the only
/// non-nullable flag, which means false unless set.
/// </summary>
public sealed class CommunityWriteRequest
{
    public string? Name { get; set; }
    public string? ShortDescription { get; set; }
    public string? Type { get; set; }
    /// <summary>
    /// Plain bool, unlike the nullable settings below, so it always has a definite value.
    /// </summary>
    public bool Channel { get; set; }
    public string? Description { get; set; }
    public string? Topic { get; set; }
    public int? AgeRestriction { get; set; }
    public bool? AllowChannelComments { get; set; }
    public bool? MembersCanInvite { get; set; }
    public bool? AllowMembersPinMessages { get; set; }
    public bool? CalendarEnabled { get; set; }
    public bool? CalendarMembersCanCreate { get; set; }
    /// <summary>
    /// Nullable here, unlike CreateGroupBody.MemberUins, so code reading it must handle null.
    /// </summary>
    public List<long>? MemberUins { get; set; }
    public string? AvatarPath { get; set; }
}

/// <summary>
/// Profile reply that may arrive under either key. Both properties share the ProfileWire type, so a
/// caller can take whichever one is non-null.
/// </summary>
public sealed class ProfileResponse
{
    public ProfileWire? Profile { get; set; }
    public ProfileWire? User { get; set; }
}
