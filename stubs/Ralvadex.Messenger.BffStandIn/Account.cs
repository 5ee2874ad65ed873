// Stand-in for the messenger's backend (the "BFF"), which can't be had here: contacts, profile, media,
// smiles, system messages, notification overrides, dependents, the support payment, and a plain keep
// for every other path the client calls.
using System.Text.Json.Nodes;

namespace Ralvadex.Messenger.BffStandIn;

public static partial class StandInServer
{
    private static void MapAccount(WebApplication app, Store store)
    {
        app.MapGet("/bff/api/contacts", (HttpContext ctx) =>
            Ok(new { Contacts = Me(ctx).Contacts.Select(c => store.View(c, Me(ctx))).ToList() }));

        app.MapPost("/bff/api/contacts", async (HttpContext ctx) =>
        {
            var b = await Body(ctx);
            var me = Me(ctx);
            if (store.Find(b.Long("contact_uin")) is not { } who || who == me)
                return Error(404, "Пользователь не найден");
            var contact = store.Contact(me, who.Uin);
            contact.Alias = b.Str("alias") ?? contact.Alias;
            return Ok(new { Ok = true, Contact = store.View(contact, me) });
        });

        app.MapPut("/bff/api/contacts/{id:long}", async (HttpContext ctx, long id) =>
        {
            var b = await Body(ctx);
            if (Me(ctx).Contacts.FirstOrDefault(c => c.Id == id) is not { } contact)
                return Error(404, "Контакт не найден");
            if (b.ContainsKey("alias")) contact.Alias = b.Str("alias");
            if (b.ContainsKey("group_name")) contact.GroupName = b.Str("group_name");
            if (b.ContainsKey("note")) contact.Note = b.Str("note");
            return Ok(new { Ok = true, Contact = store.View(contact, Me(ctx)) });
        });

        app.MapDelete("/bff/api/contacts/{id:long}", (HttpContext ctx, long id, string? keep_history) =>
        {
            if (Me(ctx).Contacts.FirstOrDefault(c => c.Id == id) is not { } contact)
                return Error(404, "Контакт не найден");
            if (keep_history == "1") contact.Removed = true;
            else Me(ctx).Contacts.Remove(contact);
            return Ok();
        });

        app.MapGet("/bff/api/profile", (HttpContext ctx) => Ok(new { Profile = store.Profile(Me(ctx)) }));

        app.MapPut("/bff/api/profile", async (HttpContext ctx) =>
        {
            var me = Me(ctx);
            foreach (var (key, value) in await Body(ctx))
                me.Profile[key] = value?.DeepClone();
            me.DisplayName = me.Field("display_name") ?? me.DisplayName;
            return Ok(new { Ok = true, Profile = store.Profile(me) });
        });

        app.MapPost("/bff/api/profile/avatar", async (HttpContext ctx) =>
        {
            if (await Upload(store, ctx, "avatar") is not { } media)
                return Error(422, "Нет файла");
            var me = Me(ctx);
            me.AvatarUrl = media.Url;
            me.AvatarHistory.Insert(0, new JsonObject
            {
                ["filename"] = media.Id + Path.GetExtension(media.Name),
                ["avatar_url"] = media.Url,
                ["updated_at"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            });
            return Ok(new { Ok = true, me.AvatarUrl });
        });

        app.MapGet("/bff/api/profile/avatar-history", (HttpContext ctx) => Ok(new { Items = Me(ctx).AvatarHistory }));

        app.MapPost("/bff/api/profile/avatar-history/{filename}/apply", (HttpContext ctx, string filename) =>
        {
            if (Me(ctx).AvatarHistory.FirstOrDefault(h => h.Str("filename") == filename) is not { } item)
                return Error(404, "Аватар не найден");
            Me(ctx).AvatarUrl = item.Str("avatar_url");
            return Ok();
        });

        app.MapDelete("/bff/api/profile/avatar-history/{filename}", (HttpContext ctx, string filename) =>
        {
            Me(ctx).AvatarHistory.RemoveAll(h => h.Str("filename") == filename);
            return Ok();
        });

        app.MapPost("/bff/api/profile/photos", async (HttpContext ctx) =>
        {
            if (await Upload(store, ctx, "photo") is not { } media)
                return Error(422, "Нет файла");
            var photos = Me(ctx).Photos;
            var photo = new JsonObject { ["id"] = media.Id, ["url"] = media.Url, ["sort_order"] = photos.Count, ["liked_by_me"] = false, ["likes_count"] = 0 };
            photos.Add(photo);
            return Ok(new { Ok = true, Photo = photo, Photos = photos, PhotosCount = photos.Count });
        });

        app.MapDelete("/bff/api/profile/photos/{id:long}", (HttpContext ctx, long id) =>
        {
            var photos = Me(ctx).Photos;
            photos.RemoveAll(p => p.Long("id") == id);
            return Ok(new { Ok = true, Photos = photos, PhotosCount = photos.Count });
        });

        app.MapGet("/bff/api/users/{uin:long}/public-preview", (long uin) =>
            store.Find(uin) is { } who ? Ok(new { who.Uin, who.DisplayName, who.AvatarUrl }) : Error(404, "Пользователь не найден"));

        app.MapGet("/bff/api/messenger/notification-overrides", (HttpContext ctx) => Ok(new { Overrides = Me(ctx).NotificationOverrides }));

        app.MapPut("/bff/api/messenger/notification-overrides", async (HttpContext ctx) =>
        {
            var b = await Body(ctx);
            Me(ctx).NotificationOverrides[b.Str("target_key") ?? ""] = b.Str("mode") ?? "";
            return Ok();
        });

        // Reminders are fired by the client itself; the backend only keeps them.
        app.MapPut("/bff/api/me/message-reminders", async (HttpContext ctx) =>
        {
            var b = await Body(ctx);
            Me(ctx).MessageReminders[$"{b.Long("chat_id")}:{b.Long("message_id")}"] = b;
            return Ok();
        });

        app.MapDelete("/bff/api/me/message-reminders", (HttpContext ctx, long chat_id, long message_id) =>
            Ok(new { Ok = Me(ctx).MessageReminders.Remove($"{chat_id}:{message_id}") }));

        app.MapGet("/bff/api/system-messages", (HttpContext ctx) => Ok(new
        {
            Messages = store.SystemMessages.Where(m => !Me(ctx).DismissedSystemMessages.Contains(m.Id)).ToList(),
        }));

        app.MapPost("/bff/api/system-messages/{id:long}/dismiss", (HttpContext ctx, long id) =>
        {
            Me(ctx).DismissedSystemMessages.Add(id);
            return Ok();
        });

        IResult Smiles(HttpContext ctx) => Ok(new
        {
            Sets = new[]
            {
                new
                {
                    SetName = "basic",
                    DisplayName = "Основные",
                    Items = new[] { "like", "heart", "smile" }.Select(n => new { Name = n, Url = $"{Base(ctx)}bff/smiles/{n}.png" }),
                },
            },
        });

        app.MapGet("/bff/smiles/sets", Smiles);
        app.MapGet("/bff/api/smiles/sets", Smiles);
        app.MapGet("/bff/smiles/{name}.png", () => Results.File(BlankPng, "image/png"));

        app.MapPost("/bff/api/media/upload", async (HttpContext ctx) =>
            await Upload(store, ctx, "file") is { } media
                ? Ok(new { media.Id, MediaFileId = media.Id, MimeType = media.Mime, media.Url })
                : Error(422, "Нет файла"));

        // The thumbnail the chat feed asks for is the media itself.
        IResult MediaFile(long id) =>
            store.Media.TryGetValue(id, out var media) ? Results.File(media.Data, media.Mime, media.Name) : Error(404, "media_file_unavailable");

        app.MapGet("/bff/api/media/{id:long}", MediaFile);
        app.MapGet("/bff/api/media/{id:long}/preview", MediaFile);

        app.MapPut("/bff/api/media/{id:long}/audio-card", async (HttpContext ctx, long id) =>
        {
            var b = await Body(ctx);
            if (!store.Media.TryGetValue(id, out var media))
                return Error(404, "media_file_unavailable");
            media.DurationMs = (int?)b.Long("duration_ms");
            media.Peaks = b.Longs("peaks").Select(p => (int)p).ToArray();
            media.Artist = b.Str("artist");
            media.Title = b.Str("title");
            media.Name = b.Str("file_name") ?? media.Name;
            return Ok();
        });

        // A payment: nothing can be paid here, so the checkout always stays unpaid.
        app.MapPost("/bff/api/subscriptions/support", () => Ok(new { OrderId = Guid.NewGuid().ToString("N"), Status = "unpaid" }));

        // Dependent accounts are accounts of their own, signed in by UIN and password.
        app.MapGet("/bff/api/dependent-accounts", (HttpContext ctx) => Ok(new
        {
            Dependents = store.Accounts.Where(a => a.GuardianUin == Me(ctx).Uin).Select(a => new { a.Uin, a.DisplayName, a.AvatarUrl }).ToList(),
        }));

        app.MapPost("/bff/api/dependent-accounts", async (HttpContext ctx) =>
        {
            var b = await Body(ctx);
            var me = Me(ctx);
            var child = store.AddAccount(null, b.Str("password") ?? "", b.Str("display_name"));
            child.GuardianUin = me.Uin;
            store.Contact(child, me.Uin).GroupName = store.Contact(me, child.Uin).GroupName = Store.FamilyGroup;
            return Ok(new { Ok = true, child.Uin });
        });

        Account? Dependent(HttpContext ctx, long uin) => store.Accounts.FirstOrDefault(a => a.Uin == uin && a.GuardianUin == Me(ctx).Uin);

        app.MapDelete("/bff/api/dependent-accounts/{uin:long}", (HttpContext ctx, long uin) =>
        {
            if (Dependent(ctx, uin) is { } child)
            {
                store.Accounts.Remove(child);
                Me(ctx).Contacts.RemoveAll(c => c.Uin == uin);
            }
            return Ok();
        });

        app.MapPut("/bff/api/dependent-accounts/{uin:long}/password", async (HttpContext ctx, long uin) =>
        {
            var b = await Body(ctx);
            if (Dependent(ctx, uin) is not { } child)
                return Error(404, "Учётная запись не найдена");
            child.Password = b.Str("password") ?? "";
            return Ok();
        });

        app.MapPost("/bff/api/dependent-accounts/{uin:long}/promote", async (HttpContext ctx, long uin) =>
        {
            var b = await Body(ctx);
            var phone = Store.Phone(b.Str("phone"));
            if (Dependent(ctx, uin) is not { } child || phone is null || !store.TakeCode(phone, b.Str("code")))
                return Error(422, "Неверный код");
            child.Phone = phone;
            child.GuardianUin = null;
            return Ok();
        });
    }

    /// <summary>
    /// The plain keep, per account, for every other bff/api path (maps, location refresh requests, support...):
    /// PUT keeps the body under its path and GET gives it back; POST adds an item with an id to the list under
    /// its path, which GET gives back under the path's last word, and PUT or DELETE on "path/{id}" change or
    /// drop that item.
    /// </summary>
    private static void MapKeep(WebApplication app, Store store)
    {
        app.Map("/bff/api/{**path}", async (HttpContext ctx, string path) =>
        {
            var me = Me(ctx);
            var rel = path.TrimEnd('/');
            var key = $"{me.Uin}:{rel}";
            var slash = rel.LastIndexOf('/');
            var last = rel[(slash + 1)..];
            var parent = slash < 0 ? "" : $"{me.Uin}:{rel[..slash]}";
            var word = parent.Split('/', ':')[^1];
            var item = long.TryParse(last, out var itemId) && store.Items.TryGetValue(parent, out var siblings)
                ? siblings.FirstOrDefault(i => i.Long("id") == itemId)
                : null;
            switch (ctx.Request.Method)
            {
                case "GET":
                    if (store.Docs.TryGetValue(key, out var doc))
                        return Ok(doc);
                    if (item is not null)
                        return Ok(item);
                    return Ok(new JsonObject { [last] = new JsonArray(store.Items.GetValueOrDefault(key, []).Select(i => (JsonNode)i.DeepClone()).ToArray()) });
                case "POST":
                    var added = await Body(ctx);
                    added["id"] = store.NextId();
                    added["creator_uin"] = me.Uin;
                    added["creator_display_name"] = me.DisplayName;
                    added["can_edit"] = true;
                    added["created_at"] = Store.Now();
                    if (!store.Items.TryGetValue(key, out var list))
                        store.Items[key] = list = new List<JsonObject>();
                    list.Add(added);
                    return Ok(new JsonObject { ["ok"] = true, ["id"] = added["id"]!.DeepClone(), [Singular(last)] = added.DeepClone() });
                case "PUT" or "PATCH":
                    var body = await Body(ctx);
                    if (item is null)
                    {
                        store.Docs[key] = body;
                        return Ok(body);
                    }

                    foreach (var (field, value) in body)
                        item[field] = value?.DeepClone();
                    return Ok(new JsonObject { ["ok"] = true, [Singular(word)] = item.DeepClone() });
                case "DELETE":
                    store.Docs.Remove(key);
                    store.Items.Remove(key);
                    if (item is not null)
                        store.Items[parent].Remove(item);
                    return Ok();
                default:
                    return Error(405, "Метод не поддерживается");
            }
        });
    }

    private static string Singular(string word) => word.EndsWith('s') ? word[..^1] : word;
}
