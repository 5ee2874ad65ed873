/*
 * Builds immutable display rows for a chat feed: either a date header or a message row whose
 * layout depends on the messages directly above and below it. FromSeries compares neighbours
 * through DisplayKey to decide sender grouping, avatar, sender tab and margins. It turns resolved
 * images into thumbnails that share one album list, and it formats the time, reactions and
 * delivery state. URLs go through the caller's absUrl and preferLocalMedia delegates. Bubble
 * brushes are read from the AppearanceSettings singleton at build time.
 */
using System.Windows;
using System.Windows.Media;
using Ralvadex.Messenger.App.Controls;
using Ralvadex.Messenger.App.Services;
using Ralvadex.Messenger.Core.Chat;
using Ralvadex.Messenger.Core.Models;

namespace Ralvadex.Messenger.App.ViewModels;

public sealed class MessageRowVm
{
    public ChatMessageDto Source { get; init; } = new();
    public bool IsDateHeader { get; init; }
    public string DateLabel { get; init; } = "";
    public bool IsMine { get; init; }
    public HorizontalAlignment RowAlign { get; init; }
    public Brush BubbleFill { get; init; } = Brushes.White;
    public Brush ClusterTabFill { get; init; } = Brushes.Transparent;
    public string Body { get; init; } = "";
    public string SenderLabel { get; init; } = "";
    public bool ShowClusterTab { get; init; }
    public string TimeText { get; init; } = "";
    public bool ShowDeliveryStatus { get; init; }
    public bool DeliveryIsRead { get; init; }
    public bool DeliveryIsSpinning { get; init; }
    public string AvatarUrl { get; init; }
    public string Initial { get; init; } = "?";
    public bool ShowAvatar { get; init; }
    public bool ReserveAvatar { get; init; } = true;
    public Thickness RowMargin { get; init; }
    public string ReactionsText { get; init; }
    public bool HasMedia { get; init; }
    public bool IsAlbumBlock { get; init; }
    public bool FillFeedWidth { get; init; }
    public bool ShowBody { get; init; }
    public IList<MediaThumbVm> MediaItems { get; init; } = Array.Empty<MediaThumbVm>();

    /// <summary>
    /// Date headers set ReserveAvatar to false, so they do not keep the avatar column free.
    /// </summary>
    public static MessageRowVm DateHeader(string label) => new()
    {
        IsDateHeader = true,
        DateLabel = label,
        ReserveAvatar = false,
    };

