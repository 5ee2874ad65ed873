/*
 * Edits a channel post as a title plus a list of typed blocks, shows a reader-style preview, then
 * passes the result to a caller-supplied publish callback. The constructor loads the block list
 * from an existing message. Every change to that list goes through Rebuild, which recreates the
 * editor cards from _items and re-evaluates whether the preview button is enabled. Picked audio
 * and video files start background work that uploads through the optional uploadMedia callback;
 * audio also reads tags, duration and waveform peaks. That work writes its results into the block
 * drafts and returns to the UI thread to redraw. Validate gates the move to preview, a second
 * press of the same button publishes, and closing the window cancels uploads through one shared
 * token source.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Ralvadex.Messenger.App.Services;
using Ralvadex.Messenger.App.ViewModels;
using Ralvadex.Messenger.Core.Channel;
using Ralvadex.Messenger.Core.Models;
using Microsoft.Win32;
using Brushes = System.Windows.Media.Brushes;
using Button = System.Windows.Controls.Button;

namespace Ralvadex.Messenger.App.Windows;

/// Редактор записи канала: поля по месту, предпросмотр как для подписчика, полностью на русском.
public sealed class ChannelPostComposerWindow : Window
{
    /// <summary>
    /// Block cap checked by Add, AddPoll and Validate; the error strings spell out the same 10, so
    /// they must change together.
    /// </summary>
    private const int MaxBlocks = 10;
    /// <summary>
    /// Title limit, applied as the TextBox MaxLength and checked again in Validate after trimming.
    /// </summary>
    private const int MaxTitle = 120;

    /// <summary>
    /// True only for a message with a positive Id; selects the window title and whether the final
    /// button reads Save or Publish.
    /// </summary>
    private readonly bool _save;
    private readonly TextBox _title;
    private readonly StackPanel _blocks = new();
    /// <summary>
    /// Menu of block types, hidden until the add-element text is clicked and collapsed again after
    /// any choice.
    /// </summary>
    private readonly StackPanel _picker = new() { Visibility = Visibility.Collapsed };
    private readonly TextBlock _error = new()
    {
        Foreground = Brushes.Firebrick,
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 8, 0, 0)
    };
    private readonly StackPanel _editor;
    private readonly StackPanel _preview;
    private readonly Button _next;
    private readonly Button _back;
    /// <summary>
    /// Ordered block drafts: Rebuild renders them, Validate checks them and Capture copies them, so
    /// UI controls hold no state of their own.
    /// </summary>
    private readonly List<ChannelPostBlockDraft> _items = [];
    /// <summary>
    /// Called with the captured draft on the final press; if it throws, the window returns to the
    /// editor and shows the exception message.
    /// </summary>
    private readonly Func<ChannelPostDraft, Task> _publish;
    /// <summary>
    /// Optional uploader taking a local path, a percent progress sink and a token, and returning a
    /// media id; when null, file blocks end in an upload error.
    /// </summary>
    private readonly Func<string, IProgress<int>?, CancellationToken, Task<long>>? _uploadMedia;
    /// <summary>
    /// Cancelled in OnClosed; video uploads use its token directly and each audio upload links its
    /// own per-block source to it.
    /// </summary>
    private readonly CancellationTokenSource _uploads = new();
    /// <summary>
    /// Maps audio drafts to the cards now on screen, so progress can redraw one waveform without a
    /// full Rebuild; cleared at the start of each Rebuild because those cards are discarded.
    /// </summary>
    private readonly Dictionary<AudioBlockDraft, Controls.ChannelPostAudioCard> _audioWaves = [];
    /// <summary>
    /// An icon is either a newly picked local file or a kept server media id; picking a file clears
    /// the id, and removing the icon clears both.
    /// </summary>
    private string? _iconPath;
    private long? _iconMediaId;
    /// <summary>
    /// While true, OnNext publishes instead of validating, and RefreshPreviewButton leaves the
    /// button alone.
    /// </summary>
    private bool _previewing;

    public ChannelPostComposerWindow(
        ChatMessageDto? existing,
        Func<ChannelPostDraft, Task> publish,
        Func<string, IProgress<int>?, CancellationToken, Task<long>>? uploadMedia = null)
    {
        _uploadMedia = uploadMedia;
        _publish = publish;
        // A null message or one with Id 0 opens a new post instead.
        _save = existing is { Id: > 0 };
        Title = _save ? "Изменить запись" : "Новая запись";
        // Width and height are 92% of the work area, with a floor of 720×640; for example, a
        // 1920×1040 area gives 1766.4×956.8.
        var work = SystemParameters.WorkArea;
        Width = Math.Max(720, work.Width * 0.92);
        Height = Math.Max(640, work.Height * 0.92);
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = Brushes.White;

        // Existing blocks are converted through FromDto, and a null block list gives an empty
        // post; both branches create the title box so the readonly field is always set.
        var post = existing?.ChannelPost;
        if (post is not null)
        {
            _title = new TextBox { Text = post.Title ?? "" };
            _iconMediaId = post.Icon?.MediaId;
            foreach (var block in post.Blocks ?? new List<ChannelPostBlockDto>())
                _items.Add(FromDto(block));
        }
        else
            _title = new TextBox();
        // MaxLength stops typing past the limit, but Validate still checks the trimmed text.
        _title.MaxLength = MaxTitle;
        _title.MinHeight = 32;
        _title.TextWrapping = TextWrapping.Wrap;

        var body = new DockPanel { Margin = new Thickness(16) };

        var bar = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        // While IsCancel is set, Escape triggers Back; ShowPreview clears it and OnBack restores
        // it.
        _back = new Button { Content = "Назад", MinWidth = 96, Margin = new Thickness(0, 0, 8, 0), IsCancel = true };
        _next = new Button { Content = "Предпросмотр", MinWidth = 120, IsDefault = true };
        _back.Click += (_, _) => OnBack();
        _next.Click += (_, _) => OnNext();
        bar.Children.Add(_back);
        bar.Children.Add(_next);
        DockPanel.SetDock(bar, Dock.Bottom);
        body.Children.Add(bar);

        _editor = new StackPanel();
        _editor.Children.Add(Label("Заголовок"));
        _editor.Children.Add(_title);
        _editor.Children.Add(new TextBlock
        {
            Text = "Добавить элемент",
            Foreground = Brushes.SeaGreen,
            Margin = new Thickness(0, 12, 0, 4),
            Cursor = Cursors.Hand
        });
        // The add link is a TextBlock, so the toggle hangs on its mouse-up event; [^1] is the
        // element just added.
        _editor.Children[^1].MouseLeftButtonUp += (_, _) =>
            _picker.Visibility = _picker.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;

        // Each pick hides the menu, then runs its action. Icon, photo and poll open dialogs, and
        // the rest append an empty draft. Audio and video start at the choice step, which renders
        // as a link-or-file row.
        AddPick("Иконка записи", AddIcon);
        AddPick("Абзац", () => Add(new ParagraphBlockDraft()));
        AddPick("Фото", AddImage);
        AddPick("Цитата", () => Add(new QuoteBlockDraft()));
        AddPick("Ссылка", () => Add(new LinkBlockDraft()));
        AddPick("Аудио", () => Add(new AudioBlockDraft { Step = "choice" }));
        AddPick("Видео", () => Add(new VideoBlockDraft { Step = "choice" }));
        AddPick("Опрос", AddPoll);

        _editor.Children.Add(_picker);
        _editor.Children.Add(_blocks);
        _editor.Children.Add(_error);

        var scroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = _editor
        };

        // The preview sits over the scroller in the same Grid cell; ShowPreview and OnBack swap
        // the visibility of _editor and _preview.
        _preview = new StackPanel { Visibility = Visibility.Collapsed, Margin = new Thickness(0, 0, 0, 12) };
        var stage = new Grid();
        stage.Children.Add(scroll);
        stage.Children.Add(_preview);
        body.Children.Add(stage);

        Content = body;

        // The first render also sets the preview button state for blocks loaded from the message.
        Rebuild();
    }

    private void AddPick(string title, Action action)
    {
        var b = new Button
        {
            Content = title, HorizontalContentAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 2, 0, 2), Background = Brushes.Transparent, BorderThickness = new Thickness(0)
        };
        // The menu is hidden before the action runs, so a dialog opened by the action doesn't
        // leave the menu open behind it.
        b.Click += (_, _) => { _picker.Visibility = Visibility.Collapsed; action(); };
        _picker.Children.Add(b);
    }

    private static TextBlock Label(string text) => new()
    {
        Text = text, Margin = new Thickness(0, 8, 0, 4), Foreground = Brushes.DimGray
    };

    /// <summary>
    /// Appends a block and clears the error, unless the cap is reached; then the list stays
    /// unchanged and the error line explains why.
    /// </summary>
    private void Add(ChannelPostBlockDraft block)
    {
        if (_items.Count >= MaxBlocks)
        {
            _error.Text = "Не больше 10 блоков";
            return;
        }
        _items.Add(block);
        _error.Text = "";
        Rebuild();
    }

    /// <summary>
    /// Cancelling the dialog keeps whatever icon was set; a new file drops any kept server id so
    /// the local file wins.
    /// </summary>
    private void AddIcon()
    {
        var path = PickImage();
        if (path is null)
            return;
        _iconPath = path;
        _iconMediaId = null;
        Rebuild();
    }

    private void AddImage()
    {
        var path = PickImage();
        if (path is null)
            return;
        Add(new ImageBlockDraft { Path = path });
    }

    /// <summary>
    /// Moves the draft to the file step, clears any link URL and reveal, and redraws so the card
    /// appears. It then starts decode and upload without awaiting; FinishAudioAsync updates the
    /// draft as the work runs.
    /// </summary>
    private void PickAudioFile(AudioBlockDraft audio)
    {
        var dialog = new OpenFileDialog { Filter = "MP3|*.mp3", Title = "Аудио" };
        if (dialog.ShowDialog() != true)
            return;
        audio.Step = "file";
        audio.Path = dialog.FileName;
        audio.FileName = Path.GetFileName(dialog.FileName);
        audio.Url = "";
        audio.WaveReveal = 0;
        audio.PeaksFinal = false;
        Rebuild();
        _ = FinishAudioAsync(audio, decode: true);
    }

    /// <summary>
    /// Clears every link field and upload result before starting the upload, so a draft that was a
    /// link becomes a clean file block.
    /// </summary>
    private void PickVideoFile(VideoBlockDraft video)
    {
        var dialog = new OpenFileDialog { Filter = "Видео|*.mp4;*.mov;*.m4v;*.webm", Title = "Видео" };
        if (dialog.ShowDialog() != true)
            return;
        video.Step = "file";
        video.Path = dialog.FileName;
        video.FileName = Path.GetFileName(dialog.FileName);
        video.RawUrl = "";
        video.Url = "";
        video.Provider = "";
        video.VideoId = "";
        video.MediaId = null;
        video.UploadPercent = 0;
        video.UploadError = null;
        Rebuild();
        _ = FinishVideoAsync(video);
    }

    /// <summary>
    /// The Progress&lt;int&gt; is created on the UI thread, so percent updates arrive there; they
    /// set UploadPercent but don't redraw. Cancellation returns with no redraw. Any other failure
    /// stores the exception message, and Validate then shows it in place of the waiting text.
    /// </summary>
    private async Task FinishVideoAsync(VideoBlockDraft video)
    {
        var path = video.Path ?? "";
        // A missing uploader or empty path is reported as the generic upload failure.
        if (_uploadMedia is null || path.Length == 0)
        {
            video.UploadError = "Не удалось загрузить";
            await Dispatcher.InvokeAsync(Rebuild);
            return;
        }
        try
        {
            var progress = new Progress<int>(pct => video.UploadPercent = pct);
            var mediaId = await _uploadMedia(path, progress, _uploads.Token);
            video.MediaId = mediaId;
            video.UploadPercent = 100;
            video.UploadError = null;
        }
        catch (OperationCanceledException) { return; }
        catch (Exception e) { video.UploadError = e.Message; }
        await Dispatcher.InvokeAsync(Rebuild);
    }

    /// <summary>
    /// Runs the whole pipeline for one audio file: tags and duration on the thread pool, then
    /// waveform decode and upload in parallel, then a settled final state. Each run takes a new
    /// WaveEpoch and a new linked token source. Callbacks and continuations from an earlier run see
    /// a different epoch and stop, so a retry or re-pick is never overwritten by stale results.
    /// With decode false, the existing Peaks are reused and only the upload repeats.
    /// </summary>
    private async Task FinishAudioAsync(AudioBlockDraft audio, bool decode = true)
    {
        var path = audio.Path ?? "";
        // The previous run's upload is cancelled before its source is replaced, so at most one
        // upload per block stays live.
        audio.UploadCancel?.Cancel();
        audio.UploadCancel?.Dispose();
        var cts = CancellationTokenSource.CreateLinkedTokenSource(_uploads.Token);
        audio.UploadCancel = cts;
        var epoch = ++audio.WaveEpoch;
        audio.MediaId = null;
        audio.Settled = false;
        audio.Bytes = 0;
        audio.Copy = 1;
        audio.UploadPercent = null;
        audio.UploadError = null;
        if (decode)
        {
            audio.PeaksFinal = false;
            audio.Decode = 0;
            audio.WaveReveal = 0;
            // A zeroed array of the full peak count, so ApplyWave draws the live bars from the
            // start instead of falling back to Peaks.
            audio.LivePeaks = new int[ChannelAudioPeaks.Count];
        }
        try
        {
            var meta = await Task.Run(() => ChannelAudioId3.Read(path));
            audio.Artist = meta.Artist;
            audio.Title = meta.Title;
            var duration = await Task.Run(() => ChannelAudioPeaks.DurationMs(path));
            audio.DurationMs = duration;
            // One redraw so the card shows artist, title and duration before the slower decode and
            // upload finish.
            await Dispatcher.InvokeAsync(Rebuild);

            // The decoder callback runs off the UI thread. It stores partial peaks and the decoded
            // fraction, then posts ApplyWave. It stops reporting once the epoch has changed or
            // final peaks are set.
            var decodeTask = decode
                ? Task.Run(() => ChannelAudioPeaks.Read(path, (peaks, fraction) =>
                {
                    if (audio.WaveEpoch != epoch || audio.PeaksFinal)
                        return;
                    audio.LivePeaks = peaks;
                    audio.Decode = fraction;
                    _ = Dispatcher.BeginInvoke(() => ApplyWave(audio, epoch));
                }).Peaks)
                : Task.FromResult(audio.Peaks);

            // The message of this exception is shown as is, and it equals the generic failure
            // text, so RenderAudio still offers a retry.
            if (_uploadMedia == null)
                throw new InvalidOperationException("Не удалось загрузить");
            // The upload starts before the decode is awaited, so both run at once. Percent is
            // clamped to 0–100 and scaled into Bytes; for example, 45 becomes 0.45 and 130 becomes
            // 1.
            var uploadTask = _uploadMedia(
                path,
                new Progress<int>(pct => _ = Dispatcher.BeginInvoke(() =>
                {
                    if (audio.WaveEpoch != epoch)
                        return;
                    audio.Copy = 1;
                    audio.Bytes = Math.Clamp(pct, 0, 100) / 100d;
                    ApplyWave(audio, epoch);
                })),
                cts.Token);

            // The final peaks replace the live ones, and PeaksFinal makes the decoder callback
            // ignore any late reports.
            var peaks = await decodeTask;
            if (audio.WaveEpoch != epoch)
                return;
            audio.Peaks = peaks;
            audio.LivePeaks = peaks;
            audio.Decode = 1;
            audio.PeaksFinal = true;
            await Dispatcher.InvokeAsync(() => ApplyWave(audio, epoch));

            // Only when the upload returns and the epoch still matches is the block settled with
            // its media id; ApplyWave then pins the reveal to 1.
            var mediaId = await uploadTask;
            if (audio.WaveEpoch != epoch)
                return;
            audio.MediaId = mediaId;
            audio.Copy = 1;
            audio.Bytes = 1;
            audio.Settled = true;
            audio.UploadError = null;
            await Dispatcher.InvokeAsync(() => ApplyWave(audio, epoch));
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception e)
        {
            // Failures from an outdated run are dropped. Only InvalidOperationException messages
            // are shown verbatim; any other exception becomes the generic text that brings up the
            // retry button.
            if (audio.WaveEpoch != epoch)
                return;
            audio.UploadError = e is InvalidOperationException ? e.Message : "Не удалось загрузить";
            await Dispatcher.InvokeAsync(() =>
            {
                Rebuild();
                RefreshPreviewButton();
            });
        }
    }

    /// <summary>
    /// Pushes progress into the tracked card without rebuilding the editor. The reveal comes from
    /// ChannelWaveProgress.Reveal over the decode fraction, copy, upload fraction and settled flag.
    /// It is forced to 1 once peaks are final, the upload is settled and a media id exists. Live
    /// peaks are used only at the full count. The card shows preparing while there is no error and
    /// no id. The preview button is re-evaluated because MediaPending reads WaveReveal.
    /// </summary>
    private void ApplyWave(AudioBlockDraft audio, int epoch)
    {
        if (audio.WaveEpoch != epoch)
            return;
        var reveal = ChannelWaveProgress.Reveal(audio.Decode, audio.Copy, audio.Bytes, audio.Settled);
        audio.WaveReveal = audio is { PeaksFinal: true, Settled: true, MediaId: > 0 } ? 1 : reveal;
        var peaks = audio.LivePeaks.Length == ChannelAudioPeaks.Count ? audio.LivePeaks : audio.Peaks;
        if (_audioWaves.TryGetValue(audio, out var card))
            card.ShowProgress(
                peaks,
                audio.WaveReveal,
                string.IsNullOrEmpty(audio.UploadError) && audio.MediaId is not > 0);
        RefreshPreviewButton();
    }

    /// <summary>
    /// Restarts a failed audio upload. When a complete waveform and duration already exist, they
    /// are kept and only the upload repeats (decode false). Otherwise peaks are cleared and
    /// decoding restarts as well.
    /// </summary>
    private void RetryAudio(AudioBlockDraft audio)
    {
        var hasWave = audio.PeaksFinal && audio.DurationMs > 0 && audio.Peaks.Length == ChannelAudioPeaks.Count;
        audio.UploadError = null;
        audio.MediaId = null;
        audio.Settled = false;
        audio.Bytes = 0;
        audio.Copy = 1;
        audio.WaveReveal = 0;
        if (hasWave)
        {
            audio.Decode = 1;
            audio.LivePeaks = audio.Peaks;
        }
        else
        {
            audio.PeaksFinal = false;
            audio.Decode = 0;
            audio.Peaks = [];
            audio.LivePeaks = [];
        }
        Rebuild();
        _ = FinishAudioAsync(audio, !hasWave);
    }

    /// <summary>
    /// The cap is checked before the dialog opens, so no poll gets composed that can't be added;
    /// the submit callback still goes through Add.
    /// </summary>
    private void AddPoll()
    {
        if (_items.Count >= MaxBlocks)
        {
            _error.Text = "Не больше 10 блоков";
            return;
        }
        var poll = new PollComposerWindow(submit =>
        {
            // ClosesAt is stored as a round-trip "O" string, or null when the poll has no close
            // time.
            Add(new PollBlockDraft
            {
                Question = submit.Question,
                Options = submit.Options,
                CloseMode = submit.CloseMode,
                ClosesAt = submit.ClosesAt?.ToString("O"),
                Anonymous = submit.Anonymous,
                HideResults = submit.HideResults,
                Quiz = submit.Quiz,
                CorrectIndex = submit.CorrectIndex,
                Multiple = submit.Multiple,
                MaxChoices = submit.MaxChoices
            });
        }, "Создать") { Owner = this };
        // Modal; returns when the poll dialog closes.
        poll.ShowDialog();
    }

    /// <summary>
    /// Returns the chosen path, or null when the dialog is cancelled.
    /// </summary>
    private static string? PickImage()
    {
        var dialog = new OpenFileDialog { Filter = "Изображения|*.png;*.jpg;*.jpeg;*.webp;*.gif", Title = "Фото" };
        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }

    /// <summary>
    /// Recreates every editor card from _items and the icon state. Text boxes write straight into
    /// their drafts, so nothing is lost when the controls are thrown away. _audioWaves is cleared
    /// first and refilled by AudioPlate for audio blocks past the choice and link steps.
    /// </summary>
    private void Rebuild()
    {
        _audioWaves.Clear();
        _blocks.Children.Clear();
        // The icon row appears for a new local file or a kept server icon.
        if (_iconPath is not null || _iconMediaId is > 0)
        {
            var icon = new DockPanel { Margin = new Thickness(0, 8, 0, 0) };
            var iconRemove = SmallButton("Убрать");
            iconRemove.Click += (_, _) =>
            {
                _iconPath = null;
                _iconMediaId = null;
                Rebuild();
            };
            DockPanel.SetDock(iconRemove, Dock.Right);
            icon.Children.Add(iconRemove);
            icon.Children.Add(new TextBlock
            {
                Text = "Иконка записи",
                VerticalAlignment = VerticalAlignment.Center
            });
            _blocks.Children.Add(icon);
        }
        for (var index = 0; index < _items.Count; index++)
        {
            // Copy of the index for the remove handler. _items changes only through Add and this
            // removal, and both rebuild, so the captured index always matches its card.
            var i = index;
            var block = _items[index];
            var card = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
            var head = new DockPanel();
            // Polls loaded from the server get no remove button, so they can't be deleted here.
            if (block is not ServerPollBlockDraft)
            {
                var remove = SmallButton("Убрать");
                remove.Click += (_, _) =>
                {
                    // Removing an audio block cancels its upload first.
                    if (_items[i] is AudioBlockDraft cancelAudio)
                        cancelAudio.UploadCancel?.Cancel();
                    _items.RemoveAt(i);
                    Rebuild();
                };
                DockPanel.SetDock(remove, Dock.Right);
                head.Children.Add(remove);
            }
            head.Children.Add(new TextBlock
            {
                Text = block switch
                {
                    ParagraphBlockDraft => "Абзац",
                    QuoteBlockDraft => "Цитата",
                    LinkBlockDraft => "Ссылка",
                    ImageBlockDraft => "Фото",
                    AudioBlockDraft => "Аудио",
                    VideoBlockDraft => "Видео",
                    PollBlockDraft or ServerPollBlockDraft => "Опрос",
                    _ => "Блок"
                },
                FontWeight = FontWeights.Medium,
                VerticalAlignment = VerticalAlignment.Center
            });
            card.Children.Add(head);
            switch (block)
            {
                case ParagraphBlockDraft p:
                    card.Children.Add(BindBox(p.Text, v => p.Text = v));
                    break;
                case QuoteBlockDraft q:
                    card.Children.Add(BindBox(q.Text, v => q.Text = v));
                    break;
                case LinkBlockDraft l:
                    card.Children.Add(BindBox(l.Url, v => l.Url = v, "https://"));
                    break;
                case ImageBlockDraft image:
                    card.Children.Add(new TextBlock
                    {
                        Text = image.Path ?? (image.MediaId is { } id ? "Фото " + id : "Фото"),
                        TextTrimming = TextTrimming.CharacterEllipsis
                    });
                    break;
                case AudioBlockDraft a:
                    RenderAudio(card, a);
                    break;
                case VideoBlockDraft video:
                    RenderVideo(card, video);
                    break;
                case PollBlockDraft pollDraft:
                    card.Children.Add(new TextBlock
                    {
                        Text = pollDraft.Question,
                        TextWrapping = TextWrapping.Wrap
                    });
                    break;
                case ServerPollBlockDraft serverPoll:
                {
                    // Server polls keep their data in a payload dictionary; a missing question key
                    // falls back to the generic label.
                    var question = serverPoll.Payload.TryGetValue("question", out var q0) ? q0?.ToString() : "Опрос";
                    card.Children.Add(new TextBlock
                    {
                        Text = question,
                        TextWrapping = TextWrapping.Wrap
                    });
                    break;
                }
            }
            _blocks.Children.Add(card);
        }
        RefreshPreviewButton();
    }

    /// <summary>
    /// Enables the preview button only when no block is waiting for media.
    /// </summary>
    private void RefreshPreviewButton()
    {
        if (_previewing)
            return;
        _next.IsEnabled = !_items.Any(MediaPending);
    }

    /// <summary>
    /// Video: the choice step waits, a link never waits, and a file waits until it has a media id.
    /// Audio: choice waits. A link step or a recognised stream URL never waits. A server file with
    /// no local path and a positive media id is ready. Otherwise an error, an unfinished or
    /// under-revealed waveform, a missing media id or a wrong peak count each keep it pending.
    /// Other block types never wait.
    /// </summary>
    private static bool MediaPending(ChannelPostBlockDraft block)
    {
        if (block is VideoBlockDraft video)
        {
            if (video.Step == "choice")
                return true;
            if (video.Step == "link")
                return false;
            return video.MediaId is not > 0;
        }
        if (block is not AudioBlockDraft audio)
            return false;
        if (audio.Step == "choice")
            return true;
        if (audio.Step == "link" ||
            ChannelAudioStreamUrl.Parse(audio.Url) is not null)
            return false;
        // For example, a file block loaded from a saved post has no Path but has its MediaId, so
        // it counts as ready without a waveform run.
        if (string.IsNullOrWhiteSpace(audio.Path) && audio.MediaId is > 0)
            return false;
        if (!string.IsNullOrEmpty(audio.UploadError))
            return true;
        // A reveal of 0.999 or more counts as complete.
        if (!audio.PeaksFinal || audio.WaveReveal < 0.999)
            return true;
        if (audio.MediaId is not > 0)
            return true;
        return audio.Peaks.Length != ChannelAudioPeaks.Count;
    }

    protected override void OnClosed(EventArgs e)
    {
        // Cancels every upload still running, both video uploads and the linked audio sources.
        _uploads.Cancel();
        base.OnClosed(e);
    }

    private static Button SmallButton(string text) => new()
    {
        Content = text, Margin = new Thickness(8, 0, 0, 0), Padding = new Thickness(8, 2, 8, 2)
    };

    /// <summary>
    /// A multi-line box that passes each edit to onChange, keeping its draft up to date without
    /// reading the control back.
    /// </summary>
    private static TextBox BindBox(string value, Action<string> onChange, string? placeholder = null)
    {
        var box = new TextBox { Text = value, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 28, Margin = new Thickness(0, 4, 0, 0) };
        if (!string.IsNullOrEmpty(placeholder) && string.IsNullOrEmpty(value))
            box.Text = "";
        box.TextChanged += (_, _) => onChange(box.Text);
        return box;
    }

    /// <summary>
    /// Returns the first problem as a user-facing message, or null when the post can be previewed.
    /// It checks the title, then the block count, then each block in order; the first failing block
    /// decides the message.
    /// </summary>
    private string? Validate()
    {
        var title = (_title.Text ?? "").Trim();
        if (title.Length == 0)
            return "Укажите заголовок записи";
        if (title.Length > MaxTitle)
            return "Заголовок слишком длинный";
        if (_items.Count == 0)
            return "Добавьте хотя бы один блок";
        if (_items.Count > MaxBlocks)
            return "Не больше 10 блоков";
        foreach (var item in _items)
        {
            switch (item)
            {
                case ParagraphBlockDraft p when string.IsNullOrWhiteSpace(p.Text):
                    return "Текст абзаца пустой";
                case QuoteBlockDraft q when string.IsNullOrWhiteSpace(q.Text):
                    return "Текст цитаты пустой";
                case LinkBlockDraft l:
                {
                    var u = l.Url.Trim();
                    if (!u.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                        !u.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                        return "Укажите ссылку с http:// или https://";
                    break;
                }
                case ImageBlockDraft image when string.IsNullOrWhiteSpace(image.Path) && image.MediaId is not > 0:
                    return "У фото в записи нет файла";
                case AudioBlockDraft a:
                {
                    // A link-step audio must parse either whole or through a URL found inside the
                    // text. A file audio needs a path or a server media id, a duration within (0,
                    // MaxMs] and exactly the full peak count.
                    if (a.Step == "choice")
                        return "Выберите ссылку или файл";
                    if (a.Step == "link" &&
                        ChannelAudioStreamUrl.Parse(a.Url) == null &&
                        ChannelAudioStreamUrl.FirstIn(a.Url) == null)
                        return "Не удалось разобрать ссылку";
                    if (a.Step == "link" || ChannelAudioStreamUrl.Parse(a.Url) != null)
                        break;
                    if (string.IsNullOrWhiteSpace(a.Path) && a.MediaId is not > 0)
                        return "Выберите mp3";
                    if (a.DurationMs <= 0 || a.DurationMs > ChannelAudioPeaks.MaxMs || a.Peaks.Length != ChannelAudioPeaks.Count)
                        return "Не удалось прочитать аудио";
                    break;
                }
                case VideoBlockDraft v:
                {
                    // A file video needs a media id, and its upload error, if any, replaces the
                    // waiting text. A link video is checked against what the user typed, falling
                    // back to the stored Url.
                    if (v.Step == "choice")
                        return "Выберите ссылку или файл";
                    if (v.Step == "file" && v.MediaId is not > 0)
                        return string.IsNullOrWhiteSpace(v.UploadError) ? "Дождитесь загрузки видео" : v.UploadError;
                    if (v.Step != "file" &&
                        ChannelVideoUrl.Parse(VideoTyped(v)) == null &&
                        ChannelVideoUrl.FirstIn(VideoTyped(v)) == null)
                        return "Нужна ссылка на YouTube, RuTube, VK Видео или Яндекс Видео";
                    break;
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Snapshot passed to the publish callback: a new list that holds the same draft objects.
    /// </summary>
    private ChannelPostDraft Capture() => new()
    {
        Title = (_title.Text ?? "").Trim(),
        IconPath = _iconPath,
        IconMediaId = _iconMediaId,
        Blocks = _items.ToList()
    };

    /// <summary>
    /// In preview, returns to the editor and restores the labels and Escape behaviour; in the
    /// editor, closes the window.
    /// </summary>
    private void OnBack()
    {
        if (_previewing)
        {
            _previewing = false;
            _preview.Visibility = Visibility.Collapsed;
            _editor.Visibility = Visibility.Visible;
            _next.Content = "Предпросмотр";
            _back.Content = "Назад";
            _back.IsCancel = true;
            return;
        }
        Close();
    }

    /// <summary>
    /// The first press validates and shows the preview; a press during preview publishes. The
    /// button stays disabled during the await so publish can't run twice. A failure shows the error
    /// and brings back the editor.
    /// </summary>
    private async void OnNext()
    {
        if (!_previewing)
        {
            var error = Validate();
            _error.Text = error ?? "";
            if (error is not null)
                return;
            ShowPreview();
            return;
        }
        _next.IsEnabled = false;
        try
        {
            await _publish(Capture());
            Close();
        }
        catch (Exception e)
        {
            _error.Text = e.Message;
            _previewing = false;
            _preview.Visibility = Visibility.Collapsed;
            _editor.Visibility = Visibility.Visible;
            _next.Content = "Предпросмотр";
            _next.IsEnabled = true;
            _back.IsCancel = true;
        }
    }

    /// Предпросмотр в точности для читателя: заголовок, блоки, «Комментарии 0».
    private void ShowPreview()
    {
        // Rebuilt each time preview opens, so edits made after going back appear.
        _previewing = true;
        _preview.Children.Clear();
        _preview.Children.Add(new TextBlock
        {
            Text = "Предпросмотр", FontSize = 18, FontWeight = FontWeights.SemiBold
        });
        _preview.Children.Add(new TextBlock
        {
            Text = "Так запись увидят читатели канала",
            Foreground = Brushes.DimGray,
            Margin = new Thickness(0, 4, 0, 12)
        });

        var segs = new StackPanel();
        segs.Children.Add(new TextBlock
        {
            Text = (_title.Text ?? "").Trim(),
            FontWeight = FontWeights.Bold,
            TextWrapping = TextWrapping.Wrap
        });
        foreach (var block in _items)
        {
            // File audio shows as an untracked card, so later progress updates target only the
            // editor card. Every other block becomes one text line, skipped when empty.
            if (block is AudioBlockDraft audioPreview && audioPreview.Step == "file")
            {
                segs.Children.Add(AudioPlate(audioPreview, track: false));
                continue;
            }
            // Links show their title when set, otherwise the URL. Audio links show the parsed host
            // label, falling back to the raw URL.
            var text = block switch
            {
                ParagraphBlockDraft p => p.Text.Trim(),
                QuoteBlockDraft q => q.Text.Trim(),
                LinkBlockDraft l => string.IsNullOrWhiteSpace(l.Title) ? l.Url.Trim() : l.Title.Trim(),
                ImageBlockDraft => "Фото",
                AudioBlockDraft a => ChannelAudioStreamUrl.Parse(a.Url)?.HostLabel ?? a.Url,
                VideoBlockDraft v => v.Step == "file"
                    ? (v.FileName.Length > 0 ? v.FileName : "Видео")
                    : ChannelVideoUrl.Credit(v.Author, v.Title),
                PollBlockDraft poll => "Опрос: " + poll.Question.Trim(),
                ServerPollBlockDraft sp => sp.Payload.TryGetValue("question", out var q) ? "Опрос: " + q?.ToString() : "Опрос",
                _ => ""
            };
            if (text.Length > 0)
                segs.Children.Add(new TextBlock
                {
                    Text = text,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(block is QuoteBlockDraft ? 12 : 0, 6, 0, 0)
                });
        }
        // The count is fixed at zero, as on a freshly published post.
        segs.Children.Add(new TextBlock { Text = "Комментарии  0", Margin = new Thickness(0, 10, 0, 0) });
        _preview.Children.Add(segs);

        _editor.Visibility = Visibility.Collapsed;
        _preview.Visibility = Visibility.Visible;
        // Labels follow the OnNext switch: the same button now publishes, and Escape no longer
        // counts as Back.
        _next.Content = _save ? "Сохранить" : "Опубликовать";
        _back.Content = "Назад";
        _back.IsCancel = false;
    }

    /// <summary>
    /// Builds an audio card from the draft's current state. Peaks are passed only at the full
    /// count, otherwise an empty array. With track true, the card is registered in _audioWaves for
    /// ApplyWave; the preview passes false.
    /// </summary>
    private Controls.ChannelPostAudioCard AudioPlate(AudioBlockDraft audio, bool track)
    {
        var lines = ChannelVideoUrl.AudioLines(audio.Artist, audio.Title, audio.FileName);
        var peaks = audio.LivePeaks.Length == ChannelAudioPeaks.Count ? audio.LivePeaks : audio.Peaks;
        var card = new Controls.ChannelPostAudioCard(new PostSegment
        {
            Audio = true,
            AudioArtist = lines.Artist,
            AudioTitle = lines.Title,
            DurationMs = audio.DurationMs,
            Peaks = peaks.Length == ChannelAudioPeaks.Count ? peaks : [],
            MediaId = audio.MediaId,
            WaveReveal = audio.WaveReveal,
            Preparing = string.IsNullOrEmpty(audio.UploadError) && audio.MediaId is not > 0
        }, null, localPath: audio.Path);
        if (track)
            _audioWaves[audio] = card;
        return card;
    }

    /// <summary>
    /// The choice step shows the link-or-file row. The link step shows a URL box, a host caption
    /// and a non-interactive player. Any other step shows the audio card plus any error.
    /// </summary>
    private void RenderAudio(StackPanel card, AudioBlockDraft audio)
    {
        if (audio.Step == "choice")
        {
            card.Children.Add(ChoiceRow(
                audio: true,
                link: () =>
                {
                    audio.Step = "link";
                    Rebuild();
                },
                file: () => PickAudioFile(audio)));
            return;
        }
        if (audio.Step == "link")
        {
            var caption = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) };
            // The caption follows every keystroke, but the player below changes only on the next
            // Rebuild.
            var linked = BindBox(audio.Url, value =>
            {
                audio.Url = value;
                var parsed =
                    ChannelAudioStreamUrl.Parse(value) ?? ChannelAudioStreamUrl.FirstIn(value);
                caption.Text = parsed is null
                    ? ""
                    : $"{parsed.HostLabel} · {ChannelAudioStreamUrl.KindLabel(parsed)}";
            }, "https://");
            var known = ChannelAudioStreamUrl.Parse(audio.Url) ?? ChannelAudioStreamUrl.FirstIn(audio.Url);
            caption.Text = known is null
                ? ""
                : $"{known.HostLabel} · {ChannelAudioStreamUrl.KindLabel(known)}";
            card.Children.Add(linked);
            card.Children.Add(caption);
            if (known is not null)
            {
                var player = new Controls.ChannelStreamPlate
                {
                    Margin = new Thickness(0, 8, 0, 0),
                    IsHitTestVisible = false
                };
                player.Apply(known, null, null, null);
                card.Children.Add(player);
            }
            return;
        }
        card.Children.Add(AudioPlate(audio, track: true));
        if (!string.IsNullOrEmpty(audio.UploadError))
        {
            card.Children.Add(new TextBlock
            {
                Text = audio.UploadError,
                Foreground = Brushes.Firebrick,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 4, 0, 0)
            });
            // A retry is offered only for the generic failure text, not for other messages.
            if (audio.UploadError == "Не удалось загрузить")
            {
                var retry = new Button
                {
                    Content = "Повторить",
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Margin = new Thickness(0, 4, 0, 0)
                };
                retry.Click += (_, _) => RetryAudio(audio);
                card.Children.Add(retry);
            }
        }
    }

    private void RenderVideo(StackPanel card, VideoBlockDraft video)
    {
        if (video.Step == "choice")
        {
            card.Children.Add(ChoiceRow(
                audio: false,
                link: () =>
                {
                    video.Step = "link";
                    Rebuild();
                },
                file: () => PickVideoFile(video)));
            return;
        }
        // A file shows its name, with a loading suffix until it gets a media id or an error.
        if (video.Step == "file")
        {
            var name = video.FileName.Length > 0 ? video.FileName : "Видео";
            if (video.MediaId is not > 0 && string.IsNullOrEmpty(video.UploadError))
                name += " · Загрузка…";
            card.Children.Add(new TextBlock
            {
                Text = name,
                TextWrapping = TextWrapping.Wrap
            });
            if (!string.IsNullOrEmpty(video.UploadError))
                card.Children.Add(new TextBlock
                {
                    Text = video.UploadError,
                    Foreground = Brushes.Firebrick,
                    TextWrapping = TextWrapping.Wrap
                });
            return;
        }

        var caption = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) };
        // The box shows the typed text when there is any, otherwise the normalised Url; each edit
        // re-runs recognition.
        var box = BindBox(video.RawUrl.Length > 0 ? video.RawUrl : video.Url, value =>
        {
            video.RawUrl = value;
            RecognizeVideo(video, caption);
        }, "https://");
        RecognizeVideo(video, caption);
        card.Children.Add(box);
        card.Children.Add(caption);
        // The host plate reads the normalised Url that RecognizeVideo has just set.
        var known = ChannelVideoUrl.Parse(video.Url);
        if (known is not null)
        {
            var host = new Controls.ChannelVideoHostPlate
            {
                Margin = new Thickness(0, 8, 0, 0),
                IsHitTestVisible = false
            };
            host.Show(known, ChannelVideoUrl.Credit(video.Author, video.Title), video.ThumbnailUrl);
            card.Children.Add(host);
        }
    }

    /// <summary>
    /// Two-button row: the first, showing host logos, chooses a link, and the second runs the file
    /// picker.
    /// </summary>
    private static StackPanel ChoiceRow(bool audio, Action link, Action file)
    {
        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 4, 0, 0)
        };
        var logos = audio
            ? Controls.HostLogo.Row(18, "zvuk.png", "yamusic.png", "spotify.webp", "vkmusic.png")
            : Controls.HostLogo.Row(18, "youtube.svg", "rutube.png", "vkvideo.png", "yavideo.webp");
        var linkButton = new Button
        {
            Content = logos,
            Margin = new Thickness(0, 0, 8, 0),
            Padding = new Thickness(8, 4, 8, 4),
            ToolTip = "Ссылка"
        };
        var fileButton = new Button
        {
            Content = "Выбрать файл", Padding = new Thickness(10, 4, 10, 4)
        };
        linkButton.Click += (_, _) => link();
        fileButton.Click += (_, _) => file();
        row.Children.Add(linkButton);
        row.Children.Add(fileButton);
        return row;
    }

    /// <summary>
    /// Parses the typed text, first as a whole URL, then by searching inside it. No match clears
    /// the provider, id and normalised URL. A match stores the normalised values and captions with
    /// the author and title, or the provider when no title is known yet. Metadata is fetched only
    /// when the normalised URL changes, so edits that keep the same URL send no new request.
    /// </summary>
    private void RecognizeVideo(VideoBlockDraft video, TextBlock caption)
    {
        var known = ChannelVideoUrl.Parse(video.RawUrl) ?? ChannelVideoUrl.FirstIn(video.RawUrl);
        if (known is null)
        {
            video.Provider = "";
            video.VideoId = "";
            video.Url = "";
            caption.Text = "";
            return;
        }
        var fresh = !string.Equals(video.Url, known.Url, StringComparison.Ordinal);
        video.Url = known.Url;
        video.Provider = known.Provider;
        video.VideoId = known.VideoId;
        caption.Text = string.IsNullOrWhiteSpace(video.Title)
            ? known.Provider
            : ChannelVideoUrl.Credit(video.Author, video.Title);
        if (fresh)
            _ = LoadVideoTags(video, caption);
    }

    private static string VideoTyped(VideoBlockDraft video) =>
        video.RawUrl.Length > 0 ? video.RawUrl : video.Url;

    /// <summary>
    /// Fetches the author, title and thumbnail from an oEmbed endpoint: the RuTube one for provider
    /// "rutube", and the YouTube one for every other provider. A request uses an 8-second timeout.
    /// All errors are swallowed, and the caption then keeps its earlier text. The caption is
    /// written only when one is passed.
    /// </summary>
    private static async Task LoadVideoTags(VideoBlockDraft video, TextBlock? caption = null)
    {
        // A Url that no longer parses clears the provider fields and metadata without a request.
        var known = ChannelVideoUrl.Parse(video.Url);
        if (known is null)
        {
            video.Provider = "";
            video.VideoId = "";
            video.Author = "";
            video.Title = "";
            video.ThumbnailUrl = null;
            return;
        }
        video.Url = known.Url;
        video.Provider = known.Provider;
        video.VideoId = known.VideoId;
        var endpoint = known.Provider == "rutube"
            ? "https://rutube.ru/api/oembed/?format=json&url=" + Uri.EscapeDataString(known.Url)
            : "https://www.youtube.com/oembed?format=json&url=" + Uri.EscapeDataString(known.Url);
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
            using var document = JsonDocument.Parse(await http.GetStringAsync(endpoint));
            video.Author = document.RootElement.TryGetProperty("author_name", out var a)
                ? a.GetString() ?? ""
                : "";
            video.Title = document.RootElement.TryGetProperty("title", out var t)
                ? t.GetString() ?? ""
                : "";
            video.ThumbnailUrl = document.RootElement.TryGetProperty("thumbnail_url", out var thumb)
                ? thumb.GetString()
                : null;
            if (caption is not null)
                caption.Text = ChannelVideoUrl.Credit(video.Author, video.Title);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Maps a stored block to a draft by its trimmed, lower-cased type; missing or unknown types
    /// become paragraphs. Audio is a link when its URL parses as a stream; otherwise it is a file
    /// with stored peaks marked final and fully revealed. Video is a link when it has a URL, a file
    /// when it has only a media id, and otherwise starts at choice. Polls become payloads with
    /// defaults of manual close and anonymous true.
    /// </summary>
    private static ChannelPostBlockDraft FromDto(ChannelPostBlockDto block) =>
        (block.Type ?? "").Trim().ToLowerInvariant() switch
        {
            "quote" => new QuoteBlockDraft { Text = block.Text ?? "" },
            "image" => new ImageBlockDraft { MediaId = block.MediaId },
            "link" => new LinkBlockDraft { Url = block.Url ?? "", Title = block.Title },
            "audio" => new AudioBlockDraft
            {
                Step = ChannelAudioStreamUrl.Parse(block.Url) != null ? "link" : "file",
                MediaId = block.MediaId,
                Artist = block.Artist ?? "",
                Title = block.Title ?? "",
                Url = block.Url ?? "",
                DurationMs = block.DurationMs ?? 0,
                Peaks = block.Peaks?.ToArray() ?? [],
                PeaksFinal = true,
                WaveReveal = 1
            },
            "video" => new VideoBlockDraft
            {
                Step = string.IsNullOrWhiteSpace(block.Url)
                    ? (block.MediaId is > 0 ? "file" : "choice")
                    : "link",
                RawUrl = block.Url ?? "",
                Url = block.Url ?? "",
                Provider = block.Provider ?? "",
                VideoId = block.VideoId ?? "",
                Author = block.Author ?? "",
                Title = block.Title ?? "",
                ThumbnailUrl = block.ThumbnailUrl,
                MediaId = block.MediaId,
                FileName = block.MediaId is > 0 ? "Видео" : ""
            },
            "poll" => new ServerPollBlockDraft
            {
                Payload = new Dictionary<string, object?>
                {
                    ["type"] = "poll",
                    ["question"] = block.Question ?? block.Text,
                    ["close_mode"] = block.CloseMode ?? "manual",
                    ["closes_at"] = block.ClosesAt,
                    ["options"] = block.Options?.ToArray(),
                    ["anonymous"] = block.Anonymous ?? true,
                    ["hide_results"] = block.HideResults,
                    ["quiz"] = block.Quiz,
                    ["multiple"] = block.Multiple,
                    ["max_choices"] = block.MaxChoices,
                    ["correct_index"] = block.CorrectIndex
                }
            },
            _ => new ParagraphBlockDraft { Text = block.Text ?? "" }
        };
}
