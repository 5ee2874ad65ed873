/*
 * Tests how AppUpdateService checks for an update, against two kinds of server. One is a
 * StandInServer host started with AppUpdate settings given on its command line. The other is an
 * in-process HttpMessageHandler that returns a fixed 200 body. The Service helper registers the
 * "bff" named client on a fresh ServiceCollection, swaps in that handler only when one is given,
 * and points a SessionStore in the test's temp folder at the base URL. Each test instance owns its
 * temp folder and removes it on Dispose.
 */
using System.Net;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Ralvadex.Messenger.Api;
using Ralvadex.Messenger.App.Services;
using Ralvadex.Messenger.BffStandIn;

namespace Ralvadex.Messenger.App.Tests;

/// <summary>The update check joined as App.xaml.cs joins it (the "bff" HttpClient, the session's BaseUrl); the installed VERSION_CODE is 5.</summary>
public sealed class AppUpdateTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new class instance for every test, so each test gets its own folder for the
    /// session files and the setup file.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("ralvadex-app-tests-").FullName;

    /// <summary>
    /// The delete is recursive, so the session files and setup.exe are removed with the folder.
    /// </summary>
    public void Dispose() => Directory.Delete(_folder, true);

    private AppUpdateService Service(string baseUrl, HttpMessageHandler? answer = null)
    {
        var services = new ServiceCollection();
        var bff = services.AddHttpClient("bff");
        // With no handler, the client keeps the default network handler, which the host-backed
        // test needs to reach the real listener.
        if (answer is not null)
            bff.ConfigurePrimaryHttpMessageHandler(() => answer);
        var session = new SessionStore(_folder);
        // The service is handed this session, so BaseUrl set here is the address the check is made
        // against.
        session.State.BaseUrl = baseUrl;
        return new AppUpdateService(services.BuildServiceProvider().GetRequiredService<IHttpClientFactory>(), session);
    }

    [Theory]
    [InlineData(6, AppUpdateCheckOutcome.Offer)]
    [InlineData(5, AppUpdateCheckOutcome.UpToDate)]
    [InlineData(0, AppUpdateCheckOutcome.Error)] // nothing published: the stand-in answers 404
    public async Task TheStandInsManifestIsComparedWithTheInstalledVersion(int published, AppUpdateCheckOutcome expected)
    {
        // One code fills VersionCode, VersionName and MinSupportedVersionCode. For example,
        // published 6 gives the name "1.0.6" and a minimum of 6, which is above the installed 5,
        // so the Offer row expects ForceUpdate.
        var code = published.ToString();
        var setup = Path.Combine(_folder, "setup.exe");
        // Only the file's existence and path matter here, so two bytes are enough.
        await File.WriteAllBytesAsync(setup, [0x4D, 0x5A]);
        // Port 0 lets the OS pick a free port; after StartAsync, Urls holds the one address
        // actually bound.
        var standIn = StandInServer.Build(["--urls", "http://127.0.0.1:0", "--AppUpdate:SetupFile", setup,
            "--AppUpdate:VersionCode", code, "--AppUpdate:VersionName", $"1.0.{code}", "--AppUpdate:MinSupportedVersionCode", code]);
        await standIn.StartAsync();
        try
        {
            // The single bound address with "/" appended becomes the session BaseUrl.
            var result = await Service(standIn.Urls.Single() + "/").CheckAsync();

            Assert.Equal(expected, result.Outcome);
            // Only the Offer outcome carries an Offer, so the UpToDate and Error rows stop after
            // the outcome check.
            if (expected != AppUpdateCheckOutcome.Offer)
                return;
            Assert.Equal(5, result.Offer!.LocalVersionCode);
            Assert.Equal("1.0.6", result.Offer.Manifest.VersionName);
            Assert.True(result.Offer.ForceUpdate); // installed below min_supported_version_code
            Assert.EndsWith("/releases/Dranelor-Setup.exe", result.Offer.Manifest.DownloadUrl);
        }
        finally
        {
            // Stopping and disposing in finally keeps a failed assertion from leaving the host
            // listening.
            await standIn.StopAsync();
            await standIn.DisposeAsync();
        }
    }

    /// <summary>
    /// Every body is served with status 200: an HTML error page, truncated JSON, and JSON without
    /// download_url. An empty substring matches any message, so the null row checks the outcome
    /// rather than the wording.
    /// </summary>
    [Theory]
    [InlineData("<!DOCTYPE html><html><body>502 Bad Gateway</body></html>", "HTML")]
    [InlineData("{\"version_code\": 7, \"download_url\": ", null)]
    [InlineData("{\"version_code\": 7}", "download_url")]
    public async Task AnHtmlPageOrABrokenManifestIsAnError(string body, string? message)
    {
        // The localhost address is never contacted, because Answer handles every request.
        var result = await Service("http://localhost/", new Answer(body)).CheckAsync();

        Assert.Equal(AppUpdateCheckOutcome.Error, result.Outcome);
        Assert.Contains(message ?? "", result.ErrorMessage);
    }

    /// <summary>
    /// Ignores the request and answers any URL with 200 and the given body as string content.
    /// </summary>
    private sealed class Answer(string body) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(body) });
    }
}
