using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Ralvadex.Messenger.Api;
using Ralvadex.Messenger.Api.Contracts;
using Ralvadex.Messenger.BffStandIn;

namespace Ralvadex.Messenger.Api.Tests;

/// <summary>The backend's stand-in on a free loopback port, and clients joined to it as App.xaml.cs joins them.</summary>
public sealed class StandInFixture : IAsyncLifetime
{
    public const string AnnaPhone = "+79990000001", AnnaPassword = "dranelor1";
    public const long BorisUin = 100002;

    private readonly List<string> _folders = new();
    private WebApplication _app = null!;

    public string BaseUrl { get; private set; } = "";

    public async Task InitializeAsync()
    {
        _app = StandInServer.Build(["--urls", "http://127.0.0.1:0"]);
        await _app.StartAsync();
        BaseUrl = _app.Urls.Single() + "/";
    }

    public async Task DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
        foreach (var folder in _folders)
            Directory.Delete(folder, true);
    }

    /// <summary>An account's object on the stand-in, for what only a test may set in-process (the tariff).</summary>
    public Account StandInAccount(long uin) => _app.Services.GetRequiredService<Store>().Find(uin)!;

    public string NewFolder()
    {
        var folder = Directory.CreateTempSubdirectory("ralvadex-api-tests-").FullName;
        _folders.Add(folder);
        return folder;
    }

    public (BffClient Api, SessionStore Session) Client(string? folder = null)
    {
        var session = new SessionStore(folder ?? NewFolder());
        session.State.BaseUrl = BaseUrl;
        return (new BffClient(new HttpClient(new HttpClientHandler { AllowAutoRedirect = true }), session), session);
    }

    public async Task<(BffClient Api, SessionStore Session)> SignedIn(string phone = AnnaPhone, string password = AnnaPassword)
    {
        var client = Client();
        await client.Api.LoginAsync(new LoginBody { Phone = phone, Password = password });
        return client;
    }

    public Task<(BffClient Api, SessionStore Session)> Boris() => SignedIn("+79990000002", "dranelor2");

    /// <summary>A dependent the guardian creates, signed in by its UIN and password.</summary>
    public async Task<(BffClient Api, SessionStore Session, long Uin)> NewDependent(BffClient guardian, string password)
    {
        await guardian.CreateDependentAccountAsync(null, password, password);
        var uin = (await guardian.GetDependentsAsync())[^1].Uin;
        var (api, session) = Client();
        await api.LoginAsync(new LoginBody { Uin = (int)uin, Password = password });
        return (api, session, uin);
    }
}

[CollectionDefinition("stand-in")]
public sealed class StandInCollection : ICollectionFixture<StandInFixture>;
