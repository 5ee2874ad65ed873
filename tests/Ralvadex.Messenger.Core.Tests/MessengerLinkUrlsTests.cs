/*
 * Checks how URLs are found in message text and which host forms can be opened.
 */
using Ralvadex.Messenger.Core.Chat;

namespace Ralvadex.Messenger.Core.Tests;

public class MessengerLinkUrlsTests
{
    [Fact]
    public void Hit_skips_surrounding_brackets_and_punctuation()
    {
        // The match leaves out the brackets and trailing dot, and the host's capital letter is
        // kept unchanged.
        const string text = "см. (https://Example.com/a?b=1).";

        var hit = Assert.Single(MessengerLinkUrls.Find(text));

        Assert.Equal("https://Example.com/a?b=1", text.Substring(hit.Start, hit.MatchLength));
        Assert.Equal(hit.Display, hit.OpenUrl);
    }

    [Theory]
    [InlineData("go to www.example.org now", "https://www.example.org")]
    [InlineData("write to user@mail.ru", null)]
    [InlineData("see report.pdf", null)]
    [InlineData("open example.com:8080/x", "https://example.com:8080/x")]
    [InlineData("content://media/example.com", null)]
    [InlineData("https://photopicker.example.com/x", null)]
    public void First_open_url_follows_host_rules(string text, string? expected) =>
        Assert.Equal(expected, MessengerLinkUrls.FirstOpenUrl(text));
}
