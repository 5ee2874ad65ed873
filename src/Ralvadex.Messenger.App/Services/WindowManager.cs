/*
 * Coordinates the app's top-level windows in two layouts. In Multi there is a contact list plus
 * one window per chat, keyed by chat id. In Single one shell window shows the contact list and the
 * active chat together. Public entry points marshal onto the UI dispatcher, so the window fields
 * are only touched on the UI thread. A layout change raised by AppearanceSettings runs
 * ApplyLayoutMode, which closes the windows of the old layout and carries the focused chat over.
 * Server-sent events and refresh requests are forwarded to the view models of whichever chats the
 * current layout has open.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using Ralvadex.Messenger.App.ViewModels;
using Ralvadex.Messenger.App.Windows;
using Ralvadex.Messenger.Core;
using Ralvadex.Messenger.Core.Models;
using Microsoft.Extensions.DependencyInjection;

namespace Ralvadex.Messenger.App.Services;

public sealed class WindowManager
{
    private readonly IServiceProvider _sp;
    private ContactListWindow? _contactList;
    private MainShellWindow? _shell;
    private LoginWindow? _login;
    /// <summary>
    /// Set when a chat opens or its window activates, and cleared when that window closes.
    /// SwitchToSingle uses it to choose which chat the shell shows.
    /// </summary>
    private long? _lastFocusedChatId;
    /// <summary>
    /// Set while a layout switch runs, so a LayoutModeChanged raised during the switch does not
    /// start a nested one.
    /// </summary>
    private bool _applyingLayout;
    private readonly Dictionary<long, ChatSessionWindow> _chats = new();

    public WindowManager(IServiceProvider sp)
    {
        _sp = sp;
        AppearanceSettings.Instance.LayoutModeChanged += () =>
        {
            if (_applyingLayout)
                return;
            ApplyLayoutMode(AppearanceSettings.Instance.LayoutMode);
        };
    }

    private WindowLayoutMode Mode => AppearanceSettings.Instance.LayoutMode;

    public void ShowLogin()
    {
        // Invoke blocks until done. The shell and contact list are closed and released, but the
        // login window instance is kept and reused.
        Application.Current.Dispatcher.Invoke(() =>
        {
            HideShell(true);
            HideContactList(true);
            CloseAllChats();
            _login ??= _sp.GetRequiredService<LoginWindow>();
            _login.Show();
            _login.Activate();
        });
    }

    public void ShowContactList()
    {
        Application.Current.Dispatcher.Invoke(() =>
        {
            _login?.Hide();
            if (Mode == WindowLayoutMode.Single)
            {
                HideContactList(true);
                ShowShell();
                return;
            }

            HideShell(true);
            _contactList ??= _sp.GetRequiredService<ContactListWindow>();
            _contactList.Show();
            _contactList.Activate();
        });
    }

    public void ToggleContactList()
    {
        Application.Current.Dispatcher.Invoke(() =>
        {
            if (Mode == WindowLayoutMode.Single)
            {
                // Toggling only hides, so the same window instance and its state return on the
                // next show.
                if (_shell is null || !_shell.IsVisible)
                    ShowShell();
                else
                    HideShell(close: false);
                return;
            }

            if (_contactList is null || !_contactList.IsVisible)
                ShowContactList();
            else
                HideContactList(close: false);
        });
    }

    public void HideContactList(bool close)
    {
        Application.Current.Dispatcher.Invoke(() =>
        {
            if (_contactList is null) return;
            if (close)
            {
                // After ForceClose the reference is dropped, so the next show resolves a new
                // instance from the container.
                _contactList.ForceClose();
                _contactList = null;
            }
            else
            {
                _contactList.Hide();
            }
        });
    }

    /// <summary>
    /// ShowShell and HideShell do not dispatch, so callers must already be on the UI thread.
    /// </summary>
    private void ShowShell()
    {
        _shell ??= _sp.GetRequiredService<MainShellWindow>();
        _shell.Show();
        _shell.Activate();
    }

    private void HideShell(bool close)
    {
        if (_shell is null)
            return;
        if (close)
        {
            _shell.ForceClose();
            _shell = null;
        }
        else
        {
            _shell.Hide();
        }
    }

    public void OpenOrFocusChat(ChatDto chat)
    {
        var dispatcher = Application.Current.Dispatcher;
        // Work only runs on the UI thread. From any other thread the method re-enters itself
        // through a synchronous Invoke at the end.
        if (dispatcher.CheckAccess())
        {
            _lastFocusedChatId = chat.Id;
            if (Mode == WindowLayoutMode.Single)
            {
                _login?.Hide();
                HideContactList(close: true);
                ShowShell();
                // ShowShell has just assigned _shell, so it is not null here.
                _shell!.OpenChat(chat);
                return;
            }

            if (_chats.TryGetValue(chat.Id, out var existing))
            {
                if (!existing.IsVisible)
                    existing.Show();
                PlaceChatBesideContactList(existing);
                existing.Activate();
                return;
            }

            var vm = _sp.GetRequiredService<ChatSessionViewModel.Factory>().Invoke(chat);
            // Cached messages are filled in before the window appears. LoadAsync runs after Show
            // and is not awaited, so server data arrives later.
            vm.TryHydrateFromDiskCache();
            var window = new ChatSessionWindow(vm, this, _sp.GetRequiredService<WindowGeometryStore>());
            _chats[chat.Id] = window;
            window.Activated += (_, _) => _lastFocusedChatId = chat.Id;
            // Removing the entry on close means reopening the same chat builds a fresh window and
            // view model.
            window.Closed += (_, _) =>
            {
                _chats.Remove(chat.Id);
                if (_lastFocusedChatId == chat.Id)
                    _lastFocusedChatId = null;
            };
            PlaceChatBesideContactList(window);
            window.Show();
            window.Activate();
            vm.LoadAsync();
            return;
        }

        dispatcher.Invoke(() => OpenOrFocusChat(chat));
    }

    /// <summary>Линия: чат с одной стороны от контактов, без перекрытия.</summary>
    private void PlaceChatBesideContactList(Window chat)
    {
        // Without a visible contact list the chat window keeps its own startup placement.
        if (_contactList is null || !_contactList.IsVisible)
            return;

        var wa = SystemParameters.WorkArea;
        var listLeft = _contactList.Left;
        var listTop = _contactList.Top;
        var listW = _contactList.ActualWidth > 0 ? _contactList.ActualWidth : _contactList.Width;
        var listH = _contactList.ActualHeight > 0 ? _contactList.ActualHeight : _contactList.Height;

        // The list counts as docked right when its right edge is within 80 px of the work-area
        // edge. With wa.Right 1920, list left 1552 and width 360, the edge is 1912 > 1840, so a
        // 480-wide chat goes to max(0, 1552 - 8 - 480) = 1064.
        var contactsOnRight = listLeft + listW > wa.Right - 80;
        var chatW = chat.Width > 0 ? chat.Width : 420;

        double chatLeft;
        if (contactsOnRight)
            chatLeft = Math.Max(wa.Left, listLeft - 8 - chatW);
        else
            chatLeft = Math.Min(wa.Right - chatW, listLeft + listW + 8);

        chat.WindowStartupLocation = WindowStartupLocation.Manual;
        chat.Left = chatLeft;
        // Top follows the list's top but moves up so the chat's bottom fits. If the chat is taller
        // than the work area, wa.Top wins.
        chat.Top = Math.Max(wa.Top, Math.Min(listTop, wa.Bottom - chat.Height));

        // This runs after Top is computed, so a corrected height is not taken into account for the
        // vertical fit.
        if (chat.Height < 200)
            chat.Height = Math.Min(640, Math.Max(420, listH));
    }

    public void CloseAllChats()
    {
        Application.Current.Dispatcher.Invoke(() =>
        {
            // The snapshot is needed because each Close raises Closed, which removes the window
            // from _chats during the loop.
            foreach (var w in _chats.Values.ToList())
                w.Close();
            _chats.Clear();
            _shell?.ClearChat();
            _lastFocusedChatId = null;
        });
    }

    public bool IsChatOpen(long chatId)
        => Mode == WindowLayoutMode.Single
            ? _shell?.ActiveChatId == chatId
            : _chats.ContainsKey(chatId);

    public bool IsChatActive(long chatId)
    {
        if (Mode == WindowLayoutMode.Single)
            return _shell?.ActiveChatId == chatId && _shell.IsVisible && _shell.IsActive
                   && _shell.WindowState != System.Windows.WindowState.Minimized;
        return _chats.TryGetValue(chatId, out var w) && w.IsVisible && w.IsActive
               && w.WindowState != System.Windows.WindowState.Minimized;
    }

    public void DispatchSseToChats(string eventName, JsonElement data)
    {
        // BeginInvoke queues the work without blocking the caller. In Single mode only the shell's
        // current chat receives the event. In Multi mode every open chat window does.
        Application.Current.Dispatcher.BeginInvoke(() =>
        {
            if (Mode == WindowLayoutMode.Single)
            {
                _shell?.ActiveViewModel?.HandleSse(eventName, data);
                return;
            }

            foreach (var w in _chats.Values)
                w.ViewModel.HandleSse(eventName, data);
        });
    }

    public void SoftRefreshOpenChats()
    {
        Application.Current.Dispatcher.BeginInvoke(() =>
        {
            if (Mode == WindowLayoutMode.Single)
            {
                _shell?.ActiveViewModel?.RequestSoftRefresh();
                return;
            }

            foreach (var w in _chats.Values)
                w.ViewModel.RequestSoftRefresh();
        });
    }

    public void ToggleLayoutMode()
    {
        // Only the setting is changed here. The windows switch when the constructor's
        // LayoutModeChanged handler runs ApplyLayoutMode.
        var next = Mode == WindowLayoutMode.Single ? WindowLayoutMode.Multi : WindowLayoutMode.Single;
        AppearanceSettings.Instance.SetLayoutMode(next);
    }

    public void ApplyLayoutMode(WindowLayoutMode mode)
    {
        var dispatcher = Application.Current.Dispatcher;
        if (!dispatcher.CheckAccess())
        {
            dispatcher.Invoke(() => ApplyLayoutMode(mode));
            return;
        }

        if (_applyingLayout)
            return;

        _applyingLayout = true;
        try
        {
            // This aligns the setting when the method is called directly with a different mode.
            // Any change event that fires now is ignored because _applyingLayout is set.
            if (AppearanceSettings.Instance.LayoutMode != mode)
                AppearanceSettings.Instance.LayoutMode = mode;

            if (mode == WindowLayoutMode.Single)
                SwitchToSingle();
            else
                SwitchToMulti();
        }
        finally
        {
            _applyingLayout = false;
        }
    }

    private void SwitchToSingle()
    {
        ChatDto? active = null;
        // The last focused chat is preferred if its window still exists. Otherwise the active
        // window is used, or failing that the first window.
        if (_lastFocusedChatId is { } lid && _chats.TryGetValue(lid, out var lastWindow))
            active = lastWindow.ViewModel.Chat;
        else if (_chats.Count > 0)
        {
            var focused = _chats.Values.FirstOrDefault(w => w.IsActive) ?? _chats.Values.First();
            active = focused.ViewModel.Chat;
            _lastFocusedChatId = active.Id;
        }

        // Chat windows are closed before the shell opens the carried-over chat, so the chat is
        // never shown in two places.
        foreach (var w in _chats.Values.ToList())
            w.Close();
        _chats.Clear();

        HideContactList(close: true);
        _login?.Hide();
        ShowShell();

        if (active is not null)
        {
            _lastFocusedChatId = active.Id;
            _shell!.OpenChat(active);
        }
        else
        {
            _shell?.ClearChat();
        }
    }

    private void SwitchToMulti()
    {
        ChatDto? open = null;
        // The chat is read before the shell is closed, because closing drops the reference.
        if (_shell?.ActiveChatId is { } chatId && _shell.ActiveViewModel is not null)
            open = _shell.ActiveViewModel.Chat;

        HideShell(close: true);
        _login?.Hide();
        _contactList ??= _sp.GetRequiredService<ContactListWindow>();
        _contactList.Show();
        _contactList.Activate();
        if (open is not null)
            OpenOrFocusChat(open);
    }
}
