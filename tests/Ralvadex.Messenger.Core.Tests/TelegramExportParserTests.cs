/*
 * Checks the import of a Telegram channel export folder. ParseFolder reads result.json and keeps
 * text, photo and video posts, and it gives a reason for every message it skips. It throws
 * TelegramExportException when the folder is not a channel export.
 */
using Ralvadex.Messenger.Core.TelegramExport;

namespace Ralvadex.Messenger.Core.Tests;

public sealed class TelegramExportParserTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("tgexport").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    /// <summary>
    /// Creates each listed media file as a one-byte placeholder, creating its folders first, then
    /// writes result.json with a fixed channel name and type around the given message objects.
    /// </summary>
    private void Export(string messages, params string[] files)
    {
        foreach (var file in files)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(_root, file))!);
            File.WriteAllBytes(Path.Combine(_root, file), [1]);
        }
        // The doubled braces make a raw interpolated string, so single braces stay literal JSON
        // and {{messages}} inserts the messages.
        File.WriteAllText(Path.Combine(_root, "result.json"), $$"""{"name": "Канал", "type": "public_channel", "messages": [{{messages}}]}""");
    }

    [Fact]
    public void Text_photo_and_video_posts_are_kept()
    {
        // Message 1 mixes a plain string with a bold entity, message 2 has a photo, and message 3
        // is a video file; all three media paths exist on disk.
        Export("""
            {"id": 1, "type": "message", "date": "2024-01-02T03:04:05", "date_unixtime": "1704164645",
             "text": ["Привет, ", {"type": "bold", "text": "мир"}]},
            {"id": 2, "type": "message", "photo": "photos/p.jpg", "text": "фото"},
            {"id": 3, "type": "message", "file": "video_files/v.mp4", "media_type": "video_file", "mime_type": "video/mp4", "text": ""}
            """, "photos/p.jpg", "video_files/v.mp4");

        var result = TelegramExportParser.ParseFolder(_root);

        Assert.Equal("Канал", result.ChannelTitle);
        Assert.Equal([1L, 2, 3], result.Posts.Select(p => p.TelegramId));
        Assert.Equal("Привет, мир", result.Posts[0].Text);
        // The creation time comes from date_unixtime, not from the local date string.
        Assert.Equal(DateTimeOffset.FromUnixTimeSeconds(1704164645), result.Posts[0].CreatedAt);
        Assert.Equal("photos/p.jpg", Assert.Single(result.Posts[1].Media).RelativePath);
        Assert.Equal((1, 1), (result.PhotoCount, result.VideoCount));
        Assert.Empty(result.Skipped);
    }

    [Fact]
    public void Everything_else_is_skipped_with_its_reason()
    {
        // Messages 7 and 8 both give MissingFile: one has the export's placeholder text instead of
        // a path, and the other names a photo that was never written. Message 10 has only
        // whitespace and gives Empty.
        Export("""
            {"id": 1, "type": "service", "action": "create_channel", "text": ""},
            {"id": 2, "type": "message", "poll": {"question": "?", "answers": []}, "text": ""},
            {"id": 3, "type": "message", "file": "files/a.pdf", "mime_type": "application/pdf", "text": "файл"},
            {"id": 4, "type": "message", "file": "voice/a.ogg", "media_type": "voice_message", "text": ""},
            {"id": 5, "type": "message", "file": "stickers/a.webp", "media_type": "sticker", "text": ""},
            {"id": 6, "type": "message", "file": "round/a.mp4", "media_type": "video_message", "text": ""},
            {"id": 7, "type": "message", "photo": "(File not included. Change data exporting settings to download.)", "text": ""},
            {"id": 8, "type": "message", "photo": "photos/gone.jpg", "text": "подпись"},
            {"id": 9, "type": "message", "file": "video_files/big.mp4", "media_type": "video_file", "text": ""},
            {"id": 10, "type": "message", "text": " "}
            """);
        // The big video is grown one byte past MaxMediaBytes, so it gives TooLarge rather than
        // MissingFile.
        Directory.CreateDirectory(Path.Combine(_root, "video_files"));
        using (var big = File.Create(Path.Combine(_root, "video_files", "big.mp4")))
            big.SetLength(TelegramExportParser.MaxMediaBytes + 1);

        var result = TelegramExportParser.ParseFolder(_root);

        Assert.Empty(result.Posts);
        // Skipped keeps the message order, so its reasons line up with ids 1 to 10.
        Assert.Equal(
            [TelegramSkipReason.Service, TelegramSkipReason.Poll, TelegramSkipReason.File, TelegramSkipReason.Voice,
             TelegramSkipReason.Sticker, TelegramSkipReason.RoundVideo, TelegramSkipReason.MissingFile,
             TelegramSkipReason.MissingFile, TelegramSkipReason.TooLarge, TelegramSkipReason.Empty],
            result.Skipped.Select(s => s.Reason));
        // Index 7 is message 8, whose detail is the missing relative path.
        Assert.Equal("photos/gone.jpg", result.Skipped[7].Detail);
    }

    [Theory]
    [InlineData(null)]
    [InlineData("{not json")]
    [InlineData("""{"chats": {"list": []}}""")]
    public void A_folder_that_is_not_a_channel_export_is_refused(string? resultJson)
    {
        if (resultJson is not null)
            File.WriteAllText(Path.Combine(_root, "result.json"), resultJson);

        Assert.Throws<TelegramExportException>(() => TelegramExportParser.ParseFolder(_root));
    }
}
