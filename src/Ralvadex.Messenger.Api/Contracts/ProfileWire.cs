/*
 * Holds the JSON shapes exchanged with the messenger server, read and written by System.Text.Json.
 * Snake_case keys are mapped through JsonPropertyName. Properties without the attribute bind by
 * their C# name under whatever serializer options the caller supplies. Profile, album photo,
 * avatar history and dependent types have ToDto methods that copy field by field into the
 * Core.Models types. The remaining types have no conversion and are used as they are. Nullable
 * members let a key that is absent from a response stay null instead of becoming false or zero.
 */
using System.Text.Json.Serialization;
using Ralvadex.Messenger.Core.Models;

namespace Ralvadex.Messenger.Api.Contracts;

/// <summary>
/// Every member is nullable, so a partial profile payload leaves the fields it omits as null rather
/// than as default values.
/// </summary>
public sealed class ProfileWire
{
    /// <summary>
    /// No JsonPropertyName here, so this binds to a key named Uin, matched according to the
    /// serializer options' case sensitivity.
    /// </summary>
    public long? Uin { get; set; }
    [JsonPropertyName("display_name")] public string? DisplayName { get; set; }
    public string? Phone { get; set; }
    [JsonPropertyName("contact_phone")] public string? ContactPhone { get; set; }
    public string? Email { get; set; }
    public string? City { get; set; }
    public string? Interests { get; set; }
    [JsonPropertyName("avatar_url")] public string? AvatarUrl { get; set; }
    /// <summary>
    /// The birth date stays a raw string: no parsing or format check happens here, and ToDto passes
    /// it through unchanged.
    /// </summary>
    [JsonPropertyName("birth_date")] public string? BirthDate { get; set; }
    public string? Gender { get; set; }
    /// <summary>
    /// These privacy flags are bool? so "not sent" (null) stays distinct from an explicit false all
    /// the way into the DTO.
    /// </summary>
    [JsonPropertyName("allow_find_me")] public bool? AllowFindMe { get; set; }
    [JsonPropertyName("block_add_to_contacts")] public bool? BlockAddToContacts { get; set; }
    [JsonPropertyName("require_contact_add_confirmation")] public bool? RequireContactAddConfirmation { get; set; }
    [JsonPropertyName("messages_from_contacts_only")] public bool? MessagesFromContactsOnly { get; set; }
    [JsonPropertyName("block_group_invites")] public bool? BlockGroupInvites { get; set; }
    [JsonPropertyName("invisible_mode")] public bool? InvisibleMode { get; set; }
    [JsonPropertyName("block_new_web_devices")] public bool? BlockNewWebDevices { get; set; }
    [JsonPropertyName("require_email_code_new_web_device")] public bool? RequireEmailCodeNewWebDevice { get; set; }
    [JsonPropertyName("contact_visibility")] public string? ContactVisibility { get; set; }
    [JsonPropertyName("messenger_status_text")] public string? MessengerStatusText { get; set; }
    [JsonPropertyName("messenger_status_smile_url")] public string? MessengerStatusSmileUrl { get; set; }
    [JsonPropertyName("messenger_status_visibility")] public string? MessengerStatusVisibility { get; set; }
    [JsonPropertyName("email_verified")] public bool? EmailVerified { get; set; }
    public List<ProfileAlbumPhotoWire>? Photos { get; set; }
    [JsonPropertyName("photos_limit")] public int? PhotosLimit { get; set; }
    [JsonPropertyName("photos_count")] public int? PhotosCount { get; set; }

    /// <summary>
    /// All fields are copied one-to-one except Photos. A missing or null photos array becomes an
    /// empty list, so DTO consumers never see a null Photos. For example, a payload without
    /// "photos" gives Photos = [] while PhotosCount and PhotosLimit remain null.
    /// </summary>
    public ProfileDto ToDto() => new()
    {
        Uin = Uin,
        DisplayName = DisplayName,
        Phone = Phone,
        ContactPhone = ContactPhone,
        Email = Email,
        City = City,
        Interests = Interests,
        AvatarUrl = AvatarUrl,
        BirthDate = BirthDate,
        Gender = Gender,
        AllowFindMe = AllowFindMe,
        BlockAddToContacts = BlockAddToContacts,
        RequireContactAddConfirmation = RequireContactAddConfirmation,
        MessagesFromContactsOnly = MessagesFromContactsOnly,
        BlockGroupInvites = BlockGroupInvites,
        InvisibleMode = InvisibleMode,
        BlockNewWebDevices = BlockNewWebDevices,
        RequireEmailCodeNewWebDevice = RequireEmailCodeNewWebDevice,
        ContactVisibility = ContactVisibility,
        MessengerStatusText = MessengerStatusText,
        MessengerStatusSmileUrl = MessengerStatusSmileUrl,
        MessengerStatusVisibility = MessengerStatusVisibility,
        EmailVerified = EmailVerified,
        Photos = Photos?.Select(p => p.ToDto()).ToList() ?? new List<Core.Models.ProfileAlbumPhotoDto>(),
        PhotosLimit = PhotosLimit,
        PhotosCount = PhotosCount
    };
}

