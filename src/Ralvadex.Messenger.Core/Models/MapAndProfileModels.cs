/*
 * Plain data holders for the map style catalog, the user profile with its photo album, and avatar
 * history entries. They have public settable properties and no behavior of their own. Nullable
 * members leave room for values that are not set.
 */
namespace Ralvadex.Messenger.Core.Models;

public sealed class MapsCatalogDto
{
    public string? StyleUrl { get; set; }
    public string? AttributionText { get; set; }
    /// <summary>
    /// Starts as an empty list, so callers can iterate it without a null check unless it is
    /// replaced with null.
    /// </summary>
    public List<MapStylePresetDto> StylePresets { get; set; } = new();
}

public sealed class MapStylePresetDto
{
    /// <summary>
    /// Defaults to an empty string rather than null, so consumers do not need a null check.
    /// </summary>
    public string Id { get; set; } = "";
    public string Label { get; set; } = "";
    public string StyleUrl { get; set; } = "";
}

public sealed class ProfileDto
{
    public long? Uin { get; set; }
    public string? DisplayName { get; set; }
    public string? Phone { get; set; }
    public string? ContactPhone { get; set; }
    public string? Email { get; set; }
    public string? City { get; set; }
    public string? Interests { get; set; }
    public string? AvatarUrl { get; set; }
    public string? BirthDate { get; set; }
    public string? Gender { get; set; }
    public bool? AllowFindMe { get; set; }
    public bool? BlockAddToContacts { get; set; }
    public bool? RequireContactAddConfirmation { get; set; }
    public bool? MessagesFromContactsOnly { get; set; }
    public bool? BlockGroupInvites { get; set; }
    public bool? InvisibleMode { get; set; }
    public bool? BlockNewWebDevices { get; set; }
    public bool? RequireEmailCodeNewWebDevice { get; set; }
    public string? ContactVisibility { get; set; }
    public string? MessengerStatusText { get; set; }
    public string? MessengerStatusSmileUrl { get; set; }
    public string? MessengerStatusVisibility { get; set; }
    public bool? EmailVerified { get; set; }
    /// <summary>
    /// Holds the album photos. PhotosCount and PhotosLimit are separate nullable values and are not
    /// derived from this list here.
    /// </summary>
    public List<ProfileAlbumPhotoDto> Photos { get; set; } = new();
    public int? PhotosLimit { get; set; }
    public int? PhotosCount { get; set; }
}

public sealed class ProfileAlbumPhotoDto
{
    public long Id { get; set; }
    public string? Url { get; set; }
    /// <summary>
    /// Nullable, so a photo may come without an explicit order.
    /// </summary>
    public int? SortOrder { get; set; }
    public bool? LikedByMe { get; set; }
    public int? LikesCount { get; set; }
}

public sealed class AvatarHistoryItemDto
{
    /// <summary>
    /// The only non-nullable text member of this type. It defaults to an empty string.
    /// </summary>
    public string Filename { get; set; } = "";
    public string? AvatarUrl { get; set; }
    public long? UpdatedAt { get; set; }
}
