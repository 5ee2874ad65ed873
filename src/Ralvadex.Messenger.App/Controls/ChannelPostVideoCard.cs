/*
 * Shows a video segment of a channel post as a 16:9 poster with a play mark and an optional
 * heading. A click on a youtube, rutube or vk segment asks ChannelPlayback to make this card's key
 * the active video, then swaps the poster for a WebView2 that ChannelEmbedHost fills. Links from
 * any other provider open in the system browser when they are absolute http or https. Through
 * ChannelPlayback.Changed, an opened card disposes its WebView2 and shows its poster again once
 * another video key becomes active.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Ralvadex.Messenger.App.Services;
using Ralvadex.Messenger.App.ViewModels;
using Ralvadex.Messenger.Core.Channel;
using Microsoft.Web.WebView2.Wpf;

namespace Ralvadex.Messenger.App.Controls;

/// <summary>
/// Видео из поста канала: постер + ▶ + открывается ВНУТРИ в плеере
/// по правилам источника. Остальные ссылки поста открываются снаружи отдельно.
/// </summary>
public sealed class ChannelPostVideoCard : StackPanel
{
    private readonly string _key, _provider, _videoId, _embed, _posterUrl;
    private readonly Border _frame;
    /// <summary>
    /// True from the start of opening until CloseEmbed or ShowPoster. It tells OnChanged whether
    /// there is an embed to close and makes a second click only re-activate the video.
    /// </summary>
    private bool _opened;

    public ChannelPostVideoCard(PostSegment segment)
    {
        _provider = segment.Provider ?? "";
        _videoId = segment.VideoId ?? "";
        // This key is what ChannelPlayback.VideoKey is compared against.
        _key = ChannelEmbedHost.Key(_provider, _videoId);
        _embed = segment.LinkUrl ?? "";
        _posterUrl = segment.ThumbnailUrl ?? "";
        Margin = new Thickness(0, 0, 0, 8);
        if (!string.IsNullOrWhiteSpace(segment.Text))
        {
            var heading = new TextBlock
            {
                FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 6)
            };
            ColorEmojiText.Set(heading, segment.Text);
            Children.Add(heading);
        }

        _frame = new Border
        {
            CornerRadius = new CornerRadius(12),
            Background = new SolidColorBrush(Color.FromRgb(26, 51, 68)),
            ClipToBounds = true,
            Cursor = Cursors.Hand
        };
        // ShowPoster also resets _opened, so the card starts closed.
        ShowPoster(segment.ThumbnailUrl);
        _frame.MouseLeftButtonUp += async (_, _) => await OpenAsync();
        Children.Add(new Frame16x9 { Child = _frame });

        // Same pattern as the audio card: the Loaded handler removes before adding to avoid a
        // double subscription, and Unloaded releases the static event.
        ChannelPlayback.Changed += OnChanged;
        Loaded += (_, _) =>
        {
            ChannelPlayback.Changed -= OnChanged;
            ChannelPlayback.Changed += OnChanged;
            OnChanged();
        };
        Unloaded += (_, _) => ChannelPlayback.Changed -= OnChanged;
    }

    private void OnChanged()
    {
        // Does nothing while this card is the active video or has nothing open.
        if (ChannelPlayback.VideoKey == _key || !_opened) return;
        if (Dispatcher.CheckAccess()) CloseEmbed();
        else Dispatcher.BeginInvoke(new Action(CloseEmbed));
    }

    private void ShowPoster(string? url)
    {
        var stack = new Grid();
        // The poster image is added only for a non-blank URL; otherwise the dark frame background
        // shows behind the play mark.
        if (!string.IsNullOrWhiteSpace(url))
            stack.Children.Add(new Image { Source = new BitmapImage(new Uri(url)), Stretch = Stretch.UniformToFill });
        // The play mark ignores hit testing so clicks reach the frame's handler.
        stack.Children.Add(new Border
        {
            Width = 48,
            Height = 48,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Background = Brushes.Transparent,
            IsHitTestVisible = false,
            Child = ChannelPlayMark.Create(true, 48)
        });
        _frame.Child = stack;
        _opened = false;
    }

    private async Task OpenAsync()
    {
        // A segment without a link cannot be opened in either way.
        if (string.IsNullOrWhiteSpace(_embed)) return;
        // Остальные ссылки поста — снаружи; видео — внутри плеера.
        if (!string.Equals(_provider, "youtube", StringComparison.Ordinal)
            && !string.Equals(_provider, "rutube", StringComparison.Ordinal)
            && !string.Equals(_provider, "vk", StringComparison.Ordinal))
        {
            if (Uri.TryCreate(_embed.Trim(), UriKind.Absolute, out Uri? target)
                && (target.Scheme == Uri.UriSchemeHttps || target.Scheme == Uri.UriSchemeHttp))
            {
                // Errors from launching the browser are swallowed, so a click that fails leaves
                // the card unchanged.
                try { Process.Start(new ProcessStartInfo(target.AbsoluteUri) { UseShellExecute = true }); } catch { }
            }
            return;
        }
        // An already opened card only re-asserts itself as the active video.
        if (_opened)
        {
            ChannelPlayback.ShowVideo(_key);
            return;
        }
        _opened = true;
        ChannelPlayback.ShowVideo(_key);
        // If ChannelPlayback did not adopt this key, the card reverts to closed and keeps its
        // poster.
        if (ChannelPlayback.VideoKey != _key) { _opened = false; return; }
        var reference = new ChannelVideoRef(_provider, _videoId, _embed);
        var web = new WebView2();
        _frame.Child = web;
        try
        {
            // If loading the embed throws, the card disposes the WebView2 and returns to its
            // poster.
            await ChannelEmbedHost.ShowAsync(web, _provider, reference.EmbedBase, reference.EmbedShell());
        }
        catch
        {
            CloseEmbed();
        }
    }

    private void CloseEmbed()
    {
        _opened = false;
        // Disposes the WebView2 only when one is actually shown; ShowPoster then replaces the
        // frame content in both cases.
        if (_frame.Child is WebView2 web)
        {
            _frame.Child = null;
            try { web.Dispose(); } catch { }
        }
        ShowPoster(_posterUrl);
    }
}
