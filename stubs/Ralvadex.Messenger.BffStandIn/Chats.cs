// Stand-in for the messenger's backend (the "BFF"), which can't be had here: chats and messages.
// Each change is pushed to the chat members' event streams in the types ChatSessionViewModel.HandleSse reads.
using System.Text.Json;
using System.Text.Json.Nodes;
using Ralvadex.Messenger.Core.Chat;
using Ralvadex.Messenger.Core.Models;

namespace Ralvadex.Messenger.BffStandIn;

public static partial class StandInServer
{
    private static IResult InChat(Store store, HttpContext ctx, long id, Func<Chat, Account, IResult> then)
    {
        var me = Me(ctx);
        var chat = store.Chats.FirstOrDefault(c => c.Id == id && c.Members.ContainsKey(me.Uin));
        return chat is null ? Error(404, "Чат не найден") : then(chat, me);
    }

    private static IResult InMessage(Store store, HttpContext ctx, long id, long messageId, Func<Chat, Msg, Account, IResult> then) =>
        InChat(store, ctx, id, (chat, me) =>
            chat.Messages.FirstOrDefault(m => m.Id == messageId && !m.HiddenFor.Contains(me.Uin)) is { } msg
                ? then(chat, msg, me)
                : Error(404, "Сообщение не найдено"));

    private static void ApplyForm(Store store, Chat chat, JsonObject form)
    {
        foreach (var (key, value) in form)
            if (key != "member_uins")
                chat.Form[key] = value?.ToString() ?? "";
        foreach (var uin in (form.Str("member_uins") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries))
            if (long.TryParse(uin, out var u) && store.Find(u) is not null)
                chat.Members.TryAdd(u, "member");
    }

    private static object Preview(Chat c, string baseUrl) => new
    {
        c.Id,
        Name = c.Form.GetValueOrDefault("name"),
        c.IsChannel,
        AvatarUrl = c.AvatarUrl,
        Description = c.Form.GetValueOrDefault(c.IsChannel ? "description" : "short_description"),
        MembersCount = c.Members.Count,
        PublicUsername = c.Username,
        PublicUrl = Store.PublicUrl(c, baseUrl),
    };