/// <summary>
/// Id is a non-nullable long, so an entry without an id deserializes with Id = 0.
/// </summary>
public sealed class ProfileAlbumPhotoWire
{
    public long Id { get; set; }
    public string? Url { get; set; }
    [JsonPropertyName("sort_order")] public int? SortOrder { get; set; }
    [JsonPropertyName("liked_by_me")] public bool? LikedByMe { get; set; }
    [JsonPropertyName("likes_count")] public int? LikesCount { get; set; }

    /// <summary>
    /// Straight copy into the Core model, with nullability preserved.
    /// </summary>
    public ProfileAlbumPhotoDto ToDto() => new()
    {
        Id = Id,
        Url = Url,
        SortOrder = SortOrder,
        LikedByMe = LikedByMe,
        LikesCount = LikesCount
    };
}

/// <summary>
/// This type has no ToDto. A caller reads either the single Photo or the full Photos list along
/// with the updated count and limit, and checks Error and Ok itself.
/// </summary>
public sealed class ProfilePhotosMutationResponse
{
    public bool? Ok { get; set; }
    public ProfileAlbumPhotoWire? Photo { get; set; }
    public List<ProfileAlbumPhotoWire>? Photos { get; set; }
    [JsonPropertyName("photos_limit")] public int? PhotosLimit { get; set; }
    [JsonPropertyName("photos_count")] public int? PhotosCount { get; set; }
    public string? Error { get; set; }
}

public sealed class AvatarHistoryResponse
{
    public List<AvatarHistoryWire>? Items { get; set; }
}

/// <summary>
/// UpdatedAt is a numeric value here, unlike the string timestamps in the location and calendar
/// types.
/// </summary>
public sealed class AvatarHistoryWire
{
    [JsonPropertyName("avatar_url")] public string? AvatarUrl { get; set; }
    [JsonPropertyName("updated_at")] public long? UpdatedAt { get; set; }

    /// <summary>
    /// Filename is copied as is, so an item whose JSON lacks a filename key yields "" rather than
    /// null in the DTO.
    /// </summary>
    public AvatarHistoryItemDto ToDto() => new()
    {
        Filename = Filename,
        AvatarUrl = AvatarUrl,
        UpdatedAt = UpdatedAt
    };

    /// <summary>
    /// This has no JsonPropertyName, so it binds only to a key matching "Filename" under the
    /// serializer options. Otherwise it keeps the empty-string initializer.
    /// </summary>
    public string Filename { get; set; } = "";
}

public sealed class DependentAccountsResponse
{
    public List<DependentWire>? Dependents { get; set; }
}

/// <summary>
/// Uin is non-nullable, so a dependent entry with no uin key maps to 0.
/// </summary>
public sealed class DependentWire
{
    public long Uin { get; set; }
    [JsonPropertyName("display_name")] public string? DisplayName { get; set; }
    [JsonPropertyName("avatar_url")] public string? AvatarUrl { get; set; }

    public DependentAccountDto ToDto() => new()
    {
        Uin = Uin,
        DisplayName = DisplayName,
        AvatarUrl = AvatarUrl
    };
}

/// <summary>
/// Both consent flags default to false and both strings to "". Unless set, a serialized instance
/// carries empty values and false consents.
/// </summary>
public sealed class PromoteDependentToIndependentBody
{
    public string Phone { get; set; } = "";
    public string Code { get; set; } = "";
    [JsonPropertyName("consent_personal_data")] public bool ConsentPersonalData { get; set; }
    [JsonPropertyName("consent_offer")] public bool ConsentOffer { get; set; }
}

/// <summary>
/// Password and confirmation are both sent as given. Nothing in this type compares them.
/// </summary>
public sealed class CreateDependentAccountBody
{
    public string Password { get; set; } = "";
    [JsonPropertyName("password_confirmation")] public string PasswordConfirmation { get; set; } = "";
    [JsonPropertyName("display_name")] public string? DisplayName { get; set; }
}

