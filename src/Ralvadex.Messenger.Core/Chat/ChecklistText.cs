/*
 * Text helpers for checklists. They build captions and progress strings from the items that are
 * not removed, fold and cut text to length limits, fall back to a default permission, and copy
 * items field by field so callers can change them without touching the source card.
 */
using Ralvadex.Messenger.Core.Models;

namespace Ralvadex.Messenger.Core.Chat;

public static class ChecklistText
{
    public const int TitleLimit = 80;
    public const int ItemLimit = 200;
    public const int ItemCap = 100;

    public static string PlainBody(string? title)
    {
        var t = (title ?? "").Trim();
        // A blank or null title gives only the bare label, without the colon.
        return t.Length > 0 ? "Список: " + t : "Список";
    }

    public static string ListPreview(ChatChecklistDto card)
    {
        var items = Live(card);
        var body = PlainBody(card.Title);
        if (items.Count == 0)
            return body;
        return body + " · " + ProgressLabel(card);
    }

    public static string ProgressLabel(ChatChecklistDto card)
    {
        var items = Live(card);
        if (items.Count == 0)
            return "";
        var done = items.Count(i => i.Checked == true);
        // Only live items count: 3 of 3 checked gives the finished word, 2 of 3 gives "2 из 3".
        return done == items.Count ? "Готово" : $"{done} из {items.Count}";
    }

    public static string? FeedStatus(ChatChecklistDto card)
    {
        var items = Live(card);
        if (items.Count == 0)
            return null;
        var done = items.Count(i => i.Checked == true);
        return $"Выполнено {done} из {items.Count}";
    }

    public static string Collapse(string raw, int limit)
    {
        var t = (raw ?? "").Replace('\r', ' ').Replace('\n', ' ').Trim();
        // CR and LF become spaces before the trim. If the cut would end on a high surrogate, one
        // char fewer is kept: with limit 200 and a pair at indexes 199–200, 199 chars remain.
        // limit must be at least 1 whenever the text is longer.
        return t.Length <= limit ? t : t[..(char.IsHighSurrogate(t[limit - 1]) ? limit - 1 : limit)];
    }

    public static string ResolvedPermission(string? raw) =>
        raw is "owner_only" or "check_all" or "edit_all" ? raw! : "check_all";

    public static List<ChecklistItemDto> CopyItems(ChatChecklistDto card) =>
        (card.Items ?? []).Select(item => new ChecklistItemDto
        {
            Id = item.Id,
            ClientItemId = item.ClientItemId,
            Text = item.Text,
            Position = item.Position,
            Checked = item.Checked,
            Removed = item.Removed,
            CheckedBeforeRemove = item.CheckedBeforeRemove,
            CheckedByUin = item.CheckedByUin,
            CheckedByDisplayName = item.CheckedByDisplayName,
            CheckedAt = item.CheckedAt,
            CreatedByUin = item.CreatedByUin
        }).ToList();

    private static List<ChecklistItemDto> Live(ChatChecklistDto card) =>
        (card.Items ?? []).Where(i => i.Removed != true).ToList();
}
