using Ralvadex.Messenger.Api.Contracts;

namespace Ralvadex.Messenger.Api.Tests;

[Collection("stand-in")]
public sealed class SessionTests(StandInFixture standIn)
{
    [Fact]
    public async Task WrongPasswordFailsWithTheServersMessage()
    {
        var (api, session) = standIn.Client();

        var error = await Assert.ThrowsAsync<HttpRequestException>(() =>
            api.LoginAsync(new LoginBody { Phone = StandInFixture.AnnaPhone, Password = "wrong" }));

        Assert.Equal("Неверный телефон, UIN или пароль", error.Message);
        Assert.False(session.State.HasSession);
    }

    [Fact]
    public async Task ExpiredAccessTokenIsRefreshedOnceAndTheCallRetried_AndAFailedRefreshEndsTheSession()
    {
        var (api, session) = await standIn.SignedIn();
        var refresh = session.State.RefreshToken;
        session.State.AccessToken = "expired";

        Assert.Equal(100001, (await api.GetMeAsync())!.Uin);
        Assert.NotEqual("expired", session.State.AccessToken);
        Assert.NotEqual(refresh, session.State.RefreshToken);

        session.State.AccessToken = "expired";
        session.State.RefreshToken = refresh;
        await Assert.ThrowsAsync<SessionExpiredException>(() => api.GetMeAsync());
    }

    [Fact]
    public async Task LogoutClearsTheTokensAndEndsTheSessionOnTheServer()
    {
        var (api, session) = await standIn.SignedIn();
        var device = session.State.DeviceId;
        var (other, otherSession) = standIn.Client();
        otherSession.State.AccessToken = session.State.AccessToken;
        otherSession.State.DeviceId = device;

        await api.LogoutAsync();

        Assert.Null(session.State.AccessToken);
        Assert.Null(session.State.RefreshToken);
        Assert.Equal(device, session.State.DeviceId);
        await Assert.ThrowsAsync<SessionExpiredException>(() => other.GetMeAsync());
    }

    [Fact]
    public async Task ASessionSavedByOneStoreLoadsInANewOne()
    {
        var folder = standIn.NewFolder();
        var (api, session) = standIn.Client(folder);
        await api.LoginAsync(new LoginBody { Phone = StandInFixture.AnnaPhone, Password = StandInFixture.AnnaPassword });

        var (reloadedApi, reloaded) = standIn.Client(folder);

        Assert.Equal(session.State.AccessToken, reloaded.State.AccessToken);
        Assert.Equal(session.State.DeviceId, reloaded.State.DeviceId);
        Assert.Equal(100001, (await reloadedApi.GetMeAsync())!.Uin);
    }

    [Fact]
    public async Task SmileSetsLoadAfterSignIn()
    {
        var (api, _) = await standIn.SignedIn();

        var sets = await api.GetSmileSetsAsync();

        Assert.Contains(sets.Single().Items, i => i.Name == "heart");
    }
}
