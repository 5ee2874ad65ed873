/*
 * For each count from 2 to 11 at width 300, ChatAlbumMosaicLayout.Layout must place each index
 * exactly once, reach the full width and its reported Height, give every tile a positive size at a
 * non-negative position, and let no two tiles overlap.
 */
using Ralvadex.Messenger.Core.Chat;

namespace Ralvadex.Messenger.Core.Tests;

public class ChatAlbumMosaicLayoutTests
{
    [Theory]
    [InlineData(2)]
    [InlineData(3)]
    [InlineData(4)]
    [InlineData(5)]
    [InlineData(6)]
    [InlineData(7)]
    [InlineData(8)]
    [InlineData(9)]
    [InlineData(10)]
    [InlineData(11)]
    public void Tiles_fill_the_width_and_height_without_overlapping(int count)
    {
        const double width = 300;
        var r = ChatAlbumMosaicLayout.Layout(count, width);
        var t = r.Tiles;

        Assert.Equal(Enumerable.Range(0, count), t.Select(x => x.Index).Order());
        // The precision argument 6 compares to six decimal places, allowing floating rounding in
        // the computed widths.
        Assert.Equal(width, t.Max(x => x.X + x.Width), 6);
        Assert.Equal(r.Height, t.Max(x => x.Y + x.Height), 6);
        Assert.All(t, x => Assert.True(x.X >= 0 && x.Y >= 0 && x.Width > 0 && x.Height > 0));
        for (var i = 0; i < t.Count; i++)
            for (var j = i + 1; j < t.Count; j++)
                Assert.False(
                    t[i].X < t[j].X + t[j].Width - 1e-6 && t[j].X < t[i].X + t[i].Width - 1e-6 &&
                    t[i].Y < t[j].Y + t[j].Height - 1e-6 && t[j].Y < t[i].Y + t[i].Height - 1e-6,
                    $"tiles {i} and {j} overlap");
    }
}
