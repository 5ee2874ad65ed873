/*
 * A family section window that loads the signed-in user, contacts, dependent accounts and outgoing
 * family invitations, then rebuilds its member list from those cached values. Each action
 * (toggling family mode, inviting a contact, removing a member, creating, re-passwording or
 * promoting a dependent account) calls the API, then runs ReloadAsync with keepMe so the cached
 * profile is reused, then fires the optional change callback. Which content appears depends on
 * whether the user is a dependent, their tariff key, the family-mode flag and the server's section
 * flag. The _suppressModeEvent flag must wrap every programmatic change to the mode toggle so that
 * only user clicks reach the server.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Ralvadex.Messenger.Api;
using Ralvadex.Messenger.Core.Models;
using System.Runtime.InteropServices;

namespace Ralvadex.Messenger.App.Windows;

/// <summary>Семейный раздел.</summary>
public sealed class FamilyWindow : Window
{
    /// <summary>
    /// Family membership is decided only by a contact's group name, trimmed and compared
    /// case-insensitively with this value, both when listing members and when filtering candidates
    /// for the add dialog.
    /// </summary>
    private const string FamilyGroup = "Семья";
    private const string PendingCaption = "Ожидание подтверждения пользователем";
    private const string FamilyModeDescription = "Семейный режим объединяет близких в одну семейную группу: общие контакты «Семья», создание зависимых аккаунтов для детей или тех, кому нужна опека. Доступно отображение семьи на карте и создание общих событий с напоминаниями и гибкой настройкой отображения геометок и событий. Подходит, если хотите вести семейное общение отдельно от остальных контактов и при необходимости контролировать аккаунты близких.";
    private const string SubscriptionRequiredMessage = "Семейный раздел доступен только в подписке «Семейная». Хотите перейти к подключению подписки?";
    private const string PasswordRequirements = "Требования к паролю: не менее 8 символов, содержать строчные и Прописные буквы и хотя бы одну цифру";
    private const string PasswordNotMet = "Не менее 8 символов, строчные и Прописные буквы и хотя бы одна цифра.";
    private const string DependentsHint = "Зависимые аккаунты - аккаунты, которые создали вы и можете их контролировать и отслеживать. Эти аккаунты вы можете использовать на устройствах детей или близких, нуждающихся в защите";

    /// <summary>
    /// The API client and session are shared with the rest of the app; the session supplies the
    /// base URL used for links and relative avatar paths.
    /// </summary>
    private readonly BffClient _api;
    private readonly SessionStore _session;
    private readonly Func<Task>? _onChanged;
    private readonly MenuDialogShell.Host _host;
    private readonly System.Windows.Controls.CheckBox _modeToggle;
    private readonly StackPanel _contentHost;
    private readonly Border _blockedOverlay;

    /// <summary>
    /// The cached current user; every computed property below reads it, so a null value makes the
    /// user count as a non-dependent, non-managing owner on the "free" key.
    /// </summary>
    private UserDto? _me;
    /// <summary>
    /// These three lists are replaced wholesale on every reload rather than patched, so the rows
    /// built from them always reflect one consistent fetch.
    /// </summary>
    private List<ContactDto> _contacts = new();
    private List<DependentAccountDto> _dependents = new();
    private List<OutgoingFamilyInvitationDto> _outgoing = new();
    /// <summary>
    /// Set to true while code assigns IsChecked on the mode toggle, so the Checked and Unchecked
    /// handlers skip their server call; without it every rebuild would send a profile update.
    /// </summary>
    private bool _suppressModeEvent;

    public FamilyWindow(BffClient api, SessionStore session, Func<Task>? onChanged = null)
    {
        _contentHost = new StackPanel();
        _blockedOverlay = new Border { Visibility = Visibility.Collapsed };
        _api = api;
        _session = session;
        _onChanged = onChanged;

        // The shell's save button is repurposed as a link to subscriptions; it starts hidden and
        // RebuildUi shows it only when the tariff lacks family access.
        _host = MenuDialogShell.Attach(
            this,
            "Моя семья",
            "Family.svg",
            showSave: true,
            cancelLabel: "Закрыть",
            saveLabel: "К подпискам",
            width: 460);
        if (_host.SaveButton != null)
            _host.SaveButton.Visibility = Visibility.Collapsed;
        _host.OnSave = OpenSubscriptionsInBrowser;

        _modeToggle = MenuDialogShell.Toggle("Включить семейный режим");
        // Both handlers route user clicks to SetFamilyModeAsync with the new state, unless the
        // change came from code that set the suppression flag.
        _modeToggle.Checked += async (_, _) =>
        {
            if (_suppressModeEvent)
                return;
            await SetFamilyModeAsync(true);
        };
        _modeToggle.Unchecked += async (_, _) =>
        {
            if (_suppressModeEvent)
                return;
            await SetFamilyModeAsync(false);
        };

        // The list and the blocking overlay share one Grid cell, so the overlay, added second,
        // draws on top of the list and covers it when made visible.
        var contentStack = new Grid();
        contentStack.Children.Add(_contentHost);
        contentStack.Children.Add(_blockedOverlay);

        MenuDialogShell.AddBody(_host, _modeToggle, contentStack);
        // The first load runs only once the window is shown; the deferral handle from the shell is
        // disposed after ReloadAsync completes.
        Loaded += async (_, _) =>
        {
            using var defer = _host.DeferContent();
            await ReloadAsync();
        };
    }

    /// <summary>
    /// A missing guardian or a guardian UIN of zero or less means the user is an owner, not a
    /// dependent account.
    /// </summary>
    private bool IsDependentAccount => _me?.GuardianUin is > 0;
    /// <summary>
    /// Only an explicit true permission from the server shows the add-contact and create-dependent
    /// buttons; a null permissions object denies them.
    /// </summary>
    private bool CanManage => _me?.Permissions?.ManageFamilyBranch == true;
    /// <summary>
    /// A missing tariff key is treated as "free", which makes NeedsFamilySubscription true.
    /// </summary>
    private string AccessKey => _me?.AccessTariffKey ?? "free";

    /// <summary>
    /// Dependent accounts never need the subscription themselves. For owners, the "free" and
    /// "individual" keys (or no key at all) require the family tariff, and any other key passes;
    /// for example a null key becomes "free" and returns true.
    /// </summary>
    private bool NeedsFamilySubscription
    {
        get
        {
            if (IsDependentAccount)
                return false;
            var key = AccessKey;
            return key is "free" or "individual";
        }
    }

    /// <summary>
    /// The mode toggle is usable exactly when no subscription is required.
    /// </summary>
    private bool ModeToggleEnabled => !NeedsFamilySubscription;

    /// <summary>Для ведомого аккаунта список семьи виден всегда; у родителя — только при включённом режиме.</summary>
    private bool FamilyModeOn => IsDependentAccount || (_me?.FamilyModeEnabled == true && ModeToggleEnabled);

    /// <summary>
    /// The overlay applies only to owners whose tariff passes and whose family mode is on, yet the
    /// server has not reported the family section as enabled; a missing Family object also counts
    /// as not enabled.
    /// </summary>
    private bool ContentBlocked
        => !NeedsFamilySubscription
           && !IsDependentAccount
           && FamilyModeOn
           && _me?.Family?.SectionEnabled != true;

    /// <summary>
    /// Exceptions from the callback are swallowed so that an action which already succeeded on the
    /// server is not then reported as a failure.
    /// </summary>
    private async Task NotifyChangedAsync()
    {
        if (_onChanged is not null)
        {
            try { await _onChanged(); }
            catch { /* ignore */ }
        }
    }

    /// <summary>
    /// Opens the payment page in the default browser through the shell. If that launch throws, the
    /// bare base URL is tried, and only a second failure reaches the status line.
    /// </summary>
    private void OpenSubscriptionsInBrowser()
    {
        // When the session has no base URL a fixed default is used; the trailing slash is trimmed
        // so that appending "/pay" yields a single separator.
        var baseUrl = (_session.State.BaseUrl ?? "https://app.example").TrimEnd('/');
        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = baseUrl + "/pay",
                UseShellExecute = true
            });
        }
        catch
        {
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = baseUrl,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                _host.SetStatus(ex.Message, true);
            }
        }
    }

    /// <summary>
    /// The profile update comes first; the local flag is then patched so the keepMe reload below
    /// sees the new value without fetching the user again.
    /// </summary>
    private async Task SetFamilyModeAsync(bool enabled)
    {
        try
        {
            await _api.UpdateProfileAsync(new Dictionary<string, object?>
            {
                ["family_mode_enabled"] = enabled
            });
            if (_me is not null)
                _me.FamilyModeEnabled = enabled;
            // Turning the mode off also removes the user's shared location; a failure there is
            // ignored so the mode change itself still counts as successful.
            if (!enabled)
            {
                try { await _api.DeleteMyLocationShareAsync(); }
                catch { /* ignore */ }
            }
            await ReloadAsync(keepMe: true);
            await NotifyChangedAsync();
            _host.SetStatus(enabled ? "Семейный режим включён" : "Семейный режим выключен");
        }
        catch (Exception ex)
        {
            // On failure the toggle is put back to its previous state under suppression, so
            // reverting it does not start another server call in the opposite direction.
            _suppressModeEvent = true;
            _modeToggle.IsChecked = !enabled;
            _suppressModeEvent = false;
            _host.SetStatus(ex.Message, true);
        }
    }

    /// <summary>
    /// Fetches the user (unless keepMe is set and one is cached), then contacts, then the
    /// owner-only lists, then rebuilds the UI. A failure fetching the user or contacts skips the
    /// rebuild and leaves the previous rows in place, with the error shown in the status line.
    /// </summary>
    private async Task ReloadAsync(bool keepMe = false)
    {
        try
        {
            if (!keepMe || _me is null)
                _me = await _api.GetMeAsync() ?? _me;
            var contacts = await _api.GetContactsAsync();
            _contacts = contacts.ToList();

            // Dependents and outgoing invitations are fetched only for owners, and each failure
            // falls back to an empty list on its own, so one failing call does not hide the other
            // list or the contacts.
            if (!IsDependentAccount)
            {
                try
                {
                    _dependents = (await _api.GetDependentsAsync()).ToList();
                }
                catch
                {
                    _dependents = new List<DependentAccountDto>();
                }

                try
                {
                    // Only the second element of the returned pair, the outgoing invitations, is
                    // used here.
                    var (_, outgoing) = await _api.GetFamilyInvitationsAsync();
                    _outgoing = outgoing.ToList();
                }
                catch
                {
                    _outgoing = new List<OutgoingFamilyInvitationDto>();
                }
            }
            else
            {
                // Dependent accounts never show these lists, so they are emptied to keep stale
                // owner data out of BuildFamilyList.
                _dependents = new List<DependentAccountDto>();
                _outgoing = new List<OutgoingFamilyInvitationDto>();
            }

            RebuildUi();
        }
        catch (Exception ex)
        {
            _host.SetStatus(ex.Message, true);
        }
    }

    /// <summary>
    /// Clears all rows and the overlay before deciding what to show, so a rebuild never stacks on
    /// top of the previous content.
    /// </summary>
    private void RebuildUi()
    {
        _contentHost.Children.Clear();
        _blockedOverlay.Child = null;
        _blockedOverlay.Visibility = Visibility.Collapsed;

        // Toggle properties are set with suppression on: it is hidden for dependents, dimmed to
        // 0.45 opacity when disabled, and checked only when family mode is on and the tariff
        // allows it.
        _suppressModeEvent = true;
        _modeToggle.Visibility = IsDependentAccount ? Visibility.Collapsed : Visibility.Visible;
        _modeToggle.IsEnabled = ModeToggleEnabled;
        _modeToggle.Opacity = ModeToggleEnabled ? 1.0 : 0.45;
        _modeToggle.IsChecked = FamilyModeOn && ModeToggleEnabled;
        _suppressModeEvent = false;

        if (_host.SaveButton != null)
        {
            _host.SaveButton.Visibility = NeedsFamilySubscription && !IsDependentAccount
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        // Owners without the family tariff see only the mode description and a subscription
        // prompt, and no member list is built.
        if (NeedsFamilySubscription && !IsDependentAccount)
        {
            _contentHost.Children.Add(BoxedHint(FamilyModeDescription));
            _contentHost.Children.Add(new TextBlock
            {
                Text = SubscriptionRequiredMessage,
                FontWeight = FontWeights.SemiBold,
                FontSize = 14,
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Center,
                Margin = new Thickness(0, 16, 0, 0),
                Foreground = MenuDialogShell.TextPrimary
            });
            return;
        }

        // An owner with family mode off sees only the toggle.
        if (!FamilyModeOn && !IsDependentAccount)
            return;

        BuildFamilyList();
    }

    /// <summary>
    /// Builds the rows from the cached lists in this order: family-group contacts, pending
    /// invitations, dependents with no family contact, the management buttons and a hint, then the
    /// overlay if the section is blocked. Dependent accounts get only plain rows for family
    /// contacts.
    /// </summary>
    private void BuildFamilyList()
    {
        // UINs of the user's dependents, used to mark family contacts as dependents and to exclude
        // them from the add dialog.
        var dependentUins = _dependents.Select(d => d.Uin).ToHashSet();
        var familyContacts = _contacts
            .Where(c => string.Equals((c.GroupName ?? "").Trim(), FamilyGroup, StringComparison.OrdinalIgnoreCase))
            .ToList();
        var familyUins = familyContacts.Select(c => c.ContactUin).ToHashSet();

        // Зависимые без записи контакта в группе Семья
        var orphanDependents = _dependents.Where(d => !familyUins.Contains(d.Uin)).ToList();
        // Pending invitations are tracked by contact Id, not UIN, because the add dialog filters
        // contacts by Id; invitations without a positive ContactId cannot exclude anyone.
        var pendingIds = _outgoing
            .Where(o => o.ContactId is > 0)
            .Select(o => o.ContactId!.Value)
            .ToHashSet();

        // The empty message appears only when all three sources are empty; for a dependent account
        // the last two are always empty, so it depends on family contacts alone.
        if (familyContacts.Count == 0 && orphanDependents.Count == 0 && _outgoing.Count == 0)
        {
            _contentHost.Children.Add(new TextBlock
            {
                Text = "В группе «Семья» пока никого нет",
                Foreground = MenuDialogShell.TextMuted,
                FontSize = 13,
                Margin = new Thickness(0, 8, 0, 8)
            });
        }

        if (!IsDependentAccount)
        {
            foreach (var c in familyContacts)
            {
                // A contact counts as a dependent if the server flags it or its UIN is in the
                // dependents list. If only the flag is set, a dependent record is built from the
                // contact's own name and avatar so the settings dialog still has data.
                var isDependent = c.IsDependentOfMe == true || dependentUins.Contains(c.ContactUin);
                if (isDependent)
                {
                    var dep = _dependents.FirstOrDefault(d => d.Uin == c.ContactUin)
                              ?? new DependentAccountDto
                                  { Uin = c.ContactUin, DisplayName = c.DisplayName, AvatarUrl = c.AvatarUrl };
                    // Dependent rows get a lock badge, a settings button and a remove button that
                    // deletes the whole account after confirmation.
                    _contentHost.Children.Add(MemberRow(c.Title, c.AvatarUrl, c.MessengerStatusText, lockBadge: true,
                        onSettings: () => OpenDependentDetails(dep, c),
                        onRemove: async () => await DeleteDependentAsync(dep.Uin)));
                }
                else
                {
                    // Ordinary family members can only be removed from the family; they have no
                    // settings.
                    _contentHost.Children.Add(MemberRow(c.Title, c.AvatarUrl, c.MessengerStatusText, lockBadge: false,
                        onRemove: async () => await RemoveFromFamilyAsync(c)));
                }
            }

            // Each outgoing invitation becomes an action-free row. The name falls back through the
            // invitee's name, the matching contact's title, "UIN n" and finally a generic label;
            // for example an invitation with only InviteeUin 42 shows "UIN 42".
            foreach (var inv in _outgoing)
            {
                ContactDto? hint = null;
                if (inv.ContactId is { } cid)
                    hint = _contacts.FirstOrDefault(x => x.Id == cid);
                var name = inv.InviteeDisplayName ?? hint?.Title
                           ?? (inv.InviteeUin is { } uin ? $"UIN {uin}" : "Контакт");
                var avatar = inv.InviteeAvatarUrl ?? hint?.AvatarUrl;
                _contentHost.Children.Add(MemberRow(name, avatar, PendingCaption, lockBadge: false));
            }

            // Dependents not in the family group would otherwise be invisible, so they are listed
            // here with the same settings and delete actions, taking name and avatar from any
            // contact with the same UIN.
            foreach (var dep in orphanDependents)
            {
                var hint = _contacts.FirstOrDefault(c => c.ContactUin == dep.Uin);
                var name = dep.DisplayName ?? hint?.Title ?? $"UIN {dep.Uin}";
                var d = dep;
                _contentHost.Children.Add(MemberRow(name, dep.AvatarUrl ?? hint?.AvatarUrl, hint?.MessengerStatusText,
                    lockBadge: true,
                    onSettings: () => OpenDependentDetails(d, hint),
                    onRemove: async () => await DeleteDependentAsync(d.Uin)));
            }

            // Management buttons appear only with the server permission; both closures capture the
            // sets built above, so the add dialog filters against this rebuild's data.
            if (CanManage)
            {
                var addBtn = MenuDialogShell.GlassButton("Добавить контакт в семью", width: 108);
                addBtn.Margin = new Thickness(0, 10, 0, 0);
                addBtn.HorizontalAlignment = HorizontalAlignment.Stretch;
                addBtn.Click += (_, _) => OpenAddContactDialog(dependentUins, pendingIds);
                _contentHost.Children.Add(addBtn);

                var createBtn = MenuDialogShell.GlassButton("Создать зависимый аккаунт", width: 108);
                createBtn.Margin = new Thickness(0, 8, 0, 0);
                createBtn.HorizontalAlignment = HorizontalAlignment.Stretch;
                createBtn.Click += (_, _) => OpenCreateDependentDialog();
                _contentHost.Children.Add(createBtn);
            }

            _contentHost.Children.Add(new TextBlock
            {
                Text = DependentsHint,
                Foreground = MenuDialogShell.TextMuted,
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 10, 0, 0)
            });
        }
        else
        {
            // Ведомый аккаунт: только список семьи
            foreach (var c in familyContacts)
                _contentHost.Children.Add(MemberRow(c.Title, c.AvatarUrl, c.MessengerStatusText, lockBadge: false));
        }

        // The server's own blocked message takes priority; otherwise a local message is chosen by
        // tariff key.
        if (ContentBlocked)
        {
            var msg = !string.IsNullOrWhiteSpace(_me?.Family?.BlockedMessage)
                ? _me.Family!.BlockedMessage!
                : AccessKey == "free"
                    ? "Семейный раздел недоступен на бесплатном тарифе. Оформите подписку «Семейная»."
                    : "Семейный раздел временно недоступен. Проверьте подписку.";
            // Alpha 204 of 255 makes the tint about 80% opaque, so the list stays faintly visible
            // under the message.
            _blockedOverlay.Background = new SolidColorBrush(Color.FromArgb(204, 0xEF, 0xF8, 0xF4));
            _blockedOverlay.CornerRadius = new CornerRadius(8);
            var overlayStack = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(16)
            };
            overlayStack.Children.Add(new TextBlock
            {
                Text = msg,
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Center,
                Foreground = MenuDialogShell.TextPrimary,
                Margin = new Thickness(0, 0, 0, 12)
            });
            var payBtn = MenuDialogShell.GlassButton("К подпискам", primary: true, width: 108);
            payBtn.HorizontalAlignment = HorizontalAlignment.Center;
            payBtn.Click += (_, _) => OpenSubscriptionsInBrowser();
            overlayStack.Children.Add(payBtn);
            _blockedOverlay.Child = overlayStack;
            _blockedOverlay.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// A rounded, bordered box with wrapped text, used for the mode description shown to owners
    /// without the family tariff.
    /// </summary>
    private static Border BoxedHint(string text)
    {
        var border = new Border
        {
            BorderBrush = MenuDialogShell.Stroke,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(14),
            Margin = new Thickness(0, 8, 0, 0)
        };
        border.Child = new TextBlock
        {
            Text = text,
            TextWrapping = TextWrapping.Wrap,
            FontSize = 13,
            Foreground = MenuDialogShell.TextPrimary
        };
        return border;
    }

    /// <summary>
    /// Builds one member row. A DockPanel holds the actions on the right and the avatar on the
    /// left, and the text stack is added last so it fills the remaining width. Settings and remove
    /// buttons appear only when their callbacks are given, so passing neither yields a read-only
    /// row.
    /// </summary>
    private UIElement MemberRow(string name, string? avatarUrl, string? status,
        bool lockBadge, Action? onSettings = null, Func<Task>? onRemove = null)
    {
        var panel = new DockPanel { Margin = new Thickness(0, 6, 0, 0) };
        var actions = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal
        };
        DockPanel.SetDock(actions, Dock.Right);
        if (onSettings is not null)
        {
            var settingsBtn = IconButton("✎", "Настройки");
            settingsBtn.Click += (_, _) => onSettings();
            actions.Children.Add(settingsBtn);
        }

        if (onRemove is not null)
        {
            // lockBadge also selects the remove button's tooltip and a red colour, which marks the
            // delete as removing an account rather than a membership.
            var removeBtn = IconButton("✕", lockBadge ? "Удалить зависимый аккаунт" : "Убрать из семьи");
            removeBtn.Foreground = lockBadge ? Brushes.IndianRed : MenuDialogShell.TextMuted;
            removeBtn.Click += async (_, _) =>
            {
                // The button is disabled while the action runs so repeated clicks cannot start
                // overlapping requests, and the finally block re-enables it even when the action
                // throws.
                removeBtn.IsEnabled = false;
                try { await onRemove(); }
                finally { removeBtn.IsEnabled = true; }
            };
            actions.Children.Add(removeBtn);
        }

        panel.Children.Add(actions);

        var avatar = new Ralvadex.Messenger.App.Controls.CachedRemoteImage
        {
            Width = 40,
            Height = 40,
            CornerRadius = new CornerRadius(20),
            Margin = new Thickness(0, 0, 10, 0),
            SourceUrl = AbsoluteUrl(avatarUrl)
        };
        DockPanel.SetDock(avatar, Dock.Left);
        panel.Children.Add(avatar);

        var textStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        var nameLine = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        nameLine.Children.Add(new TextBlock
        {
            Text = name,
            FontWeight = FontWeights.SemiBold,
            FontSize = 13,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = MenuDialogShell.TextPrimary
        });
        if (lockBadge)
        {
            nameLine.Children.Add(new TextBlock
            {
                Text = " 🔒",
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center,
                ToolTip = "Зависимый аккаунт"
            });
        }

        textStack.Children.Add(nameLine);
        // The status line is omitted for null or blank status, so rows without a status stay one
        // line tall.
        if (!string.IsNullOrWhiteSpace(status))
        {
            textStack.Children.Add(new TextBlock
            {
                Text = status,
                FontSize = 11,
                Foreground = MenuDialogShell.TextMuted,
                TextWrapping = TextWrapping.Wrap
            });
        }

        panel.Children.Add(textStack);

        return new Border
        {
            Background = MenuDialogShell.Panel,
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(10, 8, 8, 8),
            Child = panel
        };
    }

    /// <summary>
    /// A 36 by 36 borderless transparent button showing a single glyph, with a tooltip.
    /// </summary>
    private static Button IconButton(string glyph, string tip)
    {
        return new Button
        {
            Content = glyph,
            Width = 36,
            Height = 36,
            Margin = new Thickness(4, 0, 0, 0),
            Cursor = System.Windows.Input.Cursors.Hand,
            ToolTip = tip,
            Background = System.Windows.Media.Brushes.Transparent,
            BorderThickness = new Thickness(0),
            FontSize = 14
        };
    }

    /// <summary>
    /// Returns null for blank input and any value starting with "http" (which covers "https")
    /// unchanged. Other paths are joined to the session base URL with exactly one slash: both
    /// "/media/a.png" and "media/a.png" become base + "/media/a.png".
    /// </summary>
    private string? AbsoluteUrl(string? url)
    {
        if (string.IsNullOrWhiteSpace(url))
            return null;
        if (url.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            return url;
        var baseUrl = (_session.State.BaseUrl ?? "https://app.example").TrimEnd('/');
        return url.StartsWith('/') ? baseUrl + url : baseUrl + "/" + url;
    }

    /// <summary>
    /// Removes the contact through a contact update, keeping the existing alias, then reloads and
    /// notifies; any failure is shown in the status line instead of being thrown.
    /// </summary>
    private async Task RemoveFromFamilyAsync(ContactDto contact)
    {
        try
        {
            await _api.UpdateContactAsync(contact.Id, contact.Alias, null, true);
            await ReloadAsync(keepMe: true);
            await NotifyChangedAsync();
        }
        catch (Exception ex)
        {
            _host.SetStatus(ex.Message, true);
        }
    }

    /// <summary>
    /// Anything other than an explicit Yes, including closing the box, cancels without calling the
    /// server.
    /// </summary>
    private async Task DeleteDependentAsync(long uin)
    {
        if (MessageBox.Show(this, $"Удалить зависимый аккаунт UIN {uin}?", "Моя семья",
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;

        try
        {
            await _api.DeleteDependentAccountAsync(uin);
            await ReloadAsync(keepMe: true);
            await NotifyChangedAsync();
        }
        catch (Exception ex)
        {
            _host.SetStatus(ex.Message, true);
        }
    }

    /// <summary>
    /// Candidates are contacts not already in the family group, not dependents by flag or UIN, and
    /// without a pending invitation, sorted by title. Clicking one sends the invitation, closes the
    /// dialog, then reloads the main window; errors stay in the dialog's own status line so the
    /// user can pick again.
    /// </summary>
    private void OpenAddContactDialog(HashSet<long> dependentUins, HashSet<long> pendingIds)
    {
        var candidates = _contacts
            .Where(c =>
                !string.Equals((c.GroupName ?? "").Trim(), FamilyGroup, StringComparison.OrdinalIgnoreCase)
                && c.IsDependentOfMe != true
                && !dependentUins.Contains(c.ContactUin)
                && !pendingIds.Contains(c.Id))
            .OrderBy(c => c.Title)
            .ToList();

        var dlg = new Window
        {
            Title = "Добавить контакт в семью",
            Owner = this,
            Width = 400,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        // The dialog has no save button; each candidate row acts on its own click.
        var host = MenuDialogShell.Attach(dlg, "Добавить контакт в семью", "Family.svg", false,
            "Закрыть", "Применить", 400);

        var stack = new StackPanel();
        if (candidates.Count == 0)
        {
            // With no candidates, the hint gives pending invitations as the reason when any exist,
            // otherwise it says everyone is already in the family.
            MenuDialogShell.AddBody(host, MenuDialogShell.Hint(pendingIds.Count > 0
                ? "Ожидаются ответы на приглашения в семью"
                : "Все контакты уже в группе «Семья»"));
        }
        else
        {
            foreach (var contact in candidates)
            {
                var row = new Button
                {
                    Content = contact.Title,
                    Margin = new Thickness(0, 0, 0, 6),
                    Padding = new Thickness(10, 8, 10, 8),
                    HorizontalContentAlignment = HorizontalAlignment.Left,
                    Cursor = System.Windows.Input.Cursors.Hand,
                    Background = MenuDialogShell.Panel,
                    BorderThickness = new Thickness(0)
                };
                row.Click += async (_, _) =>
                {
                    try
                    {
                        await _api.InviteContactToFamilyAsync(contact.Id);
                        dlg.Close();
                        await ReloadAsync(keepMe: true);
                        await NotifyChangedAsync();
                        _host.SetStatus("Приглашение отправлено");
                    }
                    catch (Exception ex)
                    {
                        host.SetStatus(ex.Message, true);
                    }
                };
                stack.Children.Add(row);
            }

            MenuDialogShell.AddBody(host, stack);
        }

        // Positioned within the work area before ShowDialog, which blocks until the dialog closes.
        MenuDialogSizing.PlaceInWorkArea(dlg);
        dlg.ShowDialog();
    }

    /// <summary>
    /// Collects an optional name and a password typed twice. Saving checks the password rules first
    /// and the match second, so a weak password is reported even when both entries differ.
    /// </summary>
    private void OpenCreateDependentDialog()
    {
        var dlg = new Window
        {
            Title = "Создать зависимый аккаунт",
            Owner = this,
            Width = 420,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        var host = MenuDialogShell.Attach(dlg, "Создать зависимый аккаунт", "Family.svg", true,
            "Отмена", "Создать", 420);

        var name = MenuDialogShell.FieldBox(multiline: false);
        var passBox = new PasswordBox { Padding = new Thickness(8, 6, 8, 6) };
        var pass2 = new PasswordBox { Padding = new Thickness(8, 6, 8, 6) };

        MenuDialogShell.AddBody(host,
            MenuDialogShell.FieldLabel("Имя (необязательно)", 8),
            name,
            MenuDialogShell.FieldLabel("Пароль", 8),
            passBox,
            MenuDialogShell.Hint(PasswordRequirements),
            MenuDialogShell.FieldLabel("Подтверждение пароля", 8),
            pass2);

        host.OnSaveAsync = async () =>
        {
            var pass = passBox.Password;
            var pass2Value = pass2.Password;
            if (!MeetsPasswordRules(pass))
            {
                host.SetStatus(PasswordNotMet, true);
                return;
            }

            if (pass != pass2Value)
            {
                host.SetStatus("Пароли не совпадают", true);
                return;
            }

            // A blank name is sent as null, otherwise it is trimmed; both password entries are
            // sent. The dialog closes only after the server call returns, and the main list
            // reloads after that.
            await _api.CreateDependentAccountAsync(string.IsNullOrWhiteSpace(name.Text) ? null : name.Text.Trim(),
                pass, pass2Value);
            dlg.DialogResult = true;
            dlg.Close();
            await ReloadAsync(keepMe: true);
            await NotifyChangedAsync();
            _host.SetStatus("Зависимый аккаунт создан");
        };

        MenuDialogSizing.PlaceInWorkArea(dlg);
        dlg.ShowDialog();
    }

    /// <summary>
    /// Shows a dependent's avatar, name and UIN with buttons to set a password or promote the
    /// account. Both buttons close this dialog before opening the next, so only one modal child is
    /// open at a time.
    /// </summary>
    private void OpenDependentDetails(DependentAccountDto dep, ContactDto? hint)
    {
        // Same name fallback as the list: the dependent's name, then the matching contact's title,
        // then "UIN n".
        var title = dep.DisplayName ?? hint?.Title ?? $"UIN {dep.Uin}";
        var dlg = new Window
        {
            Title = title,
            Owner = this,
            Width = 400,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        var host = MenuDialogShell.Attach(dlg, title, "Family.svg", false, "Закрыть", "Применить", 400);

        var avatar = new Ralvadex.Messenger.App.Controls.CachedRemoteImage
        {
            Width = 64,
            Height = 64,
            CornerRadius = new CornerRadius(32),
            HorizontalAlignment = HorizontalAlignment.Left,
            SourceUrl = AbsoluteUrl(dep.AvatarUrl ?? hint?.AvatarUrl),
            Margin = new Thickness(0, 0, 0, 8)
        };

        var passBtn = MenuDialogShell.GlassButton("Задать пароль", width: 108);
        passBtn.Margin = new Thickness(0, 8, 0, 0);
        passBtn.Click += (_, _) =>
        {
            dlg.Close();
            OpenSetPasswordDialog(dep);
        };

        var promoteBtn = MenuDialogShell.GlassButton("Сделать независимым", primary: true, width: 108);
        promoteBtn.Margin = new Thickness(0, 8, 0, 0);
        promoteBtn.Click += (_, _) =>
        {
            dlg.Close();
            OpenPromoteDialog(dep, title);
        };

        MenuDialogShell.AddBody(host,
            avatar,
            new TextBlock
            {
                Text = title,
                FontSize = 16,
                FontWeight = FontWeights.SemiBold,
                Foreground = MenuDialogShell.TextPrimary
            },
            new TextBlock
            {
                Text = $"UIN {dep.Uin}",
                FontSize = 12,
                Foreground = MenuDialogShell.TextMuted,
                Margin = new Thickness(0, 2, 0, 0)
            },
            passBtn,
            promoteBtn);

        MenuDialogSizing.PlaceInWorkArea(dlg);
        dlg.ShowDialog();
    }

    /// <summary>
    /// Validates and sends a new password for one dependent. No reload follows, since a password
    /// change does not alter any shown row.
    /// </summary>
    private void OpenSetPasswordDialog(DependentAccountDto dep)
    {
        var dlg = new Window
        {
            Title = "Пароль зависимого",
            Owner = this,
            Width = 400,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        // Uses the same rule and match checks, in the same order, as account creation.
        var host = MenuDialogShell.Attach(dlg, "Пароль зависимого", "Encryption.svg", true,
            "Отмена", "Сохранить", 400);

        var p1 = new PasswordBox { Padding = new Thickness(8, 6, 8, 6) };
        var p2 = new PasswordBox { Padding = new Thickness(8, 6, 8, 6) };

        MenuDialogShell.AddBody(host,
            MenuDialogShell.Hint($"UIN {dep.Uin}"),
            MenuDialogShell.FieldLabel("Новый пароль", 8),
            p1,
            MenuDialogShell.Hint(PasswordRequirements),
            MenuDialogShell.FieldLabel("Подтверждение", 8),
            p2);

        host.OnSaveAsync = async () =>
        {
            if (!MeetsPasswordRules(p1.Password))
            {
                host.SetStatus(PasswordNotMet, true);
                return;
            }

            if (p1.Password != p2.Password)
            {
                host.SetStatus("Пароли не совпадают", true);
                return;
            }

            await _api.SetDependentAccountPasswordAsync(dep.Uin, p1.Password, p2.Password);
            dlg.DialogResult = true;
            dlg.Close();
            _host.SetStatus("Пароль обновлён");
        };

        MenuDialogSizing.PlaceInWorkArea(dlg);
        dlg.ShowDialog();
    }

    /// <summary>
    /// Runs as a two-step form driven by stepPhone. Step one needs both consents and a valid phone,
    /// requests a code, then locks those fields and reveals the code input and SMS button. Step two
    /// sends UIN, phone, code and consents to promote the account, then closes and reloads.
    /// </summary>
    private void OpenPromoteDialog(DependentAccountDto dep, string displayName)
    {
        var dlg = new Window
        {
            Title = "Сделать независимым",
            Owner = this,
            Width = 420,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        var host = MenuDialogShell.Attach(dlg, "Сделать независимым", "Family.svg", showSave: true,
            cancelLabel: "Отмена", saveLabel: "Получить код", width: 420);

        var phone = MenuDialogShell.FieldBox(multiline: false);
        // Prefilled with the country prefix; NormalizeRuPhone ignores the plus sign and still
        // needs a full ten or eleven digits.
        phone.Text = "+7";
        var code = MenuDialogShell.FieldBox(multiline: false);
        code.Visibility = Visibility.Collapsed;
        var codeLabel = MenuDialogShell.FieldLabel("Код", 8);
        codeLabel.Visibility = Visibility.Collapsed;

        var consentPd = MenuDialogShell.Toggle("Согласие на обработку персональных данных");
        var consentOffer = MenuDialogShell.Toggle("Согласие с офертой");
        var smsBtn = MenuDialogShell.GlassButton("Отправить SMS-код", width: 108);
        smsBtn.Margin = new Thickness(0, 8, 0, 0);
        smsBtn.Visibility = Visibility.Collapsed;
        // Requests a code by SMS for the current phone text; it is shown only after step one.
        smsBtn.Click += async (_, _) =>
        {
            try
            {
                var normalized = NormalizeRuPhone(phone.Text);
                if (normalized is null)
                {
                    host.SetStatus("Некорректный телефон", true);
                    return;
                }

                await _api.RequestSmsCodeAsync(normalized);
                host.SetStatus("SMS-код отправлен");
            }
            catch (Exception ex)
            {
                host.SetStatus(ex.Message, true);
            }
        };

        // A local flag captured by the save handler; it changes only after the first code request
        // succeeds, so a failed request leaves the form on step one.
        var stepPhone = true;
        MenuDialogShell.AddBody(host,
            MenuDialogShell.Hint($"{displayName} (UIN {dep.Uin}) получит собственный номер телефона. UIN не изменится."),
            MenuDialogShell.FieldLabel("Телефон", 8),
            phone,
            consentPd,
            consentOffer,
            codeLabel,
            code,
            smsBtn);

        host.OnSaveAsync = async () =>
        {
            if (stepPhone)
            {
                if (consentPd.IsChecked != true || consentOffer.IsChecked != true)
                {
                    host.SetStatus("Нужны оба согласия", true);
                    return;
                }

                var normalized = NormalizeRuPhone(phone.Text);
                if (normalized is null)
                {
                    host.SetStatus("Некорректный телефон", true);
                    return;
                }

                await _api.RequestCodeAsync(normalized);
                // Shows the normalized number back with a plus, for example "8 999 123 45 67"
                // becomes "+79991234567", and disables the field so step two sends the same
                // number.
                phone.Text = "+" + normalized;
                phone.IsEnabled = false;
                consentPd.IsEnabled = false;
                consentOffer.IsEnabled = false;
                codeLabel.Visibility = Visibility.Visible;
                code.Visibility = Visibility.Visible;
                smsBtn.Visibility = Visibility.Visible;
                if (host.SaveButton != null)
                    host.SaveButton.Content = "Подтвердить";
                stepPhone = false;
                host.SetStatus("Введите код из звонка или SMS");
                return;
            }

            // The displayed "+7..." text normalizes back to the same eleven digits; if
            // normalization fails, the plus-stripped raw text is sent instead.
            var digits = NormalizeRuPhone(phone.Text) ?? phone.Text.Trim().TrimStart('+');
            await _api.PromoteDependentToIndependentAsync(dep.Uin, digits, code.Text.Trim(),
                consentPd.IsChecked == true, consentOffer.IsChecked == true);
            dlg.DialogResult = true;
            dlg.Close();
            await ReloadAsync(keepMe: true);
            await NotifyChangedAsync();
            _host.SetStatus("Аккаунт сделан независимым");
        };

        MenuDialogSizing.PlaceInWorkArea(dlg);
        dlg.ShowDialog();
    }

    /// <summary>
    /// Keeps only digits, then maps ten digits to "7" plus the digits, keeps eleven digits starting
    /// with 7, and replaces a leading 8 with 7. For example "+7 (999) 123-45-67" and "8 999 123 45
    /// 67" both give "79991234567", while the bare "+7" prefill gives null.
    /// </summary>
    private static string? NormalizeRuPhone(string? input)
    {
        var digits = new string((input ?? "").Where(char.IsDigit).ToArray());
        return digits.Length switch
        {
            10 => "7" + digits,
            11 when digits.StartsWith('7') => digits,
            11 when digits.StartsWith('8') => "7" + digits[1..],
            _ => null
        };
    }

    /// <summary>
    /// Requires a length of 8 to 255 and at least one lowercase letter, one uppercase letter and
    /// one digit. Other characters are allowed but count toward nothing; for example "abcdefG1"
    /// passes, while "abcdefgh1" fails for lack of an uppercase letter.
    /// </summary>
    private static bool MeetsPasswordRules(string password)
    {
        if (password.Length is < 8 or > 255)
            return false;
        var hasLower = false;
        var hasUpper = false;
        var hasDigit = false;
        foreach (var ch in password)
        {
            // Digits are checked first; letters that are neither lowercase nor uppercase, such as
            // those in scripts without case, satisfy neither flag.
            if (char.IsDigit(ch))
                hasDigit = true;
            else if (char.IsLetter(ch))
            {
                if (char.IsLower(ch)) hasLower = true;
                if (char.IsUpper(ch)) hasUpper = true;
            }
        }

        return hasLower && hasUpper && hasDigit;
    }
}
