/*
 * Tests ChatMessageMerge. MergeMessages combines cached or local rows with incoming ones: pending
 * rows are matched by ClientMessageId, duplicate ids collapse to the richer row, and the feed is
 * ordered by instant. Further tests cover keeping pending sends, collapsing live rows onto API
 * rows, applying a send result, local poll voting and merging poll cards, and detecting
 * list-preview tips not yet filled with their card.
 */
using Ralvadex.Messenger.Core.Chat;
using Ralvadex.Messenger.Core.Models;

namespace Ralvadex.Messenger.Core.Tests;

public class ChatMessageMergeTests
{
    /// <summary>
    /// Every row shares one default timestamp unless given another, so ordering ties are explicit.
    /// Negative ids mark local pending rows in these tests.
    /// </summary>
    private static ChatMessageDto Msg(long id, string? client = null, string? text = null, string? at = "2024-05-01T10:00:00Z", string? status = null) =>
        new() { Id = id, ClientMessageId = client, PlainText = text, CreatedAt = at, LocalStatus = status };

    [Fact]
    public void Server_echo_replaces_pending_row_and_keeps_its_text()
    {
        // The echo finds the pending row through "c1". The echo has no text, so the pending row's
        // text survives, and the ReadAt set locally is carried onto the server id.
        var pending = Msg(-7, "c1", "привет", status: "sending");
        var echo = Msg(10, "c1");
        pending.ReadAt = "2024-05-01T10:01:00Z";

        var row = Assert.Single(ChatMessageMerge.MergeMessages([pending], [echo]));

        Assert.Equal(10, row.Id);
        Assert.Equal("привет", row.PlainText);
        Assert.Equal("2024-05-01T10:01:00Z", row.ReadAt);
    }

    [Fact]
    public void Same_id_richer_row_wins_and_newer_checklist_revision_is_kept()
    {
        // The longer text decides which row wins, yet checklist revision 4 from the cached row is
        // kept over the live row's 2.
        var cached = Msg(5, text: "x");
        cached.Checklist = new ChatChecklistDto { Revision = 4 };
        var live = Msg(5, text: "a longer text from the server");
        live.Checklist = new ChatChecklistDto { Revision = 2 };

        var row = Assert.Single(ChatMessageMerge.MergeMessages([cached], [live]));

        Assert.Equal("a longer text from the server", row.PlainText);
        Assert.Equal(4, row.Checklist!.Revision);
    }

    [Fact]
    public void Late_echo_does_not_bring_a_deleted_message_back()
    {
        // The deleted row stays deleted, and its text comes back null even though both inputs
        // carried text.
        var deleted = Msg(5, text: "old");
        deleted.DeletedAt = "2024-05-01T11:00:00Z";

        var row = Assert.Single(ChatMessageMerge.MergeMessages([deleted], [Msg(5, text: "old but longer text")]));

        Assert.True(row.IsDeletedForEveryone);
        Assert.Equal("2024-05-01T11:00:00Z", row.DeletedAt);
        Assert.Null(row.PlainText);
    }

    [Fact]
    public void List_preview_row_that_wins_takes_history_time_and_status()
    {
        // The preview wins on attachments and length and is returned as the same object, but its
        // CreatedAt and LocalStatus are overwritten with the history row's values.
        var history = Msg(9, text: "hi", at: "2024-05-01T09:00:00Z", status: "server_delivered");
        var preview = Msg(9, text: "hi there, this preview text is longer", at: "2024-05-01T12:00:00Z", status: "list_preview");
        preview.Attachments = [new MediaDescriptorDto { Id = 1 }];

        var row = Assert.Single(ChatMessageMerge.MergeMessages([history], [preview]));

        Assert.Same(preview, row);
        Assert.Equal("2024-05-01T09:00:00Z", row.CreatedAt);
        Assert.Equal("server_delivered", row.LocalStatus);
    }

    [Fact]
    public void Feed_is_ordered_by_instant_with_local_rows_after_server_rows_of_the_same_time()
    {
        // 12:30 at +03:00 is 09:30 UTC, so row 4 comes before the 10:00Z rows. At an equal
        // instant, the local pending row sorts after the server row, and a null time sorts before
        // any timestamp.
        var local = Msg(-1, "c9", "me", at: "2024-05-01T10:00:00Z", status: "sending");
        var server = Msg(3, text: "you", at: "2024-05-01T10:00:00Z");
        var earlierByOffset = Msg(4, text: "first", at: "2024-05-01T12:30:00+03:00");

        var feed = ChatMessageMerge.MergeMessages([local, server], [earlierByOffset]);

        Assert.Equal([4L, 3L, -1L], feed.Select(m => m.Id));
        Assert.True(ChatMessageMerge.CompareCreatedAt(null, "2024-05-01T10:00:00Z") < 0);
    }

    [Fact]
    public void Pending_send_stays_until_a_server_copy_with_its_client_id_arrives()
    {
        // Row 20 carries "c1", so the pending "c1" row is dropped. "c2" has no server copy yet and
        // stays, placed after the server row.
        var waiting = Msg(-2, "c2", "ещё", status: "sending");
        var sent = Msg(-1, "c1", "уже", status: "sending");

        var feed = ChatMessageMerge.PreservePendingOutgoing([waiting, sent, Msg(20, "c1", "уже")]);

        Assert.Equal([20L, -2L], feed.Select(m => m.Id));
    }

