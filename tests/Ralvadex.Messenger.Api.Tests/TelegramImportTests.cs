namespace Ralvadex.Messenger.Api.Tests;

[Collection("stand-in")]
public sealed class TelegramImportTests(StandInFixture standIn)
{
    [Fact]
    public async Task ImportedPostsLandInTheChannel()
    {
        var (api, _) = await standIn.SignedIn();
        var channel = await api.CreateGroupAsync("Из Telegram", [], channel: true);

        var importId = await api.StartTelegramImportAsync(channel!.Id);
        await api.ImportTelegramPostsAsync(channel.Id, importId, [new Dictionary<string, object?>
        {
            ["created_at"] = "2024-01-02T03:04:05+00:00",
            ["body"] = "запись",
            ["message_type"] = "text",
            ["client_message_id"] = "tg:1",
            ["attachment_refs"] = Array.Empty<object>(),
        }]);
        await api.FinishTelegramImportAsync(channel.Id, importId);

        var post = Assert.Single(await api.GetMessagesAsync(channel.Id));
        Assert.Equal(("запись", "tg:1"), (post.PlainText, post.ClientMessageId));
    }
}