    private static void MapChats(WebApplication app, Store store)
    {
        app.MapGet("/bff/api/chats", (HttpContext ctx) => Ok(new
        {
            Chats = store.Chats.Where(c => c.Members.ContainsKey(Me(ctx).Uin)).Select(c => store.View(c, Me(ctx).Uin, Base(ctx))).ToList(),
        }));

        app.MapGet("/bff/api/chats/{id:long}", (HttpContext ctx, long id) =>
            InChat(store, ctx, id, (chat, me) => Ok(store.View(chat, me.Uin, Base(ctx)))));

        app.MapPost("/bff/api/chats/private", async (HttpContext ctx) =>
        {
            var me = Me(ctx);
            if (store.Find((await Body(ctx)).Long("uin")) is not { } other)
                return Error(404, "Пользователь не найден");
            var chat = store.Chats.FirstOrDefault(c => c.IsPrivate && c.Members.Keys.ToHashSet().SetEquals([me.Uin, other.Uin]));
            if (chat is null)
            {
                chat = new Chat { Id = store.NextId(), IsPrivate = true, CreatedBy = me.Uin };
                chat.Members[me.Uin] = chat.Members[other.Uin] = "member";
                store.Chats.Add(chat);
            }

            return Ok(new { ChatId = chat.Id, chat.Id });
        });

        // A Func, not a RequestDelegate, so that the answer is written.
        Func<HttpContext, Task<IResult>> Create(bool channel) => async ctx =>
        {
            var me = Me(ctx);
            var chat = new Chat { Id = store.NextId(), IsChannel = channel, CreatedBy = me.Uin };
            chat.Members[me.Uin] = "creator";
            ApplyForm(store, chat, await Body(ctx));
            chat.AvatarUrl = (await Upload(store, ctx, "avatar"))?.Url;
            store.Chats.Add(chat);
            return Ok(store.View(chat, me.Uin, Base(ctx)));
        };

        app.MapPost("/bff/api/chats/group", Create(false));
        app.MapPost("/bff/api/chats/channel", Create(true));

        async Task<IResult> Update(HttpContext ctx, long id)
        {
            var form = await Body(ctx);
            var avatar = await Upload(store, ctx, "avatar");
            return InChat(store, ctx, id, (chat, me) =>
            {
                ApplyForm(store, chat, form);
                chat.AvatarUrl = avatar?.Url ?? chat.AvatarUrl;
                store.Push(chat, "message_edited", new JsonObject());
                return Ok(store.View(chat, me.Uin, Base(ctx)));
            });
        }

        app.MapPost("/bff/api/chats/{id:long}/group", (HttpContext ctx, long id) => Update(ctx, id));
        app.MapPost("/bff/api/chats/{id:long}/channel", (HttpContext ctx, long id) => Update(ctx, id));

        app.MapDelete("/bff/api/chats/{id:long}", (HttpContext ctx, long id) =>
            InChat(store, ctx, id, (chat, _) =>
            {
                store.Chats.Remove(chat);
                return Ok();
            }));

        app.MapPost("/bff/api/chats/{id:long}/join", (HttpContext ctx, long id) =>
        {
            if (store.Chats.FirstOrDefault(c => c.Id == id && !c.IsPrivate) is not { } chat)
                return Error(404, "Чат не найден");
            chat.Members.TryAdd(Me(ctx).Uin, "member");
            return Ok();
        });

        app.MapGet("/bff/api/chats/{id:long}/public-preview", (HttpContext ctx, long id) =>
            store.Chats.FirstOrDefault(c => c.Id == id && !c.IsPrivate) is { } chat ? Ok(Preview(chat, Base(ctx))) : Error(404, "Чат не найден"));

        app.MapGet("/bff/api/chats/by-username/{username}/public-preview", (HttpContext ctx, string username) =>
            store.Chats.FirstOrDefault(c => string.Equals(c.Username, username, StringComparison.OrdinalIgnoreCase)) is { } chat
                ? Ok(Preview(chat, Base(ctx)))
                : Error(404, "Сообщество не найдено"));

        app.MapGet("/bff/api/chats/{id:long}/public-username/check", (HttpContext ctx, long id, string? username) => Ok(new
        {
            Ok = true,
            Available = !store.Chats.Any(c => c.Id != id && string.Equals(c.Username, username, StringComparison.OrdinalIgnoreCase)),
        }));

        app.MapPut("/bff/api/chats/{id:long}/public-username", async (HttpContext ctx, long id) =>
        {
            var username = (await Body(ctx)).Str("username");
            return InChat(store, ctx, id, (chat, _) =>
            {
                chat.Username = string.IsNullOrWhiteSpace(username) ? null : username.Trim();
                return Ok();
            });
        });

        app.MapPost("/bff/api/chats/{id:long}/invite", async (HttpContext ctx, long id) =>
        {
            var uins = (await Body(ctx)).Longs("uins");
            return InChat(store, ctx, id, (chat, _) =>
            {
                var invited = uins.Count(u => store.Find(u) is not null && chat.Members.TryAdd(u, "member"));
                return Ok(new { Invited = invited, Skipped = uins.Count - invited, AlreadyInChat = invited == 0 && uins.Count > 0 });
            });
        });

        app.MapDelete("/bff/api/chats/{id:long}/participants/{userId:long}", (HttpContext ctx, long id, long userId) =>
            InChat(store, ctx, id, (chat, _) =>
            {
                chat.Members.Remove(userId);
                return Ok();
            }));

        app.MapPost("/bff/api/chats/{id:long}/participants/{userId:long}", async (HttpContext ctx, long id, long userId) =>
        {
            var form = await Body(ctx);
            return InChat(store, ctx, id, (chat, _) =>
            {
                if (form.Bool("use_profile_identity") == true || string.IsNullOrWhiteSpace(form.Str("display_name")))
                    chat.Identity.Remove(userId);
                else
                    chat.Identity[userId] = form.Str("display_name")!;
                return Ok();
            });
        });

        app.MapPost("/bff/api/chats/{id:long}/participants/{userId:long}/comments-ban", async (HttpContext ctx, long id, long userId) =>
        {
            var banned = (await Body(ctx)).Bool("banned") == true;
            return InChat(store, ctx, id, (chat, _) =>
            {
                if (banned) chat.CommentsBanned.Add(userId);
                else chat.CommentsBanned.Remove(userId);
                return Ok();
            });
        });

        app.MapPost("/bff/api/chats/{id:long}/transfer-ownership", async (HttpContext ctx, long id) =>
        {
            var b = await Body(ctx);
            return InChat(store, ctx, id, (chat, me) =>
            {
                if (b.Long("new_owner_user_id") is not { } owner || !chat.Members.ContainsKey(owner))
                    return Error(422, "Новый владелец должен быть участником");
                chat.Members[owner] = "creator";
                chat.CreatedBy = owner;
                if (b.Bool("leave_after") == true) chat.Members.Remove(me.Uin);
                else chat.Members[me.Uin] = "member";
                return Ok();
            });
        });

        app.MapPost("/bff/api/chats/{id:long}/typing", (HttpContext ctx, long id) =>
            InChat(store, ctx, id, (chat, me) =>
            {
                store.Push(chat, "typing", new JsonObject { ["uin"] = me.Uin, ["display_name"] = me.DisplayName, ["typing"] = true }, except: me.Uin);
                return Ok();
            }));

        app.MapPost("/bff/api/chats/{id:long}/telegram-import/start", (HttpContext ctx, long id) =>
            InChat(store, ctx, id, (_, _) => Ok(new { ImportId = Guid.NewGuid().ToString("N"), Accepted = true })));

        // Imported posts land in the channel under their own dates, without events; the client reloads after finish.
        app.MapPost("/bff/api/chats/{id:long}/telegram-import/posts", async (HttpContext ctx, long id) =>
        {
            var posts = ((await Body(ctx))["posts"] as JsonArray ?? []).OfType<JsonObject>().ToList();
            return InChat(store, ctx, id, (chat, me) =>
            {
                foreach (var p in posts)
                {
                    var m = new Msg
                    {
                        Id = store.NextId(), ChatId = chat.Id, Sender = me.Uin, AsChannel = chat.IsChannel,
                        Type = p.Str("message_type") ?? "text", Body = p.Str("body"), ClientId = p.Str("client_message_id"),
                        Caption = p.Str("attachment_caption"), CreatedAt = p.Str("created_at") ?? Store.Now(),
                    };
                    AttachRefs(m, p);
                    chat.Messages.Add(m);
                }
                return Ok(new { Imported = posts.Count });
            });
        });

        app.MapPost("/bff/api/chats/{id:long}/telegram-import/finish", (HttpContext ctx, long id) =>
            InChat(store, ctx, id, (_, _) => Ok()));
    }