    /// <summary>
    /// prev and next must be the neighbouring messages in feed order, or null at either end,
    /// because grouping, avatar and tab placement are all derived from them.
    /// </summary>
    public static MessageRowVm FromSeries(
        ChatMessageDto m,
        ChatMessageDto? prev,
        ChatMessageDto? next,
        long? myUin,
        long? myUserId,
        ChatDto chat,
        Func<string, string> absUrl,
        Func<long?, string, string> preferLocalMedia,
        string myAvatarUrl,
        string peerAvatarUrl,
        string baseUrl)
    {
        var channelBroadcast = IsChannelBroadcast(m, chat);
        // A message counts as mine only when myUin is known and the message is not a channel
        // broadcast, and it was posted as channel, sent from myUin, or has a negative Id. With
        // myUin null, no row is mine.
        var mine = myUin is { } u && !channelBroadcast && (m.PostedAsChannel == true || m.SenderUin == u || m.Id < 0);
        var isAlbumBlock = ChatMediaResolver.ShowsAlbumBlock(m);
        var prevAlbumBlock = prev != null && ChatMediaResolver.ShowsAlbumBlock(prev);
        var nextAlbumBlock = next != null && ChatMediaResolver.ShowsAlbumBlock(next);

        var curKey = DisplayKey(m, myUin, chat);
        var prevKey = prev == null ? "" : DisplayKey(prev, myUin, chat);
        var nextKey = next == null ? "" : DisplayKey(next, myUin, chat);

        // Grouping breaks at album blocks on either side and at empty keys, so two messages with
        // unknown senders never merge into one run.
        var sameSenderAbove = !isAlbumBlock && !prevAlbumBlock && curKey.Length > 0 && curKey == prevKey;
        var sameSenderBelow = !isAlbumBlock && !nextAlbumBlock && curKey.Length > 0 && curKey == nextKey;

        var deleted = !string.IsNullOrWhiteSpace(m.DeletedAt) || m.IsDeletedForEveryone == true;

        // The avatar goes on the last message of a run, where the next key differs. With next
        // null, nextKey is "", so the last message gets an avatar only if its own key is
        // non-empty.
        var showAvatar = !channelBroadcast && !isAlbumBlock
            && curKey != nextKey;

        // The sender tab goes on the first message of a run of someone else's messages. It needs
        // either a sender uin or a channel post.
        var showTab = !channelBroadcast && !mine && !deleted && !isAlbumBlock
            && (m.SenderUin is not null || m.PostedAsChannel == true)
            && curKey != prevKey;

        var (bubble, bubbleMine, tab) = AppearanceSettings.Instance.MessageBubbleBrushes;

        var media = ChatMediaResolver.ResolveImageItems(m, baseUrl);
        var hasMedia = !deleted && media.Count > 0;
        // Feed-wide layout applies only to album blocks with at least two images. A single-image
        // album keeps normal alignment.
        var fillFeed = !deleted && isAlbumBlock && media.Count >= 2;
        var caption = deleted ? "Сообщение удалено" : ChatMediaResolver.CaptionText(m);
        // Priority: the deleted placeholder, then the caption when media is shown, then nothing
        // when the plain text is only a media id or URL, then plain text or the image caption.
        var body = deleted
            ? "Сообщение удалено"
            : hasMedia
                ? (caption ?? "")
                : ChatMediaResolver.IsBareMediaIdOrUrl(m.PlainText ?? "")
                    ? ""
                    : m.PlainText ?? m.ImageCaption ?? "";
        // With media, the body shows only when a non-blank caption exists. A deleted message
        // always shows its placeholder.
        var showBody = deleted || (!string.IsNullOrWhiteSpace(body) && (!hasMedia || !string.IsNullOrWhiteSpace(caption)));

        var linked = new List<MediaThumbVm>();
        var photoLikeCanToggle = ChatSessionViewModel.PhotoLikeCanToggle(m, myUin);
        // When this user may toggle likes, the set holds this user's liked media ids. Otherwise it
        // holds the peer's, for display only.
        var likedIds = photoLikeCanToggle
            ? ChatSessionViewModel.MyLikedMediaIds(m, myUserId, myUin)
            : ChatSessionViewModel.PeerLikedMediaIds(m, myUserId, myUin);
        for (var i = 0; i < media.Count; i++)
        {
            var it = media[i];
            var displayUrl = preferLocalMedia(it.MediaId, it.Url);
            // With a media id, the full-size URL is the media endpoint made absolute, falling back
            // to the item URL if absUrl returns null. Without an id, "/preview" is stripped from
            // the URL.
            var fullRemote = it.MediaId is { } mediaIdKey
                ? absUrl($"bff/api/media/{mediaIdKey}") ?? it.Url
                : it.Url.Replace("/preview", "", StringComparison.OrdinalIgnoreCase);
            var fullUrl = preferLocalMedia(it.MediaId, fullRemote);
            bool? likeLiked = null;
            // likeLiked stays null, meaning no like control, for missing or non-positive ids. It
            // is true when the id is in the liked set, and false only if this user can toggle.
            if (it.MediaId is { } mediaIdKeyLike && mediaIdKeyLike > 0)
            {
                if (likedIds.Contains(mediaIdKeyLike))
                    likeLiked = true;
                else if (photoLikeCanToggle)
                    likeLiked = false;
            }

            linked.Add(new MediaThumbVm
            {
                MediaId = it.MediaId,
                MessageId = m.Id > 0 ? m.Id : null,
                Url = displayUrl,
                FullUrl = fullUrl,
                Width = it.Width,
                Height = it.Height,
                Index = i,
                LikeLiked = likeLiked,
                CanToggleLike = photoLikeCanToggle && likeLiked.HasValue,
                ShowDownload = true,
            });
        }

        // Every thumbnail holds the same list, so a viewer opened from any one of them can page
        // through the whole message's album.
        foreach (var item in linked)
            item.Album = linked;

        var time = FormatTime(m.CreatedAt);
        // The spinner appears only for own messages in a pending local state.
        var showSpin = mine
            && m.LocalStatus is "sending" or "queued" or "preparing";
        var showMineDone = mine && !string.IsNullOrWhiteSpace(m.ReadAt);
        // Own video messages that are still local (negative Id) show no delivery indicator.
        var showDelivery = mine
            && !(string.Equals(m.MessageType, "video", StringComparison.OrdinalIgnoreCase) && m.Id < 0);
        var reactions = m.Reactions is { Count: > 0 }
            ? string.Join(" ", m.Reactions.Select(FormatReactionToken))
            : null;
        var avatarCandidate = mine
            ? FirstUrl(m.SenderAvatarUrl, myAvatarUrl)
            : FirstUrl(m.SenderAvatarUrl, peerAvatarUrl);
        var avatarUrl = absUrl(avatarCandidate);
        // Label fallback: the sender's display name, then the own-message label, then the private
        // chat's title for the peer, then "?".
        var label = m.SenderDisplayName ?? (mine ? "Я" : null) ?? (!mine && chat.IsPrivate && !string.IsNullOrWhiteSpace(chat.Title) ? chat.Title : null) ?? "?";

        // Margins are 6 above and below, dropped to 0 on the side that continues the same sender
        // run. The right margin is always 14.
        return new MessageRowVm
        {
            Source = m,
            IsMine = mine,
            RowAlign = fillFeed ? HorizontalAlignment.Stretch : mine ? HorizontalAlignment.Right : HorizontalAlignment.Left,
            BubbleFill = mine ? bubbleMine : bubble,
            ClusterTabFill = tab,
            Body = body,
            ShowBody = showBody,
            SenderLabel = label,
            ShowClusterTab = showTab,
            TimeText = time,
            ShowDeliveryStatus = showDelivery,
            DeliveryIsRead = showMineDone,
            DeliveryIsSpinning = showSpin,
            AvatarUrl = avatarUrl,
            Initial = InitialOf(label),
            ShowAvatar = showAvatar,
            ReserveAvatar = !channelBroadcast && !fillFeed,
            RowMargin = new Thickness(0, sameSenderAbove ? 0 : 6, 14, sameSenderBelow ? 0 : 6),
            ReactionsText = reactions,
            HasMedia = hasMedia,
            IsAlbumBlock = fillFeed,
            FillFeedWidth = !fillFeed,
            MediaItems = linked,
        };
    }

