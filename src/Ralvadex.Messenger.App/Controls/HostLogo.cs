/*
 * Builds host marks from images packed in the application's Assets/channel-hosts folder, sized as
 * squares. An .svg file becomes an SvgIcon drawn in its own colors; any other file becomes a
 * bitmap Image. Row lays the marks out horizontally in argument order.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Ralvadex.Messenger.App.Controls;

/// <summary>Отметина хоста из <c>Assets/channel-hosts/</c> — всегда локально, без сети.</summary>
internal static class HostLogo
{
    public static FrameworkElement? Mark(string file, double size = 22)
    {
        if (string.IsNullOrWhiteSpace(file))
            return null;
        // The pack URI is absolute, and only the file extension decides which control type is
        // built.
        var uri = "pack://application:,,,/Assets/channel-hosts/" + file;
        if (file.EndsWith(".svg", StringComparison.OrdinalIgnoreCase))
            return new SvgIcon { Width = size, Height = size, UseSourceColors = true, Source = uri };
        return new System.Windows.Controls.Image
        {
            Width = size,
            Height = size,
            Stretch = Stretch.Uniform,
            Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(uri, UriKind.Absolute))
        };
    }

    /// <summary>Ряд отметок по порядку.</summary>
    public static StackPanel Row(double size, params string[] files)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var file in files)
        {
            var mark = Mark(file, size);
            // Blank names give null and are skipped, so the remaining marks keep their order.
            if (mark is null)
                continue;
            // Two pixels on each side leave four pixels between neighbouring marks.
            mark.Margin = new Thickness(2, 0, 2, 0);
            row.Children.Add(mark);
        }
        return row;
    }
}
