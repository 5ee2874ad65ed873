/*
 * Plain data classes that the messenger API client serializes as request bodies or fills from JSON
 * responses. They cover password and phone-code sign-in, session refresh, account recovery, the
 * current user, system messages, a support checkout and list endpoints. Most response fields are
 * nullable, so a missing property leaves null rather than failing. Only fields marked
 * JsonPropertyName get a fixed snake_case wire name; the rest follow whatever naming the
 * serializer options apply. UserWire.ToDto is the one step that turns wire data into the Core
 * UserDto model, nested family and permission blocks included.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Ralvadex.Messenger.Core.Models;

namespace Ralvadex.Messenger.Api.Contracts;

/// <summary>
/// Ok is nullable, so an absent flag reads as null, which is distinct from an explicit false.
/// </summary>
public sealed class OkResponse
{
    public bool? Ok { get; set; }
    public string? Message { get; set; }
    public string? Error { get; set; }
}

/// <summary>
/// Password sign-in request. Uin and Phone are both nullable, so nothing in this type requires
/// either one; the caller decides which identifier to send.
/// </summary>
public sealed class LoginBody
{
    public int? Uin { get; set; }
    public string? Phone { get; set; }
    public string Password { get; set; } = "";
    public string Platform { get; set; } = "windows";
    public string DeviceName { get; set; } = "Windows";
    /// <summary>
    /// Both are optional here; SessionStore.EnsureDeviceId and SessionStore.HardwareFingerprint are
    /// where this client produces strings of these kinds.
    /// </summary>
    public string? DeviceId { get; set; }
    public string? HardwareFingerprint { get; set; }
}

/// <summary>
/// Unlike in LoginBody, the device id here is non-nullable text that starts empty, so an unset
/// value is sent as an empty string, not null.
/// </summary>
public sealed class RefreshSessionBody
{
    public string RefreshToken { get; set; } = "";
    public string DeviceId { get; set; } = "";
    public string Platform { get; set; } = "windows";
}

public sealed class RequestCodeBody
{
    public string Phone { get; set; } = "";
    public string? Delivery { get; set; }
}

public sealed class VerifyCodeBody
{
    public string Phone { get; set; } = "";
    public string Code { get; set; } = "";
    public string Platform { get; set; } = "windows";
    /// <summary>
    /// Both consent flags start as true, so a body built without touching them reports consent.
    /// </summary>
    public bool ConsentPersonalData { get; set; } = true;
    public bool ConsentOffer { get; set; } = true;
    public string? DisplayName { get; set; }
    public string? DeviceId { get; set; }
    public string? DeviceName { get; set; }
}

public sealed class RecoverRequestCodeBody
{
    public string Identifier { get; set; } = "";
    public string? DeviceId { get; set; }
    public string Platform { get; set; } = "windows";
}

/// <summary>
/// Password and PasswordConfirmation are carried as given; this type does not compare them.
/// </summary>
public sealed class RecoverResetBody
{
    public string Phone { get; set; } = "";
    public string Code { get; set; } = "";
    public string Password { get; set; } = "";
    public string PasswordConfirmation { get; set; } = "";
    public string? DeviceId { get; set; }
    public string Platform { get; set; } = "windows";
}

/// <summary>
/// Tokens and expiry times arrive as strings; no date parsing happens in these classes.
/// </summary>
public sealed class LoginResponse
{
    public bool? Ok { get; set; }
    public string? Error { get; set; }
    public string? SessionToken { get; set; }
    public string? RefreshToken { get; set; }
    public string? DeviceId { get; set; }
    public string? ExpiresAt { get; set; }
    public string? RefreshExpiresAt { get; set; }
    public UserWire? User { get; set; }
}

/// <summary>
/// Carries the same token fields as LoginResponse plus RegistrationRequired and LoginUin; every
/// field is nullable, so any subset may be present.
/// </summary>
public sealed class VerifyCodeResponse
{
    public bool? Ok { get; set; }
    public string? Error { get; set; }
    public string? SessionToken { get; set; }
    public string? RefreshToken { get; set; }
    public string? DeviceId { get; set; }
    public string? ExpiresAt { get; set; }
    public string? RefreshExpiresAt { get; set; }
    public bool? RegistrationRequired { get; set; }
    public long? LoginUin { get; set; }
    public UserWire? User { get; set; }
}

public sealed class MeResponse
{
    public UserWire? User { get; set; }
}

/// <summary>
/// Fields marked JsonPropertyName are read from snake_case keys such as display_name, while Id,
/// Uin, Phone and the other unmarked ones use the serializer's default naming.
/// </summary>
public sealed class UserWire
{
    public long? Id { get; set; }
    public long? Uin { get; set; }
    [JsonPropertyName("invite_url")]
    public string? InviteUrl { get; set; }
    [JsonPropertyName("display_name")]
    public string? DisplayName { get; set; }
    public string? Phone { get; set; }
    public string? Email { get; set; }
    public string? City { get; set; }
    [JsonPropertyName("avatar_url")]
    public string? AvatarUrl { get; set; }
    public string? Gender { get; set; }
    [JsonPropertyName("messenger_status_text")]
    public string? MessengerStatusText { get; set; }
    [JsonPropertyName("messenger_status_smile_url")]
    public string? MessengerStatusSmileUrl { get; set; }
    [JsonPropertyName("family_mode_enabled")]
    public bool? FamilyModeEnabled { get; set; }
    [JsonPropertyName("guardian_uin")]
    public long? GuardianUin { get; set; }
    public string? Tariff { get; set; }
    [JsonPropertyName("tariff_effective")]
    public string? TariffEffective { get; set; }
    [JsonPropertyName("tariff_display")]
    public string? TariffDisplay { get; set; }
    [JsonPropertyName("tariff_active")]
    public bool? TariffActive { get; set; }
    [JsonPropertyName("complimentary_access")]
    public bool? ComplimentaryAccess { get; set; }
    [JsonPropertyName("service_access")]
    public bool? ServiceAccess { get; set; }
    public UserFamilyWire? Family { get; set; }
    public UserPermissionsWire? Permissions { get; set; }

    /// <summary>
    /// Copies each field one to one into a new UserDto. Family and Permissions become nested DTOs
    /// only when present, so a response without a family block yields Family = null rather than an
    /// object full of nulls. A field added to UserWire does not reach UserDto until it is also
    /// mapped here.
    /// </summary>
    public UserDto ToDto() => new()
    {
        Id = Id,
        Uin = Uin,
        InviteUrl = InviteUrl,
        DisplayName = DisplayName,
        Phone = Phone,
        Email = Email,
        City = City,
        AvatarUrl = AvatarUrl,
        Gender = Gender,
        MessengerStatusText = MessengerStatusText,
        MessengerStatusSmileUrl = MessengerStatusSmileUrl,
        FamilyModeEnabled = FamilyModeEnabled,
        GuardianUin = GuardianUin,
        Tariff = Tariff,
        TariffEffective = TariffEffective,
        TariffDisplay = TariffDisplay,
        TariffActive = TariffActive,
        ComplimentaryAccess = ComplimentaryAccess,
        ServiceAccess = ServiceAccess,
        Family = Family is null ? null : new UserFamilyDto
        {
            InCircle = Family.InCircle,
            SectionVisible = Family.SectionVisible,
            SectionEnabled = Family.SectionEnabled,
            Inherited = Family.Inherited,
            BlockedMessage = Family.BlockedMessage,
            BlockedReason = Family.BlockedReason
        },
        Permissions = Permissions is null ? null : new UserPermissionsDto
        {
            CreateGroup = Permissions.CreateGroup,
            CreateChannel = Permissions.CreateChannel,
            ManageFamilyBranch = Permissions.ManageFamilyBranch,
            InviteToFamily = Permissions.InviteToFamily,
            CreateDependentAccounts = Permissions.CreateDependentAccounts
        }
    };
}

public sealed class SystemMessagesResponse
{
    public List<SystemMessageWire>? Messages { get; set; }
}

public sealed class SystemMessageWire
{
    /// <summary>
    /// Id is a non-nullable long, so a message whose JSON lacks id deserializes with Id = 0.
    /// </summary>
    public long Id { get; set; }
    public string? Body { get; set; }
    /// <summary>
    /// Sections stays null, not empty, when the key is absent.
    /// </summary>
    public List<string>? Sections { get; set; }
    [JsonPropertyName("button_text")]
    public string? ButtonText { get; set; }
    public string? Action { get; set; }
    [JsonPropertyName("action_target")]
    public string? ActionTarget { get; set; }
    [JsonPropertyName("expires_at")]
    public string? ExpiresAt { get; set; }
}

/// <summary>
/// Result of starting a support checkout: an order id, status and confirmation URL, or an Error
/// text. All four are nullable, and nothing here enforces which combination appears.
/// </summary>
public sealed class SupportCheckoutWire
{
    [JsonPropertyName("order_id")]
    public string? OrderId { get; set; }
    public string? Status { get; set; }
    [JsonPropertyName("confirmation_url")]
    public string? ConfirmationUrl { get; set; }
    public string? Error { get; set; }
}

public sealed class UserFamilyWire
{
    [JsonPropertyName("in_circle")]
    public bool? InCircle { get; set; }
    [JsonPropertyName("section_visible")]
    public bool? SectionVisible { get; set; }
    [JsonPropertyName("section_enabled")]
    public bool? SectionEnabled { get; set; }
    [JsonPropertyName("inherited")]
    public bool? Inherited { get; set; }
    [JsonPropertyName("blocked_message")]
    public string? BlockedMessage { get; set; }
    [JsonPropertyName("blocked_reason")]
    public string? BlockedReason { get; set; }
}

public sealed class UserPermissionsWire
{
    [JsonPropertyName("create_group")]
    public bool? CreateGroup { get; set; }
    [JsonPropertyName("create_channel")]
    public bool? CreateChannel { get; set; }
    [JsonPropertyName("manage_family_branch")]
    public bool? ManageFamilyBranch { get; set; }
    [JsonPropertyName("invite_to_family")]
    public bool? InviteToFamily { get; set; }
    [JsonPropertyName("create_dependent_accounts")]
    public bool? CreateDependentAccounts { get; set; }
}

/// <summary>
/// ChatsResponse and ContactsResponse each wrap a single list; a missing key leaves it null, so
/// callers need a null check before iterating.
/// </summary>
public sealed class ChatsResponse
{
    public List<ChatWire>? Chats { get; set; }
}

public sealed class ContactsResponse
{
    public List<ContactWire>? Contacts { get; set; }
}

public sealed class MessengerNotificationOverridesResponse
{
    /// <summary>
    /// Null when the response omits the key, which differs from an empty dictionary.
    /// </summary>
    public Dictionary<string, string>? Overrides { get; set; }
}
