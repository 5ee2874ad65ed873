/*
 * Tests ChecklistLocal.Apply, which applies one operation to a checklist card and returns an
 * updated copy, leaving the input untouched. The Apply helper always passes client item id
 * "tmp-1", actor 7 with name "Аня", and sends value into both boolean arguments.
 */
using Ralvadex.Messenger.Core.Chat;
using Ralvadex.Messenger.Core.Models;

namespace Ralvadex.Messenger.Core.Tests;

public class ChecklistLocalTests
{
    /// <summary>
    /// Revision 3, with item 10 live and item 11 already removed.
    /// </summary>
    private static ChatChecklistDto Card() => new()
    {
        Id = 1,
        Revision = 3,
        Items = [new ChecklistItemDto { Id = 10, Text = "a" }, new ChecklistItemDto { Id = 11, Text = "b", Removed = true }],
    };

    private static ChatChecklistDto Apply(ChatChecklistDto card, string op, long? itemId = null, string? text = null, bool? value = null) =>
        ChecklistLocal.Apply(card, op, itemId, "tmp-1", text, value, value, 7, "Аня");

    [Fact]
    public void Check_stamps_the_actor_on_a_copy_and_skips_removed_items()
    {
        var card = Card();

        // Checking item 10 raises the revision from 3 to 4 and stamps the actor and time on a
        // copy, so the original card's item stays unchecked. A removed item cannot be checked, and
        // unchecking clears the actor id and time.
        var done = Apply(card, "set_checked", 10, value: true);
        var removed = Apply(card, "set_checked", 11, value: true);
        var undone = Apply(done, "set_checked", 10, value: false);

        Assert.Equal((true, 7L, "Аня", 4), (done.Items![0].Checked!.Value, done.Items[0].CheckedByUin!.Value, done.Items[0].CheckedByDisplayName, done.Revision!.Value));
        Assert.NotNull(done.Items[0].CheckedAt);
        Assert.Null(card.Items![0].Checked);
        Assert.NotEqual(true, removed.Items![1].Checked);
        Assert.Equal((false, null, null), (undone.Items![0].Checked!.Value, undone.Items[0].CheckedByUin, undone.Items[0].CheckedAt));
    }

    [Fact]
    public void Restore_brings_back_the_check_an_item_had_before_removal()
    {
        var card = Apply(Card(), "set_checked", 10, value: true);

        // Removal clears the check, and restore brings back the true it had before.
        var removed = Apply(card, "remove_item", 10);
        Assert.Equal((true, false), (removed.Items![0].Removed!.Value, removed.Items[0].Checked!.Value));

        var restored = Apply(removed, "restore_item", 10);
        Assert.Equal((false, true), (restored.Items![0].Removed!.Value, restored.Items[0].Checked!.Value));
    }

    [Fact]
    public void Added_and_renamed_items_are_one_line_and_capped()
    {
        // CR and LF each become a space, giving two spaces, and the outer spaces are trimmed. The
        // new item takes "tmp-1" and position 2, after both existing items including the removed
        // one.
        var added = Apply(Card(), "add_item", text: " новый\r\nпункт ");
        var item = added.Items![2];
        Assert.Equal(("новый  пункт", "tmp-1", 2), (item.Text, item.ClientItemId, item.Position!.Value));

        var renamed = Apply(added, "rename_item", 10, new string('x', 250));
        // A 250-character rename is cut to ChecklistText.ItemLimit.
        Assert.Equal(ChecklistText.ItemLimit, renamed.Items![0].Text!.Length);
    }

    [Fact]
    public void Closing_stamps_and_reopening_clears_the_close_time_that_other_ops_keep()
    {
        // Closing stamps ClosedAt, other operations such as add_item carry it over, and reopening
        // clears it.
        var closed = Apply(Card(), "set_closed", value: true);
        Assert.NotNull(closed.ClosedAt);
        Assert.Equal(closed.ClosedAt, Apply(closed, "add_item", text: "x").ClosedAt);
        Assert.Null(Apply(closed, "set_closed", value: false).ClosedAt);
    }
}
