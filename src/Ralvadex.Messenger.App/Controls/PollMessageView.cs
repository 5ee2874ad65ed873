/*
 * Renders a message row's post segments as WPF children of this panel: an optional icon/title
 * header, then audio, video, stream plates, poll cards, images, link cards and text, rebuilt
 * whenever the DataContext changes. Each rebuild first computes a structure key. If the key
 * matches the last one and cards already exist, UpdateShownPolls repaints the existing poll cards
 * through their ShownPoll/ShownOption records instead of recreating them. Poll cards send votes
 * and closes to the view model of the enclosing ChatSessionView, found by walking up the visual
 * tree. ArmDueTimer keeps one DispatcherTimer that reruns Rebuild when the nearest scheduled close
 * passes, so the cards switch to their closed look.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Ralvadex.Messenger.App.Services;
using Ralvadex.Messenger.Core.Chat;
using Ralvadex.Messenger.Core.Models;
using Ralvadex.Messenger.App.ViewModels;
using Ralvadex.Messenger.Core.Channel;

namespace Ralvadex.Messenger.App.Controls;

// WPF-отрисовка опроса / сообщения канала.
public sealed class PollMessageView : StackPanel
{
    /// <summary>
    /// Rebuild is wired only to DataContextChanged here. Beyond that it runs only from the due
    /// timer and from the poll-count fallback in UpdateShownPolls.
    /// </summary>
    public PollMessageView()
    {
        DataContextChanged += (_, _) => Rebuild();
    }

    /// <summary>
    /// Chooses between clearing, the cheap repaint path and a full rebuild. A full rebuild
    /// recreates every child, refills _shownPolls in segment order and stores the new key only
    /// after the timer is armed.
    /// </summary>
    private void Rebuild()
    {
        // With no row or no segments, everything is dropped, including the key. The next real row
        // therefore always takes the full path.
        if (DataContext is not MessageRowVm row || row.Segments.Count == 0)
        {
            Children.Clear();
            _shownPolls.Clear();
            _structureKey = null;
            return;
        }

        var structureKey = PollStructureKey(row);
        // The repaint path needs both a matching key and cards already on screen. A matching key
        // over an emptied panel still rebuilds.
        if (_structureKey == structureKey && _shownPolls.Count > 0 && Children.Count > 0)
        {
            UpdateShownPolls(row);
            return;
        }
        Children.Clear();
        _shownPolls.Clear();
        // The session is resolved once and captured by the poll handlers. It is null while the
        // view is not yet in a ChatSessionView's tree, which is why every handler uses
        // null-conditional calls.
        var session = FindSession();
        // The album is built from all photo segments up front, so each image built below can find
        // its own thumb.
        var photos = ChannelPhotoThumbs(row);
        var index = 0;
        // Header loop: each pass takes an icon, a title, or an icon followed by a title. The loop
        // condition guarantees at least one segment is consumed per pass. Example: [icon, title,
        // text] gives one grid with the 40px image in an Auto column 0 and the title in a star
        // column 1, leaving index at 2 for the body loop.
        while (index < row.Segments.Count && (row.Segments[index].Icon || row.Segments[index].Title))
        {
            var head = new Grid { Margin = new Thickness(0, 0, 0, 8) };
            var column = 0;
            if (row.Segments[index].Icon)
            {
                head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                var image = BuildImage(row.Segments[index], photos);
                Grid.SetColumn(image, 0);
                head.Children.Add(image);
                // The title goes into column 1 only when an icon took column 0. A lone title sits
                // in column 0 as the grid's only star column.
                column = 1;
                index++;
            }
            string? title = null;
            if (index < row.Segments.Count && row.Segments[index].Title)
            {
                head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                var text = BuildText(row.Segments[index]);
                text.VerticalAlignment = VerticalAlignment.Top;
                Grid.SetColumn(text, column);
                head.Children.Add(text);
                title = row.Segments[index].Text;
                index++;
            }
            Children.Add(head);
            // A title containing a link or entity gets its preview card directly under the header.
            AddLinkCard(title);
        }
        // Body segments are matched in priority order: audio, video, stream, poll, image, link,
        // then text, and the first match wins. A stream segment whose LinkUrl does not parse falls
        // through to the later checks.
        for (; index < row.Segments.Count; index++)
        {
            var segment = row.Segments[index];
            if (segment.Audio)
            {
                // The download callback looks up the session at click time rather than using the
                // captured one. When no view model is reachable it returns a faulted task carrying
                // the playback error message.
                Children.Add(new ChannelPostAudioCard(segment, mediaId =>
                    (FindSession()?.DataContext as ChatSessionViewModel)?.DownloadChannelAudioAsync(mediaId)
                    ?? Task.FromException<string>(new InvalidOperationException("Не удалось воспроизвести запись"))));
                continue;
            }
            if (segment.Video)
            {
                Children.Add(new ChannelPostVideoCard(segment));
                continue;
            }
            if (segment.Stream && ChannelAudioStreamUrl.Parse(segment.LinkUrl) is { } postStream)
            {
                var plate = new ChannelStreamPlate { Margin = new Thickness(0, 0, 0, 8) };
                plate.Apply(postStream, segment.AudioArtist, segment.AudioTitle, segment.ThumbnailUrl);
                // The url is copied into a local so each plate's handler opens its own segment's
                // link.
                var open = segment.LinkUrl;
                plate.MouseLeftButtonUp += (_, _) => OpenStream(open);
                Children.Add(plate);
                continue;
            }
            if (segment.Poll is { } poll)
            {
                // BuildCard appends one ShownPoll per poll in segment order. UpdateShownPolls
                // later relies on that order to pair records with polls by index.
                Children.Add(BuildCard(row, poll, session, row.SharePollClose));
                continue;
            }
            if (!string.IsNullOrWhiteSpace(segment.ImageUrl))
                Children.Add(BuildImage(segment, photos));
            else if (!string.IsNullOrWhiteSpace(segment.LinkUrl))
                Children.Add(BuildLinkCard(segment));
            else if (!string.IsNullOrWhiteSpace(segment.Text))
            {
                Children.Add(BuildText(segment));
                AddLinkCard(segment.Text);
            }
        }

        // In shared-close mode the per-card buttons and footers are suppressed, and a single block
        // after all segments acts on the first poll found.
        if (row.SharePollClose
            && row.Segments.Select(s => s.Poll).FirstOrDefault(p => p != null) is { } shownPoll)
            Children.Add(BuildSharedClose(row, shownPoll, session));
        ArmDueTimer(row);
        _structureKey = structureKey;
    }

    /// <summary>
    /// A poll counts as closed if ClosedAt is set, or if it is in "at" mode and ClosesAt parses to
    /// a moment not later than now. A ClosesAt that fails to parse leaves the poll open.
    /// </summary>
    public static bool IsClosed(ChatPollDto poll) =>
        !string.IsNullOrWhiteSpace(poll.ClosedAt)
        || (poll.CloseMode == "at"
            && DateTimeOffset.TryParse(poll.ClosesAt, CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind, out var at)
            && at <= DateTimeOffset.Now);

    /// <summary>
    /// Walks visual parents from this control upward and returns the first ChatSessionView, or null
    /// when there is none.
    /// </summary>
    private ChatSessionView? FindSession()
    {
        for (DependencyObject? element = this; element != null; element = VisualTreeHelper.GetParent(element))
            if (element is ChatSessionView session)
                return session;
        return null;
    }

    // Polls are diffed by structure (ids, options, votes, own choice, share-close).
    // A changed structure rebuilds the cards; an unchanged one paints live state on the
    // existing cards instead, including the due-time close timer.

    private readonly List<ShownPoll> _shownPolls = [];
    /// <summary>
    /// Holds at most one pending timer. ArmDueTimer stops and replaces it on each call.
    /// </summary>
    private DispatcherTimer? _dueTimer;
    /// <summary>
    /// Key of the segments currently shown. Null forces the next Rebuild down the full path.
    /// </summary>
    private string? _structureKey;

    /// <summary>
    /// Builds one part per segment, joined with "|". A poll part includes question, option ids,
    /// per-option votes, totals, sorted own choices, closed state, mode flags and SharePollClose.
    /// Any change to those fields changes the key and leads to a full rebuild; the repaint path
    /// runs only when they all match.
    /// </summary>
    private static string PollStructureKey(MessageRowVm row)
    {
        var parts = new List<string>(row.Segments.Count);
        foreach (var segment in row.Segments)
        {
            if (segment.Poll is { } poll)
            {
                var options = poll.Options ?? [];
                var ids = string.Join(",", options.Select(o => o.Id?.ToString() ?? ""));
                var votes = string.Join(",", options.Select(o => o.Votes?.ToString() ?? ""));
                // Own choices are sorted so the same set always yields the same text regardless of
                // source order.
                var mine = string.Join(",", Mine(poll).OrderBy(id => id));
                // Records whether a quiz has been answered; that state decides whether options
                // stay enabled.
                var answered = poll.Quiz == true && mine.Length > 0;
                parts.Add($"p:{poll.Question}:{ids}:{votes}:{poll.Total}:{poll.Respondents}:{mine}:{IsClosed(poll)}:{poll.Multiple}:{poll.Quiz}:{answered}:{poll.CanClose}:{row.SharePollClose}");
            }
            else if (segment.Icon)
                parts.Add("i");
            else if (segment.Title)
                parts.Add("t:" + segment.Text);
            else if (segment.Audio)
                parts.Add("a:" + segment.MediaId + ":" + segment.AudioArtist + ":" + segment.AudioTitle + ":" + segment.ThumbnailUrl);
            else if (segment.Video)
                parts.Add("v:" + segment.VideoId);
            else if (segment.Stream)
                parts.Add("s:" + segment.LinkUrl + ":" + segment.AudioArtist + ":" + segment.AudioTitle);
            else if (!string.IsNullOrWhiteSpace(segment.ImageUrl))
                parts.Add("img:" + segment.MediaId);
            else if (!string.IsNullOrWhiteSpace(segment.LinkUrl))
                parts.Add("l:" + segment.LinkUrl);
            else
                parts.Add("x:" + segment.Text);
        }
        return string.Join("|", parts);
    }

    // Repaints the existing poll cards from the current state; a changed poll count
    // falls back to a full rebuild.
    private void UpdateShownPolls(MessageRowVm row)
    {
        var polls = new List<ChatPollDto>();
        foreach (var segment in row.Segments)
            if (segment.Poll is { } poll)
                polls.Add(poll);
        // A differing poll count means the index pairing no longer holds. The key is cleared so
        // the nested Rebuild cannot take the fast path again.
        if (polls.Count != _shownPolls.Count)
        {
            _structureKey = null;
            Rebuild();
            return;
        }
        for (var index = 0; index < polls.Count; index++)
            PaintPoll(_shownPolls[index], polls[index]);
        // Re-arming here lets a changed ClosesAt move the deadline even when no cards were
        // recreated.
        ArmDueTimer(row);
    }

    // Colors/percents/track visibility from the current poll state; bar width only for
    // a track that is already laid out (an unmeasured track sizes its bar in its own
    // SizeChanged handler).
    private static void PaintPoll(ShownPoll shown, ChatPollDto poll)
    {
        var mine = Mine(poll);
        var results = IsClosed(poll) || poll.HideResults != true || mine.Count > 0;
        var total = poll.Total ?? 0;
        foreach (var option in shown.Options)
        {
            var serverOption = poll.Options?.FirstOrDefault(o => o.Id == option.Id);
            var votes = serverOption?.Votes;
            var isMine = mine.Contains(option.Id);
            var showResult = results && votes != null;
            // A zero or missing total yields a share of 0 instead of dividing by zero.
            var share = showResult && total > 0 && votes is { } optionVotes
                ? (double)optionVotes / total
                : 0d;
            // Share is stored first because the track's SizeChanged handler reads it on the next
            // layout pass.
            option.Share = share;
            option.Percent.Text = showResult ? $"{(int)Math.Round(share * 100)}%" : "";
            option.Percent.Visibility = showResult ? Visibility.Visible : Visibility.Collapsed;
            option.Track.Visibility = showResult ? Visibility.Visible : Visibility.Collapsed;
            // A track that has not been measured yet keeps its bar width until SizeChanged sets
            // it.
            if (option.Track.ActualWidth > 0)
                option.Fill.Width = Math.Max(0, option.Track.ActualWidth * share);
            option.Fill.Background =
                new SolidColorBrush(isMine ? Color.FromRgb(0x21, 0x96, 0xF3) : Color.FromArgb(0x73, 0x21, 0x96, 0xF3));
            option.MineTint.Visibility = isMine && results ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    // Closes the opened poll the moment its closes_at passes. One timer per view for its
    // nearest pending deadline; recomputed on every repaint so a moved deadline re-arms it.
    private void ArmDueTimer(MessageRowVm row)
    {
        _dueTimer?.Stop();
        _dueTimer = null;
        DateTimeOffset? due = null;
        foreach (var poll in row.Segments.Select(segment => segment.Poll))
        {
            if (poll == null || IsClosed(poll) || poll.CloseMode != "at"
                || !DateTimeOffset.TryParse(poll.ClosesAt, CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind, out var at) || at <= DateTimeOffset.Now)
                continue;
            if (due == null || at < due)
                due = at;
        }
        if (due == null)
            return;
        // Example: a deadline 90 seconds away gives a 90 s interval. On tick, IsClosed becomes
        // true, the key changes and Rebuild recreates the cards as closed.
        var delay = due.Value - DateTimeOffset.Now;
        // The 24-day cap keeps the interval under Int32.MaxValue milliseconds, about 24.8 days. A
        // later deadline fires early, and the resulting repaint re-arms the timer for the
        // remainder.
        if (delay > TimeSpan.FromDays(24))
            delay = TimeSpan.FromDays(24);
        // A deadline already reached during the scan still gets a minimal positive interval.
        if (delay < TimeSpan.FromMilliseconds(1))
            delay = TimeSpan.FromMilliseconds(1);
        var timer = new DispatcherTimer { Interval = delay };
        timer.Tick += (_, _) =>
        {
            // The timer is stopped before Rebuild so it fires once. Rebuild then arms a fresh one
            // if another deadline remains.
            timer.Stop();
            Rebuild();
        };
        _dueTimer = timer;
        timer.Start();
    }

    /// <summary>
    /// Adds a preview card only for non-blank text in which MessengerLinkPreviewHtml finds an
    /// entity or an openable url.
    /// </summary>
    private void AddLinkCard(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return;
        if (MessengerLinkPreviewHtml.FirstDranelorEntity(text) == null
            && MessengerLinkPreviewHtml.FirstOpenUrl(text) == null)
            return;
        Children.Add(new LinkPreviewCard { SourceText = text, Margin = new Thickness(0, 0, 0, 6) });
    }

    // Channel-post link segment: a card with the title (or host), description and url.
    private FrameworkElement BuildLinkCard(PostSegment segment)
    {
        var url = MessengerLinkUrls.NormalizeForOpen(segment.LinkUrl ?? "");
        var host = MessengerLinkPreviewHtml.HostLabel(url);
        var title = !string.IsNullOrWhiteSpace(segment.Text) ? segment.Text!.Trim() : host ?? url;
        var card = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(0x73, 0xFF, 0xFF, 0xFF)),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(10),
            Margin = new Thickness(0, 0, 0, 8),
            Cursor = Cursors.Hand,
            Tag = url,
        };
        var row = new DockPanel { LastChildFill = true };
        var badge = new Border
        {
            Width = 28, Height = 28, CornerRadius = new CornerRadius(8),
            Background = new SolidColorBrush(Color.FromArgb(0x1F, 0x21, 0x96, 0xF3)),
            Margin = new Thickness(0, 0, 10, 0),
            Child = new TextBlock { Text = "🔗", FontSize = 14, HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center },
        };
        DockPanel.SetDock(badge, Dock.Left);
        row.Children.Add(badge);
        var texts = new StackPanel();
        texts.Children.Add(new TextBlock
        {
            Text = title, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap,
            Foreground = new SolidColorBrush(Color.FromRgb(0x1A, 0x1A, 0x1A)),
        });
        // The description line appears only when present, capped at 48px with an ellipsis.
        if (!string.IsNullOrWhiteSpace(segment.Description))
        {
            texts.Children.Add(new TextBlock
            {
                Text = segment.Description, FontSize = 12, Foreground = new SolidColorBrush(Color.FromRgb(0x6B, 0x6B, 0x6B)),
                TextWrapping = TextWrapping.Wrap, TextTrimming = TextTrimming.CharacterEllipsis,
                MaxHeight = 48, Margin = new Thickness(0, 4, 0, 0),
            });
        }
        texts.Children.Add(new TextBlock
        {
            Text = url, FontSize = 12, Foreground = new SolidColorBrush(Color.FromRgb(0x21, 0x96, 0xF3)),
            TextWrapping = TextWrapping.Wrap, TextTrimming = TextTrimming.CharacterEllipsis,
            MaxHeight = 32, Margin = new Thickness(0, 4, 0, 0),
        });
        row.Children.Add(texts);
        card.Child = row;
        return card;
    }

    /// <summary>
    /// Titles render at 16 bold and quotes indent 16px at medium weight. Plain text uses 14 normal;
    /// every variant has a 6px bottom gap.
    /// </summary>
    private FrameworkElement BuildText(PostSegment segment) => new SmileTextBlock
    {
        MessageText = segment.Text ?? "",
        TextWrapping = TextWrapping.Wrap,
        FontSize = segment.Title ? 16 : 14,
        FontWeight = segment.Title ? FontWeights.Bold : segment.Quote ? FontWeights.Medium : FontWeights.Normal,
        Foreground = new SolidColorBrush(Color.FromRgb(0x1A, 0x1A, 0x1A)),
        Margin = new Thickness(segment.Quote ? 16 : 0, 0, 0, 6),
    };

    /// <summary>
    /// An icon segment becomes a round 40×40 avatar with no tag. Any other image becomes a
    /// 180px-high hand-cursor tile tagged with its album thumb.
    /// </summary>
    private FrameworkElement BuildImage(PostSegment segment, IReadOnlyList<MediaThumbVm> photos)
    {
        if (segment.Icon)
            return new CachedRemoteImage
            {
                SourceUrl = segment.ImageUrl, Width = 40, Height = 40,
                Stretch = Stretch.UniformToFill, CornerRadius = new CornerRadius(20),
                HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 0, 10, 0),
            };
        // Channel photos carry their album thumb, so a tap can open the whole album.
        var tag = photos.FirstOrDefault(t => t.MediaId == segment.MediaId);
        return new CachedRemoteImage
        {
            SourceUrl = segment.ImageUrl, Height = 180,
            Stretch = Stretch.UniformToFill, CornerRadius = new CornerRadius(12),
            HorizontalAlignment = HorizontalAlignment.Stretch, Cursor = Cursors.Hand,
            Margin = new Thickness(0, 0, 0, 8), Tag = tag,
        };
    }

    // Each channel photo's url/full_url maps to its media id and the whole post's
    // photos form the album.
    private static List<MediaThumbVm> ChannelPhotoThumbs(MessageRowVm row)
    {
        var photoSegments = row.Segments
            .Where(s => !s.Icon && !s.Audio && s.MediaId is > 0)
            .ToList();
        var thumbs = new List<MediaThumbVm>(photoSegments.Count);
        for (var index = 0; index < photoSegments.Count; index++)
        {
            var url = photoSegments[index].ImageUrl ?? "";
            // The full-size url is the preview url with "/preview" removed, case-insensitively, so
            // ".../5/preview" becomes ".../5". A result that is blank falls back to the preview
            // url.
            var full = url.Replace("/preview", "", StringComparison.OrdinalIgnoreCase);
            thumbs.Add(new MediaThumbVm
            {
                MediaId = photoSegments[index].MediaId,
                MessageId = row.Source.Id > 0 ? row.Source.Id : null,
                Url = url,
                FullUrl = string.IsNullOrWhiteSpace(full) ? url : full,
                Index = index,
                ShowDownload = true,
            });
        }
        // All thumbs share one list instance as their Album.
        foreach (var thumb in thumbs)
            thumb.Album = thumbs;
        return thumbs;
    }

    /// <summary>
    /// Builds one poll card and registers a ShownPoll record for it. Option buttons vote at once
    /// for single-choice polls. For multiple-choice polls they toggle a local pending set, which
    /// the trailing vote button submits.
    /// </summary>
    private FrameworkElement BuildCard(MessageRowVm row, ChatPollDto poll, ChatSessionView? session, bool shareClose)
    {
        var panel = new StackPanel { Margin = new Thickness(0, 4, 0, 8) };
        var header = new DockPanel { LastChildFill = true, Margin = new Thickness(0, 0, 0, 6) };
        // The per-card close button appears only outside shared-close mode, for a poll the user
        // may close that is still open.
        if (!shareClose && poll.CanClose == true && !IsClosed(poll))
        {
            var close = CloseButton();
            close.Click += (_, _) => session?.ViewModel?.ClosePoll(row.Source.Id);
            DockPanel.SetDock(close, Dock.Right);
            header.Children.Add(close);
        }
        header.Children.Add(new SvgIcon { Width = 24, Height = 24, Source = "pack://application:,,,/Assets/icons/poll.svg", HorizontalAlignment = HorizontalAlignment.Left });
        panel.Children.Add(header);
        panel.Children.Add(new TextBlock
        {
            Text = poll.Question ?? "",
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap,
            Foreground = new SolidColorBrush(Color.FromRgb(0x1A, 0x1A, 0x1A)),
            Margin = new Thickness(0, 0, 0, 6),
        });
        var closed = IsClosed(poll);
        var mine = Mine(poll);
        var multiple = poll.Multiple == true;
        var hiddenResults = poll.HideResults == true;
        // Same visibility rule as PaintPoll, so a repaint agrees with the initial build.
        var results = closed || !hiddenResults || mine.Count > 0;
        var total = poll.Total ?? 0;
        // Working copy of the multiple-choice selection, seeded with the user's current choices.
        // It lives only as long as this card.
        var pending = new HashSet<long>(mine);
        var shown = new ShownPoll();
        _shownPolls.Add(shown);
        Button? voteButton = null;
        foreach (var option in poll.Options ?? [])
        {
            // Options without an id get 0. The button disables them and they never match own
            // choices.
            var oid = option.Id ?? 0;
            var picked = oid > 0 && pending.Contains(oid);
            var isMine = oid > 0 && mine.Contains(oid);
            var votes = option.Votes;
            var showResult = results && votes != null;
            var share = showResult && total > 0 && votes is { } optionVotes ? (double)optionVotes / total : 0d;
            var visual = new ShownOption { Id = oid, Share = share };
            shown.Options.Add(visual);
            var inner = new StackPanel();
            // The percent sits right of the label; the correct-answer check follows it.
            var labelRow = new DockPanel { LastChildFill = true };
            var percent = new TextBlock
            {
                Text = showResult ? $"{(int)Math.Round(share * 100)}%" : "",
                Foreground = new SolidColorBrush(Color.FromRgb(0x42, 0x42, 0x42)),
                Margin = new Thickness(8, 0, 0, 0),
                Visibility = showResult ? Visibility.Visible : Visibility.Collapsed,
            };
            visual.Percent = percent;
            DockPanel.SetDock(percent, Dock.Right);
            labelRow.Children.Add(percent);
            // The correct-answer check is shown only once results are visible.
            if (results && option.Correct == true)
            {
                var check = new TextBlock { Text = "✓", Foreground = new SolidColorBrush(Color.FromRgb(0x21, 0x96, 0xF3)), Margin = new Thickness(8, 0, 0, 0) };
                DockPanel.SetDock(check, Dock.Right);
                labelRow.Children.Add(check);
            }
            // An option linking to an audio stream gets the player plate: body taps vote,
            // cover taps open the browser.
            var optionText = option.Text ?? "";
            var stream = ChannelAudioStreamUrl.FirstIn(optionText);
            // The option text is only the stream link: the label keeps just the check box.
            var onlyStream = ChannelAudioStreamUrl.IsOnly(optionText);
            // Open multiple-choice polls prefix a checkbox glyph. When the option text is only a
            // stream link, the label holds just the glyph because the plate shows the link.
            var label = new TextBlock
            {
                Text = onlyStream
                    ? (multiple && !closed ? (picked ? "☑" : "☐") : "")
                    : (multiple && !closed ? (picked ? "☑ " : "☐ ") : "") + optionText,
                TextWrapping = TextWrapping.Wrap,
                Foreground = new SolidColorBrush(Color.FromRgb(0x1A, 0x1A, 0x1A)),
            };
            // The label is omitted entirely for a stream-only option unless it needs a checkbox.
            if (!onlyStream || multiple && !closed)
                labelRow.Children.Add(label);
            if (stream != null)
                inner.Children.Add(StreamOptionCard(stream));
            inner.Children.Add(labelRow);
            var fill = new Border
            {
                HorizontalAlignment = HorizontalAlignment.Left,
                Background = new SolidColorBrush(isMine ? Color.FromRgb(0x21, 0x96, 0xF3) : Color.FromArgb(0x73, 0x21, 0x96, 0xF3)),
            };
            var track = new Border
            {
                Height = 6,
                Margin = new Thickness(0, 4, 0, 0),
                CornerRadius = new CornerRadius(99),
                Background = new SolidColorBrush(Color.FromArgb(0x38, 0, 0, 0)),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                ClipToBounds = true,
                Child = fill,
                Visibility = showResult ? Visibility.Visible : Visibility.Collapsed,
            };
            visual.Fill = fill;
            visual.Track = track;
            // The bar follows the laid-out track width.
            track.SizeChanged += (_, e) => fill.Width = Math.Max(0, e.NewSize.Width * visual.Share);
            inner.Children.Add(track);
            var optionRow = new Grid { Margin = new Thickness(0, 0, 0, 6) };
            optionRow.Children.Add(new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(0x14, 0, 0, 0)),
                CornerRadius = new CornerRadius(10),
            });
            // The own-vote tint sits behind the option content.
            visual.MineTint = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(0x1F, 0x21, 0x96, 0xF3)),
                CornerRadius = new CornerRadius(10),
                Visibility = isMine && results ? Visibility.Visible : Visibility.Collapsed,
            };
            optionRow.Children.Add(visual.MineTint);
            inner.Margin = new Thickness(8, 6, 8, 6);
            optionRow.Children.Add(inner);
            // The button is enabled only for an open poll, a real option id and a quiz not yet
            // answered. The cursor mirrors the same rule.
            var optionButton = new Button
            {
                Content = optionRow,
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Padding = new Thickness(0),
                Cursor = closed || oid <= 0 || (poll.Quiz == true && mine.Count > 0) ? Cursors.Arrow : Cursors.Hand,
                IsEnabled = !closed && oid > 0 && (poll.Quiz != true || mine.Count == 0),
            };
            // Preview handling lets a tap on the stream cover open the link before the button
            // treats it as a vote.
            optionButton.PreviewMouseLeftButtonDown += (_, e) =>
            {
                if (IsStreamCover(e.OriginalSource as DependencyObject))
                {
                    e.Handled = true;
                    OpenStream(stream?.Url);
                    return;
                }
                // Repeats the enabled rule and also requires a view model. When any of it fails
                // the event passes through unhandled.
                if (session?.ViewModel == null || oid <= 0 || closed || poll.Quiz == true && mine.Count > 0)
                    return;
                e.Handled = true;
                if (!multiple)
                {
                    session.ViewModel.VotePoll(row.Source.Id, [oid]);
                    return;
                }
                // Toggle: if the id was already pending, Add returns false and the id is removed
                // instead.
                if (!pending.Add(oid))
                    pending.Remove(oid);
                // Over the limit, the id just added is dropped. Example: MaxChoices 2 with pending
                // {1,2}; tapping 3 yields {1,2,3}, which exceeds 2, so 3 is removed and {1,2}
                // remains.
                if (poll.MaxChoices > 0 && pending.Count > poll.MaxChoices)
                    pending.Remove(oid);
                label.Text = onlyStream ? (pending.Contains(oid) ? "☑" : "☐") : (pending.Contains(oid) ? "☑ " : "☐ ") + optionText;
                // voteButton is assigned after this loop but before any click can happen. It is
                // enabled only for a non-empty selection that differs from the recorded vote.
                if (voteButton != null)
                    voteButton.IsEnabled = pending.Count > 0 && !pending.SetEquals(mine);
            };
            panel.Children.Add(optionButton);
        }
        if (multiple && !closed)
        {
            // Starts disabled until the selection changes, and is labeled for a first vote or a
            // changed vote depending on prior choices.
            voteButton = new Button
            {
                Content = mine.Count == 0 ? "Голосовать" : "Изменить голос",
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 2, 0, 4),
                IsEnabled = false,
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Foreground = new SolidColorBrush(Color.FromRgb(0x21, 0x96, 0xF3)),
            };
            voteButton.PreviewMouseLeftButtonDown += (_, e) =>
            {
                if (pending.Count == 0)
                    return;
                e.Handled = true;
                // Sends a copy of the pending set as the full choice list.
                session?.ViewModel?.VotePoll(row.Source.Id, [.. pending]);
            };
            panel.Children.Add(voteButton);
        }
        if (poll.Quiz == true && mine.Count > 0 && results)
        {
            // A answered quiz shows "Правильный ответ!" / "Вы ошиблись" with a smile.
            var correctId = poll.Options?.FirstOrDefault(o => o.Correct == true)?.Id;
            // The answer is right only if the option marked correct is among the user's choices.
            // With no correct option marked, it counts as wrong.
            var right = correctId is { } cid && mine.Contains(cid);
            var verdict = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 4) };
            // The face image is skipped when the catalog is unavailable or cannot resolve the
            // name.
            var face = SmileCatalog.Instance?.ResolveUrl(right ? "jump" : "shsh");
            if (!string.IsNullOrWhiteSpace(face))
                verdict.Children.Add(new CachedRemoteImage { Width = 28, Height = 28, SourceUrl = face, Margin = new Thickness(0, 0, 8, 0) });
            verdict.Children.Add(new TextBlock
            {
                Text = right ? "Правильный ответ!" : "Вы ошиблись",
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = new SolidColorBrush(Color.FromRgb(0x1A, 0x1A, 0x1A)),
            });
            panel.Children.Add(verdict);
        }
        // In shared-close mode the footer moves to BuildSharedClose.
        if (!shareClose)
        {
            var footer = Footer(poll);
            if (footer.Length > 0)
                panel.Children.Add(new TextBlock
                {
                    Text = footer,
                    FontSize = 12,
                    Foreground = new SolidColorBrush(Color.FromRgb(0x42, 0x42, 0x42)),
                    Margin = new Thickness(0, 2, 0, 0),
                });
        }
        return panel;
    }

    // One shared "close" button + footer for all poll segments of a post, placed after
    // the segments. Both act on the first poll of the post.
    private FrameworkElement BuildSharedClose(MessageRowVm row, ChatPollDto poll, ChatSessionView? session)
    {
        var panel = new StackPanel { HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 4, 0, 0) };
        if (poll.CanClose == true && !IsClosed(poll))
        {
            var close = CloseButton();
            close.HorizontalAlignment = HorizontalAlignment.Right;
            close.Click += (_, _) => session?.ViewModel?.ClosePoll(row.Source.Id);
            panel.Children.Add(close);
        }
        var footer = Footer(poll);
        if (footer.Length > 0)
            panel.Children.Add(new TextBlock
            {
                Text = footer,
                FontSize = 12,
                Foreground = new SolidColorBrush(Color.FromRgb(0x42, 0x42, 0x42)),
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 4, 0, 0),
            });
        return panel;
    }

    // A stream link option becomes the player plate; the link preview fills in title and
    // cover, and updates keep arriving while the plate is loaded.
    private static FrameworkElement StreamOptionCard(ChannelAudioStreamRef stream)
    {
        var card = new ChannelStreamPlate { Margin = new Thickness(0, 4, 0, 0) };
        card.Apply(stream, null, null, null);
        var applyPreview = new Action<LinkPreviewService.Data?>(data => card.Apply(stream, null, data?.Title, data?.ImageUrl));
        applyPreview(LinkPreviewService.PeekMemory(stream.Url));
        LinkPreviewService.Request(stream.Url);
        // The static Updated event is subscribed only between Loaded and Unloaded, so an unloaded
        // plate is not kept referenced by the service.
        card.Loaded += OnLoaded;
        card.Unloaded += OnUnloaded;
        void OnPreviewUpdated(string url, LinkPreviewService.Data? data)
        {
            // Ignores updates for other urls. Updates raised off the UI thread are re-posted to
            // the plate's dispatcher before being applied.
            if (!string.Equals(url, stream.Url, StringComparison.Ordinal)) return;
            if (!card.Dispatcher.CheckAccess())
            {
                card.Dispatcher.BeginInvoke(() => OnPreviewUpdated(url, data));
                return;
            }
            applyPreview(data);
        }
        void OnLoaded(object _, RoutedEventArgs __) => LinkPreviewService.Updated += OnPreviewUpdated;
        void OnUnloaded(object _, RoutedEventArgs __) => LinkPreviewService.Updated -= OnPreviewUpdated;

        return card; // body click is owned by the option's own handler
    }

    /// <summary>
    /// Walks up from the clicked element and reports whether any ancestor is a FrameworkElement
    /// tagged "stream-cover".
    /// </summary>
    private static bool IsStreamCover(DependencyObject? source)
    {
        for (var element = source; element != null; element = VisualTreeHelper.GetParent(element))
            if (element is FrameworkElement { Tag: "stream-cover" })
                return true;
        return false;
    }

    /// <summary>
    /// Only absolute http or https urls are handed to the shell, after trimming. Blank or other
    /// urls are ignored.
    /// </summary>
    private static void OpenStream(string? url)
    {
        if (string.IsNullOrWhiteSpace(url))
            return;
        if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
            return;
        try
        {
            // UseShellExecute hands the url to the system's default handler; any failure is
            // swallowed.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
        }
        catch
        {
            // no default browser / unsafe scheme: the card stays inert.
        }
    }

    /// <summary>
    /// Per-card record of option visuals in card order, used by PaintPoll.
    /// </summary>
    private sealed class ShownPoll
    {
        public List<ShownOption> Options = [];
    }

    private sealed class ShownOption
    {
        /// <summary>
        /// Option id, or 0 when the server option had none.
        /// </summary>
        public long Id;
        public TextBlock Percent = null!;
        public Border Fill = null!; // the bar child inside the clip (width = share)
        public Border Track = null!; // the clip; SizeChanged sizes the bar to it
        public Border MineTint = null!; // the "my vote" tint (visibility only)
        /// <summary>
        /// Fraction 0–1 of total votes, read by the track's SizeChanged handler.
        /// </summary>
        public double Share;
    }

    /// <summary>
    /// Each call returns a new button; callers attach their own Click handlers.
    /// </summary>
    private static Button CloseButton() => new()
    {
        Content = "Завершить",
        Padding = new Thickness(12, 6, 12, 6),
        Background = new SolidColorBrush(Color.FromRgb(0xEF, 0xF8, 0xF4)),
        BorderBrush = new SolidColorBrush(Color.FromArgb(0x66, 0xFF, 0xFF, 0xFF)),
        BorderThickness = new Thickness(1),
        Cursor = Cursors.Hand,
    };

    /// <summary>
    /// Prefers the non-empty MyOptionIds list, otherwise the single MyOptionId, and drops
    /// non-positive ids. Example: MyOptionIds [0, 4] gives {4}; an empty list with MyOptionId 7
    /// gives {7}.
    /// </summary>
    private static HashSet<long> Mine(ChatPollDto poll) =>
        (poll.MyOptionIds is { Count: > 0 } ids
            ? ids
            : poll.MyOptionId is { } m ? new List<long> { m } : new List<long>())
        .Where(id => id > 0)
        .ToHashSet();

    /// <summary>
    /// Closed polls read "Завершён". Open "at" polls with a parseable ClosesAt show the local close
    /// time in ru-RU "HH:mm d MMM" format. Every other poll gets an empty string, which callers
    /// skip.
    /// </summary>
    public static string Footer(ChatPollDto poll)
    {
        if (IsClosed(poll))
            return "Завершён";
        if (poll.CloseMode == "at" && DateTimeOffset.TryParse(poll.ClosesAt, CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind, out var at))
            return "Голосование будет закрыто в " + at.ToLocalTime().ToString("HH:mm d MMM", CultureInfo.GetCultureInfo("ru-RU"));
        return "";
    }
}
