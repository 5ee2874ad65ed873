using System.Text.Json;

namespace Ralvadex.Messenger.Api.Tests;

[Collection("stand-in")]
public sealed class EventStreamTests(StandInFixture standIn)
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(15);

    private static (MessengerSseClient Sse, Task Connected) Listen(BffClient api, SessionStore session, List<string> states)
    {
        var sse = new MessengerSseClient(session, () => new HttpClient(), ct => api.RefreshAsync(ct));
        var connected = new TaskCompletionSource();
        sse.ConnectionChanged += state =>
        {
            lock (states) states.Add(state);
            if (state == "connected") connected.TrySetResult();
        };
        sse.Start();
        return (sse, connected.Task);
    }

    [Fact]
    public async Task TheEventOfAMessageSentByAnotherClientArrives_AndAContactWithoutAChatComingOnlineSendsNoChatlessPresence()
    {
        var (anna, annaSession) = await standIn.SignedIn();
        var (boris, _) = await standIn.Boris();
        var chat = await boris.OpenPrivateChatAsync(100001);
        var (child, childSession, _) = await standIn.NewDependent(anna, "ребёнок2");
        var text = "Событие " + Guid.NewGuid();
        var received = new TaskCompletionSource<JsonElement>();
        var chatless = new List<string>();
        var (sse, connected) = Listen(anna, annaSession, []);
        sse.EventReceived += (type, data) =>
        {
            if (type == "contact_presence" && !data.TryGetProperty("chat_id", out _))
                lock (chatless) chatless.Add(data.GetRawText());
            if (type == "new_message" && data.GetProperty("plain_text").GetString() == text)
                received.TrySetResult(data);
        };
        await using (sse)
        {
            await connected.WaitAsync(Wait);
            var (childSse, childConnected) = Listen(child, childSession, []);
            await using (childSse)
                await childConnected.WaitAsync(Wait);
            var sent = await boris.SendTextAsync(chat!.Id, text, Guid.NewGuid().ToString());

            var data = await received.Task.WaitAsync(Wait);
            Assert.Equal(chat.Id, data.GetProperty("chat_id").GetInt64());
            Assert.Equal(sent!.Id, data.GetProperty("message_id").GetInt64());
            Assert.Equal(StandInFixture.BorisUin, data.GetProperty("sender_uin").GetInt64());
            lock (chatless) Assert.Empty(chatless);
        }
    }

    [Fact]
    public async Task AfterA401TheStreamRefreshesTheSessionAndReconnects()
    {
        var (anna, annaSession) = await standIn.SignedIn();
        annaSession.State.AccessToken = "expired";
        var states = new List<string>();

        var (sse, connected) = Listen(anna, annaSession, states);
        await using (sse)
        {
            await connected.WaitAsync(Wait);

            Assert.NotEqual("expired", annaSession.State.AccessToken);
            lock (states) Assert.Equal(["connecting", "reconnecting", "connecting", "connected"], states);
        }
    }
}
