/*
 * Plays videos inline inside message cards. ChannelVideoHostPlate shows a label and a poster with
 * a play mark inside a frame held at 16:9. A click opens the video URL through the system shell
 * when it cannot play in the card. Otherwise the poster is swapped for a WebView2, and
 * ChannelEmbedHost points it at a shell page whose HTML is served from memory. Each plate
 * announces its video key to ChannelPlayback and returns to its poster when the shared VideoKey
 * moves to another video, so only the current video keeps its player. For YouTube and Rutube, Show
 * also fetches oEmbed data to replace the label and poster.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Ralvadex.Messenger.Core.Channel;
using Ralvadex.Messenger.App.Services;
using System.Diagnostics;

namespace Ralvadex.Messenger.App.Controls;

/// <summary>WebView2 embed shell (dranelor-player.html) — full playback, no watch pages in the host.</summary>
internal static class ChannelEmbedHost
{
    /// <summary>
    /// Plates showing the same provider and id produce the same key, so ChannelPlayback sees them
    /// as the same video.
    /// </summary>
    public static string Key(string provider, string videoId) => $"video:{provider}:{videoId}";

    /// <summary>
    /// Trailing slashes are trimmed, so a base with or without one gives a single slash before the
    /// page name.
    /// </summary>
    public static string ShellPage(string embedBase) =>
        embedBase.TrimEnd('/') + "/dranelor-player.html";

    public static async Task ShowAsync(WebView2 web, string provider, string embedBase, string html)
    {
        await web.EnsureCoreWebView2Async();
        var core = web.CoreWebView2!;
        core.Settings.AreDefaultContextMenusEnabled = false;
        core.Settings.IsStatusBarEnabled = false;
        core.Settings.IsZoomControlEnabled = false;
        core.Settings.IsScriptEnabled = true;
        var shell = ShellPage(embedBase);
        // This filter, together with the handler below, answers requests for the shell URL with
        // the supplied HTML, so the page is loaded under the embed base's address without being
        // fetched from it.
        core.AddWebResourceRequestedFilter(shell + "*", CoreWebView2WebResourceContext.All);
        core.WebResourceRequested += (_, e) =>
        {
            // Requests outside the shell prefix are left to load normally.
            if (!(e.Request.Uri ?? "").StartsWith(shell, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            // The HTML is encoded again on each request, so every reload of the shell gets the
            // same page.
            var body = System.Text.Encoding.UTF8.GetBytes(html);
            e.Response = core.Environment.CreateWebResourceResponse(
                new MemoryStream(body),
                200,
                "OK",
                "Content-Type: text/html; charset=utf-8");
        };
        // Popup requests are marked handled, so no new window opens.
        core.NewWindowRequested += (_, e) => e.Handled = true;
        core.NavigationStarting += (_, e) =>
        {
            // Navigating to the shell page itself is always allowed.
            if (string.Equals(e.Uri, shell, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            // Only user-initiated navigations are checked against the provider's allowed targets;
            // navigations started by scripts go ahead.
            if (e.IsUserInitiated && !ChannelVideoUrl.AllowsPlayerNavigation(provider, e.Uri))
            {
                e.Cancel = true;
            }
        };
        core.FrameNavigationStarting += (_, e) =>
        {
            if (e.IsUserInitiated && !ChannelVideoUrl.AllowsPlayerNavigation(provider, e.Uri))
            {
                e.Cancel = true;
            }
        };
        // Navigate is called only after every handler is attached, so the first request for the
        // shell is already answered from memory.
        core.Navigate(shell);
    }
}

/// <summary>
/// Keeps its child at 16:9 of the available width.
/// </summary>
internal sealed class Frame16x9 : Decorator
{
    /// <summary>
    /// A width that is NaN, infinite or below 1 becomes 0, so an unbounded width cannot produce an
    /// infinite height; a width of 640 gives a height of 360.
    /// </summary>
    protected override Size MeasureOverride(Size available)
    {
        var w = available.Width;
        if (double.IsNaN(w) || double.IsInfinity(w) || w < 1)
        {
            w = 0;
        }

        var outH = w * 9 / 16;
        Child?.Measure(new Size(w, outH));
        return new Size(w, outH);
    }

    /// <summary>
    /// Arrange ignores the offered height and derives it from the width again.
    /// </summary>
    protected override Size ArrangeOverride(Size finalSize)
    {
        var w = Math.Max(0, finalSize.Width);
        var outH = w * 9 / 16;
        Child?.Arrange(new Rect(0, 0, w, outH));
        return new Size(w, outH);
    }
}

/// <summary>One inline player per message; videos that do not play in the card open in the browser.</summary>
public sealed class ChannelVideoHostPlate : StackPanel
{
    /// <summary>
    /// One client is shared for all oEmbed lookups; a request past 8 seconds fails and is swallowed
    /// in LoadTags.
    /// </summary>
    private static readonly HttpClient Http = new()
    {
        Timeout = TimeSpan.FromSeconds(8),
    };

    private readonly TextBlock _label;
    private readonly CachedRemoteImage _poster;
    private readonly Border _frame;
    private ChannelVideoRef? _video;
    private string? _posterUrl;
    /// <summary>
    /// True while this plate holds an inline player; ClosePlayer and Unloaded clear it.
    /// </summary>
    private bool _opened;
    /// <summary>
    /// Incremented by Show; LoadTags drops results that belong to an older Show.
    /// </summary>
    private int _gen;

    public ChannelVideoHostPlate()
    {
        _label = new TextBlock
        {
            FontSize = 14,
            TextWrapping = TextWrapping.NoWrap,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(0, 0, 0, 8),
        };
        _poster = new CachedRemoteImage
        {
            Stretch = Stretch.UniformToFill,
            DecodePixelWidth = 960,
            IsHitTestVisible = false,
        };
        _frame = new Border
        {
            CornerRadius = new CornerRadius(12),
            Background = new SolidColorBrush(Color.FromRgb(26, 51, 68)),
            ClipToBounds = true,
            Cursor = Cursors.Hand,
        };
        var poster = new Grid();
        poster.Children.Add(_poster);
        poster.Children.Add(new Border
        {
            Width = 48,
            Height = 48,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Background = Brushes.Transparent,
            IsHitTestVisible = false,
            Child = ChannelPlayMark.Create(true),
        });
        _frame.Child = poster;
        // Marking the click handled keeps it from reaching parent elements.
        _frame.MouseLeftButtonUp += async (_, e) =>
        {
            e.Handled = true;
            await PlayAsync();
        };
        Children.Add(_label);
        Children.Add(new Frame16x9 { Child = _frame });
        // Loaded removes the handler before adding it, so reloading never doubles it. Unloaded
        // removes it so the static event no longer holds a reference to a detached plate.
        ChannelPlayback.Changed += OnPlaybackChanged;
        Loaded += (_, _) =>
        {
            ChannelPlayback.Changed -= OnPlaybackChanged;
            ChannelPlayback.Changed += OnPlaybackChanged;
        };
        Unloaded += (_, _) =>
        {
            ChannelPlayback.Changed -= OnPlaybackChanged;
            _opened = false;
            // Unloading disposes any running WebView2 and restores the poster, so a reloaded plate
            // starts idle.
            if (_frame.Child is WebView2 wv)
            {
                _frame.Child = null;
                try
                {
                    wv.Dispose();
                }
                catch
                {
                    // already gone
                }
                ShowPoster();
            }
        };
    }

    public void Show(ChannelVideoRef video, string label, string poster)
    {
        // Any player left from the previous video is closed before the plate is switched to the
        // new one.
        ClosePlayer();
        var gen = ++_gen;
        _video = video;
        var title = (label ?? "").Trim();
        if (title.Length == 0)
        {
            title = video.HostLabel;
        }

        ColorEmojiText.Set(_label, title);
        _label.Visibility = title.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        // An empty poster argument falls back to the poster URL the video itself provides.
        _posterUrl = string.IsNullOrWhiteSpace(poster) ? video.Poster(null) : poster;
        _poster.SourceUrl = _posterUrl;
        // Only these two providers get an oEmbed lookup.
        if (video.Provider is "youtube" or "rutube")
        {
            _ = LoadTags(video, gen);
        }
    }

    private async Task PlayAsync()
    {
        var video = _video;
        if (video is null)
        {
            return;
        }

        // Videos that cannot play in the card open through the shell's default handler for their
        // URL; if that fails, nothing happens.
        if (!video.PlaysInCard)
        {
            try
            {
                Process.Start(new ProcessStartInfo(video.Url) { UseShellExecute = true });
            }
            catch
            {
                // open failed
            }

            return;
        }

        // A second click on an open player only announces the key again and does not create
        // another WebView2.
        var key = ChannelEmbedHost.Key(video.Provider, video.VideoId);
        var wasOpen = _opened;
        _opened = true;
        // Other plates react through OnPlaybackChanged and close their players once VideoKey no
        // longer matches their own key.
        ChannelPlayback.ShowVideo(key);
        if (wasOpen)
        {
            return;
        }

        // If the shared key did not become this video's key, the plate backs out without creating
        // a player.
        if (ChannelPlayback.VideoKey != key)
        {
            _opened = false;
            return;
        }

        var web = new WebView2
        {
            DefaultBackgroundColor = System.Drawing.Color.Black,
        };
        // The WebView2 replaces the poster grid as the frame's child; ShowPoster builds a new grid
        // later.
        _frame.Child = web;
        try
        {
            await ChannelEmbedHost.ShowAsync(web, video.Provider, video.EmbedBase, video.EmbedShell());
        }
        catch
        {
            // Any failure while setting up the embed returns the card to its poster.
            ClosePlayer();
        }
    }

    private void OnPlaybackChanged()
    {
        var video = _video;
        if (video is null || !_opened)
        {
            return;
        }

        // This plate's video is still the current one, so it keeps playing.
        if (ChannelPlayback.VideoKey == ChannelEmbedHost.Key(video.Provider, video.VideoId))
        {
            return;
        }

        // Changed may be raised off the UI thread, and controls can only be touched on the
        // dispatcher, so the close is posted there when needed.
        if (Dispatcher.CheckAccess())
        {
            ClosePlayer();
            return;
        }
        _ = Dispatcher.BeginInvoke(ClosePlayer);
    }

    private void ClosePlayer()
    {
        // _opened is cleared before disposal, so a Changed event raised meanwhile does nothing for
        // this plate.
        _opened = false;
        if (_frame.Child is WebView2 wv)
        {
            _frame.Child = null;
            try
            {
                wv.Dispose();
            }
            catch
            {
                // already gone
            }
        }

        ShowPoster();
    }

    private void ShowPoster()
    {
        // A live player is never replaced by the poster.
        if (_frame.Child is WebView2)
        {
            return;
        }
        // The poster may still be parented after WebView2 detach; move, do not duplicate.
        if (_poster.Parent is Panel oldParent)
        {
            oldParent.Children.Remove(_poster);
        }
        // A new grid and play mark are built each time; only the _poster control is reused, and
        // its source goes back to _posterUrl as chosen in Show.
        var poster = new Grid();
        _poster.SourceUrl = _posterUrl;
        poster.Children.Add(_poster);
        poster.Children.Add(new Border
        {
            Width = 48,
            Height = 48,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Background = Brushes.Transparent,
            IsHitTestVisible = false,
            Child = ChannelPlayMark.Create(true),
        });
        _frame.Child = poster;
    }

    private async Task LoadTags(ChannelVideoRef video, int gen)
    {
        // Network, timeout, JSON and property-type failures all land in the catch below and leave
        // the label and poster as Show set them.
        try
        {
            // The video URL is escaped so it travels as a single query value.
            var oembed = video.Provider == "rutube"
                ? "https://rutube.ru/api/oembed/?format=json&url=" + Uri.EscapeDataString(video.Url)
                : "https://www.youtube.com/oembed?format=json&url=" + Uri.EscapeDataString(video.Url);
            var json = await Http.GetStringAsync(oembed);
            using var doc = JsonDocument.Parse(json);
            // Show ran again during the request, so these results belong to another video.
            if (gen != _gen)
            {
                return;
            }

            var author = doc.RootElement.TryGetProperty("author_name", out var a) ? a.GetString() : null;
            var title = doc.RootElement.TryGetProperty("title", out var t) ? t.GetString() : null;
            var thumb = doc.RootElement.TryGetProperty("thumbnail_url", out var th) ? th.GetString() : null;
            // An empty credit leaves the label unchanged in the callback below.
            var credit = ChannelVideoUrl.Credit(author, title);
            await Dispatcher.InvokeAsync(() =>
            {
                // Checked again because Show may run between the earlier check and this dispatcher
                // callback.
                if (gen != _gen)
                {
                    return;
                }

                if (credit.Length > 0)
                {
                    ColorEmojiText.Set(_label, credit);
                    _label.Visibility = Visibility.Visible;
                }

                if (!string.IsNullOrWhiteSpace(thumb))
                {
                    _poster.SourceUrl = thumb;
                }
            });
        }
        catch
        {
            // oEmbed optional
        }
    }
}

internal static class ChannelPlayMark
{
    /// <summary>
    /// The flag picks one of two bundled icons, and each icon keeps its own colours.
    /// </summary>
    public static SvgIcon Create(bool active, double size = 48)
    {
        return new SvgIcon
        {
            Width = size,
            Height = size,
            Stretch = Stretch.Uniform,
            UseSourceColors = true,
            IsHitTestVisible = false,
            Source = active
                ? "pack://application:,,,/Assets/icons/channel_play_active.svg"
                : "pack://application:,,,/Assets/icons/channel_play.svg",
        };
    }

    /// <summary>
    /// Unlike Create, this icon is tinted with the given brush and centred in its parent.
    /// </summary>
    public static SvgIcon Arrow(double size, System.Windows.Media.Brush brush)
    {
        return new SvgIcon
        {
            Width = size,
            Height = size,
            Stretch = Stretch.Uniform,
            IconBrush = brush,
            IsHitTestVisible = false,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Source = "pack://application:,,,/Assets/icons/play_arrow.svg",
        };
    }
}
