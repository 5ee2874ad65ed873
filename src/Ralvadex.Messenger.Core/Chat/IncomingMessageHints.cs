/*
 * Keeps, per chat, a bounded set of unconfirmed incoming message ids, each with preview, type and
 * the time it was noted. Callers Note ids as they arrive, read them with PendingIds or LatestId,
 * and drop them with ConfirmPresent or ClearChat. All access goes through one lock.
 */
namespace Ralvadex.Messenger.Core.Chat;

/// <summary>
/// Не подтверждённые id входящих сообщений по чатам: хранятся, пока не будут подтверждены
/// или пока чат не будет очищен.
/// </summary>
public sealed class IncomingMessageHints
{
    private readonly object _gate = new();
    private readonly Dictionary<long, Dictionary<long, Hint>> _byChat = new();

    public readonly record struct Hint(
        long MessageId,
        string? Preview,
        string? MessageType,
        DateTimeOffset NotedAt);

    private const int Cap = 40;

    public void Note(long chatId, long messageId, string? preview = null, string? messageType = null)
    {
        // Non-positive ids are ignored. Noting an id again replaces its hint and refreshes its
        // time. Past 40 hints, the earliest noted are evicted first.
        if (chatId <= 0 || messageId <= 0)
            return;
        lock (_gate)
        {
            if (!_byChat.TryGetValue(chatId, out var map))
            {
                map = new Dictionary<long, Hint>();
                _byChat[chatId] = map;
            }

            map[messageId] = new Hint(messageId, preview, messageType, DateTimeOffset.UtcNow);
            while (map.Count > Cap)
            {
                var oldest = map.Values.OrderBy(h => h.NotedAt).First().MessageId;
                map.Remove(oldest);
            }
        }
    }

    public IReadOnlyList<long> PendingIds(long chatId)
    {
        lock (_gate)
        {
            if (!_byChat.TryGetValue(chatId, out var map) || map.Count == 0)
                return Array.Empty<long>();
            // Returns a sorted copy that stays usable after the lock is released.
            return map.Keys.OrderBy(id => id).ToList();
        }
    }

    public long? LatestId(long chatId)
    {
        lock (_gate)
        {
            if (!_byChat.TryGetValue(chatId, out var map) || map.Count == 0)
                return null;
            // The highest id, not the most recently noted one.
            return map.Keys.Max();
        }
    }

    public void ConfirmPresent(long chatId, IEnumerable<long> confirmedIds)
    {
        lock (_gate)
        {
            if (!_byChat.TryGetValue(chatId, out var map))
                return;
            foreach (var id in confirmedIds)
                map.Remove(id);
            // An emptied chat entry is dropped, so the outer map holds no empty chats.
            if (map.Count == 0)
                _byChat.Remove(chatId);
        }
    }

    public void ClearChat(long chatId)
    {
        lock (_gate)
            _byChat.Remove(chatId);
    }
}