    private static void AttachRefs(Msg m, JsonObject body)
    {
        foreach (var r in (body["attachment_refs"] as JsonArray ?? []).OfType<JsonObject>())
            if (r.Long("media_file_id") is { } mediaId)
                m.Attachments.Add((mediaId, r.Str("kind") ?? "image", (int)(r.Long("position") ?? m.Attachments.Count)));
    }

    private static void MapMessages(WebApplication app, Store store)
    {
        const string messages = "/bff/api/chats/{id:long}/messages";
        const string message = messages + "/{messageId:long}";

        app.MapGet(messages, (HttpContext ctx, long id, long? after_id, long? around_message_id, int? per_page, int? page, string? peek) =>
            InChat(store, ctx, id, (chat, me) =>
            {
                var all = chat.Messages.Where(m => !m.HiddenFor.Contains(me.Uin)).ToList();
                var per = per_page is > 0 ? per_page.Value : 50;
                List<Msg> pick;
                if (after_id is { } after)
                    pick = all.Where(m => m.Id > after).Take(per).ToList();
                else if (around_message_id is { } around)
                {
                    var at = all.FindIndex(m => m.Id >= around);
                    pick = all.Skip(Math.Max(0, (at < 0 ? all.Count : at) - per / 2)).Take(per).ToList();
                }
                else
                    pick = all.SkipLast(((page ?? 1) - 1) * per).TakeLast(per).ToList();

                if (peek != "1")
                {
                    var fresh = pick.Where(m => m.Sender != me.Uin && m.DeliveredAt is null).ToList();
                    fresh.ForEach(m => m.DeliveredAt = Store.Now());
                    if (fresh.Count > 0)
                        store.Push(chat, "message_reactions", new JsonObject { ["message_id"] = fresh[^1].Id }, except: me.Uin);
                }

                return Ok(new
                {
                    Messages = pick.Select(m => store.View(m, me.Uin)).ToList(),
                    Meta = new { CurrentPage = page ?? 1, LastPage = Math.Max(1, (all.Count + per - 1) / per), PerPage = per },
                });
            }));

        // Text, media, clip, location, poll, checklist, channel post and forward: one path, told apart by the body.
        app.MapPost(messages, async (HttpContext ctx, long id) =>
        {
            var b = await Body(ctx);
            return InChat(store, ctx, id, (chat, me) =>
            {
                var m = new Msg
                {
                    Id = store.NextId(),
                    ChatId = chat.Id,
                    Sender = me.Uin,
                    Type = b.Str("message_type") ?? "text",
                    Body = b.Str("body"),
                    ClientId = b.Str("client_message_id"),
                    ReplyTo = b.Long("reply_to_message_id"),
                    Quote = b.Str("reply_quote_text"),
                    Caption = b.Str("attachment_caption"),
                    AsChannel = chat.IsChannel,
                    ChannelPost = b["channel_post"]?.Deserialize<ChannelPostDto>(Store.Json),
                };
                AttachRefs(m, b);
                if (m.Attachments.Count == 0 && b.Long("media_id") is { } single && store.Media.TryGetValue(single, out var media))
                    m.Attachments.Add((single, media.Kind, 0));
                if (m.Attachments.Count == 0 && b.Long("forward_from_message_id") is { } forwarded && b.Long("forward_from_chat_id") is { } sourceChat
                    && store.Chats.FirstOrDefault(c => c.Id == sourceChat)?.Messages.FirstOrDefault(o => o.Id == forwarded) is { } source)
                    m.Attachments.AddRange(source.Attachments);
                if (b["poll"] is JsonObject poll)
                {
                    m.Poll = new Poll { Spec = poll };
                    foreach (var option in (poll["options"] as JsonArray ?? []))
                        m.Poll.Options.Add((store.NextId(), option?.ToString() ?? ""));
                }

                if (b["checklist"] is JsonObject list)
                    m.Checklist = new ChatChecklistDto
                    {
                        Id = m.Id,
                        Title = list.Str("title"),
                        Revision = 1,
                        Permission = ChecklistText.ResolvedPermission(list.Str("permission")),
                        Items = (list["items"] as JsonArray ?? []).OfType<JsonObject>().Select((item, i) => new ChecklistItemDto
                        {
                            Id = store.NextId(),
                            Text = item.Str("text"),
                            Position = i,
                            Checked = item.Bool("checked") == true,
                            Removed = false,
                            CreatedByUin = me.Uin,
                        }).ToList(),
                    };

                chat.Messages.Add(m);
                chat.LastRead[me.Uin] = m.Id;
                store.Push(chat, "new_message", store.NewMessageEvent(m));
                var view = store.View(m, me.Uin);
                return Ok(new { Message = view, view.Id, view.CreatedAt, view.Poll, view.Polls, view.Checklist, view.PlainText, view.Checklist?.Revision });
            });
        });

        app.MapPost(messages + "/read", async (HttpContext ctx, long id) =>
        {
            var ids = (await Body(ctx)).Longs("message_ids");
            return InChat(store, ctx, id, (chat, me) =>
            {
                var read = chat.Messages.Where(m => ids.Contains(m.Id) && m.Sender != me.Uin).ToList();
                read.ForEach(m => m.ReadAt ??= Store.Now());
                if (read.Count > 0)
                {
                    chat.LastRead[me.Uin] = Math.Max(chat.LastRead.GetValueOrDefault(me.Uin), read.Max(m => m.Id));
                    store.Push(chat, "message_reactions", new JsonObject { ["message_id"] = read[^1].Id });
                }

                return Ok();
            });
        });

        app.MapMethods(message, ["PATCH"], async (HttpContext ctx, long id, long messageId) =>
        {
            var b = await Body(ctx);
            return InMessage(store, ctx, id, messageId, (chat, m, _) =>
            {
                m.Body = b.Str("body") ?? m.Body;
                m.ChannelPost = b["channel_post"]?.Deserialize<ChannelPostDto>(Store.Json) ?? m.ChannelPost;
                m.EditedAt = Store.Now();
                store.Push(chat, "message_edited", new JsonObject
                {
                    ["message_id"] = m.Id,
                    ["plain_text"] = m.Body,
                    ["message_type"] = m.Type,
                    ["edited_at"] = m.EditedAt,
                });
                return Ok();
            });
        });

        app.MapDelete(message, (HttpContext ctx, long id, long messageId, string? scope) =>
            InMessage(store, ctx, id, messageId, (chat, m, me) =>
            {
                if (scope != "everyone")
                {
                    m.HiddenFor.Add(me.Uin);
                    return Ok();
                }

                m.DeletedAt = Store.Now();
                if (chat.Pinned == m.Id)
                    chat.Pinned = null;
                store.Push(chat, "message_deleted", new JsonObject { ["message_id"] = m.Id });
                return Ok();
            }));

        // Reactions, media reactions, favourites and pins: set by POST, cleared by DELETE.
        void Toggle(string suffix, string eventType, Action<Chat, Msg, Account, JsonObject?, long?> apply)
        {
            async Task<IResult> Handle(HttpContext ctx, long id, long messageId, long? mediaId, bool set)
            {
                var b = set ? await Body(ctx) : null;
                return InMessage(store, ctx, id, messageId, (chat, m, me) =>
                {
                    apply(chat, m, me, b, mediaId);
                    store.Push(chat, eventType, new JsonObject { ["message_id"] = m.Id });
                    return Ok();
                });
            }

            app.MapPost(message + suffix, (HttpContext ctx, long id, long messageId, long? mediaId) => Handle(ctx, id, messageId, mediaId, true));
            app.MapDelete(message + suffix, (HttpContext ctx, long id, long messageId, long? mediaId) => Handle(ctx, id, messageId, mediaId, false));
        }

        Toggle("/reaction", "message_reactions", (_, m, me, b, _) =>
        {
            if (b is null) m.Reactions.Remove(me.Uin);
            else m.Reactions[me.Uin] = b.Str("smile_name") ?? "like";
        });
        Toggle("/media/{mediaId:long}/reaction", "message_reactions", (_, m, me, b, mediaId) =>
        {
            if (b is null) m.MediaReactions.Remove((mediaId!.Value, me.Uin));
            else m.MediaReactions[(mediaId!.Value, me.Uin)] = b.Str("smile_name") ?? "heart";
        });
        Toggle("/favorite", "message_reactions", (_, m, me, b, _) =>
        {
            if (b is null) m.FavouredBy.Remove(me.Uin);
            else m.FavouredBy.Add(me.Uin);
        });
        Toggle("/pin", "message_edited", (chat, m, _, b, _) => chat.Pinned = b is null ? (chat.Pinned == m.Id ? null : chat.Pinned) : m.Id);

        IResult PollAnswer(Msg m, long viewer, int status = 200)
        {
            var poll = m.Poll!.View(viewer, m.Sender);
            return Results.Json(new { m.Id, m.CreatedAt, Poll = poll, Polls = new[] { poll } }, Store.Json, statusCode: status);
        }

        app.MapPost(message + "/poll/vote", async (HttpContext ctx, long id, long messageId) =>
        {
            var chosen = (await Body(ctx)).Longs("option_ids");
            return InMessage(store, ctx, id, messageId, (chat, m, me) =>
            {
                if (m.Poll is null)
                    return Error(404, "Опрос не найден");
                if (m.Poll.Closed() is not null)
                    return PollAnswer(m, me.Uin, StatusCodes.Status409Conflict);
                m.Poll.Votes[me.Uin] = chosen.Where(o => m.Poll.Options.Any(p => p.Id == o)).ToArray();
                store.Push(chat, "message_edited", new JsonObject { ["message_id"] = m.Id });
                return PollAnswer(m, me.Uin);
            });
        });

        app.MapPost(message + "/poll/close", (HttpContext ctx, long id, long messageId) =>
            InMessage(store, ctx, id, messageId, (chat, m, me) =>
            {
                if (m.Poll is null)
                    return Error(404, "Опрос не найден");
                m.Poll.ClosedAt ??= Store.Now();
                store.Push(chat, "message_edited", new JsonObject { ["message_id"] = m.Id });
                return PollAnswer(m, me.Uin);
            }));

        // The client's own ChecklistLocal applies each op; a stale base_revision gets 409 with the current list.
        app.MapPost(message + "/checklist/ops", async (HttpContext ctx, long id, long messageId) =>
        {
            var b = await Body(ctx);
            return InMessage(store, ctx, id, messageId, (chat, m, me) =>
            {
                if (m.Checklist is null)
                    return Error(404, "Список не найден");
                if (b.Long("base_revision") != m.Checklist.Revision)
                    return Results.Json(new { m.Id, m.Checklist, m.Checklist.Revision, PlainText = m.Body }, Store.Json, statusCode: StatusCodes.Status409Conflict);
                m.Checklist = ChecklistLocal.Apply(m.Checklist, b.Str("op") ?? "", b.Long("item_id"), b.Str("client_item_id"),
                    b.Str("text"), b.Bool("checked"), b.Bool("closed"), me.Uin, me.DisplayName);
                foreach (var item in m.Checklist.Items ?? [])
                {
                    item.Id ??= store.NextId();
                    item.CreatedByUin ??= me.Uin;
                }

                store.Push(chat, "message_edited", new JsonObject { ["message_id"] = m.Id });
                return Ok(new { m.Id, m.CreatedAt, m.Checklist, m.Checklist.Revision, PlainText = m.Body });
            });
        });
    }
}
