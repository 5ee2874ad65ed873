// Stand-in for the messenger's backend (the "BFF"), which can't be had here: what family members share with
// each other — locations, the calendar, invitations — and each member's choices of what to share and see.
using System.Text.Json.Nodes;

namespace Ralvadex.Messenger.BffStandIn;

public static partial class StandInServer
{
    private static void MapFamily(WebApplication app, Store store)
    {
        // Each account's last share; it lapses after expires_in_seconds.
        app.MapPut("/bff/api/location/me", async (HttpContext ctx) =>
        {
            store.Locations[Me(ctx).Uin] = (await Body(ctx), DateTimeOffset.UtcNow);
            return Ok();
        });

        app.MapDelete("/bff/api/location/me", (HttpContext ctx) => Ok(new { Ok = store.Locations.Remove(Me(ctx).Uin) }));

        app.MapGet("/bff/api/location/visible", (HttpContext ctx) =>
        {
            var me = Me(ctx);
            var locations = new List<object>();
            foreach (var (uin, (share, at)) in store.Locations)
            {
                var until = share.Long("expires_in_seconds") is { } seconds ? at.AddSeconds(seconds) : (DateTimeOffset?)null;
                if (until <= DateTimeOffset.UtcNow || store.Find(uin) is not { } owner || owner == me || !Sees(store, owner, share, me))
                    continue;
                locations.Add(new
                {
                    owner.Uin,
                    owner.DisplayName,
                    owner.AvatarUrl,
                    Latitude = share["latitude"],
                    Longitude = share["longitude"],
                    AccuracyM = share["accuracy_m"],
                    Mode = share["mode"],
                    BatteryLevel = share["battery_level"],
                    UpdatedAt = at.ToString("O"),
                    ExpiresAt = until?.ToString("O"),
                });
            }

            return Ok(new { Locations = locations });
        });

        MapFamilySettings(app, store, "location/family-settings", "can_see_my_location", "shares_with_me", "show_on_my_map");
        MapFamilySettings(app, store, "family/calendar/settings", "can_see_my_events", "shares_events_with_me", "show_on_my_calendar");

        // Calendar events: seen by their creator and by the uins in visible_uins; changed only by the creator.
        const string events = "/bff/api/family/calendar/events";

        JsonObject EventView(JsonObject e, Account viewer)
        {
            var view = (JsonObject)e.DeepClone();
            var creator = store.Find(e.Long("creator_uin"));
            view["creator_display_name"] = creator?.DisplayName;
            view["creator_avatar_url"] = creator?.AvatarUrl;
            view["can_edit"] = creator == viewer;
            return view;
        }

        JsonObject? Mine(HttpContext ctx, long id) => store.Events.FirstOrDefault(e => e.Long("id") == id && e.Long("creator_uin") == Me(ctx).Uin);

        app.MapGet(events, (HttpContext ctx, string from, string to) =>
        {
            var me = Me(ctx);
            return Ok(new
            {
                Events = store.Events
                    .Where(e => (e.Long("creator_uin") == me.Uin || e.Longs("visible_uins").Contains(me.Uin))
                        && string.CompareOrdinal(e.Str("event_date"), from) >= 0 && string.CompareOrdinal(e.Str("event_date"), to) <= 0)
                    .Select(e => EventView(e, me)).ToList(),
            });
        });

        app.MapPost(events, async (HttpContext ctx) =>
        {
            var added = await Body(ctx);
            added["id"] = store.NextId();
            added["creator_uin"] = Me(ctx).Uin;
            added["created_at"] = Store.Now();
            store.Events.Add(added);
            return Ok(new { Ok = true, Event = EventView(added, Me(ctx)) });
        });

        app.MapPut(events + "/{id:long}", async (HttpContext ctx, long id) =>
        {
            var b = await Body(ctx);
            if (Mine(ctx, id) is not { } e)
                return Error(404, "Событие не найдено");
            foreach (var (field, value) in b)
                e[field] = value?.DeepClone();
            return Ok(new { Ok = true, Event = EventView(e, Me(ctx)) });
        });

        app.MapDelete(events + "/{id:long}", (HttpContext ctx, long id) =>
            Mine(ctx, id) is { } e && store.Events.Remove(e) ? Ok() : Error(404, "Событие не найдено"));

        // An invitation is outgoing for the inviter and incoming for the invited contact's account.
        static object Person(Account? a) => new { a?.Uin, a?.DisplayName, a?.AvatarUrl };

        app.MapGet("/bff/api/family-invitations", (HttpContext ctx) => Ok(new
        {
            Invitations = store.Invitations.Where(i => i.To == Me(ctx).Uin).Select(i => new { i.Id, Inviter = Person(store.Find(i.From)) }).ToList(),
            OutgoingInvitations = store.Invitations.Where(i => i.From == Me(ctx).Uin)
                .Select(i => new { i.Id, i.ContactId, Invitee = Person(store.Find(i.To)) }).ToList(),
        }));

        app.MapPost("/bff/api/family-invitations", async (HttpContext ctx) =>
        {
            var contactId = (await Body(ctx)).Long("contact_id");
            if (Me(ctx).Contacts.FirstOrDefault(c => c.Id == contactId) is not { } contact)
                return Error(404, "Контакт не найден");
            var id = store.NextId();
            store.Invitations.Add((id, Me(ctx).Uin, contact.Uin, contact.Id));
            return Ok(new { Ok = true, Id = id });
        });

        // Accepting puts each account in the other's contacts, in the group «Семья»; declining only drops the invitation.
        IResult Answer(HttpContext ctx, long id, bool accept)
        {
            var me = Me(ctx);
            var invitation = store.Invitations.FirstOrDefault(i => i.Id == id && i.To == me.Uin);
            if (!store.Invitations.Remove(invitation))
                return Error(404, "Приглашение не найдено");
            if (accept && store.Find(invitation.From) is { } inviter)
                store.Contact(me, inviter.Uin).GroupName = store.Contact(inviter, me.Uin).GroupName = Store.FamilyGroup;
            return Ok();
        }

        app.MapPost("/bff/api/family-invitations/{id:long}/accept", (HttpContext ctx, long id) => Answer(ctx, id, true));
        app.MapPost("/bff/api/family-invitations/{id:long}/decline", (HttpContext ctx, long id) => Answer(ctx, id, false));
    }

