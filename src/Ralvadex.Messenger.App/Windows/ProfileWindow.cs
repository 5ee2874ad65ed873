/*
 * Shows the signed-in user's profile in a dialog shell and saves edits back through the API
 * client. On load, ReloadAsync fetches the profile and fills every field through ApplyProfile,
 * then rebuilds the strip of past avatars. Avatar upload, the history dialog's apply and delete,
 * and Save all share the _busy flag, so only one of these requests runs at a time. Each avatar
 * change ends by calling ReloadAsync, so the view is always redrawn from server data rather than
 * patched locally. Phone input is reduced to ten digits after +7, and the e-mail badge compares
 * typed text against the last loaded address and its verified flag.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Ralvadex.Messenger.Api;
using Ralvadex.Messenger.App.Controls;
using Ralvadex.Messenger.Core.Models;
using Microsoft.Extensions.DependencyInjection;
using QRCoder;
using DropShadowEffect = System.Windows.Media.Effects.DropShadowEffect;
using Path = System.IO.Path;
using TextBox = System.Windows.Controls.TextBox;

namespace Ralvadex.Messenger.App.Windows;

/// <summary>
/// Modal profile editor that builds its controls in code and places them inside the body of a
/// MenuDialogShell.
/// </summary>
public sealed class ProfileWindow : Window
{
    private readonly BffClient _api;
    /// <summary>
    /// Optional callback run after this window closes, when the user clicks the link in the
    /// security hint.
    /// </summary>
    private readonly Action? _openSecurity;
    private readonly MenuDialogShell.Host _host;
    private readonly CachedRemoteImage _avatar;
    private readonly StackPanel _historyRow;
    private readonly TextBlock _previewName;
    private readonly TextBlock _uinText;
    private readonly TextBlock _phoneText;
    private readonly TextBlock _phoneHint;
    private readonly TextBlock _emailBadge;
    private readonly TextBlock _validation;
    private readonly TextBox _name;
    private readonly TextBox _surname;
    private readonly TextBox _contactPhone;
    private readonly TextBox _email;
    private readonly TextBox _city;
    private readonly TextBox _interests;
    private readonly TextBlock _birthDisplay;
    /// <summary>
    /// Relative avatar path as returned by the server. It is kept apart from the absolute URL given
    /// to the image control.
    /// </summary>
    private string? _avatarUrl;
    /// <summary>
    /// Trimmed e-mail from the last loaded profile. RefreshEmailBadge and SaveAsync compare the
    /// typed address against it, ignoring case.
    /// </summary>
    private string? _savedEmail;
    private bool _emailVerified;
    /// <summary>
    /// Birth date in yyyy-MM-dd form, or empty when none is known.
    /// </summary>
    private string _birthIso = "";
    /// <summary>
    /// True when a birth date came from the server or the user picked one. SaveAsync sends an empty
    /// birth_date when this is false.
    /// </summary>
    private bool _birthUserSelected;
    private long? _uin;
    private List<AvatarHistoryItemDto> _history = new();
    /// <summary>
    /// Set while an avatar or save request is in flight. Every handler that starts one returns
    /// early while it is set.
    /// </summary>
    private bool _busy;

    public ProfileWindow(BffClient api, Action? openSecurity = null)
    {
        _api = api;
        _openSecurity = openSecurity;
        // The shell supplies the title, the Cancel and Save buttons, and the status line that
        // SetStatus writes to.
        _host = MenuDialogShell.Attach(this, "Мой профиль", "CRMServices.svg", showSave: true, cancelLabel: "Отмена", saveLabel: "Сохранить", width: 480);
        _avatar = new CachedRemoteImage { Width = 92, Height = 92, CornerRadius = new CornerRadius(46) };
        _historyRow = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        _previewName = new TextBlock { FontSize = 18, FontWeight = FontWeights.Medium, TextWrapping = TextWrapping.Wrap, Foreground = MenuDialogShell.TextPrimary };
        _uinText = new TextBlock { FontSize = 13, Foreground = MenuDialogShell.TextPrimary };
        _phoneText = new TextBlock { FontSize = 13, FontWeight = FontWeights.Medium, Foreground = MenuDialogShell.TextPrimary, TextTrimming = TextTrimming.CharacterEllipsis };
        _phoneHint = new TextBlock { FontSize = 11.5, Foreground = MenuDialogShell.TextMuted, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0), Text = "Ваш номер телефона не отображается другим пользователям и по нему нельзя найти вас в Dranelor." };
        _emailBadge = new TextBlock { FontSize = 11.5, Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        _validation = new TextBlock { FontSize = 12, Foreground = Brushes.IndianRed, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
        _name = MenuDialogShell.FieldBox();
        _surname = MenuDialogShell.FieldBox();
        _contactPhone = MenuDialogShell.FieldBox();
        _email = MenuDialogShell.FieldBox();
        _city = MenuDialogShell.FieldBox();
        _interests = MenuDialogShell.FieldBox(multiline: true);
        _birthDisplay = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Foreground = MenuDialogShell.TextPrimary };

        // Keeps the name in the header in step with the name field and falls back to the
        // placeholder name when the field is blank.
        _name.TextChanged += (_, _) => _previewName.Text = string.IsNullOrWhiteSpace(_name.Text) ? "Пользователь" : _name.Text.Trim();
        _email.TextChanged += (_, _) => RefreshEmailBadge();
        // Rejects any typed text that is not made only of digits, so letters and symbols never
        // reach the phone field.
        _contactPhone.PreviewTextInput += (_, e) => e.Handled = !e.Text.All(char.IsDigit);
        // A paste is cancelled unless it is plain text made only of digits. Any other clipboard
        // format is cancelled as well.
        DataObject.AddPastingHandler(_contactPhone, (_, e) =>
        {
            if (e.DataObject.GetDataPresent(DataFormats.Text))
            {
                var text = (string)e.DataObject.GetData(DataFormats.Text)!;
                if (!text.All(char.IsDigit))
                    e.CancelCommand();
            }
            else
                e.CancelCommand();
        });
        // Rewrites the text to its normalized digits, for example a loaded "+7 912..." becomes
        // "912...". The caret is clamped to the new length. Writing Text raises this handler
        // again, but the text then already equals the digits, so it stops there.
        _contactPhone.TextChanged += (_, _) =>
        {
            var digits = NormalizeRuPhone(_contactPhone.Text);
            if (_contactPhone.Text != digits)
            {
                var caret = _contactPhone.CaretIndex;
                _contactPhone.Text = digits;
                _contactPhone.CaretIndex = Math.Min(caret, digits.Length);
            }
            Validate();
        };

        // Registers SaveAsync as the shell's save handler. BuildBody runs after all field controls
        // are created, because it places them into the layout.
        _host.OnSaveAsync = SaveAsync;
        BuildBody();
        // The profile is fetched only once the window is loaded. The scope returned by
        // DeferContent is held until ReloadAsync finishes and is then disposed.
        Loaded += async (_, _) =>
        {
            using var _ = _host.DeferContent();
            await ReloadAsync();
        };
    }

    private void BuildBody()
    {
        // The avatar and an edit badge are overlaid in one 92-pixel cell. The badge sits in the
        // bottom-right corner and starts the upload flow.
        var avatarLayer = new Grid { Width = 92, Height = 92 };
        avatarLayer.Children.Add(_avatar);
        var cameraBadge = new System.Windows.Controls.Border
        {
            Width = 28, Height = 28, CornerRadius = new CornerRadius(14),
            Background = MenuDialogShell.Accent, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom, Cursor = Cursors.Hand,
            Child = new TextBlock { Text = "✎", FontSize = 12, Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
        };
        cameraBadge.MouseLeftButtonUp += async (_, _) => await PickAndUploadAvatarAsync();
        avatarLayer.Children.Add(cameraBadge);

        // The avatar and the history thumbnails share one row. The row scrolls sideways when many
        // past avatars exist.
        var historyScroll = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Margin = new Thickness(0, 0, 0, 10)
        };
        var avatarRow = new StackPanel { Orientation = Orientation.Horizontal };
        avatarRow.Children.Add(avatarLayer);
        avatarRow.Children.Add(new System.Windows.Controls.Border { Width = 10 });
        avatarRow.Children.Add(_historyRow);
        historyScroll.Content = avatarRow;

        var mid = new StackPanel();
        mid.Children.Add(_previewName);
        mid.Children.Add(new System.Windows.Controls.Border { Height = 8 });
        var uinRow = new StackPanel { Orientation = Orientation.Horizontal };
        uinRow.Children.Add(new TextBlock { Text = "UIN", FontWeight = FontWeights.Medium, Margin = new Thickness(0, 0, 4, 0) });
        uinRow.Children.Add(_uinText);
        mid.Children.Add(uinRow);
        mid.Children.Add(new System.Windows.Controls.Border { Height = 8 });
        var phoneRow = new DockPanel();
        var phoneIcon = new SvgIcon
        {
            Source = MenuDialogShell.IconPack("PhoneLock.svg"),
            Width = 20, Height = 20,
            Margin = new Thickness(0, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        DockPanel.SetDock(phoneIcon, Dock.Left);
        phoneRow.Children.Add(phoneIcon);
        phoneRow.Children.Add(_phoneText);
        mid.Children.Add(phoneRow);
        mid.Children.Add(_phoneHint);

        // The QR card opens the business-card dialog, but only once a UIN has been loaded.
        var qrIcon = new SvgIcon
        {
            Source = MenuDialogShell.IconPack("QrCode.svg"),
            Width = 56,
            Height = 56,
            HorizontalAlignment = HorizontalAlignment.Center,
            IconBrush = MenuDialogShell.TextMuted
        };
        var qrCaption = new TextBlock
        {
            Text = "QR-визитка",
            FontSize = 11,
            FontWeight = FontWeights.Medium,
            Foreground = MenuDialogShell.TextMuted,
            HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center,
            Margin = new Thickness(0, 6, 0, 0),
            TextWrapping = TextWrapping.Wrap
        };
        var qrContent = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        qrContent.Children.Add(qrIcon);
        qrContent.Children.Add(qrCaption);
        var qrCard = new System.Windows.Controls.Border
        {
            MinWidth = 88,
            MaxWidth = 120,
            MinHeight = 96,
            Padding = new Thickness(10, 8, 10, 8),
            CornerRadius = new CornerRadius(14),
            Background = MenuDialogShell.Panel,
            BorderBrush = MenuDialogShell.Stroke,
            BorderThickness = new Thickness(1),
            Cursor = Cursors.Hand,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(10, 0, 0, 0),
            ToolTip = "QR-визитка",
            Child = qrContent
        };
        qrCard.Effect = new DropShadowEffect { BlurRadius = 10, ShadowDepth = 2, Opacity = 0.14, Color = Colors.Black };
        qrCard.MouseLeftButtonUp += (_, _) =>
        {
            if (_uin is null) _host.SetStatus("UIN недоступен", true);
            else ShowQrDialog();
        };

        var idRow = new DockPanel { Margin = new Thickness(0, 0, 0, 12) };
        DockPanel.SetDock(qrCard, Dock.Right);
        idRow.Children.Add(qrCard);
        idRow.Children.Add(mid);

        // Clicking the date box toggles the hidden DatePicker. When the picker becomes visible,
        // its calendar opens at once.
        var birthBox = new System.Windows.Controls.Border { BorderBrush = MenuDialogShell.Stroke, BorderThickness = new Thickness(1), Background = Brushes.White, Padding = new Thickness(10, 8, 10, 8), Cursor = Cursors.Hand, Child = _birthDisplay };
        var picker = new DatePicker { SelectedDateFormat = DatePickerFormat.Short, Visibility = Visibility.Collapsed, Margin = new Thickness(0, 4, 0, 0) };
        birthBox.MouseLeftButtonUp += (_, _) =>
        {
            picker.Visibility = picker.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
            if (picker.Visibility == Visibility.Visible) picker.IsDropDownOpen = true;
        };
        picker.SelectedDateChanged += (_, _) =>
        {
            // Only a non-null selection is stored; clearing the picker changes nothing. For
            // example, 17 May 1990 is stored as 1990-05-17 and shown as 17.05.1990, and the picker
            // collapses again.
            if (picker.SelectedDate is { } d)
            {
                _birthIso = d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                _birthUserSelected = true;
                _birthDisplay.Text = d.ToString("dd.MM.yyyy", CultureInfo.GetCultureInfo("ru-RU"));
                picker.Visibility = Visibility.Collapsed;
            }
        };

        // The +7 country code is a fixed label outside the text box. The field itself holds only
        // the remaining ten digits, which MaxLength also caps for typing.
        var phonePrefix = new TextBlock
        {
            Text = "+7",
            FontWeight = FontWeights.Medium,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(10, 0, 6, 0),
            Foreground = MenuDialogShell.TextPrimary
        };
        var phoneBoxBorder = new System.Windows.Controls.Border
        {
            BorderBrush = MenuDialogShell.Stroke,
            BorderThickness = new Thickness(1),
            Background = Brushes.White
        };
        _contactPhone.BorderThickness = new Thickness(0);
        _contactPhone.Padding = new Thickness(0, 8, 10, 8);
        _contactPhone.MaxLength = 10;
        var phoneDock = new DockPanel();
        DockPanel.SetDock(phonePrefix, Dock.Left);
        phoneDock.Children.Add(phonePrefix);
        phoneDock.Children.Add(_contactPhone);
        phoneBoxBorder.Child = phoneDock;

        var emailLabelRow = new DockPanel();
        emailLabelRow.Children.Add(new TextBlock { Text = "E-Mail", FontSize = 12, Foreground = MenuDialogShell.TextMuted, VerticalAlignment = VerticalAlignment.Center });
        DockPanel.SetDock(_emailBadge, Dock.Right);
        emailLabelRow.Children.Add(_emailBadge);

        var securityHint = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            FontSize = 12,
            Margin = new Thickness(0, 6, 0, 8)
        };
        securityHint.Inlines.Add(new Run("Для большей безопасности укажите ваш адрес электронной почты и ") { Foreground = MenuDialogShell.TextMuted });
        var settingsLink = new Hyperlink(new Run("настройте")) { Foreground = MenuDialogShell.Accent, TextDecorations = TextDecorations.Underline };
        // Closes the profile first and then runs the security callback, if one was given. Unsaved
        // edits in this window are not saved here.
        settingsLink.Click += (_, _) =>
        {
            Close();
            _openSecurity?.Invoke();
        };
        securityHint.Inlines.Add(settingsLink);
        securityHint.Inlines.Add(new Run(" отображение контактного номера и почты") { Foreground = MenuDialogShell.TextMuted });

        // Adds the controls in display order. The hidden DatePicker sits directly under the date
        // box, and the validation text sits under the e-mail field.
        MenuDialogShell.AddBody(_host,
            historyScroll,
            idRow,
            MenuDialogShell.FieldLabel("Имя"), _name,
            MenuDialogShell.FieldLabel("Фамилия", 8), _surname,
            MenuDialogShell.FieldLabel("Дата рождения", 8), birthBox, picker,
            MenuDialogShell.FieldLabel("Контактный телефон", 8), phoneBoxBorder,
            emailLabelRow,
            _email,
            _validation,
            securityHint,
            MenuDialogShell.FieldLabel("Город"), _city,
            MenuDialogShell.FieldLabel("Интересы", 8), _interests);
    }

    /// <summary>
    /// Shared refresh for initial load and after avatar changes. A null profile leaves the fields
    /// untouched and skips the history. Any exception is shown in the shell status.
    /// </summary>
    private async Task ReloadAsync()
    {
        try
        {
            var profile = await _api.GetProfileAsync();
            if (profile is null) return;
            ApplyProfile(profile);
            // The new avatar URL is passed on so the history strip can leave out the avatar
            // currently in use.
            await ReloadHistoryAsync(profile.AvatarUrl);
        }
        catch (Exception ex) { _host.SetStatus(ex.Message, true); }
    }

    /// <summary>
    /// Copies a profile into the fields and state. Surname comes from the local draft store, not
    /// the DTO. Blank values become empty text or dashes. The badge and validation are refreshed at
    /// the end, since setting the text fields has changed them.
    /// </summary>
    private void ApplyProfile(ProfileDto p)
    {
        _uin = p.Uin;
        _avatarUrl = p.AvatarUrl;
        _avatar.SourceUrl = MenuDialogShell.AbsoluteMediaUrl(p.AvatarUrl);
        _previewName.Text = string.IsNullOrWhiteSpace(p.DisplayName) ? "Пользователь" : p.DisplayName;
        // A UIN of 12345 is shown as ": 12345" after the fixed "UIN" label, and a missing UIN is
        // shown as ": —".
        _uinText.Text = p.Uin is { } uin ? $": {uin}" : ": —";
        _phoneText.Text = string.IsNullOrWhiteSpace(p.Phone) ? "—" : p.Phone;
        _name.Text = p.DisplayName ?? "";
        _surname.Text = ProfileLocalDrafts.Surname;
        _savedEmail = p.Email?.Trim();
        // A null EmailVerified counts as not verified.
        _emailVerified = p.EmailVerified == true;
        _email.Text = p.Email ?? "";
        _contactPhone.Text = NormalizeRuPhone(p.ContactPhone);
        _city.Text = p.City ?? "";
        _interests.Text = p.Interests ?? "";
        _birthIso = p.BirthDate ?? "";
        // A birth date from the server counts as selected, so saving without touching the picker
        // sends it back unchanged.
        _birthUserSelected = !string.IsNullOrWhiteSpace(_birthIso);
        _birthDisplay.Text = FormatBirthDisplay(_birthIso);
        // An empty date formats to empty text, so the prompt to choose a date is shown instead. A
        // malformed date is shown as it came.
        if (string.IsNullOrWhiteSpace(_birthDisplay.Text))
            _birthDisplay.Text = "Выберите дату";
        RefreshEmailBadge();
        Validate();
    }

    /// <summary>
    /// Rebuilds the thumbnail strip from scratch. The row is cleared before the request, so a
    /// failed request leaves it empty, and the error is swallowed.
    /// </summary>
    private async Task ReloadHistoryAsync(string? currentUrl)
    {
        _historyRow.Children.Clear();
        try
        {
            _history = (await _api.GetProfileAvatarHistoryAsync()).ToList();
            // Skips entries without a URL and the entry matching the current avatar, ignoring
            // case. Each remaining entry becomes a clickable 70-pixel thumbnail.
            foreach (var item in _history.Where(h =>
                         !string.IsNullOrWhiteSpace(h.AvatarUrl) &&
                         !string.Equals(h.AvatarUrl, currentUrl, StringComparison.OrdinalIgnoreCase)))
            {
                var thumb = new CachedRemoteImage
                {
                    Width = 70, Height = 70,
                    CornerRadius = new CornerRadius(35),
                    Margin = new Thickness(0, 0, 8, 0),
                    SourceUrl = MenuDialogShell.AbsoluteMediaUrl(item.AvatarUrl),
                    Cursor = Cursors.Hand,
                    ToolTip = item.Filename
                };
                var captured = item;
                thumb.MouseLeftButtonUp += (_, _) => ShowHistoryDialog(captured);
                _historyRow.Children.Add(thumb);
            }
        }
        catch { /* ignore */ }
    }

    /// <summary>
    /// Modal dialog for one past avatar with delete, apply and close actions. Delete and apply
    /// share the window's _busy flag. On success the dialog closes before ReloadAsync runs. On
    /// failure it stays open and shows the error text in red under the buttons.
    /// </summary>
    private void ShowHistoryDialog(AvatarHistoryItemDto item)
    {
        var dlg = new Window
        {
            Title = "Аватар из истории",
            Owner = this,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            SizeToContent = SizeToContent.WidthAndHeight,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false
        };
        MenuDialogSizing.Apply(dlg, 360);
        dlg.WindowStyle = WindowStyle.ToolWindow;
        var img = new CachedRemoteImage
        {
            Width = 120, Height = 120,
            CornerRadius = new CornerRadius(60),
            HorizontalAlignment = HorizontalAlignment.Center,
            SourceUrl = MenuDialogShell.AbsoluteMediaUrl(item.AvatarUrl),
            Margin = new Thickness(0, 0, 0, 12)
        };
        var status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
        var deleteBtn = MenuDialogShell.GlassButton("Удалить из истории", false, 108);
        deleteBtn.Foreground = Brushes.IndianRed;
        deleteBtn.HorizontalAlignment = HorizontalAlignment.Stretch;
        deleteBtn.Margin = new Thickness(0, 0, 0, 8);
        var applyBtn = MenuDialogShell.GlassButton("Применить", true, 108);
        applyBtn.HorizontalAlignment = HorizontalAlignment.Stretch;
        var closeBtn = MenuDialogShell.GlassButton("Закрыть", false, 108);
        closeBtn.HorizontalAlignment = HorizontalAlignment.Stretch;
        closeBtn.Margin = new Thickness(0, 8, 0, 0);

        deleteBtn.Click += async (_, _) =>
        {
            if (_busy) return;
            _busy = true;
            try
            {
                // The server identifies the history entry by its Filename, and apply below uses
                // Filename the same way.
                await _api.DeleteProfileAvatarHistoryAsync(item.Filename);
                dlg.Close();
                await ReloadAsync();
            }
            catch (Exception ex)
            {
                status.Text = ex.Message;
                status.Foreground = Brushes.IndianRed;
            }
            finally { _busy = false; }
        };
        applyBtn.Click += async (_, _) =>
        {
            if (_busy) return;
            _busy = true;
            try
            {
                await _api.ApplyProfileAvatarHistoryAsync(item.Filename);
                dlg.Close();
                await ReloadAsync();
                _host.SetStatus("Аватар применён", false);
            }
            catch (Exception ex)
            {
                status.Text = ex.Message;
                status.Foreground = Brushes.IndianRed;
            }
            finally { _busy = false; }
        };
        closeBtn.Click += (_, _) => dlg.Close();

        var panel = new StackPanel { Margin = new Thickness(16) };
        panel.Children.Add(new TextBlock { Text = "Аватар из истории", FontWeight = FontWeights.Medium, FontSize = 15 });
        panel.Children.Add(new TextBlock { Text = item.Filename, FontSize = 11.5, Foreground = MenuDialogShell.TextMuted, Margin = new Thickness(0, 4, 0, 10) });
        panel.Children.Add(img);
        panel.Children.Add(deleteBtn);
        panel.Children.Add(applyBtn);
        panel.Children.Add(closeBtn);
        panel.Children.Add(status);
        MenuDialogShell.ApplyUiScale(panel);
        dlg.Content = panel;
        dlg.ShowDialog();
    }

    /// <summary>
    /// The busy check comes before the file dialog, so no picker opens while a request is running.
    /// _busy is set only after a file is chosen, so cancelling the picker leaves it untouched.
    /// </summary>
    private async Task PickAndUploadAvatarAsync()
    {
        if (_busy) return;
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "Изображения|*.png;*.jpg;*.jpeg;*.webp;*.bmp",
            Title = "Выберите аватар"
        };
        if (dlg.ShowDialog(this) != true) return;

        _busy = true;
        _host.SetStatus("Загрузка аватара...", false);
        try
        {
            await _api.UploadProfileAvatarAsync(dlg.FileName);
            // Reloading refreshes both the main avatar and the history strip, which now includes
            // the replaced image.
            await ReloadAsync();
            _host.SetStatus("Аватар обновлён", false);
        }
        catch (Exception ex) { _host.SetStatus(ex.Message, true); }
        finally { _busy = false; }
    }

    private void ShowQrDialog()
    {
        // Repeats the UIN check made by the card's click handler and returns with an error status
        // when no UIN is loaded.
        if (_uin is not { } uin)
        {
            _host.SetStatus("UIN ещё не загружен", true);
            return;
        }
        // Uses the session base URL without a trailing slash, or a fixed fallback when there is no
        // session store or no URL.
        var baseUrl = App.Services.GetService<SessionStore>()?.State.BaseUrl?.TrimEnd('/') ?? "https://messenger.example";
        // Any base URL containing "api." is swapped for the same fallback. The card link therefore
        // never uses such an address.
        if (baseUrl.Contains("api.", StringComparison.OrdinalIgnoreCase))
            baseUrl = "https://messenger.example";
        var payload = $"{baseUrl}/{uin}";
        var dlg = new Window
        {
            Title = "Визитка",
            Owner = this,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            SizeToContent = SizeToContent.WidthAndHeight,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
            WindowStyle = WindowStyle.ToolWindow
        };
        MenuDialogSizing.Apply(dlg, 360);
        ImageSource? qrImage = null;
        try
        {
            using var gen = new QRCodeGenerator();
            // Error correction level Q is used, and GetGraphic(8) draws each module as 8 pixels.
            using var data = gen.CreateQrCode(payload, QRCodeGenerator.ECCLevel.Q);
            var png = new PngByteQRCode(data).GetGraphic(8);
            var bmp = new System.Windows.Media.Imaging.BitmapImage();
            using var ms = new MemoryStream(png);
            bmp.BeginInit();
            // OnLoad makes the bitmap read the whole stream during EndInit, so the MemoryStream
            // can be disposed when this block ends. Freeze makes the image read-only.
            bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            bmp.StreamSource = ms;
            bmp.EndInit();
            bmp.Freeze();
            qrImage = bmp;
        }
        catch { /* ignore */ }

        var copyBtn = MenuDialogShell.GlassButton("Копировать ссылку", true, 108);
        copyBtn.HorizontalAlignment = HorizontalAlignment.Stretch;
        copyBtn.Click += (_, _) =>
        {
            try
            {
                // Clipboard errors are swallowed, and no status is shown in that case.
                Clipboard.SetText(payload);
                _host.SetStatus("Ссылка скопирована", false);
            }
            catch { }
        };
        var closeBtn = MenuDialogShell.GlassButton("Закрыть", false, 108);
        closeBtn.HorizontalAlignment = HorizontalAlignment.Stretch;
        closeBtn.Margin = new Thickness(0, 8, 0, 0);
        closeBtn.Click += (_, _) => dlg.Close();

        var panel = new StackPanel { Margin = new Thickness(16) };
        panel.Children.Add(new TextBlock { Text = "Поделиться контактом", FontWeight = FontWeights.Medium, FontSize = 15, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 12) });
        panel.Children.Add(new System.Windows.Controls.Image { Source = qrImage, Width = 220, Height = 220, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 12) });
        panel.Children.Add(new TextBlock { Text = payload, TextWrapping = TextWrapping.Wrap, FontSize = 12, Foreground = MenuDialogShell.TextMuted, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 0, 0, 12) });
        panel.Children.Add(copyBtn);
        panel.Children.Add(closeBtn);
        MenuDialogShell.ApplyUiScale(panel);
        dlg.Content = panel;
        dlg.ShowDialog();
    }

    /// <summary>
    /// Writes at most one message, checking the phone before the e-mail, and returns whether both
    /// passed. An empty phone or e-mail is accepted. A phone of 1 to 9 digits fails, for example
    /// "91234".
    /// </summary>
    private bool Validate()
    {
        var phone = NormalizeRuPhone(_contactPhone.Text);
        if (phone.Length > 0 && phone.Length < 10)
        {
            _validation.Text = "Введите 10 цифр номера после +7";
            return false;
        }
        var email = _email.Text.Trim();
        if (email.Length > 0 && !IsValidEmail(email))
        {
            _validation.Text = "Введите корректный адрес электронной почты";
            return false;
        }
        _validation.Text = "";
        return true;
    }

    private void RefreshEmailBadge()
    {
        var current = _email.Text.Trim();
        if (current.Length == 0)
        {
            _emailBadge.Text = "";
            return;
        }
        var confirmed = string.Equals(current, _savedEmail ?? "", StringComparison.OrdinalIgnoreCase) && _emailVerified;
        _emailBadge.Text = confirmed ? "Подтвержден" : "Не подтвержден";
        _emailBadge.Foreground = confirmed
            ? new SolidColorBrush(Color.FromRgb(46, 125, 50))
            : Brushes.IndianRed;
    }

    /// <summary>
    /// Validation runs before the busy check, so a blocked save still updates the message. The
    /// surname is written to the local draft store before the request, so it is kept even if the
    /// request fails. On success the window closes. On failure it stays open with the error in the
    /// status line.
    /// </summary>
    private async Task SaveAsync()
    {
        if (!Validate()) return;
        if (_busy) return;
        _busy = true;
        try
        {
            ProfileLocalDrafts.Surname = _surname.Text.Trim();
            ProfileLocalDrafts.Save();
            var phone = NormalizeRuPhone(_contactPhone.Text);
            var email = _email.Text.Trim();
            // A date counts only if it was loaded or picked. Otherwise an empty string is sent,
            // not null.
            var birthIso = _birthUserSelected ? _birthIso : "";
            var emailChanged = !string.Equals(email, _savedEmail ?? "", StringComparison.OrdinalIgnoreCase);
            // Blank text fields are sent as null. Surname is not part of this request.
            await _api.UpdateProfileAsync(new Dictionary<string, object?>
            {
                ["display_name"] = _name.Text.Trim().Length == 0 ? null : _name.Text.Trim(),
                ["city"] = _city.Text.Trim().Length == 0 ? null : _city.Text.Trim(),
                ["interests"] = _interests.Text.Trim().Length == 0 ? null : _interests.Text.Trim(),
                ["birth_date"] = birthIso,
                ["email"] = email.Length == 0 ? null : email,
                ["contact_phone"] = phone.Length == 0 ? null : phone
            });
            // The confirmation notice is shown only when a non-empty address differs from the
            // loaded one, ignoring case.
            if (emailChanged && email.Length > 0)
            {
                MessageBox.Show(this,
                    "На указанный адрес должно прийти письмо со ссылкой для подтверждения. Если письма нет, проверьте «Спам».",
                    "Подтверждение E-Mail",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            Close();
        }
        catch (Exception ex) { _host.SetStatus(ex.Message, true); }
        finally { _busy = false; }
    }

    /// <summary>
    /// Strips every non-digit, drops a leading 7 or 8 from an 11-digit number, and then keeps at
    /// most the last ten digits. For example, "+7 (912) 345-67-89" gives "9123456789", and so does
    /// "8 912 345 67 89". A 12-digit "123456789012" gives "3456789012". A blank input returns
    /// empty.
    /// </summary>
    private static string NormalizeRuPhone(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return "";
        var d = Regex.Replace(raw, @"\D", "");
        if (d.StartsWith("7") && d.Length == 11) d = d[1..];
        // After a leading 7 is removed the length is ten, so this check cannot strip a second
        // digit.
        if (d.StartsWith("8") && d.Length == 11) d = d[1..];
        if (d.Length > 10) d = d[^10..];
        return d;
    }

    /// <summary>
    /// Turns "1990-05-17" into "17.05.1990". Input without the yyyy-MM-dd shape is returned
    /// unchanged. So is a value that fails to parse or names an impossible date, such as
    /// "1990-13-01", because the DateTime constructor throws and the catch returns it.
    /// </summary>
    private static string FormatBirthDisplay(string iso)
    {
        if (iso.Length != 10 || iso[4] != '-' || iso[7] != '-') return iso;
        try
        {
            var y = int.Parse(iso[..4], CultureInfo.InvariantCulture);
            var m = int.Parse(iso[5..7], CultureInfo.InvariantCulture);
            var d = int.Parse(iso[8..10], CultureInfo.InvariantCulture);
            return new DateTime(y, m, d).ToString("dd.MM.yyyy", CultureInfo.GetCultureInfo("ru-RU"));
        }
        catch { return iso; }
    }

    private static bool IsValidEmail(string email) =>
        Regex.IsMatch(email, @"^[^@\s]+@[^@\s]+\.[^@\s]+$", RegexOptions.IgnoreCase);
}