    [Fact]
    public void Overlay_collapses_two_rows_of_one_server_id()
    {
        // Both rows have id 30 and collapse into one, which takes ClientMessageId from the live
        // row and keeps ReadAt from the API row.
        var fromApi = Msg(30, text: "text");
        fromApi.ReadAt = "2024-05-01T10:05:00Z";
        var live = Msg(30, "c30", "text");

        var row = Assert.Single(ChatMessageMerge.OverlayLive([fromApi], [live]));

        Assert.Equal("c30", row.ClientMessageId);
        Assert.Equal("2024-05-01T10:05:00Z", row.ReadAt);
    }

    [Fact]
    public void Outgoing_success_replaces_the_pending_row_or_appends_the_server_row()
    {
        var pending = ChatMessageMerge.CreatePendingOutgoing(1, 100, "hi", "c1");

        // A matching client id replaces the pending row with the server id, keeps "c1" and stamps
        // "server_delivered"; a client id that matches nothing appends the server row instead.
        var replaced = Assert.Single(ChatMessageMerge.ApplyOutgoingSuccess([pending], "c1", Msg(40, text: "hi")));
        Assert.Equal((40L, "c1", "server_delivered"), (replaced.Id, replaced.ClientMessageId, replaced.LocalStatus));

        var appended = ChatMessageMerge.ApplyOutgoingSuccess([pending], "other", Msg(41, text: "hi"));
        Assert.Equal(2, appended.Count);
    }

    /// <summary>
    /// Starts with 2 respondents, both voting for option 1.
    /// </summary>
    private static ChatMessageDto PollRow() => new()
    {
        Id = 1,
        Poll = new ChatPollDto
        {
            Question = "Q",
            Total = 2,
            Respondents = 2,
            Options = [new PollOptionDto { Id = 1, Votes = 2 }, new PollOptionDto { Id = 2, Votes = 0 }],
        },
    };

    [Fact]
    public void Poll_vote_is_stamped_once_and_a_revote_moves_the_count()
    {
        var row = PollRow();

        // Voting for option 2 sets MyOptionId, raises respondents and total from 2 to 3, and moves
        // option 2 from 0 to 1 vote. Repeating the same vote returns false and changes nothing.
        Assert.True(ChatMessageMerge.StampPollVote(row, [2]));
        Assert.Equal((2L, 3, 3), (row.Poll!.MyOptionId!.Value, row.Poll.Respondents!.Value, row.Poll.Total!.Value));
        Assert.Equal([2, 1], row.Poll.Options!.Select(o => o.Votes!.Value));
        Assert.False(ChatMessageMerge.StampPollVote(row, [2]));

        // The revote keeps respondents at 3 and moves the vote back, so option 1 rises from 2 to 3
        // and option 2 returns to 0.
        Assert.True(ChatMessageMerge.StampPollVote(row, [1]));
        Assert.Equal(3, row.Poll.Respondents);
        Assert.Equal([3, 0], row.Poll.Options!.Select(o => o.Votes!.Value));
    }

    [Fact]
    public void Poll_tip_without_counts_keeps_votes_but_fresh_counts_set_respondents()
    {
        var row = PollRow();
        row.Poll!.MyOptionId = 1;
        row.Poll.Respondents = 5;

        // A card without counts only merges option text by id, leaving option 2's text null, and
        // keeps the votes, the total of 2, MyOptionId and the 5 respondents.
        ChatMessageMerge.ApplyPollCard(row, new ChatPollDto { Options = [new PollOptionDto { Id = 1, Text = "A" }] }, null);
        Assert.Equal((1L, 2, 5), (row.Poll!.MyOptionId!.Value, row.Poll.Total!.Value, row.Poll.Respondents!.Value));
        Assert.Equal(["A", null], row.Poll.Options!.Select(o => o.Text));
        Assert.Equal([2, 0], row.Poll.Options!.Select(o => o.Votes!.Value));

        // A card that carries counts overwrites both total and respondents with 1.
        ChatMessageMerge.ApplyPollCard(row, new ChatPollDto { Total = 1, Respondents = 1, Options = [new PollOptionDto { Id = 1, Votes = 1 }] }, null);
        Assert.Equal((1, 1), (row.Poll!.Total!.Value, row.Poll.Respondents!.Value));
    }

    /// <summary>
    /// Only a list_preview row qualifies, either as a poll type without a Poll or as text starting
    /// "Список: ". An image row titled "Опрос" does not, nor does a row that already has a Poll.
    /// </summary>
    [Theory]
    [InlineData("list_preview", "poll", null, false, true)]
    [InlineData("list_preview", "text", "Список: покупки", false, true)]
    [InlineData("list_preview", "image", "Опрос", false, false)]
    [InlineData("list_preview", "poll", null, true, false)]
    [InlineData(null, "poll", null, false, false)]
    public void Unhydrated_tip_is_a_list_preview_poll_or_checklist_without_its_card(string? status, string type, string? text, bool hasPoll, bool expected)
    {
        var msg = new ChatMessageDto { LocalStatus = status, MessageType = type, PlainText = text, Poll = hasPoll ? new ChatPollDto() : null };
        Assert.Equal(expected, ChatMessageMerge.IsUnhydratedPollOrChecklistTip(msg));
    }
}
