/*
 * Checks that a context menu whose right corner would sit at the click is kept inside the chat
 * area.
 */
using Ralvadex.Messenger.Core.Chat;

namespace Ralvadex.Messenger.Core.Tests;

public class MessageMenuPlacementTests
{
    [Fact]
    public void A_click_closer_to_the_left_edge_than_the_menu_is_wide_keeps_the_menu_inside_the_chat()
    {
        // The click at 50 is closer to the left edge than the 200-wide menu, so x is clamped to an
        // inset of 8 rather than going negative, while y stays at 100.
        Assert.Equal((8d, 100d), MessageMenuPlacement.RightCornerAtClick(50, 100, 200, 150, 800, 600));
    }
}
