/*
 * Shows an album of images one at a time in a WPF window built entirely in code, with optional
 * download and like buttons driven by the callbacks in MediaViewerActions. The constructor builds
 * the overlaid controls, wires the click and key handlers, then renders the starting item.
 * Navigation goes through ShowAt, which wraps the index. ShowCurrent and RefreshActions re-derive
 * the image, the counter and the button states from _index and the window's own liked set. Both
 * async actions use busy flags to drop repeated requests, and toasts hide themselves after a delay
 * unless a newer toast has replaced them.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Ralvadex.Messenger.App.Controls;

namespace Ralvadex.Messenger.App.Windows;

/// <summary>
/// Options and callbacks for the viewer; a null callback hides or disables the matching button.
/// </summary>
public sealed class MediaViewerActions
{
    /// <summary>
    /// Only read once, when the window copies it into its own set, so later changes on either side
    /// are not shared.
    /// </summary>
    public HashSet<long> LikedMediaIds { get; init; } = new();

    public bool CanToggleLike { get; init; }

    public bool ShowDownload { get; init; } = true;

    /// <summary>
    /// Receives the media id and whether it was liked before the click; the returned bool is taken
    /// as the new liked state.
    /// </summary>
    public Func<long, bool, Task<bool>>? ToggleLike { get; init; }

    /// <summary>
    /// A false result and a thrown exception both end in the same failure toast.
    /// </summary>
    public Func<MediaThumbVm, Task<bool>>? Download { get; init; }
}

public sealed class MediaViewerWindow : Window
{
    private static readonly Brush HeartLiked = new SolidColorBrush(Color.FromRgb(0xFF, 0x3B, 0x30));

    private readonly IReadOnlyList<MediaThumbVm> _album;
    private readonly MediaViewerActions? _actions;
    private readonly HashSet<long> _liked;
    private readonly CachedRemoteImage _img;
    private readonly TextBlock _counter;
    private readonly TextBlock _toast;
    private readonly Border _downloadBtn;
    private readonly Border _heartBtn;
    private readonly SvgIcon _downloadIcon;
    private readonly SvgIcon _heartIcon;
    private readonly ProgressBar _downloadBusy;

    /// <summary>
    /// Stays within 0..Count-1 whenever the album is non-empty.
    /// </summary>
    private int _index;
    private bool _busyDownload;
    private bool _busyLike;
    /// <summary>
    /// Incremented for each toast so that a delayed hide only affects the latest toast.
    /// </summary>
    private int _toastGen;

    public MediaViewerWindow(IReadOnlyList<MediaThumbVm> album, int startIndex, MediaViewerActions? actions = null)
    {
        _album = album;
        _actions = actions;
        _liked = new HashSet<long>(actions?.LikedMediaIds ?? Enumerable.Empty<long>());
        Title = "Фото";
        Width = 900;
        Height = 700;
        MinWidth = 400;
        MinHeight = 300;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = new SolidColorBrush(Color.FromRgb(18, 18, 18));
        UseLayoutRounding = true;
        SnapsToDevicePixels = true;

        // Clamped so a bad start still shows something: startIndex 7 with 5 items gives 4. An
        // empty album gives 0, which the Count == 0 guards never use.
        _index = Math.Clamp(startIndex, 0, Math.Max(0, album.Count - 1));
        _img = new CachedRemoteImage
        {
            Stretch = Stretch.Uniform,
            Background = Brushes.Transparent,
            Cursor = Cursors.Hand,
            DecodePixelWidth = 0
        };
        _counter = new TextBlock
        {
            Foreground = Brushes.White,
            FontSize = 13,
            Margin = new Thickness(12),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Top
        };
        _toast = new TextBlock
        {
            Foreground = Brushes.White,
            FontSize = 13,
            Margin = new Thickness(12, 12, 12, 64),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Bottom,
            Visibility = Visibility.Collapsed
        };

        _downloadIcon = new SvgIcon
        {
            Source = "pack://application:,,,/Assets/icons/download_circle.svg",
            Width = 24,
            Height = 24,
            IconBrush = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        _downloadBusy = new ProgressBar
        {
            Width = 22,
            Height = 22,
            IsIndeterminate = true,
            Visibility = Visibility.Collapsed,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        var downloadGlyph = new Grid { Width = 46, Height = 46 };
        downloadGlyph.Children.Add(_downloadIcon);
        downloadGlyph.Children.Add(_downloadBusy);
        _downloadBtn = new Border
        {
            Width = 46,
            Height = 46,
            Background = Brushes.Transparent,
            Cursor = Cursors.Hand,
            ToolTip = "Скачать фото",
            Child = downloadGlyph
        };
        // Marking the click handled stops handlers further up the route from reacting to it as
        // well.
        _downloadBtn.MouseLeftButtonUp += async (_, e) =>
        {
            e.Handled = true;
            await DownloadCurrentAsync();
        };

        _heartIcon = new SvgIcon
        {
            Source = "pack://application:,,,/Assets/icons/heart_outline.svg",
            Width = 24,
            Height = 24,
            IconBrush = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        _heartBtn = new Border
        {
            Width = 46,
            Height = 46,
            Background = Brushes.Transparent,
            Cursor = Cursors.Hand,
            ToolTip = "Лайкнуть фото",
            Child = _heartIcon
        };
        _heartBtn.MouseLeftButtonUp += async (_, e) =>
        {
            e.Handled = true;
            await ToggleLikeCurrentAsync();
        };

        // Despite its name, this panel is aligned to the bottom-right corner of the window.
        var topBar = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(8, 8, 10, 10)
        };
        topBar.Children.Add(_downloadBtn);
        topBar.Children.Add(_heartBtn);

        // All children share the single grid cell and later ones draw on top, so the counter,
        // toast and buttons overlay the image.
        var root = new Grid();
        root.Children.Add(_img);
        root.Children.Add(_counter);
        root.Children.Add(_toast);
        root.Children.Add(topBar);
        Content = root;

        // Runs only after every control exists, because RefreshActions touches the buttons and
        // icons.
        ShowCurrent();

        // Clicking the image advances to the next one, but a single-image or empty album closes
        // the window instead.
        _img.MouseLeftButtonUp += (_, e) =>
        {
            if (e.Handled)
                return;
            if (_album.Count <= 1)
            {
                Close();
                return;
            }

            ShowAt(_index + 1);
        };

        KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
            {
                Close();
                return;
            }

            // Space and Right go forward and Left goes back, both wrapping at the ends. Ctrl+S
            // starts a download without awaiting it; DownloadCurrentAsync catches its own
            // failures.
            if (e.Key is Key.Space or Key.Right)
                ShowAt(_index + 1);
            else if (e.Key == Key.Left)
                ShowAt(_index - 1);
            else if (e.Key == Key.S && (Keyboard.Modifiers & ModifierKeys.Control) != 0)
            {
                e.Handled = true;
                _ = DownloadCurrentAsync();
            }
        };
    }

    private void ShowAt(int i)
    {
        if (_album.Count == 0)
            return;
        // The double modulo keeps negative steps in range. With 5 items, i = -1 gives (-1 + 5) % 5
        // = 4, and i = 5 gives 0.
        _index = ((i % _album.Count) + _album.Count) % _album.Count;
        ShowCurrent();
    }

    private void ShowCurrent()
    {
        if (_album.Count == 0)
            return;
        var item = _album[_index];
        // Prefers the full-size URL and falls back to the thumbnail URL.
        _img.SourceUrl = item.FullUrl ?? item.Url;
        _counter.Text = _album.Count > 1 ? $"{_index + 1} / {_album.Count}" : "";
        _counter.Visibility = _album.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
        RefreshActions(item);
    }

    private void RefreshActions(MediaThumbVm item)
    {
        // Shown only when a Download callback exists and ShowDownload is not false, so null
        // actions hide it.
        var showDownload = _actions?.ShowDownload != false && _actions?.Download != null;
        _downloadBtn.Visibility = showDownload ? Visibility.Visible : Visibility.Collapsed;

        var state = PhotoLikeDisplayState(item.MediaId);
        if (state is null)
        {
            _heartBtn.Visibility = Visibility.Collapsed;
            return;
        }

        _heartBtn.Visibility = Visibility.Visible;
        bool liked = state.Value;
        // The heart can be visible but not clickable. This happens only for a liked photo when
        // toggling is unavailable, because PhotoLikeDisplayState returns false only when toggling
        // is possible.
        bool canToggle = _actions?.CanToggleLike == true && _actions.ToggleLike != null;
        _heartBtn.IsHitTestVisible = canToggle;
        _heartBtn.Cursor = canToggle ? Cursors.Hand : Cursors.Arrow;
        _heartBtn.ToolTip = liked ? (canToggle ? "Убрать лайк" : "Лайк на фото") : "Лайкнуть фото";
        _heartIcon.Source = liked ? "pack://application:,,,/Assets/icons/heart_fill.svg" : "pack://application:,,,/Assets/icons/heart_outline.svg";
        _heartIcon.IconBrush = liked ? HeartLiked : Brushes.White;
    }

    /// <summary>
    /// Returns null (hide the heart) for a missing or non-positive id. It returns true if the id is
    /// in the liked set, and false only when toggling is possible. An unliked photo without toggle
    /// support therefore shows no heart.
    /// </summary>
    private bool? PhotoLikeDisplayState(long? mediaId)
    {
        if (mediaId is null or <= 0)
            return null;
        if (_liked.Contains(mediaId.Value))
            return true;
        if (_actions?.CanToggleLike == true && _actions.ToggleLike != null)
            return false;
        return null;
    }

    private async Task DownloadCurrentAsync()
    {
        // The busy flag drops repeat clicks and Ctrl+S presses while a download is still running.
        if (_busyDownload || _actions?.Download is null || _album.Count == 0)
            return;

        _busyDownload = true;
        _downloadIcon.Visibility = Visibility.Collapsed;
        _downloadBusy.Visibility = Visibility.Visible;
        try
        {
            var item = _album[_index];
            // Resumes on the UI thread, which the toast and icon updates after the await require.
            var ok = await _actions.Download(item).ConfigureAwait(true);
            ShowToast(ok ? "Сохранено в галерею" : "Не удалось сохранить");
        }
        catch
        {
            ShowToast("Не удалось сохранить");
        }
        finally
        {
            _busyDownload = false;
            _downloadBusy.Visibility = Visibility.Collapsed;
            _downloadIcon.Visibility = Visibility.Visible;
        }
    }

    private async Task ToggleLikeCurrentAsync()
    {
        if (_busyLike || _actions?.CanToggleLike != true || _actions.ToggleLike is null)
            return;

        var item = _album[_index];
        if (item.MediaId is not { } mid || mid <= 0)
            return;

        // Flips the local state and redraws before the call, so the heart responds immediately.
        bool wasLiked = _liked.Contains(mid);
        if (wasLiked)
            _liked.Remove(mid);
        else
            _liked.Add(mid);
        RefreshActions(item);

        _busyLike = true;
        try
        {
            // Re-reads _album[_index] afterwards because the user may have navigated during the
            // await. In that case the current photo is refreshed, not necessarily the one that was
            // toggled.
            bool result = await _actions.ToggleLike(mid, wasLiked).ConfigureAwait(true);
            if (result)
                _liked.Add(mid);
            else
                _liked.Remove(mid);
            RefreshActions(_album[_index]);
        }
        catch
        {
            // On an exception, restores the state from before the click.
            if (wasLiked)
                _liked.Add(mid);
            else
                _liked.Remove(mid);
            RefreshActions(_album[_index]);
            ShowToast("Не удалось обновить лайк");
        }
        finally
        {
            _busyLike = false;
        }
    }

    private void ShowToast(string text)
    {
        _toast.Text = text;
        _toast.Visibility = Visibility.Visible;
        var gen = ++_toastGen;
        // Waits on the thread pool, then hides on the UI thread. For example, toast A (gen 1) is
        // followed at 1 s by toast B (gen 2). A's timer fires at 1.8 s, sees gen 2, and leaves B
        // visible; B hides at 2.8 s.
        _ = Task.Run(async () =>
        {
            await Task.Delay(1800).ConfigureAwait(false);
            await Dispatcher.InvokeAsync(() =>
            {
                if (gen == _toastGen)
                    _toast.Visibility = Visibility.Collapsed;
            });
        });
    }
}
