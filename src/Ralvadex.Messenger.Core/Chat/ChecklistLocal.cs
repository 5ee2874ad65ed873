/*
 * Applies one checklist operation to a card locally and returns a new card instead of changing the
 * input. Items are first deep-copied through ChecklistText.CopyItems, and the chosen op changes
 * only those copies. Copy then assembles the result with a revision one above the input's. Added
 * and renamed items pass through ChecklistText.Collapse.
 */
using Ralvadex.Messenger.Core.Models;

namespace Ralvadex.Messenger.Core.Chat;

public static class ChecklistLocal
{
    public static ChatChecklistDto Apply(
        ChatChecklistDto card,
        string op,
        long? itemId,
        string? clientItemId,
        string? text,
        bool? isChecked,
        bool? closed,
        long? actorUin,
        string? actorName)
    {
        var items = ChecklistText.CopyItems(card);
        // A missing revision counts as 0, so the first edit yields 1. The revision rises even when
        // the op is unknown or its item is not found.
        var revision = (card.Revision ?? 0) + 1;
        switch (op)
        {
            case "set_checked" when itemId is not null:
            {
                // Removed items are skipped, so toggling a removed item changes nothing. A null
                // isChecked counts as unchecked and clears the checker's uin, name and time.
                if (items.FirstOrDefault(i => i.Id == itemId && i.Removed != true) is { } item)
                {
                    item.Checked = isChecked == true;
                    item.CheckedByUin = isChecked == true ? actorUin : null;
                    item.CheckedByDisplayName = isChecked == true ? actorName : null;
                    item.CheckedAt = isChecked == true ? DateTimeOffset.UtcNow.ToString("O") : null;
                }

                break;
            }
            case "rename_item" when itemId is not null:
            {
                if (items.FirstOrDefault(i => i.Id == itemId) is { } item)
                    item.Text = ChecklistText.Collapse(text ?? "", ChecklistText.ItemLimit);
                break;
            }
            case "remove_item" when itemId is not null:
            {
                if (items.FirstOrDefault(i => i.Id == itemId) is { } item)
                {
                    // The checked state is saved so restore_item can bring it back, and a removed
                    // item is left unchecked.
                    item.CheckedBeforeRemove = item.Checked;
                    item.Removed = true;
                    item.Checked = false;
                }

                break;
            }
            case "restore_item" when itemId is not null:
            {
                if (items.FirstOrDefault(i => i.Id == itemId) is { } item)
                {
                    item.Removed = false;
                    item.Checked = item.CheckedBeforeRemove == true;
                }

                break;
            }
            case "add_item":
                // The new item has no Id. Position counts all items, removed ones included, so
                // with 3 items of which 1 is removed it gets 3.
                items.Add(new ChecklistItemDto
                {
                    ClientItemId = clientItemId,
                    Text = ChecklistText.Collapse(text ?? "", ChecklistText.ItemLimit),
                    Position = items.Count,
                    Checked = false,
                    Removed = false
                });
                break;
            case "set_closed":
                // Closing stamps the current UTC time in round-trip format, while a false or null
                // closed clears it and reopens the card.
                return Copy(card, items, revision, closed == true ? DateTimeOffset.UtcNow.ToString("O") : null);
        }

        return Copy(card, items, revision, card.ClosedAt);
    }

    private static ChatChecklistDto Copy(ChatChecklistDto card, List<ChecklistItemDto> items, int revision, string? closedAt) =>
        new()
        {
            Id = card.Id,
            Title = card.Title,
            Revision = revision,
            Permission = card.Permission,
            ClosedAt = closedAt,
            Items = items
        };
}
