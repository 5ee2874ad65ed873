/*
 * Filters a channel's message list for one of two screens: the wall of root posts, or the comment
 * thread under one post. Root mode drops replies and deleted posts. Thread mode gathers the ids of
 * every reply that descends from the post, then filters the list against that set. The output
 * keeps the input order. Chats that are not channels pass through unchanged.
 */
using Ralvadex.Messenger.Core.Models;

namespace Ralvadex.Messenger.Core.Chat;

/// <summary>
/// Лента канала: корневые посты и ответы-цепочки без корневых постов.
/// На втором экране — «Пост» и «Комментарии».
/// </summary>
public static class ChannelWallFeed
{
    /// <summary>Пост канала удалён — в ленте не показываем.</summary>
    public static bool IsDeletedWallPost(ChatMessageDto m, ChatDto chat)
    {
        if (chat.IsChannel != true) return false;
        if (string.IsNullOrWhiteSpace(m.DeletedAt) && m.IsDeletedForEveryone != true) return false;
        // A deleted message only counts as a hidden wall post when it has no positive reply
        // target, meaning it is a root post.
        return (m.ReplyToMessageId ?? 0) <= 0;
    }

    public static bool IsDeleted(ChatMessageDto m) =>
        !string.IsNullOrWhiteSpace(m.DeletedAt) || m.IsDeletedForEveryone == true;

    /// <param name="threadPostId">null — корни ленты; иначе рекурсивные ответы на пост.</param>
    public static IReadOnlyList<ChatMessageDto> ForScreen(
        IReadOnlyList<ChatMessageDto> messages,
        ChatDto chat,
        long? threadPostId)
    {
        if (chat.IsChannel != true) return messages;

        if (threadPostId is null or <= 0)
        {
            return messages
                .Where(m => (m.ReplyToMessageId ?? 0) <= 0 && !IsDeletedWallPost(m, chat))
                .ToList();
        }

        var postId = threadPostId.Value;
        var ids = new HashSet<long> { postId };
        var added = true;
        // Repeats full passes until a pass adds nothing, because a reply can appear in the list
        // before its parent. Example: post 10, with 12 replying to 11 and 11 replying to 10,
        // listed as 12, 11: the first pass adds 11, the second adds 12, and the third adds nothing
        // and stops.
        while (added)
        {
            added = false;
            foreach (var m in messages)
            {
                // Deleted replies never enter the set, so their own replies are not reached
                // through them.
                if (m.Id <= 0 || IsDeleted(m)) continue;
                var parent = m.ReplyToMessageId ?? 0;
                if (parent > 0 && ids.Contains(parent) && ids.Add(m.Id))
                    added = true;
            }
        }

        ids.Remove(postId);
        return messages
            .Where(m =>
            {
                if (ids.Contains(m.Id)) return true;
                // Negative ids are never in the set, so they are kept only when their parent is
                // the post or an already collected reply.
                if (m.Id < 0)
                {
                    var parent = m.ReplyToMessageId ?? 0;
                    return parent == postId || ids.Contains(parent);
                }

                return false;
            })
            .ToList();
    }

    /// <summary>
    /// Counts only positive ids, so negative-id entries shown in the thread are not counted.
    /// </summary>
    public static int CommentCount(IReadOnlyList<ChatMessageDto> messages, ChatDto chat, long postId) =>
        ForScreen(messages, chat, postId).Count(m => m.Id > 0);
}
