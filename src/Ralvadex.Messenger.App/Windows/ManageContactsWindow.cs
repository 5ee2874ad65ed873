/*
 * Builds a contact-management window in code: tiles for adding a contact by QR or by UIN, a
 * contact picker with card and delete actions, and one row per contact group with members,
 * notification mode and deletion. Each form opens as a modal child window from Nested, and its
 * save callback calls the BffClient. After any change that succeeds, the window reloads contacts
 * and dependents, refills the picker, rebuilds the group rows, and then runs the owner's onChanged
 * callback. Group names come from two sources: the contacts' GroupName values and the
 * ContactGroupsStore singleton. Per-group notification modes are written to the store first and
 * then pushed to the server without awaiting.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Ralvadex.Messenger.Api;
using Ralvadex.Messenger.App.Controls;
using Ralvadex.Messenger.App.Services;
using Ralvadex.Messenger.Core.Models;
using Microsoft.Extensions.DependencyInjection;

namespace Ralvadex.Messenger.App.Windows;

/// <summary>
/// Управление контактами: добавление (вручную или по QR), изменение и удаление,
/// группы контактов и режимы уведомлений для них. Все формы открываются во
/// вложенном диалоге.
/// </summary>
public sealed class ManageContactsWindow : Window
{
    /// <summary>
    /// Group name with special rules, compared case-insensitively everywhere: it can't be created
    /// or newly assigned from this window, and dependent accounts can't be added to it or removed
    /// from it.
    /// </summary>
    private const string FamilyGroup = "Семья";

    /// <summary>
    /// Client for every server call here. Its exceptions either reach a status line or are thrown
    /// out of a save callback.
    /// </summary>
    private readonly BffClient _api;
    /// <summary>
    /// Called after each successful change. NotifyChangedAsync discards its failures.
    /// </summary>
    private readonly Func<Task> _onChanged;
    /// <summary>
    /// Shell of this window. Its status line shows results and load errors, and DeferContent wraps
    /// the first load.
    /// </summary>
    private readonly MenuDialogShell.Host _host;
    private readonly Button _cardBtn;
    private readonly Button _deleteBtn;
    /// <summary>
    /// Shared singleton that holds known group names and notification modes. Group names are merged
    /// into the group list even when no contact carries them.
    /// </summary>
    private readonly ContactGroupsStore _groups = ContactGroupsStore.Instance;
    private readonly ComboBox _contactCombo = new();
    private readonly StackPanel _groupsHost = new();

    /// <summary>
    /// Last server contact list. Each dialog reads from it, and ReloadAsync replaces it.
    /// </summary>
    private List<ContactDto> _contacts = [];
    /// <summary>
    /// UINs of dependent accounts from GetDependentsAsync, keeping only those above zero. Used with
    /// IsDependentOfMe to lock contacts in the family group.
    /// </summary>
    private HashSet<long> _dependentUins = [];
    /// <summary>
    /// Id of the picked contact, kept by id rather than by item so it survives ItemsSource being
    /// replaced on reload.
    /// </summary>
    private long? _selectedId;
    /// <summary>
    /// Set while a contact delete runs, so a second click on either delete button is ignored until
    /// the first call ends.
    /// </summary>
    private bool _busy;

    public ManageContactsWindow(BffClient api, Func<Task> onChanged)
    {
        _api = api;
        _onChanged = onChanged;
        // Main shell with no save button, so "Применить" is only passed through. The final
        // argument is the width.
        _host = MenuDialogShell.Attach(this, "Управление контактами", "ContactList.svg", false, "Закрыть", "Применить", 480);

        // Two equal star columns with a 10-pixel gap column between them, so both add tiles get
        // half the width.
        var addRow = new Grid { Margin = new Thickness(0, 0, 0, 4) };
        addRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        addRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
        addRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var byQr = AddTile("QrCode.svg", "Добавить по QR", ScanQr);
        var byHand = AddTile("Input.svg", "Добавить вручную", () => OpenManualAdd());
        Grid.SetColumn(byQr, 0);
        Grid.SetColumn(byHand, 2);
        addRow.Children.Add(byQr);
        addRow.Children.Add(byHand);

        StyleContactCombo(_contactCombo);
        _contactCombo.Width = 268;
        _contactCombo.MaxWidth = 268;
        _contactCombo.HorizontalAlignment = HorizontalAlignment.Left;
        _contactCombo.Margin = new Thickness(0, 0, 10, 0);
        // A null SelectedItem leaves _selectedId unchanged. FillContactCombo clears it itself when
        // the list is empty.
        _contactCombo.SelectionChanged += (_, _) =>
        {
            if (_contactCombo.SelectedItem is ContactPick p) _selectedId = p.Id;
            RefreshEditButtons();
        };
        _cardBtn = IconAction("EditPencil.svg", "Карточка контакта", MenuDialogShell.TextPrimary);
        _cardBtn.Click += (_, _) => OpenContactCard();
        _deleteBtn = IconAction("delete.svg", "Удалить контакт", Brushes.IndianRed);
        _deleteBtn.Click += (_, _) => OpenDeleteContact();
        var editRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 4)
        };
        var editButtons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(2, 0, 0, 0)
        };
        editButtons.Children.Add(_cardBtn);
        editButtons.Children.Add(_deleteBtn);
        editRow.Children.Add(_contactCombo);
        editRow.Children.Add(editButtons);

        var newGroup = AddWideAction("AddGroup.svg", "+ Создать группу контактов", OpenCreateGroup);

        _host.AddBody(
            MenuDialogShell.SectionTitle("Добавить контакт"),
            addRow,
            MenuDialogShell.SectionTitle("Изменить контакт", 12),
            editRow,
            MenuDialogShell.SectionTitle("Группы контактов", 12),
            newGroup,
            new Border { Height = 8 },
            _groupsHost);

        // The content deferral lasts only until ReloadAsync finishes. The override sync is started
        // without awaiting, so group rows can appear with local modes and redraw once the server
        // modes arrive.
        Loaded += async (_, _) =>
        {
            using var defer = _host.DeferContent();
            await ReloadAsync();
            _ = SyncOverridesFromServerAsync();
        };
    }

    /// <summary>
    /// Contacts are loaded first. If the dependents call fails, the set is emptied and the rest
    /// goes on. If loading contacts fails, the picker and group rows keep their old content and the
    /// message goes to the status line.
    /// </summary>
    private async Task ReloadAsync()
    {
        try
        {
            _contacts = (await _api.GetContactsAsync()).ToList();
            try
            {
                _dependentUins = (await _api.GetDependentsAsync()).Select(d => d.Uin).Where(u => u > 0).ToHashSet();
            }
            catch
            {
                _dependentUins = [];
            }

            FillContactCombo();
            RebuildGroups();
        }
        catch (Exception ex)
        {
            _host.SetStatus(ex.Message, true);
        }
    }

    /// <summary>
    /// Failures of the owner's callback are swallowed, so a change that already succeeded on the
    /// server is never reported as an error here.
    /// </summary>
    private async Task NotifyChangedAsync()
    {
        try
        {
            await _onChanged();
        }
        catch
        {
            // ignore
        }
    }

    /// <summary>
    /// Sorts by DisplayName, then Alias, then empty, lower-cased in the current culture, with
    /// ContactUin breaking ties. Two contacts that both lack names are therefore ordered by UIN.
    /// </summary>
    private void FillContactCombo()
    {
        var picks = _contacts
            .OrderBy(c => (c.DisplayName ?? c.Alias ?? "").ToLower(CultureInfo.CurrentCulture))
            .ThenBy(c => c.ContactUin)
            .Select(c => new ContactPick(c))
            .ToList();
        _contactCombo.ItemsSource = picks;

        if (picks.Count == 0)
        {
            _selectedId = null;
            _contactCombo.SelectedItem = null;
        }
        else
        {
            // Keeps the previous selection if that id is still in the list. Otherwise it falls
            // back to the first item, for example after the selected contact was deleted.
            var current = picks.FirstOrDefault(p => p.Id == _selectedId) ?? picks[0];
            _selectedId = current.Id;
            // Setting SelectedItem may raise SelectionChanged, which stores the same id again. The
            // explicit RefreshEditButtons below covers the case where no event fires.
            _contactCombo.SelectedItem = current;
        }

        RefreshEditButtons();
    }

    /// <summary>
    /// The card button needs a contact that isn't marked RemovedFromContacts. Delete only needs a
    /// selection, so a removed contact can still be deleted for good.
    /// </summary>
    private void RefreshEditButtons()
    {
        var sel = SelectedContact();
        _cardBtn.IsEnabled = sel != null && sel.RemovedFromContacts != true;
        _deleteBtn.IsEnabled = sel != null;
        _contactCombo.IsEnabled = _contacts.Count > 0;
    }

    /// <summary>
    /// Looks the contact up in the current _contacts, so after a reload a stale id yields null and
    /// disables the edit buttons.
    /// </summary>
    private ContactDto? SelectedContact()
    {
        if (_selectedId is not { } id) return null;
        return _contacts.FirstOrDefault(c => c.Id == id);
    }

    /// <summary>Группы из данных контактов и известные группы хранилища.</summary>
    private IReadOnlyList<string> GroupNames() =>
        _contacts.Select(c => (c.GroupName ?? "").Trim())
            .Where(n => n.Length > 0)
            .Concat(_groups.KnownGroups)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

    /// <summary>
    /// Clears and recreates every group row. It runs after each reload, after a server sync and
    /// after each mode click, so rows always show the store's current modes.
    /// </summary>
    private void RebuildGroups()
    {
        _groupsHost.Children.Clear();
        var names = GroupNames();
        if (names.Count == 0)
        {
            _groupsHost.Children.Add(MenuDialogShell.Hint(
                "Пока нет групп — создайте группу кнопкой выше, укажите при добавлении контакта или в настройках контакта."));
            return;
        }

        foreach (var name in names)
            _groupsHost.Children.Add(BuildGroupRow(name));
    }

    /// <summary>Строка группы: название слева, справа — [Контакты], режим уведомлений и удаление группы.</summary>
    private UIElement BuildGroupRow(string groupName)
    {
        // Read once for drawing. The click handler reads the store again, so cycling always starts
        // from the stored value rather than from this snapshot.
        var mode = _groups.GetNotifyMode(groupName);

        // LastChildFill makes the name panel, added last, take the space left of the right-docked
        // actions, so the two children have to be added in this order.
        var card = new DockPanel { LastChildFill = true };

        var actions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        DockPanel.SetDock(actions, Dock.Right);
        var openBtn = Chip("ContactList.svg", "Контакты");
        openBtn.Click += (_, _) => OpenGroupSettings(groupName);
        var ringHost = NotifySwitch(mode, () =>
        {
            // The next mode is saved locally before the server call, so the rebuilt row shows it
            // at once. If the server write fails, that failure is ignored and the local mode
            // stays.
            var next = ContactGroupsStore.Cycle(_groups.GetNotifyMode(groupName));
            _groups.SetNotifyMode(groupName, next);
            _ = PutOverrideAsync(groupName, next);
            RebuildGroups();
        });
        var delBtn = Chip("CircleCancel.svg", "Удалить");
        delBtn.Click += (_, _) => OpenDeleteGroup(groupName);
        actions.Children.Add(openBtn);
        actions.Children.Add(ringHost);
        actions.Children.Add(delBtn);

        var left = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        left.Children.Add(new SvgIcon
        {
            Source = MenuDialogShell.IconPack("Group.svg"),
            Width = 28,
            Height = 28,
            Margin = new Thickness(0, 0, 8, 0),
            IconBrush = MenuDialogShell.Accent
        });
        left.Children.Add(new TextBlock
        {
            Text = groupName,
            FontWeight = FontWeights.SemiBold,
            FontSize = 13,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxWidth = 160
        });

        card.Children.Add(actions);
        card.Children.Add(left);

        return new Border
        {
            Background = MenuDialogShell.Panel,
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(10),
            Margin = new Thickness(0, 0, 0, 8),
            Child = card
        };
    }

    /// <summary>
    /// Also used by ScanQr with a UIN from the QR code, which is set directly in the box and so
    /// skips the typing filter.
    /// </summary>
    private void OpenManualAdd(string? prefillUin = null)
    {
        var (dlg, host) = Nested("Добавить по UIN", "Input.svg", true, "Добавить", 400);
        var uinBox = MenuDialogShell.FieldBox(false);
        // Blocks typed input that contains any non-digit, including spaces and minus signs.
        uinBox.PreviewTextInput += (_, e) => e.Handled = e.Text.Any(ch => !char.IsDigit(ch));
        // Pasted text is rejected as a whole if it has any non-digit. Non-text data is let through
        // to the box's default handling.
        DataObject.AddPastingHandler(uinBox, (_, e) =>
        {
            if (!e.DataObject.GetDataPresent(DataFormats.Text)) return;
            if ((e.DataObject.GetData(DataFormats.Text) as string ?? "").Any(ch => !char.IsDigit(ch)))
                e.CancelCommand();
        });
        if (!string.IsNullOrWhiteSpace(prefillUin))
            uinBox.Text = prefillUin;
        var comment = MenuDialogShell.FieldBox(true);
        comment.MinHeight = 64;
        comment.MaxHeight = 110;

        host.OnSaveAsync = async () =>
        {
            // Digits only can still overflow: a 20-digit value fails TryParse and gets the same
            // "enter UIN" message as an empty box.
            if (!long.TryParse(uinBox.Text.Trim(), out var uin))
                throw new InvalidOperationException("Укажите UIN");
            // The session's own UIN is compared only when it is set. Both checks throw out of the
            // save callback instead of calling the server.
            if (App.Services.GetRequiredService<SessionStore>().State.Uin is { } own && own == uin)
                throw new InvalidOperationException("Это ваш собственный UIN");
            // A blank comment is sent as null rather than as whitespace. The second argument is
            // always null from this form.
            await _api.AddContactAsync(uin, null, string.IsNullOrWhiteSpace(comment.Text) ? null : comment.Text);
            // The dialog is closed before the reload, so a reload error shows on the main window's
            // status line and not in a dialog that is already gone.
            dlg.Close();
            _host.SetStatus("Запрос на добавление отправлен");
            await ReloadAsync();
            await NotifyChangedAsync();
        };

        host.AddBody(
            MenuDialogShell.Hint("Пользователю будет направлен запрос на добавление в контакты. В поле комментария укажите информацию, которая поможет пользователю узнать, от кого запрос."),
            MenuDialogShell.FieldLabel("UIN"),
            uinBox,
            MenuDialogShell.FieldLabel("Комментарий к запросу", 8),
            comment);
        dlg.ShowDialog();
    }

    /// <summary>
    /// Opens the scanner modally. Cancelling or reading nothing returns silently, while an
    /// unparsable payload or the user's own UIN shows an error on the main status line.
    /// </summary>
    private void ScanQr()
    {
        var win = new ContactQrScannerWindow { Owner = this };
        MenuDialogSizing.BindOwner(win);
        if (win.ShowDialog() != true || string.IsNullOrWhiteSpace(win.DecodedText))
            return;

        var uin = ContactQrCodec.ParseUinFromQrText(win.DecodedText);
        if (uin is not { } parsed)
        {
            _host.SetStatus("Неверный QR-код", true);
            return;
        }

        if (App.Services.GetRequiredService<SessionStore>().State.Uin is { } own && own == parsed)
        {
            _host.SetStatus("Это ваш собственный UIN", true);
            return;
        }

        // Formatted with the invariant culture so the prefill is plain digits. The user still
        // confirms the add and can enter a comment.
        OpenManualAdd(parsed.ToString(CultureInfo.InvariantCulture));
    }

    private void OpenContactCard()
    {
        // Repeats the button's enabled rules, so a contact removed from the list never opens a
        // card.
        if (SelectedContact() is not { } c) return;
        if (c.RemovedFromContacts == true) return;

        var (dlg, host) = Nested("Карточка контакта", "ContactList.svg", true, "Сохранить");
        var alias = MenuDialogShell.FieldBox(false);
        alias.Text = c.Alias ?? "";
        var group = MenuDialogShell.FieldBox(false);
        group.Text = c.GroupName ?? "";
        var note = MenuDialogShell.FieldBox(true);
        note.MinHeight = 72;
        note.Text = c.Note ?? "";

        var avatar = new CachedRemoteImage
        {
            Width = 72,
            Height = 72,
            CornerRadius = new CornerRadius(36),
            HorizontalAlignment = HorizontalAlignment.Left,
            SourceUrl = MenuDialogShell.AbsoluteMediaUrl(c.AvatarUrl),
            Margin = new Thickness(0, 0, 0, 10)
        };

        host.OnSaveAsync = async () =>
        {
            var groupTrim = group.Text.Trim();
            // Moving a contact into the family group is refused, but saving a contact already in
            // it with that group unchanged is allowed. For example, "семья" on a contact in "Work"
            // throws, while leaving "Семья" on a family member passes.
            if (groupTrim.Equals(FamilyGroup, StringComparison.OrdinalIgnoreCase) &&
                !(c.GroupName ?? "").Trim().Equals(FamilyGroup, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException("Группа «Семья» управляется в меню «Моя семья»");
            }

            // An empty group field is sent as a null group with the clear flag set. Otherwise the
            // trimmed name is sent and also recorded as a known group.
            var clear = groupTrim.Length == 0;
            // The alias is trimmed but the note is sent exactly as typed.
            await _api.UpdateContactAsync(c.Id, alias.Text.Trim(), clear ? null : groupTrim, clear, note.Text);
            if (!clear) _groups.AddKnown(groupTrim);
            dlg.Close();
            _host.SetStatus("Сохранено");
            await ReloadAsync();
            await NotifyChangedAsync();
        };

        host.AddBody(
            avatar,
            new TextBlock
            {
                Text = c.DisplayName ?? $"UIN {c.ContactUin}",
                FontWeight = FontWeights.SemiBold,
                FontSize = 15,
                Margin = new Thickness(0, 0, 0, 2)
            },
            new TextBlock
            {
                Text = $"UIN {c.ContactUin}",
                FontSize = 12,
                Foreground = MenuDialogShell.TextMuted,
                Margin = new Thickness(0, 0, 0, 10)
            },
            MenuDialogShell.Hint("Очистите имя в списке, чтобы снова показывать имя из профиля."),
            MenuDialogShell.FieldLabel("Имя в списке"),
            alias,
            MenuDialogShell.FieldLabel("Группа", 8),
            group,
            MenuDialogShell.FieldLabel("Заметка", 8),
            note);
        dlg.ShowDialog();
    }

    /// <summary>
    /// Has no save button. Each of the two buttons deletes at once with its own keepHistory value.
    /// </summary>
    private void OpenDeleteContact()
    {
        if (SelectedContact() is not { } c) return;

        var (dlg, host) = Nested("Удаление контакта", "delete.svg", false, "Применить", 400);
        var keepBtn = MenuDialogShell.GlassButton("Сохранить историю", true, 108);
        keepBtn.HorizontalAlignment = HorizontalAlignment.Stretch;
        var removeBtn = MenuDialogShell.GlassButton("Удалить без сохранения", false, 108);
        removeBtn.HorizontalAlignment = HorizontalAlignment.Stretch;
        removeBtn.Foreground = Brushes.IndianRed;
        removeBtn.Margin = new Thickness(0, 8, 0, 0);

        keepBtn.Click += async (_, _) => await RemoveContactAsync(c, true, dlg, host);
        removeBtn.Click += async (_, _) => await RemoveContactAsync(c, false, dlg, host);

        host.AddBody(
            MenuDialogShell.Hint("Сохранить историю переписки?"),
            keepBtn,
            removeBtn);
        dlg.ShowDialog();
    }

    /// <summary>
    /// On failure the error goes to the nested dialog's status and the dialog stays open, so the
    /// user can try the other option. On success the main window shows a message that depends on
    /// keepHistory.
    /// </summary>
    private async Task RemoveContactAsync(ContactDto c, bool keepHistory, Window dlg, MenuDialogShell.Host host)
    {
        if (_busy) return;
        _busy = true;
        try
        {
            await _api.DeleteContactAsync(c.Id, keepHistory);
            dlg.Close();
            _host.SetStatus(keepHistory ? "Контакт убран из списка, переписка сохранена" : "Контакт удалён");
            await ReloadAsync();
            await NotifyChangedAsync();
        }
        catch (Exception ex)
        {
            host.SetStatus(ex.Message, true);
        }
        finally
        {
            _busy = false;
        }
    }

    // ---------------- groups ----------------

    private void OpenCreateGroup()
    {
        // Pick state lives in the selected set, updated by checkbox events. Unticking removes the
        // id again.
        var (dlg, host) = Nested("Новая группа контактов", "AddGroup.svg", true, "Создать");
        var nameBox = MenuDialogShell.FieldBox(false);
        var picksHost = new StackPanel();
        var selected = new HashSet<long>();
        if (_contacts.Count == 0)
        {
            picksHost.Children.Add(MenuDialogShell.Hint("Нет контактов. Добавьте контакты, чтобы включить их в группу."));
        }
        else
        {
            var scroll = new ScrollViewer { MaxHeight = 240, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            var list = new StackPanel();
            // Ordered by Title in a case-insensitive current-culture sort, the same order the
            // group member lists use.
            foreach (var c in _contacts.OrderBy(x => x.Title, StringComparer.CurrentCultureIgnoreCase))
            {
                var id = c.Id;
                var chk = new CheckBox { Content = c.Title, Margin = new Thickness(0, 4, 0, 4), VerticalContentAlignment = VerticalAlignment.Center };
                chk.Checked += (_, _) => selected.Add(id);
                chk.Unchecked += (_, _) => selected.Remove(id);
                list.Children.Add(chk);
            }

            scroll.Content = list;
            picksHost.Children.Add(scroll);
        }

        host.OnSaveAsync = async () =>
        {
            var name = nameBox.Text.Trim();
            if (name.Length == 0) throw new InvalidOperationException("Введите название группы");
            if (name.Equals(FamilyGroup, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Группа «Семья» задаётся в «Моя семья»");
            // The name is recorded before any member update, so the group appears even with no
            // contacts picked. If an update fails partway, the group and the earlier assignments
            // remain.
            _groups.AddKnown(name);
            foreach (var id in selected)
            {
                // Contacts are looked up in _contacts when saving. Each is sent its current alias
                // and the new group, one awaited call after another.
                if (_contacts.FirstOrDefault(x => x.Id == id) is { } c)
                    await _api.UpdateContactAsync(id, c.Alias, name, false);
            }

            dlg.Close();
            await ReloadAsync();
            await NotifyChangedAsync();
        };

        host.AddBody(
            MenuDialogShell.FieldLabel("Название группы"),
            nameBox,
            MenuDialogShell.Hint("Например: Работа"),
            MenuDialogShell.FieldLabel("Добавить контакты в группу", 8),
            picksHost);
        dlg.ShowDialog();
    }

    /// <summary>
    /// Adding members takes effect at once, one contact per click. The save button only renames the
    /// group.
    /// </summary>
    private void OpenGroupSettings(string groupName)
    {
        var (dlg, host) = Nested("Группа контактов", "Group.svg", true, "Сохранить", 440);
        var nameBox = MenuDialogShell.FieldBox(false);
        nameBox.Text = groupName;

        var membersHost = new StackPanel();
        var pick = new ComboBox { Margin = new Thickness(0, 0, 0, 8) };
        StyleContactCombo(pick);
        var addBtn = MenuDialogShell.GlassButton("Добавить", true, 96);
        var addEmpty = MenuDialogShell.Hint("");

        // Recomputes members and addable contacts from _contacts. It is called after each add and,
        // through MemberRow's refresh, after each removal, once ReloadAsync has updated the list.
        void RebuildMembers()
        {
            membersHost.Children.Clear();

            var inGroup = _contacts.Where(c => (c.GroupName ?? "").Trim().Equals(groupName, StringComparison.OrdinalIgnoreCase))
                .OrderBy(c => c.Title, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
            if (inGroup.Count == 0)
            {
                membersHost.Children.Add(MenuDialogShell.Hint("В группе пока никого нет"));
            }
            else
            {
                membersHost.Children.Add(MenuDialogShell.SectionTitle($"Контакты в группе ({inGroup.Count})"));
                foreach (var c in inGroup)
                    membersHost.Children.Add(MemberRow(c, groupName, host, RebuildMembers));
            }

            var isFamily = groupName.Equals(FamilyGroup, StringComparison.OrdinalIgnoreCase);
            // Any contact not already in this group can be added, including contacts in another
            // group, which are moved. For the family group, dependent accounts are left out.
            var canAdd = _contacts.Where(contact =>
            {
                var inThis = (contact.GroupName ?? "").Trim().Equals(groupName, StringComparison.OrdinalIgnoreCase);
                var isDependent = contact.IsDependentOfMe == true || _dependentUins.Contains(contact.ContactUin);
                return !inThis && (!isFamily || !isDependent);
            }).OrderBy(c => c.Title, StringComparer.CurrentCultureIgnoreCase).Select(c => new ContactPick(c)).ToList();

            pick.ItemsSource = canAdd;
            pick.SelectedItem = canAdd.FirstOrDefault();
            pick.IsEnabled = canAdd.Count > 0;
            addBtn.IsEnabled = canAdd.Count > 0;
            addEmpty.Text =
                canAdd.Count == 0
                    ? isFamily
                        ? "Нет контактов, которые можно добавить в «Семью»"
                        : "Все контакты уже распределены, новых для добавления нет"
                    : "";
            addEmpty.Visibility = canAdd.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        addBtn.Click += async (_, _) =>
        {
            if (pick.SelectedItem is not ContactPick p) return;
            try
            {
                // Keeps the contact's alias and sends the group by its original name. Errors go to
                // both the main and the nested status lines.
                await _api.UpdateContactAsync(p.Id, p.Source.Alias, groupName, false);
                await ReloadAsync();
                await NotifyChangedAsync();
                RebuildMembers();
            }
            catch (Exception ex)
            {
                _host.SetStatus(ex.Message, true);
                host.SetStatus(ex.Message, true);
            }
        };

        host.OnSaveAsync = async () =>
        {
            var name = nameBox.Text.Trim();
            // An empty name or an exactly equal name closes without changes. The comparison is
            // ordinal, so changing only the case, such as "work" to "Work", still counts as a
            // rename.
            if (name.Length == 0 || name.Equals(groupName, StringComparison.Ordinal))
            {
                dlg.Close();
                return;
            }

            // Members are found case-insensitively and updated one by one with alias and note
            // resent. The store is renamed only after every update succeeded.
            var inGroup = _contacts.Where(c => (c.GroupName ?? "").Trim().Equals(groupName, StringComparison.OrdinalIgnoreCase)).ToList();
            foreach (var c in inGroup)
                await _api.UpdateContactAsync(c.Id, c.Alias, name, false, c.Note);
            _groups.RenameKnown(groupName, name);
            dlg.Close();
            await ReloadAsync();
            await NotifyChangedAsync();
        };

        RebuildMembers();
        host.AddBody(
            new TextBlock
            {
                Text = "Текущее название: " + groupName,
                FontSize = 12,
                Foreground = MenuDialogShell.TextMuted,
                Margin = new Thickness(0, 0, 0, 8)
            },
            MenuDialogShell.FieldLabel("Название группы"),
            nameBox,
            MenuDialogShell.SectionTitle("Добавить контакты", 12),
            pick,
            addBtn,
            addEmpty,
            membersHost);
        dlg.ShowDialog();
    }

    /// <summary>
    /// In the family group a dependent account gets a label instead of a remove button, so it can't
    /// be taken out here.
    /// </summary>
    private UIElement MemberRow(ContactDto c, string groupName, MenuDialogShell.Host host, Action refresh)
    {
        var isFamily = groupName.Equals(FamilyGroup, StringComparison.OrdinalIgnoreCase);
        var isDependent = c.IsDependentOfMe == true || _dependentUins.Contains(c.ContactUin);
        var lockFamilyMember = isFamily && isDependent;

        var row = new DockPanel();
        if (lockFamilyMember)
        {
            var dependentLabel = new TextBlock
            {
                Text = "Зависимый аккаунт",
                Foreground = MenuDialogShell.TextMuted,
                FontSize = 11,
                VerticalAlignment = VerticalAlignment.Center
            };
            DockPanel.SetDock(dependentLabel, Dock.Right);
            row.Children.Add(dependentLabel);
        }
        else
        {
            var remove = MenuDialogShell.GlassButton("Убрать из группы", false, 120);
            DockPanel.SetDock(remove, Dock.Right);
            remove.Click += async (_, _) =>
            {
                try
                {
                    // Clears the group by sending null with the clear flag, keeping the alias,
                    // then reloads and redraws the member list through refresh.
                    await _api.UpdateContactAsync(c.Id, c.Alias, null, true);
                    await ReloadAsync();
                    await NotifyChangedAsync();
                    refresh();
                }
                catch (Exception ex)
                {
                    host.SetStatus(ex.Message, true);
                }
            };
            row.Children.Add(remove);
        }

        var stack = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
        stack.Children.Add(new TextBlock { Text = c.Title, FontWeight = FontWeights.SemiBold, FontSize = 13 });
        stack.Children.Add(new TextBlock { Text = $"UIN {c.ContactUin}", FontSize = 11, Foreground = MenuDialogShell.TextMuted });
        row.Children.Add(stack);

        return new Border
        {
            Background = MenuDialogShell.Panel,
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(10, 8, 8, 8),
            Margin = new Thickness(0, 4, 0, 4),
            Child = row
        };
    }

    /// <summary>
    /// Strips the group from each member in turn, then drops it from the store. If any update
    /// fails, the store keeps the group and the dialog stays open.
    /// </summary>
    private void OpenDeleteGroup(string groupName)
    {
        var (dlg, host) = Nested("Удалить группу?", "CircleCancel.svg", true, "Удалить", 400);
        host.OnSaveAsync = async () =>
        {
            var inGroup = _contacts.Where(c => (c.GroupName ?? "").Trim().Equals(groupName, StringComparison.OrdinalIgnoreCase)).ToList();
            foreach (var c in inGroup)
                await _api.UpdateContactAsync(c.Id, c.Alias, null, true);
            _groups.RemoveKnown(groupName);
            dlg.Close();
            await ReloadAsync();
            await NotifyChangedAsync();
        };
        host.AddBody(MenuDialogShell.Hint($"У контактов будет снята группа «{groupName}». Сами контакты не удаляются."));
        dlg.ShowDialog();
    }

    // ---------------- server sync ----------------

    private async Task SyncOverridesFromServerAsync()
    {
        try
        {
            _groups.MergeServerOverrides(await _api.GetMessengerNotificationOverridesAsync());
            RebuildGroups();
        }
        catch
        {
            // ignore
        }
    }

    /// <summary>
    /// Started without awaiting from the mode switch. Failures are dropped, so the server can
    /// disagree with the local mode until a later sync.
    /// </summary>
    private async Task PutOverrideAsync(string key, string mode)
    {
        try
        {
            await _api.PutMessengerNotificationOverrideAsync(key, mode);
        }
        catch
        {
            // ignore
        }
    }

    // ---------------- helpers ----------------

    private (Window dlg, MenuDialogShell.Host host) Nested(
        string title,
        string icon,
        bool showSave,
        string saveLabel = "Применить",
        double width = 420)
    {
        var dlg = new Window
        {
            Title = title,
            Owner = this,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        var host = MenuDialogShell.Attach(dlg, title, icon, showSave, showSave ? "Отмена" : "Закрыть", saveLabel, width);
        // Placed in the work area after the shell is attached, presumably once the content and
        // width are set.
        MenuDialogSizing.PlaceInWorkArea(dlg);
        return (dlg, host);
    }

    /// <summary>Крупная кнопка-плитка с иконкой и подписью.</summary>
    private static Button AddTile(string icon, string label, Action onClick)
    {
        var stack = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
        stack.Children.Add(new SvgIcon
        {
            Source = MenuDialogShell.IconPack(icon),
            Width = 40,
            Height = 40,
            HorizontalAlignment = HorizontalAlignment.Center,
            IconBrush = MenuDialogShell.Accent
        });
        stack.Children.Add(new TextBlock
        {
            Text = label,
            FontWeight = FontWeights.SemiBold,
            FontSize = 13,
            TextAlignment = TextAlignment.Center,
            Margin = new Thickness(0, 10, 0, 0),
            TextWrapping = TextWrapping.Wrap
        });

        var b = MenuDialogShell.GlassButton(stack, true);
        b.MinHeight = 112;
        b.HorizontalAlignment = HorizontalAlignment.Stretch;
        b.Padding = new Thickness(10, 18, 10, 18);
        b.Click += (_, _) => onClick();
        return b;
    }

    /// <summary>
    /// Full-width button with the icon beside the label. Used for creating a group.
    /// </summary>
    private static Button AddWideAction(string icon, string label, Action onClick)
    {
        var stack = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
        stack.Children.Add(new SvgIcon
        {
            Source = MenuDialogShell.IconPack(icon),
            Width = 28,
            Height = 28,
            Margin = new Thickness(0, 0, 10, 0),
            IconBrush = MenuDialogShell.Accent,
            VerticalAlignment = VerticalAlignment.Center
        });
        stack.Children.Add(new TextBlock
        {
            Text = label,
            FontWeight = FontWeights.SemiBold,
            FontSize = 13,
            VerticalAlignment = VerticalAlignment.Center
        });
        var btn = MenuDialogShell.GlassButton(stack, true);
        btn.HorizontalAlignment = HorizontalAlignment.Stretch;
        btn.Padding = new Thickness(14, 14, 14, 14);
        btn.Click += (_, _) => onClick();
        return btn;
    }

    /// <summary>
    /// Compact 32-pixel button for group rows. The caller wires Click itself, unlike AddTile and
    /// AddWideAction.
    /// </summary>
    private static Button Chip(string icon, string label)
    {
        var stack = new StackPanel { Orientation = Orientation.Horizontal };
        stack.Children.Add(new SvgIcon
        {
            Source = MenuDialogShell.IconPack(icon),
            Width = 16,
            Height = 16,
            Margin = new Thickness(0, 0, 4, 0),
            VerticalAlignment = VerticalAlignment.Center
        });
        stack.Children.Add(new TextBlock { Text = label, FontSize = 11, VerticalAlignment = VerticalAlignment.Center });
        var b = MenuDialogShell.GlassButton(stack, false, 0, 32);
        b.Padding = new Thickness(8, 0, 8, 0);
        b.Margin = new Thickness(4, 0, 0, 0);
        return b;
    }

    /// <summary>Небольшая кнопка-иконка без рамки.</summary>
    private static Button IconAction(string icon, string tip, Brush tint)
    {
        return new Button
        {
            Width = 40,
            Height = 40,
            Margin = new Thickness(4, 0, 0, 0),
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Cursor = Cursors.Hand,
            ToolTip = tip,
            VerticalAlignment = VerticalAlignment.Center,
            Content = new SvgIcon { Source = MenuDialogShell.IconPack(icon), Width = 20, Height = 20, IconBrush = tint }
        };
    }

    /// <summary>
    /// Переключатель режима уведомлений: со звуком / без звука / выключены.
    /// </summary>
    private static UIElement NotifySwitch(string mode, Action onCycle)
    {
        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(4, 0, 0, 0),
            Cursor = Cursors.Hand,
            ToolTip = "Уведомления: со звуком, без звука или выключены. Нажмите, чтобы переключить."
        };

        void AddIcon(string icon, bool active) =>
            row.Children.Add(new SvgIcon
            {
                Source = MenuDialogShell.IconPack(icon),
                Width = 16,
                Height = 16,
                Margin = new Thickness(3, 0, 3, 0),
                IconBrush = active ? MenuDialogShell.Accent : MenuDialogShell.TextMuted
            });

        AddIcon("unmute.svg", mode == "normal");
        AddIcon("mute.svg", mode == "silent");
        AddIcon("CircleCancel.svg", mode == "off");

        var cap = new Border
        {
            CornerRadius = new CornerRadius(16),
            BorderBrush = MenuDialogShell.Stroke,
            BorderThickness = new Thickness(1.5),
            Padding = new Thickness(6, 4, 6, 4),
            Background = MenuDialogShell.Strong,
            Child = row,
            Cursor = Cursors.Hand
        };
        cap.MouseLeftButtonUp += (_, _) => onCycle();
        return cap;
    }

    /// <summary>
    /// Shared by the main picker and the group-settings picker, so both show an avatar and title
    /// per item through the same template.
    /// </summary>
    private static void StyleContactCombo(ComboBox combo)
    {
        combo.MinHeight = 44;
        combo.Padding = new Thickness(6);
        combo.BorderBrush = MenuDialogShell.Stroke;
        combo.Background = Brushes.White;
        combo.HorizontalAlignment = HorizontalAlignment.Stretch;
        combo.ItemTemplate = ContactItemTemplate();
    }

    /// <summary>
    /// Builds the item template in code with FrameworkElementFactory. The avatar is docked left and
    /// the title fills the rest, both bound by name to ContactPick properties.
    /// </summary>
    private static DataTemplate ContactItemTemplate()
    {
        var panel = new FrameworkElementFactory(typeof(DockPanel));
        var avatar = new FrameworkElementFactory(typeof(CachedRemoteImage));
        avatar.SetValue(FrameworkElement.WidthProperty, 32d);
        avatar.SetValue(FrameworkElement.HeightProperty, 32d);
        avatar.SetValue(Border.CornerRadiusProperty, new CornerRadius(16));
        avatar.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 2, 8, 2));
        avatar.SetBinding(CachedRemoteImage.SourceUrlProperty, new System.Windows.Data.Binding(nameof(ContactPick.AvatarUrl)));
        avatar.SetValue(DockPanel.DockProperty, Dock.Left);

        var title = new FrameworkElementFactory(typeof(TextBlock));
        title.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding(nameof(ContactPick.Title)));
        title.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        title.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
        title.SetValue(TextBlock.FontSizeProperty, 13d);

        panel.AppendChild(avatar);
        panel.AppendChild(title);
        return new DataTemplate(typeof(ContactPick)) { VisualTree = panel };
    }

    /// <summary>
    /// Picker item that wraps a ContactDto. The avatar URL is resolved once when the item is built,
    /// not on each binding.
    /// </summary>
    private sealed class ContactPick
    {
        public ContactPick(ContactDto source)
        {
            Source = source;
            AvatarUrl = MenuDialogShell.AbsoluteMediaUrl(source.AvatarUrl);
        }

        public ContactDto Source { get; }

        public long Id => Source.Id;

        public string Title => Source.Title;

        public string AvatarUrl { get; }

        /// <summary>
        /// Returns Title so the item reads as the contact's name wherever the combo box turns it
        /// into text.
        /// </summary>
        public override string ToString() => Title;
    }
}
