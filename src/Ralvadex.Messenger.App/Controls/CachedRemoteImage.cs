/*
 * Shows a background image from a URL inside a Border, decoding off the UI thread and applying the
 * result on it. Reload is the entry point for URL changes, decode-width changes and Loaded. It
 * computes the decode width, bumps a generation counter and routes by source: pack URIs load
 * synchronously, local paths decode in the background, and remote URLs go through the shared HTTP
 * cache with up to four timed retries. Every async completion checks the generation and the URL
 * before touching _image, so only the latest request takes effect.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Ralvadex.Messenger.App.Services;
using Ralvadex.Messenger.Core.Cache;

namespace Ralvadex.Messenger.App.Controls;

/// <summary>
/// Фон с URL: загрузка через SmileImageLoader, как у смайлов и стикеров.
/// Декод в фоне через Task.Run — не блокирует UI.
/// </summary>
public sealed class CachedRemoteImage : Border
{
    public static readonly DependencyProperty SourceUrlProperty =
        DependencyProperty.Register(nameof(SourceUrl), typeof(string), typeof(CachedRemoteImage),
            new PropertyMetadata(null, OnChanged));

    public static readonly DependencyProperty StretchProperty =
        DependencyProperty.Register(nameof(Stretch), typeof(Stretch), typeof(CachedRemoteImage),
            new PropertyMetadata(Stretch.UniformToFill, OnStretchChanged));

    public static readonly DependencyProperty DecodePixelWidthProperty =
        DependencyProperty.Register(nameof(DecodePixelWidth), typeof(int), typeof(CachedRemoteImage),
            new PropertyMetadata(960, OnDecodeWidthChanged));

    public string? SourceUrl
    {
        get => (string?)GetValue(SourceUrlProperty);
        set => SetValue(SourceUrlProperty, value);
    }

    public Stretch Stretch
    {
        get => (Stretch)GetValue(StretchProperty);
        set => SetValue(StretchProperty, value);
    }

    /// <summary>Ширина декода в px; 0 и меньше — по фактической ширине элемента.</summary>
    public int DecodePixelWidth
    {
        get => (int)GetValue(DecodePixelWidthProperty);
        set => SetValue(DecodePixelWidthProperty, value);
    }

    /// <summary>
    /// URL of the current request; a change to it clears the image and resets the retry budget.
    /// </summary>
    private string? _loadingUrl;
    private readonly Image _image = new() { Stretch = Stretch.UniformToFill };
    /// <summary>
    /// Incremented on each load attempt; callbacks capture their value and give up if it has moved
    /// on.
    /// </summary>
    private int _loadGen;
    private int _retries;

    public CachedRemoteImage()
    {
        // Placeholder colour, visible until an image is set.
        Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(107, 201, 204, 212));
        ClipToBounds = true;
        Child = _image;
        SnapsToDevicePixels = true;
        SizeChanged += (_, _) => SyncClip();
        Loaded += (_, _) =>
        {
            SyncClip();
            // If a load was dropped or failed before Loaded, the image is forced to reload here.
            if (_image.Source == null && !string.IsNullOrWhiteSpace(SourceUrl))
                Reload(force: true);
        };
    }

    private void SyncClip()
    {
        // RoundedClip is attached only when some corner is non-zero; otherwise only ClipToBounds
        // applies.
        if (CornerRadius.TopLeft > 0 || CornerRadius.TopRight > 0
            || CornerRadius.BottomLeft > 0 || CornerRadius.BottomRight > 0)
            RoundedClip.Attach(this, CornerRadius);
    }

    private static void OnStretchChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) =>
        ((CachedRemoteImage)d)._image.Stretch = ((CachedRemoteImage)d).Stretch;

    private static void OnChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) =>
        ((CachedRemoteImage)d).Reload(force: false);

    /// <summary>
    /// Forced, so a new decode width redecodes even the same URL.
    /// </summary>
    private static void OnDecodeWidthChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) =>
        ((CachedRemoteImage)d).Reload(force: true);

    private void Reload(bool force)
    {
        _image.Stretch = Stretch;
        var url = SourceUrl;
        // A non-forced call for the same URL with an image already shown does nothing.
        if (!force && string.Equals(url, _loadingUrl, StringComparison.Ordinal) && _image.Source != null)
            return;

        var urlChanged = !string.Equals(url, _loadingUrl, StringComparison.Ordinal);
        _loadingUrl = url;
        if (urlChanged)
        {
            _image.Source = null;
            _retries = 0;
        }
        if (string.IsNullOrWhiteSpace(url)) return;

        var decodeW = DecodePixelWidth;
        if (decodeW <= 0)
        {
            // Example: an ActualWidth of 400 at DPI scale 1.5 gives 600 px; before layout, scale
            // 1.5 gives 2880, and scale 1 gives 1920 raised to the 1280 floor.
            double dipScale = 1;
            try
            {
                var dpi = VisualTreeHelper.GetDpi(this);
                dipScale = Math.Max(1, dpi.DpiScaleX);
            }
            catch { }

            // Декод под размер Border (DIP→px), без апскейла мелких фоновых картинок под монитор.
            if (ActualWidth > 1)
                decodeW = (int)Math.Ceiling(ActualWidth * dipScale);
            else
                decodeW = (int)Math.Clamp(Math.Ceiling(1920 * dipScale), 1280, 4096);
        }

        // Interlocked because the counter is also read from cache and background callbacks.
        var gen = Interlocked.Increment(ref _loadGen);

        try
        {
            if (url.StartsWith("pack://", StringComparison.OrdinalIgnoreCase))
            {
                _image.Source = LoadPackOrHttp(url!, decodeW);
                return;
            }

            string? localPath = null;
            if (url.StartsWith("file://", StringComparison.OrdinalIgnoreCase)
                || Path.IsPathRooted(url))
            {
                // File URIs are turned into paths where ToLocalPath succeeds; otherwise the raw
                // string is used.
                localPath = SmileImageLoader.ToLocalPath(url) ?? url;
            }
            else
            {
                localPath = HttpImageCache.Shared.FindLocalPath(url);
                if (localPath == null)
                {
                    HttpImageCache.Shared.EnsureLocal(url, path =>
                    {
                        // Stale generations or URLs are ignored before any decode is queued.
                        if (gen != Volatile.Read(ref _loadGen) || _loadingUrl != url)
                            return;
                        _ = Task.Run(() => DecodeAndApply(path, url, decodeW, gen));
                    });
                    // A retry is queued alongside the cache request; it does nothing if an image
                    // has been set by then.
                    ScheduleRetry(url, gen, decodeW);
                    return;
                }
            }

            if (localPath != null)
                _ = Task.Run(() => DecodeAndApply(localPath, url, decodeW, gen));
        }
        catch
        {
            _image.Source = null;
        }
    }

    private void ScheduleRetry(string url, int gen, int decodeW)
    {
        // Attempts 1–4 wait 250, 500, 750 and 1000 ms; later calls stop until a URL change resets
        // the counter.
        var n = Interlocked.Increment(ref _retries);
        if (n > 4) return;
        var delay = 250 * n;
        var dispatcher = Dispatcher;
        _ = Task.Run(async () =>
        {
            try { await Task.Delay(delay).ConfigureAwait(false); }
            catch { return; }
            // Skipped once the dispatcher is shutting down, since InvokeAsync could no longer run.
            if (dispatcher.HasShutdownStarted) return;
            await dispatcher.InvokeAsync(() =>
            {
                if (gen != _loadGen || _loadingUrl != url || SourceUrl != url) return;
                if (_image.Source != null) return;
                var local = HttpImageCache.Shared.FindLocalPath(url);
                if (local != null)
                    _ = Task.Run(() => DecodeAndApply(local, url, decodeW, gen));
                else
                    Reload(force: true);
            });
        });
    }

    private void DecodeAndApply(string pathOrUri, string url, int decodeW, int gen)
    {
        // LoadPackOrHttp returns null for plain file paths, so for those only LoadThumb can
        // succeed here.
        var bmp = SmileImageLoader.LoadThumb(pathOrUri, decodeW)
                  ?? LoadPackOrHttp(pathOrUri, decodeW);
        if (bmp == null)
        {
            // Декод в фоне не удался — пробуем прочитать файл ещё раз на UI-потоке.
            Dispatcher.BeginInvoke(() =>
            {
                if (gen != _loadGen || _loadingUrl != url) return;
                // Retried on the UI thread at Background priority after the background decode
                // returned null.
                bmp = LoadFromFileOnUi(pathOrUri, decodeW);
                if (bmp != null)
                    _image.Source = bmp;
            }, System.Windows.Threading.DispatcherPriority.Background);
            return;
        }

        Dispatcher.BeginInvoke(() =>
        {
            if (gen != _loadGen || _loadingUrl != url || SourceUrl != url) return;
            _image.Source = bmp;
        });
    }

    /// <summary>
    /// OnLoad is required because the using block disposes the stream right after EndInit.
    /// </summary>
    private static BitmapImage? LoadFromFileOnUi(string pathOrUri, int decodePixelWidth)
    {
        try
        {
            var local = SmileImageLoader.ToLocalPath(pathOrUri) ?? pathOrUri;
            if (string.IsNullOrWhiteSpace(local) || !File.Exists(local)) return null;
            using var fs = File.OpenRead(local);
            var bmp = new BitmapImage();
            bmp.BeginInit();
            bmp.StreamSource = fs;
            bmp.CacheOption = BitmapCacheOption.OnLoad;
            bmp.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
            if (decodePixelWidth > 0) bmp.DecodePixelWidth = decodePixelWidth;
            bmp.EndInit();
            bmp.Freeze();
            return bmp;
        }
        catch { return null; }
    }

    private static BitmapImage? LoadPackOrHttp(string pathOrUri, int decodePixelWidth)
    {
        try
        {
            // Anything other than pack, http or https returns null.
            if (!pathOrUri.StartsWith("pack://", StringComparison.OrdinalIgnoreCase)
                && !pathOrUri.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                && !pathOrUri.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                return null;
            var bmp = new BitmapImage();
            bmp.BeginInit();
            bmp.UriSource = new Uri(pathOrUri, UriKind.Absolute);
            bmp.CacheOption = BitmapCacheOption.OnLoad;
            bmp.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
            if (decodePixelWidth > 0) bmp.DecodePixelWidth = decodePixelWidth;
            bmp.EndInit();
            bmp.Freeze();
            return bmp;
        }
        catch { return null; }
    }
}
