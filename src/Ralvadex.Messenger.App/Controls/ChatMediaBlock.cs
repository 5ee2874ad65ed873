/*
 * Renders one or more chat media thumbnails as a WPF grid, either as a single rounded image whose
 * height follows the item's aspect ratio or as a mosaic of tiles placed on a Canvas from
 * ChatAlbumMosaicLayout. Changes to the items, album flag, download command or like command force
 * a full rebuild; width changes from layout trigger a non-forced rebuild that is skipped when the
 * width is unchanged. Every rebuild clears and recreates the children, guarded by a flag against
 * nesting. Each thumbnail carries a corner overlay for download and like actions, and clicking the
 * image runs OpenCommand with that item.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Ralvadex.Messenger.Core.Chat;

namespace Ralvadex.Messenger.App.Controls;

/// <summary>
/// Per-thumbnail data read by ChatMediaBlock; only Album can be reassigned after construction.
/// </summary>
public sealed class MediaThumbVm
{
    /// <summary>
    /// Thumbnail address used first; when blank, FullUrl is shown instead.
    /// </summary>
    public string Url { get; init; } = "";
    public string? FullUrl { get; init; }
    public long? MediaId { get; init; }
    public long? MessageId { get; init; }
    /// <summary>
    /// Pixel dimensions used for the single-image aspect ratio; values of 1 or less, or null, fall
    /// back to the 320 height.
    /// </summary>
    public int? Width { get; init; }
    public int? Height { get; init; }
    /// <summary>
    /// Hides the download button when false; it is also never shown in album tiles.
    /// </summary>
    public bool ShowDownload { get; init; } = true;
    public int Index { get; init; }
    public IReadOnlyList<MediaThumbVm>? Album { get; set; }
    /// <summary>
    /// Null hides the heart entirely; in album tiles a heart appears only when this is true.
    /// </summary>
    public bool? LikeLiked { get; init; }
    public bool CanToggleLike { get; init; }
}

public sealed partial class ChatMediaBlock : Grid
{
    /// <summary>
    /// Changing the list reference forces a rebuild; edits made inside the same list raise no
    /// callback here.
    /// </summary>
    public static readonly DependencyProperty ItemsProperty =
        DependencyProperty.Register(
            nameof(Items),
            typeof(IList<MediaThumbVm>),
            typeof(ChatMediaBlock),
            new PropertyMetadata(null, OnItems));

    public static readonly DependencyProperty IsAlbumProperty =
        DependencyProperty.Register(
            nameof(IsAlbum),
            typeof(bool),
            typeof(ChatMediaBlock),
            new PropertyMetadata(false, OnItems));

    /// <summary>
    /// Unlike the other commands, this one has no change callback, because the click handlers read
    /// OpenCommand when the click happens rather than capturing it at build time.
    /// </summary>
    public static readonly DependencyProperty OpenCommandProperty =
        DependencyProperty.Register(nameof(OpenCommand), typeof(ICommand), typeof(ChatMediaBlock));

    /// <summary>
    /// Download and like commands are captured into click handlers during the build, so changing
    /// them forces a rebuild to rewire the overlay.
    /// </summary>
    public static readonly DependencyProperty DownloadCommandProperty =
        DependencyProperty.Register(
            nameof(DownloadCommand),
            typeof(ICommand),
            typeof(ChatMediaBlock),
            new PropertyMetadata(null, OnItems));

    public static readonly DependencyProperty ToggleLikeCommandProperty =
        DependencyProperty.Register(
            nameof(ToggleLikeCommand),
            typeof(ICommand),
            typeof(ChatMediaBlock),
            new PropertyMetadata(null, OnItems));

    public IList<MediaThumbVm>? Items
    {
        get => (IList<MediaThumbVm>?)GetValue(ItemsProperty);
        set => SetValue(ItemsProperty, value);
    }

    public bool IsAlbum
    {
        get => (bool)GetValue(IsAlbumProperty);
        set => SetValue(IsAlbumProperty, value);
    }

    public ICommand? OpenCommand
    {
        get => (ICommand?)GetValue(OpenCommandProperty);
        set => SetValue(OpenCommandProperty, value);
    }

    public ICommand? DownloadCommand
    {
        get => (ICommand?)GetValue(DownloadCommandProperty);
        set => SetValue(DownloadCommandProperty, value);
    }

    public ICommand? ToggleLikeCommand
    {
        get => (ICommand?)GetValue(ToggleLikeCommandProperty);
        set => SetValue(ToggleLikeCommandProperty, value);
    }

    // The liked state uses a fixed red regardless of theme.
    private static readonly Brush HeartLiked = new SolidColorBrush(Color.FromRgb(255, 59, 48));

    /// <summary>
    /// Width used by the last completed build; -1 means no valid layout, so the next size change
    /// always rebuilds.
    /// </summary>
    private double _laidOutWidth = -1;
    /// <summary>
    /// Stops a nested Rebuild from running while the children are being cleared and recreated.
    /// </summary>
    private bool _rebuilding;

    public ChatMediaBlock()
    {
        HorizontalAlignment = HorizontalAlignment.Stretch;
        // Rebuild when the host resizes the block. The rebuild is idempotent:
        // it clears and re-creates the children from the current dependency properties.
        SizeChanged += OnSizeChanged;
        // Hard-rebuild once on Loaded: the control may be created with Items
        // already bound, before any layout pass.
        Loaded += (_, _) => Rebuild(force: true);
    }

    private void OnSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        // A height-only change is ignored once children exist; with no children yet, any size
        // change tries to build.
        if (!e.WidthChanged && Children.Count > 0) return;
        // Widths within half a pixel of the last build count as unchanged, which avoids rebuild
        // loops from rounding.
        if (Math.Abs(e.NewSize.Width - _laidOutWidth) < 0.5 && Children.Count > 0)
            return;
        Rebuild(force: false);
    }

    private static void OnItems(DependencyObject d, DependencyPropertyChangedEventArgs e)
        => ((ChatMediaBlock)d).Rebuild(force: true);

    // Keep the measured width within a finite constraint.
    protected override Size MeasureOverride(Size constraint)
    {
        // For a finite constraint, the desired width is capped at it, because the album Canvas has
        // a fixed Width that could otherwise report more than the space offered.
        if (!double.IsInfinity(constraint.Width) && constraint.Width > 1)
        {
            var sz = base.MeasureOverride(new Size(constraint.Width, constraint.Height));
            return new Size(Math.Min(sz.Width, constraint.Width), sz.Height);
        }

        return base.MeasureOverride(constraint);
    }

    private void Rebuild(bool force)
    {
        if (_rebuilding) return;
        var items = Items;
        // An empty or null list clears the content and resets the remembered width, so the next
        // items always lay out fresh.
        if (items is null || items.Count == 0)
        {
            Children.Clear();
            _laidOutWidth = -1;
            return;
        }

        // A list with more than one item always uses the mosaic, even when IsAlbum is false; a
        // single item uses the mosaic only when IsAlbum is set.
        if (IsAlbum || items.Count > 1)
            BuildAlbum(items, force);
        else
            BuildSingle(items[0], force);
    }

    /// <summary>
    /// Falls back from Url to FullUrl to an empty string, never returning null.
    /// </summary>
    private static string ThumbUrl(MediaThumbVm item) =>
        string.IsNullOrWhiteSpace(item.Url)
            ? (string.IsNullOrWhiteSpace(item.FullUrl) ? "" : item.FullUrl)
            : item.Url;

    private void BuildSingle(MediaThumbVm item, bool force)
    {
        // Clears any local Width so the block can stretch to the host's width again.
        ClearValue(WidthProperty);
        HorizontalAlignment = HorizontalAlignment.Stretch;
        // Widths of 40 or less are treated as not laid out yet.
        var width = ActualWidth > 40 ? ActualWidth : 0;
        if (width <= 40)
        {
            MinHeight = 120;
            Height = 120;
            MaxHeight = 320;
            // On the first build, a 280 guess lets something show before layout. If children
            // already exist, the old content is kept and the width is marked unknown, so the next
            // real size change rebuilds.
            if (Children.Count == 0)
                width = 280;
            else
            {
                _laidOutWidth = -1;
                return;
            }
        }

        // Height is updated even when the rebuild below is skipped, so the frame follows width
        // changes. Example: 800x600 at width 400 gives ratio 0.75 and height 300; 400x1200 gives
        // 1200, which is clamped to 320.
        var tileHeight = ResolveSingleHeight(item, width);
        Height = tileHeight;
        MinHeight = tileHeight;
        MaxHeight = 320;

        var url = ThumbUrl(item);
        // A non-forced call at the same width keeps the existing image when it already shows the
        // same URL, compared with ordinal string comparison.
        if (!force && Math.Abs(width - _laidOutWidth) < 0.5 && Children.Count > 0)
        {
            var existing = FindVisualChild<CachedRemoteImage>(this);
            if (existing is not null && String.Equals(existing.SourceUrl, url, StringComparison.Ordinal))
                return;
        }

        _rebuilding = true;
        try
        {
            Children.Clear();
            _laidOutWidth = width;
            var corner = new CornerRadius(10);
            // Inner host = downloaded image filling the whole rounded frame.
            var inner = new Grid { HorizontalAlignment = HorizontalAlignment.Stretch };
            var image = new CachedRemoteImage
            {
                SourceUrl = url,
                Stretch = Stretch.UniformToFill,
                CornerRadius = corner,
                Cursor = Cursors.Hand,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch,
                DecodePixelWidth = DecodeWidthForLayout(this, width, 320, 1600),
            };
            RoundedClip.Attach(inner, corner);
            // Marking the release handled stops it from reaching outer click handlers in the chat.
            image.PreviewMouseLeftButtonUp += (_, e) =>
            {
                e.Handled = true;
                OpenCommand?.Execute(item);
            };
            inner.Children.Add(image);
            inner.Children.Add(BuildActionsOverlay(item, album: false));
            Children.Add(inner);
        }
        finally
        {
            _rebuilding = false;
        }
    }

    /// <summary>
    /// Unlike the single case, MaxWidth is also cleared and MaxHeight is removed below, because the
    /// mosaic sets its own exact height.
    /// </summary>
    private void BuildAlbum(IList<MediaThumbVm> items, bool force)
    {
        ClearValue(WidthProperty);
        ClearValue(MaxWidthProperty);
        HorizontalAlignment = HorizontalAlignment.Stretch;
        var width = ActualWidth;
        // With no usable width, the album keeps its old tiles (or a 120 placeholder height on
        // first use) and waits for a size change, because -1 makes that change rebuild.
        if (width <= 40)
        {
            if (Children.Count == 0)
            {
                Height = 120;
                MinHeight = 120;
            }
            _laidOutWidth = -1;
            return;
        }
        if (!force && Math.Abs(width - _laidOutWidth) < 0.5 && Children.Count > 0)
            return;

        _rebuilding = true;
        try
        {
            Children.Clear();
            // Tile positions and sizes come from the item count and the current width, so any
            // width change means a fresh layout.
            var layout = ChatAlbumMosaicLayout.Layout(items.Count, width);
            Height = layout.Height;
            MinHeight = layout.Height;
            ClearValue(MaxHeightProperty);
            _laidOutWidth = width;
            var canvas = new Canvas
            {
                Width = width,
                Height = layout.Height,
                HorizontalAlignment = HorizontalAlignment.Stretch,
            };
            Children.Add(canvas);
            foreach (var tile in layout.Tiles)
            {
                // Tiles whose index falls beyond the item list are skipped.
                if (tile.Index >= items.Count) continue;
                var item = items[tile.Index];
                var corner = new CornerRadius(8);
                // Inner host holds the image plus the action overlay; outer
                // border owns hit-test, rounded clip and Canvas placement.
                var tileHost = new Grid
                {
                    Width = tile.Width,
                    Height = tile.Height,
                    ClipToBounds = true,
                };
                var image = new CachedRemoteImage
                {
                    SourceUrl = ThumbUrl(item),
                    Stretch = Stretch.UniformToFill,
                    CornerRadius = corner,
                    DecodePixelWidth = DecodeWidthForLayout(this, tile.Width, 160, 1200),
                };
                var border = new Border
                {
                    Width = tile.Width,
                    Height = tile.Height,
                    CornerRadius = corner,
                    ClipToBounds = true,
                    Cursor = Cursors.Hand,
                    Child = tileHost,
                };
                tileHost.Children.Add(image);
                tileHost.Children.Add(BuildActionsOverlay(item, album: true));
                RoundedClip.Attach(border, corner);
                Canvas.SetLeft(border, tile.X);
                Canvas.SetTop(border, tile.Y);
                border.PreviewMouseLeftButtonUp += (_, e) =>
                {
                    // Preview events tunnel from the outside in, so this skips the open when an
                    // outer handler has already handled the release.
                    if (e.Handled) return;
                    e.Handled = true;
                    OpenCommand?.Execute(item);
                };
                canvas.Children.Add(border);
            }
        }
        finally
        {
            _rebuilding = false;
        }
    }

    /// <summary>Значки действий в углу медиа: «скачать» и «лайк». В альбоме плитку нажимает рамка
    /// (открывает просмотр), поэтому там значок лайка лишь показывает состояние.</summary>
    private UIElement BuildActionsOverlay(MediaThumbVm item, bool album)
    {
        // In albums the bar is not hit-testable, so every click on a tile reaches the border and
        // opens the viewer.
        var bar = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(4),
            IsHitTestVisible = !album,
        };
        // Touch target size in device-independent pixels; the icon inside is always 22.
        var hit = album ? 30 : 40;
        // Download appears only in single mode, when the item allows it and a command is bound.
        if (!album && item.ShowDownload && DownloadCommand is { } download)
        {
            var btn = ActionHit("pack://application:,,,/Assets/icons/download_circle.svg", Brushes.White, "Скачать фото", hit);
            btn.PreviewMouseLeftButtonUp += (_, e) =>
            {
                e.Handled = true;
                download.Execute(item);
            };
            bar.Children.Add(btn);
        }

        // Single images always show a set LikeLiked state; album tiles show only a filled heart.
        if (item.LikeLiked is { } liked && (liked || !album))
        {
            var heart = ActionHit(
                liked ? "pack://application:,,,/Assets/icons/heart_fill.svg" : "pack://application:,,,/Assets/icons/heart_outline.svg",
                liked ? HeartLiked : Brushes.White,
                liked ? (item.CanToggleLike ? "Убрать лайк" : "Лайк на фото") : "Лайкнуть фото",
                hit);
            // Without toggle rights or a command, the heart is display-only and shows an arrow
            // cursor.
            if (item.CanToggleLike && ToggleLikeCommand is { } toggle)
            {
                heart.PreviewMouseLeftButtonUp += (_, e) =>
                {
                    e.Handled = true;
                    toggle.Execute(item);
                };
            }
            else
            {
                heart.Cursor = Cursors.Arrow;
            }
            bar.Children.Add(heart);
        }

        return bar;
    }

    /// <summary>
    /// Wraps the icon in a transparent Border so the whole square, not only the icon's strokes,
    /// receives clicks and shows the tooltip.
    /// </summary>
    private static Border ActionHit(string packIcon, Brush brush, string tip, double hit)
    {
        var icon = new SvgIcon
        {
            Source = packIcon,
            Width = 22,
            Height = 22,
            IconBrush = brush,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        return new Border
        {
            Width = hit,
            Height = hit,
            Background = Brushes.Transparent,
            Cursor = Cursors.Hand,
            ToolTip = tip,
            Child = icon,
        };
    }

    /// <summary>
    /// Depth-first search that returns the first descendant of type T, or null when there is none.
    /// </summary>
    private static T? FindVisualChild<T>(DependencyObject root) where T : DependencyObject
    {
        int n = VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < n; i++)
        {
            var child = VisualTreeHelper.GetChild(root, i);
            if (child is T t) return t;
            var nested = FindVisualChild<T>(child);
            if (nested is not null) return nested;
        }
        return null;
    }

    private static double ResolveSingleHeight(MediaThumbVm item, double width)
    {
        if (item.Width is > 1 && item.Height is > 1)
        {
            var ratio = item.Height.Value / (double)item.Width.Value;
            return Math.Clamp(width * ratio, 120, 320);
        }
        return 320;
    }

    /// <summary>
    /// Derives the pixel width at which the image is decoded. Example: 400 DIP at scale 1.5 gives
    /// ceil(400 × 1.5 × 1.25) = 750, which stays within 320..1600.
    /// </summary>
    private static int DecodeWidthForLayout(Visual visual, double layoutDip, int min, int max)
    {
        var scale = 1.0;
        // If the DPI lookup throws, the scale stays 1.0; scales below 1 are raised to 1.
        try { scale = Math.Max(1.0, VisualTreeHelper.GetDpi(visual).DpiScaleX); }
        catch { }
        // Layout width times DPI scale with some headroom, within caller-supplied bounds.
        return (int)Math.Clamp(Math.Ceiling(layoutDip * scale * 1.25), min, max);
    }

    /// <summary>
    /// Returns a unless it is null or whitespace, otherwise b.
    /// </summary>
    private static string FirstNonEmpty(string a, string b) => string.IsNullOrWhiteSpace(a) ? b : a;
}
