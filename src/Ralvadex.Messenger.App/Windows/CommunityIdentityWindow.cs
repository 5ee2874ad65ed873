/*
 * Dialog in which the current user sets a display name and avatar used only in one group or
 * channel. The constructor builds the layout and hooks Save to SaveAsync, and LoadAsync runs on
 * Loaded: it reads the profile and this chat's participant entry, picks the starting avatar mode
 * and loads the avatar history. _mode, _historyFilename and _newPhotoPath together record the
 * chosen avatar source. History chip clicks and PickPhoto change that state, then call
 * RenderHistory and RefreshPreview to redraw the selection borders and the preview. SaveAsync
 * sends either a reset to the profile defaults or the name plus at most one avatar source, then
 * sets Saved and closes the window.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Ralvadex.Messenger.Api;
using Ralvadex.Messenger.App.Controls;
using Ralvadex.Messenger.Core.Models;

namespace Ralvadex.Messenger.App.Windows;

/// <summary>«Мой профиль в группе/канале» — отдельный аватар и имя только для этого чата.</summary>
internal sealed class CommunityIdentityWindow : Window
{
    private readonly BffClient _api;
    private readonly SessionStore _session;
    private readonly ChatDto _chat;
    private readonly long _myUserId;
    private readonly MenuDialogShell.Host _host;

    private readonly CachedRemoteImage _preview;
    private readonly TextBlock _letter;
    private readonly StackPanel _historyRow;
    private readonly TextBox _name;

    private string _meName = "";
    private string? _meAvatarUrl;
    /// <summary>
    /// The avatar this user already has in this chat, falling back to the profile avatar when the
    /// participant entry has none.
    /// </summary>
    private string? _existingCustomAvatarUrl;
    private AvatarMode _mode = AvatarMode.Profile;
    /// <summary>
    /// Set only by a history chip click, and cleared when the profile chip is chosen or a file is
    /// picked.
    /// </summary>
    private string? _historyFilename;
    private string? _newPhotoPath;
    private List<AvatarHistoryItemDto> _history = new();

    /// <summary>
    /// Becomes true only after the server update returns without throwing, so the caller can check
    /// it once the dialog closes.
    /// </summary>
    public bool Saved { get; private set; }

    public CommunityIdentityWindow(BffClient api, SessionStore session, ChatDto chat, long myUserId)
    {
        _api = api;
        _session = session;
        _chat = chat;
        _myUserId = myUserId;
        // IsChannel is nullable, and null is treated as a group.
        var isChannel = chat.IsChannel == true;
        _host = MenuDialogShell.Attach(this,
            isChannel ? "Мой профиль в канале" : "Мой профиль в группе",
            isChannel ? "Megaphone.svg" : "AddGroup.svg",
            showSave: true, cancelLabel: "Отмена", saveLabel: "Сохранить", width: 440);
        _host.OnSaveAsync = SaveAsync;

        // Текущий предпросмотр (новый файл либо URL из истории/профиля), скрыт, когда показывать нечего.
        _preview = new CachedRemoteImage { Width = 92, Height = 92, CornerRadius = new CornerRadius(46), };
        // This letter sits in a Border beneath _preview and shows through only when the preview is
        // collapsed.
        _letter = new TextBlock { FontSize = 28, FontWeight = FontWeights.Medium, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Foreground = MenuDialogShell.TextMuted };

        _historyRow = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        _name = MenuDialogShell.FieldBox();
        // Editing the name changes only the fallback letter; the image stays the same.
        _name.TextChanged += (_, _) => RefreshPreview();

        var previewBox = new Grid { Width = 92, Height = 92, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 4, 0, 8) };
        previewBox.Children.Add(new Border { Background = MenuDialogShell.Panel, CornerRadius = new CornerRadius(46), Child = _letter });
        // The image is added after the border, so it covers the letter whenever it is visible.
        previewBox.Children.Add(_preview);
        var editButton = new Button
        {
            Content = "✎", Width = 28, Height = 28, FontSize = 14, Padding = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom,
            Cursor = Cursors.Hand, ToolTip = "Выбрать фото",
        };
        editButton.Click += (_, _) => PickPhoto();
        previewBox.Children.Add(editButton);

        var historyScroll = new ScrollViewer
        {
            Content = _historyRow,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Margin = new Thickness(0, 0, 0, 8),
        };

        var label = string.IsNullOrWhiteSpace(chat.GroupName) ? (isChannel ? "Канал" : "Группа") : chat.GroupName.Trim();
        MenuDialogShell.AddBody(_host,
            MenuDialogShell.Hint(isChannel
                ? "Вы можете установить другой аватар и имя для этого канала. Они будут использоваться только здесь (например, в комментариях)."
                : "Вы можете установить другой аватар и имя для этой группы. Они будут использоваться только в этой группе."),
            new TextBlock { Text = label, FontSize = 13, Foreground = MenuDialogShell.TextMuted, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 8) },
            previewBox,
            MenuDialogShell.FieldLabel("Из истории профиля", 0),
            historyScroll,
            MenuDialogShell.FieldLabel("Имя", 8),
            _name);

        // Loading waits for Loaded, and LoadAsync catches its own errors, so the async lambda does
        // not throw into the dispatcher.
        Loaded += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        try
        {
            var me = await _api.GetMeAsync();
            // The fetched profile name wins over the session's cached name; if both are blank, a
            // fixed placeholder name is used.
            _meName = (me?.DisplayName ?? _session.State.DisplayName ?? "").Trim();
            if (string.IsNullOrWhiteSpace(_meName)) _meName = "Пользователь";
            _meAvatarUrl = me?.AvatarUrl ?? _session.State.AvatarUrl;

            // A null Participants list or a missing entry for this user gives null, so the name
            // falls back to the profile name.
            var current = _chat.Participants?.FirstOrDefault(p => p.UserId == _myUserId);
            var name = current?.DisplayName?.Trim();
            if (string.IsNullOrWhiteSpace(name)) name = _meName;
            _name.Text = name;
            _existingCustomAvatarUrl = current?.AvatarUrl ?? _meAvatarUrl;

            var nameIsDefault = string.Equals(name.Trim(), _meName, StringComparison.Ordinal);
            var avatarIsDefault = string.Equals(_existingCustomAvatarUrl ?? "", _meAvatarUrl ?? "", StringComparison.Ordinal);
            // Profile mode is chosen only when both the name and the avatar match the profile. For
            // example, participant name "Ann" against profile name "Anna" gives ExistingCustom,
            // which has no chip, so no chip starts selected.
            _mode = nameIsDefault && avatarIsDefault ? AvatarMode.Profile : AvatarMode.ExistingCustom;

            // A failed history request does not stop loading; only the profile chip is then
            // offered.
            try
            {
                var history = await _api.GetProfileAvatarHistoryAsync();
                _history = history.ToList();
            }
            catch
            {
                _history = [];
            }
            RenderHistory();
            RefreshPreview();
        }
        catch (Exception ex)
        {
            // If GetMeAsync fails, the fields stay empty and only the error message is shown.
            _host.SetStatus(ex.Message, isError: true);
        }
    }

    private void RenderHistory()
    {
        // The row is rebuilt from scratch each time, so every chip's border is recomputed from the
        // current _mode.
        _historyRow.Children.Clear();
        AddHistoryChip(_meAvatarUrl, null, AvatarMode.Profile, "Профиль Dranelor");
        foreach (var item in _history.Where(h => !string.IsNullOrWhiteSpace(h.AvatarUrl)))
            AddHistoryChip(item.AvatarUrl, item.Filename, AvatarMode.History, item.Filename);
    }

    private void AddHistoryChip(string? url, string? filename, AvatarMode mode, string? tip)
    {
        // The profile chip is highlighted in Profile mode. A history chip is highlighted in
        // History mode only when its filename matches _historyFilename.
        var selected = mode == AvatarMode.Profile
            ? _mode == AvatarMode.Profile
            : _mode == AvatarMode.History && _historyFilename == filename;
        var chip = new CachedRemoteImage
        {
            Width = 48, Height = 48, CornerRadius = new CornerRadius(24), Margin = new Thickness(0, 0, 8, 0),
            SourceUrl = MenuDialogShell.AbsoluteMediaUrl(url), Cursor = Cursors.Hand, ToolTip = tip,
            BorderThickness = new Thickness(selected ? 2 : 1),
            BorderBrush = selected ? MenuDialogShell.TextPrimary : MenuDialogShell.Stroke,
        };
        chip.MouseLeftButtonUp += (_, _) =>
        {
            _mode = mode;
            _historyFilename = filename;
            // Choosing a chip drops any picked file, so SaveAsync never sends a file path together
            // with a history filename.
            _newPhotoPath = null;
            RenderHistory();
            RefreshPreview();
        };
        _historyRow.Children.Add(chip);
    }

    private void PickPhoto()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Выберите фото",
            Filter = "Изображения|*.png;*.jpg;*.jpeg;*.webp|Все файлы|*.*",
        };
        // Cancelling the file dialog leaves the current selection as it was.
        if (dialog.ShowDialog(this) != true) return;
        _newPhotoPath = dialog.FileName;
        _mode = AvatarMode.NewPhoto;
        _historyFilename = null;
        RenderHistory();
        RefreshPreview();
    }

    private void RefreshPreview()
    {
        // Picks the preview source for each mode. In History mode, a filename that is no longer in
        // the list gives null, which hides the preview.
        string? url = _mode == AvatarMode.NewPhoto
            ? _newPhotoPath
            : _mode == AvatarMode.ExistingCustom ? _existingCustomAvatarUrl
            : _mode == AvatarMode.History ? _history.FirstOrDefault(h => h.Filename == _historyFilename)?.AvatarUrl
            : _meAvatarUrl;

        // Локальный путь с буквой диска передаётся как есть, остальное — как абсолютный URL медиа.
        var source = string.IsNullOrWhiteSpace(url)
            ? null
            : url.Length >= 2 && url[1] == ':' ? url : MenuDialogShell.AbsoluteMediaUrl(url);
        _preview.SourceUrl = source;
        // Collapsing the image lets the initial letter behind it show.
        _preview.Visibility = string.IsNullOrWhiteSpace(source) ? Visibility.Collapsed : Visibility.Visible;

        var ch = string.IsNullOrWhiteSpace(_name.Text) ? "?" : _name.Text.Trim();
        // A whitespace-only name already becomes "?", so the trimmed text is never empty and [..1]
        // cannot fail; for example, "  anna" shows "A".
        _letter.Text = ch[..1].ToUpperInvariant();
    }

    private async Task SaveAsync()
    {
        var name = _name.Text.Trim();
        // This counts as a reset only when the mode is also Profile; a name equal to the profile
        // name with a history avatar still sends both.
        var nameIsDefault = _mode == AvatarMode.Profile && string.Equals(name, _meName, StringComparison.Ordinal);
        _host.SetStatus("Сохранение…", isError: false);
        // On a reset, the name, filename and path all go as null. Otherwise only the avatar source
        // that matches _mode is sent, and ExistingCustom sends the name alone.
        await _api.UpdateMyCommunityIdentityAsync(
            _chat.Id,
            _myUserId,
            nameIsDefault,
            nameIsDefault ? null : name,
            nameIsDefault || _mode != AvatarMode.History ? null : _historyFilename,
            nameIsDefault || _mode != AvatarMode.NewPhoto ? null : _newPhotoPath);
        // If the update throws, these lines never run, so Saved stays false and the window stays
        // open.
        Saved = true;
        Close();
    }

    /// <summary>
    /// ExistingCustom means keeping the avatar already stored for this chat, so nothing about the
    /// avatar is sent on save.
    /// </summary>
    private enum AvatarMode { Profile, ExistingCustom, History, NewPhoto }
}
