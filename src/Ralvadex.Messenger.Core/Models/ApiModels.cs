/*
 * Models for the messenger API (users, contacts, chats, messages, polls, checklists, channel
 * posts, media and family features) as settable properties filled by System.Text.Json, plus a few
 * computed properties. ChannelPollOptionListConverter lets a channel post block accept poll
 * options written either as bare strings or as full objects. ChatDto adds permission checks:
 * CanPublishChannelWall, CanManageSettings and CanEditCommunityAvatar all go through
 * IsOwnerOfCommunity. CopyCommunityFrom refreshes an existing chat's community fields in place
 * from a newer server copy.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Ralvadex.Messenger.Core.Models;

/// <summary>
/// Attached to ChannelPostBlockDto.Options through its JsonConverter attribute, so it applies to
/// that property. Elements in one array may mix forms, e.g. ["Yes", {"id":3,"text":"No","votes":2}]
/// reads as two options, the first with only Text set.
/// </summary>
public sealed class ChannelPollOptionListConverter : JsonConverter<List<PollOptionDto>>
{
    /// <summary>
    /// The reader enters on the property's value token. A JSON null yields a null list, and any
    /// other non-array token is rejected with JsonException.
    /// </summary>
    public override List<PollOptionDto>? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.Null)
        {
            return null;
        }

        if (reader.TokenType != JsonTokenType.StartArray)
        {
            throw new JsonException("channel_post poll options must be an array");
        }

        var results = new List<PollOptionDto>();
        // Advances one token at a time and returns as soon as the matching EndArray is reached.
        while (reader.Read())
        {
            if (reader.TokenType == JsonTokenType.EndArray)
            {
                return results;
            }

            if (reader.TokenType == JsonTokenType.String)
            {
                // A string element becomes an option with only Text set, so Write later emits it
                // as a string again.
                results.Add(new PollOptionDto { Text = reader.GetString() ?? string.Empty });
                continue;
            }

            if (reader.TokenType == JsonTokenType.StartObject)
            {
                // Deserialize with the ref reader consumes the whole object and leaves the reader
                // on its EndObject, so the next Read moves to the following element. Passing the
                // same options keeps the configured naming policy for option fields.
                var option = JsonSerializer.Deserialize<PollOptionDto>(ref reader, options);
                // A null result is skipped rather than added to the list.
                if (option is not null)
                {
                    results.Add(option);
                }
                continue;
            }

            // Numbers, booleans, null elements and nested arrays all end parsing with this
            // exception.
            throw new JsonException("channel_post poll option must be a string or an object");
        }

        // Reached only when the reader runs out of tokens before the array closes.
        throw new JsonException("channel_post poll options array was not closed");
    }

    /// <summary>
    /// Mirrors Read: a null list is written as JSON null, and each option is written in the shorter
    /// form its data allows.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, List<PollOptionDto>? value, JsonSerializerOptions options)
    {
        if (value is null)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartArray();
        foreach (var option in value)
        {
            // Text alone does not force object form. {Text="A"} is written as "A", {Id=5,
            // Text="B"} as a full object. A null Text becomes an empty string.
            if (option.Id is null && option.Votes is null && option.Correct is null)
            {
                writer.WriteStringValue(option.Text ?? string.Empty);
                continue;
            }

            JsonSerializer.Serialize(writer, option, options);
        }
        writer.WriteEndArray();
    }
}

/// <summary>
/// Nullable fields stay null when the response omits them, so callers can tell "not reported" from
/// false or zero.
/// </summary>
public sealed class UserDto
{
    public long? Id { get; set; }
    public long? Uin { get; set; }
    public string? InviteUrl { get; set; }
    public string? DisplayName { get; set; }
    public string? Phone { get; set; }
    public string? Email { get; set; }
    public string? City { get; set; }
    public string? AvatarUrl { get; set; }
    public string? Gender { get; set; }
    public string? MessengerStatusText { get; set; }
    public string? MessengerStatusSmileUrl { get; set; }
    public bool? FamilyModeEnabled { get; set; }
    public long? GuardianUin { get; set; }
    public string? Tariff { get; set; }
    public string? TariffEffective { get; set; }
    public string? TariffDisplay { get; set; }
    public bool? TariffActive { get; set; }
    public bool? ComplimentaryAccess { get; set; }
    public bool? ServiceAccess { get; set; }
    public UserFamilyDto? Family { get; set; }
    public UserPermissionsDto? Permissions { get; set; }

    /// <summary>
    /// Normalizes both tariff strings by trimming and lowercasing, and never returns null; it
    /// returns an empty string when both are empty. Example: Tariff "Individual", TariffEffective
    /// null, TariffActive false gives "free". The same values with TariffActive null give
    /// "individual".
    /// </summary>
    public string? AccessTariffKey
    {
        get
        {
            var raw = (Tariff ?? "").Trim().ToLowerInvariant();
            var effective = (TariffEffective ?? "").Trim().ToLowerInvariant();
            // An effective family tariff wins even when TariffActive is false.
            if (effective == "family")
            {
                return "family";
            }

            // Only an explicit false counts as inactive. A null TariffActive falls through to the
            // effective or raw value.
            if (TariffActive == false && (raw == "individual" || raw == "family"))
            {
                return "free";
            }

            // A non-empty effective tariff takes precedence over the raw one.
            return string.IsNullOrEmpty(effective) ? raw : effective;
        }
    }
}

/// <summary>
/// Tri-state flags and messages about the user's family circle. A null value means the field was
/// absent from the response.
/// </summary>
public sealed class UserFamilyDto
{
    public bool? InCircle { get; set; }
    public bool? SectionVisible { get; set; }
    public bool? SectionEnabled { get; set; }
    public bool? Inherited { get; set; }
    public string? BlockedMessage { get; set; }
    public string? BlockedReason { get; set; }
}

/// <summary>
/// Permission flags as reported by the server. A null value means the field was not reported.
/// </summary>
public sealed class UserPermissionsDto
{
    public bool? CreateGroup { get; set; }
    public bool? CreateChannel { get; set; }
    public bool? ManageFamilyBranch { get; set; }
    public bool? InviteToFamily { get; set; }
    public bool? CreateDependentAccounts { get; set; }
}

public sealed class ContactDto
{
    public long Id { get; set; }

    public long ContactUin { get; set; }

    public string? Alias { get; set; }

    public string? DisplayName { get; set; }

    public string? AvatarUrl { get; set; }

    public string? GroupName { get; set; }

    public string? Note { get; set; }

    public bool? IsOnline { get; set; }

    public string? MessengerStatusText { get; set; }

    public string? MessengerStatusSmileUrl { get; set; }

    public bool? RemovedFromContacts { get; set; }

    public bool? IsDependentOfMe { get; set; }

    /// <summary>
    /// The alias is used only if it has visible characters. DisplayName is taken even when blank,
    /// because ?? only skips null. With both null and ContactUin 12345, the title is "UIN 12345".
    /// </summary>
    public string Title => !string.IsNullOrWhiteSpace(Alias) ? Alias! : DisplayName ?? $"UIN {ContactUin}";
}

/// <summary>
/// One entry of the chat list. IsPrivate and IsChannel together tell private chats, groups and
/// channels apart, and the remaining fields apply according to that kind.
/// </summary>
public sealed class ChatDto
{
    public long Id { get; set; }

    public bool IsPrivate { get; set; }

    public bool? IsChannel { get; set; }

    public string? GroupName { get; set; }

    public string? OtherDisplayName { get; set; }

    public long? OtherUin { get; set; }

    public string? OtherUserAvatarUrl { get; set; }

    public string? GroupAvatarUrl { get; set; }

    public string? PublicUsername { get; set; }

    public string? PublicUrl { get; set; }

    public string? OtherUserStatus { get; set; }

    public string? OtherMessengerStatusText { get; set; }

    public string? OtherMessengerStatusSmileUrl { get; set; }

    public int? UnreadCount { get; set; }

    public string? LastMessagePreview { get; set; }

    public long? LastMessageId { get; set; }

    public string? LastMessageAt { get; set; }

    public bool? IsFavorite { get; set; }

    public bool? IsOfficialChannel { get; set; }

    public string? ShortDescription { get; set; }

    public int? ParticipantCount { get; set; }

    public bool? CanWriteMessages { get; set; }
    public bool? HasPinnedMessage { get; set; }
    public long? PinnedMessageId { get; set; }

    public long? CreatedBy { get; set; }

    public string? GroupType { get; set; }

    public string? MyRole { get; set; }

    public string? ChannelDescription { get; set; }
    public string? ChannelTopic { get; set; }
    public int? ChannelAgeRestriction { get; set; }
    public bool? AllowChannelComments { get; set; }
    public bool? MyChannelCommentsBanned { get; set; }

    public bool? MembersCanInvite { get; set; }

    public bool? AllowMembersPinMessages { get; set; }

    public bool? CalendarEnabled { get; set; }

    public bool? CalendarMembersCanCreate { get; set; }

    public bool? CanInviteMembers { get; set; }

    public bool? CanTransferOwnership { get; set; }

    public bool? CanDeleteCommunity { get; set; }

    public bool? IsCommunityOwner { get; set; }
    public bool? CanLeaveCommunity { get; set; }
    public bool? CanManageCommunity { get; set; }
    public string? CommunityArchiveLabel { get; set; }

    public List<ChatParticipantDto>? Participants { get; set; }

    /// <summary>
    /// Falls back in order: group name, the other user's name, "UIN n" for a positive OtherUin,
    /// then a localized placeholder. The channel check comes before IsPrivate, so a channel without
    /// a name shows its Id.
    /// </summary>
    public string Title =>
        !string.IsNullOrWhiteSpace(GroupName)
            ? GroupName!
            : !string.IsNullOrWhiteSpace(OtherDisplayName)
                ? OtherDisplayName!
                : OtherUin is > 0
                    ? $"UIN {OtherUin}"
                    : (IsChannel == true ? $"Канал #{Id}" : (IsPrivate ? "Личный чат" : $"Группа #{Id}"));

    /// <summary>
    /// A null IsChannel counts as "not a channel", so any non-private chat that does not report
    /// itself as a channel is treated as a group.
    /// </summary>
    public bool IsGroup => !IsPrivate && IsChannel != true;

    /// <summary>
    /// Null GroupType gives false, and the "public" comparison ignores case.
    /// </summary>
    public bool IsPublicCommunity =>
        !IsPrivate
        && string.Equals(GroupType, "public", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Decides by role alone; unlike CanManageSettings, it does not fall back to the creator or
    /// owner flag.
    /// </summary>
    public bool CanEditCommunity =>
        !IsPrivate
        && (string.Equals(MyRole, "admin", StringComparison.OrdinalIgnoreCase)
            || string.Equals(MyRole, "owner", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The server's IsCommunityOwner flag wins. Otherwise the chat's CreatedBy must equal the
    /// caller's user id, e.g. CreatedBy 42 and myUserId 42 give true. A null myUserId gives false
    /// unless the flag is set.
    /// </summary>
    public bool IsOwnerOfCommunity(long? myUserId)
    {
        if (IsCommunityOwner == true)
        {
            return true;
        }

        return myUserId.HasValue && CreatedBy == myUserId.Value;
    }

    /// <summary>
    /// Non-channels never allow posting and the owner always may. For anyone else, the channel must
    /// be official and their trimmed role must be admin or publisher, ignoring case. Example: role
    /// " Publisher " passes on an official channel but fails on a non-official one.
    /// </summary>
    public bool CanPublishChannelWall(long? myUserId)
    {
        if (IsChannel != true)
        {
            return false;
        }

        if (IsOwnerOfCommunity(myUserId))
        {
            return true;
        }

        if (IsOfficialChannel != true)
        {
            return false;
        }

        var role = (MyRole ?? "").Trim();
        return role.Equals("admin", StringComparison.OrdinalIgnoreCase)
            || role.Equals("publisher", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Private chats never have settings. An admin or owner role is enough, and otherwise ownership
    /// through IsOwnerOfCommunity decides.
    /// </summary>
    public bool CanManageSettings(long? myUserId)
    {
        if (IsPrivate)
        {
            return false;
        }

        if (string.Equals(MyRole, "admin", StringComparison.OrdinalIgnoreCase)
            || string.Equals(MyRole, "owner", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return IsOwnerOfCommunity(myUserId);
    }

    /// <summary>
    /// Only ownership counts here, so an admin role alone does not allow changing the avatar.
    /// </summary>
    public bool CanEditCommunityAvatar(long? myUserId) => IsOwnerOfCommunity(myUserId);

    /// <summary>Обновляет метаданные группы/канала из ответа API (знакомиться, вступление, сохранение).</summary>
    public void CopyCommunityFrom(ChatDto source)
    {
        // Id, IsPrivate, the other-user fields, unread and last-message data, favorite, pinned
        // state and CanWriteMessages are left unchanged, so the chat keeps its identity and
        // conversation state. Null values in the source overwrite existing ones.
        GroupName = source.GroupName;
        GroupAvatarUrl = source.GroupAvatarUrl;
        PublicUsername = source.PublicUsername;
        PublicUrl = source.PublicUrl;
        GroupType = source.GroupType;
        MyRole = source.MyRole;
        CreatedBy = source.CreatedBy;
        IsChannel = source.IsChannel;
        IsOfficialChannel = source.IsOfficialChannel;
        ShortDescription = source.ShortDescription;
        ParticipantCount = source.ParticipantCount;
        ChannelDescription = source.ChannelDescription;
        ChannelTopic = source.ChannelTopic;
        ChannelAgeRestriction = source.ChannelAgeRestriction;
        AllowChannelComments = source.AllowChannelComments;
        MyChannelCommentsBanned = source.MyChannelCommentsBanned;
        MembersCanInvite = source.MembersCanInvite;
        AllowMembersPinMessages = source.AllowMembersPinMessages;
        CalendarEnabled = source.CalendarEnabled;
        CalendarMembersCanCreate = source.CalendarMembersCanCreate;
        CanInviteMembers = source.CanInviteMembers;
        CanTransferOwnership = source.CanTransferOwnership;
        CanDeleteCommunity = source.CanDeleteCommunity;
        IsCommunityOwner = source.IsCommunityOwner;
        CanLeaveCommunity = source.CanLeaveCommunity;
        CanManageCommunity = source.CanManageCommunity;
        CommunityArchiveLabel = source.CommunityArchiveLabel;
        // The participant list is assigned by reference, so both chats share the same list
        // instance afterward.
        Participants = source.Participants;
    }

    /// <summary>Групповые и канальные чаты — из сервера; личный — только при наличии собеседника (UIN).</summary>
    public bool ShouldShowInChatList =>
        !IsPrivate || OtherUin is > 0;

    /// <summary>Аватар в списке чатов: у группы/канала — из чата; у личного — из собеседника.</summary>
    public string? ListAvatarUrl =>
        IsPrivate ? OtherUserAvatarUrl : GroupAvatarUrl;
}

public sealed class ChatParticipantDto
{
    public long? UserId { get; set; }

    public long? Uin { get; set; }

    public string? DisplayName { get; set; }

    public string? Role { get; set; }

    public string? AvatarUrl { get; set; }

    public bool? ChannelCommentsBanned { get; set; }

    /// <summary>
    /// Uses DisplayName if it has visible text, then "UIN n" for a positive Uin, then a localized
    /// generic participant label.
    /// </summary>
    public string Title => !string.IsNullOrWhiteSpace(DisplayName)
        ? DisplayName!
        : Uin is > 0 ? $"UIN {Uin}" : "Участник";
}

/// <summary>
/// One message as received. Timestamps stay as raw strings and are not parsed here; Poll, Polls,
/// Checklist and ChannelPost each carry structured content when present.
/// </summary>
public sealed class ChatMessageDto
{
    public long Id { get; set; }

    public long? ChatId { get; set; }

    public string? ClientMessageId { get; set; }

    public long? SenderUin { get; set; }

    public string? SenderDisplayName { get; set; }

    public string? SenderAvatarUrl { get; set; }

    public bool? PostedAsChannel { get; set; }

    public string? MessageType { get; set; }

    public string? CreatedAt { get; set; }

    public string? DeliveredAt { get; set; }

    public string? ReadAt { get; set; }

    public string? LocalStatus { get; set; }

    public string? PlainText { get; set; }

    public string? ImageCaption { get; set; }

    public string? EditedAt { get; set; }

    public string? DeletedAt { get; set; }

    public bool? IsDeletedForEveryone { get; set; }

    public bool? IsFavorite { get; set; }

    public long? ReplyToMessageId { get; set; }

    public string? ReplyQuoteText { get; set; }

    public List<MessageReactionDto>? Reactions { get; set; }

    public List<MessageMediaReactionDto>? MediaReactions { get; set; }

    public List<MediaDescriptorDto>? Attachments { get; set; }

    public List<string>? ImageAlbumUris { get; set; }

    public int? ImageAlbumSlotCount { get; set; }

    public bool? IsPinned { get; set; }

    public ChatPollDto? Poll { get; set; }

    public List<ChatPollDto>? Polls { get; set; }

    public ChatChecklistDto? Checklist { get; set; }

    public ChannelPostDto? ChannelPost { get; set; }
}

/// <summary>
/// Both MyOptionId and MyOptionIds exist. Nothing in this class derives one from the other or
/// checks them against Multiple or MaxChoices.
/// </summary>
public sealed class ChatPollDto
{
    public string? Question { get; set; }

    public string? CloseMode { get; set; }

    public string? ClosesAt { get; set; }

    public string? ClosedAt { get; set; }

    public bool? Anonymous { get; set; }

    public bool? HideResults { get; set; }

    public bool? Quiz { get; set; }

    public bool? Multiple { get; set; }

    public int? MaxChoices { get; set; }

    public long? MyOptionId { get; set; }

    public List<long>? MyOptionIds { get; set; }

    public int? Total { get; set; }

    public int? Respondents { get; set; }

    public List<PollOptionDto>? Options { get; set; }

    public bool? CanClose { get; set; }
}

/// <summary>
/// Whether Id, Votes and Correct are all null decides if ChannelPollOptionListConverter writes this
/// option as a bare string or as an object.
/// </summary>
public sealed class PollOptionDto
{
    public long? Id { get; set; }

    public string? Text { get; set; }

    public int? Votes { get; set; }

    public bool? Correct { get; set; }
}

public sealed class ChatChecklistDto
{
    public long? Id { get; set; }

    public string? Title { get; set; }

    public int? Revision { get; set; }

    public string? Permission { get; set; }

    public string? ClosedAt { get; set; }

    public List<ChecklistItemDto>? Items { get; set; }
}

public sealed class ChecklistItemDto
{
    public long? Id { get; set; }

    public string? ClientItemId { get; set; }

    public string? Text { get; set; }

    public int? Position { get; set; }

    public bool? Checked { get; set; }

    public bool? Removed { get; set; }

    public bool? CheckedBeforeRemove { get; set; }

    public long? CheckedByUin { get; set; }

    public string? CheckedByDisplayName { get; set; }

    public string? CheckedAt { get; set; }

    public long? CreatedByUin { get; set; }
}

/// <summary>
/// A channel post body made of a title, an optional icon and an ordered list of blocks.
/// </summary>
public sealed class ChannelPostDto
{
    public int? V { get; set; }

    public string? Title { get; set; }

    public ChannelPostIconDto? Icon { get; set; }

    public List<ChannelPostBlockDto>? Blocks { get; set; }
}

public sealed class ChannelPostIconDto
{
    /// <summary>
    /// An explicit JSON name takes precedence over the serializer's naming policy, so this stays
    /// "media_id" however options are configured.
    /// </summary>
    [JsonPropertyName("media_id")]
    public long? MediaId { get; set; }
}

/// <summary>
/// A flat set of fields shared by the different block kinds, all optional. Nothing in this class
/// ties which fields are filled to the value of Type.
/// </summary>
public sealed class ChannelPostBlockDto
{
    public string? Type { get; set; }

    public string? Text { get; set; }

    public string? Question { get; set; }

    /// <summary>
    /// Some properties here carry fixed snake_case names, while the rest follow whatever naming
    /// policy the serializer options apply.
    /// </summary>
    [JsonPropertyName("media_id")]
    public long? MediaId { get; set; }

    public string? Url { get; set; }

    public string? Title { get; set; }

    public string? Description { get; set; }

    [JsonPropertyName("close_mode")]
    public string? CloseMode { get; set; }

    [JsonPropertyName("closes_at")]
    public string? ClosesAt { get; set; }

    /// <summary>
    /// Lets a poll block list its options as plain strings, as objects, or as a mix of both.
    /// </summary>
    [JsonConverter(typeof(ChannelPollOptionListConverter))]
    public List<PollOptionDto>? Options { get; set; }

    public bool? Anonymous { get; set; }

    [JsonPropertyName("hide_results")]
    public bool? HideResults { get; set; }

    public bool? Quiz { get; set; }

    public bool? Multiple { get; set; }

    [JsonPropertyName("max_choices")]
    public int? MaxChoices { get; set; }

    [JsonPropertyName("correct_index")]
    public int? CorrectIndex { get; set; }

    public string? Artist { get; set; }

    public string? Author { get; set; }

    public int? DurationMs { get; set; }

    public List<int>? Peaks { get; set; }

    public string? Provider { get; set; }

    public string? VideoId { get; set; }

    public string? ThumbnailUrl { get; set; }
}

public sealed class MessageReactionDto
{
    public string? SmileName { get; set; }
    public int? Count { get; set; }
    public bool? ReactedByMe { get; set; }
}

public sealed class MessageMediaReactionDto
{
    public long? MediaId { get; set; }
    public long? UserId { get; set; }
    public long? SenderUin { get; set; }

    public string? SmileName { get; set; }
}

/// <summary>
/// Describes one attachment. Only AudioCoverUrl carries an explicit JSON name; the other properties
/// follow the serializer's naming policy.
/// </summary>
public sealed class MediaDescriptorDto
{
    public long Id { get; set; }

    public string? Kind { get; set; }

    public string? MimeType { get; set; }

    public string? PreviewUrl { get; set; }

    public string? FullUrl { get; set; }

    public int? Width { get; set; }

    public int? Height { get; set; }

    public int? DurationMs { get; set; }

    public int[]? AudioPeaks { get; set; }

    public string? AudioArtist { get; set; }

    public string? AudioTitle { get; set; }

    [JsonPropertyName("audio_cover_url")]
    public string? AudioCoverUrl { get; set; }

    public string? OriginalName { get; set; }

    public int? Position { get; set; }
}

/// <summary>
/// Non-null defaults mean a set without "items" in the JSON still has an empty list instead of
/// null.
/// </summary>
public sealed class SmileSetDto
{
    public string SetName { get; set; } = "";
    public string? DisplayName { get; set; }
    public List<SmileItemDto> Items { get; set; } = new();
}

public sealed class SmileItemDto
{
    public string Name { get; set; } = "";
    public string Url { get; set; } = "";
}

public sealed class DependentAccountDto
{
    public long Uin { get; set; }
    public string? DisplayName { get; set; }
    public string? AvatarUrl { get; set; }
}

public sealed class OutgoingFamilyInvitationDto
{
    public long Id { get; set; }
    public long? ContactId { get; set; }
    public long? InviteeUin { get; set; }
    public string? InviteeDisplayName { get; set; }
    public string? InviteeAvatarUrl { get; set; }
}

public sealed class IncomingFamilyInvitationDto
{
    public long Id { get; set; }
    public long? InviterUin { get; set; }
    public string? InviterDisplayName { get; set; }
    public string? InviterAvatarUrl { get; set; }
}

public sealed class SupportTicketDto
{
    public long? Id { get; set; }
    public string? Subject { get; set; }
    public string? Status { get; set; }
    public string? CreatedAt { get; set; }
}

/// <summary>
/// The date and time are kept as separate strings. Title and EventDate default to empty when the
/// property is missing.
/// </summary>
public sealed class FamilyCalendarEventDto
{
    public long Id { get; set; }
    public string Title { get; set; } = "";
    public string EventDate { get; set; } = "";
    public long CreatorUin { get; set; }
    public string? CreatorDisplayName { get; set; }
    public string? CreatorAvatarUrl { get; set; }
    public string? EventTime { get; set; }
    public string? ReminderAt { get; set; }
    public List<long>? VisibleUins { get; set; }
    public bool CanEdit { get; set; }
    public bool IsDeleted { get; set; }
}

/// <summary>
/// Latitude and Longitude are not nullable, so if the JSON omits them they read as 0.
/// </summary>
public sealed class VisibleLocationDto
{
    public long Uin { get; set; }
    public string? DisplayName { get; set; }
    public string? AvatarUrl { get; set; }
    public double Latitude { get; set; }
    public double Longitude { get; set; }
    public double? AccuracyM { get; set; }
    public string? Mode { get; set; }
    public string? UpdatedAt { get; set; }
    public string? ExpiresAt { get; set; }
    public int? BatteryLevel { get; set; }
    public bool? IsCurrent { get; set; }
}

/// <summary>
/// Sharing defaults to enabled when the field is missing from the response.
/// </summary>
public sealed class FamilyLocationSettingsDto
{
    public bool SharingEnabled { get; set; } = true;
    public List<FamilyLocationMemberDto> Members { get; set; } = new();
}

/// <summary>
/// If the response omits them, the two outgoing-visibility flags default to true, while
/// SharesWithMe defaults to false.
/// </summary>
public sealed class FamilyLocationMemberDto
{
    public long Uin { get; set; }
    public string? DisplayName { get; set; }
    public string? AvatarUrl { get; set; }
    public bool CanSeeMyLocation { get; set; } = true;
    public bool ShowOnMyMap { get; set; } = true;
    public bool SharesWithMe { get; set; }
}

/// <summary>
/// Like the location settings, sharing defaults to enabled when the field is absent.
/// </summary>
public sealed class FamilyCalendarSettingsDto
{
    public bool SharingEnabled { get; set; } = true;
    public List<FamilyCalendarMemberDto> Members { get; set; } = new();
}

/// <summary>
/// Missing fields default the same way as for location members: outgoing flags true,
/// SharesEventsWithMe false.
/// </summary>
public sealed class FamilyCalendarMemberDto
{
    public long Uin { get; set; }
    public string? DisplayName { get; set; }
    public string? AvatarUrl { get; set; }
    public bool SharesEventsWithMe { get; set; }
    public bool CanSeeMyEvents { get; set; } = true;
    public bool ShowOnMyCalendar { get; set; } = true;
}
