/*
 * Builds the card for an audio segment of a channel post. The card has a cover, optional artist
 * and title lines, a play button, a waveform drawn from the file's own peaks, position and
 * duration clocks, and an error line. Playback state lives in the static ChannelPlayback. The card
 * compares its own AudioKey with ChannelPlayback.AudioKey to decide whether the position, play
 * mark and highlighted bars belong to it. Paint rebuilds all of this from that shared state and
 * the local fields; it runs on construction, on every Changed event, after a seek, and around a
 * toggle. ShowProgress lets the composer push peaks and preparation progress into an existing
 * card.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Ralvadex.Messenger.App.Services;
using Ralvadex.Messenger.App.ViewModels;
using Ralvadex.Messenger.Core.Channel;
using Microsoft.Web.WebView2.Wpf;

namespace Ralvadex.Messenger.App.Controls;

/// <summary>
/// Аудио поста канала — визуал ChatsPage.audioNode (play + дорожка + время),
/// но дорожка РИСУЕТСЯ из пиков своего файла, а не насиживается.
/// Состояние/время — только из ChannelPlayback по стабильному ключу файла.
/// Пока файла нет, кнопка=диск с прогрессом и заблокирована.
/// </summary>
public sealed class ChannelPostAudioCard : Border
{
    private readonly PostSegment _segment;
    private readonly Func<long, Task<string>>? _download;
    private readonly string? _localPath;
    private readonly TextBlock _position;
    private readonly TextBlock _duration;
    private readonly TextBlock _errorText;
    private readonly Border _button;
    private readonly Canvas _wave;
    private int[] _peaks;
    /// <summary>
    /// Fraction of bars drawn, from 0 to 1; at 1 the whole waveform is visible.
    /// </summary>
    private double _reveal = 1;
    /// <summary>
    /// True while ToggleAsync awaits the download and the toggle; it shows an ellipsis and blocks
    /// further clicks.
    /// </summary>
    private bool _busy;
    private string? _error;
    /// <summary>
    /// Non-null while the file is still being prepared; the value is the fraction drawn by the
    /// progress ring. Null means the play button is live.
    /// </summary>
    private double? _prepare;

    public ChannelPostAudioCard(PostSegment segment,
        Func<long, Task<string>>? download, string? localPath = null)
    {
        _segment = segment;
        _download = download;
        // A blank path is stored as null, so ToggleAsync never checks it on disk and falls back to
        // the downloader.
        _localPath = string.IsNullOrWhiteSpace(localPath) ? null : localPath;
        _position = ClockText();
        _duration = ClockText();
        _errorText = new TextBlock { Foreground = new SolidColorBrush(Color.FromRgb(198, 40, 40)),
            FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0),
            Visibility = Visibility.Collapsed };
        _button = new Border { Width = 48, Height = 48, Background = Brushes.Transparent };
        _wave = new Canvas { Height = 36, VerticalAlignment = VerticalAlignment.Center };
        // Peaks are accepted only with exactly ChannelAudioPeaks.Count entries. Otherwise every
        // bar gets level 8, which draws 36*8/100 = 2.88 px, raised to the 3 px minimum.
        _peaks = segment.Peaks.Length == ChannelAudioPeaks.Count ? segment.Peaks : Enumerable.Repeat(8, ChannelAudioPeaks.Count).ToArray();
        _reveal = segment.WaveReveal;
        // A card created while preparing starts its ring at the current reveal fraction.
        _prepare = segment.Preparing ? _reveal : null;

        string artist = (segment.AudioArtist ?? "").Trim();
        string title = (segment.AudioTitle ?? "").Trim();
        // The cover side equals the height of the text column. Artist plus title gives
        // 20+20+4+8+72 = 124; with neither it is 72.
        double side = CoverSide(artist.Length > 0, title.Length > 0);

        Background = Brushes.White;
        CornerRadius = new CornerRadius(12);
        Padding = new Thickness(10);
        Margin = new Thickness(0, 0, 0, 8);

        var root = new Grid();
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var cover = new Border { Width = side, Height = side, CornerRadius = new CornerRadius(8),
            ClipToBounds = true, VerticalAlignment = VerticalAlignment.Top,
            Background = Brushes.Transparent,
            Child = CoverFace(segment.ThumbnailUrl, side) };
        Grid.SetColumn(cover, 0);
        cover.Margin = new Thickness(0, 0, 10, 0);

        var stack = new StackPanel { VerticalAlignment = VerticalAlignment.Top };
        if (artist.Length > 0) stack.Children.Add(Line(artist, bold: true));
        if (title.Length > 0) stack.Children.Add(Line(title, bold: false, gap: artist.Length > 0));

        var row = new Grid
        {
            Height = 48,
            Margin = new Thickness(0, (artist.Length > 0 || title.Length > 0) ? 8 : 0, 0, 0)
        };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        _button.Cursor = Cursors.Hand;
        // The lambda awaits ToggleAsync, whose own catch turns download or playback failures into
        // the error line.
        _button.MouseLeftButtonUp += async (_, _) => await ToggleAsync();
        _button.Margin = new Thickness(0, 0, 12, 0);
        Grid.SetColumn(_wave, 1);
        _wave.Cursor = Cursors.Hand;
        _wave.MouseLeftButtonUp += (_, e) =>
        {
            string key = AudioKey;
            // Seeking applies only when this card's file is the one loaded in ChannelPlayback and
            // the canvas has a width, which avoids dividing by zero.
            if (ChannelPlayback.AudioKey != key || _wave.ActualWidth <= 0) return;
            // The click X over the width gives the seek fraction, so a click at 110 on a 220 px
            // canvas seeks to 0.5.
            ChannelPlayback.Seek(key, e.GetPosition(_wave).X / _wave.ActualWidth);
            // Repaints at once so the highlighted bars follow the seek.
            Paint();
        };
        // Bar positions depend on ActualWidth, so the waveform is redrawn whenever the canvas is
        // resized.
        _wave.SizeChanged += (_, _) => DrawWave(Progress());
        row.Children.Add(_button);
        row.Children.Add(_wave);
        stack.Children.Add(row);

        // The left inset 60 equals the 48 px button plus its 12 px margin, which aligns the clocks
        // under the waveform.
        var times = new Grid { Height = 16, Margin = new Thickness(60, 8, 0, 0) };
        times.ColumnDefinitions.Add(new ColumnDefinition());
        times.ColumnDefinitions.Add(new ColumnDefinition());
        Grid.SetColumn(_duration, 1);
        _duration.HorizontalAlignment = HorizontalAlignment.Right;
        times.Children.Add(_position);
        times.Children.Add(_duration);
        stack.Children.Add(times);
        stack.Children.Add(_errorText);
        Grid.SetColumn(stack, 1);

        root.Children.Add(cover);
        root.Children.Add(stack);
        Child = root;

        // The static event keeps this card referenced while subscribed. Loaded removes the handler
        // before adding it again, so a card loaded right after construction is not subscribed
        // twice, and a reloaded card catches up through OnChanged.
        ChannelPlayback.Changed += OnChanged;
        Loaded += (_, _) =>
        {
            ChannelPlayback.Changed -= OnChanged;
            ChannelPlayback.Changed += OnChanged;
            OnChanged();
        };
        // Unsubscribes on unload so the static event stops repainting a detached card.
        Unloaded += (_, _) => ChannelPlayback.Changed -= OnChanged;
        Paint();
    }

    /// <summary>Закачка файла с долей — из ChannelPostComposerWindow (тот же слот).</summary>
    public void ShowProgress(int[] peaks, double reveal, bool preparing)
    {
        // Peaks of the wrong length are ignored and the previous ones are kept, while reveal and
        // preparing still update.
        if (peaks.Length == ChannelAudioPeaks.Count) _peaks = peaks;
        _reveal = reveal;
        _prepare = preparing ? reveal : null;
        Paint();
    }

    /// <summary>Стабильный ключ файла (mediaId, иначе локальный путь).</summary>
    private string AudioKey => _segment.MediaId is > 0 ? "m:" + _segment.MediaId : "f:" + _localPath;

    private void OnChanged()
    {
        // Changed may be raised off the UI thread, so Paint is marshalled through the dispatcher
        // when needed.
        if (Dispatcher.CheckAccess()) Paint();
        else Dispatcher.BeginInvoke(new Action(Paint));
    }

    private void Paint()
    {
        bool mine = ChannelPlayback.AudioKey == AudioKey;
        bool playing = mine && ChannelPlayback.Playing;
        // Button states have a fixed priority: preparing beats busy, and busy beats play or pause.
        // The first two disable hit testing.
        if (_prepare is double preparing)
        {
            _button.Child = PrepareRing(preparing);
            _button.BorderThickness = new Thickness(0);
            _button.Background = Brushes.Transparent;
            _button.IsHitTestVisible = false;
        }
        else if (_busy)
        {
            _button.Child = new TextBlock { Text = "…", HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = new SolidColorBrush(Color.FromRgb(59, 59, 59)) };
            // The busy branch leaves border and background as the previous state set them.
            _button.IsHitTestVisible = false;
        }
        else
        {
            _button.Child = ChannelPlayMark.Create(playing, 48);
            _button.BorderThickness = new Thickness(0);
            _button.Background = Brushes.Transparent;
            _button.IsHitTestVisible = true;
        }

        // Segment metadata gives the duration. The player's duration is used only when this card's
        // file is loaded; otherwise the value is 0 and the clock shows 0:00.
        int duration = _segment.DurationMs > 0 ? _segment.DurationMs : mine ? (int)ChannelPlayback.Duration.TotalMilliseconds : 0;
        int shown = mine ? (int)ChannelPlayback.Position.TotalMilliseconds : 0;
        _position.Text = Clock(shown);
        _duration.Text = Clock(duration);
        _errorText.Text = _error ?? "";
        _errorText.Visibility = string.IsNullOrEmpty(_error) ? Visibility.Collapsed : Visibility.Visible;
        // With no known duration the progress is 0, which avoids dividing by zero.
        DrawWave(duration <= 0 ? 0 : (double)shown / duration);
    }

    private double Progress()
    {
        bool mine = ChannelPlayback.AudioKey == AudioKey;
        // Unlike Paint, the fallback reads the player's duration even for another file, but the
        // result is still 0 because mine is false.
        int duration = _segment.DurationMs > 0 ? _segment.DurationMs : (int)ChannelPlayback.Duration.TotalMilliseconds;
        return mine && duration > 0 ? (double)(int)ChannelPlayback.Position.TotalMilliseconds / duration : 0;
    }

    private void DrawWave(double progress)
    {
        _wave.Children.Clear();
        int[] peaks = _peaks.Length == ChannelAudioPeaks.Count ? _peaks : Enumerable.Repeat(8, ChannelAudioPeaks.Count).ToArray();
        // Before layout gives a width, bars are laid out for 220 px.
        double width = _wave.ActualWidth > 1 ? _wave.ActualWidth : 220;
        // A reveal of 0.999 or more draws every bar, so rounding cannot drop the last one.
        // Otherwise the fraction is clamped and floored; for example, 0.5 of 40 peaks would draw
        // 20 bars.
        int count = _reveal >= 0.999 ? peaks.Length : (int)Math.Floor(Math.Clamp(_reveal, 0, 1) * peaks.Length);
        double barWidth = width / peaks.Length;
        for (int i = 0; i < count; i++)
        {
            // Peaks are read as percent of the 36 px height with a 3 px floor, so a peak of 50
            // gives 18 px.
            double h = Math.Max(3, 36 * peaks[i] / 100.0);
            // A bar counts as played when its starting fraction lies below the playback progress.
            bool passed = (double)i / peaks.Length < progress;
            var bar = new Rectangle
            {
                Width = Math.Max(1, barWidth * 0.55),
                Height = h,
                Fill = new SolidColorBrush(passed
                    ? Color.FromRgb(33, 150, 243)
                    : Color.FromArgb(136, 33, 150, 243)),
                RadiusX = 1,
                RadiusY = 1
            };
            // Each bar owns a slot of width/count, fills 55% of it (at least 1 px) and sits at the
            // slot's left edge.
            Canvas.SetLeft(bar, i * barWidth);
            // Centres the bar vertically in the 36 px canvas.
            Canvas.SetTop(bar, (36 - h) / 2);
            _wave.Children.Add(bar);
        }
    }

    private async Task ToggleAsync()
    {
        // Repeats the guard against clicks while busy or preparing, even though hit testing is
        // also off then.
        if (_busy || _prepare is not null) return;
        // An existing local file is preferred over downloading.
        string? path = _localPath != null && File.Exists(_localPath) ? _localPath : null;
        if (path is null)
        {
            // Without a local file, the click does nothing unless both a downloader and a positive
            // MediaId exist.
            if (_download is null || _segment.MediaId is not > 0) return;
        }
        _busy = true;
        _error = null;
        // Painting before the await shows the busy ellipsis during the download.
        Paint();
        try
        {
            string localPath = path ?? await _download!(_segment.MediaId!.Value);
            ChannelPlayback.ToggleAudio(AudioKey, localPath);
            // Failure is reported when, after the toggle, the player neither holds this key nor is
            // playing.
            if (ChannelPlayback.AudioKey != AudioKey && !ChannelPlayback.Playing)
                _error = "Не удалось воспроизвести запись";
        }
        catch
        {
            _error = "Не удалось воспроизвести запись";
        }
        finally
        {
            // Clears the busy state on success and failure alike, then repaints to bring back the
            // play button.
            _busy = false;
            Paint();
        }
    }

    private static string Clock(int ms)
    {
        // Negative values become 0 and milliseconds are truncated to whole seconds, so 125400 ms
        // gives 2:05.
        int total = Math.Max(0, ms) / 1000;
        return $"{total / 60}:{total % 60:00}";
    }

    private static TextBlock ClockText() => new()
    {
        FontSize = 11,
        Foreground = new SolidColorBrush(Color.FromRgb(107, 107, 107)),
        VerticalAlignment = VerticalAlignment.Center
    };

    /// <summary>Сторона обложки: только заполненные строки.</summary>
    private static double CoverSide(bool hasArtist, bool hasTitle)
    {
        double text = 0;
        if (hasArtist) text += 20;
        if (hasTitle) text += 20;
        if (hasArtist && hasTitle) text += 4;
        if (hasArtist || hasTitle) text += 8;
        // Adds the 48 px control row, its 8 px gap to the clocks and the 16 px clock row to the
        // text height.
        return text + 48 + 8 + 16;
    }

    private static TextBlock Line(string text, bool bold, bool gap = false) => new()
    {
        Text = text,
        FontSize = 14,
        FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
        Height = 20,
        TextTrimming = TextTrimming.CharacterEllipsis,
        Margin = new Thickness(0, gap ? 4 : 0, 0, 0)
    };

    private static UIElement CoverFace(string? url, double side)
    {
        string normalized = (url ?? "").Trim();
        // Only an http or https URL loads a remote cover; any other value, including empty, shows
        // the mp3 icon.
        if (normalized.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
            || normalized.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
            return new CachedRemoteImage
            {
                Width = side, Height = side, Stretch = Stretch.UniformToFill,
                DecodePixelWidth = 600, CornerRadius = new CornerRadius(8), SourceUrl = normalized
            };
        return new SvgIcon
        {
            Width = 56, Height = 56,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Source = "pack://application:,,,/Assets/icons/mp3.svg",
            IconBrush = new SolidColorBrush(Color.FromRgb(59, 59, 59))
        };
    }

    /// <summary>
    /// The ring's dash is progress times 45 with progress clamped to at least 0.04, so a small arc
    /// stays visible at the start. A faint full ellipse underneath serves as the track.
    /// </summary>
    private static UIElement PrepareRing(double progress) => new Grid
    {
        Width = 36, Height = 36,
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center,
        Children =
        {
            new Ellipse { Stroke = new SolidColorBrush(Color.FromArgb(34, 26, 26, 26)), StrokeThickness = 2.5 },
            new Ellipse
            {
                Stroke = new SolidColorBrush(Color.FromRgb(40, 89, 197)), StrokeThickness = 2.5,
                StrokeDashArray = [Math.Max(0.4, Math.Clamp(progress, 0.04, 1) * 45), 45],
                RenderTransform = new RotateTransform(-90),
                RenderTransformOrigin = new Point(0.5, 0.5)
            }
        }
    };
}
