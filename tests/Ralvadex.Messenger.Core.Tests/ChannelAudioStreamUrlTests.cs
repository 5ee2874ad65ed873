/*
 * Table tests for ChannelAudioStreamUrl. Parse turns a music-service link into a
 * ChannelAudioStreamRef of provider key, canonical URL and kind, or returns null. FirstIn and
 * IsOnly apply Parse to free text, and KindLabel names a ref's kind. Record equality on
 * ChannelAudioStreamRef lets each row compare all three fields at once.
 */
using Ralvadex.Messenger.Core.Channel;

namespace Ralvadex.Messenger.Core.Tests;

public class ChannelAudioStreamUrlTests
{
    private const string SpotifyId = "4uLU6hMCjMI75M1A2tKUQC";

    /// <summary>
    /// The canonical form drops query strings and www/m host prefixes, maps every regional
    /// music.yandex domain to .ru, removes the spotify "intl-ru" path segment, and rewrites vk
    /// audio_playlist links to the music/playlist path. The last row shows surrounding words and a
    /// trailing ")." being cut off.
    /// </summary>
    [Theory]
    [InlineData("https://www.zvuk.com/track/123?utm_source=x", "zvuk", "https://zvuk.com/track/123", "track")]
    [InlineData("https://music.yandex.by/album/1/track/2?ref=channel", "yandex_music", "https://music.yandex.ru/album/1/track/2", "track")]
    [InlineData("https://music.yandex.ru/track/7", "yandex_music", "https://music.yandex.ru/track/7", "track")]
    [InlineData("https://music.yandex.kz/album/5", "yandex_music", "https://music.yandex.ru/album/5", "album")]
    [InlineData("https://music.yandex.com/artist/9", "yandex_music", "https://music.yandex.ru/artist/9", "artist")]
    [InlineData("https://music.yandex.ru/users/some.user/playlists/3", "yandex_music", "https://music.yandex.ru/users/some.user/playlists/3", "playlist")]
    [InlineData("https://open.spotify.com/intl-ru/album/" + SpotifyId + "?si=1", "spotify", "https://open.spotify.com/album/" + SpotifyId, "album")]
    [InlineData("https://vk.com/audio_playlist-1_2_abcdef", "vk_music", "https://vk.com/music/playlist/-1_2_abcdef", "playlist")]
    [InlineData("https://m.vk.ru/audio-1_2", "vk_music", "https://vk.ru/audio-1_2", "audio")]
    [InlineData("https://music.vk.com/album/77", "vk_music", "https://music.vk.com/album/77", "album")]
    [InlineData("слушай https://zvuk.com/release/9).", "zvuk", "https://zvuk.com/release/9", "release")]
    public void Parse_gives_the_canonical_stream(string raw, string provider, string url, string kind) =>
        Assert.Equal(new ChannelAudioStreamRef(provider, url, kind), ChannelAudioStreamUrl.Parse(raw));

    /// <summary>
    /// Refused inputs: a percent-encoded user name, an unsupported section, a spotify track segment
    /// unlike the id used above, plain http, and an unknown host.
    /// </summary>
    [Theory]
    [InlineData("https://music.yandex.ru/users/bad%20user/playlists/3")]
    [InlineData("https://music.yandex.ru/genre/rock")]
    [InlineData("https://open.spotify.com/track/short")]
    [InlineData("http://zvuk.com/track/123")]
    [InlineData("https://example.com/track/1")]
    public void Parse_refuses_other_links(string raw) => Assert.Null(ChannelAudioStreamUrl.Parse(raw));

    [Fact]
    public void First_in_takes_the_first_supported_link_and_is_only_wants_one_word()
    {
        // The first link has an unsupported host, so FirstIn moves on to the second. IsOnly is
        // false because other words surround the link, yet a lone link with a trailing period
        // still counts.
        const string text = "a https://example.com/x b https://zvuk.com/track/1";

        Assert.Equal("https://zvuk.com/track/1", ChannelAudioStreamUrl.FirstIn(text)?.Url);
        Assert.False(ChannelAudioStreamUrl.IsOnly(text));
        Assert.True(ChannelAudioStreamUrl.IsOnly("https://zvuk.com/track/1."));
    }

    /// <summary>
    /// A non-empty kind decides the label, and otherwise the URL path does; the bare root URL with
    /// no kind yields an empty label.
    /// </summary>
    [Theory]
    [InlineData("audio", "https://vk.com/audio-1_2", "Трек")]
    [InlineData("", "https://open.spotify.com/episode/x", "Выпуск")]
    [InlineData("", "https://zvuk.com/abook/1", "Аудиокнига")]
    [InlineData("", "https://zvuk.com/", "")]
    public void Kind_label_comes_from_the_kind_or_else_the_url(string kind, string url, string label) =>
        Assert.Equal(label, ChannelAudioStreamUrl.KindLabel(new ChannelAudioStreamRef("x", url, kind)));
}
