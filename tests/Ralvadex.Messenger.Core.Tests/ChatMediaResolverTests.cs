/*
 * Tests ChatMediaResolver: how a ChatMessageDto becomes a list of feed media items, from
 * attachments or else from album URIs and plain text, as well as album counting, caption picking
 * and the visual-media checks. Relative media paths are joined onto Base.
 */
using Ralvadex.Messenger.Core.Chat;
using Ralvadex.Messenger.Core.Models;

namespace Ralvadex.Messenger.Core.Tests;

public class ChatMediaResolverTests
{
    private const string Base = "https://h.example/";

    [Fact]
    public void Image_attachments_come_in_position_order_with_preview_urls()
    {
        // The image message must drop the video attachment and order the rest by Position, with
        // the unpositioned Id 4 last. A FullUrl is used as given. The relative PreviewUrl and the
        // bare id both become Base plus "bff/api/media/{id}/preview". The "photo" kind and the png
        // mime type are both reported as Kind "image".
        var m = new ChatMessageDto
        {
            MessageType = "image",
            Attachments =
            [
                new MediaDescriptorDto { Id = 4, Kind = "photo" },
                new MediaDescriptorDto { Id = 2, Kind = "image", Position = 1, PreviewUrl = "bff/api/media/2" },
                new MediaDescriptorDto { Id = 3, Kind = "video", Position = 0 },
                new MediaDescriptorDto { Id = 1, MimeType = "image/png", Position = 0, FullUrl = "https://cdn.example/x.png" },
            ],
        };

        var items = ChatMediaResolver.ResolveFeedMedia(m, Base);

        Assert.Equal(
            ["https://cdn.example/x.png", "https://h.example/bff/api/media/2/preview", "https://h.example/bff/api/media/4/preview"],
            items.Select(i => i.Url));
        Assert.All(items, i => Assert.Equal("image", i.Kind));
    }

    [Fact]
    public void Video_message_resolves_its_video_attachment_preview()
    {
        var m = new ChatMessageDto
        {
            MessageType = "video_note",
            Attachments = [new MediaDescriptorDto { Id = 5, Kind = "image" }, new MediaDescriptorDto { Id = 6, MimeType = "video/mp4", DurationMs = 3000 }],
        };

        var item = Assert.Single(ChatMediaResolver.ResolveFeedMedia(m, Base));

        // The image attachment is skipped and the video, recognised by its mime type alone,
        // supplies the id, the preview URL built from that id, and its duration.
        Assert.Equal((6L, "https://h.example/bff/api/media/6/preview", "video", 3000), (item.MediaId!.Value, item.Url, item.Kind, item.DurationMs!.Value));
    }

    /// <summary>
    /// Album entries are "kind|value" pairs: video entries are dropped and untyped entries kept.
    /// media_ids in the text add to the URIs without repeating 11, and video-typed media_items are
    /// skipped. A preview path or a media_id yields an id, a direct video URL stays a URL, and a
    /// rooted upload path is joined to Base with a single slash. A text message yields nothing.
    /// </summary>
    [Theory]
    [InlineData("image", "image|11;video|12;13", null, "11,13")]
    [InlineData("image", "11", """{"media_ids":[11,14]}""", "11,14")]
    [InlineData("image", null, """{"media_items":[{"media_id":1},{"media_id":2,"type":"video"}]}""", "1")]
    [InlineData("image", null, "bff/api/media/9/preview", "9")]
    [InlineData("video", null, """{"media_id":8}""", "8")]
    [InlineData("video", null, "https://v.example/clip.mp4", "https://v.example/clip.mp4")]
    [InlineData("image", "/uploads/a.jpg", null, "https://h.example/uploads/a.jpg")]
    [InlineData("text", null, "hello", "")]
    public void Media_without_attachments_comes_from_album_uris_or_plain_text(string type, string? uris, string? text, string expected)
    {
        var m = new ChatMessageDto { MessageType = type, ImageAlbumUris = uris?.Split(';').ToList(), PlainText = text };

        var items = ChatMediaResolver.ResolveFeedMedia(m, Base);

        // Each item is shown by MediaId when it has one, otherwise by its Url.
        Assert.Equal(expected, string.Join(",", items.Select(i => i.MediaId?.ToString() ?? i.Url)));
    }

