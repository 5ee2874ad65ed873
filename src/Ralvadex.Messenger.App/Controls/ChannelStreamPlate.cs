/*
 * Builds a fixed-height card for an audio stream. The card shows a cover, a title, an optional
 * artist line and a caption that joins a stream kind with the host label, with an optional host
 * logo over the top-right corner. Apply fills the card at once from the values it is given, using
 * the host label when no title is supplied. When the cover, the artist or a supplied title is
 * missing, Apply starts a background metadata fetch. A generation counter shared by Apply and the
 * fetch lets only the newest Apply's fetch write to the card, so a reused card never shows tags
 * from an earlier stream.
 */
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Ralvadex.Messenger.Core.Channel;

namespace Ralvadex.Messenger.App.Controls;

/// <summary>Audio stream card — cover, title, artist and host caption.</summary>
public sealed class ChannelStreamPlate : Border
{
    private readonly CachedRemoteImage _cover;
    private readonly TextBlock _title;
    private readonly TextBlock _artist;
    private readonly TextBlock _caption;
    private readonly Grid _logo;
    /// <summary>
    /// Incremented by every Apply; a fetch that captured an older value throws its results away.
    /// </summary>
    private int _gen;

    public ChannelStreamPlate()
    {
        Height = 92;
        CornerRadius = new CornerRadius(12);
        Background = Freeze(Color.FromRgb(247, 247, 247)); // neutral light player chip
        Padding = new Thickness(10, 8, 10, 8);
        Cursor = Cursors.Hand;

        _cover = new CachedRemoteImage
        {
            Width = 64,
            Height = 64,
            Stretch = Stretch.UniformToFill,
            DecodePixelWidth = 128,
            CornerRadius = new CornerRadius(8),
            Background = Freeze(Color.FromRgb(26, 51, 69)),
            VerticalAlignment = VerticalAlignment.Center,
            Tag = "stream-cover",
        };
        // MaxHeight caps wrapping, so long text is trimmed with an ellipsis instead of pushing
        // past the card's fixed height of 92.
        _title = Line(15, true, 40);
        _artist = Line(13, false, 18);
        _artist.Margin = new Thickness(0, 2, 0, 0);
        _caption = Line(12, false, 16);
        _caption.Margin = new Thickness(0, 2, 0, 0);
        _caption.Foreground = Freeze(Color.FromRgb(107, 107, 107));
        // The artist line shares the caption's frozen grey brush instead of keeping the dark
        // default that Line set.
        _artist.Foreground = _caption.Foreground;

        // The right margin of 28 keeps the text clear of the logo overlay in the top-right corner.
        var text = new StackPanel
        {
            Margin = new Thickness(10, 0, 28, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        text.Children.Add(_title);
        text.Children.Add(_artist);
        text.Children.Add(_caption);

        var row = new StackPanel { Orientation = Orientation.Horizontal };
        row.Children.Add(_cover);
        row.Children.Add(text);

        var body = new Grid();
        body.Children.Add(row);

        // The logo sits in the same Grid cell as the row, so it draws on top of it; with hit
        // testing off, clicks pass through to the card.
        _logo = new Grid
        {
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, -2, -4, 0),
            IsHitTestVisible = false,
        };
        body.Children.Add(_logo);

        Child = body;
    }

    public void Apply(ChannelAudioStreamRef stream, string? artist, string? title, string? cover)
    {
        // The generation is captured before any async work, so FillFromServiceAsync can tell
        // whether a later Apply has replaced it.
        var gen = ++_gen;
        var a = (artist ?? "").Trim();
        var t = (title ?? "").Trim();
        // Only a non-empty supplied title counts as live tags; the host label put in below does
        // not, so the fetch may still replace it.
        var hasLiveTags = t.Length > 0;
        if (!hasLiveTags)
        {
            t = stream.HostLabel;
        }

        var kind = ChannelAudioStreamUrl.KindLabel(stream);
        _title.Text = t;
        _artist.Text = a;
        _artist.Visibility = a.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        // With kind K and host H the caption reads "K · H"; an empty or null kind leaves only H.
        _caption.Text = string.IsNullOrEmpty(kind) ? stream.HostLabel : $"{kind} · {stream.HostLabel}";

        var coverUrl = ChannelAudioMetadata.CoverUrl(cover);
        _cover.SourceUrl = coverUrl;

        // The overlay is cleared first so a reused card never keeps the previous stream's logo.
        _logo.Children.Clear();
        if (HostLogo.Mark(stream.LogoFile, 22) is { } logo)
        {
            logo.IsHitTestVisible = false;
            _logo.Children.Add(logo);
        }

        // Cover, artist and live title are all present, so there is nothing to fetch.
        if (coverUrl is not null && a.Length > 0 && hasLiveTags)
        {
            return;
        }

        // Fire-and-forget; each flag marks a field Apply could not fill, so the fetch overwrites
        // only those fields.
        _ = FillFromServiceAsync(stream, gen, coverUrl is null, a.Length == 0, !hasLiveTags);
    }

    private async Task FillFromServiceAsync(
        ChannelAudioStreamRef stream,
        int gen,
        bool needCover,
        bool needArtist,
        bool needTitle)
    {
        ChannelAudioTags? tags;
        try
        {
            // ConfigureAwait(false) lets the rest of the method run off the UI thread, which is
            // why control updates go through Dispatcher.InvokeAsync below.
            tags = await ChannelAudioMetadata.FetchAsync(stream).ConfigureAwait(false);
        }
        catch
        {
            // A failed fetch leaves the card exactly as Apply set it.
            return;
        }

        if (tags is null)
        {
            return;
        }

        await Dispatcher.InvokeAsync(() =>
        {
            // The result belongs to an earlier Apply; dropping it keeps the card in line with the
            // current stream.
            if (gen != _gen)
            {
                return;
            }

            if (needCover)
            {
                var c = ChannelAudioMetadata.CoverUrl(tags.Cover);
                if (c is not null)
                {
                    _cover.SourceUrl = c;
                }
            }

            // Empty fetched values never clear what Apply already showed.
            if (needTitle && tags.Title.Length > 0)
            {
                _title.Text = tags.Title;
            }

            if (needArtist && tags.Artist.Length > 0)
            {
                _artist.Text = tags.Artist;
                _artist.Visibility = Visibility.Visible;
            }
        });
    }

    private static TextBlock Line(double size, bool semi, double maxHeight) => new()
    {
        FontSize = size,
        FontWeight = semi ? FontWeights.SemiBold : FontWeights.Normal,
        Foreground = Freeze(Color.FromRgb(26, 26, 26)),
        TextWrapping = TextWrapping.Wrap,
        TextTrimming = TextTrimming.CharacterEllipsis,
        MaxHeight = maxHeight,
    };

    /// <summary>
    /// A frozen brush cannot change, so it can be shared across cards and threads.
    /// </summary>
    private static SolidColorBrush Freeze(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }
}