public sealed class SetDependentAccountPasswordBody
{
    public string Password { get; set; } = "";
    [JsonPropertyName("password_confirmation")] public string PasswordConfirmation { get; set; } = "";
}

/// <summary>
/// Incoming invitations come under "invitations" and outgoing ones under "outgoing_invitations".
/// Either list is null when its key is missing.
/// </summary>
public sealed class FamilyInvitationsWire
{
    public List<IncomingFamilyInvitationWire>? Invitations { get; set; }
    [JsonPropertyName("outgoing_invitations")] public List<OutgoingFamilyInvitationWire>? OutgoingInvitations { get; set; }
}

public sealed class IncomingFamilyInvitationWire
{
    public long Id { get; set; }
    /// <summary>
    /// The other party is the inviter for incoming entries and the invitee for outgoing ones. Both
    /// use the same person shape.
    /// </summary>
    public FamilyInvitationPersonWire? Inviter { get; set; }
}

public sealed class OutgoingFamilyInvitationWire
{
    public long Id { get; set; }
    /// <summary>
    /// Nullable, so an outgoing invitation may arrive without a linked contact id.
    /// </summary>
    [JsonPropertyName("contact_id")] public long? ContactId { get; set; }
    public FamilyInvitationPersonWire? Invitee { get; set; }
}

public sealed class FamilyInvitationPersonWire
{
    public long? Uin { get; set; }
    [JsonPropertyName("display_name")] public string? DisplayName { get; set; }
    [JsonPropertyName("avatar_url")] public string? AvatarUrl { get; set; }
}

public sealed class FamilyInviteBody
{
    [JsonPropertyName("contact_id")] public long ContactId { get; set; }
}

/// <summary>
/// The smile name defaults to "like", so an instance built without setting it sends that name.
/// </summary>
public sealed class ReactionBody
{
    [JsonPropertyName("smile_name")] public string SmileName { get; set; } = "like";
}

public sealed class SetPasswordBody
{
    public string Password { get; set; } = "";
    [JsonPropertyName("password_confirmation")] public string PasswordConfirmation { get; set; } = "";
}

/// <summary>
/// The list starts empty, so an unpopulated body serializes message_ids as [] rather than null.
/// </summary>
public sealed class MarkReadBody
{
    [JsonPropertyName("message_ids")]
    public List<long> MessageIds { get; set; } = new();
}

/// <summary>
/// All of the Telegram import response fields are nullable, so a caller must treat null as "not
/// reported" rather than as false or zero.
/// </summary>
public sealed class TelegramImportStartResponse
{
    [JsonPropertyName("import_id")] public string? ImportId { get; set; }
    public bool? Accepted { get; set; }
}

public sealed class TelegramImportPostsResponse
{
    public int? Imported { get; set; }
}

public sealed class TelegramImportFinishResponse
{
    public bool? Ok { get; set; }
}

/// <summary>
/// No member has JsonPropertyName. Under default System.Text.Json options a key spelled like
/// "is_channel" would not bind, and the property would stay null.
/// </summary>
public sealed class CommunityPublicPreviewWire
{
    public long Id { get; set; }
    public string? Name { get; set; }
    public bool? IsChannel { get; set; }
    public string? AvatarUrl { get; set; }
    public string? Description { get; set; }
    public int? MembersCount { get; set; }
    public string? PublicUsername { get; set; }
    public string? PublicUrl { get; set; }
}

/// <summary>
/// Like the community preview, this binds keys by C# name only.
/// </summary>
public sealed class UserPublicPreviewWire
{
    public long Uin { get; set; }
    public string? DisplayName { get; set; }
    public string? AvatarUrl { get; set; }
}

public sealed class PublicUsernameCheckWire
{
}

/// <summary>
/// A missing style_presets key leaves StylePresets null, not empty.
/// </summary>
public sealed class MapsCatalogWire
{
    [JsonPropertyName("style_url")] public string? StyleUrl { get; set; }
    [JsonPropertyName("attribution_text")] public string? AttributionText { get; set; }
    [JsonPropertyName("style_presets")] public List<MapStylePresetWire>? StylePresets { get; set; }
}

public sealed class MapStylePresetWire
{
    public string? Id { get; set; }
    public string? Label { get; set; }
    [JsonPropertyName("style_url")] public string? StyleUrl { get; set; }
}

