/*
 * Builds preview cards for links to a user, group or channel, caches them, and runs a card's main
 * action. Request starts at most one background load per URL through Inflight. LoadAsync asks the
 * server for a preview by chat id, then by username, then by uin, and turns the answer into a
 * Model. It stores that model in Memory unless the load threw, then raises Updated with the URL
 * and model. Peek reads Memory synchronously, and ConfirmAsync acts on a Model by opening a chat,
 * sending a contact request or joining. Both dictionaries are static and compare URLs ordinally,
 * so they are case-sensitive.
 */
using System.Collections.Concurrent;
using Ralvadex.Messenger.Api;
using Ralvadex.Messenger.Api.Contracts;
using Ralvadex.Messenger.Core.Chat;
using Microsoft.Extensions.DependencyInjection;

namespace Ralvadex.Messenger.App.Services;

/// <summary>
/// Публичные карточки Dranelor-ссылок: пользователь, группа и канал.
/// </summary>
public static class DranelorEntityCards
{
    /// <summary>
    /// Immutable card data. A null ActionLabel means the card offers no action, as for the user's
    /// own profile or a failed load. FromContact fills only ContactUin and FromCommunity only
    /// ChatId, while Failed copies both from the link.
    /// </summary>
    public sealed record Model(
        string Url,
        string Kind,
        string Title,
        string? Description,
        string? CountLine,
        string? AvatarUrl,
        string? ActionLabel,
        long? ContactUin,
        long? ChatId,
        bool IsChannel);

    /// <summary>
    /// Holds the running load per URL so that repeated Request calls share it. Each entry is
    /// removed when its load finishes, whether it succeeded or not.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Task> Inflight = new(StringComparer.Ordinal);
    /// <summary>
    /// Finished cards by URL. This class never removes entries, so a remembered card is not fetched
    /// again for the life of the process.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Model> Memory = new(StringComparer.Ordinal);

    /// <summary>
    /// Raised at the end of every load, failed ones included, so subscribers can redraw a card that
    /// Peek returned null for earlier.
    /// </summary>
    public static event Action<string, Model>? Updated;

    public static Model? Peek(string url) =>
        Memory.TryGetValue(url, out var model) ? model : null;

    public static void Request(MessengerLinkPreviewHtml.DranelorEntityLink link)
    {
        // Only Memory is checked here, so a load whose failure was not remembered will be started
        // again on the next request.
        if (Peek(link.Url) is not null) return;
        // The task is not awaited, so callers get the result through Updated or a later Peek.
        Inflight.GetOrAdd(link.Url, _ => LoadAsync(link));
    }

    /// <summary>Основное действие карточки: открыть чат, добавить в контакты или вступить.</summary>
    public static async Task ConfirmAsync(Model model)
    {
        var api = App.Services.GetRequiredService<BffClient>();
        var windows = App.Services.GetRequiredService<WindowManager>();
        var toasts = App.Services.GetRequiredService<ToastService>();

        // The contact branch wins whenever ContactUin is set, so ChatId is looked at only for
        // cards without a uin.
        if (model.ContactUin is { } uin)
        {
            // A null RemovedFromContacts counts as still being in contacts; only an explicit true
            // excludes the entry.
            var existing = (await api.GetContactsAsync()).FirstOrDefault(c => c.ContactUin == uin && c.RemovedFromContacts != true);
            if (existing is not null)
            {
                var chat = await api.OpenPrivateChatAsync(uin);
                if (chat is not null) windows.OpenOrFocusChat(chat);
                return;
            }
            await api.AddContactAsync(uin);
            toasts.ShowMessageToast("Контакт", "Запрос на добавление в контакты отправлен пользователю");
            return;
        }

        if (model.ChatId is { } chatId)
        {
            var existing = (await api.GetChatsAsync()).FirstOrDefault(c => c.Id == chatId);
            if (existing is not null)
            {
                windows.OpenOrFocusChat(existing);
                return;
            }
            await api.JoinPublicChatAsync(chatId);
            // The chat is fetched again after joining because this branch has no chat object until
            // the join succeeds.
            var joined = await api.GetChatAsync(chatId);
            windows.OpenOrFocusChat(joined);
            toasts.ShowMessageToast("Dranelor", model.IsChannel ? "Вы подписались на канал" : "Вы вступили в чат");
        }
    }

