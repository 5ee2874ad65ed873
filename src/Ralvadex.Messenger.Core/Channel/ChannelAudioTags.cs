using System.Text.Json.Serialization;

namespace Ralvadex.Messenger.Core.Channel;

/// <summary>
/// The artist/title and an optional small cover image (a data: URI) of an audio attachment.
/// </summary>
public sealed record ChannelAudioTags(
    string Artist,
    string Title,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? Cover = null);
