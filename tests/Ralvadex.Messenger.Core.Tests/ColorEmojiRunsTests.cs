/*
 * Checks that splitting text keeps each emoji cluster in one emoji piece, including selectors,
 * skin tones, joined families and flag pairs, and that a joiner before plain text goes back to the
 * text piece.
 */
using Ralvadex.Messenger.Core.Chat;
using static Ralvadex.Messenger.Core.Chat.ColorEmojiRuns;

namespace Ralvadex.Messenger.Core.Tests;

public class ColorEmojiRunsTests
{
    [Fact]
    public void Emoji_runs_keep_selectors_skin_tones_zwj_sequences_and_flags()
    {
        Assert.Equal(
            [new Piece("a ", false), new Piece("❤️👍🏽👨‍👩‍👧🇷🇺", true), new Piece(" b", false)],
            Split("a ❤️👍🏽👨‍👩‍👧🇷🇺 b"));
    }

    [Fact]
    public void Joiner_before_a_non_emoji_goes_back_to_the_text()
    {
        Assert.Equal([new Piece("👍", true), new Piece("\u200Dx", false)], Split("👍\u200Dx"));
        // A null input yields an empty list rather than an exception.
        Assert.Empty(Split(null!));
    }
}