    /// <summary>
    /// A share is seen under its own visibility: for "contact_groups", by the owner's contacts in visible_groups
    /// (the group «Семья» meaning the owner's whole family); and, when visible_uins is sent, only by those uins.
    /// </summary>
    private static bool Sees(Store store, Account owner, JsonObject share, Account viewer)
    {
        var groups = (share["visible_groups"] as JsonArray ?? []).Select(g => g?.ToString().Trim()).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var inGroups = owner.Contacts.Any(c => c.Uin == viewer.Uin && groups.Contains(c.GroupName?.Trim()))
            || groups.Contains(Store.FamilyGroup) && store.Family(owner).Contains(viewer);
        return (share.Str("visibility") != "contact_groups" || inGroups)
            && (share["visible_uins"] is null || share.Longs("visible_uins").Contains(viewer.Uin));
    }

    /// <summary>
    /// A family settings page (locations or the calendar): the caller's family members, each with the caller's own
    /// choices as its PUT saved them (both on when never chosen), and whether that member shares with the caller,
    /// from the member's own choices.
    /// </summary>
    private static void MapFamilySettings(WebApplication app, Store store, string path, string canSee, string shares, string show)
    {
        JsonObject Saved(Account a) => store.Docs.GetValueOrDefault($"{a.Uin}:{path}") as JsonObject ?? new JsonObject();

        bool Choice(Account a, long member, string field) =>
            (Saved(a)["members"] as JsonArray ?? []).OfType<JsonObject>().FirstOrDefault(m => m.Long("uin") == member)?.Bool(field) ?? true;

        IResult View(Account me) => Ok(new JsonObject
        {
            ["sharing_enabled"] = Saved(me).Bool("sharing_enabled") ?? true,
            ["members"] = new JsonArray(store.Family(me).Select(m => (JsonNode)new JsonObject
            {
                ["uin"] = m.Uin,
                ["display_name"] = m.DisplayName,
                ["avatar_url"] = m.AvatarUrl,
                [canSee] = Choice(me, m.Uin, canSee),
                [show] = Choice(me, m.Uin, show),
                [shares] = (Saved(m).Bool("sharing_enabled") ?? true) && Choice(m, me.Uin, canSee),
            }).ToArray()),
        });

        app.MapGet("/bff/api/" + path, (HttpContext ctx) => View(Me(ctx)));

        app.MapPut("/bff/api/" + path, async (HttpContext ctx) =>
        {
            store.Docs[$"{Me(ctx).Uin}:{path}"] = await Body(ctx);
            return View(Me(ctx));
        });
    }
}
