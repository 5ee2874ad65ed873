/*
 * Decides whether an incoming message shows its sender name above the block. Only the first of a
 * run from one known sender or channel qualifies, and own, deleted, album, broadcast and
 * video-note messages never do.
 */
namespace Ralvadex.Messenger.Core.Chat;

/// <summary>Подпись входящего блока над аватаром.</summary>
public static class IncomingClusterNameTab
{
    public static bool Visible(
        bool channelBroadcast,
        bool mine,
        bool deleted,
        bool album,
        string? messageType,
        long? senderUin,
        bool postedAsChannel,
        bool sameSenderAsPrevious,
        long? replyToMessageId,
        long? commentsThreadPostId)
    {
        if (channelBroadcast || mine || deleted || album)
            return false;
        if (string.Equals(messageType, "video_note", StringComparison.OrdinalIgnoreCase))
            return false;
        if (senderUin is null && !postedAsChannel)
            return false;
        if (sameSenderAsPrevious)
            return false;
        // A reply hides the name unless it targets the thread's root post: reply 5 in thread 5
        // shows it, reply 5 with no thread hides it.
        if (replyToMessageId is > 0 &&
            (commentsThreadPostId is not > 0 || replyToMessageId != commentsThreadPostId))
            return false;
        return true;
    }
}
