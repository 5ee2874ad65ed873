/*
 * Table tests for ChannelVideoUrl. The tests cover parsing video links into a ChannelVideoRef
 * (provider, id, canonical URL), finding a link in text, the embed and poster URLs on the ref,
 * host checks for thumbnails and player navigation, and the labels used for audio files.
 */
using Ralvadex.Messenger.Core.Channel;

namespace Ralvadex.Messenger.Core.Tests;

public class ChannelVideoUrlTests
{
    /// <summary>
    /// Short links, watch links whose v is not the first parameter, and shorts all collapse to one
    /// watch?v= URL. A rutube id is lowercased. A vk oid and id are joined as "oid_id", and a
    /// vkvideo clip maps to a vk.com video URL. ya.ru becomes yandex.ru.
    /// </summary>
    [Theory]
    [InlineData("https://youtu.be/dQw4w9WgXcQ?t=3", "youtube", "dQw4w9WgXcQ", "https://www.youtube.com/watch?v=dQw4w9WgXcQ")]
    [InlineData("https://www.youtube.com/watch?list=x&v=dQw4w9WgXcQ", "youtube", "dQw4w9WgXcQ", "https://www.youtube.com/watch?v=dQw4w9WgXcQ")]
    [InlineData("https://m.youtube.com/shorts/dQw4w9WgXcQ", "youtube", "dQw4w9WgXcQ", "https://www.youtube.com/watch?v=dQw4w9WgXcQ")]
    [InlineData("https://rutube.ru/video/0123456789ABCDEF0123456789abcdef/", "rutube", "0123456789abcdef0123456789abcdef", "https://rutube.ru/video/0123456789abcdef0123456789abcdef/")]
    [InlineData("https://vk.com/video_ext.php?oid=-1&id=2&hash=z", "vk", "-1_2", "https://vk.com/video-1_2")]
    [InlineData("https://vkvideo.ru/clip-5_6", "vk", "-5_6", "https://vk.com/video-5_6")]
    [InlineData("https://ya.ru/video/preview/123456789", "yandex", "123456789", "https://yandex.ru/video/preview/123456789")]
    public void Parse_gives_the_canonical_video(string raw, string provider, string id, string url) =>
        Assert.Equal(new ChannelVideoRef(provider, id, url), ChannelVideoUrl.Parse(raw));

    /// <summary>
    /// Refused inputs: http, a URL with user info, a v value unlike an id, a private rutube path, a
    /// vk profile page, a yandex search page, and an unknown host even with an embed-shaped path.
    /// </summary>
    [Theory]
    [InlineData("http://youtu.be/dQw4w9WgXcQ")]
    [InlineData("https://user@youtu.be/dQw4w9WgXcQ")]
    [InlineData("https://www.youtube.com/watch?v=short")]
    [InlineData("https://rutube.ru/video/private/0123456789abcdef0123456789abcdef/")]
    [InlineData("https://vk.com/id1")]
    [InlineData("https://yandex.ru/video/search?text=x")]
    [InlineData("https://example.com/embed/dQw4w9WgXcQ")]
    public void Parse_refuses_other_links(string raw) => Assert.Null(ChannelVideoUrl.Parse(raw));

    [Fact]
    public void Link_is_found_in_text_but_text_is_not_only_a_link()
    {
        // The link is found inside parentheses followed by a period, but that extra text makes
        // IsOnly false; surrounding whitespace alone does not.
        const string text = "смотри (https://youtu.be/dQw4w9WgXcQ).";

        Assert.Equal("dQw4w9WgXcQ", ChannelVideoUrl.FirstIn(text)?.VideoId);
        Assert.False(ChannelVideoUrl.IsOnly(text));
        Assert.True(ChannelVideoUrl.IsOnly(" https://youtu.be/dQw4w9WgXcQ "));
    }

    [Fact]
    public void Vk_embed_and_posters_follow_the_provider()
    {
        var vk = new ChannelVideoRef("vk", "-1_2", "https://vk.com/video-1_2");
        var yt = new ChannelVideoRef("youtube", "dQw4w9WgXcQ", "");

        // For vk, the embed URL is rebuilt from the "-1_2" id as oid and id, with hd=2 and
        // autoplay=1 added.
        Assert.Equal("https://vk.com/video_ext.php?oid=-1&id=2&hd=2&autoplay=1", vk.EmbedUrl);
        // A vk poster is refused even when a URL is given. A youtube poster on its own image host
        // is kept after trimming, and one from any other host is replaced by the hqdefault image
        // derived from the video id.
        Assert.Null(vk.Poster("https://sun9.userapi.com/x.jpg"));
        Assert.Equal("https://i.ytimg.com/vi/x/1.jpg", yt.Poster(" https://i.ytimg.com/vi/x/1.jpg "));
        Assert.Equal("https://i.ytimg.com/vi/dQw4w9WgXcQ/hqdefault.jpg", yt.Poster("https://evil.example/x.jpg"));
        Assert.True(ChannelVideoUrl.ThumbnailAllowed("rutube", "https://pic.rutube.ru/a.jpg"));
        Assert.False(ChannelVideoUrl.ThumbnailAllowed("youtube", "https://pic.rutube.ru/a.jpg"));
    }

    /// <summary>
    /// about:blank and each provider's own embed URL are allowed, while a youtube watch page, a
    /// javascript: URL and the yandex preview page are not.
    /// </summary>
    [Theory]
    [InlineData("youtube", "about:blank", true)]
    [InlineData("youtube", "https://www.youtube.com/embed/dQw4w9WgXcQ", true)]
    [InlineData("youtube", "https://www.youtube.com/watch?v=dQw4w9WgXcQ", false)]
    [InlineData("rutube", "https://rutube.ru/play/embed/abc", true)]
    [InlineData("vk", "https://vk.com/video_ext.php?oid=1&id=2", true)]
    [InlineData("vk", "javascript:alert(1)", false)]
    [InlineData("yandex", "https://yandex.ru/video/preview/1", false)]
    public void Player_may_only_navigate_inside_its_provider_embed(string provider, string url, bool allowed) =>
        Assert.Equal(allowed, ChannelVideoUrl.AllowsPlayerNavigation(provider, url));

    [Fact]
    public void Audio_labels_fall_back_to_the_file_name()
    {
        // Artist and title are trimmed and joined with " - ". When both are blank, the trimmed
        // file name is used instead. AudioLines returns an empty first line and puts the title, or
        // else the file name, on the second.
        Assert.Equal("A - T", ChannelVideoUrl.FileLabel(" A ", "T", "f.mp3"));
        Assert.Equal("f.mp3", ChannelVideoUrl.FileLabel(null, " ", " f.mp3 "));
        Assert.Equal(("", "f.mp3"), ChannelVideoUrl.AudioLines(null, null, "f.mp3"));
        Assert.Equal(("", "T"), ChannelVideoUrl.AudioLines(null, "T", "f.mp3"));
    }
}
