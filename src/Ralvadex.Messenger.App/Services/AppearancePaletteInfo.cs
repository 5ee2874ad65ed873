/*
 * Plain data holder for a palette: an identifier, a display title and two colors, Panel and
 * Strong, all set only at initialization.
 */
using Microsoft.Win32;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Ralvadex.Messenger.App.Services;

public sealed class AppearancePaletteInfo
{
    public string Id { get; init; } = "";
    public string Title { get; init; } = "";
    public Color Panel { get; init; }
    public Color Strong { get; init; }
}