    /// <summary>
    /// Returns the key used to group consecutive messages. Each channel broadcast gets a
    /// per-message key, by client message id or else Id, so broadcasts never group. Other channel
    /// posts share one key. Otherwise the sender uin is used, or myUin for local messages with
    /// negative Id, else "".
    /// </summary>
    private static string DisplayKey(ChatMessageDto m, long? myUin, ChatDto chat)
    {
        if (IsChannelBroadcast(m, chat))
        {
            var cm = m.ClientMessageId?.Trim();
            if (string.IsNullOrEmpty(cm))
                return "__ch_pub_id_" + m.Id;
            return "__ch_pub_cm_" + cm;
        }
        if (m.PostedAsChannel == true)
            return "__ch__";
        if (m.SenderUin is { } u)
            return u.ToString(System.Globalization.CultureInfo.InvariantCulture);
        if (m.Id < 0 && myUin is { } mine)
            return mine.ToString(System.Globalization.CultureInfo.InvariantCulture);
        return "";
    }

    /// <summary>
    /// Examples: SmileName "fire" with Count 3 gives ":fire:3". A null name gives ":like:". "::"
    /// trims to empty and also becomes ":like:". A name starting with a symbol other than ':', '-'
    /// or '_', such as "+1", is kept as is with the count appended. The count shows only when above
    /// 1.
    /// </summary>
    private static string FormatReactionToken(MessageReactionDto r)
    {
        var name = (r.SmileName ?? "like").Trim();
        var count = r.Count is > 1 ? r.Count.ToString() : "";
        if (name.Length > 0 && name[0] is not (':' or '-' or '_') && !char.IsLetterOrDigit(name[0]))
            return name + count;
        var trimmed = name.Trim(':');
        if (string.IsNullOrEmpty(trimmed))
            trimmed = "like";
        return ":" + trimmed + ":" + count;
    }

    private static bool IsChannelBroadcast(ChatMessageDto m, ChatDto chat) =>
        chat.IsChannel == true && m.PostedAsChannel == true;

    /// <summary>
    /// Returns the first argument that is non-blank after trimming, or null when none is.
    /// </summary>
    private static string? FirstUrl(params string?[] urls)
    {
        foreach (var u in urls)
        {
            var t = u?.Trim();
            if (!string.IsNullOrEmpty(t))
                return t;
        }
        return null;
    }

    /// <summary>
    /// Converts an ISO timestamp to local "HH:mm". Blank or unparsable input gives "".
    /// </summary>
    private static string FormatTime(string? iso)
    {
        if (string.IsNullOrWhiteSpace(iso))
            return "";
        return DateTimeOffset.TryParse(iso, out var dt) ? dt.ToLocalTime().ToString("HH:mm") : "";
    }

    /// <summary>
    /// Uses the first character upper-cased, or "?" when the name is blank.
    /// </summary>
    private static string InitialOf(string name)
    {
        var t = (name ?? "").Trim();
        return t.Length == 0 ? "?" : t[..1].ToUpperInvariant();
    }
}
