/*
 * Checks link-preview helpers. FirstDranelorEntity reads the first link to one known host as a
 * chat, a numeric profile or a community name. Parse pulls a title, description, image and favicon
 * out of raw HTML, resolving relative URLs against the page address and dropping titles that carry
 * no information.
 */
using Ralvadex.Messenger.Core.Chat;

namespace Ralvadex.Messenger.Core.Tests;

public class MessengerLinkPreviewHtmlTests
{
    [Theory]
    [InlineData("чат https://dranelor.ru/chat/42", 42L, null, null)]
    [InlineData("https://www.dranelor.ru/12345", null, 12345L, null)]
    [InlineData("https://m.dranelor.ru/news_channel", null, null, "news_channel")]
    public void Dranelor_link_names_a_chat_a_profile_or_a_community(string text, long? chatId, long? uin, string? username)
    {
        var entity = MessengerLinkPreviewHtml.FirstDranelorEntity(text);

        Assert.NotNull(entity);
        Assert.Equal((chatId, uin, username), (entity.Value.ChatId, entity.Value.Uin, entity.Value.Username));
    }

    [Theory]
    [InlineData("https://example.com/chat/42")]
    [InlineData("https://dranelor.ru/chat/abc")]
    [InlineData("https://dranelor.ru/news__channel")]
    [InlineData("dranelor.ru/12345")]
    public void Other_links_are_no_dranelor_entity(string text) =>
        Assert.Null(MessengerLinkPreviewHtml.FirstDranelorEntity(text));

    [Fact]
    public void Parse_reads_meta_in_any_attribute_order_and_resolves_relative_urls()
    {
        // Attributes come in either order, entities are decoded, and the description's line break
        // and extra spaces collapse to single spaces.
        const string html = """
            <html><head>
            <meta content="Заголовок &amp; Ко" property="og:title">
            <meta name="description" content="  Описание
              страницы ">
            <meta property="og:image" content="/img/cover.png?a=1&amp;b=2">
            <link href="favicon.ico" rel="shortcut icon">
            <title>Другое</title>
            </head></html>
            """;

        var parsed = MessengerLinkPreviewHtml.Parse(html, "https://www.site.com/news/page");

        Assert.Equal("Заголовок & Ко", parsed.Title);
        Assert.Equal("Описание страницы", parsed.Description);
        Assert.Equal("https://www.site.com/img/cover.png?a=1&b=2", parsed.ImageUrl);
        // The image path starts with a slash and resolves from the site root, while the bare
        // favicon name resolves against the page's folder, /news/.
        Assert.Equal("https://www.site.com/news/favicon.ico", parsed.FaviconUrl);
    }

    [Fact]
    public void Parse_prefers_a_title_other_than_the_site_name_and_falls_back_to_json_ld()
    {
        // og:title equals og:site_name, so it is passed over and the JSON headline with its
        // escaped quotes is used; the protocol-relative image URL takes the page's https scheme.
        const string html = """
            <meta property="og:site_name" content="Site"><meta property="og:title" content="Site">
            <script>{"headline":"Статья \"дня\"","description":"Из JSON","image":{"url":"//cdn.site.com/a.jpg"}}</script>
            """;

        var parsed = MessengerLinkPreviewHtml.Parse(html, "https://site.com/");

        Assert.Equal(("Статья \"дня\"", "Из JSON", "https://cdn.site.com/a.jpg"), (parsed.Title, parsed.Description, parsed.ImageUrl));
    }

    [Theory]
    [InlineData("<title>Just a moment...</title><meta name=description content='x'>")]
    [InlineData("<title>site.com</title>")]
    public void Parse_drops_a_challenge_page_title_or_a_bare_host_title(string html) =>
        Assert.Null(MessengerLinkPreviewHtml.Parse(html, "https://www.site.com/").Title);
}
