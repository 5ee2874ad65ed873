/*
 * Shows one smile image in a fixed square slot in the chat feed. It loads the image off the UI
 * thread and animates multi-frame webp clips through the shared clock. Loaded subscribes to feed
 * scroll events and starts a load; Unloaded bumps the generation counter, stops motion and drops
 * both subscriptions. While the feed scrolls, the control holds frame 0, or a webp poster if
 * loading starts mid-scroll, and it resumes when scrolling stops. Every async callback compares
 * its captured generation with _gen, so results from an older load or after unload are dropped.
 */
using System;
using System.Threading.Tasks;
using Ralvadex.Messenger.App.Services;
using Ralvadex.Messenger.Core.Cache;
using Ralvadex.Messenger.Core.Chat;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Ralvadex.Messenger.App.Controls;

/// <summary>Webp-смайл в ленте: при прокрутке ленты анимация стоит на первом кадре.</summary>
public sealed class FeedSmileImage : Grid, ISmileFrameTarget
{
    readonly Image _image;
    readonly string _url;
    readonly double _slot;
    readonly bool _kolobok;
    WebpSmileClip? _clip;
    /// <summary>
    /// -1 means no frame has been shown yet, so the first TickMotion always draws.
    /// </summary>
    int _frame = -1;
    bool _motion;
    /// <summary>
    /// Generation counter, raised by each Kick and by Unloaded so that pending callbacks can tell
    /// they are stale.
    /// </summary>
    int _gen;

    public FeedSmileImage(string url, double slotPx, bool fitKolobok = true)
    {
        _image = new Image { Stretch = Stretch.Uniform, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, SnapsToDevicePixels = true };
        _url = url;
        _slot = slotPx;
        _kolobok = fitKolobok && KolobokSmileLayout.IsKolobkiName(url);
        Width = slotPx;
        Height = slotPx;
        Children.Add(_image);
        Loaded += (_, _) =>
        {
            // Removing first keeps repeated Loaded events from stacking duplicate handlers on the
            // static event.
            ChatFeedScroll.Changed -= OnFeedScroll;
            ChatFeedScroll.Changed += OnFeedScroll;
            Kick();
        };
        Unloaded += (_, _) =>
        {
            _gen++;
            _motion = false;
            WebpSmileClock.Unsubscribe(this);
            ChatFeedScroll.Changed -= OnFeedScroll;
        };
    }

    /// <summary>Вызов из WebpSmileClock.</summary>
    public bool TickMotion(long nowMs)
    {
        // Returns false when not animating or when the clip has fewer than two frames; otherwise
        // true, even when nothing is redrawn.
        if (!_motion || _clip is not { Frames.Length: > 1 } clip)
            return false;
        if (ChatFeedScroll.IsScrolling)
        {
            ShowFrame(0);
            return true;
        }
        var idx = clip.IndexAt(nowMs);
        // Skipping an unchanged index avoids reassigning Source on every tick.
        if (idx == _frame)
            return true;
        ShowFrame(idx);
        return true;
    }

    void OnFeedScroll()
    {
        if (ChatFeedScroll.IsScrolling)
        {
            _motion = false;
            WebpSmileClock.Unsubscribe(this);
            if (_clip is { Frames.Length: > 0 })
                ShowFrame(0);
            return;
        }

        // After scrolling stops, a loaded animated clip resumes on the clock at once. Otherwise
        // Kick loads again, which replaces a poster shown during scroll with the full clip.
        if (_clip is { Frames.Length: > 1 })
        {
            _motion = true;
            WebpSmileClock.Subscribe(this);
            TickMotion(Environment.TickCount64);
        }
        else
            Kick();
    }

    void ShowFrame(int index)
    {
        if (_clip is null || index < 0 || index >= _clip.Frames.Length)
            return;
        _frame = index;
        _image.Source = _clip.Frames[index];
    }