public sealed class VisibleLocationsWire
{
    public List<VisibleLocationWire>? Locations { get; set; }
}

/// <summary>
/// Latitude and Longitude are non-nullable doubles, so a location missing either key reads as 0.0.
/// Timestamps stay as unparsed strings.
/// </summary>
public sealed class VisibleLocationWire
{
    public long Uin { get; set; }
    [JsonPropertyName("display_name")] public string? DisplayName { get; set; }
    [JsonPropertyName("avatar_url")] public string? AvatarUrl { get; set; }
    public double Latitude { get; set; }
    public double Longitude { get; set; }
    [JsonPropertyName("accuracy_m")] public double? AccuracyM { get; set; }
    public string? Mode { get; set; }
    [JsonPropertyName("updated_at")] public string? UpdatedAt { get; set; }
    [JsonPropertyName("expires_at")] public string? ExpiresAt { get; set; }
    [JsonPropertyName("battery_level")] public int? BatteryLevel { get; set; }
    [JsonPropertyName("is_current")] public bool? IsCurrent { get; set; }
}

/// <summary>
/// The property initializer runs before JSON values are applied. A response without
/// "sharing_enabled" therefore reads as true, and only an explicit false turns it off.
/// </summary>
public sealed class FamilyLocationSettingsWire
{
    [JsonPropertyName("sharing_enabled")] public bool SharingEnabled { get; set; } = true;
    public List<FamilyLocationMemberWire>? Members { get; set; }
}

public sealed class FamilyLocationMemberWire
{
    public long Uin { get; set; }
    [JsonPropertyName("display_name")] public string? DisplayName { get; set; }
    [JsonPropertyName("avatar_url")] public string? AvatarUrl { get; set; }
    /// <summary>
    /// When their keys are absent, CanSeeMyLocation and ShowOnMyMap default to true while
    /// SharesWithMe defaults to false.
    /// </summary>
    [JsonPropertyName("can_see_my_location")] public bool CanSeeMyLocation { get; set; } = true;
    [JsonPropertyName("shares_with_me")] public bool SharesWithMe { get; set; }
    [JsonPropertyName("show_on_my_map")] public bool ShowOnMyMap { get; set; } = true;
}

/// <summary>
/// Unlike the settings wire type, nothing here defaults to true. Building this body from a
/// FamilyLocationSettingsWire requires copying each flag explicitly, or it is sent as false.
/// </summary>
public sealed class PutFamilyLocationSettingsBody
{
    [JsonPropertyName("sharing_enabled")] public bool SharingEnabled { get; set; }
    public List<PutFamilyLocationMemberBody> Members { get; set; } = new();
}

public sealed class PutFamilyLocationMemberBody
{
    public long Uin { get; set; }
    [JsonPropertyName("can_see_my_location")] public bool CanSeeMyLocation { get; set; }
    [JsonPropertyName("show_on_my_map")] public bool ShowOnMyMap { get; set; }
}

/// <summary>
/// Mode defaults to "live" and Visibility to "contact_groups". Both lists and ExpiresInSeconds stay
/// null unless set, and they serialize as null unless the options ignore nulls.
/// </summary>
public sealed class PutLocationShareBody
{
    public string Mode { get; set; } = "live";
    public double Latitude { get; set; }
    public double Longitude { get; set; }
    [JsonPropertyName("accuracy_m")] public double? AccuracyM { get; set; }
    public string Visibility { get; set; } = "contact_groups";
    [JsonPropertyName("visible_groups")] public List<string>? VisibleGroups { get; set; }
    [JsonPropertyName("visible_uins")] public List<long>? VisibleUins { get; set; }
    [JsonPropertyName("expires_in_seconds")] public int? ExpiresInSeconds { get; set; }
    [JsonPropertyName("battery_level")] public int? BatteryLevel { get; set; }
}

public sealed class RequestLocationRefreshBody
{
    public long Uin { get; set; }
    /// <summary>
    /// Nullable, so the automatic flag can be left out entirely instead of being sent as false.
    /// </summary>
    [JsonPropertyName("automatic")] public bool? Automatic { get; set; }
}

/// <summary>
/// Ok defaults to true when the key is missing. Requested lists the uins a refresh went to, and
/// Skipped is a count.
/// </summary>
public sealed class LocationRefreshAllWire
{
    public bool Ok { get; set; } = true;
    public List<long>? Requested { get; set; }
    public int Skipped { get; set; }
}