    private static async Task LoadAsync(MessengerLinkPreviewHtml.DranelorEntityLink link)
    {
        Model model;
        // Cleared only by the catch, so cards built from a server answer and cards for links
        // without an identifier are both cached.
        var remember = true;
        try
        {
            var api = App.Services.GetRequiredService<BffClient>();
            var session = App.Services.GetRequiredService<SessionStore>();
            // Priority order is chat id, then username, then uin; a link carrying several of these
            // uses only the first one found.
            if (link.ChatId is { } chatId)
            {
                var preview = await api.GetCommunityPublicPreviewAsync(chatId);
                model = FromCommunity(link.Url, preview);
            }
            else if (!string.IsNullOrWhiteSpace(link.Username))
            {
                var preview = await api.GetCommunityPublicPreviewByUsernameAsync(link.Username);
                model = FromCommunity(link.Url, preview);
            }
            else if (link.Uin is { } uin)
            {
                var preview = await api.GetUserPublicPreviewAsync(uin);
                model = FromContact(link.Url, preview, session.State.Uin);
            }
            else
            {
                // A link with no identifier gets a failed card that is remembered, so it is not
                // requested again.
                model = Failed(link);
            }
        }
        catch
        {
            // Сбой сети или сервера не запоминается: при следующем показе карточка запросится снова.
            model = Failed(link);
            remember = false;
        }
        // Memory is written before Inflight is cleared, so a Request arriving in between finds the
        // cached card instead of starting a second load.
        if (remember)
            Memory[link.Url] = model;
        Inflight.TryRemove(link.Url, out _);
        Updated?.Invoke(link.Url, model);
    }

    private static Model FromContact(string url, UserPublicPreviewWire preview, long? myUin)
    {
        // A blank display name falls back to the uin; for example uin 12345 gives "UIN 12345".
        var name = string.IsNullOrWhiteSpace(preview.DisplayName) ? $"UIN {preview.Uin}" : preview.DisplayName.Trim();
        // When the session has no uin, isMe is false and the add action is shown.
        var isMe = myUin is { } current && current == preview.Uin;
        return new Model(
            url,
            "Контакт",
            name,
            null,
            null,
            preview.AvatarUrl,
            isMe ? null : "Добавить в контакты",
            preview.Uin,
            null,
            false);
    }

    private static Model FromCommunity(string url, CommunityPublicPreviewWire preview)
    {
        // A null IsChannel is treated as a group.
        var isChannel = preview.IsChannel == true;
        var title = string.IsNullOrWhiteSpace(preview.Name)
            ? isChannel ? "Канал" : "Группа"
            : preview.Name.Trim();
        // A missing member count is shown as 0, which RuNoun turns into the plural "many" form.
        var members = preview.MembersCount ?? 0;
        var countLine = isChannel
            ? $"{members} {RuNoun(members, "подписчик", "подписчика", "подписчиков")}"
            : $"{members} {RuNoun(members, "участник", "участника", "участников")}";
        var desc = string.IsNullOrWhiteSpace(preview.Description) ? null : preview.Description.Trim();
        return new Model(
            url,
            isChannel ? "Канал" : "Группа",
            title,
            desc,
            countLine,
            preview.AvatarUrl,
            isChannel ? "Подписаться" : "Вступить",
            null,
            preview.Id,
            isChannel);
    }

    /// <summary>
    /// The kind is a contact only when the link has neither a chat id nor a username, matching the
    /// order LoadAsync tries. IsChannel is always false here.
    /// </summary>
    private static Model Failed(MessengerLinkPreviewHtml.DranelorEntityLink link) =>
        new(
            link.Url,
            link.ChatId is null && string.IsNullOrWhiteSpace(link.Username) ? "Контакт" : "Группа",
            "Не удалось открыть ссылку",
            null,
            null,
            null,
            null,
            link.Uin,
            link.ChatId,
            false);

    /// <summary>
    /// Picks the Russian noun form from the last two digits. For example, 21 gives m=21 and r=1, so
    /// "one"; 12 falls in 11–19, so "many"; 3 gives "few"; 111 gives m=11, so "many"; 0 gives
    /// "many".
    /// </summary>
    private static string RuNoun(int n, string one, string few, string many)
    {
        var m = Math.Abs(n) % 100;
        var r = m % 10;
        if (m > 10 && m < 20) return many;
        if (r == 1) return one;
        if (r >= 2 && r <= 4) return few;
        return many;
    }
}