    [Fact]
    public void Album_block_needs_two_visible_non_video_slots()
    {
        var album = new ChatMessageDto { MessageType = "image", ImageAlbumSlotCount = 3, ImageAlbumUris = ["1"] };
        var twoImages = new ChatMessageDto
        {
            MessageType = "text",
            Attachments = [new MediaDescriptorDto { Id = 1 }, new MediaDescriptorDto { Id = 2, Kind = "video" }, new MediaDescriptorDto { Id = 3 }],
        };

        // The slot count of 3 wins over the single URI. The "media" message counts all three
        // attachments, video included.
        Assert.Equal(3, ChatMediaResolver.MediaItemCount(album));
        Assert.Equal(3, ChatMediaResolver.MediaItemCount(new ChatMessageDto { MessageType = "media", Attachments = twoImages.Attachments }));
        // Two non-video attachments are enough for the album block, whereas a video message with
        // three slots and a deleted album both lose it.
        Assert.True(ChatMediaResolver.ShowsAlbumBlock(twoImages));
        Assert.False(ChatMediaResolver.ShowsAlbumBlock(new ChatMessageDto { MessageType = "video", ImageAlbumSlotCount = 3 }));
        album.IsDeletedForEveryone = true;
        Assert.False(ChatMediaResolver.ShowsAlbumBlock(album));
    }

    /// <summary>
    /// ImageCaption is used unless it is a URL, in which case the plain text is used. A JSON
    /// caption comes back trimmed. A typed media path and a bare numeric id give no caption at all.
    /// </summary>
    [Theory]
    [InlineData("Nice", "123", "Nice")]
    [InlineData("https://x.example/y.jpg", "Hello", "Hello")]
    [InlineData(null, """{"media_id":1,"caption":" Cap "}""", "Cap")]
    [InlineData(null, "image|bff/api/media/5", null)]
    [InlineData(null, "12345", null)]
    public void Caption_skips_media_ids_urls_and_json(string? caption, string? text, string? expected) =>
        Assert.Equal(expected, ChatMediaResolver.CaptionText(new ChatMessageDto { ImageCaption = caption, PlainText = text }));

    [Fact]
    public void Visual_media_is_told_by_type_attachments_or_media_json()
    {
        // A message counts as visual through its type, a photo attachment, or media_ids JSON in
        // its text. A voice attachment or a set DeletedAt makes it not visual. Numeric plain text
        // is hidden only when the message type is a media type.
        Assert.True(ChatMediaResolver.IsVisualMediaMessage(new ChatMessageDto { MessageType = "album" }));
        Assert.True(ChatMediaResolver.IsVisualMediaMessage(new ChatMessageDto { MessageType = "text", Attachments = [new MediaDescriptorDto { Kind = "photo" }] }));
        Assert.True(ChatMediaResolver.IsVisualMediaMessage(new ChatMessageDto { PlainText = """{"media_ids":[1]}""" }));
        Assert.False(ChatMediaResolver.IsVisualMediaMessage(new ChatMessageDto { MessageType = "text", Attachments = [new MediaDescriptorDto { Kind = "voice", MimeType = "audio/ogg" }] }));
        Assert.False(ChatMediaResolver.IsVisualMediaMessage(new ChatMessageDto { MessageType = "image", DeletedAt = "2024-05-01T10:00:00Z" }));
        Assert.True(ChatMediaResolver.HidePlainTextAsMediaPayload(new ChatMessageDto { MessageType = "image", PlainText = "555" }));
        Assert.False(ChatMediaResolver.HidePlainTextAsMediaPayload(new ChatMessageDto { MessageType = "text", PlainText = "555" }));
    }
}
