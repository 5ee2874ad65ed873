/*
 * Checks how message text is split into plain text, catalog smiles and unknown shortcodes, and how
 * a "u" plus hex stem becomes an emoji.
 */
using Ralvadex.Messenger.Core.Chat;
using static Ralvadex.Messenger.Core.Chat.MessengerSmileText;

namespace Ralvadex.Messenger.Core.Tests;

public class MessengerSmileTextTests
{
    private static readonly Dictionary<string, string> Catalog = new()
    {
        ["smile"] = "s.png",
        ["smile_big"] = "sb.png",
    };

    [Fact]
    public void Catalog_smiles_unknown_shortcodes_and_plain_colons_are_told_apart()
    {
        // :smile_big: and :smile: are in the catalog, :nope: is not, and colons in 10:30, 11:45
        // and :) stay plain because they do not close a shortcode.
        var segments = Split("a :smile_big: b:smile::nope: at 10:30 and 11:45 :)", Catalog);

        Assert.Equal<Segment>(
            [
                new Plain("a "), new Smile("smile_big", "sb.png"), new Plain(" b"), new Smile("smile", "s.png"),
                new Unknown(":nope:"), new Plain(" at 10:30 and 11:45 :)"),
            ],
            segments);
    }

    [Fact]
    public void Without_a_catalog_unicode_stems_become_emoji()
    {
        // With an empty catalog, :u1F600: becomes its emoji inside the plain run, while :party:
        // stays unknown.
        Assert.Equal<Segment>(
            [new Plain("hi 😀 "), new Unknown(":party:")],
            Split("hi :u1F600: :party:", new Dictionary<string, string>()));
    }

    [Theory]
    [InlineData("u1F600", "😀")]
    [InlineData("u263", null)]
    [InlineData("x1F600", null)]
    [InlineData("u1F6ZZ", null)]
    [InlineData("u00000", null)]
    [InlineData("u110000", null)]
    public void Unicode_stem_must_be_a_valid_code_point(string stem, string? expected) =>
        Assert.Equal(expected, UnicodeEmojiFromStem(stem));
}
