/*
 * Renders an avatar as a clipped Border that holds either a bitmap or a one-letter fallback, in a
 * round, rounded-square or edge-faded strip form. Every dependency property change, the Loaded
 * event and each appearance-settings change all lead into Rebuild. Rebuild picks the style
 * (StyleOverride first, then the global setting), sizes the control, chooses between the image and
 * the letter, and sets the opacity mask. ApplyClip then sets the frame's clip geometry, and it
 * runs again whenever the frame is resized. Local images decode at once, while remote ones show
 * the letter until the shared HTTP cache callback, which _loadingUrl guards against stale results.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Ralvadex.Messenger.App.Services;
using Ralvadex.Messenger.Core.Cache;

namespace Ralvadex.Messenger.App.Controls;

/// <summary>Аватар в одном из трёх форматов: круглый, скруглённый или полупрозрачный к краю.</summary>
public sealed class AvatarView : Grid
{
    /// <summary>Размер аватара в списке.</summary>
    public const double ListSize = 51.84;

    /// <summary>
    /// Strip width for EdgeFade when no SizeOverride is set; the style-picker preview uses 56
    /// instead.
    /// </summary>
    public const double EdgeFadeWidth = 86.4;
    public const double RoundedCorner = 12;

    /// <summary>
    /// All five properties share OnProp, so changing any of them rebuilds the whole view.
    /// </summary>
    public static readonly DependencyProperty SourceUrlProperty =
        DependencyProperty.Register(nameof(SourceUrl), typeof(string), typeof(AvatarView),
            new PropertyMetadata(null, OnProp));

    public static readonly DependencyProperty InitialProperty =
        DependencyProperty.Register(nameof(Initial), typeof(string), typeof(AvatarView),
            new PropertyMetadata("?", OnProp));

    public static readonly DependencyProperty StyleOverrideProperty =
        DependencyProperty.Register(nameof(StyleOverride), typeof(AvatarStyleKind?), typeof(AvatarView),
            new PropertyMetadata(null, OnProp));

    /// <summary>Превью в выборе стиля — как в sidebar.</summary>
    public static readonly DependencyProperty EdgeFadePreviewProperty =
        DependencyProperty.Register(nameof(EdgeFadePreview), typeof(bool), typeof(AvatarView),
            new PropertyMetadata(false, OnProp));

    /// <summary>Явный размер в px (иначе <see cref="ListSize"/>).</summary>
    public static readonly DependencyProperty SizeOverrideProperty =
        DependencyProperty.Register(nameof(SizeOverride), typeof(double?), typeof(AvatarView),
            new PropertyMetadata(null, OnProp));

    public string? SourceUrl { get => (string?)GetValue(SourceUrlProperty); set => SetValue(SourceUrlProperty, value); }
    public string? Initial { get => (string?)GetValue(InitialProperty); set => SetValue(InitialProperty, value); }
    public AvatarStyleKind? StyleOverride { get => (AvatarStyleKind?)GetValue(StyleOverrideProperty); set => SetValue(StyleOverrideProperty, value); }
    public bool EdgeFadePreview { get => (bool)GetValue(EdgeFadePreviewProperty); set => SetValue(EdgeFadePreviewProperty, value); }
    public double? SizeOverride { get => (double?)GetValue(SizeOverrideProperty); set => SetValue(SizeOverrideProperty, value); }

    private readonly Border _frame;
    private readonly Image _image;
    private readonly TextBlock _letter;
    /// <summary>
    /// Style chosen by the last Rebuild; ApplyClip reads it, so Rebuild must set it before
    /// clipping.
    /// </summary>
    private AvatarStyleKind _applied;
    /// <summary>
    /// Last URL passed to ApplyImage; the async cache callback compares against it to discard
    /// results for older URLs.
    /// </summary>
    private string? _loadingUrl;

    public AvatarView()
    {
        _frame = new Border { ClipToBounds = true, SnapsToDevicePixels = true };
        _image = new Image { Stretch = Stretch.UniformToFill };
        _letter = new TextBlock
        {
            FontSize = 16,
            FontWeight = FontWeights.Medium,
            Foreground = Brushes.Black,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Children.Add(_frame);
        // The letter sits under the image in the inner grid, and visibility toggles decide which
        // one shows.
        _frame.Child = new Grid { Children = { _letter, _image } };
        // Clip geometry depends on the frame's actual size, so it is rebuilt on every resize.
        _frame.SizeChanged += (_, _) => ApplyClip();
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    private void OnLoaded(object? sender, RoutedEventArgs e)
    {
        // Removing before adding keeps repeated Loaded events from stacking handlers on the
        // singleton, and OnUnloaded detaches so the static event does not keep the control
        // referenced.
        AppearanceSettings.Instance.Changed -= OnSettingsChanged;
        AppearanceSettings.Instance.Changed += OnSettingsChanged;
        Rebuild();
    }

    private void OnUnloaded(object? sender, RoutedEventArgs e) =>
        AppearanceSettings.Instance.Changed -= OnSettingsChanged;

    /// <summary>
    /// Rebuild touches UI elements, so it is run through the control's dispatcher.
    /// </summary>
    private void OnSettingsChanged() => Dispatcher.Invoke(Rebuild);

    private static void OnProp(DependencyObject d, DependencyPropertyChangedEventArgs e) =>
        ((AvatarView)d).Rebuild();

    private void Rebuild()
    {
        _applied = StyleOverride ?? AppearanceSettings.Instance.AvatarStyle;
        // The `is > 0` pattern sends null, zero and negative overrides to ListSize; for example,
        // SizeOverride 0 gives 51.84.
        var size = SizeOverride is > 0 ? SizeOverride.Value : ListSize;
        var hasImage = !string.IsNullOrWhiteSpace(SourceUrl);

        // Only the first character is shown, upper-cased ("anna" gives "A"); null or whitespace
        // gives "?".
        _letter.Text = string.IsNullOrWhiteSpace(Initial) ? "?" : Initial[..1].ToUpperInvariant();
        // The font scales with size: 51.84 × 0.38 ≈ 19.7, while size 24 gives 9.12, which is
        // raised to the 12 floor.
        _letter.FontSize = Math.Max(12, size * 0.38);
        _letter.Visibility = hasImage ? Visibility.Collapsed : Visibility.Visible;
        _image.Visibility = hasImage ? Visibility.Visible : Visibility.Collapsed;
        // The translucent backdrop appears only behind the letter; an image gets a transparent
        // frame.
        _frame.Background = hasImage
            ? Brushes.Transparent
            : new SolidColorBrush(System.Windows.Media.Color.FromArgb(0x33, 0, 0, 0)); // #33000000

        if (hasImage) ApplyImage(SourceUrl!, size);
        else _image.Source = null;

        // The mask is reset on every rebuild so that leaving EdgeFade drops the gradient.
        _frame.OpacityMask = null;
        switch (_applied)
        {
            case AvatarStyleKind.RoundedSquare:
                Width = size;
                Height = size;
                HorizontalAlignment = HorizontalAlignment.Left;
                VerticalAlignment = VerticalAlignment.Center;
                _frame.Width = size;
                _frame.Height = size;
                _frame.VerticalAlignment = VerticalAlignment.Center;
                break;
            case AvatarStyleKind.EdgeFade:
                // Width is 56 in preview, otherwise SizeOverride or 86.4; the height stretches
                // with the parent but never drops below size.
                var stripW = EdgeFadePreview ? 56 : (SizeOverride is > 0 ? SizeOverride.Value : EdgeFadeWidth);
                Width = stripW;
                Height = double.NaN;
                MinHeight = size;
                HorizontalAlignment = HorizontalAlignment.Left;
                VerticalAlignment = VerticalAlignment.Stretch;
                _frame.Width = stripW;
                // The local height is cleared and then set to NaN, which means auto, so the frame
                // can stretch vertically.
                _frame.ClearValue(HeightProperty);
                _frame.Height = double.NaN;
                _frame.VerticalAlignment = VerticalAlignment.Stretch;
                _frame.HorizontalAlignment = HorizontalAlignment.Stretch;
                // A horizontal gradient keeps the left 72% fully opaque and fades it to
                // transparent at the right edge.
                _frame.OpacityMask = new LinearGradientBrush(
                    new GradientStopCollection
                    {
                        new(Colors.Black, 0.0),
                        new(Colors.Black, 0.72),
                        new(Colors.Transparent, 1.0),
                    },
                    new System.Windows.Point(0, 0.5),
                    new System.Windows.Point(1, 0.5));
                break;
            // This branch covers Round and any other value; Round's ellipse shape comes from
            // ApplyClip.
            default:
                Width = size;
                Height = size;
                HorizontalAlignment = HorizontalAlignment.Left;
                VerticalAlignment = VerticalAlignment.Center;
                _frame.Width = size;
                _frame.Height = size;
                _frame.VerticalAlignment = VerticalAlignment.Center;
                break;
        }

        // ApplyClip runs after the explicit sizes are set, because before layout ActualWidth is 0
        // and it falls back to those sizes.
        ApplyClip();
    }

    /// <summary>Картинка через кэш: локально сразу, удалённо — асинхронно.</summary>
    private void ApplyImage(string url, double size)
    {
        // Recorded before any branch so that a cache callback for an earlier URL can detect it is
        // stale.
        _loadingUrl = url;
        try
        {
            // pack and file URIs and rooted paths are decoded synchronously, without the HTTP
            // cache.
            if (url.StartsWith("pack://", StringComparison.OrdinalIgnoreCase)
                || url.StartsWith("file://", StringComparison.OrdinalIgnoreCase)
                || Path.IsPathRooted(url))
            {
                SetBitmap(LoadBitmap(url, size));
                return;
            }

            var local = HttpImageCache.Shared.FindLocalPath(url);
            if (local != null)
            {
                SetBitmap(LoadBitmap(local, size));
                return;
            }

            // On a cache miss the letter shows until the download callback supplies a path.
            _letter.Visibility = Visibility.Visible;
            _image.Visibility = Visibility.Collapsed;
            _image.Source = null;
            HttpImageCache.Shared.EnsureLocal(url, path =>
            {
                Dispatcher.BeginInvoke(() =>
                {
                    // The result is dropped if ApplyImage was later called with another URL or
                    // SourceUrl has changed since.
                    if (_loadingUrl != url || SourceUrl != url) return;
                    SetBitmap(LoadBitmap(path, size));
                    _letter.Visibility = Visibility.Collapsed;
                    _image.Visibility = Visibility.Visible;
                });
            });
        }
        catch
        {
            // Any exception falls back to showing the letter.
            _image.Source = null;
            _letter.Visibility = Visibility.Visible;
            _image.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// A null bitmap switches back to the letter; a non-null one leaves visibility to the caller.
    /// </summary>
    private void SetBitmap(BitmapImage? bmp)
    {
        _image.Source = bmp;
        if (bmp == null)
        {
            _letter.Visibility = Visibility.Visible;
            _image.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Strings that do not parse as absolute URIs throw and yield null.
    /// </summary>
    private static BitmapImage? LoadBitmap(string pathOrUri, double size)
    {
        try
        {
            Uri uri;
            if (pathOrUri.Contains("://", StringComparison.Ordinal))
                uri = new Uri(pathOrUri, UriKind.Absolute);
            else
                uri = new Uri(pathOrUri, UriKind.Absolute);
            var bmp = new BitmapImage();
            bmp.BeginInit();
            bmp.UriSource = uri;
            // OnLoad decodes everything during EndInit so no file handle stays open, and Freeze
            // lets the bitmap be shared across threads.
            bmp.CacheOption = BitmapCacheOption.OnLoad;
            bmp.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
            // Decodes at twice the display size with a 48 px floor: 51.84 gives 103 px, and 20
            // gives 48.
            bmp.DecodePixelWidth = Math.Max(48, (int)(size * 2));
            bmp.EndInit();
            bmp.Freeze();
            return bmp;
        }
        catch { return null; }
    }

    private void ApplyClip()
    {
        var size = SizeOverride is > 0 ? SizeOverride.Value : ListSize;
        // Width falls back from the actual width to the explicit width to size; in EdgeFade the
        // explicit width is the strip width.
        var w = _frame.ActualWidth > 0 ? _frame.ActualWidth : _frame.Width > 0 ? _frame.Width : size;
        var h = _frame.ActualHeight > 0 ? _frame.ActualHeight : _frame.Height > 0 ? _frame.Height : size;
        if (w <= 0 || h <= 0) return;

        // EdgeFade gets no clip; its shape comes only from the opacity mask.
        _frame.Clip = _applied switch
        {
            AvatarStyleKind.Round => new EllipseGeometry(new Rect(0, 0, w, h)),
            AvatarStyleKind.RoundedSquare => new RectangleGeometry(
                new Rect(0, 0, w, h), RoundedCorner, RoundedCorner),
            _ => null,
        };
    }
}
