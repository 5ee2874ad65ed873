// Stand-in for the messenger's backend (the "BFF"), which can't be had here.
// It answers the paths that BffClient, MessengerSseClient and AppUpdateService call, in the shapes
// their wire classes read; it keeps what the client sends and gives it back, and checks no more
// than the client relies on. State lives in memory only.
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Threading.Channels;

namespace Ralvadex.Messenger.BffStandIn;

public static partial class StandInServer
{
    // A blank 1×1 PNG: the placeholder for smiles, whose art is not here.
    private static readonly byte[] BlankPng = Convert.FromBase64String(
        "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAQAAAC1HAwCAAAAC0lEQVR42mNkYAAAAAYAAjCB0C8AAAAASUVORK5CYII=");

    /// <summary>Builds the stand-in's web app; <c>--urls</c> and the settings come from <paramref name="args"/>.</summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var store = new Store(builder.Configuration);
        builder.Services.AddSingleton(store);
        var app = builder.Build();
        app.Use((ctx, next) => Authenticate(store, ctx, next));
        MapAuth(app, store);
        MapChats(app, store);
        MapMessages(app, store);
        MapAccount(app, store);
        MapFamily(app, store);
        MapKeep(app, store);
        store.Seed();
        foreach (var a in store.Accounts)
            Console.WriteLine($"Учётная запись: телефон {a.Phone} (вход без +7: {a.Phone![2..]}), UIN {a.Uin}, пароль {a.Password} ({a.DisplayName})");
        return app;
    }

    internal static Account Me(HttpContext ctx) => (Account)ctx.Items["me"]!;

    internal static string Base(HttpContext ctx) => $"{ctx.Request.Scheme}://{ctx.Request.Host}/";

    internal static IResult Ok(object? value = null) => Results.Json(value ?? new { Ok = true }, Store.Json);

    internal static IResult Error(int status, string message) => Results.Json(new { Error = message }, Store.Json, statusCode: status);

    internal static async Task<JsonObject> Body(HttpContext ctx)
    {
        if (ctx.Request.HasFormContentType)
        {
            var form = await ctx.Request.ReadFormAsync();
            var o = new JsonObject();
            foreach (var (key, value) in form)
                o[key] = value.ToString();
            return o;
        }

        if (ctx.Request.ContentLength is 0 || !ctx.Request.HasJsonContentType())
            return new JsonObject();
        return await ctx.Request.ReadFromJsonAsync<JsonNode>() as JsonObject ?? new JsonObject();
    }

    internal static async Task<Media?> Upload(Store store, HttpContext ctx, string field)
    {
        if (!ctx.Request.HasFormContentType)
            return null;
        var file = (await ctx.Request.ReadFormAsync()).Files[field];
        if (file is null)
            return null;
        using var data = new MemoryStream();
        await file.CopyToAsync(data);
        return store.AddMedia(data.ToArray(), file.FileName, file.ContentType, Base(ctx));
    }

    /// <summary>One request at a time; bff/api, bff/me, logout and set-password need a live access token.</summary>
    private static async Task Authenticate(Store store, HttpContext ctx, Func<Task> next)
    {
        var path = ctx.Request.Path.Value ?? "";
        await store.Gate.WaitAsync();
        var held = true;
        try
        {
            if (path.StartsWith("/bff/api/") || path is "/bff/me" or "/bff/auth/logout" or "/bff/auth/set-password")
            {
                var header = ctx.Request.Headers.Authorization.ToString();
                var token = header.StartsWith("Bearer ") ? header[7..].Trim() : "";
                if (!store.ByAccess.TryGetValue(token, out var session) || session.AccessUntil <= DateTimeOffset.UtcNow
                    || store.Find(session.Uin) is not { } me)
                {
                    await Error(401, "Требуется вход").ExecuteAsync(ctx);
                    return;
                }

                ctx.Items["me"] = me;
                ctx.Items["session"] = session;
            }

            if (path == "/bff/api/messenger/events")
            {
                store.Gate.Release();
                held = false;
            }

            await next();
        }
        finally
        {
            if (held)
                store.Gate.Release();
        }
    }

    private static void MapAuth(WebApplication app, Store store)
    {
        app.MapPost("/bff/auth/login", async (HttpContext ctx) =>
        {
            var b = await Body(ctx);
            var account = b.Str("phone") is { Length: > 0 } phone ? store.ByPhone(phone) : store.Find(b.Long("uin"));
            if (account is null || account.Password.Length == 0 || account.Password != b.Str("password"))
                return Error(401, "Неверный телефон, UIN или пароль");
            return Ok(store.SignIn(account, b.Str("device_id")));
        });

        // A Func, not a RequestDelegate, so that the answer is written.
        Func<HttpContext, Task<IResult>> requestCode = async ctx =>
        {
            var phone = Store.Phone((await Body(ctx)).Str("phone"));
            if (phone is null)
                return Error(422, "Некорректный номер телефона");
            store.SendCode(phone);
            return Ok();
        };

        app.MapPost("/bff/auth/request-code", requestCode);
        app.MapPost("/api/auth/request-sms-code", requestCode);

        app.MapPost("/bff/auth/verify-code", async (HttpContext ctx) =>
        {
            var b = await Body(ctx);
            var phone = Store.Phone(b.Str("phone"));
            if (phone is null || !store.TakeCode(phone, b.Str("code")))
                return Error(422, "Неверный код");
            var account = store.ByPhone(phone);
            var created = account is null;
            account ??= store.AddAccount(phone, "", b.Str("display_name") ?? "");
            var answer = store.SignIn(account, b.Str("device_id"));
            answer["registration_required"] = created;
            answer["login_uin"] = account.Uin;
            return Ok(answer);
        });

        app.MapPost("/bff/auth/recover/request-code", async (HttpContext ctx) =>
        {
            if (store.ByIdentifier((await Body(ctx)).Str("identifier")) is not { } account)
                return Error(404, "Учётная запись не найдена");
            store.SendCode("восстановление " + account.Uin);
            return Ok();
        });

        app.MapPost("/bff/auth/recover/reset", async (HttpContext ctx) =>
        {
            var b = await Body(ctx);
            if (store.ByIdentifier(b.Str("phone")) is not { } account || !store.TakeCode("восстановление " + account.Uin, b.Str("code")))
                return Error(422, "Неверный код");
            account.Password = b.Str("password") ?? "";
            return Ok();
        });

        app.MapPost("/bff/auth/refresh", async (HttpContext ctx) =>
        {
            var b = await Body(ctx);
            if (!store.ByRefresh.TryGetValue(b.Str("refresh_token") ?? "", out var old) || old.RefreshUntil <= DateTimeOffset.UtcNow
                || store.Find(old.Uin) is not { } account)
                return Error(401, "Сессия истекла");
            store.EndSession(old);
            return Ok(store.SignIn(account, old.DeviceId));
        });

        app.MapPost("/bff/auth/logout", (HttpContext ctx) =>
        {
            store.EndSession((Session)ctx.Items["session"]!);
            return Ok();
        });

        app.MapPost("/bff/auth/set-password", async (HttpContext ctx) =>
        {
            Me(ctx).Password = (await Body(ctx)).Str("password") ?? "";
            return Ok();
        });

        app.MapGet("/bff/me", (HttpContext ctx) => Ok(new { User = Me(ctx).User(store) }));

        app.MapPost("/bff/api/devices/register", async (HttpContext ctx) =>
        {
            var b = await Body(ctx);
            Me(ctx).Devices[b.Str("device_id") ?? ""] = b;
            return Ok();
        });

        app.MapPost("/api/app-launches", () => Ok());

        app.MapGet("/bff/app-updates/windows.json", (HttpContext ctx) =>
        {
            var update = store.Settings.GetSection("AppUpdate");
            var code = update.GetValue("VersionCode", 0);
            if (code <= 0)
                return Error(404, "Обновления не опубликованы");
            var url = update["DownloadUrl"];
            var setup = update["SetupFile"];
            var served = string.IsNullOrWhiteSpace(url) && !string.IsNullOrWhiteSpace(setup);
            return Ok(new
            {
                VersionCode = code,
                VersionName = update["VersionName"] is { Length: > 0 } name ? name : code.ToString(),
                MinSupportedVersionCode = update.GetValue<int?>("MinSupportedVersionCode"),
                ReleaseNotes = update["ReleaseNotes"],
                DownloadUrl = served ? $"{Base(ctx)}releases/Dranelor-Setup.exe" : string.IsNullOrWhiteSpace(url) ? null : url,
                Sha256 = served ? Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(setup!))).ToLowerInvariant()
                    : update["Sha256"] is { Length: > 0 } sha ? sha : null,
            });
        });

        // The installer named by AppUpdate:SetupFile, at the manifest's download_url.
        app.MapGet("/releases/Dranelor-Setup.exe", () => store.Settings["AppUpdate:SetupFile"] is { Length: > 0 } setup
            ? Results.File(Path.GetFullPath(setup), "application/octet-stream", "Dranelor-Setup.exe")
            : Error(404, "Установщик не выложен"));

        // Events for the signed-in account, as server-sent events, until the client goes away.
        app.MapGet("/bff/api/messenger/events", async (HttpContext ctx, IHostApplicationLifetime life) =>
        {
            var me = Me(ctx);
            var events = Channel.CreateUnbounded<string>();
            var entry = (me.Uin, events);
            ctx.Response.ContentType = "text/event-stream";
            ctx.Response.Headers.CacheControl = "no-cache";
            await store.Gate.WaitAsync();
            try
            {
                store.Streams.Add(entry);
                if (store.Streams.Count(s => s.Uin == me.Uin) == 1)
                    store.PushPresence(me.Uin, true);
            }
            finally
            {
                store.Gate.Release();
            }

            using var stop = CancellationTokenSource.CreateLinkedTokenSource(ctx.RequestAborted, life.ApplicationStopping);
            try
            {
                await ctx.Response.WriteAsync(": connected\n\n", stop.Token);
                await ctx.Response.Body.FlushAsync(stop.Token);
                while (true)
                {
                    using var wait = CancellationTokenSource.CreateLinkedTokenSource(stop.Token);
                    wait.CancelAfter(TimeSpan.FromSeconds(15));
                    string frame;
                    try
                    {
                        frame = await events.Reader.ReadAsync(wait.Token);
                    }
                    catch (OperationCanceledException) when (!stop.IsCancellationRequested)
                    {
                        frame = ": ping\n\n";
                    }

                    await ctx.Response.WriteAsync(frame, stop.Token);
                    await ctx.Response.Body.FlushAsync(stop.Token);
                }
            }
            catch (OperationCanceledException)
            {
            }
            finally
            {
                await store.Gate.WaitAsync();
                store.Streams.Remove(entry);
                if (!store.Online(me.Uin))
                    store.PushPresence(me.Uin, false);
                store.Gate.Release();
            }
        });
    }
}
