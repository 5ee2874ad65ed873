/*
 * Reconciles lists of chat messages that may hold the same message more than once, such as a
 * server copy and its local optimistic copy, into one sorted feed with one row per message. Rows
 * are matched by a key built from ClientMessageId or, failing that, from Id. PreferRicher settles
 * each clash: it picks a winner, then MergeContent, PreferReceipts and the poll and checklist
 * mergers fill the winner's gaps from the loser. Those mergers write into the winning row and its
 * poll objects in place, so rows passed in may come back changed. Every public list result is
 * passed through SortFeed. The poll helpers also stamp a user's vote optimistically and fold late
 * poll cards into a row without losing counts already shown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ralvadex.Messenger.Core.Models;

namespace Ralvadex.Messenger.Core.Chat;

public static class ChatMessageMerge
{
    /// <summary>API + живой SignalR: одна строка по clientMessageId, без дублей для отправителя.</summary>
    public static IReadOnlyList<ChatMessageDto> MergeMessages(
        IEnumerable<ChatMessageDto> existing,
        IEnumerable<ChatMessageDto> incoming)
    {
        // Ordinal keys. A later row in existing with the same key simply replaces an earlier one
        // without merging. Incoming rows are instead merged against whatever is already stored
        // under their key.
        var byKey = new Dictionary<string, ChatMessageDto>(StringComparer.Ordinal);
        foreach (var m in existing)
            byKey[KeyOf(m)] = m;
        foreach (var msg in incoming)
        {
            var key = KeyOf(msg);
            // GetValueOrDefault gives null for a new key, and PreferRicher then returns the
            // incoming row unchanged. For a known key the winning object is filled in place and
            // stored back.
            byKey[key] = PreferRicher(byKey.GetValueOrDefault(key), msg);
        }

        // Dictionary order carries no meaning, so the values are sorted before returning.
        return SortFeed(byKey.Values.ToList());
    }

    /// <summary>Подложка списка = API + кеш + SignalR; не затирает оптимистичные и не ломает вложения.</summary>
    public static IReadOnlyList<ChatMessageDto> OverlayLive(
        IEnumerable<ChatMessageDto> mergedFromApi,
        IEnumerable<ChatMessageDto> live)
    {
        // Merging by key comes first, then optimistic sends without a server copy are kept, and
        // only then are rows with the same positive Id collapsed. A server row seen once with and
        // once without ClientMessageId has two different keys, so only the last step turns it into
        // one row.
        return CollapseByPositiveId(PreservePendingOutgoing(MergeMessages(mergedFromApi, live)));
    }

    /// <summary>
    /// Одна строка на серверный Id (убирает дубли одного сообщения).
    /// </summary>
    private static List<ChatMessageDto> CollapseByPositiveId(IReadOnlyList<ChatMessageDto> list)
    {
        // Rows with Id ≤ 0 have no server identity and pass through untouched; only positive Ids
        // are grouped.
        var withoutServerId = list.Where(m => m.Id <= 0).ToList();
        var withServerId = list
            .Where(m => m.Id > 0)
            .GroupBy(m => m.Id)
            .Select(g =>
            {
                // Folds each group with PreferRicher from null: the first row is taken as is and
                // each later row is merged into the current best. For three copies of Id 42 this
                // is PreferRicher(PreferRicher(r1, r2), r3). Every group has at least one row, so
                // best is non-null.
                ChatMessageDto? best = null;
                foreach (var m in g)
                    best = PreferRicher(best, m);
                return best!;
            })
            .ToList();
        return SortFeed(withServerId.Concat(withoutServerId).ToList());
    }

    /// <summary>
    /// Оптимистичные исходящие («отправляется») сохраняются, пока в ленте
    /// нет их серверной копии с тем же clientMessageId.
    /// </summary>
    public static IReadOnlyList<ChatMessageDto> PreservePendingOutgoing(
        IEnumerable<ChatMessageDto> messages)
    {
        // Materialised once because the sequence is walked several times below.
        var list = messages.ToList();
        var pending = list.Where(IsPendingOutgoing).ToList();
        // When no row is both negative-Id and "sending", the list is only sorted, not
        // deduplicated.
        if (pending.Count == 0) return SortFeed(list);

        var withoutStalePending = list.Where(m => !IsPendingOutgoing(m) ||
            pending.Any(p => ReferenceEquals(p, m) || SameClientId(p, m))).ToList();
        // Dedup keeps one row per key, chosen by Priority, and discards the others whole.
        var merged = Dedup(withoutStalePending);

        foreach (var p in pending)
        {
            // A pending row is not brought back when a server row (positive Id) with the same
            // ClientMessageId is already present.
            if (merged.Any(m => SameClientId(m, p) && m.Id > 0)) continue;
            // Otherwise it is added back only when no surviving row has its key, so Dedup's pick
            // for that key is not overridden.
            if (merged.All(m => KeyOf(m) != KeyOf(p))) merged.Add(p);
        }

        // Drops pending rows whose ClientMessageId also belongs to a server row, then sorts.
        return SortFeed(CollapsePendingAgainstServer(merged));
    }

    public static ChatMessageDto CreatePendingOutgoing(
        long chatId, long? senderUin, string text, string? clientMessageId = null)
    {
        // Local Ids are negative so they never look like server Ids, which are positive. The value
        // comes from the first 8 bytes of a new GUID, which makes clashes between optimistic rows
        // unlikely.
        var localId = -Math.Abs(BitConverter.ToInt64(Guid.NewGuid().ToByteArray(), 0));
        // Zero is not below zero, so IsPendingOutgoing would reject the row and
        // CompareChronological would treat it as a server row. It is therefore forced to -1.
        if (localId == 0) localId = -1;

        return new ChatMessageDto
        {
            Id = localId,
            ChatId = chatId,
            SenderUin = senderUin,
            ClientMessageId = clientMessageId ?? Guid.NewGuid().ToString("N"),
            PlainText = text,
            MessageType = "text",
            LocalStatus = "sending",
            CreatedAt = DateTimeOffset.UtcNow.ToString("O"),
        };
    }

    public static IReadOnlyList<ChatMessageDto> ApplyOutgoingSuccess(
        IEnumerable<ChatMessageDto> current,
        string? clientMessageId,
        ChatMessageDto serverMessage)
    {
        var list = current.ToList();
        for (var i = 0; i < list.Count; i++)
        {
            // Ordinal comparison; only the first row with this ClientMessageId is replaced.
            if (!string.Equals(list[i].ClientMessageId, clientMessageId, StringComparison.Ordinal)) continue;

            // The server row inherits the client id when it has none, so it keeps the key of the
            // optimistic row it replaces. It is marked "server_delivered", a status PreferReceipts
            // carries into later merges. serverMessage itself is modified.
            serverMessage.ClientMessageId ??= clientMessageId;
            serverMessage.LocalStatus = "server_delivered";
            list[i] = serverMessage;
            return SortFeed(Dedup(list));
        }

        // With no matching row, the server row is appended with its own status. Dedup then settles
        // it against any row that has the same key.
        list.Add(serverMessage);
        return SortFeed(Dedup(list));
    }

    /// <summary>Clave estable por fila: clientMessageId si existe, si no el Id.</summary>
    public static string LazyItemKey(ChatMessageDto m)
    {
        // Same key format as KeyOf. A blank or whitespace ClientMessageId falls back to the Id: Id
        // -17 gives "i:-17", and client id "ab12" gives "c:ab12".
        if (string.IsNullOrWhiteSpace(m.ClientMessageId))
            return $"i:{m.Id}";
        return $"c:{m.ClientMessageId}";
    }

    private static List<ChatMessageDto> CollapsePendingAgainstServer(List<ChatMessageDto> list)
    {
        // Maps client id to the first server row. GroupBy before ToDictionary avoids a
        // duplicate-key exception when several server rows share a client id.
        var serverByClient = list
            .Where(m => m.Id > 0 && !string.IsNullOrWhiteSpace(m.ClientMessageId))
            .GroupBy(m => m.ClientMessageId!, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);

        return list.Where(m =>
        {
            // Only pending rows that have a non-blank client id can be removed here.
            if (!IsPendingOutgoing(m)) return true;
            if (string.IsNullOrWhiteSpace(m.ClientMessageId)) return true;
            return !serverByClient.ContainsKey(m.ClientMessageId);
        }).ToList();
    }

    /// <summary>
    /// OrderBy is stable, so rows that compare equal keep their input order.
    /// </summary>
    private static List<ChatMessageDto> SortFeed(List<ChatMessageDto> list) =>
        list.OrderBy(m => m, ChronologicalComparer.Instance).ToList();

    private sealed class ChronologicalComparer : IComparer<ChatMessageDto>
    {
        public static readonly ChronologicalComparer Instance = new();

        public int Compare(ChatMessageDto? x, ChatMessageDto? y)
        {
            // Null rows sort before any real row.
            if (ReferenceEquals(x, y)) return 0;
            if (x is null) return -1;
            if (y is null) return 1;
            return CompareChronological(x, y);
        }
    }

    public static int CompareChronological(ChatMessageDto a, ChatMessageDto b)
    {
        // Time decides first. For equal times a server row comes before a local one, and otherwise
        // the smaller Id comes first.
        var byTime = CompareCreatedAt(a.CreatedAt, b.CreatedAt);
        if (byTime != 0) return byTime;

        // At the same timestamp, server Id 10 sorts before local Id -5. Two local rows order by
        // Id, so -9 comes before -3.
        var aLocal = a.Id < 0;
        var bLocal = b.Id < 0;
        if (aLocal && !bLocal) return 1;
        if (!aLocal && bLocal) return -1;
        return a.Id.CompareTo(b.Id);
    }

    /// <summary>
    /// Сравнение ISO CreatedAt: универсально по эпохе (UTC / смещение), затем лексикографически для строк 19+ символов.
    /// </summary>
    public static int CompareCreatedAt(string? a, string? b)
    {
        var ea = EpochMillis(a);
        var eb = EpochMillis(b);
        // The instant decides only when both strings parse and the instants differ. A time of
        // 10:00 at +03:00 and 07:00 in UTC are the same instant, so that pair falls through to the
        // string comparison. DateTimeOffset.TryParse uses the current culture and reads a string
        // without an offset in the local offset.
        if (ea is { } va && eb is { } vb && va != vb) return va.CompareTo(vb);

        // The lexical step puts null or blank values first, and compares two ISO-like strings
        // ordinally.
        if (CompareCreatedAtLexical(a, b) is { } lexical)
            return lexical;

        // Last resort for short strings or strings without the 'T' separator: an ordinal
        // comparison of the trimmed text.
        return string.Compare(a?.Trim() ?? "", b?.Trim() ?? "", StringComparison.Ordinal);
    }

    private static long? EpochMillis(string? createdAt)
    {
        if (string.IsNullOrWhiteSpace(createdAt)) return null;
        // An unparseable value yields null, so no epoch decision is made for the pair.
        if (!DateTimeOffset.TryParse(createdAt, out var dto)) return null;
        return dto.ToUnixTimeMilliseconds();
    }

    private static int? CompareCreatedAtLexical(string? a, string? b)
    {
        var sa = a?.Trim() ?? "";
        var sb = b?.Trim() ?? "";
        if (sa.Length == 0 && sb.Length == 0) return 0;
        if (sa.Length == 0) return -1;
        if (sb.Length == 0) return 1;
        // Treated as ISO when the string is at least the length of "yyyy-MM-ddTHH:mm:ss" and has
        // 'T' at index 10. Ordinal order then follows time order when both strings share format
        // and offset.
        if (sa.Length >= 19 && sb.Length >= 19 && sa[10] == 'T' && sb[10] == 'T')
            return string.CompareOrdinal(sa, sb);
        return null;
    }

    private static List<ChatMessageDto> Dedup(IEnumerable<ChatMessageDto> list)
    {
        // Unlike PreferRicher, no fields are merged here; losing rows are dropped.
        // OrderByDescending is stable, so on equal Priority the row that came first is kept.
        return list
            .GroupBy(KeyOf)
            .Select(g => g.OrderByDescending(Priority).First())
            .ToList();
    }

    /// <summary>
    /// Either a deletion time or the for-everyone flag marks a row as deleted.
    /// </summary>
    private static bool IsDeleted(ChatMessageDto m) =>
        !string.IsNullOrWhiteSpace(m.DeletedAt) || m.IsDeletedForEveryone == true;

    private static ChatMessageDto AsDeleted(ChatMessageDto primary, ChatMessageDto? other)
    {
        // The deletion time comes from primary, else from other, else the current UTC time.
        var deletedAt = !string.IsNullOrWhiteSpace(primary.DeletedAt)
            ? primary.DeletedAt
            : other?.DeletedAt;
        // The tombstone is a new object holding only identity, sender, type, time, reply and
        // receipt fields. Text, attachments, reactions, polls and checklist are not carried over,
        // and IsDeletedForEveryone is always true. PostedAsChannel is true if either row has it
        // true.
        return new ChatMessageDto
        {
            Id = primary.Id > 0 ? primary.Id : other?.Id ?? primary.Id,
            ChatId = primary.ChatId ?? other?.ChatId,
            ClientMessageId = primary.ClientMessageId ?? other?.ClientMessageId,
            SenderUin = primary.SenderUin ?? other?.SenderUin,
            SenderDisplayName = primary.SenderDisplayName ?? other?.SenderDisplayName,
            SenderAvatarUrl = primary.SenderAvatarUrl ?? other?.SenderAvatarUrl,
            PostedAsChannel = (primary.PostedAsChannel == true || other?.PostedAsChannel == true)
                ? true : primary.PostedAsChannel ?? other?.PostedAsChannel,
            MessageType = primary.MessageType ?? other?.MessageType,
            CreatedAt = primary.CreatedAt ?? other?.CreatedAt,
            DeliveredAt = primary.DeliveredAt ?? other?.DeliveredAt,
            ReadAt = primary.ReadAt ?? other?.ReadAt,
            ReplyToMessageId = primary.ReplyToMessageId ?? other?.ReplyToMessageId,
            DeletedAt = string.IsNullOrWhiteSpace(deletedAt)
                ? DateTimeOffset.UtcNow.ToString("O")
                : deletedAt,
            IsDeletedForEveryone = true,
        };
    }

    /// <summary>
    /// Optimistic row (negative Id) vs server echo (positive Id) of the
    /// same message: the server row wins. Otherwise the richer content wins.
    /// </summary>
    private static ChatMessageDto PreferRicher(ChatMessageDto? a, ChatMessageDto b)
    {
        // First sighting of a key: b is returned as is.
        if (a is null) return b;

        // Deletion beats any content. If b is deleted it is the primary source, otherwise a is;
        // when both are deleted, b is primary.
        if (IsDeleted(a) || IsDeleted(b))
            return AsDeleted(IsDeleted(b) ? b : a, IsDeleted(b) ? a : b);

        // The server copy wins against the optimistic copy whatever their scores; the optimistic
        // row only fills gaps.
        if (a.Id < 0 && b.Id > 0) return MergeContent(winner: b, donor: a);
        if (b.Id < 0 && a.Id > 0) return MergeContent(winner: a, donor: b);

        // Both Ids have the same sign here, so content size decides. For example, text "hello" on
        // a server row scores 47, and the same row marked list_preview scores 12.
        var scoreA = ContentScore(a);
        var scoreB = ContentScore(b);
        if (scoreB > scoreA) return MergeContent(winner: b, donor: a);
        if (scoreA > scoreB) return MergeContent(winner: a, donor: b);

        // Equal content: the row with the larger Id wins.
        if (b.Id < a.Id) return MergeContent(winner: a, donor: b);
        // Equal Ids also land here, so b, the incoming row in MergeMessages, wins the tie.
        return MergeContent(winner: b, donor: a);
    }

    /// <summary>
    /// winner "wins"; донор заполняет пробелы. Для list_preview время берём у донора: время превью — не время создания строки.
    /// </summary>
    private static ChatMessageDto MergeContent(ChatMessageDto donor, ChatMessageDto winner)
    {
        // Changes winner in place and returns it. Each text field is copied only where the
        // winner's value is blank and the donor's is not.
        if (string.IsNullOrWhiteSpace(winner.PlainText) && !string.IsNullOrWhiteSpace(donor.PlainText))
            winner.PlainText = donor.PlainText;
        if (string.IsNullOrWhiteSpace(winner.ImageCaption) && !string.IsNullOrWhiteSpace(donor.ImageCaption))
            winner.ImageCaption = donor.ImageCaption;
        if (string.IsNullOrWhiteSpace(winner.MessageType) && !string.IsNullOrWhiteSpace(donor.MessageType))
            winner.MessageType = donor.MessageType;
        // A list_preview winner always takes the donor's CreatedAt when the donor has one, even
        // over its own value.
        if (IsListPreview(winner) && !string.IsNullOrWhiteSpace(donor.CreatedAt))
            winner.CreatedAt = donor.CreatedAt;
        else if (string.IsNullOrWhiteSpace(winner.CreatedAt) && !string.IsNullOrWhiteSpace(donor.CreatedAt))
            winner.CreatedAt = donor.CreatedAt;
        if (winner.SenderUin is null && donor.SenderUin is not null) winner.SenderUin = donor.SenderUin;
        // Name and avatar are borrowed only when both rows have the same SenderUin, after the
        // winner has taken the donor's uin if it had none. Rows from different senders never share
        // profiles this way.
        if (winner.SenderUin is not null && winner.SenderUin == donor.SenderUin)
        {
            if (string.IsNullOrWhiteSpace(winner.SenderDisplayName) && !string.IsNullOrWhiteSpace(donor.SenderDisplayName))
                winner.SenderDisplayName = donor.SenderDisplayName;
            if (string.IsNullOrWhiteSpace(winner.SenderAvatarUrl) && !string.IsNullOrWhiteSpace(donor.SenderAvatarUrl))
                winner.SenderAvatarUrl = donor.SenderAvatarUrl;
        }
        if (string.IsNullOrWhiteSpace(winner.ClientMessageId) && !string.IsNullOrWhiteSpace(donor.ClientMessageId))
            winner.ClientMessageId = donor.ClientMessageId;
        // Collections are taken by reference from the donor, not copied.
        if ((winner.Attachments is null || winner.Attachments.Count == 0) && donor.Attachments is { Count: > 0 })
            winner.Attachments = donor.Attachments;
        if ((winner.ImageAlbumUris is null || winner.ImageAlbumUris.Count == 0) && donor.ImageAlbumUris is { Count: > 0 })
            winner.ImageAlbumUris = donor.ImageAlbumUris;
        if (winner.ImageAlbumSlotCount is null or <= 0 && donor.ImageAlbumSlotCount is > 0)
            winner.ImageAlbumSlotCount = donor.ImageAlbumSlotCount;
        if ((winner.Reactions is null || winner.Reactions.Count == 0) && donor.Reactions is { Count: > 0 })
            winner.Reactions = donor.Reactions;
        MergePollFields(donor, winner);
        MergeChecklistFields(donor, winner);
        if (winner.ChannelPost is null && donor.ChannelPost is not null)
            winner.ChannelPost = donor.ChannelPost;
        // MediaReactions follows its own rule: the donor's list replaces the winner's whenever it
        // is at least as long. With 2 on each side, the donor's list is used.
        if ((winner.MediaReactions is null || winner.MediaReactions.Count == 0) && donor.MediaReactions is { Count: > 0 })
            winner.MediaReactions = donor.MediaReactions;
        else if (donor.MediaReactions is { Count: > 0 } && donor.MediaReactions.Count >= (winner.MediaReactions?.Count ?? 0))
            winner.MediaReactions = donor.MediaReactions;
        if (string.IsNullOrWhiteSpace(winner.EditedAt) && !string.IsNullOrWhiteSpace(donor.EditedAt))
            winner.EditedAt = donor.EditedAt;
        // Статус list_preview уступает статусу серверной строки донора; у строки с отправителем он снимается.
        if (string.Equals(winner.LocalStatus, "list_preview", StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(donor.LocalStatus, "list_preview", StringComparison.OrdinalIgnoreCase) &&
            donor.Id > 0)
            winner.LocalStatus = donor.LocalStatus;
        else if (string.Equals(winner.LocalStatus, "list_preview", StringComparison.OrdinalIgnoreCase) &&
                 winner.Id > 0 &&
                 !string.IsNullOrWhiteSpace(winner.SenderDisplayName))
            winner.LocalStatus = null;
        // Receipts are merged last so delivery, read and "server_delivered" survive whichever row
        // won.
        return PreferReceipts(donor, winner);
    }

    private static int ContentScore(ChatMessageDto m)
    {
        var score = 0;
        // Text adds 40 plus its trimmed length capped at 80, so a 300-character text adds 120. Two
        // attachments add 60, and a positive Id adds 2.
        if (!string.IsNullOrWhiteSpace(m.PlainText))
            score += 40 + Math.Min(m.PlainText.Trim().Length, 80);
        if (!string.IsNullOrWhiteSpace(m.ImageCaption))
            score += 20;
        if (m.Attachments is { Count: > 0 })
            score += 50 + m.Attachments.Count * 5;
        if (m.ImageAlbumUris is { Count: > 0 })
            score += 40 + m.ImageAlbumUris.Count * 5;
        if (m.ImageAlbumSlotCount is > 0)
            score += 15;
        if (!string.IsNullOrWhiteSpace(m.SenderDisplayName))
            score += 5;
        if (!string.IsNullOrWhiteSpace(m.SenderAvatarUrl))
            score += 5;
        if (m.Reactions is { Count: > 0 })
            score += 10 + m.Reactions.Count;
        if (m.MediaReactions is { Count: > 0 })
            score += 8 + m.MediaReactions.Count;
        if (!string.IsNullOrWhiteSpace(m.EditedAt))
            score += 5;
        if (m.Id > 0)
            score += 2;
        if (string.Equals(m.LocalStatus, "list_preview", StringComparison.OrdinalIgnoreCase))
            score -= 35; // Строка из списка чатов — не доказательство, что сообщение есть в истории; не предпочитаем её
        return score;
    }

    private static ChatMessageDto PreferReceipts(ChatMessageDto older, ChatMessageDto newer)
    {
        // Не терять отметки доставки/прочтения и статус server_delivered.
        if (string.IsNullOrWhiteSpace(newer.DeliveredAt) && !string.IsNullOrWhiteSpace(older.DeliveredAt))
            newer.DeliveredAt = older.DeliveredAt;
        if (string.IsNullOrWhiteSpace(newer.ReadAt) && !string.IsNullOrWhiteSpace(older.ReadAt))
            newer.ReadAt = older.ReadAt;
        // Only "server_delivered" is carried over, and only into a row with no status; "sending"
        // never is.
        if (string.IsNullOrWhiteSpace(newer.LocalStatus) && !string.IsNullOrWhiteSpace(older.LocalStatus) &&
            older.LocalStatus == "server_delivered")
            newer.LocalStatus = older.LocalStatus;
        return newer;
    }

    private static bool IsPendingOutgoing(ChatMessageDto m) =>
        m.Id < 0 && string.Equals(m.LocalStatus, "sending", StringComparison.OrdinalIgnoreCase);

    private static bool IsListPreview(ChatMessageDto m) =>
        string.Equals(m.LocalStatus, "list_preview", StringComparison.OrdinalIgnoreCase);

    private static bool SameClientId(ChatMessageDto a, ChatMessageDto b) =>
        !string.IsNullOrWhiteSpace(a.ClientMessageId) &&
        string.Equals(a.ClientMessageId, b.ClientMessageId, StringComparison.Ordinal);

    /// <summary>
    /// The "c:" and "i:" prefixes keep client id "5" distinct from Id 5.
    /// </summary>
    private static string KeyOf(ChatMessageDto m)
    {
        // Одна строка на clientMessageId; без него — ключ по Id.
        if (string.IsNullOrWhiteSpace(m.ClientMessageId))
            return $"i:{m.Id}";
        return $"c:{m.ClientMessageId}";
    }

    private static int Priority(ChatMessageDto m)
    {
        var p = 0;
        // A positive Id outweighs everything else: a server row scores at least 100, a local row
        // at most 15.
        if (m.Id > 0) p += 100;
        if (m.Reactions is { Count: > 0 }) p += 10;
        if (!string.IsNullOrEmpty(m.EditedAt)) p += 5;
        return p;
    }

    /// <summary>
    /// Опрос: отметить выбранные варианты сразу, не дожидаясь ответа API —
    /// голоса и Всего обновляются оптимистично.
    /// </summary>
    public static bool StampPollVote(ChatMessageDto row, IReadOnlyList<long> optionIds)
    {
        // Keeps positive Ids only, without duplicates and in input order. [3, 0, 3, 5] becomes [3,
        // 5].
        var ids = new List<long>();
        foreach (var id in optionIds)
        {
            if (id > 0 && !ids.Contains(id)) ids.Add(id);
        }

        if (ids.Count == 0)
            return false;

        // Poll objects of the row are changed in place.
        var series = PollSeries(row);
        if (series.Count == 0)
            return false;

        var changed = false;
        foreach (var poll in series)
        {
            var optionIdsInPoll = new HashSet<long>();
            if (poll.Options is not null)
            {
                foreach (var o in poll.Options)
                {
                    if (o.Id is > 0)
                        optionIdsInPoll.Add(o.Id.Value);
                }
            }

            // A poll is affected when it contains any requested option. A lone poll without known
            // option Ids is assumed to be the target.
            var touchesItem = ids.Any(optionIdsInPoll.Contains)
                || (series.Count == 1 && optionIdsInPoll.Count == 0);
            if (!touchesItem)
                continue;

            // A poll that already holds every requested option is skipped, so stamping twice does
            // not double-count.
            if (PollHasChoice(poll, ids))
                continue;

            // The previous picks decide whether Respondents grows and which options lose a vote.
            var previous = MineOptionIds(poll);
            var hadVote = previous.Count > 0;

            // The new selection replaces the old one entirely; MyOptionId is set only for a single
            // choice.
            poll.MyOptionIds = new List<long>(ids);
            poll.MyOptionId = ids.Count == 1 ? ids[0] : null;

            // Only a first vote adds a respondent: null becomes 1, and 4 becomes 5.
            if (!hadVote)
                poll.Respondents = Math.Max(1, (poll.Respondents ?? 0) + 1);

            ShiftOptimisticVotes(poll, previous, ids);
            changed = true;
        }

        return changed;
    }

    public static bool PollHasChoice(ChatMessageDto row, IReadOnlyList<long> optionIds)
    {
        foreach (var poll in PollSeries(row))
        {
            // True when any poll in the series already holds all requested options.
            if (PollHasChoice(poll, optionIds))
                return true;
        }

        return false;
    }

    private static bool PollHasChoice(ChatPollDto poll, IReadOnlyList<long> optionIds)
    {
        var mine = new HashSet<long>();
        // MyOptionIds takes precedence; MyOptionId is read only when that list is empty.
        if (poll.MyOptionIds is { Count: > 0 })
        {
            foreach (var id in poll.MyOptionIds)
            {
                if (id > 0) mine.Add(id);
            }
        }
        else if (poll.MyOptionId is { } id)
        {
            if (id > 0) mine.Add(id);
        }

        // An empty request, or one with only non-positive Ids, returns true.
        foreach (var want in optionIds)
        {
            if (want > 0 && !mine.Contains(want))
                return false;
        }

        return true;
    }

    private static List<ChatPollDto> PollSeries(ChatMessageDto row)
    {
        // Returns the row's own list, not a copy, so changes to its items change the row.
        if (row.Polls is { Count: > 0 })
            return row.Polls;
        return row.Poll is not null ? new List<ChatPollDto> { row.Poll } : new List<ChatPollDto>();
    }

    public static bool PollCardHasCounts(ChatPollDto poll, IReadOnlyList<ChatPollDto>? polls)
    {
        if (polls is { Count: > 0 })
            return SeriesHasCounts(polls);
        return poll is not null && SeriesHasCounts(new[] { poll });
    }

    private static bool SeriesHasCounts(IReadOnlyList<ChatPollDto> series)
    {
        foreach (var item in series)
        {
            if (ItemHasCounts(item))
                return true;
        }

        return false;
    }

    private static bool ItemHasCounts(ChatPollDto item)
    {
        // A Total, or any option Votes value including zero, counts as results.
        if (item.Total is not null)
            return true;

        if (item.Options is not null)
        {
            foreach (var option in item.Options)
            {
                if (option.Votes is not null)
                    return true;
            }
        }

        return false;
    }

    /// <summary>Доподставляет опрос: Tip (list_preview), SignalR или слияние, плюс кеш.</summary>
    public static void ApplyPollCard(ChatMessageDto row, ChatPollDto? poll, List<ChatPollDto>? polls)
    {
        // Nothing to apply without a poll or a non-empty series.
        if (polls is not { Count: > 0 } && poll is null)
            return;

        List<ChatPollDto> incoming;
        // A non-empty polls list replaces the whole series, and poll is ignored.
        if (polls is { Count: > 0 })
            incoming = polls;
        else
        {
            var existingSeries = PollSeries(row);
            incoming = new List<ChatPollDto>();
            // A single poll replaces the first existing poll with the same identity, or is
            // appended. The early return guarantees poll is non-null here.
            if (existingSeries.Count == 0)
                incoming.Add(poll!);
            else
            {
                var replaced = false;
                foreach (var item in existingSeries)
                {
                    if (!replaced && SamePollIdentity(item, poll!))
                    {
                        incoming.Add(poll!);
                        replaced = true;
                    }
                    else
                        incoming.Add(item);
                }

                if (!replaced)
                    incoming.Add(poll!);
            }
        }

        // Snapshot taken before merging, because MergeOnePoll raises Respondents to the maximum of
        // the cached and incoming values.
        var hadCounts = incoming.Select(ItemHasCounts).ToArray();
        var prevRespondents = incoming.Select(item => item.Respondents).ToArray();
        // The incoming polls act as winner and the existing row as donor, so cached picks, totals
        // and votes only fill gaps.
        var merged = new ChatMessageDto
        {
            Poll = incoming[0],
            Polls = incoming,
        };
        MergePollFields(row, merged);

        // Cards that arrived with counts get their own Respondents back, while cards without
        // counts keep the maximum. With 12 cached and 10 incoming, a card with counts shows 10 and
        // one without shows 12.
        for (var i = 0; i < incoming.Count && i < hadCounts.Length; i++)
        {
            if (hadCounts[i])
                incoming[i].Respondents = prevRespondents[i];
        }

        // Existing polls that match no incoming poll end up after the incoming ones.
        row.Poll = merged.Poll;
        row.Polls = merged.Polls;
    }

    /// <summary>Чек-лист — живое состояние, новее по revision заменяет кеш.</summary>
    private static void MergeChecklistFields(ChatMessageDto donor, ChatMessageDto winner)
    {
        // A winner without a checklist takes the donor's, even when that is null.
        if (winner.Checklist is null)
        {
            winner.Checklist = donor.Checklist;
            return;
        }

        if (donor.Checklist is null)
            return;

        // A missing Revision counts as 0 and a tie keeps the winner's checklist. Donor revision 3
        // beats winner revision 2.
        if ((donor.Checklist.Revision ?? 0) > (winner.Checklist.Revision ?? 0))
            winner.Checklist = donor.Checklist;
    }

    /// <summary>Поздний tip SignalR или кеш без результатов не затирает голоса и Всего.</summary>
    private static void MergePollFields(ChatMessageDto donor, ChatMessageDto winner)
    {
        var donorSeries = PollSeries(donor);
        var winSeries = PollSeries(winner);

        // When the winner has no polls, the donor's Poll and Polls are adopted as they are.
        if (winSeries.Count == 0)
        {
            if (donorSeries.Count == 0)
                return;
            winner.Poll = donor.Poll;
            winner.Polls = donor.Polls;
            return;
        }

        if (donorSeries.Count == 0)
            return;

        var used = new bool[donorSeries.Count];
        var ordered = new List<ChatPollDto>(winSeries.Count);
        foreach (var winItem in winSeries)
        {
            var pairIndex = -1;
            for (var i = 0; i < donorSeries.Count; i++)
            {
                // used[] stops one donor poll from being paired with two winner polls.
                if (used[i] || !SamePollIdentity(donorSeries[i], winItem))
                    continue;
                pairIndex = i;
                break;
            }

            if (pairIndex >= 0)
            {
                used[pairIndex] = true;
                MergeOnePoll(donorSeries[pairIndex], winItem);
                ordered.Add(winItem);
            }
            else
                ordered.Add(winItem);
        }

        // Donor polls with no partner are appended, so no poll is lost.
        for (var i = 0; i < donorSeries.Count; i++)
        {
            if (!used[i])
                ordered.Add(donorSeries[i]);
        }

        // Polls is always set to a new list, even when the winner had only Poll, and Poll becomes
        // its first item.
        winner.Poll = ordered[0];
        winner.Polls = ordered;
    }

    private static bool SamePollIdentity(ChatPollDto a, ChatPollDto b)
    {
        var ao = OptionIds(a);
        var bo = OptionIds(b);
        // When both sides have option Ids, sharing any one is enough: {7, 8} and {8, 9} are the
        // same poll.
        if (ao.Count > 0 && bo.Count > 0)
        {
            foreach (var id in ao)
            {
                if (bo.Contains(id))
                    return true;
            }

            return false;
        }

        // Otherwise identical non-blank questions, trimmed and compared ordinally, decide.
        var qa = (a.Question ?? "").Trim();
        var qb = (b.Question ?? "").Trim();
        return qa.Length > 0 && string.Equals(qa, qb, StringComparison.Ordinal);
    }

    private static HashSet<long> OptionIds(ChatPollDto poll)
    {
        var ids = new HashSet<long>();
        if (poll.Options is null)
            return ids;

        foreach (var o in poll.Options)
        {
            if (o.Id is { } id && id > 0)
                ids.Add(id);
        }

        return ids;
    }

    private static void MergeOnePoll(ChatPollDto prev, ChatPollDto incoming)
    {
        var prevMy = MineOptionIds(prev);
        // The user's earlier picks survive an incoming card that carries none.
        if (MineOptionIds(incoming).Count == 0 && prevMy.Count > 0)
        {
            incoming.MyOptionIds = new List<long>(prevMy);
            incoming.MyOptionId = prevMy.Count == 1 ? prevMy[0] : null;
        }

        // Respondents never goes down through a merge.
        incoming.Respondents = MaxNullable(prev.Respondents, incoming.Respondents);
        if (incoming.Total is null)
            incoming.Total = prev.Total;
        if (string.IsNullOrWhiteSpace(incoming.ClosedAt) && !string.IsNullOrWhiteSpace(prev.ClosedAt))
            incoming.ClosedAt = prev.ClosedAt;
        if (string.IsNullOrWhiteSpace(incoming.ClosesAt) && !string.IsNullOrWhiteSpace(prev.ClosesAt))
            incoming.ClosesAt = prev.ClosesAt;
        if (string.IsNullOrWhiteSpace(incoming.CloseMode) && !string.IsNullOrWhiteSpace(prev.CloseMode))
            incoming.CloseMode = prev.CloseMode;
        if (string.IsNullOrWhiteSpace(incoming.Question) && !string.IsNullOrWhiteSpace(prev.Question))
            incoming.Question = prev.Question;
        incoming.CanClose ??= prev.CanClose;

        var prevOpts = prev.Options ?? new List<PollOptionDto>();
        var incOpts = incoming.Options ?? new List<PollOptionDto>();
        var allIds = new HashSet<long>();
        foreach (var o in prevOpts)
        {
            if (o.Id is { } pid && pid > 0)
                allIds.Add(pid);
        }

        foreach (var o in incOpts)
        {
            if (o.Id is { } iid && iid > 0)
                allIds.Add(iid);
        }

        // With no positive option Ids on either side, options are taken from prev only when
        // incoming has none.
        if (allIds.Count == 0)
        {
            if (incOpts.Count == 0 && prevOpts.Count > 0)
                incoming.Options = prevOpts;
            return;
        }

        // The result is ordered by ascending Id, and options without a positive Id are dropped.
        // Prev {1 (3 votes), 2} and incoming {2 (no votes), 3} give 1 from prev, 2 with prev's
        // vote count, and 3.
        var orderedIds = allIds.OrderBy(x => x).ToList();
        var merged = new List<PollOptionDto>(orderedIds.Count);
        foreach (var id in orderedIds)
        {
            var p = prevOpts.Find(o => o.Id == id);
            var n = incOpts.Find(o => o.Id == id);
            if (p is null)
            {
                merged.Add(n!);
                continue;
            }

            if (n is null)
            {
                merged.Add(p);
                continue;
            }

            // For options on both sides, the incoming option is kept and its blanks are filled
            // from prev.
            if (string.IsNullOrWhiteSpace(n.Text) && !string.IsNullOrWhiteSpace(p.Text))
                n.Text = p.Text;
            if (n.Votes is null)
                n.Votes = p.Votes;
            n.Correct ??= p.Correct;
            merged.Add(n);
        }

        incoming.Options = merged;
    }

    /// <summary>
    /// Distinct positive picks from MyOptionIds. When that list is non-empty but holds no positive
    /// Id, the result is empty and MyOptionId is not consulted.
    /// </summary>
    private static List<long> MineOptionIds(ChatPollDto poll)
    {
        var ids = new List<long>();
        if (poll.MyOptionIds is { Count: > 0 })
        {
            foreach (var id in poll.MyOptionIds)
            {
                if (id > 0 && !ids.Contains(id))
                    ids.Add(id);
            }

            return ids;
        }

        if (poll.MyOptionId is { } single && single > 0)
            ids.Add(single);

        return ids;
    }

    private static void ShiftOptimisticVotes(ChatPollDto poll, List<long> previous, List<long> next)
    {
        if (poll.Options is null)
            return;

        var prevSet = new HashSet<long>(previous);
        var nextSet = new HashSet<long>(next);
        // An unchanged selection leaves the counts alone.
        if (prevSet.SetEquals(nextSet))
            return;

        // Used to decide whether unknown counts may be set to 0: that happens only when no option
        // had a count at all.
        var anyHadVotes = false;
        foreach (var o in poll.Options)
        {
            if (o.Votes is not null)
            {
                anyHadVotes = true;
                break;
            }
        }

        foreach (var option in poll.Options)
        {
            if (option.Id is not { } id || id <= 0)
                continue;

            var add = nextSet.Contains(id) && !prevSet.Contains(id);
            var remove = prevSet.Contains(id) && !nextSet.Contains(id);
            // Options A(5) and B(2) with a vote moving from A to B become A(4) and B(3), with
            // Total 7. From all-null counts, a first vote for B gives A 0 and B 1.
            if (add)
                option.Votes = (option.Votes ?? 0) + 1;
            else if (remove && option.Votes is { } v)
                option.Votes = Math.Max(0, v - 1);
            else if (!anyHadVotes && option.Votes is null)
                option.Votes = 0;
        }

        var sum = 0;
        var allVotes = true;
        foreach (var o in poll.Options)
        {
            if (o.Votes is { } v)
                sum += v;
            else
                allVotes = false;
        }

        // Total is rewritten only when every option, including those without a positive Id, has a
        // count.
        if (allVotes)
            poll.Total = sum;
    }

    /// <summary>Превью из кеша списка без гидрированного Poll/Checklist.</summary>
    public static bool IsUnhydratedPollOrChecklistTip(ChatMessageDto msg)
    {
        // Only list-preview rows can be unhydrated.
        if (!string.Equals(msg.LocalStatus, "list_preview", StringComparison.OrdinalIgnoreCase))
            return false;
        // Any poll or checklist data means the row is already hydrated.
        if (msg.Poll is not null || msg.Polls is { Count: > 0 } || msg.Checklist is not null)
            return false;

        var type = (msg.MessageType ?? "").Trim().ToLowerInvariant();
        if (type is "poll" or "checklist")
            return true;
        // Another explicit type rules the row out; an empty type or "text" falls through to the
        // text check.
        if (type.Length > 0 && type != "text")
            return false;

        var text = (msg.PlainText ?? "").Trim();
        // Matches the fixed preview labels, either alone or followed by a colon.
        return text is "Опрос" or "Список"
            || text.StartsWith("Опрос:", StringComparison.Ordinal)
            || text.StartsWith("Список:", StringComparison.Ordinal);
    }

    private static int? MaxNullable(int? a, int? b)
    {
        // A null value on one side yields the other value.
        if (a is null) return b;
        if (b is null) return a;
        return Math.Max(a.Value, b.Value);
    }
}
