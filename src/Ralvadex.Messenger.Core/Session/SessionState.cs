/*
 * Holds the API base address, tokens, device id and signed-in user identity. HasSession needs both
 * an access token and a device id. Bearer formats the Authorization header value.
 */
namespace Ralvadex.Messenger.Core.Session;

public sealed class SessionState
{
    public string BaseUrl { get; set; } = "https://chat-service.example/";
    public string? AccessToken { get; set; }
    public string? RefreshToken { get; set; }
    public string? DeviceId { get; set; }
    public DateTimeOffset? AccessExpiresAt { get; set; }
    public DateTimeOffset? RefreshExpiresAt { get; set; }
    public long? UserId { get; set; }
    public long? Uin { get; set; }
    public string? DisplayName { get; set; }
    public string? AvatarUrl { get; set; }

    public bool HasSession =>
        !string.IsNullOrWhiteSpace(AccessToken) && !string.IsNullOrWhiteSpace(DeviceId);

    public string Bearer => $"Bearer {AccessToken}";
}
