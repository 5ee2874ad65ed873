/*
 * Main contact-list view model. It keeps in-memory snapshots of chats, contacts and dependent
 * accounts, fills them first from the per-user disk cache and then from the API, and projects the
 * selected section plus the text filter into Items. Server-sent events are marshalled onto the WPF
 * dispatcher. There they deduplicate new messages, are forwarded to open chat windows, schedule
 * list refreshes, update presence and raise toasts. Changing Section or Filter calls Rebuild,
 * which also recomputes the tab badges. InitializeAsync runs once per memoized task, and
 * InvalidateInitialization resets that task and makes any running prefetch stale.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Ralvadex.Messenger.Api;
using Ralvadex.Messenger.App.Services;
using Ralvadex.Messenger.Core.Cache;
using Ralvadex.Messenger.Core.Models;
using Ralvadex.Messenger.Core.Sync;
using Ralvadex.Messenger.App.Windows;

namespace Ralvadex.Messenger.App.ViewModels;

public partial class ContactListViewModel : ObservableObject
{
    /// <summary>
    /// Pack URI prefix for embedded resources; every menu and section icon is this prefix plus a
    /// file name.
    /// </summary>
    private const string IconPack = "pack://application:,,,/Assets/icons/";

    private readonly BffClient _api;
    private readonly SessionStore _session;
    private readonly JsonDiskCache _cache;
    private readonly WindowManager _windows;
    private readonly MessengerSseClient _sse;
    private readonly ToastService _toasts;
    /// <summary>
    /// Memoized startup task. InitializeAsync hands back the same task, even a faulted one, until
    /// InvalidateInitialization clears it.
    /// </summary>
    private System.Threading.Tasks.Task? _initializeTask;
    /// <summary>
    /// Prefetch generation. Each prefetch run stores the value it incremented to. Any later
    /// increment, from a new prefetch or from InvalidateInitialization, makes the older run stop
    /// before fetching or saving.
    /// </summary>
    private int _prefetchGen;

    [ObservableProperty] private string _title = "Dranelor";
    [ObservableProperty] private string _connection = "";
    [ObservableProperty] private string _filter = "";
    [ObservableProperty] private ListSectionKind _section = ListSectionKind.Feed;
    [ObservableProperty] private string _statusText = "";
    [ObservableProperty] private string _profileName = "";
    [ObservableProperty] private string _profileStatus = "Без статуса";
    [ObservableProperty] private string? _profileStatusSmileUrl;
    [ObservableProperty] private string _profileInitial = "?";
    [ObservableProperty] private string? _profileAvatar;
    /// <summary>
    /// True only while the Family tab is selected, visible and disabled. Rebuild recomputes it, and
    /// OpenSelected uses it to refuse opening chats or contacts.
    /// </summary>
    [ObservableProperty] private bool _familySectionBlocked;

    public ObservableCollection<ListItemVm> Items { get; } = new();
    public ObservableCollection<MenuItemVm> MenuPrimary { get; } = new();
    public ObservableCollection<MenuItemVm> MenuSecondary { get; } = new();
    public ObservableCollection<SectionNavVm> SectionNav { get; } = new();

    /// <summary>
    /// These snapshots are replaced wholesale by hydration and refresh. Only presence events in
    /// OnSse mutate entries in place.
    /// </summary>
    private List<ChatDto> _chats = new();
    private List<ContactDto> _contacts = new();
    private List<DependentAccountDto> _dependents = new();
    /// <summary>
    /// Family settings from the last UserDto applied. While this is null the Family tab is hidden.
    /// </summary>
    private UserFamilyDto? _family;
    private bool _familyModeEnabled;

    public ContactListViewModel(
        BffClient api,
        SessionStore session,
        JsonDiskCache cache,
        WindowManager windows,
        MessengerSseClient sse,
        ToastService toasts)
    {
        _api = api;
        _session = session;
        _cache = cache;
        _windows = windows;
        _sse = sse;
        _toasts = toasts;
        // Both handlers re-dispatch onto the UI thread before touching observable state.
        _sse.EventReceived += OnSse;
        _sse.ConnectionChanged += OnSseConnectionChanged;
        // Order matters: the profile is applied first, then the menus, then the tabs are built
        // before selection and badges are synced. At this point _family is still null, so the
        // Family tab is absent until ApplyMe runs.
        ApplyProfileFromSession();
        BuildMenu();
        BuildSectionNav();
        SyncSectionNavSelection();
    }

    private void OnSseConnectionChanged(string state)
    {
        System.Windows.Application.Current.Dispatcher.BeginInvoke(() =>
        {
            // An empty state counts as offline, so the first "connected" after startup also
            // refreshes. Example: "" to "connected" refreshes, but "connected" to "connected" does
            // nothing extra.
            var wasOffline = Connection == "reconnecting" || Connection == "connecting" || Connection == "stopped" || Connection == "";
            Connection = state;
            if (state == "connected" && wasOffline)
            {
                // Fire-and-forget. RefreshAsync reports its own errors through StatusText.
                _ = RefreshAsync();
                _windows.SoftRefreshOpenChats();
            }
        });
    }

    private void ApplyProfileFromSession()
    {
        // A blank display name falls back to "UIN " followed by the number, which is empty when
        // Uin is null.
        ProfileName = string.IsNullOrWhiteSpace(_session.State.DisplayName)
            ? $"UIN {_session.State.Uin}"
            : _session.State.DisplayName;
        ProfileInitial = InitialOf(ProfileName);
        ProfileAvatar = AbsoluteUrl(_session.State.AvatarUrl);
        Title = "Dranelor";
    }

    private void BuildMenu()
    {
        MenuPrimary.Clear();
        MenuPrimary.Add(new MenuItemVm(IconPack + "CRMServices.svg", "Мой профиль", OpenProfileCommand));
        MenuPrimary.Add(new MenuItemVm(IconPack + "page.svg", "Моя страница", OpenMyPageCommand));
        MenuPrimary.Add(new MenuItemVm(IconPack + "Family.svg", "Моя семья", OpenFamilyCommand));
        MenuPrimary.Add(new MenuItemVm(IconPack + "ContactList.svg", "Управление контактами", OpenManageContactsCommand));
        MenuPrimary.Add(new MenuItemVm(IconPack + "Encryption.svg", "Безопасность", OpenSecurityCommand));
        MenuPrimary.Add(new MenuItemVm(IconPack + "Palette.svg", "Оформление", OpenAppearanceCommand));
        MenuPrimary.Add(new MenuItemVm(IconPack + "Notification.svg", "Уведомления", OpenNotificationsCommand));
        MenuPrimary.Add(new MenuItemVm(IconPack + "IDBadge.svg", "Мой статус", OpenStatusesCommand));
        MenuPrimary.Add(new MenuItemVm(IconPack + "AddGroup.svg", "Создать группу", OpenCreateGroupCommand));
        MenuPrimary.Add(new MenuItemVm(IconPack + "Megaphone.svg", "Создать канал", OpenCreateChannelCommand));

        MenuSecondary.Clear();
        MenuSecondary.Add(new MenuItemVm(IconPack + "msg.svg", "Написать в поддержку", OpenSupportCommand));
        MenuSecondary.Add(new MenuItemVm(IconPack + "Information.svg", "О приложении", OpenAboutCommand));
        MenuSecondary.Add(new MenuItemVm(IconPack + "exit.svg", "Выход", LogoutCommand, LogoutBrush));
    }

    /// <summary>
    /// Rebuilds the tab strip, with Family placed first only when visible. If the previously
    /// selected kind is no longer present, for example Family after it becomes hidden, selection
    /// falls back to Family when visible or else to Feed. Reassigning an unchanged Section does not
    /// raise OnSectionChanged.
    /// </summary>
    private void BuildSectionNav()
    {
        var prev = Section;
        SectionNav.Clear();
        if (IsFamilySectionVisible)
            SectionNav.Add(new SectionNavVm(ListSectionKind.Family, IconPack + "Family.svg", "Семья"));
        SectionNav.Add(new SectionNavVm(ListSectionKind.Feed, IconPack + "lenta.svg", "Лента"));
        SectionNav.Add(new SectionNavVm(ListSectionKind.Contacts, IconPack + "ContactList.svg", "Контакты"));
        SectionNav.Add(new SectionNavVm(ListSectionKind.Groups, IconPack + "Group.svg", "Сообщества"));
        SectionNav.Add(new SectionNavVm(ListSectionKind.Channels, IconPack + "Megaphone.svg", "Подписки"));
        SectionNav.Add(new SectionNavVm(ListSectionKind.Favorites, IconPack + "favourite.svg", "Избранное"));
        if (!SectionNav.Any(s => s.Kind == prev))
            Section = IsFamilySectionVisible ? ListSectionKind.Family : ListSectionKind.Feed;
        else
            Section = prev;
    }

    private bool IsFamilySectionVisible => _family?.SectionVisible == true;
    /// <summary>
    /// Visibility needs an explicit true, whereas enabled is assumed unless SectionEnabled is
    /// explicitly false.
    /// </summary>
    private bool IsFamilySectionEnabled => IsFamilySectionVisible && _family?.SectionEnabled != false;

    /// <summary>
    /// Union of positive UINs from contacts in the "Семья" group (case-insensitive) and from
    /// dependent accounts. It feeds the badge counts and the family calendar.
    /// </summary>
    private HashSet<long> FamilyUins()
    {
        var set = new HashSet<long>();
        foreach (var c in _contacts)
        {
            if (string.Equals(c.GroupName, "Семья", StringComparison.OrdinalIgnoreCase) && c.ContactUin > 0)
                set.Add(c.ContactUin);
        }
        foreach (var d in _dependents)
        {
            if (d.Uin > 0) set.Add(d.Uin);
        }
        return set;
    }

    [RelayCommand]
    private void SelectSection(ListSectionKind kind)
    {
        if (Section != kind) Section = kind;
    }

    /// <summary>
    /// The list is rebuilt on every change of the filter text.
    /// </summary>
    partial void OnFilterChanged(string value) => Rebuild();
    partial void OnSectionChanged(ListSectionKind value)
    {
        SyncSectionNavSelection();
        Rebuild();
    }

    /// <summary>
    /// The first call starts InitializeCoreAsync, and later calls share that task until
    /// InvalidateInitialization sets it back to null.
    /// </summary>
    public Task InitializeAsync() => _initializeTask ?? (_initializeTask = InitializeCoreAsync());

    public void InvalidateInitialization()
    {
        // Bumping the generation makes any prefetch still running from the previous session
        // discard its results.
        Interlocked.Increment(ref _prefetchGen);
        _initializeTask = null;
    }

    private async Task InitializeCoreAsync()
    {
        // Uin falls back to 0 when unknown. HydrateFromDiskAsync then loads nothing, and the cache
        // is filled only by the refresh.
        var uin = _session.State.Uin ?? 0;
        try
        {
            // Disk errors are swallowed so that a bad cache never blocks the network refresh
            // below. The Rebuild shows cached data before the network answers.
            _cache.MigrateLegacy(uin);
            await HydrateFromDiskAsync(uin);
            Rebuild();
        }
        catch { }

        // The smile catalog loads in the background, so status smiles may resolve only on a later
        // Rebuild.
        try { _ = SmileCatalog.Instance.EnsureLoadedAsync(); } catch { }
        await RefreshAsync();
    }

    public ChatDto? FindChat(long chatId)
    {
        // Non-positive ids never match any chat.
        if (chatId <= 0) return null;
        return _chats.FirstOrDefault(c => c.Id == chatId);
    }

    private async Task HydrateFromDiskAsync(long uin)
    {
        if (uin <= 0) return;
        var me = await _cache.LoadAsync<UserDto>(_cache.MeKey(uin));
        // Cached identity updates the in-memory session without saving it, because persistSession
        // is false.
        if (me != null) ApplyMe(me, persistSession: false);

        var profile = await _cache.LoadAsync<ProfileDto>(_cache.ProfileKey(uin));
        // The cached profile status applies only when the cached me has none, which includes the
        // case where me itself is missing.
        if (profile != null && string.IsNullOrWhiteSpace(me?.MessengerStatusText))
            ApplyMessengerStatus(profile.MessengerStatusText, profile.MessengerStatusSmileUrl);

        var cachedChats = await _cache.LoadAsync<List<ChatDto>>(_cache.ChatsKey(uin));
        var cachedContacts = await _cache.LoadAsync<List<ContactDto>>(_cache.ContactsKey(uin));
        if (cachedChats != null)
            _chats = cachedChats.Where(c => c.ShouldShowInChatList).ToList();
        if (cachedContacts != null)
            _contacts = cachedContacts;
        var cachedDeps = await _cache.LoadAsync<List<DependentAccountDto>>(_cache.DependentsKey(uin));
        if (cachedDeps != null)
            _dependents = cachedDeps;
    }

    /// <summary>
    /// A blank name or avatar never overwrites the session, but Family is replaced even with null,
    /// which hides the Family tab. The final BuildSectionNav may therefore change Section and
    /// trigger a Rebuild.
    /// </summary>
    private void ApplyMe(UserDto me, bool persistSession)
    {
        if (!string.IsNullOrWhiteSpace(me.DisplayName))
            _session.State.DisplayName = me.DisplayName;
        if (!string.IsNullOrWhiteSpace(me.AvatarUrl))
            _session.State.AvatarUrl = me.AvatarUrl;
        if (me.Uin is { } uin) _session.State.Uin = uin;
        if (me.Id is { } userId) _session.State.UserId = userId;
        _family = me.Family;
        _familyModeEnabled = me.FamilyModeEnabled == true;
        if (persistSession)
            _session.Save();
        ApplyProfileFromSession();
        ApplyMessengerStatus(me.MessengerStatusText, me.MessengerStatusSmileUrl);
        BuildSectionNav();
        SyncSectionNavSelection();
    }

    private void ApplyMessengerStatus(string? text, string? smileUrl)
    {
        ProfileStatus = string.IsNullOrWhiteSpace(text) ? "Без статуса" : text;
        // EnsureLocal starts caching the resolved smile image locally.
        ProfileStatusSmileUrl = ResolveStatusSmileUrl(smileUrl);
        if (!string.IsNullOrWhiteSpace(ProfileStatusSmileUrl))
            HttpImageCache.Shared.EnsureLocal(ProfileStatusSmileUrl!);
    }

    [RelayCommand]
    private async Task RefreshAsync()
    {
        // Me, profile and dependents are each optional, and their failures are ignored. Chats and
        // contacts are required: an exception there lands in the outer catch, which logs it and
        // shows the message in StatusText. If GetContactsAsync throws, _chats already holds the
        // new list but nothing is saved or rebuilt.
        StatusText = "Обновление…";
        try
        {
            var uin = _session.State.Uin ?? 0;
            try
            {
                var me = await _api.GetMeAsync();
                if (me != null)
                {
                    ApplyMe(me, persistSession: true);
                    // Re-read after ApplyMe so the cache key uses the UIN the server reported.
                    uin = _session.State.Uin ?? uin;
                    await _cache.SaveAsync(_cache.MeKey(uin), me);
                }
            }
            catch { }
            try
            {
                var profile = await _api.GetProfileAsync();
                if (profile != null)
                {
                    await _cache.SaveAsync(_cache.ProfileKey(uin), profile);
                    ApplyMessengerStatus(profile.MessengerStatusText, profile.MessengerStatusSmileUrl);
                    if (!string.IsNullOrWhiteSpace(profile.DisplayName))
                    {
                        _session.State.DisplayName = profile.DisplayName;
                        ApplyProfileFromSession();
                    }
                    if (!string.IsNullOrWhiteSpace(profile.AvatarUrl))
                    {
                        _session.State.AvatarUrl = profile.AvatarUrl;
                        // Only an avatar change saves the session here; a display name taken from
                        // the profile stays in memory until some later Save.
                        _session.Save();
                        ApplyProfileFromSession();
                    }
                }
            }
            catch { }

            try
            {
                var deps = (await _api.GetDependentsAsync()).ToList();
                _dependents = deps;
                await _cache.SaveAsync(_cache.DependentsKey(uin), deps);
            }
            catch { }

            var chats = await _api.GetChatsAsync();
            _chats = chats.Where(c => c.ShouldShowInChatList).ToList();
            var contacts = await _api.GetContactsAsync();
            _contacts = contacts.ToList();
            uin = _session.State.Uin ?? 0;
            await _cache.SaveAsync(_cache.ChatsKey(uin), _chats);
            await _cache.SaveAsync(_cache.ContactsKey(uin), _contacts);

            // Preloads the avatars and status smiles of all chats and contacts plus the user's
            // own. Nulls are dropped, duplicates are removed case-insensitively, and at most 120
            // URLs are taken.
            var urls = _chats.Select(c => AbsoluteUrl(c.ListAvatarUrl))
                .Concat(_contacts.Select(c => AbsoluteUrl(c.AvatarUrl)))
                .Concat(_chats.Select(c => ResolveStatusSmileUrl(c.OtherMessengerStatusSmileUrl)))
                .Concat(_contacts.Select(c => ResolveStatusSmileUrl(c.MessengerStatusSmileUrl)))
                .Append(AbsoluteUrl(_session.State.AvatarUrl))
                .Append(ProfileStatusSmileUrl)
                .Where(u => !string.IsNullOrWhiteSpace(u))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(120);
            foreach (var u in urls)
                HttpImageCache.Shared.EnsureLocal(u!);

            Rebuild();
            SyncSectionNavSelection();
            StatusText = $"{_chats.Count} чатов · {_contacts.Count} контактов";
            // Prefetch is fire-and-forget and runs once the list is already shown.
            _ = PrefetchRecentChatMessagesAsync(uin);
        }
        catch (Exception ex)
        {
            Ralvadex.Messenger.Core.Logging.AppLog.Error("chats", "RefreshAsync", ex);
            StatusText = ex.Message;
        }
    }

    /// <summary>
    /// Warms the message cache for up to 12 chats, unread ones first and then the most recent
    /// activity, with at most 3 requests in flight. Example: with 20 chats of which 2 are unread,
    /// those 2 come first, followed by the 10 most recent. A chat with no unread messages and an
    /// existing cache entry is skipped. Otherwise its last 40 messages are fetched, and those with
    /// a non-positive id are dropped.
    /// </summary>
    private async Task PrefetchRecentChatMessagesAsync(long uin)
    {
        if (uin <= 0) return;
        var gen = Interlocked.Increment(ref _prefetchGen);
        var targets = _chats
            .Where(c => c.Id > 0 && c.ShouldShowInChatList)
            .OrderByDescending(c => c.UnreadCount.GetValueOrDefault() > 0)
            .ThenByDescending(ParseChatActivity)
            .Take(12)
            .ToList();
        if (targets.Count == 0) return;

        using var gate = new SemaphoreSlim(3);
        await Task.WhenAll(targets.Select(async chat =>
        {
            await gate.WaitAsync().ConfigureAwait(false);
            try
            {
                // The generation is checked both before the request and before saving, so results
                // never overwrite the cache after a logout or a newer prefetch.
                if (gen != Volatile.Read(ref _prefetchGen)) return;
                var key = _cache.ChatMessagesKey(uin, chat.Id);
                if (chat.UnreadCount.GetValueOrDefault() <= 0 && _cache.Exists(key)) return;
                var list = await _api.GetMessagesAsync(chat.Id, limit: 40).ConfigureAwait(false);
                if (gen != Volatile.Read(ref _prefetchGen)) return;
                await _cache.SaveAsync(key, list.Where(m => m.Id > 0).ToList()).ConfigureAwait(false);
            }
            catch
            {
                /* тихо: префетч не критичен */
            }
            finally
            {
                gate.Release();
            }
        })).ConfigureAwait(false);
    }

    /// <summary>
    /// Missing or unparseable timestamps return MinValue and sort last.
    /// </summary>
    private static DateTimeOffset ParseChatActivity(ChatDto c)
    {
        if (!string.IsNullOrWhiteSpace(c.LastMessageAt) &&
            DateTimeOffset.TryParse(c.LastMessageAt, out var dt))
            return dt;
        return DateTimeOffset.MinValue;
    }

    [RelayCommand]
    private void OpenSelected(ListItemVm? item)
    {
        // Headers ignore clicks. The map and calendar tiles are handled before the blocked check,
        // so they still open when the family section is blocked.
        if (item == null || item.IsHeader) return;
        if (item.ActionKind == ListActionKind.OpenMap)
        {
            OpenMap();
            return;
        }
        if (item.ActionKind == ListActionKind.OpenCalendar)
        {
            OpenCalendar();
            return;
        }
        if (FamilySectionBlocked) return;
        if (item.Chat != null)
        {
            _windows.OpenOrFocusChat(item.Chat);
            return;
        }
        if (item.Contact != null)
            _ = OpenContactChatAsync(item.Contact);
    }

    private async Task OpenContactChatAsync(ContactDto contact)
    {
        try
        {
            // Reuses an existing private chat with this contact if one is known; otherwise the API
            // opens one. Any failure is shown in a message box.
            var chat = _chats.FirstOrDefault(c => c.IsPrivate && c.OtherUin == contact.ContactUin)
                       ?? await _api.OpenPrivateChatAsync(contact.ContactUin);
            if (chat != null)
                _windows.OpenOrFocusChat(chat);
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(ex.Message, "Чат");
        }
    }

    /// <summary>
    /// The callback lets the profile window open the security window through this view model.
    /// </summary>
    [RelayCommand]
    private void OpenProfile() =>
        ShowDialogWindow(new ProfileWindow(_api, () => OpenSecurity()));

    [RelayCommand]
    private void OpenMyPage() =>
        ShowDialogWindow(new MyPageWindow(_api, () => OpenStatuses()));

    [RelayCommand]
    private void OpenSecurity() =>
        ShowDialogWindow(new SecurityWindow(_api));

    [RelayCommand]
    private void OpenNotifications() =>
        ShowDialogWindow(new NotificationsWindow(_api));

    /// <summary>
    /// Appearance is the one modal dialog here; Items are rebuilt only when it closes with true, so
    /// rows pick up the new look.
    /// </summary>
    [RelayCommand]
    private void OpenAppearance()
    {
        var w = new AppearanceWindow();
        MenuDialogSizing.BindOwner(w);
        if (w.ShowDialog() == true)
            NotifyAppearanceChanged();
    }

    public void NotifyAppearanceChanged() => Rebuild();

    [RelayCommand]
    private void OpenStatuses() =>
        ShowDialogWindow(new StatusesWindow(_api));

    [RelayCommand]
    private void OpenAbout() =>
        ShowDialogWindow(new AboutWindow());

    [RelayCommand]
    private void OpenFamily() =>
        ShowDialogWindow(new FamilyWindow(_api, _session, async () => await RefreshAsync()));

    [RelayCommand]
    private void OpenCalendar()
    {
        // The calendar receives the same family UIN set that is used for the badges.
        ShowDialogWindow(new FamilyCalendarWindow(_api, FamilyUins()));
    }

    [RelayCommand]
    private void OpenMap()
    {
        ShowDialogWindow(new FamilyMapWindow(_api, _session, BuildFamilyContactRows()));
    }

    [RelayCommand]
    private void OpenSupport() =>
        ShowDialogWindow(new SupportWindow(_api));

    [RelayCommand]
    private void OpenCreateGroup() =>
        ShowDialogWindow(new CreateCommunityWindow(_api, false, async () => await RefreshAsync()));

    [RelayCommand]
    private void OpenCreateChannel() =>
        ShowDialogWindow(new CreateCommunityWindow(_api, true, async () => await RefreshAsync()));

    [RelayCommand]
    private void OpenManageContacts() =>
        ShowDialogWindow(new ManageContactsWindow(_api, async () => await RefreshAsync()));

    [RelayCommand]
    private async Task LogoutAsync()
    {
        // SSE stops first so no events arrive during logout. Invalidation makes the next login
        // initialize again instead of reusing the old task.
        _sse.Stop();
        await _api.LogoutAsync();
        InvalidateInitialization();
        _windows.ShowLogin();
    }

    /// <summary>
    /// Marks the selected tab and sets each tab's unread badge. Feed sums every chat, while Family
    /// sums private chats with family members. Contacts is badged only while Family is visible,
    /// with private chats outside the family set; otherwise it gets no badge, like Favorites.
    /// </summary>
    private void SyncSectionNavSelection()
    {
        foreach (var n in SectionNav)
            n.IsSelected = n.Kind == Section;

        var familyUins = FamilyUins();
        foreach (var nav in SectionNav)
        {
            nav.Badge = nav.Kind switch
            {
                ListSectionKind.Family => BadgeText(_chats.Where(c =>
                    c.IsPrivate && c.OtherUin is { } u && familyUins.Contains(u)).Sum(c => c.UnreadCount ?? 0)),
                ListSectionKind.Contacts when IsFamilySectionVisible => BadgeText(_chats.Where(c =>
                    c.IsPrivate && (c.OtherUin is not { } u || !familyUins.Contains(u)))
                    .Sum(c => c.UnreadCount ?? 0)),
                ListSectionKind.Groups => BadgeText(_chats.Where(c => c.IsGroup).Sum(c => c.UnreadCount ?? 0)),
                ListSectionKind.Channels => BadgeText(_chats.Where(c => c.IsChannel == true).Sum(c => c.UnreadCount ?? 0)),
                ListSectionKind.Feed => BadgeText(_chats.Sum(c => c.UnreadCount ?? 0)),
                _ => null
            };
        }
    }

    /// <summary>
    /// Example: 0 gives null, so the badge is hidden; 7 gives "7"; 150 gives "99+".
    /// </summary>
    private static string? BadgeText(int n)
    {
        if (n <= 0) return null;
        return n > 99 ? "99+" : n.ToString();
    }

    /// <summary>
    /// Clears and refills Items for the current section from the snapshots, using the trimmed
    /// filter. Feed sorts on the raw LastMessageAt string rather than a parsed date. Groups,
    /// Channels and Favorites keep snapshot order.
    /// </summary>
    private void Rebuild()
    {
        Items.Clear();
        // Computed before the switch because RebuildFamily reads it.
        FamilySectionBlocked = Section == ListSectionKind.Family && IsFamilySectionVisible && !IsFamilySectionEnabled;
        var q = (Filter ?? "").Trim();
        switch (Section)
        {
            case ListSectionKind.Family:
                RebuildFamily(q);
                break;
            case ListSectionKind.Feed:
                foreach (var c in _chats.Where(c => c.ShouldShowInChatList).OrderByDescending(c => c.LastMessageAt))
                {
                    if (!Match(q, c.Title, c.LastMessagePreview)) continue;
                    Items.Add(ListItemVm.FromChat(c, AbsoluteUrl, ResolveStatusSmileUrl));
                }
                break;
            case ListSectionKind.Contacts:
                // Contacts are grouped by group name, with "Контакты" for blank names, and the
                // groups are ordered alphabetically. A group's header is added even when the
                // filter hides all of its members.
                foreach (var g in _contacts.GroupBy(c => string.IsNullOrWhiteSpace(c.GroupName) ? "Контакты" : c.GroupName!).OrderBy(g => g.Key))
                {
                    Items.Add(ListItemVm.Header(g.Key));
                    foreach (var c in g.OrderBy(c => c.Title))
                    {
                        if (!Match(q, c.Title, c.MessengerStatusText)) continue;
                        Items.Add(ListItemVm.FromContact(c, AbsoluteUrl, ResolveStatusSmileUrl));
                    }
                }
                break;
            case ListSectionKind.Groups:
                foreach (var c in _chats.Where(c => c.IsGroup && c.ShouldShowInChatList))
                {
                    if (!Match(q, c.Title)) continue;
                    Items.Add(ListItemVm.FromChat(c, AbsoluteUrl, ResolveStatusSmileUrl));
                }
                break;
            case ListSectionKind.Channels:
                foreach (var c in _chats.Where(c => c.IsChannel == true && c.ShouldShowInChatList))
                {
                    if (!Match(q, c.Title)) continue;
                    Items.Add(ListItemVm.FromChat(c, AbsoluteUrl, ResolveStatusSmileUrl));
                }
                break;
            case ListSectionKind.Favorites:
                foreach (var c in _chats.Where(c => c.IsFavorite == true && c.ShouldShowInChatList))
                {
                    if (!Match(q, c.Title)) continue;
                    Items.Add(ListItemVm.FromChat(c, AbsoluteUrl, ResolveStatusSmileUrl));
                }
                break;
        }
        // Badges follow every rebuild because presence and refresh changes pass through here.
        SyncSectionNavSelection();
    }

    /// <summary>
    /// A blocked section shows one header and nothing else. Otherwise the map and calendar tiles
    /// always appear, regardless of the filter, followed by the matching members sorted by title.
    /// </summary>
    private void RebuildFamily(string q)
    {
        if (FamilySectionBlocked)
        {
            Items.Add(ListItemVm.Header("Раздел недоступен"));
            return;
        }

        Items.Add(ListItemVm.ActionTile(ListActionKind.OpenMap, "Семья на ладони", "Карта геопозиции семьи", IconPack + "Geo.svg"));
        Items.Add(ListItemVm.ActionTile(ListActionKind.OpenCalendar, "Семейный календарь", "События и напоминания", IconPack + "time.svg"));

        var rows = BuildFamilyContactRows();
        var members = rows
            .Where(c => Match(q, c.Title, c.MessengerStatusText))
            .OrderBy(c => c.Title)
            .ToList();

        if (members.Count == 0)
        {
            Items.Add(ListItemVm.Header("В группе «Семья» пока никого нет"));
            return;
        }

        Items.Add(ListItemVm.Header("Семья"));
        foreach (var c in members)
            Items.Add(ListItemVm.FromContact(c, AbsoluteUrl, ResolveStatusSmileUrl));
    }

    /// <summary>
    /// Merges family contacts keyed by UIN, where a later duplicate replaces an earlier one. A
    /// dependent is added as a synthetic contact in group "Семья" only when no family contact
    /// already has its UIN.
    /// </summary>
    private List<ContactDto> BuildFamilyContactRows()
    {
        var byUin = new Dictionary<long, ContactDto>();
        foreach (var c in _contacts.Where(c => string.Equals(c.GroupName, "Семья", StringComparison.OrdinalIgnoreCase)))
        {
            if (c.ContactUin > 0)
                byUin[c.ContactUin] = c;
        }
        foreach (var d in _dependents)
        {
            if (d.Uin <= 0 || byUin.ContainsKey(d.Uin)) continue;
            byUin[d.Uin] = new ContactDto
            {
                ContactUin = d.Uin,
                DisplayName = d.DisplayName,
                AvatarUrl = d.AvatarUrl,
                GroupName = "Семья"
            };
        }
        return byUin.Values.ToList();
    }

    /// <summary>
    /// For new_message, chat_id and message_id are accepted as JSON numbers or numeric strings.
    /// When both are present and the coordinator rejects the message as already seen, the event is
    /// dropped entirely, including for chat windows. Every other event is forwarded to the chat
    /// windows first.
    /// </summary>
    private void OnSse(string name, JsonElement data)
    {
        System.Windows.Application.Current.Dispatcher.BeginInvoke(() =>
        {
            if (name == "new_message")
            {
                long? chatId = null;
                long msgId = 0;
                if (data.TryGetProperty("chat_id", out var cid))
                {
                    if (cid.ValueKind == JsonValueKind.Number && cid.TryGetInt64(out var v1)) chatId = v1;
                    else if (cid.ValueKind == JsonValueKind.String && long.TryParse(cid.GetString(), out var v2)) chatId = v2;
                }
                if (data.TryGetProperty("message_id", out var midEl))
                {
                    if (midEl.ValueKind == JsonValueKind.Number) midEl.TryGetInt64(out msgId);
                    else if (midEl.ValueKind == JsonValueKind.String) long.TryParse(midEl.GetString(), out msgId);
                }
                if (chatId is { } sseChatId && msgId > 0)
                {
                    if (!MessengerSyncCoordinator.Shared.TryAcceptNewMessage(sseChatId, msgId))
                        return;
                }
            }

            _windows.DispatchSseToChats(name, data);

            if (name is "new_message" or "message_edited" or "message_deleted" or "message_reactions")
            {
                // Message changes of any kind ask the coordinator to schedule a list refresh
                // rather than refreshing directly.
                MessengerSyncCoordinator.Shared.ScheduleChatsListRefresh(() => RefreshAsync());
                if (name == "new_message")
                {
                    long? chatId = null;
                    if (data.TryGetProperty("chat_id", out var cid))
                    {
                        if (cid.ValueKind == JsonValueKind.Number && cid.TryGetInt64(out var v1)) chatId = v1;
                        else if (cid.ValueKind == JsonValueKind.String && long.TryParse(cid.GetString(), out var v2)) chatId = v2;
                    }
                    // No toast appears for a chat whose window is already open.
                    if (chatId is { } openChatId && _windows.IsChatOpen(openChatId))
                        return;

                    if (!ShouldShowIncomingToast(chatId))
                        return;
                    var preview = OptSsePreview(data);
                    _toasts.ShowMessageToast("Dranelor", preview, () =>
                    {
                        if (chatId is { } targetId)
                        {
                            // The chat is looked up when the toast is clicked, so a chat added by
                            // a later refresh is still found.
                            var chat = _chats.FirstOrDefault(c => c.Id == targetId);
                            if (chat != null)
                                _windows.OpenOrFocusChat(chat);
                        }
                        else
                            _windows.ShowContactList();
                    });
                }
            }
            else if (name == "contact_presence")
            {
                if (data.TryGetProperty("uin", out var u) && u.TryGetInt64(out var uin) &&
                    data.TryGetProperty("is_online", out var on))
                {
                    // Online means JSON true or the string "1"; every other value counts as
                    // offline. The first matching contact and chat are updated in place before the
                    // list is rebuilt.
                    var online = on.ValueKind == JsonValueKind.True || on.ValueKind == JsonValueKind.String && on.GetString() == "1";
                    var c = _contacts.FirstOrDefault(c => c.ContactUin == uin);
                    if (c != null) c.IsOnline = online;
                    var chat = _chats.FirstOrDefault(c => c.OtherUin == uin);
                    if (chat != null) chat.OtherUserStatus = online ? "online" : "offline";
                    Rebuild();
                }
            }
        });
    }

    /// <summary>
    /// The preview falls back from message_preview to plain_text to body, then to a label chosen by
    /// message_type, and finally to a generic text.
    /// </summary>
    private static string? OptSsePreview(JsonElement data)
    {
        var p = OptString(data, "message_preview");
        if (!string.IsNullOrWhiteSpace(p)) return p;
        p = OptString(data, "plain_text");
        if (!string.IsNullOrWhiteSpace(p)) return p;
        p = OptString(data, "body");
        if (!string.IsNullOrWhiteSpace(p)) return p;
        var typ = (OptString(data, "message_type") ?? "").ToLowerInvariant();
        return typ switch
        {
            "image" or "photo" => "Фото",
            "video" => "Видео",
            "media" or "album" => "Вложения",
            "location" => "Геометка",
            _ => "Новое сообщение"
        };
    }

    /// <summary>
    /// A global "off" suppresses every toast, and an unknown chat always gets one. For a private
    /// chat, a contact group whose notify mode is "off" suppresses the toast; otherwise
    /// ContactsMode decides. Channels use ChannelsMode, and every other chat uses GroupsMode.
    /// </summary>
    private bool ShouldShowIncomingToast(long? chatId)
    {
        var settings = Ralvadex.Messenger.App.Services.NotificationSettings.Instance;
        if (settings.GlobalMode == "off")
            return false;

        var chat = chatId is { } id ? _chats.FirstOrDefault(c => c.Id == id) : null;
        if (chat == null)
            return true;

        if (chat.IsPrivate)
        {
            var contact = chat.OtherUin is { } u
                ? _contacts.FirstOrDefault(c => c.ContactUin == u)
                : null;
            var groupName = contact?.GroupName?.Trim();
            if (!string.IsNullOrEmpty(groupName) &&
                Ralvadex.Messenger.App.Services.ContactGroupsStore.Instance.GetNotifyMode(groupName) == "off")
                return false;
            return settings.ContactsMode != "off";
        }

        if (chat.IsChannel == true)
            return settings.ChannelsMode != "off";

        return settings.GroupsMode != "off";
    }

    private string? AbsoluteUrl(string? url)
    {
        if (string.IsNullOrWhiteSpace(url)) return null;
        if (url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
            url.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ||
            url.StartsWith("file://", StringComparison.OrdinalIgnoreCase) ||
            url.StartsWith("pack://", StringComparison.OrdinalIgnoreCase))
            return url;
        if (url.Length >= 3 && char.IsLetter(url[0]) && url[1] == ':' && (url[2] == '\\' || url[2] == '/'))
            return url;
        var baseUrl = (_session.State.BaseUrl ?? "https://messenger.example").TrimEnd('/');
        return url.StartsWith('/') ? baseUrl + url : baseUrl + "/" + url;
    }

    private string? ResolveStatusSmileUrl(string? url)
    {
        if (string.IsNullOrWhiteSpace(url)) return null;
        var t = url!.Trim();
        // A ":name:" shortcode is resolved through the smile catalog, falling back to AbsoluteUrl.
        if (t.Length > 2 && t[0] == ':' && t[^1] == ':')
            return SmileCatalog.Instance?.ResolveUrl(t) ?? AbsoluteUrl(t);
        // Otherwise the file name without extension is tried as a catalog id, for example
        // "/smiles/happy.png" becomes "happy". The match is used only when it is local, meaning a
        // file URL or a rooted path; if not, the original value goes through AbsoluteUrl.
        var fromId = SmileCatalog.Instance?.ResolveUrl(System.IO.Path.GetFileNameWithoutExtension(t.Trim('/')));
        if (fromId is { } localOrRemote && (localOrRemote.StartsWith("file://", StringComparison.OrdinalIgnoreCase) ||
                                            System.IO.Path.IsPathRooted(localOrRemote)))
            return localOrRemote;
        return AbsoluteUrl(t);
    }

    /// <summary>
    /// Returns the first character of the trimmed name in upper case, or "?" when the name is
    /// empty.
    /// </summary>
    private static string InitialOf(string name)
    {
        var s = (name ?? "").Trim();
        return s.Length == 0 ? "?" : s.Substring(0, 1).ToUpperInvariant();
    }

    /// <summary>
    /// Returns the trimmed value of a non-blank string property, and null when the property is
    /// missing, is not a string, or is blank.
    /// </summary>
    internal static string? OptString(JsonElement d, string name) =>
        d.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? (string.IsNullOrWhiteSpace(v.GetString()) ? null : v.GetString()!.Trim())
            : null;

    /// <summary>
    /// An empty query matches everything; otherwise any non-null part must contain the query,
    /// ignoring case.
    /// </summary>
    private static bool Match(string q, params string?[] parts)
    {
        if (string.IsNullOrWhiteSpace(q)) return true;
        return parts.Any(p => p != null && p.Contains(q, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// A window whose Width is non-positive is sized to 420 by MenuDialogSizing; any other window
    /// only gets its owner bound. All of these windows are shown without blocking.
    /// </summary>
    private static void ShowDialogWindow(System.Windows.Window w)
    {
        if (w.Width <= 0)
            MenuDialogSizing.Apply(w, 420);
        else
            MenuDialogSizing.BindOwner(w);
        w.Show();
    }

    /// <summary>
    /// A frozen brush cannot be changed, which lets the single static logout brush be shared by
    /// every menu item.
    /// </summary>
    private static System.Windows.Media.Brush Freeze(System.Windows.Media.Brush b)
    {
        b.Freeze();
        return b;
    }

    private static readonly System.Windows.Media.Brush LogoutBrush =
        Freeze(new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(179, 38, 30)));
}
