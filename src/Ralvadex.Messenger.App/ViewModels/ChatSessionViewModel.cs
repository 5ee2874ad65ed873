/*
 * Backs one open chat window. It keeps the chat's messages in a working list, turns that list into
 * display rows with day headers, and runs the user's actions on single messages. Messages arrive
 * from the disk cache, from paged server fetches and from server-sent events passed in through
 * HandleSse. Each source is merged into the working list, which is then republished as rows; a
 * fingerprint lets an unchanged list skip the rebuild. Outgoing text, media and locations first
 * show as pending rows, which are later matched to the server reply by client message id. Events
 * trigger a debounced soft refresh, serialized by a semaphore and a generation counter, and a
 * timer polls receipts and reactions; Detach stops both so late async work does nothing.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Ralvadex.Messenger.Api;
using Ralvadex.Messenger.Core.Cache;
using Ralvadex.Messenger.Core.Chat;
using Ralvadex.Messenger.Core.Models;
using Ralvadex.Messenger.App.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Ralvadex.Messenger.App.ViewModels;

public partial class ChatSessionViewModel : ObservableObject
{
    /// <summary>
    /// Raised when a message from someone other than the current user arrives over the event
    /// stream, whether or not it could be mapped into a row.
    /// </summary>
    public event Action? PeerMessageArrived;
    private readonly BffClient _api;
    private readonly SessionStore _session;
    private readonly JsonDiskCache _cache;

    /// <summary>
    /// The toolkit's source generator turns each [ObservableProperty] field into a public property
    /// that raises change notifications, for example Title from _title.
    /// </summary>
    [ObservableProperty] private string _title = "";
    [ObservableProperty] private string _subtitle = "";
    [ObservableProperty] private string? _peerStatusSmileUrl;
    [ObservableProperty] private string? _peerAvatarUrl;
    [ObservableProperty] private string _peerInitial = "?";
    [ObservableProperty] private string _composerText = "";
    [ObservableProperty] private string _status = "";
    [ObservableProperty] private bool _busy;
    [ObservableProperty] private bool _isEmpty;
    [ObservableProperty] private string? _replyBanner;

    public ChatDto Chat { get; }
    public ObservableCollection<MessageRowVm> Messages { get; } = [];
    public ObservableCollection<PendingAttachVm> PendingAttaches { get; } = [];

    /// <summary>
    /// Working list of messages and the single source for every Publish. Server pages, cache
    /// hydration and events are all merged into it with ChatMessageMerge.OverlayLive. Actions that
    /// change one message must look it up here rather than edit the row's Source, because rows
    /// built by Publish hold snapshots.
    /// </summary>
    private List<ChatMessageDto> _live = [];
    /// <summary>
    /// Remembers message ids announced by events, so a soft refresh can anchor on the newest one
    /// and keep fetching until those ids are present.
    /// </summary>
    private readonly IncomingMessageHints _hints = new();
    /// <summary>
    /// Allows only one SoftRefreshAsync at a time to fetch and merge, so two refreshes cannot
    /// overwrite _live with results built on the same older list.
    /// </summary>
    private readonly SemaphoreSlim _refreshGate = new(1, 1);
    /// <summary>
    /// Shows the reply or edit banner. It stays in step with the three fields below through
    /// BeginReply, BeginEdit and ClearReplyOrEdit.
    /// </summary>
    [ObservableProperty] private bool _hasReplyOrEdit;
    /// <summary>
    /// Reply target and optional quote, captured by BeginReply and read once by the next text send.
    /// Editing clears both, so at most one of reply and edit is active.
    /// </summary>
    private long? _replyToMessageId;
    private string? _replyQuoteText;
    private long? _editingMessageId;
    /// <summary>
    /// Set once by Detach and never cleared. Every async path checks it after an await, so work
    /// that finishes after the window closed does not touch the view.
    /// </summary>
    private bool _detached;
    private bool _publishedTailOnly;
    private const int InstantTailCount = 20;
    /// <summary>
    /// Generation counter for SoftRefreshAsync. Each call takes a new value, and a refresh quits as
    /// soon as a newer one has been requested.
    /// </summary>
    private int _refreshGen;
    /// <summary>
    /// Token source of the refresh waiting in its 150 ms debounce. Scheduling another refresh
    /// cancels it, so a burst of events ends in a single fetch.
    /// </summary>
    private CancellationTokenSource? _refreshDebounce;
    private DispatcherTimer? _receiptTimer;
    private DispatcherTimer? _typingClearTimer;
    /// <summary>
    /// Subtitle to go back to when the typing indicator ends. It starts as the constructor's
    /// subtitle and is replaced by contact presence events.
    /// </summary>
    private string _baseSubtitle = "";
    /// <summary>
    /// Fingerprint of the rows last published. Publish skips the rebuild when the new fingerprint
    /// matches. Callers that change a field the fingerprint leaves out (favorite, pin,
    /// deleted-for-everyone) set it to null to force a rebuild.
    /// </summary>
    private string? _lastPublishFp;
    /// <summary>
    /// Ensures InitialLoadFinished fires at most once, whether it comes from cached rows or from
    /// the end of the first load.
    /// </summary>
    private bool _initialRevealSignaled;
    private int _publishGen;
    /// <summary>
    /// Count of history pages already fetched by LoadOlderAsync. Page numbers sent to the server
    /// are this value plus one.
    /// </summary>
    private int _historyPage;
    private bool _historyEnd;
    private bool _loadingOlder;
    /// <summary>
    /// Set by the window. While false, refreshes pass the background flag to the API and do not
    /// mark messages as read.
    /// </summary>
    public bool IsWindowActive { get; set; } = true;
    /// <summary>
    /// Caps the attachments of one outgoing message. Both adding paths stop at this count.
    /// </summary>
    private const int MaxPendingAttaches = 5;
    private const int ReceiptRefreshSeconds = 12;
    private const int TypingClearMs = 4500;
    /// <summary>
    /// File extensions the app treats as decodable by WPF imaging. A locally cached media file with
    /// another extension, such as .webp, is not used and the remote URL is kept.
    /// </summary>
    private static readonly HashSet<string> WpfImageExts =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ".jpg", ".jpeg", ".png", ".gif", ".bmp"
        };

    /// <summary>
    /// Computed from PendingAttaches, so every method that changes that collection raises the
    /// change notification for this property by hand.
    /// </summary>
    public bool HasPendingAttaches => PendingAttaches.Count > 0;

    /// <summary>
    /// Seeds the header from the chat list entry alone. No messages are loaded until
    /// TryHydrateFromDiskCache or LoadAsync runs.
    /// </summary>
    public ChatSessionViewModel(ChatDto chat, BffClient api, SessionStore session, JsonDiskCache cache)
    {
        Chat = chat;
        _api = api;
        _session = session;
        _cache = cache;
        // A blank title becomes a fixed label that differs for private and group chats.
        Title = string.IsNullOrWhiteSpace(chat.Title) ? (chat.IsPrivate ? "Личный чат" : "Чат") : chat.Title!;
        // The peer's messenger status text wins; failing that, an online peer gets the online
        // label, and otherwise the chat description or an empty string is used.
        Subtitle = chat.OtherMessengerStatusText
                   ?? (chat.OtherUserStatus == "online" ? "в сети" : chat.ShortDescription ?? "");
        PeerStatusSmileUrl = ResolveStatusSmileUrl(chat.OtherMessengerStatusSmileUrl);
        PeerAvatarUrl = AbsoluteUrl(chat.ListAvatarUrl);
        PeerInitial = InitialOf(Title);
        _baseSubtitle = Subtitle;
    }

    /// <summary>
    /// Publishes _live again, for example after display settings changed. If the fingerprint is
    /// unchanged nothing is rebuilt.
    /// </summary>
    public void RebuildRows()
    {
        Publish(_live);
    }

    public event Action? InitialLoadFinished;

    /// <summary>
    /// Fills an empty view from the disk cache before any network call. It returns true when
    /// messages are already loaded or were loaded from cache, and false when there is no user id,
    /// no cache entry, or reading fails.
    /// </summary>
    public bool TryHydrateFromDiskCache()
    {
        if (_live.Count > 0)
            return true;
        // The cache key includes the user id, so without a logged-in id there is nothing to read.
        var uin = _session.State.Uin ?? 0;
        if (uin <= 0)
            return false;
        try
        {
            var cached = _cache.LoadSync<List<ChatMessageDto>>(_cache.ChatMessagesKey(uin, Chat.Id));
            if (cached == null || cached.Count == 0)
                return false;
            // Keeps only messages with a server id or still marked "sending". Other local-only
            // entries in the cache are dropped.
            _live = cached.Where(m => m.Id > 0 || string.Equals(m.LocalStatus, "sending", StringComparison.Ordinal)).ToList();
            if (_live.Count == 0)
                return false;
            Publish(_live);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// First load. It shows cached rows at once, then fetches the newest 40 messages, merges them
    /// over the cache, and starts receipt polling. Saving the cache and marking messages read run
    /// in the background without being awaited.
    /// </summary>
    public async Task LoadAsync()
    {
        var uin = _session.State.Uin ?? 0;
        try
        {
            if (_live.Count == 0 && uin > 0)
                TryHydrateFromDiskCache();
            // With cached rows on screen, the window can be revealed before the network reply
            // arrives.
            if (_live.Count > 0)
                SignalInitialReveal();
            var remote = await _api.GetMessagesAsync(Chat.Id, limit: 40);
            if (_detached) return;
            // OverlayLive merges the server page over what is already held, so cached or pending
            // entries the page does not cover stay in the list.
            _live = ChatMessageMerge.OverlayLive(remote, _live).ToList();
            // The chat's pinned message id is authoritative: after each merge, every message's
            // IsPinned flag is reset to match it.
            SyncPinnedFromChat();
            Publish(_live);
            StartReceiptTimer();
            _ = PersistCacheAndMarkReadAsync(uin);
        }
        catch (Exception ex)
        {
            Core.Logging.AppLog.Error("chat", $"LoadAsync chat={Chat.Id}", ex);
            if (!_detached)
                Status = ex.Message;
        }
        finally
        {
            // Runs even when the fetch fails, so the window is always revealed once;
            // SignalInitialReveal ignores repeat calls.
            if (!_detached)
                SignalInitialReveal();
        }
    }

    /// <summary>Лента прокручена к началу: следующая более старая страница истории.</summary>
    public async Task LoadOlderAsync()
    {
        // Re-entry guard. Scrolling can fire this many times while one page is still loading, and
        // once the end of history is reached nothing more is requested.
        if (_loadingOlder || _historyEnd || _detached)
            return;
        _loadingOlder = true;
        try
        {
            var known = _live.Count;
            // Keeps fetching until the merge actually adds messages. A page made only of already
            // known messages would otherwise stop the scroll with nothing new shown; for example,
            // 40 held messages and a fully overlapping page leave the count at 40, so the next
            // page is fetched.
            while (!_historyEnd && _live.Count <= known)
            {
                var page = await _api.GetMessagesPageAsync(Chat.Id, limit: ChatHistorySync.PageSize, pageNumber: _historyPage + 1);
                if (_detached) return;
                // Increments the page counter before asking ChatHistorySync.HasNextPage, which
                // decides from the page number, the server's last page, the count returned and the
                // page size whether more history exists.
                _historyEnd = !ChatHistorySync.HasNextPage(++_historyPage, page.LastPage, page.Messages.Count, ChatHistorySync.PageSize);
                _live = ChatMessageMerge.OverlayLive(page.Messages, _live).ToList();
            }
            Publish(_live);
        }
        catch (Exception ex)
        {
            Core.Logging.AppLog.Error("chat", $"LoadOlderAsync chat={Chat.Id}", ex);
            if (!_detached)
                Status = ex.Message;
        }
        finally
        {
            _loadingOlder = false;
        }
    }

    private void SignalInitialReveal()
    {
        if (_initialRevealSignaled || _detached) return;
        _initialRevealSignaled = true;
        InitialLoadFinished?.Invoke();
    }

    /// <summary>
    /// Saves the server-confirmed part of _live to the cache, then marks up to 50 unread messages
    /// from other senders as read and records the highest of their ids as this chat's read
    /// watermark. Any failure is swallowed because this runs unawaited.
    /// </summary>
    private async Task PersistCacheAndMarkReadAsync(long uin)
    {
        try
        {
            await _cache.SaveAsync(_cache.ChatMessagesKey(uin, Chat.Id), _live.Where(m => m.Id > 0).ToList());
            // A message counts as unread here when it has a server id, no ReadAt, and a sender
            // other than the current user; the first 50 in list order are taken.
            var unread = _live.Where(m =>
                m.Id > 0 && m.ReadAt == null && m.SenderUin != _session.State.Uin).Take(50).Select(m => m.Id).ToList();
            if (unread.Count == 0)
                return;
            await _api.MarkReadAsync(Chat.Id, unread);
            await SaveReadWatermarkAsync(uin, unread.Max());
        }
        catch { }
    }

    private static Task YieldUiAsync()
    {
        var d = Application.Current?.Dispatcher;
        if (d == null)
            return Task.CompletedTask;
        var tcs = new TaskCompletionSource();
        d.BeginInvoke(() => tcs.TrySetResult(), DispatcherPriority.Background);
        return tcs.Task;
    }

    /// <summary>
    /// Read-modify-write of the shared per-user watermark record. Only this chat's entry, keyed by
    /// its id in invariant culture, is replaced.
    /// </summary>
    private async Task SaveReadWatermarkAsync(long uin, long maxId)
    {
        var state = await _cache.LoadAsync<ChatReadWatermarks>(_cache.ReadWatermarksKey(uin)) ?? new ChatReadWatermarks();
        state.ByChatId[Chat.Id.ToString(CultureInfo.InvariantCulture)] = maxId;
        await _cache.SaveAsync(_cache.ReadWatermarksKey(uin), state);
    }

    [RelayCommand]
    private async Task SendAsync()
    {
        // Busy is set only while media or a location is being sent, so text sends are blocked
        // during those but not during each other.
        if (Busy) return;
        var text = (ComposerText ?? "").Trim();
        var attaches = PendingAttaches.ToList();
        if (attaches.Count == 0 && string.IsNullOrEmpty(text))
            return;
        if (attaches.Count > 0)
        {
            await SendPendingMediaAsync(attaches, text);
            return;
        }
        if (_editingMessageId is { } editId && editId > 0)
        {
            // The composer and banner are cleared before the request, so if it fails the edited
            // text is lost from the composer and only the status shows the error.
            ComposerText = "";
            ClearReplyOrEdit();
            try
            {
                await _api.EditMessageAsync(Chat.Id, editId, text);
                var local = _live.FirstOrDefault(m => m.Id == editId);
                if (local != null)
                {
                    local.PlainText = text;
                    local.EditedAt = DateTimeOffset.UtcNow.ToString("O");
                    // Forces the rebuild even though PlainText and EditedAt are already part of
                    // the fingerprint.
                    _lastPublishFp = null;
                    Publish(_live);
                }
                else
                    ScheduleSoftRefresh();
            }
            catch (Exception ex)
            {
                Status = ex.Message;
            }
            return;
        }

        // The pending message carries a client message id that the server echoes back. That id is
        // how ApplyOutgoingSuccess and ReplacePendingRow find the placeholder again.
        var pending = ChatMessageMerge.CreatePendingOutgoing(Chat.Id, _session.State.Uin, text);
        _live = ChatMessageMerge.PreservePendingOutgoing(_live.Append(pending)).ToList();
        // Appends just the new row instead of rebuilding the whole list, so the message appears at
        // once.
        AppendRowsFast([pending]);
        // Reply target and quote are copied before ClearReplyOrEdit wipes them.
        var replyTo = _replyToMessageId;
        var replyQuote = _replyQuoteText;
        ComposerText = "";
        ClearReplyOrEdit();
        // Typing notice is sent without awaiting; its errors are swallowed inside.
        SafeTypingAsync();
        try
        {
            var sent = await _api.SendTextAsync(Chat.Id, text, pending.ClientMessageId, replyTo, replyQuote);
            if (_detached) return;
            if (sent != null)
            {
                // Swaps the pending entry in _live for the server copy; the row is then replaced
                // in place.
                _live = ChatMessageMerge.ApplyOutgoingSuccess(_live, pending.ClientMessageId, sent).ToList();
                ReplacePendingRow(pending.ClientMessageId, sent);
            }
            else
                await SoftRefreshAsync(fullTail: true);
            // Caches only messages with server ids, so the pending placeholder is never written to
            // disk.
            _ = _cache.SaveAsync(_cache.ChatMessagesKey(_session.State.Uin ?? 0, Chat.Id), _live.Where(m => m.Id > 0).ToList());
            // A second, delayed refresh picks up anything the server changed just after accepting
            // the message.
            _ = DeferredSoftRefreshAsync();
        }
        catch (Exception ex)
        {
            if (_detached) return;
            Status = ex.Message;
            // The pending entry stays in _live with status "failed", and its row is rebuilt from
            // the _live copy to show that.
            pending.LocalStatus = "failed";
            ReplacePendingRow(pending.ClientMessageId, null);
        }
    }

    /// <summary>
    /// Waits 500 ms and then schedules a normal debounced refresh, unless the view was detached in
    /// the meantime.
    /// </summary>
    private async Task DeferredSoftRefreshAsync()
    {
        try
        {
            await Task.Delay(500);
            if (!_detached)
                ScheduleSoftRefresh();
        }
        catch { }
    }

    /// <summary>
    /// Fire-and-forget typing notice: any API error is ignored, so callers may leave the task
    /// unawaited.
    /// </summary>
    private async Task SafeTypingAsync()
    {
        try { await _api.TypingAsync(Chat.Id); } catch { }
    }

    [RelayCommand]
    private void Attach()
    {
        // The picker offers .webp, which is added to the pending list like any other file. Locally
        // cached .webp media is later not shown from disk because it is not in WpfImageExts.
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "Изображения|*.png;*.jpg;*.jpeg;*.webp;*.gif|Все файлы|*.*",
            Multiselect = true,
            Title = "Добавить изображение"
        };
        if (dlg.ShowDialog() != true)
            return;
        AddPendingFiles(dlg.FileNames);
    }

    [RelayCommand]
    private void RemovePendingAttach(PendingAttachVm? item)
    {
        // Removal deletes the file only for items created as temporary, which
        // PendingAttachVm.DisposeTemp decides.
        if (item == null)
            return;
        PendingAttaches.Remove(item);
        item.DisposeTemp();
        OnPropertyChanged(nameof(HasPendingAttaches));
    }

    /// <summary>
    /// Adds picked or dropped files in order. Blank or missing paths are skipped, a path already
    /// pending is skipped ignoring case, and a file that fails to load sets the status but does not
    /// stop the loop. Reaching the cap stops the loop with a message.
    /// </summary>
    public void AddPendingFiles(IEnumerable<string?> paths)
    {
        foreach (var path in paths)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                continue;
            if (PendingAttaches.Count >= MaxPendingAttaches)
            {
                Status = $"Не более {MaxPendingAttaches} вложений за раз";
                break;
            }

            if (PendingAttaches.Any(p => string.Equals(p.FilePath, path, StringComparison.OrdinalIgnoreCase)))
                continue;
            try
            {
                PendingAttaches.Add(PendingAttachVm.FromFile(path, isTemp: false));
            }
            catch (Exception ex)
            {
                Status = ex.Message;
            }
        }

        OnPropertyChanged(nameof(HasPendingAttaches));
    }

    /// <summary>
    /// Saves a pasted bitmap as a uniquely named PNG in a temp folder and queues it as a temporary
    /// attachment, which is deleted after the send or on removal. It returns false when the cap is
    /// reached or the file cannot be written.
    /// </summary>
    public bool TryAddPendingFromClipboardImage(BitmapSource bitmap)
    {
        if (PendingAttaches.Count >= MaxPendingAttaches)
        {
            Status = $"Не более {MaxPendingAttaches} вложений за раз";
            return false;
        }

        try
        {
            var dir = Path.Combine(Path.GetTempPath(), "renretor", "paste");
            Directory.CreateDirectory(dir);
            // A new GUID per paste keeps file names unique, so two pastes never overwrite each
            // other.
            var path = Path.Combine(dir, $"paste_{Guid.NewGuid():N}.png");
            using (var fs = File.Create(path))
            {
                var enc = new PngBitmapEncoder();
                enc.Frames.Add(BitmapFrame.Create(bitmap));
                enc.Save(fs);
            }

            PendingAttaches.Add(PendingAttachVm.FromFile(path, isTemp: true));
            OnPropertyChanged(nameof(HasPendingAttaches));
            return true;
        }
        catch (Exception ex)
        {
            Status = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Sends all pending files as one message. A pending album row is shown first, each file is
    /// uploaded in turn to get a numeric media id, and then one media message with all ids is sent.
    /// The caller's attaches list keeps the items alive so temporary files are deleted only in
    /// finally, after uploads end.
    /// </summary>
    private async Task SendPendingMediaAsync(List<PendingAttachVm> attaches, string caption)
    {
        Busy = true;
        Status = "";
        var paths = attaches.Select(a => a.FilePath).ToList();
        var clientId = Guid.NewGuid().ToString("N");
        // One file puts its path in the placeholder text; several put a JSON object whose "b"
        // array lists the paths.
        var plainPayload = paths.Count == 1
            ? paths[0]
            : System.Text.Json.JsonSerializer.Serialize(new { b = paths });
        var pending = ChatMessageMerge.CreatePendingOutgoing(Chat.Id, _session.State.Uin, plainPayload);
        pending.ClientMessageId = clientId;
        pending.MessageType = "image";
        pending.ImageCaption = string.IsNullOrWhiteSpace(caption) ? null : caption;
        // Each local path is prefixed with "image|" so the pending bubble can draw the album from
        // local files before any upload finishes.
        pending.ImageAlbumUris = paths.Select(p => "image|" + p).ToList();
        pending.ImageAlbumSlotCount = paths.Count;
        pending.LocalStatus = "sending";
        _live = ChatMessageMerge.PreservePendingOutgoing(_live.Append(pending)).ToList();
        AppendRowsFast([pending]);
        ComposerText = "";
        // Временные файлы вставки нужны до конца загрузки: их удаляет finally ниже.
        PendingAttaches.Clear();
        OnPropertyChanged(nameof(HasPendingAttaches));
        try
        {
            SafeTypingAsync();
            var ids = new List<long>();
            foreach (var path in paths)
            {
                // A file deleted between picking and sending aborts the whole send; the catch then
                // marks the pending row failed.
                if (!File.Exists(path))
                    throw new InvalidOperationException("Файл вложения уже недоступен");
                var fileId = await _api.UploadMediaAsync(Chat.Id, path);
                // The upload must return an id that parses as a long; anything else aborts the
                // send.
                if (string.IsNullOrWhiteSpace(fileId) || !long.TryParse(fileId, out var id))
                    throw new InvalidOperationException("Не удалось загрузить файл");
                ids.Add(id);
                try
                {
                    var uin = _session.State.Uin ?? 0;
                    // Copies the just-uploaded file into the media cache under its new id, so
                    // PreferLocalMediaUrl can show it from disk. Failures here only lose that
                    // shortcut.
                    await using var fs = File.OpenRead(path);
                    await _cache.SaveMediaAsync(uin, id, fs, Path.GetExtension(path));
                }
                catch { }
            }

            var sent = await _api.SendMediaMessageAsync(Chat.Id, ids, string.IsNullOrEmpty(caption) ? null : caption, clientId);
            if (_detached) return;
            if (sent != null)
            {
                // When the server reply has no attachment descriptors, the local album URIs, slot
                // count and caption are carried over so the sent bubble still shows the images.
                if (sent.Attachments is not { Count: > 0 } && pending.ImageAlbumUris is { Count: > 0 } albumUris)
                {
                    sent.ImageAlbumUris ??= albumUris;
                    sent.ImageAlbumSlotCount ??= pending.ImageAlbumSlotCount;
                    sent.ImageCaption ??= pending.ImageCaption;
                }

                // Keeps the client id on the server copy so ApplyOutgoingSuccess and
                // ReplacePendingRow can still match it.
                sent.ClientMessageId ??= clientId;
                _live = ChatMessageMerge.ApplyOutgoingSuccess(_live, clientId, sent).ToList();
                ReplacePendingRow(clientId, sent);
            }
            else
                await SoftRefreshAsync(fullTail: true);

            var uinFinal = _session.State.Uin ?? 0;
            _ = _cache.SaveAsync(_cache.ChatMessagesKey(uinFinal, Chat.Id), _live.Where(m => m.Id > 0).ToList());
            _ = DeferredSoftRefreshAsync();
        }
        catch (Exception ex)
        {
            Status = ex.Message;
            pending.LocalStatus = "failed";
            // A full Publish instead of a row swap: LocalStatus is part of the fingerprint, so the
            // change to "failed" forces the rebuild.
            Publish(_live);
        }
        finally
        {
            Busy = false;
            // Only pasted images are deleted; files the user picked from disk are left alone.
            foreach (var att in attaches.Where(a => a.IsTemp))
                att.DisposeTemp();
        }
    }

    /// <summary>
    /// Drops every queued attachment and deletes the temporary ones; used when the view is
    /// detached.
    /// </summary>
    private void ClearPendingAttaches()
    {
        foreach (var att in PendingAttaches.ToList())
            att.DisposeTemp();
        PendingAttaches.Clear();
        OnPropertyChanged(nameof(HasPendingAttaches));
    }

    /// <summary>
    /// Ends the session: cancels the pending debounce, stops both timers, forgets event hints for
    /// this chat and deletes temporary attachments. After this, in-flight work sees _detached and
    /// stops.
    /// </summary>
    public void Detach()
    {
        _detached = true;
        _refreshDebounce?.Cancel();
        StopReceiptTimer();
        StopTypingClearTimer();
        _hints.ClearChat(Chat.Id);
        ClearPendingAttaches();
    }

    [RelayCommand]
    private async Task SendGeoAsync()
    {
        if (Busy)
            return;
        if (MessageBox.Show("Отправить текущую геопозицию собеседнику?", "Геопозиция",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        Busy = true;
        Status = "";
        try
        {
            var gps = await Services.WindowsLocation.TryGetAsync();
            if (gps == null)
            {
                Status = "Не удалось получить геопозицию. Разрешите доступ к расположению в параметрах Windows.";
                return;
            }

            // The pending row's text is a JSON object with lat and lon, matching the coordinates
            // passed separately to SendLocationAsync.
            var payload = System.Text.Json.JsonSerializer.Serialize(
                new { lat = gps.Value.lat, lon = gps.Value.lon });
            var pending = ChatMessageMerge.CreatePendingOutgoing(Chat.Id, _session.State.Uin, payload);
            pending.MessageType = "location";
            _live = ChatMessageMerge.PreservePendingOutgoing(_live.Append(pending)).ToList();
            Publish(_live);
            var sent = await _api.SendLocationAsync(
                Chat.Id, gps.Value.lat, gps.Value.lon,
                clientMessageId: pending.ClientMessageId);
            if (sent != null)
            {
                _live = ChatMessageMerge.ApplyOutgoingSuccess(_live, pending.ClientMessageId, sent).ToList();
                ReplacePendingRow(pending.ClientMessageId, sent);
            }
            else
            {
                await SoftRefreshAsync(fullTail: true);
                // Returns before saving the cache, since the refresh already merged the server
                // state.
                return;
            }
            var uin = _session.State.Uin ?? 0;
            await _cache.SaveAsync(_cache.ChatMessagesKey(uin, Chat.Id), _live.Where(m => m.Id > 0).ToList());
            _ = DeferredSoftRefreshAsync();
        }
        catch (Exception ex)
        {
            Status = ex.Message;
        }
        finally
        {
            Busy = false;
        }
    }

    [RelayCommand]
    private async Task ReactAsync(MessageRowVm? row)
    {
        await SetReactionAsync(row, "like");
    }

    /// <summary>
    /// Sets the user's reaction on a message. The change is applied locally at once and undone if
    /// the server rejects it; on success a receipts peek brings the server's counts.
    /// </summary>
    public async Task SetReactionAsync(MessageRowVm? row, string smile)
    {
        // Looks the message up in _live by id, because the row's Source may be a snapshot that
        // later publishes would not see changed.
        var msg = _live.FirstOrDefault(m => m.Id == row?.Source.Id);
        if (msg == null || msg.Id <= 0)
            return;
        var name = (smile ?? "").Trim();
        if (name.Length == 0)
            return;
        Services.RecentMessageReactionsStore.Shared.Record(name);
        // Copies the reaction objects field by field, because ApplyLocalReaction edits the
        // existing objects in place; this copy is what gets restored on failure.
        var before = msg.Reactions?.Select(r => new MessageReactionDto
        {
            SmileName = r.SmileName,
            Count = r.Count,
            ReactedByMe = r.ReactedByMe
        }).ToList();
        ApplyLocalReaction(msg, name);
        _lastPublishFp = null;
        Publish(_live);
        try
        {
            await _api.ReactAsync(Chat.Id, msg.Id, name);
            await RefreshReceiptsPeekAsync();
        }
        catch (Exception ex)
        {
            msg.Reactions = before;
            _lastPublishFp = null;
            Publish(_live);
            Status = ex.Message;
        }
    }

    /// <summary>
    /// Keeps at most one reaction by the user per message. If the chosen smile is already the
    /// user's, nothing changes. Otherwise each other reaction of the user is withdrawn (count
    /// lowered, or the entry removed when it was 1) and the chosen one is raised or added. Example:
    /// like 2 (mine) and fire 1, choosing fire, gives like 1 and fire 2 (mine).
    /// </summary>
    private static void ApplyLocalReaction(ChatMessageDto msg, string smile)
    {
        msg.Reactions ??= [];
        // ToList makes a copy to loop over, since entries may be removed from msg.Reactions inside
        // the loop.
        foreach (var r in msg.Reactions.Where(x => x.ReactedByMe == true).ToList())
        {
            if (string.Equals(r.SmileName, smile, StringComparison.OrdinalIgnoreCase))
                return;
            r.ReactedByMe = false;
            if (r.Count is > 1)
                r.Count--;
            else
                msg.Reactions.Remove(r);
        }

        var existing = msg.Reactions.FirstOrDefault(r =>
            string.Equals(r.SmileName, smile, StringComparison.OrdinalIgnoreCase));
        if (existing != null)
        {
            // A missing count is taken as 0, so the entry ends at 1.
            existing.Count = (existing.Count ?? 0) + 1;
            existing.ReactedByMe = true;
        }
        else
        {
            msg.Reactions.Add(new MessageReactionDto
            {
                SmileName = smile,
                Count = 1,
                ReactedByMe = true
            });
        }
    }

    /// <summary>
    /// Copies the trimmed text of the row. Image-only or empty messages report that there is
    /// nothing to copy.
    /// </summary>
    public void CopyMessage(MessageRowVm? row)
    {
        var text = row?.Source.PlainText?.Trim();
        if (string.IsNullOrEmpty(text))
        {
            Status = "Нечего копировать";
            return;
        }

        try
        {
            Clipboard.SetText(text);
            Status = "Скопировано";
        }
        catch (Exception ex)
        {
            Status = ex.Message;
        }
    }

    /// <summary>
    /// Starts a reply to a server-confirmed message and drops any edit. With a quote, the message's
    /// text is kept and sent as the quote; the banner names the sender or falls back to a generic
    /// label.
    /// </summary>
    public void BeginReply(MessageRowVm? row, bool withQuote = false)
    {
        var msg = row?.Source;
        if (msg == null || msg.Id <= 0)
            return;
        _replyToMessageId = msg.Id;
        _editingMessageId = null;
        _replyQuoteText = withQuote ? (msg.PlainText ?? "") : null;
        var who = msg.SenderDisplayName ?? "сообщение";
        ReplyBanner = withQuote ? $"Цитата: {who}" : $"Ответ: {who}";
        HasReplyOrEdit = true;
    }

    /// <summary>
    /// Enters edit mode for a server-confirmed message: the composer is filled with its text and
    /// any reply is dropped. The next send goes to EditMessageAsync.
    /// </summary>
    public void BeginEdit(MessageRowVm? row)
    {
        var msg = row?.Source;
        if (msg == null || msg.Id <= 0)
            return;
        _editingMessageId = msg.Id;
        _replyToMessageId = null;
        _replyQuoteText = null;
        ComposerText = msg.PlainText ?? "";
        ReplyBanner = "Редактирование";
        HasReplyOrEdit = true;
    }

    private void ClearReplyOrEdit()
    {
        _replyToMessageId = null;
        _replyQuoteText = null;
        _editingMessageId = null;
        ReplyBanner = null;
        HasReplyOrEdit = false;
    }

    /// <summary>
    /// Flips the favorite mark on the server first; the local flag changes only after the call
    /// succeeds, so a failure leaves the row unchanged.
    /// </summary>
    public async Task ToggleFavoriteAsync(MessageRowVm? row)
    {
        var msg = _live.FirstOrDefault(m => m.Id == row?.Source.Id);
        if (msg == null || msg.Id <= 0)
            return;
        try
        {
            if (msg.IsFavorite == true)
            {
                await _api.UnfavoriteMessageAsync(Chat.Id, msg.Id);
                msg.IsFavorite = false;
                Status = "Убрано из избранного";
            }
            else
            {
                await _api.FavoriteMessageAsync(Chat.Id, msg.Id);
                msg.IsFavorite = true;
                Status = "В избранном";
            }

            // IsFavorite is not in the fingerprint, so it is cleared to force the row rebuild.
            _lastPublishFp = null;
            Publish(_live);
        }
        catch (Exception ex)
        {
            Status = ex.Message;
        }
    }

    [RelayCommand]
    private async Task FavoriteAsync(MessageRowVm? row)
    {
        await ToggleFavoriteAsync(row);
    }

    [RelayCommand]
    public async Task DeleteForMeAsync(MessageRowVm? row)
    {
        var msg = row?.Source;
        if (msg == null || msg.Id <= 0)
            return;
        try
        {
            await _api.DeleteMessageAsync(Chat.Id, msg.Id, "me");
            _ = CancelLocalReminderAsync(msg.Id);
            _live = _live.Where(m => m.Id != msg.Id).ToList();
            Publish(_live);
            var uin = _session.State.Uin ?? 0;
            await _cache.SaveAsync(_cache.ChatMessagesKey(uin, Chat.Id), _live.Where(m => m.Id > 0).ToList());
        }
        catch (Exception ex)
        {
            Status = ex.Message;
        }
    }

    /// <summary>
    /// Deletes for all participants but keeps the entry in _live as a marked, text-less tombstone,
    /// so the row stays in place.
    /// </summary>
    public async Task DeleteForEveryoneAsync(MessageRowVm? row)
    {
        var msg = _live.FirstOrDefault(m => m.Id == row?.Source.Id);
        if (msg == null || msg.Id <= 0)
            return;
        try
        {
            await _api.DeleteMessageAsync(Chat.Id, msg.Id, "everyone");
            msg.IsDeletedForEveryone = true;
            msg.DeletedAt = DateTimeOffset.UtcNow.ToString("O");
            msg.PlainText = null;
            _ = CancelLocalReminderAsync(msg.Id);
            _lastPublishFp = null;
            Publish(_live);
        }
        catch (Exception ex)
        {
            Status = ex.Message;
        }
    }

    /// <summary>
    /// A message counts as pinned if its own flag is set or the chat names it as pinned. Unpinning
    /// clears the chat's pin only when it pointed at this message; pinning makes it the only pinned
    /// message in _live and in the chat.
    /// </summary>
    public async Task TogglePinAsync(MessageRowVm? row)
    {
        var msg = _live.FirstOrDefault(m => m.Id == row?.Source.Id);
        if (msg == null || msg.Id <= 0)
            return;
        var wasPinned = msg.IsPinned == true || Chat.PinnedMessageId == msg.Id;
        try
        {
            if (wasPinned)
            {
                await _api.UnpinMessageAsync(Chat.Id, msg.Id);
                msg.IsPinned = false;
                if (Chat.PinnedMessageId == msg.Id)
                {
                    Chat.PinnedMessageId = null;
                    Chat.HasPinnedMessage = false;
                }

                Status = "Сообщение откреплено";
            }
            else
            {
                await _api.PinMessageAsync(Chat.Id, msg.Id);
                foreach (var m in _live)
                    m.IsPinned = m.Id == msg.Id;
                Chat.PinnedMessageId = msg.Id;
                Chat.HasPinnedMessage = true;
                Status = "Сообщение закреплено";
            }

            _lastPublishFp = null;
            Publish(_live);
        }
        catch (Exception ex)
        {
            Status = ex.Message;
        }
    }

    public async Task ForwardMessageAsync(MessageRowVm? row, Window? owner)
    {
        var msg = row?.Source;
        if (msg == null || msg.Id <= 0)
            return;
        // Checked before loading the chat list, so an unforwardable message needs no network call.
        var body = PlainBodyForForward(msg);
        if (body == null)
        {
            Status = "Нельзя переслать это сообщение (устаревший формат или локальное фото)";
            return;
        }

        IReadOnlyList<ChatDto> chats;
        try
        {
            chats = await _api.GetChatsAsync();
        }
        catch (Exception ex)
        {
            Status = ex.Message;
            return;
        }

        // Offers every chat but this one that is shown in the chat list, leaves out channels the
        // user cannot post to, and puts the most recently active first.
        var dest = chats
            .Where(c => c.Id != Chat.Id && c.ShouldShowInChatList)
            .Where(c => c.IsChannel != true || c.CanWriteMessages == true)
            .OrderByDescending(c => c.LastMessageAt)
            .ToList();
        var ownerWin = owner ?? Application.Current?.MainWindow;
        if (ownerWin == null)
            return;
        var chat = Windows.MessageActionDialogs.PickForwardTarget(ownerWin, dest);
        if (chat == null)
            return;
        try
        {
            // Sends the extracted text with the original type and a new client id, so each forward
            // is a separate outgoing message.
            await _api.ForwardMessageAsync(chat.Id, Chat.Id, msg.Id, body, msg.MessageType ?? "text", Guid.NewGuid().ToString("N"));
            Status = $"Переслано в «{chat.Title}»";
        }
        catch (Exception ex)
        {
            Status = ex.Message;
        }
    }

    /// <summary>
    /// Sets, changes or removes a reminder for a message. When one already exists, Yes removes it,
    /// Cancel does nothing, and No goes on to choose a new time. The reminder is stored on the
    /// server first, then scheduled in the local watchdog.
    /// </summary>
    public async Task ScheduleReminderAsync(MessageRowVm? row, Window? owner)
    {
        var msg = row?.Source;
        if (msg == null || msg.Id <= 0)
            return;
        var ownerWin = owner ?? Application.Current?.MainWindow;
        if (ownerWin == null)
            return;
        if (Services.MessageReminderWatchdog.Shared.GetTriggerAtMs(Chat.Id, msg.Id) != null)
        {
            var unset = MessageBox.Show(ownerWin,
                "Напоминание уже установлено.\nДа — снять, Нет — изменить время, Отмена — ничего.",
                "Напоминание", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
            if (unset == MessageBoxResult.Cancel)
                return;
            if (unset == MessageBoxResult.Yes)
            {
                await CancelLocalReminderAsync(msg.Id);
                Status = "Напоминание снято";
                return;
            }
        }
        var when = Windows.MessageActionDialogs.PickReminderTime(ownerWin);
        if (when == null)
            return;
        // The preview falls back from text to caption to a fixed label and is cut to its first 160
        // characters.
        var preview = (msg.PlainText ?? msg.ImageCaption ?? "Сообщение").Trim();
        if (preview.Length > 160)
            preview = preview[..160];
        try
        {
            await _api.PutMessageReminderAsync(Chat.Id, msg.Id, when.Value, preview);
            Services.MessageReminderWatchdog.Shared.Schedule(Chat.Id, msg.Id, when.Value, preview);
            Status = $"Напоминание: {when.Value.LocalDateTime:dd.MM HH:mm}";
        }
        catch (Exception ex)
        {
            Status = ex.Message;
        }
    }

    /// <summary>
    /// Removes the local schedule first, so it stops even when the server call fails; that failure
    /// is ignored.
    /// </summary>
    private async Task CancelLocalReminderAsync(long messageId)
    {
        Services.MessageReminderWatchdog.Shared.Cancel(Chat.Id, messageId);
        try { await _api.DeleteMessageReminderAsync(Chat.Id, messageId); } catch { }
    }

    /// <summary>
    /// Gives the text to forward, or null when there is none. Image, video and media messages fall
    /// back to their caption when the text is empty. Bodies starting with file: or content: are
    /// refused because they point at local files. Example: an image with empty text and caption
    /// "hi" gives "hi".
    /// </summary>
    private static string? PlainBodyForForward(ChatMessageDto msg)
    {
        var kind = (msg.MessageType ?? "").ToLowerInvariant();
        var text = msg.PlainText?.Trim();
        if (string.IsNullOrEmpty(text))
            text = null;
        var cap = msg.ImageCaption?.Trim();
        if (string.IsNullOrEmpty(cap))
            cap = null;
        var raw = (kind is "image" or "video" or "media")
            ? (text ?? cap)
            : text;
        if (string.IsNullOrEmpty(raw))
            return null;
        if (raw.StartsWith("file:", StringComparison.OrdinalIgnoreCase) ||
            raw.StartsWith("content:", StringComparison.OrdinalIgnoreCase))
            return null;
        return raw;
    }

    /// <summary>
    /// Makes IsPinned follow Chat.PinnedMessageId: only the message with that id is flagged, and
    /// with no pinned id none is.
    /// </summary>
    private void SyncPinnedFromChat()
    {
        var pinned = Chat.PinnedMessageId;
        foreach (var m in _live)
            m.IsPinned = pinned.HasValue && m.Id == pinned.Value;
    }

    /// <summary>
    /// Handles one server-sent event. Events that name another chat are ignored, while events with
    /// no chat_id are treated as belonging to this one. Unknown event names are ignored.
    /// </summary>
    public void HandleSse(string eventName, System.Text.Json.JsonElement data)
    {
        if (_detached) return;
        long? evChat = null;
        if (TryParseLong(data, "chat_id", out var evChatId))
            evChat = evChatId;
        if (evChat is { } cid && cid != Chat.Id)
            return;
        if (eventName == "new_message")
        {
            // The id is noted as a hint even when the event cannot be mapped into a message, so
            // the next soft refresh knows to fetch it.
            if (TryParseLong(data, "message_id", out var hintId) || TryParseLong(data, "id", out hintId))
            {
                _hints.Note(
                    Chat.Id,
                    hintId,
                    OptStr(data, "message_preview") ?? OptStr(data, "plain_text"),
                    OptStr(data, "message_type"));
            }
            // A mapped event gives a partial message marked "list_preview", which shows until the
            // full message arrives.
            var mapped = TryMapSseMessage(data);
            if (mapped != null)
            {
                EnrichIncomingDisplay(mapped);
                _live = ChatMessageMerge.OverlayLive([mapped], _live).ToList();
                // A row is added or rebuilt unless _live already holds a full, non-preview copy of
                // the same id, in which case the preview does not change the view.
                if (!string.Equals(mapped.LocalStatus, "list_preview", StringComparison.OrdinalIgnoreCase) ||
                    !_live.Any(m => m.Id == mapped.Id && m.LocalStatus != "list_preview"))
                    AppendOrRefreshIncoming(mapped);
                if (!IsOwnMessage(mapped))
                    PeerMessageArrived?.Invoke();
            }
            else if (!IsOwnSseSender(data))
                PeerMessageArrived?.Invoke();
            // Every new-message event ends in a debounced fetch that replaces the preview with the
            // full server message.
            ScheduleSoftRefresh();
            return;
        }
        if (eventName == "message_edited")
        {
            if (TryParseLong(data, "message_id", out var editId) || TryParseLong(data, "id", out editId))
            {
                var hintText = OptStr(data, "plain_text") ?? OptStr(data, "message_preview");
                _hints.Note(Chat.Id, editId, hintText, OptStr(data, "message_type"));
                var local = _live.FirstOrDefault(m => m.Id == editId);
                // Edit text from the event is applied at once when the message is loaded and the
                // text is not blank; the refresh below confirms it from the server.
                if (local != null && !string.IsNullOrWhiteSpace(hintText))
                {
                    local.PlainText = hintText;
                    local.EditedAt = OptStr(data, "edited_at") ?? DateTimeOffset.UtcNow.ToString("O");
                    _lastPublishFp = null;
                    Publish(_live);
                }
            }
            ScheduleSoftRefresh();
            return;
        }
        if (eventName == "message_reactions")
        {
            // Reaction events only trigger a peek of the newest 40 messages, which copies changed
            // reactions into _live.
            _ = RefreshReceiptsPeekAsync();
            return;
        }
        // An event without a readable message_id is ignored here.
        if (eventName == "message_deleted" && TryParseLong(data, "message_id", out var delId))
        {
            _live = _live.Where(m => m.Id != delId).ToList();
            Publish(_live);
            ScheduleSoftRefresh();
            return;
        }
        if (eventName == "typing")
        {
            var typing = true;
            if (data.TryGetProperty("typing", out var typProp))
            {
                // Any non-false value keeps the indicator on. Numbers count as typing unless zero;
                // strings unless "0", "false" or "False"; a missing property or any other kind
                // counts as typing.
                typing = typProp.ValueKind switch
                {
                    System.Text.Json.JsonValueKind.False => false,
                    System.Text.Json.JsonValueKind.True => true,
                    System.Text.Json.JsonValueKind.Number =>
                        typProp.TryGetInt64(out var n) && n != 0,
                    System.Text.Json.JsonValueKind.String =>
                        typProp.GetString() is not ("0" or "false" or "False"),
                    _ => true
                };
            }
            if (!typing)
            {
                RestoreBaseSubtitle();
                return;
            }
            var name = OptStr(data, "display_name");
            // Shows who is typing, or a generic text without a name. The timer set below brings
            // back the base subtitle if no stop event arrives.
            Subtitle = string.IsNullOrWhiteSpace(name) ? "печатает…" : $"{name} пишет...";
            ScheduleTypingClear();
            return;
        }
        if (eventName == "contact_presence" && data.TryGetProperty("is_online", out var online))
        {
            // Presence changes the base subtitle, so it also survives the end of the typing
            // indicator.
            _baseSubtitle = online.ValueKind == System.Text.Json.JsonValueKind.True ? "в сети" : "не в сети";
            RestoreBaseSubtitle();
        }
    }

    public void RequestSoftRefresh() => ScheduleSoftRefresh();

    /// <summary>
    /// Restarts a 150 ms debounce, cancelling the one still waiting. Example: three events 50 ms
    /// apart cancel the first two waits, so only one refresh runs, 150 ms after the last event.
    /// </summary>
    private void ScheduleSoftRefresh(bool fullTail = false)
    {
        if (_detached) return;
        _refreshDebounce?.Cancel();
        var cts = new CancellationTokenSource();
        _refreshDebounce = cts;
        _ = DebouncedSoftRefreshAsync(fullTail, cts.Token);
    }

    private async Task DebouncedSoftRefreshAsync(bool fullTail, CancellationToken ct)
    {
        try { await Task.Delay(150, ct); }
        catch (OperationCanceledException) { return; }
        await SoftRefreshAsync(fullTail);
    }

    /// <summary>
    /// Fetches what changed and merges it into _live. With an event hint, it fetches around the
    /// hinted id and then up to three pages after it; without a hint, it fetches after the newest
    /// confirmed id; with fullTail, it fetches the newest 40. Errors are swallowed and the gate is
    /// always released.
    /// </summary>
    private async Task SoftRefreshAsync(bool fullTail = false)
    {
        // The generation is taken before waiting on the gate. Example: calls A, B and C get 1, 2
        // and 3; A runs but stops at its next check because the value is now 3; B then gets the
        // gate, sees 2 ≠ 3 and returns; only C does the full merge.
        var gen = Interlocked.Increment(ref _refreshGen);
        await _refreshGate.WaitAsync();
        try
        {
            if (_detached || gen != Volatile.Read(ref _refreshGen))
                return;

            var background = !IsWindowActive;
            var pendingIds = _hints.PendingIds(Chat.Id);
            var hintMax = _hints.LatestId(Chat.Id);
            List<ChatMessageDto> remote;
            // With a pending hint, the first request is anchored on the newest hinted id.
            if (!fullTail && hintMax is > 0)
            {
                var anchor = hintMax.Value;
                remote = (await _api.GetMessagesAsync(
                    Chat.Id,
                    null,
                    anchor,
                    limit: 40,
                    background: background)).ToList();
                var afterId = AfterIdForIncomingDelta(remote, anchor);
                // At most three follow-up pages. The loop stops early on an empty page, when the
                // highest id does not grow, or when every id noted by events is present.
                for (var round = 0; round < 3; round++)
                {
                    if (_detached || gen != Volatile.Read(ref _refreshGen))
                        return;
                    var next = await _api.GetMessagesAsync(
                        Chat.Id,
                        afterId: afterId,
                        limit: 40,
                        background: background);
                    if (next.Count == 0)
                        break;
                    remote = ChatMessageMerge.OverlayLive(next, remote).ToList();
                    // The next starting id is the highest positive id fetched so far; with none,
                    // the current one is kept and the check below ends the loop.
                    var nextAfter = remote.Where(m => m.Id > 0).Select(m => m.Id).DefaultIfEmpty(afterId).Max();
                    if (nextAfter <= afterId)
                        break;
                    afterId = nextAfter;
                    if (pendingIds.Count == 0 || pendingIds.All(id => remote.Any(m => m.Id == id)))
                        break;
                }
            }
            else if (!fullTail)
            {
                // Preview entries are left out of the anchor, since their id came from an event
                // and messages before it may still be missing.
                var anchor = _live.Where(m => m.Id > 0 && !IsListPreview(m)).Select(m => m.Id).DefaultIfEmpty(0).Max();
                if (anchor > 0)
                {
                    remote = (await _api.GetMessagesAsync(Chat.Id, afterId: anchor, limit: 40, background: background)).ToList();
                    // Nothing newer exists, but receipts, edits and reactions on held messages may
                    // still have changed, so a peek is made instead.
                    if (remote.Count == 0)
                    {
                        await RefreshReceiptsPeekAsync();
                        return;
                    }
                }
                else
                {
                    remote = (await _api.GetMessagesAsync(Chat.Id, limit: 40, background: background)).ToList();
                }
            }
            else
            {
                remote = (await _api.GetMessagesAsync(Chat.Id, limit: 40, background: background)).ToList();
            }

            if (_detached || gen != Volatile.Read(ref _refreshGen))
                return;

            _live = ChatMessageMerge.OverlayLive(remote, _live).ToList();
            SyncPinnedFromChat();
            // Tells the hint store which ids are now present as full messages, so they no longer
            // count as pending.
            _hints.ConfirmPresent(
                Chat.Id,
                _live.Where(m => m.Id > 0 && !IsListPreview(m)).Select(m => m.Id));
            Publish(_live);
            var uin = _session.State.Uin ?? 0;
            _ = _cache.SaveAsync(
                _cache.ChatMessagesKey(uin, Chat.Id),
                _live.Where(m => m.Id > 0 && !IsListPreview(m)).ToList());
            // Only an active window marks messages as read; in the background the cache is saved
            // without it.
            if (IsWindowActive)
                _ = PersistCacheAndMarkReadAsync(uin);
        }
        catch
        {
            // ignore refresh errors
        }
        finally
        {
            _refreshGate.Release();
        }
    }

    /// <summary>
    /// Lightweight sync: fetches the newest 40 messages and copies read time, delivery time,
    /// reactions, media reactions, edit time and text onto held messages with the same id. Blank
    /// server values never overwrite local ones, and preview text is not replaced here. It
    /// republishes only when something changed.
    /// </summary>
    private async Task RefreshReceiptsPeekAsync()
    {
        try
        {
            var remote = await _api.GetMessagesAsync(Chat.Id, limit: 40, background: true);
            if (_detached)
                return;
            var byId = remote.Where(m => m.Id > 0).ToDictionary(m => m.Id);
            var changed = false;
            foreach (var msg in _live)
            {
                if (msg.Id <= 0 || !byId.TryGetValue(msg.Id, out var fresh))
                    continue;
                if (!string.IsNullOrWhiteSpace(fresh.ReadAt) && fresh.ReadAt != msg.ReadAt)
                {
                    msg.ReadAt = fresh.ReadAt;
                    changed = true;
                }

                if (!string.IsNullOrWhiteSpace(fresh.DeliveredAt) && fresh.DeliveredAt != msg.DeliveredAt)
                {
                    msg.DeliveredAt = fresh.DeliveredAt;
                    changed = true;
                }
                if (fresh.Reactions != null && !ReactionsEqual(msg.Reactions, fresh.Reactions))
                {
                    msg.Reactions = fresh.Reactions;
                    changed = true;
                }
                if (fresh.MediaReactions != null && !MediaReactionsEqual(msg.MediaReactions, fresh.MediaReactions))
                {
                    msg.MediaReactions = fresh.MediaReactions;
                    changed = true;
                }
                if (!string.IsNullOrWhiteSpace(fresh.EditedAt) && fresh.EditedAt != msg.EditedAt)
                {
                    msg.EditedAt = fresh.EditedAt;
                    changed = true;
                }
                if (!string.IsNullOrWhiteSpace(fresh.PlainText)
                    && !string.Equals(fresh.PlainText, msg.PlainText, StringComparison.Ordinal)
                    && !IsListPreview(msg))
                {
                    msg.PlainText = fresh.PlainText;
                    changed = true;
                }
            }

            if (changed)
            {
                _lastPublishFp = null;
                Publish(_live);
            }
        }
        catch
        {
            // ignore peek errors
        }
    }

    /// <summary>
    /// Compares two reaction lists position by position, smile names ignoring case. The same
    /// reactions in another order count as different, which only costs an extra publish.
    /// </summary>
    private static bool ReactionsEqual(List<MessageReactionDto>? a, List<MessageReactionDto>? b)
    {
        if (ReferenceEquals(a, b)) return true;
        if (a == null || b == null) return a == null && b == null;
        if (a.Count != b.Count) return false;
        for (var i = 0; i < a.Count; i++)
        {
            if (!string.Equals(a[i].SmileName, b[i].SmileName, StringComparison.OrdinalIgnoreCase) ||
                a[i].Count != b[i].Count || a[i].ReactedByMe != b[i].ReactedByMe)
                return false;
        }

        return true;
    }

    /// <summary>
    /// Same rule as ReactionsEqual for per-media reactions: equal length, and each position equal
    /// in media, user, sender and smile name.
    /// </summary>
    private static bool MediaReactionsEqual(List<MessageMediaReactionDto>? a, List<MessageMediaReactionDto>? b)
    {
        if (ReferenceEquals(a, b)) return true;
        if (a == null || b == null) return a == null && b == null;
        if (a.Count != b.Count) return false;
        for (var i = 0; i < a.Count; i++)
        {
            if (a[i].MediaId != b[i].MediaId || a[i].UserId != b[i].UserId ||
                a[i].SenderUin != b[i].SenderUin ||
                !string.Equals(a[i].SmileName, b[i].SmileName, StringComparison.OrdinalIgnoreCase))
                return false;
        }

        return true;
    }

    /// <summary>
    /// Picks the id to fetch after so the next page includes the hinted message. If the page holds
    /// the hint, the highest id below it is used; otherwise the page's highest id; with no positive
    /// ids, hint minus one. Examples: hint 105 with ids 100, 103, 105 gives 103; ids 90 to 99 give
    /// 99; an empty page gives 104.
    /// </summary>
    private static long AfterIdForIncomingDelta(
        IReadOnlyList<ChatMessageDto> remote,
        long hintId)
    {
        if (remote.Any(m => m.Id == hintId))
        {
            var before = remote.Where(m => m.Id > 0 && m.Id < hintId).Select(m => m.Id)
                .DefaultIfEmpty(0)
                .Max();
            return before > 0 ? before : Math.Max(0, hintId - 1);
        }

        var maxId = remote.Where(m => m.Id > 0).Select(m => m.Id).DefaultIfEmpty(0).Max();
        return maxId > 0 ? maxId : Math.Max(0, hintId - 1);
    }

    private static bool IsListPreview(ChatMessageDto m) =>
        string.Equals(m.LocalStatus, "list_preview", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Starts polling receipts every 12 seconds at background priority on the UI dispatcher.
    /// Without an application dispatcher no timer is created, and an earlier timer is always
    /// stopped first, so at most one runs.
    /// </summary>
    private void StartReceiptTimer()
    {
        StopReceiptTimer();
        var d = Application.Current?.Dispatcher;
        if (d == null) return;
        _receiptTimer = new DispatcherTimer(DispatcherPriority.Background, d)
        {
            Interval = TimeSpan.FromSeconds(ReceiptRefreshSeconds)
        };
        _receiptTimer.Tick += (_, _) =>
        {
            if (!_detached)
                _ = RefreshReceiptsPeekAsync();
        };
        _receiptTimer.Start();
    }

    private void StopReceiptTimer()
    {
        if (_receiptTimer == null)
            return;
        _receiptTimer.Stop();
        _receiptTimer = null;
    }

    /// <summary>
    /// Restarts the 4.5 second countdown on each typing event, so the indicator disappears 4.5
    /// seconds after the last one.
    /// </summary>
    private void ScheduleTypingClear()
    {
        StopTypingClearTimer();
        var d = Application.Current?.Dispatcher;
        if (d == null) return;
        _typingClearTimer = new DispatcherTimer(DispatcherPriority.Background, d)
        {
            Interval = TimeSpan.FromMilliseconds(TypingClearMs)
        };
        _typingClearTimer.Tick += (_, _) =>
        {
            StopTypingClearTimer();
            RestoreBaseSubtitle();
        };
        _typingClearTimer.Start();
    }

    private void StopTypingClearTimer()
    {
        if (_typingClearTimer == null)
            return;
        _typingClearTimer.Stop();
        _typingClearTimer = null;
    }

    private void RestoreBaseSubtitle()
    {
        Subtitle = _baseSubtitle;
    }

    /// <summary>
    /// Builds a partial message from an event, or null. The id comes from "id" when that property
    /// exists (a value that does not parse then gives null), otherwise from "message_id". Chat id
    /// and sender accept numbers or numeric strings. Without text and without attachments nothing
    /// is returned, and any parse error also yields null.
    /// </summary>
    private static ChatMessageDto? TryMapSseMessage(System.Text.Json.JsonElement data)
    {
        try
        {
            long id = 0;
            if (data.TryGetProperty("id", out _))
                TryParseLong(data, "id", out id);
            else if (data.TryGetProperty("message_id", out var midEl))
            {
                if (midEl.ValueKind == System.Text.Json.JsonValueKind.Number)
                    midEl.TryGetInt64(out id);
                else if (midEl.ValueKind == System.Text.Json.JsonValueKind.String &&
                         long.TryParse(midEl.GetString(), out var m))
                    id = m;
            }

            if (id <= 0)
                return null;

            long? chatId = null;
            if (data.TryGetProperty("chat_id", out var cidEl))
            {
                if (cidEl.ValueKind == System.Text.Json.JsonValueKind.Number && cidEl.TryGetInt64(out var c))
                    chatId = c;
                else if (cidEl.ValueKind == System.Text.Json.JsonValueKind.String &&
                         long.TryParse(cidEl.GetString(), out var c2))
                    chatId = c2;
            }

            long? senderUin = null;
            if (data.TryGetProperty("sender_uin", out var uinEl))
            {
                if (uinEl.ValueKind == System.Text.Json.JsonValueKind.Number && uinEl.TryGetInt64(out var u))
                    senderUin = u;
                else if (uinEl.ValueKind == System.Text.Json.JsonValueKind.String &&
                         long.TryParse(uinEl.GetString(), out var u2))
                    senderUin = u2;
            }

            // Text falls back from message_preview to plain_text to body; a missing type defaults
            // to "text" and a missing time to now.
            var text = OptStr(data, "message_preview") ?? OptStr(data, "plain_text") ?? OptStr(data, "body");
            var msgType = OptStr(data, "message_type") ?? "text";
            var createdAt = OptStr(data, "created_at") ?? DateTimeOffset.UtcNow.ToString("O");
            var clientId = OptStr(data, "client_message_id");
            var senderAvatar = OptStr(data, "sender_avatar_url");
            var senderName = OptStr(data, "sender_display_name")
                             ?? OptStr(data, "display_name") ?? OptStr(data, "sender_name");
            List<MediaDescriptorDto>? attachments = null;
            var attachRaw = OptStr(data, "attachments_json");
            // Attachment JSON that fails to parse is ignored, and the single media_id fallback
            // below may apply instead.
            if (!string.IsNullOrWhiteSpace(attachRaw))
            {
                try
                {
                    attachments = System.Text.Json.JsonSerializer.Deserialize<List<MediaDescriptorDto>>(
                        attachRaw,
                        new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                }
                catch
                {
                    /* ignore */
                }
            }
            // A lone media_id with no attachment list becomes one descriptor whose preview and
            // full URL are the same relative media path; AbsoluteUrl later joins it with the base
            // URL.
            if ((attachments == null || attachments.Count == 0) &&
                TryParseLong(data, "media_id", out var singleMediaId) &&
                singleMediaId > 0)
            {
                var mediaKind = string.Equals(msgType, "video", StringComparison.OrdinalIgnoreCase)
                    ? "video"
                    : "image";
                attachments =
                [
                    new MediaDescriptorDto
                    {
                        Id = singleMediaId,
                        Kind = mediaKind,
                        PreviewUrl = $"bff/api/media/{singleMediaId}",
                        FullUrl = $"bff/api/media/{singleMediaId}"
                    }
                ];
            }
            if (string.IsNullOrWhiteSpace(text) && (attachments == null || attachments.Count == 0))
                return null;
            int? albumSlots = null;
            if (TryParseLong(data, "album_count", out var ac) && ac > 0)
                albumSlots = (int)ac;
            return new ChatMessageDto
            {
                Id = id,
                ChatId = chatId ?? 0,
                SenderUin = senderUin,
                SenderDisplayName = senderName,
                SenderAvatarUrl = senderAvatar,
                PlainText = text,
                MessageType = msgType,
                CreatedAt = createdAt,
                ClientMessageId = clientId,
                Attachments = attachments,
                ImageAlbumSlotCount = albumSlots,
                LocalStatus = "list_preview"
            };
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Reads a property as text: a blank string gives null, a number gives its text, and any other
    /// kind gives null.
    /// </summary>
    private static string? OptStr(System.Text.Json.JsonElement data, string name)
    {
        if (!data.TryGetProperty(name, out var el))
            return null;
        if (el.ValueKind == System.Text.Json.JsonValueKind.String)
        {
            var s = el.GetString();
            return string.IsNullOrWhiteSpace(s) ? null : s;
        }
        if (el.ValueKind == System.Text.Json.JsonValueKind.Number)
            return el.ToString();
        return null;
    }

    /// <summary>
    /// Accepts a JSON number or a numeric string. Value is 0 whenever false is returned.
    /// </summary>
    private static bool TryParseLong(System.Text.Json.JsonElement data, string name, out long value)
    {
        value = 0;
        if (!data.TryGetProperty(name, out var el))
            return false;
        if (el.ValueKind == System.Text.Json.JsonValueKind.Number)
            return el.TryGetInt64(out value);
        return el.ValueKind == System.Text.Json.JsonValueKind.String &&
               long.TryParse(el.GetString(), out value);
    }

    /// <summary>
    /// Negative ids count as the user's own; otherwise the sender must equal the session's user id,
    /// and with no user id nothing is own.
    /// </summary>
    private bool IsOwnMessage(ChatMessageDto m)
    {
        if (m.Id < 0) return true;
        return _session.State.Uin is long uin && m.SenderUin == uin;
    }

    private bool IsOwnSseSender(System.Text.Json.JsonElement data)
    {
        if (TryParseLong(data, "sender_uin", out var uin) &&
            _session.State.Uin is long my)
            return uin == my;
        return false;
    }

    /// <summary>
    /// Appends rows at the end without rebuilding. A day header is added when the message's day
    /// label differs from the last header shown. Each row is built from the live object, with the
    /// last non-header row as its predecessor and no successor.
    /// </summary>
    private void AppendRowsFast(IReadOnlyList<ChatMessageDto> added)
    {
        if (added.Count == 0)
            return;
        var myUin = _session.State.Uin;
        var myAvatar = AbsoluteUrl(_session.State.AvatarUrl);
        var peerAvatarFallback = MessagePeerAvatarFallback();
        var baseUrl = _session.State.BaseUrl.TrimEnd('/');
        foreach (var m in added)
        {
            var prev = Messages.LastOrDefault(r => !r.IsDateHeader)?.Source;
            var day = ParseTime(m.CreatedAt)?.LocalDateTime.Date;
            var lastHeader = Messages.LastOrDefault(r => r.IsDateHeader)?.DateLabel;
            var label = day == null ? null : FormatDayLabel(day.Value);
            if (label != null && label != lastHeader)
                Messages.Add(MessageRowVm.DateHeader(label));
            Messages.Add(MessageRowVm.FromSeries(
                m, prev, null, myUin, _session.State.UserId, Chat,
                AbsoluteUrl, PreferLocalMediaUrl, myAvatar, peerAvatarFallback, baseUrl));
        }
        IsEmpty = false;
    }

    /// <summary>
    /// Avoids duplicate rows: if a row already has the same server id or client id, the whole list
    /// is rebuilt from _live instead of appending.
    /// </summary>
    private void AppendOrRefreshIncoming(ChatMessageDto mapped)
    {
        if (Messages.Any(r => !r.IsDateHeader && r.Source.Id > 0 && r.Source.Id == mapped.Id))
        {
            _lastPublishFp = null;
            Publish(_live);
            return;
        }
        if (!string.IsNullOrWhiteSpace(mapped.ClientMessageId) &&
            Messages.Any(r => !r.IsDateHeader &&
                              string.Equals(r.Source.ClientMessageId, mapped.ClientMessageId, StringComparison.Ordinal)))
        {
            _lastPublishFp = null;
            Publish(_live);
            return;
        }
        AppendRowsFast([mapped]);
    }

    /// <summary>
    /// In private chats, an incoming message without a sender name or avatar takes the chat's title
    /// and list avatar. The user's own messages are left unchanged.
    /// </summary>
    private void EnrichIncomingDisplay(ChatMessageDto m)
    {
        if (IsOwnMessage(m))
            return;
        if (string.IsNullOrWhiteSpace(m.SenderDisplayName) && Chat.IsPrivate &&
            !string.IsNullOrWhiteSpace(Chat.Title))
            m.SenderDisplayName = Chat.Title;
        if (string.IsNullOrWhiteSpace(m.SenderAvatarUrl) && Chat.IsPrivate &&
            !string.IsNullOrWhiteSpace(Chat.ListAvatarUrl))
            m.SenderAvatarUrl = Chat.ListAvatarUrl;
    }

    /// <summary>
    /// Replaces the placeholder row with the given client id in place, so only that row changes.
    /// When no such row exists, or no message is found to build from, the list is rebuilt instead.
    /// A null server copy means the _live entry is used, for example to show the failed state.
    /// </summary>
    private void ReplacePendingRow(string clientMessageId, ChatMessageDto? server)
    {
        var idx = -1;
        for (var i = 0; i < Messages.Count; i++)
        {
            if (!Messages[i].IsDateHeader &&
                string.Equals(Messages[i].Source.ClientMessageId, clientMessageId, StringComparison.Ordinal))
            {
                idx = i;
                break;
            }
        }

        if (idx < 0)
        {
            Publish(_live);
            return;
        }

        var full = server ?? _live.FirstOrDefault(m =>
            string.Equals(m.ClientMessageId, clientMessageId, StringComparison.Ordinal));
        if (full == null)
        {
            Publish(_live);
            return;
        }

        var myUin = _session.State.Uin;
        var myAvatar = AbsoluteUrl(_session.State.AvatarUrl);
        var peerAvatarFallback = MessagePeerAvatarFallback();
        var baseUrl = _session.State.BaseUrl.TrimEnd('/');
        ChatMessageDto? prev = null;
        // The row's predecessor is the nearest earlier non-header row, matching what FromSeries
        // got when the row was first appended.
        for (var i = idx - 1; i >= 0; i--)
        {
            if (!Messages[i].IsDateHeader)
            {
                prev = Messages[i].Source;
                break;
            }
        }

        Messages[idx] = MessageRowVm.FromSeries(
            full, prev, null, myUin, _session.State.UserId, Chat,
            AbsoluteUrl, PreferLocalMediaUrl, myAvatar, peerAvatarFallback, baseUrl);
    }

    private string? MessagePeerAvatarFallback()
    {
        if (!Chat.IsPrivate)
            return null;
        return AbsoluteUrl(Chat.ListAvatarUrl);
    }

    /// <summary>
    /// Rebuilds all rows from a message list. Empty preview entries are dropped, a fingerprint of
    /// the visible fields skips the rebuild when nothing changed, and rows are built from snapshots
    /// with a day header wherever the local date changes. Messages is then cleared and filled
    /// again.
    /// </summary>
    private void Publish(IEnumerable<ChatMessageDto> list, int? takeLast = null)
    {
        var myUin = _session.State.Uin;
        var myAvatar = AbsoluteUrl(_session.State.AvatarUrl);
        var peerAvatarFallback = MessagePeerAvatarFallback();
        var baseUrl = _session.State.BaseUrl.TrimEnd('/');
        var dated = list as IList<ChatMessageDto> ?? list.ToList();
        // A preview with neither text nor attachments has nothing to draw, so it is dropped from
        // the rows and from the empty check.
        dated = dated.Where(m => !IsListPreview(m) ||
                                 !string.IsNullOrWhiteSpace(m.PlainText) ||
                                 (m.Attachments != null && m.Attachments.Count > 0)).ToList();
        _publishedTailOnly = takeLast is { } limit && dated.Count > limit;
        var shown = _publishedTailOnly
            ? dated.Skip(dated.Count - takeLast!.Value).ToList()
            : dated.ToList();

        // The fingerprint covers id, client id, sender, status, text, edit, receipts, attachment
        // count and both reaction lists. Changes to other fields only show after the caller sets
        // _lastPublishFp to null.
        var fp = string.Join("|", shown.Select(m =>
            $"{m.Id}:{m.ClientMessageId}:{m.SenderUin}:{m.SenderDisplayName}:{m.LocalStatus}:{m.PlainText}:{m.EditedAt}:{m.ReadAt}:{m.DeliveredAt}:{m.Attachments?.Count}:{ReactionsFp(m.Reactions)}:{MediaReactionsFp(m.MediaReactions)}"));
        if (takeLast == null && fp == _lastPublishFp)
            return;
        _lastPublishFp = fp;

        var gen = Interlocked.Increment(ref _publishGen);
        // Rows get copies, so later in-place changes to _live cannot alter a published row until
        // the next publish.
        var snaps = shown.Select(SnapshotMessage).ToList();
        var chat = Chat;
        var myUserId = _session.State.UserId;
        Func<string, string> absUrl = AbsoluteUrl;
        Func<long?, string, string?> preferLocal = PreferLocalMediaUrl;
        var isEmpty = dated.Count == 0;

        void Apply(List<MessageRowVm> rows)
        {
            if (gen != Volatile.Read(ref _publishGen))
                return;
            Messages.Clear();
            foreach (var row in rows)
                Messages.Add(row);
            IsEmpty = isEmpty;
        }

        List<MessageRowVm> Build()
        {
            var rows = new List<MessageRowVm>(snaps.Count + 4);
            DateTime? lastDay = null;
            for (var i = 0; i < snaps.Count; i++)
            {
                var m = snaps[i];
                // Day headers use the local date of each message; a time that cannot be parsed
                // adds no header and does not reset the current day.
                var day = ParseTime(m.CreatedAt)?.LocalDateTime.Date;
                if (day != null && (lastDay is null || lastDay.Value != day.Value))
                {
                    rows.Add(MessageRowVm.DateHeader(FormatDayLabel(day.Value)));
                    lastDay = day.Value;
                }

                var prev = i > 0 ? snaps[i - 1] : null;
                var next = i + 1 < snaps.Count ? snaps[i + 1] : null;
                rows.Add(MessageRowVm.FromSeries(
                    m, prev, next, myUin, myUserId, chat,
                    absUrl, preferLocal, myAvatar, peerAvatarFallback, baseUrl));
            }

            return rows;
        }

        Apply(Build());
    }

    /// <summary>
    /// Copies the fields a row needs. Reaction, attachment and album URI lists are new lists
    /// holding the same items, while media reactions are copied item by item.
    /// </summary>
    private static ChatMessageDto SnapshotMessage(ChatMessageDto m) => new()
    {
        Id = m.Id,
        ChatId = m.ChatId,
        ClientMessageId = m.ClientMessageId,
        SenderUin = m.SenderUin,
        SenderDisplayName = m.SenderDisplayName,
        SenderAvatarUrl = m.SenderAvatarUrl,
        PostedAsChannel = m.PostedAsChannel,
        MessageType = m.MessageType,
        CreatedAt = m.CreatedAt,
        DeliveredAt = m.DeliveredAt,
        ReadAt = m.ReadAt,
        LocalStatus = m.LocalStatus,
        PlainText = m.PlainText,
        ImageCaption = m.ImageCaption,
        EditedAt = m.EditedAt,
        DeletedAt = m.DeletedAt,
        IsDeletedForEveryone = m.IsDeletedForEveryone,
        IsFavorite = m.IsFavorite,
        ReplyToMessageId = m.ReplyToMessageId,
        ReplyQuoteText = m.ReplyQuoteText,
        Reactions = m.Reactions?.ToList(),
        MediaReactions = m.MediaReactions?.Select(r => new MessageMediaReactionDto
        {
            MediaId = r.MediaId,
            UserId = r.UserId,
            SenderUin = r.SenderUin,
            SmileName = r.SmileName
        }).ToList(),
        Attachments = m.Attachments?.ToList(),
        ImageAlbumUris = m.ImageAlbumUris?.ToList(),
        ImageAlbumSlotCount = m.ImageAlbumSlotCount
    };

    [RelayCommand]
    private void OpenMedia(MediaThumbVm? thumb)
    {
        if (thumb == null)
            return;
        var single = new[] { thumb };
        IReadOnlyList<MediaThumbVm> items = thumb.Album is { Count: > 0 } album
            ? album
            : single;
        // The start position is matched by media id and URL; if not found, the thumbnail's own
        // index is used.
        var start = items.ToList().FindIndex(x =>
            x.MediaId == thumb.MediaId && x.Url == thumb.Url);
        if (start < 0)
            start = thumb.Index;
        var messageId = thumb.MessageId
            ?? items.Select(a => a.MessageId).FirstOrDefault(id => id is > 0)
            ?? 0;
        var msg = messageId > 0
            ? _live.FirstOrDefault(m => m.Id == messageId)
            : null;
        var uin = _session.State.Uin;
        var userId = _session.State.UserId;
        var canLike = PhotoLikeCanToggle(msg, uin);
        var likedIds = canLike
            ? MyLikedMediaIds(msg, userId, uin)
            : PeerLikedMediaIds(msg, userId, uin);
        var actions = new Windows.MediaViewerActions
        {
            ShowDownload = true,
            CanToggleLike = canLike,
            LikedMediaIds = likedIds,
            Download = SavePhotoFromViewerAsync,
            ToggleLike = canLike && messageId > 0
                ? (mediaId, wasLiked) => ToggleMediaLikeAsync(messageId, mediaId, wasLiked)
                : null
        };
        // The active window becomes the viewer's owner; with none active, the viewer has no owner.
        var owner = Application.Current.Windows.OfType<Window>().FirstOrDefault(x => x.IsActive);
        var viewer = new Windows.MediaViewerWindow(items, start, actions)
        {
            Owner = owner
        };
        viewer.Show();
    }

    /// <summary>
    /// Saves the full-size image when there is one, else the shown URL, and reports the result in
    /// the status line and the return value.
    /// </summary>
    private async Task<bool> SavePhotoFromViewerAsync(MediaThumbVm item)
    {
        var url = item.FullUrl ?? item.Url;
        var saved = await Services.ChatGallerySaver.SaveImageAsync(url);
        if (saved != null)
        {
            Status = "Сохранено в галерею";
            return true;
        }

        Status = "Не удалось сохранить";
        return false;
    }

    [RelayCommand]
    private async Task DownloadMediaBubbleAsync(MediaThumbVm? thumb)
    {
        if (thumb == null)
            return;
        var owner = Application.Current.Windows.OfType<Window>().FirstOrDefault(x => x.IsActive);
        var dr = MessageBox.Show(
            owner,
            "Сохранить в галерею?",
            "Фото",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);
        if (dr != MessageBoxResult.Yes)
            return;
        await SavePhotoFromViewerAsync(thumb);
    }

    [RelayCommand]
    private async Task ToggleMediaLikeThumbAsync(MediaThumbVm? thumb)
    {
        if (thumb?.MediaId is not > 0 || thumb.MessageId is not > 0)
            return;
        if (!thumb.CanToggleLike)
            return;
        var mediaId = thumb.MediaId!.Value;
        var messageId = thumb.MessageId!.Value;
        var wasLiked = thumb.LikeLiked == true;
        try
        {
            await ToggleMediaLikeAsync(messageId, mediaId, wasLiked);
        }
        catch
        {
            // статус и откат уже в ToggleMediaLikeAsync
        }
    }

    /// <summary>
    /// Likes or unlikes one image in a message. The change shows at once, then the server call and
    /// a receipts peek follow. It returns whether the image is liked after the server's state was
    /// merged. On failure the local change is undone, the status shows the error, and the exception
    /// is rethrown.
    /// </summary>
    private async Task<bool> ToggleMediaLikeAsync(long messageId, long mediaId, bool wasLiked)
    {
        var msg = _live.FirstOrDefault(m => m.Id == messageId);
        ApplyLocalMediaReaction(msg, mediaId, !wasLiked);
        _lastPublishFp = null;
        Publish(_live);
        try
        {
            if (wasLiked)
                await _api.ClearMediaReactionAsync(Chat.Id, messageId, mediaId);
            else
                await _api.SetMediaReactionAsync(Chat.Id, messageId, mediaId, "heart");
            await RefreshReceiptsPeekAsync();
            var after = _live.FirstOrDefault(m => m.Id == messageId);
            return MyLikedMediaIds(after, _session.State.UserId, _session.State.Uin).Contains(mediaId);
        }
        catch (Exception ex)
        {
            ApplyLocalMediaReaction(msg, mediaId, wasLiked);
            _lastPublishFp = null;
            Publish(_live);
            Status = ex.Message;
            throw;
        }
    }

    /// <summary>
    /// Removes the user's heart on this media, then adds one when liked is true, so repeated calls
    /// never stack duplicates.
    /// </summary>
    private void ApplyLocalMediaReaction(ChatMessageDto? msg, long mediaId, bool liked)
    {
        if (msg == null || mediaId <= 0)
            return;
        msg.MediaReactions ??= [];
        var myUserId = _session.State.UserId;
        var myUin = _session.State.Uin;
        msg.MediaReactions.RemoveAll(r =>
            r.MediaId == mediaId
            && IsMineMediaReaction(r, myUserId, myUin)
            && IsHeartMediaReaction(r.SmileName));
        if (liked)
        {
            msg.MediaReactions.Add(new MessageMediaReactionDto
            {
                MediaId = mediaId,
                UserId = myUserId,
                SenderUin = myUin,
                SmileName = "heart"
            });
        }
    }

    /// <summary>
    /// A photo like can be toggled only on a server-confirmed message that was not posted as the
    /// channel and was not sent by the current user.
    /// </summary>
    internal static bool PhotoLikeCanToggle(ChatMessageDto? msg, long? myUin)
    {
        if (msg == null || msg.Id <= 0)
            return false;
        if (msg.PostedAsChannel == true)
            return false;
        if (myUin is { } uin && msg.SenderUin == uin)
            return false;
        return true;
    }

    internal static HashSet<long> MyLikedMediaIds(ChatMessageDto? msg, long? myUserId, long? myUin)
    {
        var ids = new HashSet<long>();
        if (msg?.MediaReactions == null)
            return ids;
        foreach (var r in msg.MediaReactions)
        {
            if (r.MediaId is not > 0)
                continue;
            var mid = r.MediaId!.Value;
            if (IsHeartMediaReaction(r.SmileName) && IsMineMediaReaction(r, myUserId, myUin))
                ids.Add(mid);
        }

        return ids;
    }

    /// <summary>
    /// Hearts on this message by anyone other than the user, used when the user cannot toggle
    /// likes.
    /// </summary>
    internal static HashSet<long> PeerLikedMediaIds(ChatMessageDto? msg, long? myUserId, long? myUin)
    {
        var ids = new HashSet<long>();
        if (msg?.MediaReactions == null)
            return ids;
        foreach (var r in msg.MediaReactions)
        {
            if (r.MediaId is not > 0)
                continue;
            var mid = r.MediaId!.Value;
            if (IsHeartMediaReaction(r.SmileName) && !IsMineMediaReaction(r, myUserId, myUin))
                ids.Add(mid);
        }

        return ids;
    }

    /// <summary>
    /// The user id decides when both sides have it; otherwise the sender id is compared; with
    /// neither, the reaction is not the user's. Example: matching sender ids but different user ids
    /// gives false.
    /// </summary>
    internal static bool IsMineMediaReaction(MessageMediaReactionDto r, long? myUserId, long? myUin)
    {
        if (myUserId is { } me && r.UserId is { } uid)
            return uid == me;
        if (myUin is { } uin && r.SenderUin is { } sid)
            return sid == uin;
        return false;
    }

    /// <summary>
    /// A blank smile name counts as a heart, as well as "heart" in any case.
    /// </summary>
    internal static bool IsHeartMediaReaction(string? smileName)
    {
        var name = (smileName ?? "").Trim();
        return name.Length == 0 || name.Equals("heart", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns absolute URLs (http, https, file, pack) and Windows drive paths such as C:\x or C:/x
    /// unchanged. Anything else is joined to the session base URL with exactly one slash, so
    /// "/media/5" and "media/5" give the same result. Blank input returns null.
    /// </summary>
    private string AbsoluteUrl(string? url)
    {
        if (string.IsNullOrWhiteSpace(url))
            return null!;
        if (url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
            url.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ||
            url.StartsWith("file://", StringComparison.OrdinalIgnoreCase) ||
            url.StartsWith("pack://", StringComparison.OrdinalIgnoreCase))
            return url;
        if (url.Length >= 3 && char.IsLetter(url[0]) && url[1] == ':' &&
            (url[2] == '\\' || url[2] == '/'))
            return url;
        var baseUrl = (_session.State.BaseUrl ?? "https://app.example").TrimEnd('/');
        return url.StartsWith('/') ? baseUrl + url : baseUrl + "/" + url;
    }

    /// <summary>
    /// Prefers a local file: first the media cache for this id, only with an extension WPF can
    /// decode, then the HTTP image cache for the remote URL. Otherwise the remote URL is returned,
    /// which may be null.
    /// </summary>
    private string? PreferLocalMediaUrl(long? mediaId, string? remoteUrl)
    {
        if (mediaId is { } mid && mid > 0 && _session.State.Uin is { } uin)
        {
            var path = _cache.FindMediaPath(uin, mid);
            if (!string.IsNullOrWhiteSpace(path) && File.Exists(path) && IsWpfDecodableImage(path))
            {
                try { return new Uri(Path.GetFullPath(path)).AbsoluteUri; }
                catch { /* fall through */ }
            }
        }

        if (!string.IsNullOrWhiteSpace(remoteUrl))
        {
            var imgPath = Core.Cache.HttpImageCache.Shared.FindLocalPath(remoteUrl);
            if (!string.IsNullOrWhiteSpace(imgPath) && File.Exists(imgPath))
            {
                try { return new Uri(Path.GetFullPath(imgPath)).AbsoluteUri; }
                catch { /* fall through */ }
            }
        }

        return remoteUrl;
    }

    private static bool IsWpfDecodableImage(string path)
    {
        var ext = Path.GetExtension(path);
        return !string.IsNullOrEmpty(ext) && WpfImageExts.Contains(ext);
    }

    /// <summary>
    /// Turns reactions into text for the publish fingerprint; null and empty both give "0", so they
    /// count as the same.
    /// </summary>
    private static string ReactionsFp(List<MessageReactionDto>? reactions)
    {
        if (reactions == null || reactions.Count == 0)
            return "0";
        return string.Join(",", reactions.Select(r => $"{r.SmileName}:{r.Count}:{r.ReactedByMe}"));
    }

    private static string MediaReactionsFp(List<MessageMediaReactionDto>? reactions)
    {
        if (reactions == null || reactions.Count == 0)
            return "0";
        return string.Join(",",
            reactions.Select(r => $"{r.MediaId}:{r.UserId}:{r.SenderUin}:{r.SmileName}"));
    }

    /// <summary>
    /// A value in the form ":name:" is looked up in the smile catalog. Otherwise the file name
    /// without extension is looked up, and the catalog result is used only when it is a local file.
    /// Anything else is turned into an absolute URL.
    /// </summary>
    private string? ResolveStatusSmileUrl(string? url)
    {
        if (string.IsNullOrWhiteSpace(url))
            return null;
        var u = url.Trim();
        if (u.Length > 2 && u[0] == ':' && u[^1] == ':')
            return Services.SmileCatalog.Instance?.ResolveUrl(u) ?? AbsoluteUrl(u);
        var stem = Path.GetFileNameWithoutExtension(u.Trim('/'));
        var fromCatalog = Services.SmileCatalog.Instance?.ResolveUrl(stem);
        if (!string.IsNullOrWhiteSpace(fromCatalog) &&
            (fromCatalog.StartsWith("file://", StringComparison.OrdinalIgnoreCase) ||
             Path.IsPathRooted(fromCatalog)))
            return fromCatalog;
        return AbsoluteUrl(u);
    }

    private static DateTimeOffset? ParseTime(string? iso)
    {
        if (!DateTimeOffset.TryParse(iso, out var d))
            return null;
        return d;
    }

    /// <summary>
    /// Today and yesterday get fixed labels; other days are written as day, month name and year in
    /// Russian culture.
    /// </summary>
    private static string FormatDayLabel(DateTime day)
    {
        var today = DateTime.Today;
        if (day.Date == today)
            return "Сегодня";
        if (day.Date == today.AddDays(-1))
            return "Вчера";
        return day.ToString("d MMMM yyyy", System.Globalization.CultureInfo.GetCultureInfo("ru-RU"));
    }

    /// <summary>
    /// First character of the trimmed name in upper case, or "?" when the name is empty.
    /// </summary>
    private static string InitialOf(string? name)
    {
        var t = (name ?? "").Trim();
        return t.Length == 0 ? "?" : t[..1].ToUpperInvariant();
    }

    /// <summary>
    /// Delegate for creating a session view model from a chat.
    /// </summary>
    public delegate ChatSessionViewModel Factory(ChatDto chat);
}
