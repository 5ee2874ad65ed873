/*
 * Imports a parsed Telegram channel export into a chat. On load the window parses the folder and
 * shows counts and skip reasons. The run button opens an import session, uploads each post's
 * media, sends the posts one by one, and finishes the session. While a run is active the same
 * button cancels it. After a failure or cancellation the button is re-enabled only if no post was
 * sent yet, because the code does not undo posts already sent.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Ralvadex.Messenger.Api;
using Ralvadex.Messenger.Core.Models;
using Ralvadex.Messenger.Core.TelegramExport;
using static Ralvadex.Messenger.App.Windows.MenuDialogShell;

namespace Ralvadex.Messenger.App.Windows;

/// <summary>
/// Окно импорта истории Telegram-канала из папки экспорта. Отправляет записи по одной
/// через import-API.
/// </summary>
public sealed class TelegramImportWindow : Window
{
    private readonly BffClient _api;
    private readonly ChatDto _chat;
    private readonly string _folder;
    private readonly Func<Task> _onImported;
    private readonly TextBlock _status;
    private readonly ProgressBar _bar;
    private readonly Button _runBtn;
    private readonly Host _host;
    private TelegramExportParseResult? _parsed;
    private CancellationTokenSource? _cts;

    public bool ImportedOk { get; private set; }

    public TelegramImportWindow(BffClient api, ChatDto chat, string folder, Func<Task> onImported)
    {
        _api = api;
        _chat = chat;
        _folder = folder;
        _onImported = onImported;
        _host = Attach(this, "Импорт из Telegram", "Megaphone.svg", showSave: false, cancelLabel: "Закрыть", saveLabel: "Применить", width: 480);

        _status = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 13, Foreground = TextPrimary, Margin = new Thickness(0, 0, 0, 8) };
        _bar = new ProgressBar { Height = 8, Minimum = 0, Maximum = 1, Value = 0, Margin = new Thickness(0, 4, 0, 12) };
        _runBtn = GlassButton("Начать импорт", primary: true, width: 108);
        _runBtn.HorizontalAlignment = HorizontalAlignment.Stretch;
        // While a run holds a token source that is not yet cancelled, a click cancels that run
        // instead of starting another.
        _runBtn.Click += async (_, _) =>
        {
            if (_cts is { IsCancellationRequested: false })
            {
                _cts.Cancel();
                return;
            }
            await RunAsync();
        };
        AddBody(_host, _status, _bar, _runBtn);

        Loaded += (_, _) => Preview();
        // Closing the window cancels any active run.
        Closed += (_, _) => _cts?.Cancel();
    }

    private void Preview()
    {
        try
        {
            _parsed = TelegramExportParser.ParseFolder(_folder);
            // Пояснение почему часть записей в канал не попадёт: группируем пропуски по причине.
            var reasons = _parsed.Skipped.GroupBy(s => s.Reason)
                .Select(g => $"{ReasonLabel(g.Key)}: {g.Count()}")
                .ToList();
            string skipped = reasons.Count == 0 ? "Пропусков нет." : "Пропущено — " + string.Join(", ", reasons);
            _status.Text =
                $"{_parsed.ChannelTitle}\n" +
                $"К импорту: {_parsed.Posts.Count} записей, {_parsed.PhotoCount} фото, {_parsed.VideoCount} видео.\n" +
                skipped;
            // Running is disabled when nothing is importable; a parse exception leaves _parsed
            // unset and shows the message instead.
            _runBtn.IsEnabled = _parsed.Posts.Count > 0;
            if (_parsed.Posts.Count == 0)
                _host.SetStatus("Нет записей для импорта.", isError: true);
        }
        catch (Exception ex)
        {
            _status.Text = ex.Message;
            _runBtn.IsEnabled = false;
            _host.SetStatus(ex.Message, isError: true);
        }
    }

    private async Task RunAsync()
    {
        if (_parsed is null || _parsed.Posts.Count == 0) return;
        _cts = new CancellationTokenSource();
        _runBtn.Content = "Отмена";
        _runBtn.IsEnabled = true;
        var ct = _cts.Token;
        var imported = 0;
        try
        {
            _host.SetStatus("Загрузка…");
            // One import id covers the whole run and is passed to every post call and to the
            // finish call.
            var importId = await _api.StartTelegramImportAsync(_chat.Id, ct);
            var total = _parsed.Posts.Count;
            _bar.Maximum = total;
            for (var i = 0; i < _parsed.Posts.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                var post = _parsed.Posts[i];
                _host.SetStatus($"Запись {i + 1} из {total}…");
                var refs = new List<Dictionary<string, object?>>();
                // Media is uploaded in export order; position takes the list size before each add,
                // so positions run 0, 1, 2 and so on.
                foreach (var media in post.Media)
                {
                    var full = ResolveMediaPath(media.RelativePath);
                    // A null or non-numeric media id throws, which ends the run through the
                    // general catch with the count already sent.
                    var idStr = await _api.UploadMediaAsync(_chat.Id, full, ct)
                        ?? throw new InvalidOperationException("Не удалось загрузить медиа.");
                    if (!long.TryParse(idStr, out var mediaId))
                        throw new InvalidOperationException("Некорректный id медиа.");
                    refs.Add(new Dictionary<string, object?>
                    {
                        ["media_file_id"] = mediaId,
                        ["position"] = refs.Count,
                        ["kind"] = media.Kind == TelegramMediaKind.Video ? "video" : "image",
                    });
                }
                // No attachments gives "text", one attachment gives its kind ("image" or "video"),
                // and several give "media".
                var msgType = refs.Count == 0 ? "text" : refs.Count == 1 ? (string)refs[0]["kind"]! : "media";
                var text = post.Text.Trim();
                var payload = new Dictionary<string, object?>
                {
                    ["created_at"] = post.CreatedAt.ToString("o"),
                    ["body"] = refs.Count == 0 ? text : CaptionBody(refs, text),
                    ["message_type"] = msgType,
                    ["client_message_id"] = "tg:" + post.TelegramId,
                    ["attachment_refs"] = refs,
                };
                // The caption is added as a separate field only when the post has media and
                // non-empty text.
                if (refs.Count > 0 && text.Length > 0)
                    payload["attachment_caption"] = text;
                await _api.ImportTelegramPostsAsync(_chat.Id, importId, new[] { payload }, ct);
                // The bar's maximum is the post count, so its value is the number of posts sent so
                // far.
                _bar.Value = ++imported;
            }
            await _api.FinishTelegramImportAsync(_chat.Id, importId, ct);
            ImportedOk = true;
            _status.Text = $"Готово: перенесено {imported} записей.\n" +
                           $"{_parsed.Skipped.Count} элементов пропущено (опросы, файлы и т.п.).";
            _host.SetStatus("Импорт завершён.", isError: false);
            // Failures in the callback are ignored, so they cannot turn a completed import into an
            // error message.
            try { await _onImported(); } catch { }
        }
        catch (OperationCanceledException)
        {
            _host.SetStatus("Отменено. Если часть записей уже попала в канал — удалите канал и создайте заново.", isError: true);
        }
        catch (Exception ex)
        {
            _host.SetStatus(ex.Message + (imported > 0 ? " Канал уже не пустой — удалите его и создайте заново, затем повторите импорт." : ""), isError: true);
        }
        finally
        {
            // A rerun is offered only when nothing was imported and the run did not finish; for
            // example, a failure on the first post's upload leaves the button enabled.
            var resumable = !ImportedOk && imported == 0;
            _runBtn.Content = "Начать импорт";
            _runBtn.IsEnabled = resumable;
            _cts = null;
        }
    }

    private string ResolveMediaPath(string relativePath)
    {
        var root = Path.GetFullPath(_folder);
        // Forward slashes from the export are converted before resolving. Any path whose relative
        // form climbs out of the root or lands on another root is rejected; for example,
        // "../other/a.jpg" throws.
        var full = Path.GetFullPath(Path.Combine(root, relativePath.Replace('/', Path.DirectorySeparatorChar)));
        var rel = Path.GetRelativePath(root, full);
        if (rel == ".." || rel.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal) || Path.IsPathRooted(rel))
            throw new InvalidOperationException("Файл медиа находится вне папки экспорта.");
        return full;
    }

    private static string ReasonLabel(TelegramSkipReason reason) => reason switch
    {
        TelegramSkipReason.Poll => "опросы",
        TelegramSkipReason.File => "файлы",
        TelegramSkipReason.Voice => "голосовые",
        TelegramSkipReason.Sticker => "стикеры",
        TelegramSkipReason.RoundVideo => "кружки",
        TelegramSkipReason.MissingFile => "нет файла",
        TelegramSkipReason.TooLarge => ">100 МБ",
        TelegramSkipReason.Service => "служебные",
        _ => "прочее",
    };

    /// <summary>
    /// One attachment yields {"media_id": id} and several yield {"media_items": [{"media_id",
    /// "type"}, ...]}; a "caption" key is added only when the text is non-empty.
    /// </summary>
    private static string? CaptionBody(List<Dictionary<string, object?>> refs, string caption)
    {
        if (refs.Count == 1)
        {
            var single = new Dictionary<string, object?> { ["media_id"] = refs[0]["media_file_id"] };
            if (caption.Length > 0) single["caption"] = caption;
            return JsonSerializer.Serialize(single);
        }
        var items = refs.Select(r => new Dictionary<string, object?>
        {
            ["media_id"] = r["media_file_id"],
            ["type"] = r["kind"] ?? "image",
        }).ToList();
        var many = new Dictionary<string, object?> { ["media_items"] = items };
        if (caption.Length > 0) many["caption"] = caption;
        return JsonSerializer.Serialize(many);
    }
}