    void Kick()
    {
        var url = _url;
        if (string.IsNullOrWhiteSpace(url))
            return;
        // Each callback below returns early if a newer Kick or Unloaded has changed _gen since
        // this capture.
        var gen = ++_gen;
        // Scroll state is read on the UI thread before the background work starts.
        var scrolling = ChatFeedScroll.IsScrolling;
        Task.Run(() =>
        {
            var local = ResolveLocal(url);
            if (local is null)
            {
                // Not cached yet: the image is fetched, then Kick runs again on the UI thread to
                // resolve the local copy.
                HttpImageCache.Shared.EnsureLocal(url, path =>
                {
                    if (gen != _gen)
                        return;
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        if (gen != _gen)
                            return;
                        Kick();
                    }));
                });
                return;
            }

            if (WebpSmileClip.IsWebp(local))
            {
                if (scrolling)
                {
                    // During scroll only a poster is decoded. _clip stays null, so OnFeedScroll
                    // calls Kick again once scrolling ends.
                    var poster = WebpSmileClip.Poster(local);
                    if (poster is null)
                        return;
                    var scale = KolobokScale(poster);
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        if (gen != _gen)
                            return;
                        _image.Source = poster;
                        ApplyKolobokScale(scale);
                    }));
                    return;
                }

                var clip = WebpSmileClip.Load(local);
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (gen != _gen || clip is null || clip.Frames.Length == 0)
                        return;
                    _clip = clip;
                    FitKolobok(clip.Frames[0]);
                    ShowFrame(0);
                    if (clip.Frames.Length > 1 && !ChatFeedScroll.IsScrolling)
                    {
                        _motion = true;
                        WebpSmileClock.Subscribe(this);
                    }
                }));
                return;
            }

            // Decoded at twice the slot size, rounded up: a 22.3 px slot gives ceiling(44.6) = 45
            // px.
            var thumb = SmileImageLoader.LoadThumb(local, (int)Math.Ceiling(_slot * 2));
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (gen != _gen || thumb is null)
                    return;
                _image.Source = thumb;
            }));
        });
    }

    void FitKolobok(BitmapSource frame) => ApplyKolobokScale(KolobokScale(frame));

    /// <summary>Только для колобков: растянуть кадр в слоте.</summary>
    void ApplyKolobokScale(double scale)
    {
        if (!_kolobok || scale <= 0)
            return;
        _image.Width = _slot * scale;
        _image.Height = _slot * scale;
    }

    /// <summary>Кадр → нужное масштабирование, без побочных эффектов; 1 — кадр не разобрался, подгонки нет.</summary>
    double KolobokScale(BitmapSource frame)
    {
        if (!_kolobok)
            return 1;
        try
        {
            // Bytes per row, rounded up to whole bytes: 30 px at 32 bpp gives (960 + 7) / 8 = 120.
            var stride = (frame.PixelWidth * frame.Format.BitsPerPixel + 7) / 8;
            var buffer = new byte[stride * frame.PixelHeight];
            frame.CopyPixels(buffer, stride, 0);
            var opaque = KolobokSmileLayout.OpaqueFrameFromBgra(buffer, stride, frame.PixelWidth, frame.PixelHeight);
            var aspect = frame.PixelHeight > 0 ? (double)frame.PixelWidth / frame.PixelHeight : 1;
            return KolobokSmileLayout.DrawScale(opaque, aspect, true);
        }
        catch
        {
            return 1;
        }
    }
    static string? ResolveLocal(string url)
    {
        // File URLs and rooted paths are used directly, falling back to the raw string when
        // conversion gives null. Any other URL is looked up only in the HTTP cache and yields null
        // until it is downloaded.
        if (url.StartsWith("file://", StringComparison.OrdinalIgnoreCase)
            || System.IO.Path.IsPathRooted(url))
            return SmileImageLoader.ToLocalPath(url) ?? url;
        return HttpImageCache.Shared.FindLocalPath(url);
    }
}
