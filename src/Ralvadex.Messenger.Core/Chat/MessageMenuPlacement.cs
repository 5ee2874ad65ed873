/*
 * Places a context menu so its top-right corner sits at the click, flipping it above the click
 * when it would overrun the bottom, then clamping it within a margin inside the chat.
 */
namespace Ralvadex.Messenger.Core.Chat;

/// <summary>Правый верхний угол меню относительно точки клика (в пределах чата).</summary>
public static class MessageMenuPlacement
{
    public static (double X, double Y) RightCornerAtClick(
        double clickX,
        double clickY,
        double panelW,
        double panelH,
        double chatW,
        double chatH,
        double margin = 8)
    {
        var left = clickX - panelW;
        var top = clickY;

        if (top + panelH > chatH - margin)
        {
            top = clickY - panelH;
        }

        if (left + panelW > chatW - margin)
        {
            left = chatW - panelW - margin;
        }

        if (left < margin)
        {
            left = margin;
        }

        if (top < margin)
        {
            top = margin;
        }

        // When the panel is taller than the chat allows, the limit is raised to the margin, which
        // keeps the panel's top visible.
        var bottomLimit = chatH - panelH - margin;
        if (bottomLimit < margin)
        {
            bottomLimit = margin;
        }

        if (top > bottomLimit)
        {
            top = bottomLimit;
        }

        return (left, top);
    }
}
