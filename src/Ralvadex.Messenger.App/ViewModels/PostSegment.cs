/*
 * Describes one displayed piece of a post: text with title or quote styling, an icon, an image or
 * link, a poll, an audio item with peaks and duration, or a video or stream. Every property is
 * init-only. Peaks defaults to an empty array and WaveReveal to 1.
 */
namespace Ralvadex.Messenger.App.ViewModels;

using Ralvadex.Messenger.Core.Models;

public sealed class PostSegment
{
    public string? Text { get; init; }
    public bool Title { get; init; }
    public bool Quote { get; init; }
    public bool Icon { get; init; }
    public long? MediaId { get; init; }
    public string? ImageUrl { get; init; }
    public string? LinkUrl { get; init; }
    public string? Description { get; init; }
    public ChatPollDto? Poll { get; init; }
    public bool Audio { get; init; }
    public int[] Peaks { get; init; } = Array.Empty<int>();
    public int DurationMs { get; init; }
    public bool Video { get; init; }
    public bool Stream { get; init; }
    public string? Provider { get; init; }
    public string? VideoId { get; init; }
    public string? ThumbnailUrl { get; init; }
    public string? AudioArtist { get; init; }
    public string? AudioTitle { get; init; }
    public bool Preparing { get; init; }
    public double WaveReveal { get; init; } = 1;
}
