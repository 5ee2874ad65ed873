/*
 * Immutable result types for a parsed Telegram channel export: the channel title, the posts with
 * their media references, and the items that were skipped along with a reason. Values are set only
 * through init. PhotoCount and VideoCount are recalculated from Posts on every access.
 */
namespace Ralvadex.Messenger.Core.TelegramExport;

/// <summary>
/// Carries only a message describing why an export could not be processed.
/// </summary>
public sealed class TelegramExportException : Exception
{
    public TelegramExportException(string message)
        : base(message)
    {
    }
}

public sealed class TelegramSkippedItem
{
    public long TelegramId { get; init; }

    public TelegramSkipReason Reason { get; init; }

    public string Detail { get; init; } = "";
}

public sealed class TelegramMediaRef
{
    public TelegramMediaKind Kind { get; init; }

    public string RelativePath { get; init; } = "";
}

public sealed class TelegramPost
{
    public long TelegramId { get; init; }

    public DateTimeOffset CreatedAt { get; init; }

    public string Text { get; init; } = "";

    public IReadOnlyList<TelegramMediaRef> Media { get; init; } = Array.Empty<TelegramMediaRef>();
}

public sealed class TelegramExportParseResult
{
    public string ChannelTitle { get; init; } = "";

    public IReadOnlyList<TelegramPost> Posts { get; init; } = Array.Empty<TelegramPost>();

    public IReadOnlyList<TelegramSkippedItem> Skipped { get; init; } = Array.Empty<TelegramSkippedItem>();

    /// <summary>
    /// Counts Image media across all posts on each read; for example, posts with 2 images and 1
    /// image give 3.
    /// </summary>
    public int PhotoCount => Posts.Sum(p => p.Media.Count(m => m.Kind == TelegramMediaKind.Image));

    public int VideoCount => Posts.Sum(p => p.Media.Count(m => m.Kind == TelegramMediaKind.Video));
}