/// <summary>
/// As with location settings, a missing "sharing_enabled" reads as true.
/// </summary>
public sealed class FamilyCalendarSettingsWire
{
    [JsonPropertyName("sharing_enabled")] public bool SharingEnabled { get; set; } = true;
    public List<FamilyCalendarMemberWire>? Members { get; set; }
}

public sealed class FamilyCalendarMemberWire
{
    public long Uin { get; set; }
    [JsonPropertyName("display_name")] public string? DisplayName { get; set; }
    [JsonPropertyName("avatar_url")] public string? AvatarUrl { get; set; }
    /// <summary>
    /// CanSeeMyEvents and ShowOnMyCalendar default to true when absent, and SharesEventsWithMe
    /// defaults to false.
    /// </summary>
    [JsonPropertyName("can_see_my_events")] public bool CanSeeMyEvents { get; set; } = true;
    [JsonPropertyName("shares_events_with_me")] public bool SharesEventsWithMe { get; set; }
    [JsonPropertyName("show_on_my_calendar")] public bool ShowOnMyCalendar { get; set; } = true;
}

/// <summary>
/// These flags have no true defaults, so every member flag must be copied explicitly from the wire
/// settings.
/// </summary>
public sealed class PutFamilyCalendarSettingsBody
{
    [JsonPropertyName("sharing_enabled")] public bool SharingEnabled { get; set; }
    public List<PutFamilyCalendarMemberBody> Members { get; set; } = new();
}

public sealed class PutFamilyCalendarMemberBody
{
    public long Uin { get; set; }
    [JsonPropertyName("can_see_my_events")] public bool CanSeeMyEvents { get; set; }
    [JsonPropertyName("show_on_my_calendar")] public bool ShowOnMyCalendar { get; set; }
}

public sealed class FamilyCalendarEventsWire
{
    public List<FamilyCalendarEventWire>? Events { get; set; }
}

/// <summary>
/// Title and EventDate default to "" rather than null. EventDate, EventTime and ReminderAt are kept
/// as unparsed strings.
/// </summary>
public sealed class FamilyCalendarEventWire
{
    public long Id { get; set; }
    [JsonPropertyName("creator_uin")] public long CreatorUin { get; set; }
    [JsonPropertyName("creator_display_name")] public string? CreatorDisplayName { get; set; }
    [JsonPropertyName("creator_avatar_url")] public string? CreatorAvatarUrl { get; set; }
    public string Title { get; set; } = "";
    [JsonPropertyName("event_date")] public string EventDate { get; set; } = "";
    [JsonPropertyName("event_time")] public string? EventTime { get; set; }
    [JsonPropertyName("reminder_at")] public string? ReminderAt { get; set; }
    [JsonPropertyName("visible_uins")] public List<long>? VisibleUins { get; set; }
    [JsonPropertyName("can_edit")] public bool CanEdit { get; set; }
    /// <summary>
    /// Deleted events can still appear in the list with this flag set, so display code must check
    /// it.
    /// </summary>
    [JsonPropertyName("is_deleted")] public bool IsDeleted { get; set; }
}

public sealed class FamilyCalendarEventResponseWire
{
    public FamilyCalendarEventWire? Event { get; set; }
}

/// <summary>
/// The same date, time and reminder strings as the event wire are sent unchanged. Leaving
/// VisibleUins null sends null, not an empty list.
/// </summary>
public sealed class PutFamilyCalendarEventBody
{
    public string Title { get; set; } = "";
    [JsonPropertyName("event_date")] public string EventDate { get; set; } = "";
    [JsonPropertyName("event_time")] public string? EventTime { get; set; }
    [JsonPropertyName("reminder_at")] public string? ReminderAt { get; set; }
    [JsonPropertyName("visible_uins")] public List<long>? VisibleUins { get; set; }
}

public sealed class SmileSetsResponse
{
    public List<SmileSetWire>? Sets { get; set; }
}

public sealed class SmileSetWire
{
    /// <summary>
    /// SetName defaults to "" when absent, while DisplayName stays null.
    /// </summary>
    [JsonPropertyName("set_name")] public string SetName { get; set; } = "";
    [JsonPropertyName("display_name")] public string? DisplayName { get; set; }
    public List<SmileItemWire>? Items { get; set; }
}

public sealed class SmileItemWire
{
    /// <summary>
    /// Both fields default to "" so a smile item never holds null for its name or URL.
    /// </summary>
    public string Name { get; set; } = "";
    public string Url { get; set; } = "";
}
