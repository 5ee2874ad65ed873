/*
 * Shows the contact list and at most one open chat side by side in one window. It restores its
 * saved bounds and list width, and saves them again whenever the user moves or resizes the window
 * or drags the splitter. OpenChat builds a chat view model through the factory, subscribes to its
 * new-message event and shows it in the right pane; DetachChat undoes all of that and shows the
 * placeholder. The open chat's id is kept as LastChatId so that the next start can reopen it.
 * Closing only hides the window unless the tray's exit was chosen or ForceClose was called.
 */
using System.ComponentModel;
using System.Windows;
using Ralvadex.Messenger.App.Services;
using Ralvadex.Messenger.App.ViewModels;
using Ralvadex.Messenger.Core.Models;

namespace Ralvadex.Messenger.App.Windows;

/// <summary>
/// Однооконный режим (<see cref="WindowLayoutMode.Single"/>): список контактов и открытый чат в одном окне.
/// Закрытие прячет окно в трей, как у ContactListWindow.
/// </summary>
public partial class MainShellWindow : Window
{
    private readonly ChatSessionViewModel.Factory _chatFactory;
    private readonly WindowGeometryStore _geometryStore;
    private readonly TrayService _tray;
    private readonly MainShellGeometry _geometry;
    /// <summary>
    /// Stays false until Loaded, so size and location events raised while the restored geometry is
    /// applied are not saved.
    /// </summary>
    private bool _loaded;
    private bool _allowClose;

    public MainShellWindow(
        ContactListViewModel vm,
        ChatSessionViewModel.Factory chatFactory,
        WindowGeometryStore geometryStore,
        TrayService tray)
    {
        InitializeComponent();
        Title = "Dranelor";
        DataContext = vm;
        AppUserModelId.ApplyToWindow(this, "Dranelor.Desktop", false);

        _chatFactory = chatFactory;
        _geometryStore = geometryStore;
        _tray = tray;
        _geometry = geometryStore.LoadMainShell();
        // The bounds are clamped before being applied, and the manual startup location makes WPF
        // use the Left and Top set here.
        _geometry.ClampToWorkArea();
        Width = _geometry.Width;
        Height = _geometry.Height;
        Left = _geometry.Left;
        Top = _geometry.Top;
        WindowStartupLocation = WindowStartupLocation.Manual;
        ListColumn.Width = new GridLength(_geometry.ListWidth);

        Loaded += async (_, _) =>
        {
            _loaded = true;
            await vm.InitializeAsync();
            // The last chat is reopened only if no chat was opened while initialization was
            // awaited and the list still contains it.
            if (ActiveViewModel is null && _geometry.LastChatId is { } lastId && vm.FindChat(lastId) is { } last)
                OpenChat(last);
        };
        LocationChanged += (_, _) => PersistGeometry();
        SizeChanged += (_, _) => PersistGeometry();
        Splitter.DragCompleted += (_, _) =>
        {
            // Once the user has dragged the splitter, the list keeps that width instead of
            // following a third of the window.
            _geometry.ListWidthPinned = true;
            PersistGeometry();
        };
        Closing += OnClosing;
        Closed += (_, _) => DetachChat();
        Activated += (_, _) =>
        {
            if (ActiveViewModel is { } active)
                active.IsWindowActive = true;
            TaskbarAttention.Stop(this);
            MenuDialogSizing.BringOpenDialogsForward(this);
        };
        Deactivated += (_, _) =>
        {
            if (ActiveViewModel is { } active)
                active.IsWindowActive = false;
        };
        StateChanged += (_, _) =>
        {
            if (WindowState == WindowState.Minimized)
                ChatView.DismissOverlays();
        };
        IsVisibleChanged += (_, e) =>
        {
            if (e.NewValue is false)
                ChatView.DismissOverlays();
        };
    }

    public long? ActiveChatId => ActiveViewModel?.Chat.Id;

    public ChatSessionViewModel? ActiveViewModel { get; private set; }

    public void OpenChat(ChatDto chat)
    {
        // Asking for the chat that is already shown does nothing, so its current view model is
        // kept.
        if (ActiveChatId == chat.Id)
            return;
        DetachChat();
        var vm = _chatFactory(chat);
        vm.TryHydrateFromDiskCache();
        vm.IsWindowActive = IsActive;
        vm.PeerMessageArrived += OnPeerMessageArrived;
        ActiveViewModel = vm;
        ChatPane.DataContext = vm;
        ChatPane.Visibility = Visibility.Visible;
        Placeholder.Visibility = Visibility.Collapsed;
        ChatView.Attach(vm);
        _geometry.LastChatId = chat.Id;
        PersistGeometry();
        // Loading starts without being awaited, after the view is attached, so OpenChat returns
        // while loading goes on.
        _ = vm.LoadAsync();
    }

    public void ClearChat()
    {
        DetachChat();
        _geometry.LastChatId = null;
        PersistGeometry();
    }

    public void ForceClose()
    {
        _allowClose = true;
        Close();
    }

    private void DetachChat()
    {
        // Unsubscribing keeps a chat that is no longer shown from flashing the taskbar.
        if (ActiveViewModel is { } vm)
            vm.PeerMessageArrived -= OnPeerMessageArrived;
        ChatView.Detach();
        ActiveViewModel = null;
        ChatPane.DataContext = null;
        ChatPane.Visibility = Visibility.Collapsed;
        Placeholder.Visibility = Visibility.Visible;
    }

    private void OnPeerMessageArrived() =>
        Dispatcher.BeginInvoke(() =>
        {
            // Queued on the window's dispatcher so IsActive and WindowState are read on the UI
            // thread; the taskbar flashes only when the window is in the background or minimized.
            if (!IsActive || WindowState == WindowState.Minimized)
                TaskbarAttention.FlashUntilForeground(this);
        });

    private void PersistGeometry()
    {
        // Minimized or maximized bounds are not saved, so the stored geometry stays the
        // normal-state one.
        if (!_loaded || WindowState != WindowState.Normal)
            return;
        _geometry.Left = Left;
        _geometry.Top = Top;
        _geometry.Width = Width;
        _geometry.Height = Height;
        if (_geometry.ListWidthPinned)
            _geometry.ListWidth = ListColumn.ActualWidth;
        else
            ListColumn.Width = new GridLength(_geometry.ListWidth = Math.Max(240, Width / 3));
        _geometryStore.SaveMainShell(_geometry);
    }

    private void OnClosing(object? sender, CancelEventArgs e)
    {
        if (_tray.ExitRequested || _allowClose)
            return;
        e.Cancel = true;
        PersistGeometry();
        Hide();
    }
}
