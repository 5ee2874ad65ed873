/*
 * Pins ChatHistorySync.HasNextPage on five rows. With a known last page, page 2 of 3 continues
 * even after 10 rows, and page 3 of 3 stops even after 100. Without one, page 0 expects no further
 * page after 100 rows and page 1 none after 0 rows, while a zero last page at page 1 with 100 rows
 * still expects another.
 */
using Ralvadex.Messenger.Core.Chat;

namespace Ralvadex.Messenger.Core.Tests;

public class ChatHistorySyncTests
{
    [Theory]
    [InlineData(0, null, 100, false)]
    [InlineData(1, null, 0, false)]
    [InlineData(2, 3, 10, true)]
    [InlineData(3, 3, 100, false)]
    [InlineData(1, 0, 100, true)]
    public void Next_page_follows_the_last_page_number_or_else_a_full_page(int page, int? lastPage, int fetched, bool expected) =>
        Assert.Equal(expected, ChatHistorySync.HasNextPage(page, lastPage, fetched, ChatHistorySync.PageSize));
}
