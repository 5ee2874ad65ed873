/*
 * Code-behind for a window showing one chat, attached to a ChatView and its view model. It
 * restores the window size from the geometry store and saves it again on resize and close. When a
 * peer message arrives while the window is inactive or minimized, it prefixes the title with an
 * unread marker and flashes the taskbar until the window is activated. It also keeps the window
 * icon in step with the peer's avatar URL and title.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Data;
using Ralvadex.Messenger.App.Controls;
using Ralvadex.Messenger.App.Services;
using Ralvadex.Messenger.App.ViewModels;

namespace Ralvadex.Messenger.App.Windows;

public partial class ChatSessionWindow
{
    private readonly WindowGeometryStore _geometryStore;
    private ChatWindowGeometry _geometry;
    /// <summary>
    /// Stays false until Loaded. This stops size changes during the first layout from overwriting
    /// the stored size.
    /// </summary>
    private bool _persistReady;
    /// <summary>
    /// Count of peer messages received while the window was not active. It is reset to 0 on
    /// activation.
    /// </summary>
    private int _attentionCount;
    /// <summary>
    /// The plain chat title, without any attention prefix.
    /// </summary>
    private string _chatTitle = "";

    public ChatSessionViewModel ViewModel { get; }

    public ChatSessionWindow(
        ChatSessionViewModel vm,
        Ralvadex.Messenger.App.Services.WindowManager _,
        WindowGeometryStore geometryStore)
    {
        InitializeComponent();
        ViewModel = vm;
        DataContext = vm;

        AppUserModelId.ApplyToWindow(this, AppUserModelId.ForChat(vm.Chat.Id), true);

        _geometryStore = geometryStore;
        _geometry = geometryStore.LoadChat();
        _geometry.Clamp();
        Width = _geometry.Width;
        Height = _geometry.Height;

        // The title is managed from code, so it can carry the attention prefix. The XAML binding
        // is removed first.
        BindingOperations.ClearBinding(this, TitleProperty);
        _chatTitle = vm.Title;
        Title = _chatTitle;
        ApplyWindowIcon();

        ChatView.Attach(vm);
        vm.PropertyChanged += OnVmChanged;
        vm.PeerMessageArrived += OnPeerMessageArrived;
        Activated += (_, _) =>
        {
            ViewModel.IsWindowActive = true;
            ClearAttention();
        };
        Deactivated += (_, _) => ViewModel.IsWindowActive = false;
        SizeChanged += (_, _) => PersistGeometry();
        // Saves geometry one last time, then unhooks the view model events so the view model no
        // longer holds this closed window.
        Closed += (_, _) =>
        {
            PersistGeometry();
            vm.PropertyChanged -= OnVmChanged;
            vm.PeerMessageArrived -= OnPeerMessageArrived;
            TaskbarAttention.Stop(this);
            ChatView.Detach();
        };
        StateChanged += (_, _) =>
        {
            if (WindowState == WindowState.Minimized)
                ChatView.DismissOverlays();
        };
        IsVisibleChanged += (_, e) =>
        {
            if (e.NewValue is bool visible && !visible)
                ChatView.DismissOverlays();
        };
        Loaded += (_, _) => _persistReady = true;
    }

    private void OnPeerMessageArrived() =>
        Dispatcher.BeginInvoke(FlashAttention);

    private void FlashAttention()
    {
        // No marker is added while the user can already see the chat.
        if (IsActive && WindowState != WindowState.Minimized)
            return;

        _attentionCount++;
        // One unread message gives "• Title". A third gives "(3) Title".
        Title = _attentionCount <= 1
            ? "• " + _chatTitle
            : $"({_attentionCount}) {_chatTitle}";
        TaskbarAttention.FlashUntilForeground(this);
    }

    private void ClearAttention()
    {
        if (_attentionCount == 0)
            return;

        _attentionCount = 0;
        Title = _chatTitle;
        TaskbarAttention.Stop(this);
    }

    private void ApplyWindowIcon()
    {
        var url = ViewModel.PeerAvatarUrl;
        var title = ViewModel.Title;
        Icon = ChatWindowIcon.Resolve(url, title, ready =>
            Dispatcher.BeginInvoke(() =>
            {
                // Drops a late icon result if the avatar URL changed while the icon was being
                // resolved.
                if (ViewModel.PeerAvatarUrl != url)
                    return;
                Icon = ready;
            }));
    }

    private void PersistGeometry()
    {
        // Skips saving while minimized, so a minimized size is never stored.
        if (!_persistReady || WindowState == WindowState.Minimized)
            return;

        // ActualWidth is 0 before layout; in that case the requested Width is used instead.
        _geometry.Width = ActualWidth > 0 ? ActualWidth : Width;
        _geometry.Height = ActualHeight > 0 ? ActualHeight : Height;
        _geometry.Clamp();
        _geometryStore.SaveChat(_geometry);
    }

    private void OnVmChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(ChatSessionViewModel.PeerAvatarUrl))
            ApplyWindowIcon();
        if (e.PropertyName == nameof(ChatSessionViewModel.Title))
        {
            _chatTitle = ViewModel.Title;
            // Updates the stored title and rebuilds any active attention prefix around the new
            // name.
            if (_attentionCount == 0)
                Title = _chatTitle;
            else
                Title = _attentionCount <= 1
                    ? "• " + _chatTitle
                    : $"({_attentionCount}) {_chatTitle}";
            ApplyWindowIcon();
        }
    }
}
