namespace Ralvadex.Messenger.App.Windows;

/// <summary>Черновик записи канала из <see cref="ChannelPostComposerWindow"/>: заголовок, иконка и блоки.</summary>
public sealed class ChannelPostDraft
{
    /// <summary>
    /// Defaults to an empty string, so a new draft has no title but is never null.
    /// </summary>
    public string Title { get; set; } = "";
    public string? IconPath { get; set; }
    public long? IconMediaId { get; set; }
    public List<ChannelPostBlockDraft> Blocks { get; set; } = [];
}

/// <summary>Блок черновика; его вид — подкласс.</summary>
public abstract class ChannelPostBlockDraft
{
}

public sealed class ParagraphBlockDraft : ChannelPostBlockDraft
{
    public string Text { get; set; } = "";
}

public sealed class QuoteBlockDraft : ChannelPostBlockDraft
{
    public string Text { get; set; } = "";
}

public sealed class LinkBlockDraft : ChannelPostBlockDraft
{
    public string Url { get; set; } = "";
    public string? Title { get; set; }
}

/// <summary>Фото: новый файл (<see cref="Path"/>) или уже загруженное (<see cref="MediaId"/>).</summary>
public sealed class ImageBlockDraft : ChannelPostBlockDraft
{
    public string? Path { get; set; }
    public long? MediaId { get; set; }
}

/// <summary>Аудио: <see cref="Step"/> — "choice", "link" (поток по ссылке) или "file" (mp3 с дорожкой и загрузкой).</summary>
public sealed class AudioBlockDraft : ChannelPostBlockDraft
{
    /// <summary>
    /// Starts empty, which is none of "choice", "link" or "file", until the composer sets it.
    /// </summary>
    public string Step { get; set; } = "";
    public string? Path { get; set; }
    public string FileName { get; set; } = "";
    public string Url { get; set; } = "";
    public string Artist { get; set; } = "";
    public string Title { get; set; } = "";
    public int DurationMs { get; set; }
    public int[] Peaks { get; set; } = [];
    public int[] LivePeaks { get; set; } = [];
    public bool PeaksFinal { get; set; }
    public double WaveReveal { get; set; }
    public int WaveEpoch { get; set; }
    public double Decode { get; set; }
    public double Copy { get; set; }
    public double Bytes { get; set; }
    public bool Settled { get; set; }
    public long? MediaId { get; set; }
    public int? UploadPercent { get; set; }
    public string? UploadError { get; set; }
    /// <summary>
    /// Each audio block has its own source, so one upload can be cancelled without touching the
    /// others.
    /// </summary>
    public CancellationTokenSource? UploadCancel { get; set; }
}

/// <summary>Видео: <see cref="Step"/> — "choice", "link" (YouTube, RuTube, VK, Яндекс) или "file" (загрузка).</summary>
public sealed class VideoBlockDraft : ChannelPostBlockDraft
{
    /// <summary>
    /// Starts empty, like the audio step, until the composer picks "choice", "link" or "file".
    /// </summary>
    public string Step { get; set; } = "";
    public string? Path { get; set; }
    public string FileName { get; set; } = "";
    public string RawUrl { get; set; } = "";
    public string Url { get; set; } = "";
    public string Provider { get; set; } = "";
    public string VideoId { get; set; } = "";
    public string Author { get; set; } = "";
    public string Title { get; set; } = "";
    public string? ThumbnailUrl { get; set; }
    public long? MediaId { get; set; }
    /// <summary>
    /// Not nullable, unlike the audio block's percent, so 0 means both "not started" and "0%".
    /// </summary>
    public int UploadPercent { get; set; }
    public string? UploadError { get; set; }
}

/// <summary>Новый опрос из <see cref="PollComposerWindow"/>.</summary>
public sealed class PollBlockDraft : ChannelPostBlockDraft
{
    public string Question { get; set; } = "";
    public List<string> Options { get; set; } = [];
    /// <summary>
    /// Defaults to "manual"; ClosesAt is a plain string and nothing here checks it against the
    /// mode.
    /// </summary>
    public string CloseMode { get; set; } = "manual";
    public string? ClosesAt { get; set; }
    public bool Anonymous { get; set; }
    public bool HideResults { get; set; }
    public bool Quiz { get; set; }
    public int? CorrectIndex { get; set; }
    public bool Multiple { get; set; }
    public int? MaxChoices { get; set; }
}

/// <summary>Опрос, уже опубликованный в записи: его поля как пришли с сервера.</summary>
public sealed class ServerPollBlockDraft : ChannelPostBlockDraft
{
    /// <summary>
    /// The server fields are kept as raw key/value pairs, so fields this client has no model for
    /// are still kept.
    /// </summary>
    public Dictionary<string, object?> Payload { get; set; } = [];
}
