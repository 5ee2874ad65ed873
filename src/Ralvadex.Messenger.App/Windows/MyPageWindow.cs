/*
 * Shows the signed-in user's profile page: a title, profile fields, an avatar, the messenger
 * status and a collapsible photo album. The constructor builds every control and hands them to
 * MenuDialogShell. On Loaded it calls ReloadAsync, which fetches the profile and passes it to
 * ApplyProfile to fill the fields, the status and the album. The album list _photos and
 * _photosLimit are shared state, and RebuildAlbum redraws the tiles from them after each load,
 * upload or delete. The _busy flag makes upload and delete refuse to start while either one is
 * running.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Ralvadex.Messenger.Api;
using Ralvadex.Messenger.App.Controls;
using Ralvadex.Messenger.App.Services;
using Ralvadex.Messenger.Core.Models;

namespace Ralvadex.Messenger.App.Windows;

public sealed class MyPageWindow : Window
{
    private readonly BffClient _api;
    /// <summary>
    /// Optional callback run after this window closes when the status block or its edit icon is
    /// clicked; when it is null, the click only closes the window.
    /// </summary>
    private readonly Action? _openStatus;
    private readonly MenuDialogShell.Host _host;
    private readonly TextBlock _title;
    private readonly StackPanel _fieldsCol;
    private readonly CachedRemoteImage _avatar;
    private readonly Border _statusBlock;
    private readonly CachedRemoteImage _statusSmile;
    private readonly TextBlock _statusText;
    private readonly StackPanel _albumHost;
    private readonly UniformGrid _albumGrid;
    private readonly TextBlock _albumEmpty;
    private readonly TextBlock _albumCounter;
    private readonly Button _addPhotoBtn;
    /// <summary>
    /// Starts true, so the album body is visible at first; each click on the album header flips it
    /// and the chevron.
    /// </summary>
    private bool _albumExpanded = true;
    /// <summary>
    /// Set for the whole of an upload or delete; AddPhotosAsync and DeletePhotoAsync return at once
    /// while it is set, and RebuildAlbum keeps the add button disabled.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Default cap of 10, used until a profile supplies a positive PhotosLimit.
    /// </summary>
    private int _photosLimit = 10;
    /// <summary>
    /// Kept sorted by SortOrder, then Id; tile indexes and the viewer's start index both refer to
    /// this order.
    /// </summary>
    private List<ProfileAlbumPhotoDto> _photos = new();
    private ProfileDto? _profile;

    public MyPageWindow(BffClient api, Action? openStatus = null)
    {
        _api = api;
        _openStatus = openStatus;

        // The returned host supplies the status line and deferred content used by every status
        // message in this window.
        _host = MenuDialogShell.Attach(this, "Моя страница", "page.svg", false, "Закрыть", "Применить", 520);

        _title = new TextBlock
        {
            FontSize = 20, FontWeight = FontWeights.Medium,
            Foreground = MenuDialogShell.TextPrimary, TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 12),
        };

        _fieldsCol = new StackPanel();

        _avatar = new CachedRemoteImage
        {
            Width = 180,
            Height = 180,
            CornerRadius = new CornerRadius(90),
        };

        _statusBlock = new Border
        {
            Background = MenuDialogShell.Panel,
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(12),
            Margin = new Thickness(0, 16, 0, 0),
            Visibility = Visibility.Collapsed,
        };
        _statusSmile = new CachedRemoteImage
        {
            Width = 36,
            Height = 36,
            Background = Brushes.Transparent,
            Margin = new Thickness(0, 0, 8, 0),
        };
        _statusText = new TextBlock
        {
            FontSize = 14,
            TextWrapping = TextWrapping.Wrap,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = MenuDialogShell.TextPrimary,
        };

        _albumHost = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };
        _albumGrid = new UniformGrid { Columns = 2 };
        _albumEmpty = new TextBlock
        {
            Text = "Фото пока не добавлены",
            Foreground = MenuDialogShell.TextMuted,
            FontSize = 13,
            Margin = new Thickness(0, 0, 0, 8),
        };
        _albumCounter = new TextBlock
        {
            FontSize = 12,
            Foreground = MenuDialogShell.TextMuted,
            Margin = new Thickness(0, 4, 0, 0),
        };
        _addPhotoBtn = MenuDialogShell.GlassButton("Добавить фото", primary: true, width: 108);
        _addPhotoBtn.HorizontalAlignment = HorizontalAlignment.Left;
        _addPhotoBtn.Margin = new Thickness(0, 10, 0, 0);
        // Async void lambda: AddPhotosAsync catches failures from the upload calls and reports
        // them through the status line.
        _addPhotoBtn.Click += async (_, _) => await AddPhotosAsync();

        // These must run after _statusBlock, _albumHost and the album controls are created,
        // because they place those fields into new containers.
        BuildStatusBlock();
        BuildAlbumSection();

        var avatarCol = new StackPanel
        {
            Width = 180,
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        avatarCol.Children.Add(_avatar);

        // avatarCol is added first and docked right, so it takes the right edge; _fieldsCol is the
        // last child and fills the space that remains.
        var row = new DockPanel { Margin = new Thickness(0, 0, 0, 0) };
        DockPanel.SetDock(avatarCol, Dock.Right);
        avatarCol.Margin = new Thickness(24, 0, 0, 0);
        row.Children.Add(avatarCol);
        row.Children.Add(_fieldsCol);

        MenuDialogShell.AddBody(_host, _title, row, _statusBlock, _albumHost);

        Loaded += async (_, _) =>
        {
            // The disposable from DeferContent is held across the await and released when the
            // handler ends; ReloadAsync catches its own exceptions, so it is disposed on failure
            // too.
            using var deferred = _host.DeferContent();
            await ReloadAsync();
        };
    }

    private void BuildStatusBlock()
    {
        var smileAndText = new StackPanel { Orientation = Orientation.Horizontal };
        smileAndText.Children.Add(_statusSmile);
        smileAndText.Children.Add(_statusText);

        var edit = new Border
        {
            Width = 40,
            Height = 40,
            Cursor = System.Windows.Input.Cursors.Hand,
            ToolTip = "Изменить статус",
            Child = new TextBlock
            {
                Text = "✎",
                FontSize = 16,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = MenuDialogShell.TextMuted,
            },
        };
        // Closes this window before invoking the callback, so the status editor opens with this
        // page already gone.
        edit.MouseLeftButtonUp += (_, _) =>
        {
            Close();
            _openStatus?.Invoke();
        };

        var statusRow = new DockPanel();
        DockPanel.SetDock(edit, Dock.Right);
        statusRow.Children.Add(edit);
        statusRow.Children.Add(smileAndText);
        _statusBlock.Child = statusRow;
        _statusBlock.Cursor = System.Windows.Input.Cursors.Hand;
        // The edit icon sits inside _statusBlock, so its click bubbles up to here; this check
        // skips those clicks, otherwise Close and the callback would run a second time.
        _statusBlock.MouseLeftButtonUp += (_, e) =>
        {
            if (ReferenceEquals(e.OriginalSource, edit) || IsDescendant(edit, e.OriginalSource as DependencyObject))
                return;
            Close();
            _openStatus?.Invoke();
        };
    }

    private void BuildAlbumSection()
    {
        var header = new DockPanel
        {
            Cursor = System.Windows.Input.Cursors.Hand,
            Margin = new Thickness(0, 0, 0, 0),
        };
        var chevron = new TextBlock
        {
            Text = "▲",
            FontSize = 12,
            Foreground = MenuDialogShell.TextMuted,
            VerticalAlignment = VerticalAlignment.Center,
        };
        var title = new TextBlock
        {
            Text = "Фотоальбом",
            FontSize = 14,
            FontWeight = FontWeights.Medium,
            Foreground = MenuDialogShell.TextPrimary,
            VerticalAlignment = VerticalAlignment.Center,
        };
        DockPanel.SetDock(chevron, Dock.Right);
        header.Children.Add(chevron);
        header.Children.Add(title);

        var body = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
        body.Children.Add(_albumEmpty);
        body.Children.Add(_albumGrid);
        body.Children.Add(_albumCounter);
        body.Children.Add(_addPhotoBtn);

        var card = new Border
        {
            Background = MenuDialogShell.Panel,
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(12),
            Child = new StackPanel
            {
                Children = { header, body },
            },
        };

        header.MouseLeftButtonUp += (_, _) =>
        {
            _albumExpanded = !_albumExpanded;
            body.Visibility = _albumExpanded ? Visibility.Visible : Visibility.Collapsed;
            chevron.Text = _albumExpanded ? "▲" : "▼";
        };

        _albumHost.Children.Add(card);
    }

    /// <summary>
    /// A null profile shows an error and leaves the previously shown content in place; any
    /// exception's message is shown as an error instead.
    /// </summary>
    private async Task ReloadAsync()
    {
        try
        {
            _host.SetStatus("Загрузка…");
            var p = await _api.GetProfileAsync();
            if (p == null)
            {
                _host.SetStatus("Не удалось загрузить профиль", isError: true);
                return;
            }
            _profile = p;
            ApplyProfile(p);
            _host.SetStatus("");
        }
        catch (Exception ex) { _host.SetStatus(ex.Message, isError: true); }
    }

    private void ApplyProfile(ProfileDto p)
    {
        // The first name comes from the server's DisplayName and the surname from the local draft,
        // e.g. "Anna" and "Ivanova" give the title "Anna Ivanova".
        var first = (p.DisplayName ?? "").Trim();
        var last = ProfileLocalDrafts.Surname.Trim();
        _title.Text = PageTitle(first, last, p.DisplayName);

        // Cleared first because ApplyProfile can run again on later reloads, such as after a
        // failed upload.
        _fieldsCol.Children.Clear();
        // AddField skips empty values, so a missing field shows neither a label nor a value.
        AddField("UIN", p.Uin?.ToString());
        AddField("Дата рождения", FormatBirth(p.BirthDate));
        AddField("Контактный телефон", FormatContactPhone(p.ContactPhone));
        AddField("Email", p.Email);
        AddField("Город", p.City);
        AddField("Интересы", p.Interests);
        AddField("Пол", GenderLabel(p.Gender));

        _avatar.SourceUrl = MenuDialogShell.AbsoluteMediaUrl(p.AvatarUrl);

        var hasText = !string.IsNullOrWhiteSpace(p.MessengerStatusText);
        // The catalog's resolved URL is used when the catalog exists and returns non-null;
        // otherwise the raw smile value from the profile is used.
        var smileUrl = MenuDialogShell.AbsoluteMediaUrl(
            SmileCatalog.Instance?.ResolveUrl(p.MessengerStatusSmileUrl ?? "")
            ?? p.MessengerStatusSmileUrl);
        var hasSmile = !string.IsNullOrWhiteSpace(smileUrl);
        // Shown for every loaded profile, even without any status, so the placeholder text and
        // edit icon stay reachable.
        _statusBlock.Visibility = Visibility.Visible;
        _statusSmile.SourceUrl = smileUrl;
        _statusSmile.Visibility = hasSmile ? Visibility.Visible : Visibility.Collapsed;
        if (hasText)
        {
            _statusText.Text = p.MessengerStatusText!.Trim();
            _statusText.Foreground = MenuDialogShell.TextPrimary;
        }
        else if (hasSmile)
        {
            // A zero-width space gives the text block content that draws nothing, for the case
            // where only a smile is set.
            _statusText.Text = "\u200B";
            _statusText.Foreground = MenuDialogShell.TextPrimary;
        }
        else
        {
            _statusText.Text = "Статус не задан";
            _statusText.Foreground = MenuDialogShell.TextMuted;
        }

        // A null SortOrder counts as 0 and ties go by Id: SortOrder values 2, null and 0 put the
        // null and 0 photos first, ordered by Id, then the 2.
        _photos = (p.Photos ?? new()).OrderBy(x => x.SortOrder ?? 0).ThenBy(x => x.Id).ToList();
        // A null, zero or negative limit falls back to 10.
        _photosLimit = p.PhotosLimit is > 0 ? p.PhotosLimit.Value : 10;
        RebuildAlbum();
    }

    private void RebuildAlbum()
    {
        _albumGrid.Children.Clear();
        _albumEmpty.Visibility = _photos.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        _albumCounter.Text = $"{_photos.Count} / {_photosLimit}";
        // The counter reads e.g. "3 / 10"; the add button is disabled while busy or once the count
        // reaches the limit.
        _addPhotoBtn.IsEnabled = !_busy && _photos.Count < _photosLimit;

        for (var i = 0; i < _photos.Count; i++)
        {
            var photo = _photos[i];
            var tile = new Grid
            {
                Margin = new Thickness(0, 0, 8, 8),
                MinHeight = 140,
            };

            var thumb = new CachedRemoteImage
            {
                Stretch = Stretch.UniformToFill,
                CornerRadius = new CornerRadius(10),
                SourceUrl = MenuDialogShell.AbsoluteMediaUrl(photo.Url),
                Cursor = System.Windows.Input.Cursors.Hand,
            };
            // A for-loop variable is shared by all iterations, so each tile captures its own copy;
            // without it every click would see the final value of i.
            var index = i;
            thumb.MouseLeftButtonUp += (_, _) => OpenAlbumViewer(index);
            tile.Children.Add(thumb);

            var delBtn = new Border
            {
                Width = 28,
                Height = 28,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 4, 4, 0),
                Background = new SolidColorBrush(Color.FromArgb(170, 0, 0, 0)),
                CornerRadius = new CornerRadius(14),
                Cursor = System.Windows.Input.Cursors.Hand,
                ToolTip = "Удалить фото",
                Child = new TextBlock
                {
                    Text = "×",
                    Foreground = Brushes.White,
                    FontSize = 16,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                },
            };
            var captured = photo;
            delBtn.MouseLeftButtonUp += async (_, e) =>
            {
                // Marks the click handled so handlers higher up, which do not request handled
                // events, ignore this delete click.
                e.Handled = true;
                await DeletePhotoAsync(captured);
            };
            tile.Children.Add(delBtn);

            _albumGrid.Children.Add(tile);
        }
    }

    private void OpenAlbumViewer(int startIndex)
    {
        // Ids of zero or less become a null MediaId, and photos whose URL resolves to nothing are
        // left out of the viewer list.
        var items = _photos
            .Select(p => new MediaThumbVm
            {
                MediaId = p.Id <= 0 ? null : p.Id,
                Url = MenuDialogShell.AbsoluteMediaUrl(p.Url) ?? "",
                FullUrl = MenuDialogShell.AbsoluteMediaUrl(p.Url),
            })
            .Where(t => !string.IsNullOrWhiteSpace(t.Url))
            .ToList();
        if (items.Count == 0)
            return;

        // Liking is turned off for album photos; the download button saves through
        // SaveToGalleryAsync.
        var actions = new MediaViewerActions
        {
            ShowDownload = true,
            CanToggleLike = false,
            Download = SaveToGalleryAsync,
        };
        // Modal and owned by this window, so the page waits until the viewer closes.
        new MediaViewerWindow(items, startIndex, actions) { Owner = this }.ShowDialog();
    }

    private async Task<bool> SaveToGalleryAsync(MediaThumbVm item)
    {
        // A non-null result from the saver counts as success; FullUrl is preferred and Url is the
        // fallback.
        if (await ChatGallerySaver.SaveImageAsync(item.FullUrl ?? item.Url) != null)
        {
            _host.SetStatus("Сохранено в галерею");
            return true;
        }
        _host.SetStatus("Не удалось сохранить", isError: true);
        return false;
    }

    private async Task AddPhotosAsync()
    {
        if (_busy)
            return;
        // With a limit of 10 and 7 photos, remaining is 3; if five files are picked, Take keeps
        // only the first three.
        var remaining = _photosLimit - _photos.Count;
        if (remaining <= 0)
        {
            _host.SetStatus($"Достигнут лимит фотоальбома ({_photosLimit})", isError: true);
            return;
        }

        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "Изображения|*.png;*.jpg;*.jpeg;*.webp;*.bmp",
            Title = "Добавить фото в альбом",
            Multiselect = true,
        };
        if (dlg.ShowDialog(this) != true)
            return;

        var paths = dlg.FileNames.Take(remaining).ToList();
        if (paths.Count == 0)
            return;

        // The button shows progress and stays disabled until the finally block restores it.
        _busy = true;
        _addPhotoBtn.IsEnabled = false;
        _addPhotoBtn.Content = "Загрузка…";
        IReadOnlyList<ProfileAlbumPhotoDto>? album = null;
        try
        {
            // Uploads run one after another, and each call returns the whole album; only the last
            // response is kept, since it already includes the earlier uploads.
            foreach (var path in paths)
                album = await _api.UploadProfilePhotoAsync(path);
            // A null or empty album response falls back to a full reload from the server.
            if (album != null && album.Count > 0)
            {
                _photos = album.OrderBy(x => x.SortOrder ?? 0).ThenBy(x => x.Id).ToList();
                RebuildAlbum();
                _host.SetStatus("Фото добавлены");
            }
            else
            {
                await ReloadAsync();
            }
        }
        catch (Exception ex)
        {
            // When at least one upload succeeded before the failure, the reload shows those
            // photos; the error is set after it, because ReloadAsync clears the status when it
            // succeeds.
            if (album != null)
                await ReloadAsync();
            _host.SetStatus(ex.Message, isError: true);
        }
        finally
        {
            _busy = false;
            _addPhotoBtn.Content = "Добавить фото";
            // Recomputed from the counts, because RebuildAlbum ran while _busy was still true and
            // left the button disabled.
            _addPhotoBtn.IsEnabled = _photos.Count < _photosLimit;
        }
    }

    private async Task DeletePhotoAsync(ProfileAlbumPhotoDto photo)
    {
        // Refuses to start while an upload or another delete is running; nothing is sent unless
        // the user confirms with Yes.
        if (_busy)
            return;
        var result = MessageBox.Show(
            this,
            "Удалить это фото из альбома?",
            "Фотоальбом",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);
        if (result != MessageBoxResult.Yes)
            return;

        _busy = true;
        try
        {
            // The server answers with the album after the deletion, and it replaces the local list
            // wholesale.
            var album = await _api.DeleteProfilePhotoAsync(photo.Id);
            _photos = album.OrderBy(x => x.SortOrder ?? 0).ThenBy(x => x.Id).ToList();
            RebuildAlbum();
            _host.SetStatus("Фото удалено");
        }
        catch (Exception ex)
        {
            _host.SetStatus(ex.Message, isError: true);
        }
        finally
        {
            _busy = false;
            // RebuildAlbum ran with _busy still set, so the add button is enabled again here.
            _addPhotoBtn.IsEnabled = _photos.Count < _photosLimit;
        }
    }

    private void AddField(string label, string? value)
    {
        // Whitespace-only values count as empty, and their label is skipped too.
        var v = value?.Trim() ?? "";
        if (v.Length == 0)
            return;
        _fieldsCol.Children.Add(new TextBlock
        {
            Text = label,
            FontSize = 12,
            Foreground = MenuDialogShell.TextMuted,
            Margin = new Thickness(0, 0, 0, 2),
        });
        _fieldsCol.Children.Add(new TextBlock
        {
            Text = v,
            FontSize = 15,
            Foreground = MenuDialogShell.TextPrimary,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 10),
        });
    }

    /// <summary>
    /// Order of preference: first and last name together, then either one alone, then the trimmed
    /// display name, and finally the window's own title text.
    /// </summary>
    private static string PageTitle(string first, string last, string? displayName)
    {
        if (first.Length > 0 && last.Length > 0)
            return $"{first} {last}";
        if (first.Length > 0)
            return first;
        if (last.Length > 0)
            return last;
        var single = displayName?.Trim() ?? "";
        return single.Length > 0 ? single : "Моя страница";
    }

    /// <summary>
    /// Only the exact "yyyy-MM-dd" shape is reformatted, e.g. "1990-04-07" becomes "07.04.1990";
    /// any other shape, or an impossible date such as month 13 that makes DateTime throw, is
    /// returned unchanged.
    /// </summary>
    private static string? FormatBirth(string? iso)
    {
        if (string.IsNullOrWhiteSpace(iso) || iso.Length != 10 || iso[4] != '-' || iso[7] != '-')
            return iso;
        try
        {
            var y = int.Parse(iso[..4], System.Globalization.CultureInfo.InvariantCulture);
            var m = int.Parse(iso[5..7], System.Globalization.CultureInfo.InvariantCulture);
            var d = int.Parse(iso[8..10], System.Globalization.CultureInfo.InvariantCulture);
            var date = new DateTime(y, m, d);
            return date.ToString("dd.MM.yyyy", System.Globalization.CultureInfo.GetCultureInfo("ru-RU"));
        }
        catch
        {
            return iso;
        }
    }

    /// <summary>
    /// Keeps only the digits and strips a leading 7 or 8 from an 11-digit number: "8 (912)
    /// 345-67-89" gives "89123456789", then "9123456789", then "+7 9123456789". Any other digit
    /// count returns the trimmed input unchanged.
    /// </summary>
    private static string? FormatContactPhone(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return null;
        var digits = new string(raw.Where(char.IsDigit).ToArray());
        if (digits.StartsWith('7') && digits.Length == 11)
            digits = digits[1..];
        if (digits.StartsWith('8') && digits.Length == 11)
            digits = digits[1..];
        if (digits.Length == 10)
            return "+7 " + digits;
        return raw.Trim();
    }

    /// <summary>
    /// Matching ignores case and surrounding spaces; any other value gives null, so AddField hides
    /// the gender row.
    /// </summary>
    private static string? GenderLabel(string? raw) =>
        raw?.Trim().ToLowerInvariant() switch
        {
            "male" => "Мужской",
            "female" => "Женский",
            _ => null,
        };

    /// <summary>
    /// Walks up the visual parents from node and returns true if it meets root; a null node, such
    /// as a click source that is not a DependencyObject, gives false.
    /// </summary>
    private static bool IsDescendant(DependencyObject root, DependencyObject? node)
    {
        for (; node != null; node = VisualTreeHelper.GetParent(node))
        {
            if (ReferenceEquals(node, root))
                return true;
        }
        return false;
    }
}
