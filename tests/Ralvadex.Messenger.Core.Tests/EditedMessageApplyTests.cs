/*
 * Checks how an edit is merged into a stored message row. Apply changes the existing row in place,
 * taking text, edit time and type from the update, and keeps the fields the update leaves empty.
 */
using Ralvadex.Messenger.Core.Chat;
using Ralvadex.Messenger.Core.Models;

namespace Ralvadex.Messenger.Core.Tests;

public class EditedMessageApplyTests
{
    [Fact]
    public void Edit_replaces_text_time_and_type_but_keeps_fields_it_does_not_carry()
    {
        var post = new ChannelPostDto { Title = "post" };
        var row = new ChatMessageDto { Id = 1, PlainText = "old", MessageType = "text", ChannelPost = post };

        EditedMessageApply.Apply(row, new ChatMessageDto { PlainText = "new", EditedAt = "2024-05-01T10:00:00Z", MessageType = "link" });

        Assert.Equal(("new", "2024-05-01T10:00:00Z", "link"), (row.PlainText, row.EditedAt, row.MessageType));
        // The update has no ChannelPost, so the row keeps the very same post object, not a copy or
        // null.
        Assert.Same(post, row.ChannelPost);
    }

    [Fact]
    public void Update_without_text_post_or_edit_time_changes_nothing()
    {
        var row = new ChatMessageDto { Id = 1, PlainText = "old", MessageType = "text" };

        // The update has no text, post or edit time, so even its different type is not applied.
        EditedMessageApply.Apply(row, new ChatMessageDto { MessageType = "image" });

        Assert.Equal(("old", "text"), (row.PlainText, row.MessageType));
    }
}
