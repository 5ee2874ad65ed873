/*
 * Checks when a family location snapshot needs a foreground refresh, with now fixed at noon UTC. A
 * null or unreadable time needs a refresh, and 14:58 at +03:00, two minutes old, does not.
 */
using Ralvadex.Messenger.Core;

namespace Ralvadex.Messenger.Core.Tests;

public class FamilyLocationStaleTests
{
    [Theory]
    [InlineData(null, true)]
    [InlineData("вчера", true)]
    [InlineData("2024-05-01T14:58:00+03:00", false)]
    [InlineData("2024-05-01T11:55:00Z", true)]
    public void Snapshot_needs_refresh_when_missing_unreadable_or_five_minutes_old(string? updatedAt, bool expected) =>
        Assert.Equal(expected, FamilyLocationStale.NeedsForegroundRefresh(updatedAt, new DateTimeOffset(2024, 5, 1, 12, 0, 0, TimeSpan.Zero)));
}
