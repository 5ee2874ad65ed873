/*
 * Shows one reusable popup inside a chat window, either as a grid of smile reactions or as a
 * column of message actions, placed near a click point within the chat layout. Show records the
 * host window, row and view model in fields, builds the content for the chosen mode, positions it
 * with an estimated height and then again once layout has measured it. While open, a preview mouse
 * handler on the host closes it on any click outside, and host minimize, hide or close also
 * dismiss it. Once the popup window exists, its native window is given the host as owner. Closing
 * clears the row, view model and expanded-grid state and removes the outside-click handler.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Ralvadex.Messenger.App.Controls;
using Ralvadex.Messenger.App.Services;
using Ralvadex.Messenger.App.ViewModels;
using Ralvadex.Messenger.Core.Models;

namespace Ralvadex.Messenger.App.Windows;

/// <summary>Telegram-style bubble reaction strip or chat context menu, shown at click point inside the chat layout (no OS WS_CHILD).</summary>
public sealed partial class MessageActionPopup
{
    /// <summary>Completely fixed emoji panel geometry (ignores catalog width quirks).</summary>
    private const int ReactionColumns = 6;
    /// <summary>
    /// Each smile button is 48 px with a 2 px margin on every side, so one cell takes 52 px: six
    /// columns give a 312 px strip, and the 8 px left and right margins of the panel bring it to
    /// the 328 px panel width.
    /// </summary>
    private const double ReactionCell = 48;
    private const double ReactionCellPitch = 52;
    private const double ReactionStripInnerWidth = ReactionColumns * ReactionCellPitch;
    private const double ReactionPanelWidth = 328;

    /// <summary>GWLP_HWNDPARENT — top-level owner for popup HWND (restores lifetime with host window).</summary>
    private const int GwlpHwndParent = -8;

    /// <summary>
    /// Called only from AttachPopupToHostWindow, once the popup's native window exists; the
    /// returned previous value is not used.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true, EntryPoint = "SetWindowLongPtrW")]
    private static extern IntPtr SetWindowLongPtr(IntPtr hWnd, int nIndex, IntPtr dwNewLong);

    private readonly Popup _popup;
    private readonly Border _root;
    /// <summary>
    /// Host window whose mouse and lifecycle events are subscribed; every unhook method reads this
    /// field, so it must still point at the old host when unhooking.
    /// </summary>
    private Window? _host;
    private MessageRowVm? _row;
    private ChatSessionViewModel? _vm;
    /// <summary>
    /// Whether the full smile grid is expanded; reset by every Show and on close, and flipped by
    /// the "more" button.
    /// </summary>
    private bool _gridOpen;
    /// <summary>
    /// These two flags keep each host subscription from being added twice across repeated Show
    /// calls on the same host.
    /// </summary>
    private bool _outsideHooked;
    private bool _hostLifecycleHooked;

    public MessageActionPopup()
    {
        _popup = new Popup
        {
            AllowsTransparency = true,
            StaysOpen = true,
            Placement = PlacementMode.RelativePoint,
        };
        _root = new Border
        {
            CornerRadius = new CornerRadius(10),
            BorderBrush = new SolidColorBrush(Color.FromArgb(102, 255, 255, 255)),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(0),
            Effect = new DropShadowEffect
            {
                BlurRadius = 14,
                ShadowDepth = 4,
                Direction = 270,
                Opacity = 0.3,
                Color = Colors.Black,
                RenderingBias = RenderingBias.Performance,
            },
        };
        _popup.Child = _root;
        _popup.Opened += OnPopupOpened;
        // Every way of closing (Dismiss, an outside click, a menu or smile click) runs this, so
        // the popup keeps no reference to the last row or view model.
        _popup.Closed += (_, _) =>
        {
            _gridOpen = false;
            _row = null;
            _vm = null;
            UnhookOutsideClick();
        };
    }

    /// <summary>
    /// Setting IsOpen to false raises Closed, whose handler does the state cleanup.
    /// </summary>
    public void Dismiss() => _popup.IsOpen = false;

    public void Show(
        Window hostWindow,
        FrameworkElement layoutRoot,
        FrameworkElement anchor,
        MessageRowVm row,
        ChatSessionViewModel vm,
        Mode mode,
        Point? clickInLayout = null)
    {
        // Host subscriptions move only when the window changes; the old handlers must be removed
        // while _host still refers to the old window.
        if (!ReferenceEquals(_host, hostWindow))
        {
            UnhookOutsideClick();
            UnhookHostLifecycle();
            _host = hostWindow;
            HookHostLifecycle(hostWindow);
        }
        else
        {
            _host = hostWindow;
        }

        _row = row;
        _vm = vm;
        _gridOpen = false;

        var mine = row.IsMine;
        var (theirBg, myBg, _) = AppearanceSettings.Instance.MessageBubbleBrushes;
        _root.Background = mine ? myBg : theirBg;

        // Below 80 px the layout is treated as not yet measured and a 400 px fallback is used.
        var chatW = layoutRoot.ActualWidth > 80 ? layoutRoot.ActualWidth : 400;
        var chatH = layoutRoot.ActualHeight > 80 ? layoutRoot.ActualHeight : 400;
        // The lower bound never exceeds the upper one, so Clamp cannot throw. Example: a 600 px
        // chat gives Clamp(572, 260, 420) = 420; a 300 px chat gives Clamp(272, 260, 284) = 272; a
        // 200 px chat gives Clamp(172, 184, 184) = 184.
        var menuW = Math.Clamp(chatW - 28, Math.Min(260, chatW - 16), Math.Min(chatW - 16, 420));
        _root.MaxWidth = menuW;
        // The same Border is reused for both modes, so a fixed width left from a reactions popup
        // must be cleared before the menu sizes to its content.
        _root.Width = double.NaN;
        _root.ClearValue(FrameworkElement.MinWidthProperty);

        double panelW = menuW;
        if (mode == Mode.Reactions)
        {
            // Reactions are not offered for the user's own messages, for messages without a
            // positive id or for deleted ones; the popup then stays closed.
            if (mine || row.Source.Id <= 0 || IsDeleted(row)) return;
            panelW = ReactionPanelWidth;
            _root.Width = ReactionPanelWidth;
            _root.MaxWidth = ReactionPanelWidth;
            _root.MinWidth = ReactionPanelWidth;
            _root.Padding = new Thickness(0);
            _root.Child = BuildReactionsPanel(row, vm);
        }
        else
        {
            _root.MinWidth = Math.Min(220, menuW);
            _root.Padding = new Thickness(4, 6, 4, 6);
            _root.Child = BuildContextMenu(row, vm);
        }

        // With no click point, the anchor's centre in layout coordinates is used; if the transform
        // fails (for example the anchor is not inside layoutRoot) the fallback of horizontal
        // centre and 35% of the height stays.
        var click = clickInLayout ?? new Point(chatW / 2, chatH * 0.35);
        if (clickInLayout == null)
        {
            try
            {
                var pt = anchor.TransformToAncestor(layoutRoot).Transform(new Point(0, 0));
                click = new Point(pt.X + Math.Max(0, anchor.ActualWidth) / 2, pt.Y + Math.Max(0, anchor.ActualHeight) / 2);
            }
            catch { }
        }

        // The real height is unknown before layout, so a per-mode estimate places the popup first
        // and the Loaded-priority callback re-places it with the measured height, unless it has
        // already closed or measures 8 px or less.
        var estimatedH = mode == Mode.Reactions ? 120 : 260;
        PlaceNearClick(layoutRoot, click, panelW, estimatedH, chatW, chatH);
        _popup.IsOpen = true;
        HookOutsideClick(hostWindow);
        hostWindow.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
        {
            if (!_popup.IsOpen) return;
            var h = _root.ActualHeight > 8 ? _root.ActualHeight : estimatedH;
            PlaceNearClick(layoutRoot, click, panelW, h, chatW, chatH);
        });
    }

    /// <summary>
    /// Positions are offsets relative to layoutRoot, kept 8 px inside its edges. Vertically the
    /// popup goes 10 px above the click if that fits, otherwise 10 px below, otherwise centred on
    /// the click and clamped.
    /// </summary>
    private void PlaceNearClick(FrameworkElement layoutRoot, Point click, double panelW, double panelH, double chatW, double chatH)
    {
        _popup.PlacementTarget = layoutRoot;
        _popup.Placement = PlacementMode.RelativePoint;
        double x = click.X - panelW / 2;
        // Math.Max keeps the upper bound at least 8 so Clamp cannot throw when the panel is wider
        // than the chat. Example: chatW 400, panelW 328, click.X 350 gives 186, clamped to [8,
        // 64], so x = 64.
        x = Math.Clamp(x, 8, Math.Max(8, chatW - panelW - 8));
        double above = click.Y - panelH - 10;
        double below = click.Y + 10;
        double y;
        // Example: click.Y 100 and height 120 give above = -30, so if the chat is at least 238 px
        // tall the popup goes below, at y = 110.
        if (above >= 8)
            y = above;
        else if (below + panelH <= chatH - 8)
            y = below;
        else
            y = Math.Clamp(click.Y - panelH / 2, 8, Math.Max(8, chatH - panelH - 8));

        _popup.HorizontalOffset = x;
        _popup.VerticalOffset = y;
    }

    private void HookHostLifecycle(Window host)
    {
        // Subscribes to the window passed in and marks the flag; Show assigns _host to that same
        // window, so UnhookHostLifecycle later removes them from the right object.
        if (_hostLifecycleHooked) return;
        host.StateChanged += OnHostStateChanged;
        host.IsVisibleChanged += OnHostIsVisibleChanged;
        host.Closed += OnHostClosed;
        _hostLifecycleHooked = true;
    }

    private void UnhookHostLifecycle()
    {
        if (!_hostLifecycleHooked || _host == null) return;
        _host.StateChanged -= OnHostStateChanged;
        _host.IsVisibleChanged -= OnHostIsVisibleChanged;
        _host.Closed -= OnHostClosed;
        _hostLifecycleHooked = false;
    }

    private void OnHostStateChanged(object? sender, EventArgs e)
    {
        // Minimizing the host closes the popup.
        if (_host is { WindowState: WindowState.Minimized }) Dismiss();
    }

    private void OnHostIsVisibleChanged(object? sender, DependencyPropertyChangedEventArgs e)
    {
        // Hiding the host closes the popup as well.
        if (e.NewValue is bool visible && !visible) Dismiss();
    }

    private void OnHostClosed(object? sender, EventArgs e)
    {
        // After close the popup drops every subscription and the host reference, so the next Show
        // hooks the new host afresh.
        Dismiss();
        UnhookOutsideClick();
        UnhookHostLifecycle();
        _host = null;
    }

    /// <summary>Окно попапа — во владение окна чата: сворачивается, прячется и закрывается вместе с ним.</summary>
    private void AttachPopupToHostWindow()
    {
        // Runs at Loaded priority after opening, when the popup's visual root has its own
        // HwndSource; before that, FromVisual would not yet return one.
        if (_host == null || !_popup.IsOpen) return;
        if (PresentationSource.FromVisual(_root) is not HwndSource popupSource) return;
        var hostHwnd = new WindowInteropHelper(_host).Handle;
        // Setting the owner index ties the popup's native window to the host's handle; with no
        // handle yet, nothing is changed.
        if (hostHwnd != IntPtr.Zero)
            SetWindowLongPtr(popupSource.Handle, GwlpHwndParent, hostHwnd);
    }

    private void HookOutsideClick(Window host)
    {
        if (_outsideHooked) return;
        // A preview (tunnelling) handler on the host sees clicks before controls inside the chat
        // handle them.
        host.PreviewMouseDown += OnHostPreviewMouseDown;
        _outsideHooked = true;
    }

    private void UnhookOutsideClick()
    {
        if (!_outsideHooked || _host == null) return;
        _host.PreviewMouseDown -= OnHostPreviewMouseDown;
        _outsideHooked = false;
    }

    private void OnHostPreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (!_popup.IsOpen) return;

        var source = e.OriginalSource as DependencyObject;
        // Clicks inside the popup, on smile buttons or menu rows for instance, pass through; any
        // other press on the host closes it.
        if (source != null && IsInsidePopup(source)) return;

        _popup.IsOpen = false;
    }

    private bool IsInsidePopup(DependencyObject d)
    {
        while (d != null)
        {
            if (ReferenceEquals(d, _root) || ReferenceEquals(d, _popup)) return true;
            // Walks up the visual tree; a non-Visual element ends the walk, so such a click counts
            // as outside.
            d = d is Visual ? VisualTreeHelper.GetParent(d) : null!;
        }

        return false;
    }

    private UIElement BuildReactionsPanel(MessageRowVm row, ChatSessionViewModel vm)
    {
        // Fixed 312 px strip with 8 px side margins, matching the 328 px Border width.
        var panel = new StackPanel { Margin = new Thickness(8, 6, 8, 6), Width = ReactionStripInnerWidth, MaxWidth = ReactionStripInnerWidth };
        var sets = SmileCatalog.Instance?.Sets ?? Array.Empty<SmileSetDto>();
        // With no sets loaded, a placeholder is returned and a rebuild is queued for when the
        // catalog finishes loading.
        if (sets.Count == 0)
        {
            panel.Children.Add(new TextBlock
            {
                Text = "Смайлы загружаются…",
                FontSize = 12,
                Foreground = new SolidColorBrush(Color.FromRgb(107, 107, 107)),
                Margin = new Thickness(8),
            });
            // Rebuild the strip once the catalog has loaded.
            _ = SmileCatalog.Instance?.EnsureLoadedAsync().ContinueWith(_ =>
            {
                // ContinueWith runs off the UI thread, so the rebuild is sent to the host's
                // dispatcher, or the application's when there is no host.
                var dispSmile = _host?.Dispatcher ?? Application.Current?.Dispatcher;
                dispSmile?.BeginInvoke(() =>
                {
                    // The popup may have been closed or reused for another message meanwhile; the
                    // rebuild runs only if it still shows this same row and view model.
                    if (!_popup.IsOpen || !ReferenceEquals(_row, row) || !ReferenceEquals(_vm, vm) || _host == null) return;
                    _root.Width = ReactionPanelWidth;
                    _root.MaxWidth = ReactionPanelWidth;
                    _root.MinWidth = ReactionPanelWidth;
                    _root.Child = BuildReactionsPanel(row, vm);
                });
            });
            return panel;
        }

        // Recent reactions: six cells in the first row, five plus "more" in the second.
        var quick = RecentMessageReactionsStore.Shared.PickQuickItems(sets.ToList());

        // Expanded view stays collapsed until "more" is clicked.
        var fullHost = new Border
        {
            Visibility = Visibility.Collapsed,
            Margin = new Thickness(0, 0, 0, 6),
            Width = ReactionStripInnerWidth,
            MaxWidth = ReactionStripInnerWidth,
            MaxHeight = 220,
        };
        // Adding the system scrollbar width keeps the vertical bar from narrowing the 312 px wrap
        // panels and pushing a cell to the next line.
        var fullScroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            MaxHeight = 220,
            Width = ReactionStripInnerWidth + SystemParameters.VerticalScrollBarWidth,
        };
        var fullStack = new StackPanel { Margin = new Thickness(2, 0, 2, 0) };
        fullScroll.Content = fullStack;
        fullHost.Child = fullScroll;
        // The expandable area is added before the quick rows, so the full grid opens above them.
        panel.Children.Add(fullHost);

        var quickRow = new StackPanel { Orientation = Orientation.Horizontal };
        var primaryLast = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
        // The first row takes items 0 to 5; the second takes items 6 to 10, leaving its sixth cell
        // for the "more" button, so at most 11 quick items appear.
        for (var i = 0; i < quick.Count && i < ReactionColumns; i++)
            quickRow.Children.Add(MakeSmileButton(quick[i].Name, quick[i].Url, row, vm, closeAfter: true));
        for (var i = ReactionColumns; i < quick.Count && i < ReactionColumns + ReactionColumns - 1; i++)
            primaryLast.Children.Add(MakeSmileButton(quick[i].Name, quick[i].Url, row, vm, closeAfter: true));

        var expandIcon = new SvgIcon
        {
            Width = 22,
            Height = 22,
            Source = "pack://application:,,,/Assets/icons/arrow_forward.svg",
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            RenderTransformOrigin = new Point(0.5, 0.5),
            RenderTransform = new RotateTransform(0),
        };
        // Show assigns _host before building content, so it is set when this runs; the style comes
        // from the host's resources.
        var moreBtn = new Button
        {
            Style = (Style)_host!.FindResource("IconButton"),
            Width = ReactionCell,
            Height = ReactionCell,
            Margin = new Thickness(2),
            Padding = new Thickness(0),
            ToolTip = "Все смайлики",
            Content = new Border
            {
                Width = ReactionCell,
                Height = ReactionCell,
                CornerRadius = new CornerRadius(24),
                Background = new SolidColorBrush(Color.FromArgb(115, 201, 204, 212)),
                Child = expandIcon,
            },
        };

        // The full grid is built only on the first expand and kept for later toggles; the arrow
        // icon turns -90 degrees while expanded.
        void ToggleExpand(object? s, RoutedEventArgs? e)
        {
            _gridOpen = !_gridOpen;
            fullHost.Visibility = _gridOpen ? Visibility.Visible : Visibility.Collapsed;
            if (_gridOpen && fullStack.Children.Count == 0)
                FillReactionScroll(fullStack, sets, row, vm, ReactionStripInnerWidth);
            if (expandIcon.RenderTransform is RotateTransform rt)
                rt.Angle = _gridOpen ? -90 : 0;
        }
        moreBtn.Click += ToggleExpand;

        primaryLast.Children.Add(moreBtn);

        panel.Children.Add(quickRow);
        panel.Children.Add(primaryLast);
        return panel;
    }

    /// <summary>
    /// Renders catalog smiles in their original per-set groups (each set = one WrapPanel) in fixed-width rows.
    /// Rendering is dripped across dispatcher cycles so the bubble stays responsive even on big packs.
    /// </summary>
    private void FillReactionScroll(StackPanel stack, IReadOnlyList<SmileSetDto> sets, MessageRowVm row, ChatSessionViewModel vm, double stripInnerW)
    {
        // Sets whose Items are null or empty are skipped; the rest keep catalog order, and each
        // becomes its own WrapPanel.
        stack.Children.Clear();
        // Snapshot of sets we will fill, in order — retains the "original group" shape for each item.
        var snapshot = sets.Where(s => s.Items is { Count: > 0 }).ToList();
        var setIndex = 0;
        var dispatcher = _host?.Dispatcher ?? Application.Current?.Dispatcher;
        // With no dispatcher the stack is left empty.
        if (dispatcher == null) return;

        void RenderNextSet()
        {
            // Stops as soon as the popup closes or every set is rendered; each later set is queued
            // at Background priority, so input and layout run between sets.
            if (!_popup.IsOpen || setIndex >= snapshot.Count) return;
            if (setIndex > 0)
            {
                // A 1 px divider goes before every set except the first.
                stack.Children.Add(new Border
                {
                    Height = 1,
                    Margin = new Thickness(10, 10, 10, 6),
                    Background = new SolidColorBrush(Color.FromArgb(56, 0, 0, 0)),
                    SnapsToDevicePixels = true,
                });
            }
            var set = snapshot[setIndex++];
            var wrap = new WrapPanel
            {
                Margin = new Thickness(0, 0, 0, 2),
                Width = stripInnerW,
                MaxWidth = stripInnerW,
            };
            // Keep per-set emoji order exactly as the pack snapshot: no sorting.
            foreach (var it in set.Items)
            {
                // Items with a blank name get no button, since the name is the reaction sent to
                // the view model.
                if (string.IsNullOrWhiteSpace(it.Name)) continue;
                wrap.Children.Add(MakeSmileButton(it.Name, it.Url, row, vm, closeAfter: true));
            }
            stack.Children.Add(wrap);
            if (setIndex < snapshot.Count)
                dispatcher.BeginInvoke(new Action(RenderNextSet), DispatcherPriority.Background);
        }

        RenderNextSet();
    }

    private UIElement BuildContextMenu(MessageRowVm row, ChatSessionViewModel vm)
    {
        var m = row.Source;
        var deleted = IsDeleted(row);
        var mine = row.IsMine;
        // A null IsChannel counts as not a channel.
        var chatIsChannel = vm.Chat.IsChannel ?? false;

        // Telegram-Desktop-like layout: every entry is a left-aligned row with a 22 px icon
        // and a 14 px title — no boxed cards, no accent text, same trailing padding.
        var panel = new StackPanel();
        // True for a post sent in the channel's own name; such posts lose the reminder, reply and
        // "delete for me" rows.
        var channelRootPost = chatIsChannel && (m.PostedAsChannel ?? false);

        // Rows are always added, disabled ones greyed out; a click closes the popup before running
        // the action, and async view-model calls are started here without being awaited.
        void AddRow(string title, string iconPack, Action? action, bool enabled = true)
        {
            var btn = MakeMenuRow(title, iconPack, enabled);
            if (enabled && action != null)
                btn.Click += (_, _) =>
                {
                    _popup.IsOpen = false;
                    action();
                };
            panel.Children.Add(btn);
        }

        AddRow("Копировать", "copy.svg", () => vm.CopyMessage(row), enabled: !deleted);
        // Favouriting needs only a positive id, so it stays available for deleted messages too.
        AddRow(m.IsFavorite == true ? "Убрать из избранного" : "В избранное", "favourite.svg", () => vm.ToggleFavoriteAsync(row), enabled: m.Id > 0);

        AddRow(
            "Напоминание",
            "time.svg",
            () => vm.ScheduleReminderAsync(row, _host),
            enabled: !deleted && m.Id > 0 && !channelRootPost);

        // Editing is limited to the user's own text messages that exist on the server and are not
        // deleted; the type check ignores case.
        var canEdit = !deleted && m.Id > 0 && mine && string.Equals(m.MessageType, "text", StringComparison.OrdinalIgnoreCase);
        AddRow("Изменить сообщение", "edit.svg", () => vm.BeginEdit(row), enabled: canEdit);

        var canReplyUser = !deleted && !mine && m.Id > 0 && !channelRootPost;
        AddRow("Ответить", "msg.svg", () => vm.BeginReply(row, false), enabled: canReplyUser);
        AddRow("Ответить с цитатой", "msg.svg", () => vm.BeginReply(row, true), enabled: canReplyUser);
        AddRow("Переслать", "forward.svg", () => vm.ForwardMessageAsync(row, _host), enabled: !deleted && m.Id > 0);

        // Pinning appears only in group chats, not private chats or channels; a message counts as
        // pinned if its own flag says so or the chat's pinned id matches.
        if (!vm.Chat.IsPrivate && !chatIsChannel)
        {
            var pinned = m.IsPinned == true || vm.Chat.PinnedMessageId == m.Id;
            AddRow(pinned ? "Открепить" : "Закрепить", "clip.svg", () => vm.TogglePinAsync(row), enabled: !deleted && m.Id > 0);
        }
        if (!channelRootPost)
            AddRow("Удалить у меня", "delete.svg", () => vm.DeleteForMeAsync(row), enabled: m.Id > 0);
        // Own channel posts get a single "delete" row; other own messages get "delete for
        // everyone" only outside channels; in a channel, other messages get no such row.
        var canDeleteEveryone = !deleted && m.Id > 0 && mine && !chatIsChannel;
        if (channelRootPost && mine)
            AddRow("Удалить", "delete.svg", () => vm.DeleteForEveryoneAsync(row), enabled: !deleted && m.Id > 0);
        else if (canDeleteEveryone)
            AddRow("Удалить у всех", "delete.svg", () => vm.DeleteForEveryoneAsync(row), enabled: true);

        return panel;
    }

    /// <summary>
    /// Telegram-style menu row: left-aligned SVG icon + 14 px title inside a transparent button.
    /// Disabled rows render greyed but keep their icon so the user still sees what the entry is.
    /// </summary>
    private Button MakeMenuRow(string title, string iconFile, bool enabled)
    {
        // Disabled rows keep the icon at 40% opacity and a lighter title, and the button's
        // IsEnabled blocks clicks.
        var row = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        if (!string.IsNullOrWhiteSpace(iconFile))
        {
            row.Children.Add(new SvgIcon
            {
                Width = 22,
                Height = 22,
                Margin = new Thickness(0, 0, 10, 0),
                Source = "pack://application:,,,/Assets/icons/" + iconFile,
                Opacity = enabled ? 1 : 0.4,
            });
        }
        row.Children.Add(new TextBlock
        {
            Text = title,
            FontSize = 14,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = enabled
                ? new SolidColorBrush(Color.FromRgb(26, 26, 26))
                : new SolidColorBrush(Color.FromRgb(153, 153, 153)),
        });
        var btn = new Button
        {
            Content = row,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(12, 8, 12, 8),
            Margin = new Thickness(0, 1, 0, 1),
            Cursor = enabled ? Cursors.Hand : Cursors.Arrow,
            IsEnabled = enabled,
        };
        // Bypass the app-wide Button style so rows look like classic menu items.
        btn.Style = null;
        return btn;
    }

    /// <summary>
    /// Every smile button sends its name as the reaction; closeAfter decides whether the popup
    /// closes after the click.
    /// </summary>
    private Button MakeSmileButton(string name, string url, MessageRowVm row, ChatSessionViewModel vm, bool closeAfter)
    {
        var img = new Image
        {
            Width = 40,
            Height = 40,
            Stretch = Stretch.Uniform,
            SnapsToDevicePixels = true,
        };
        // The image loads in the background and appears later; until then the button shows an
        // empty 40 px image.
        SetSmileImage(img, name, url);

        var b = new Button
        {
            Style = (Style)_host!.FindResource("IconButton"),
            Width = ReactionCell,
            Height = ReactionCell,
            Margin = new Thickness(2),
            ToolTip = $":{name}:",
            Content = img,
            Tag = name,
        };
        b.Click += (_, _) =>
        {
            _ = vm.SetReactionAsync(row, name);
            if (closeAfter) _popup.IsOpen = false;
        };
        return b;
    }

    /// <summary>
    /// Loads a smile thumbnail into the image control. Resolves the name through SmileCatalog first
    /// and falls back to the url when the name is unknown.
    /// </summary>
    private static void SetSmileImage(Image img, string name, string url)
    {
        // The catalog's URL for the name wins; the given url is used only when there is no catalog
        // or the name resolves to null, and a blank result leaves the image empty.
        var resolved = SmileCatalog.Instance?.ResolveUrl(name) ?? url;
        if (string.IsNullOrWhiteSpace(resolved)) return;

        var capture = resolved;
        // Loading runs on the thread pool; every assignment to img.Source is sent back through the
        // image's dispatcher, and any exception leaves the image empty.
        _ = Task.Run(() =>
        {
            try
            {
                BitmapImage? bmp = null;
                if (capture.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                    capture.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                {
                    // HTTP(S) sources use the shared image cache; an already cached file is
                    // decoded right away, otherwise the cache fetches it and the callback decodes
                    // it and sets the image.
                    var local = Ralvadex.Messenger.Core.Cache.HttpImageCache.Shared.FindLocalPath(capture);
                    if (local != null)
                        bmp = SmileImageLoader.LoadThumb(local, 80);
                    else
                    {
                        Ralvadex.Messenger.Core.Cache.HttpImageCache.Shared.EnsureLocal(capture, path =>
                        {
                            var loaded = SmileImageLoader.LoadThumb(path, 80);
                            if (loaded != null)
                                img.Dispatcher.BeginInvoke(() => img.Source = loaded);
                        });
                        // The cache callback sets the image itself, so this path skips the common
                        // assignment below.
                        return;
                    }
                }
                else
                {
                    // Any other string is passed to the loader as a local path or URI.
                    bmp = SmileImageLoader.LoadThumb(capture, 80);
                }

                if (bmp == null) return;
                img.Dispatcher.BeginInvoke(() => img.Source = bmp);
            }
            catch { }
        });
    }

    /// <summary>
    /// A message counts as deleted when DeletedAt is non-blank or IsDeletedForEveryone is true; a
    /// null flag counts as false.
    /// </summary>
    private static bool IsDeleted(MessageRowVm row) =>
        !string.IsNullOrWhiteSpace(row.Source.DeletedAt) || (row.Source.IsDeletedForEveryone ?? false);

    private void OnPopupOpened(object? _, EventArgs __)
    {
        var dispatcher = _host?.Dispatcher ?? Application.Current?.Dispatcher;
        // Deferred to Loaded priority so the popup's HwndSource exists before it is given an
        // owner.
        dispatcher?.BeginInvoke(DispatcherPriority.Loaded, new Action(AttachPopupToHostWindow));
    }

    /// <summary>
    /// Chooses which content Show builds: the smile reaction panel or the message action menu.
    /// </summary>
    public enum Mode
    {
        Reactions,
        ContextMenu,
    }
}
