using System.Globalization;
using System.Text;
using System.Text.Json;

namespace Ralvadex.Messenger.Core.TelegramExport;

/// <summary>
/// Экспорт канала из Telegram Desktop в формате JSON: <c>result.json</c> (name, messages[]) и файлы медиа
/// рядом, пути в нём относительные. Запись — текст с фото или видео; всё прочее пропускается с причиной.
/// </summary>
public static class TelegramExportParser
{
    /// <summary>Медиа крупнее не переносится (в окне импорта — «&gt;100 МБ»).</summary>
    public const long MaxMediaBytes = 100L * 1024 * 1024;

    /// <summary>
    /// Throws TelegramExportException when result.json is missing, is not valid JSON, or has no
    /// messages array. I/O errors from reading pass through unchanged.
    /// </summary>
    public static TelegramExportParseResult ParseFolder(string folder)
    {
        var resultJson = Path.Combine(folder, "result.json");
        if (!File.Exists(resultJson))
            throw new TelegramExportException("В папке нет result.json: выгрузите канал из Telegram Desktop в формате JSON.");
        JsonDocument doc;
        try
        {
            doc = JsonDocument.Parse(File.ReadAllBytes(resultJson));
        }
        catch (JsonException)
        {
            throw new TelegramExportException("Файл result.json повреждён.");
        }

        using (doc)
        {
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("messages", out var messages)
                || messages.ValueKind != JsonValueKind.Array)
                throw new TelegramExportException("В result.json нет истории канала.");

            var posts = new List<TelegramPost>();
            var skipped = new List<TelegramSkippedItem>();
            foreach (var message in messages.EnumerateArray())
            {
                // A missing or non-integer id becomes 0.
                var id = message.TryGetProperty("id", out var idElement) && idElement.TryGetInt64(out var value) ? value : 0;
                var text = Text(message);
                var (reason, detail, media) = Classify(folder, message);
                // A message with text but a skipped medium, such as a missing photo, is skipped
                // whole rather than kept as text.
                if (reason is null && media is null && text.Trim().Length == 0)
                    reason = TelegramSkipReason.Empty;
                if (reason is { } skip)
                {
                    skipped.Add(new TelegramSkippedItem { TelegramId = id, Reason = skip, Detail = detail });
                    continue;
                }
                posts.Add(new TelegramPost
                {
                    TelegramId = id,
                    CreatedAt = Date(message),
                    Text = text,
                    Media = media is null ? [] : [media],
                });
            }
            // A missing or non-string name gives an empty title.
            return new TelegramExportParseResult { ChannelTitle = Str(root, "name") ?? "", Posts = posts, Skipped = skipped };
        }
    }

    /// <summary>
    /// The order of checks decides the result. A message with both photo and file is treated as a
    /// photo.
    /// </summary>
    private static (TelegramSkipReason? Reason, string Detail, TelegramMediaRef? Media) Classify(string folder, JsonElement message)
    {
        if (Str(message, "type") == "service")
            return (TelegramSkipReason.Service, Str(message, "action") ?? "", null);
        if (message.TryGetProperty("poll", out _))
            return (TelegramSkipReason.Poll, "", null);
        if (Str(message, "photo") is { } photo)
            return Media(folder, photo, TelegramMediaKind.Image);
        // No photo and no file: a text-only candidate, which may still end up as Empty.
        if (Str(message, "file") is not { } file)
            return (null, "", null);
        return Str(message, "media_type") switch
        {
            "sticker" => (TelegramSkipReason.Sticker, file, null),
            "voice_message" => (TelegramSkipReason.Voice, file, null),
            "video_message" => (TelegramSkipReason.RoundVideo, file, null),
            "video_file" or "animation" => Media(folder, file, TelegramMediaKind.Video),
            null when (Str(message, "mime_type") ?? "").StartsWith("image/", StringComparison.Ordinal)
                => Media(folder, file, TelegramMediaKind.Image),
            _ => (TelegramSkipReason.File, file, null),
        };
    }

    /// <summary>Файл, не попавший в выгрузку, записан как «(File not included. …)».</summary>
    private static (TelegramSkipReason? Reason, string Detail, TelegramMediaRef? Media) Media(
        string folder, string relativePath, TelegramMediaKind kind)
    {
        var full = Path.Combine(folder, relativePath);
        // The "(" marker is checked first, so such placeholder text never reaches the file system.
        if (relativePath.StartsWith('(') || !File.Exists(full))
            return (TelegramSkipReason.MissingFile, relativePath, null);
        // Exactly 100 MiB (104,857,600 bytes) passes. Only strictly larger files are TooLarge.
        if (new FileInfo(full).Length > MaxMediaBytes)
            return (TelegramSkipReason.TooLarge, relativePath, null);
        return (null, relativePath, new TelegramMediaRef { Kind = kind, RelativePath = relativePath });
    }

    /// <summary><c>text</c> — строка или массив из строк и сущностей <c>{type, text}</c>.</summary>
    private static string Text(JsonElement message)
    {
        if (!message.TryGetProperty("text", out var text))
            return "";
        if (text.ValueKind != JsonValueKind.Array)
            return text.ValueKind == JsonValueKind.String ? text.GetString() ?? "" : "";
        var sb = new StringBuilder();
        foreach (var part in text.EnumerateArray())
            sb.Append(part.ValueKind == JsonValueKind.String ? part.GetString() : Str(part, "text"));
        return sb.ToString();
    }

    /// <summary><c>date_unixtime</c> (UTC), в старых выгрузках — только местное <c>date</c>.</summary>
    private static DateTimeOffset Date(JsonElement message) =>
        long.TryParse(Str(message, "date_unixtime"), NumberStyles.None, CultureInfo.InvariantCulture, out var unix)
            ? DateTimeOffset.FromUnixTimeSeconds(unix)
            : DateTimeOffset.TryParse(Str(message, "date"), CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var date)
                ? date
                : default;

    /// <summary>
    /// Non-string values give null. A numeric date_unixtime is therefore ignored in favour of date.
    /// </summary>
    private static string? Str(JsonElement element, string name) =>
        element.ValueKind == JsonValueKind.Object
        && element.TryGetProperty(name, out var value)
        && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;
}
