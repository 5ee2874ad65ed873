/*
 * Shows a small bar of actions below a chat message bubble while the pointer rests on it: quick
 * reaction smileys, an expandable sheet with every smiley set, a reply button and a menu button.
 * ScheduleShow stores the request in the pending fields and starts a 300 ms timer. ShowPending
 * then calls Show only if the pointer is still over that bubble. Leaving the bubble or the bar
 * starts a 220 ms dismiss timer, which re-arms while the pointer is over either one and otherwise
 * fades the bar out. _animGen is a generation counter: each show, stop or close bumps it, so
 * completion handlers of older animations do nothing. Host window minimize, hide and close events
 * close the bar at once.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Ralvadex.Messenger.App.Controls;
using Ralvadex.Messenger.App.Services;
using Ralvadex.Messenger.App.ViewModels;

namespace Ralvadex.Messenger.App.Windows;

public sealed class MessageHoverBar
{
    /// <summary>
    /// Upper limit on reaction buttons in the top strip; fewer appear when PickQuickItems returns
    /// fewer items.
    /// </summary>
    private const int QuickCount = 6;
    private const double Cell = 34;

    /// <summary>
    /// The sheet is 6 * 40 = 240 units wide, so each WrapPanel row fits six 34-wide buttons with
    /// their 1-unit side margins (36 each).
    /// </summary>
    private const double SheetColumns = 6;
    private const double SheetPitch = Cell + 6;

    /// <summary>
    /// The bar's top sits at bubble height minus 10, so it overlaps the bubble's bottom edge by 10
    /// units.
    /// </summary>
    private const double BubbleOverlap = 10;

    private const int AppearMs = 160;
    private const int HideMs = 120;

    private const int ExpandMs = 300;
    private const int CollapseMs = 250;

    private readonly Popup _popup;
    private readonly Border _root;
    private readonly DispatcherTimer _dismiss;
    private readonly DispatcherTimer _showDelay;

    /// <summary>
    /// The pending fields hold a show request until the show delay ends; the fields below them
    /// describe the bar on screen, are set by Show and are cleared by CloseImmediate.
    /// </summary>
    private Window? _host;
    private Window? _pendingHost;
    private FrameworkElement? _bubble;
    private FrameworkElement? _pendingBubble;
    private MessageRowVm? _pendingRow;
    private ChatSessionViewModel? _pendingVm;
    private Action<Point>? _pendingOpenMenu;
    private bool _pendingCanReply;
    private MessageRowVm? _row;
    private ChatSessionViewModel? _vm;
    private Action<Point>? _openMenu;
    /// <summary>
    /// Handle returned by PopupHwnd.ParentTo once the popup has opened; set back to zero on close.
    /// </summary>
    private IntPtr _popupHwnd;
    private HwndSource? _hostSource;
    private HwndSourceHook? _hostHook;
    private bool _canReply;
    private bool _sheetOpen;
    /// <summary>
    /// Ensures only one catalog-load continuation is queued at a time, however many bars get built
    /// while the catalog is empty.
    /// </summary>
    private bool _smileLoadQueued;
    private int _animGen;
    /// <summary>
    /// Tracks whether the events and message hook are attached to _host, so they are attached once
    /// and detached once.
    /// </summary>
    private bool _hostLifecycleHooked;

    public MessageHoverBar()
    {
        // StaysOpen keeps the popup open on outside clicks, so it closes only through this class;
        // Focusable false keeps keyboard focus in the chat.
        _popup = new Popup
        {
            AllowsTransparency = true,
            StaysOpen = true,
            Focusable = false,
            Placement = PlacementMode.Custom,
            PopupAnimation = PopupAnimation.None,
        };
        _root = new Border
        {
            CornerRadius = new CornerRadius(18),
            BorderBrush = new SolidColorBrush(Color.FromArgb(0x66, 0xFF, 0xFF, 0xFF)),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(4, 3, 4, 3),
            SnapsToDevicePixels = true,
        };
        _dismiss = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(220) };
        _showDelay = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };

        _popup.Child = _root;
        _popup.CustomPopupPlacementCallback = Place;
        _showDelay.Tick += (_, _) => ShowPending();

        _root.MouseEnter += (_, _) => CancelDismiss();
        _root.MouseLeave += (_, _) => ScheduleDismiss();
        _dismiss.Tick += (_, _) =>
        {
            _dismiss.Stop();
            // Until the bar has a measured width, IsPointerOver(_root) would return false and the
            // bar would close before it appears, so the timer simply re-arms.
            if (_root.ActualWidth < 1 && _popup.IsOpen)
            {
                _dismiss.Start();
                return;
            }
            // The pointer has moved onto the bar or back onto the bubble, so the hide is postponed
            // instead of run.
            if (IsPointerOver(_root) || (_bubble != null && IsPointerOver(_bubble)))
            {
                _dismiss.Start();
                return;
            }
            HideAnimated();
        };
        _popup.Opened += (_, _) =>
        {
            var dispatcher = _host?.Dispatcher ?? Application.Current?.Dispatcher;
            // Runs at Loaded priority, after the popup's first layout, so the popup window and its
            // visual already exist when they are attached to the host.
            dispatcher?.BeginInvoke(DispatcherPriority.Loaded, AttachPopupToHostWindow);
        };
    }

    public bool IsOpen => _popup.IsOpen;

    public void ScheduleDismiss()
    {
        if (!_popup.IsOpen) return;
        // Stop then Start restarts the interval, so the 220 ms counts from the latest leave.
        _dismiss.Stop();
        _dismiss.Start();
    }

    public void CancelDismiss() => _dismiss.Stop();

    public void Dismiss() => HideAnimated();

    public void CloseNow()
    {
        // The bump makes the Completed handler of any running hide fade return early.
        _animGen++;
        CloseImmediate();
    }

    public void ScheduleShow(
        Window host, FrameworkElement bubble, MessageRowVm row,
        ChatSessionViewModel vm, bool canReply,
        Action<Point> openMenu)
    {
        CancelDismiss();
        // Pointer came back to the bubble that already has the bar: the generation bump and
        // StopMotion cancel a fade in progress and restore full opacity.
        if (_popup.IsOpen && ReferenceEquals(_bubble, bubble))
        {
            _animGen++;
            StopMotion();
            return;
        }
        // Re-entering the bubble that is already waiting keeps the running delay instead of
        // restarting it.
        if (ReferenceEquals(_pendingBubble, bubble) && _showDelay.IsEnabled)
            return;

        // A bar for another bubble closes immediately rather than fading, so two bars never
        // overlap.
        if (_popup.IsOpen)
        {
            _animGen++;
            CloseImmediate();
        }
        _pendingHost = host;
        _pendingBubble = bubble;
        _pendingRow = row;
        _pendingVm = vm;
        _pendingCanReply = canReply;
        _pendingOpenMenu = openMenu;
        _showDelay.Stop();
        _showDelay.Start();
    }

    public void PointerLeft(FrameworkElement bubble)
    {
        // Leaving a bubble whose show is still waiting cancels that show; leaving the bubble with
        // an open bar starts the dismiss timer instead.
        if (ReferenceEquals(_pendingBubble, bubble))
        {
            _showDelay.Stop();
            ClearPending();
        }
        if (_popup.IsOpen && ReferenceEquals(_bubble, bubble))
            ScheduleDismiss();
    }

    private void ShowPending()
    {
        _showDelay.Stop();
        var host = _pendingHost;
        var bubble = _pendingBubble;
        var row = _pendingRow;
        var vm = _pendingVm;
        var openMenu = _pendingOpenMenu;
        var canReply = _pendingCanReply;
        // Pending state is cleared before Show so the request cannot fire a second time; any
        // missing part cancels the show.
        ClearPending();
        if (host == null || bubble == null || row == null || vm == null || openMenu == null)
            return;
        // The pointer can leave without a PointerLeft call, so it is checked again when the delay
        // ends.
        if (!IsPointerOver(bubble)) return;
        Show(host, bubble, row, vm, canReply, openMenu, rebuild: false);
    }

    private void ClearPending()
    {
        _pendingHost = null;
        _pendingBubble = null;
        _pendingRow = null;
        _pendingVm = null;
        _pendingOpenMenu = null;
        _pendingCanReply = false;
    }

    private void HideAnimated()
    {
        _dismiss.Stop();
        // Nothing is showing, but the timers and leftover state are still reset.
        if (!_popup.IsOpen)
        {
            CloseImmediate();
            return;
        }
        // The fade only closes the popup if no show or close has bumped the generation while it
        // ran.
        var gen = ++_animGen;
        var ease = new SineEase { EasingMode = EasingMode.EaseInOut };
        var duration = TimeSpan.FromMilliseconds(HideMs);
        var fromOpacity = _root.Opacity;
        // Opacity of NaN is treated as fully opaque so the fade has a valid start value.
        if (double.IsNaN(fromOpacity)) fromOpacity = 1.0;
        var fade = new DoubleAnimation(fromOpacity, 0.0, duration) { EasingFunction = ease };
        fade.Completed += (_, _) =>
        {
            if (gen != _animGen) return;
            CloseImmediate();
        };
        _root.BeginAnimation(UIElement.OpacityProperty, fade);
        if (_root.RenderTransform is ScaleTransform st)
        {
            st.BeginAnimation(
                ScaleTransform.ScaleXProperty,
                new DoubleAnimation(st.ScaleX, 0.86, duration) { EasingFunction = ease });
            st.BeginAnimation(
                ScaleTransform.ScaleYProperty,
                new DoubleAnimation(st.ScaleY, 0.86, duration) { EasingFunction = ease });
        }
    }

    private void CloseImmediate()
    {
        _dismiss.Stop();
        _showDelay.Stop();
        ClearPending();
        _sheetOpen = false;
        StopMotion();
        // The popup's window and visual are hidden before IsOpen is set to false.
        PopupHwnd.Hide(_popupHwnd);
        PopupHwnd.HideVisual(_root);
        _popupHwnd = IntPtr.Zero;
        _popup.IsOpen = false;
        var root = _root;
        // Runs again at ContextIdle, after queued dispatcher work of higher priority, such as a
        // pending attach, has run.
        root.Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, () => PopupHwnd.HideVisual(root));
        _row = null;
        _bubble = null;
        _vm = null;
        _openMenu = null;
    }

    private void StopMotion()
    {
        // BeginAnimation with null removes the running animation so the local values set after it
        // take effect.
        _root.BeginAnimation(UIElement.OpacityProperty, null);
        _root.Opacity = 1.0;
        if (_root.RenderTransform is ScaleTransform st)
        {
            st.BeginAnimation(ScaleTransform.ScaleXProperty, null);
            st.BeginAnimation(ScaleTransform.ScaleYProperty, null);
        }
        _root.RenderTransform = Transform.Identity;
    }

    private void PlayAppear()
    {
        var ease = new SineEase { EasingMode = EasingMode.EaseInOut };
        var duration = TimeSpan.FromMilliseconds(AppearMs);
        // Growing from the top-left corner makes the bar unfold from where it meets the bubble,
        // from 0.55 x 0.72 scale and 0 opacity to full size over 160 ms.
        _root.RenderTransformOrigin = new Point(0, 0);
        var st = new ScaleTransform(0.55, 0.72);
        _root.RenderTransform = st;
        _root.BeginAnimation(UIElement.OpacityProperty,
            new DoubleAnimation(0, 1, duration) { EasingFunction = ease });
        st.BeginAnimation(ScaleTransform.ScaleXProperty,
            new DoubleAnimation(0.55, 1, duration) { EasingFunction = ease });
        st.BeginAnimation(ScaleTransform.ScaleYProperty,
            new DoubleAnimation(0.72, 1, duration) { EasingFunction = ease });
    }

    public void Show(Window host, FrameworkElement bubble, MessageRowVm row,
                     ChatSessionViewModel vm, bool canReply,
                     Action<Point> openMenu, bool rebuild = false)
    {
        CancelDismiss();
        // rebuild: true forces a full rebuild even for the same row and bubble; the catalog-load
        // continuation in FillQuick uses it.
        if (!rebuild && _popup.IsOpen && ReferenceEquals(_row, row) && ReferenceEquals(_bubble, bubble))
        {
            _animGen++;
            StopMotion();
            return;
        }

        _animGen++;
        StopMotion();

        // Only one host is hooked at a time; changing windows moves the hook to the new window.
        if (!ReferenceEquals(_host, host))
        {
            UnhookHostLifecycle();
            _host = host;
            HookHostLifecycle(host);
        }
        _bubble = bubble;
        _row = row;
        _vm = vm;
        _canReply = canReply;
        _openMenu = openMenu;
        _sheetOpen = false;

        // The bar takes the same background as the bubble: the outgoing brush for own messages,
        // the incoming brush for others.
        var (inBrush, outBrush, _) = AppearanceSettings.Instance.MessageBubbleBrushes;
        _root.Background = row.IsMine ? outBrush : inBrush;

        // Deleted messages, messages deleted for everyone and rows with an Id of 0 or below get no
        // reaction buttons and no sheet.
        var canReact = string.IsNullOrWhiteSpace(row.Source.DeletedAt)
                       && row.Source.IsDeletedForEveryone != true
                       && row.Source.Id > 0;

        // The sheet starts collapsed with Height 0; ToggleSheet animates Height up to 220 and
        // ClipToBounds hides the content that does not fit yet.
        var sheetHost = new Border
        {
            Visibility = Visibility.Collapsed,
            Height = 0,
            MaxHeight = 220,
            ClipToBounds = true,
            Margin = new Thickness(2, 4, 2, 2),
        };
        var scroller = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            MaxHeight = 220,
        };
        var sheetStack = new StackPanel();
        scroller.Content = sheetStack;
        sheetHost.Child = scroller;

        var strip = new StackPanel { Orientation = Orientation.Horizontal };
        if (canReact)
            FillQuick(strip, row, vm);

        RotateTransform? expandRot = null;
        if (canReact)
        {
            var chev = new SvgIcon
            {
                Width = 18,
                Height = 18,
                Source = "pack://application:,,,/Assets/icons/keyboard_arrow_down.svg",
                RenderTransformOrigin = new Point(0.5, 0.5),
                IsHitTestVisible = false,
            };
            // Rotated from 0 to 180 degrees as the sheet opens and back as it closes, so the
            // chevron turns with the sheet.
            expandRot = new RotateTransform(0);
            chev.RenderTransform = expandRot;
            // The action passed here does nothing; toggling is wired to Click directly below
            // because it needs the sheet and the chevron's transform.
            var expand = MakeIconButton(null, "Все смайлики", () => { });
            expand.Content = chev;
            expand.Click += (_, _) => ToggleSheet(sheetHost, sheetStack, expandRot, row, vm);
            strip.Children.Add(expand);
            strip.Children.Add(MakeDivider());
        }

        if (canReply)
            strip.Children.Add(MakeIconButton("send.svg", "Ответить", () =>
            {
                Dismiss();
                vm.BeginReply(row);
            }));
        var menuButton = MakeIconButton("Menu.svg", "Меню", () =>
        {
            // The anchor is read before CloseNow because CloseNow clears _bubble; if reading the
            // mouse fails, the menu opens at (0,0) relative to the bubble.
            var anchor = new Point();
            if (_bubble != null)
            {
                try { anchor = Mouse.GetPosition(_bubble); }
                catch { }
            }
            CloseNow();
            openMenu(anchor);
        });
        strip.Children.Add(menuButton);

        // The strip is docked at the top, and the sheet, as the last child, fills the rest of the
        // panel below it.
        var stack = new DockPanel();
        DockPanel.SetDock(strip, Dock.Top);
        stack.Children.Add(strip);
        stack.Children.Add(sheetHost);

        _root.Child = stack;
        _popup.PlacementTarget = bubble;
        _popup.IsOpen = true;

        PlayAppear();

        // Placement runs again after layout, so Place sees the measured popup width and can keep
        // the bar inside the host.
        bubble.Dispatcher.BeginInvoke(new Action(InvalidatePlacement),
            DispatcherPriority.Loaded);
    }

    private void ToggleSheet(Border sheet, StackPanel stack, RotateTransform rot,
                             MessageRowVm row, ChatSessionViewModel vm)
    {
        // Running animations are removed first, and ActualHeight, which still holds the height of
        // the last layout, becomes the start, so toggling mid-animation reverses smoothly from the
        // current height.
        _sheetOpen = !_sheetOpen;
        var ease = new CircleEase { EasingMode = EasingMode.EaseOut };
        sheet.BeginAnimation(FrameworkElement.HeightProperty, null);
        rot.BeginAnimation(RotateTransform.AngleProperty, null);
        var from = sheet.ActualHeight;
        if (double.IsNaN(from) || from < 0) from = 0;

        if (_sheetOpen)
        {
            sheet.Visibility = Visibility.Visible;
            sheet.Height = from;
            sheet.BeginAnimation(FrameworkElement.HeightProperty,
                new DoubleAnimation(from, 220, TimeSpan.FromMilliseconds(ExpandMs)) { EasingFunction = ease });
            rot.BeginAnimation(RotateTransform.AngleProperty,
                new DoubleAnimation(rot.Angle, 180, TimeSpan.FromMilliseconds(ExpandMs)) { EasingFunction = ease });
            // Smileys are built only the first time the sheet opens; later openings reuse them.
            if (stack.Children.Count == 0) FillSheet(stack, row, vm);
        }
        else
        {
            var anim = new DoubleAnimation(from, 0, TimeSpan.FromMilliseconds(CollapseMs)) { EasingFunction = ease };
            anim.Completed += (_, _) =>
            {
                // If the sheet was reopened before the collapse finished, it stays visible.
                if (_sheetOpen) return;
                sheet.Visibility = Visibility.Collapsed;
            };
            sheet.BeginAnimation(FrameworkElement.HeightProperty, anim);
            rot.BeginAnimation(RotateTransform.AngleProperty,
                new DoubleAnimation(rot.Angle, 0, TimeSpan.FromMilliseconds(CollapseMs)) { EasingFunction = ease });
        }
        // The popup height changes with the sheet, so placement is asked for again after layout.
        _bubble?.Dispatcher.BeginInvoke(new Action(InvalidatePlacement), DispatcherPriority.Loaded);
    }

    private static Border MakeDivider() => new()
    {
        Width = 1,
        Height = 18,
        Margin = new Thickness(6, 0, 6, 0),
        VerticalAlignment = VerticalAlignment.Center,
        Background = new SolidColorBrush(Color.FromArgb(0x59, 0x00, 0x00, 0x00)),
        SnapsToDevicePixels = true,
        IsHitTestVisible = false,
    };

    private void FillQuick(StackPanel strip, MessageRowVm row, ChatSessionViewModel vm)
    {
        // An empty or missing catalog leaves the strip without smileys; loading starts once, and
        // when it finishes the bar is rebuilt if it is still open for the same row.
        var sets = SmileCatalog.Instance?.Sets;
        if (sets is not { Count: > 0 })
        {
            if (_smileLoadQueued) return;
            var load = SmileCatalog.Instance?.EnsureLoadedAsync();
            if (load == null) return;
            _smileLoadQueued = true;
            // The continuation may run off the UI thread, so it moves to the dispatcher; it also
            // runs when the load fails, which clears the flag so a later bar can retry.
            load.ContinueWith(_ =>
            {
                var disp = _host?.Dispatcher ?? Application.Current?.Dispatcher;
                disp?.BeginInvoke(() =>
                {
                    _smileLoadQueued = false;
                    if (_popup.IsOpen && ReferenceEquals(_row, row)
                        && _host != null && _bubble != null && _vm != null
                        && _openMenu != null)
                    {
                        Show(_host, _bubble, row, _vm, _canReply, _openMenu, rebuild: true);
                    }
                });
            });
            return;
        }
        var hits = RecentMessageReactionsStore.Shared.PickQuickItems(sets.ToList());
        // For example, with 10 picked items only the first 6 are shown; with 4 items, all 4 are
        // shown.
        var n = Math.Min(QuickCount, hits.Count);
        for (var i = 0; i < n; i++)
            strip.Children.Add(MakeSmile(hits[i].Name, hits[i].Url, row, vm));
    }

    /// <summary>
    /// Builds the sheet one smiley set per dispatcher pass at Background priority, so a large
    /// catalog does not freeze the UI; a divider separates the sets, and items with a blank name
    /// are skipped.
    /// </summary>
    private void FillSheet(StackPanel stack, MessageRowVm row, ChatSessionViewModel vm)
    {
        var sets = SmileCatalog.Instance?.Sets;
        if (sets == null || sets.Count == 0) return;
        var snapshot = sets.Where(s => s.Items is { Count: > 0 }).ToList();
        var width = SheetColumns * SheetPitch;
        var disp = _host?.Dispatcher ?? Application.Current?.Dispatcher;
        if (disp == null) return;
        var index = 0;
        // The bar's content when filling starts; if a rebuild replaces it or the popup closes, the
        // remaining passes stop.
        var shown = _root.Child;

        // Assigned null first so the lambda can refer to itself to queue the next pass.
        Action next = null!;
        next = () =>
        {
            if (!_popup.IsOpen || !ReferenceEquals(_root.Child, shown)) return;
            if (index >= snapshot.Count) return;
            if (index > 0)
                stack.Children.Add(new Border
                {
                    Height = 1,
                    Margin = new Thickness(8, 6, 8, 4),
                    Background = new SolidColorBrush(Color.FromArgb(0x38, 0x00, 0x00, 0x00)),
                    SnapsToDevicePixels = true,
                });
            var set = snapshot[index++];
            var panel = new WrapPanel { Width = width, MaxWidth = width };
            foreach (var it in set.Items)
            {
                if (string.IsNullOrWhiteSpace(it.Name)) continue;
                panel.Children.Add(MakeSmile(it.Name, it.Url, row, vm));
            }
            stack.Children.Add(panel);
            if (index < snapshot.Count) disp.BeginInvoke(next, DispatcherPriority.Background);
        };
        next();
    }

    private Button MakeSmile(string name, string? url, MessageRowVm row, ChatSessionViewModel vm)
    {
        // A URL from the catalog wins over the one passed in; the passed URL is used only when the
        // catalog gives null.
        var resolved = SmileCatalog.Instance?.ResolveUrl(name) ?? url;
        UIElement content;
        if (MessageActionPopup.IsKolobokSmile(name, resolved))
        {
            content = MessageActionPopup.AnimatedSmile(name, resolved, 26);
        }
        else
        {
            var img = new System.Windows.Controls.Image
            {
                Width = 26,
                Height = 26,
                Stretch = Stretch.Uniform,
                SnapsToDevicePixels = true,
                IsHitTestVisible = false,
            };
            MessageActionPopup.LoadSmile(img, name, resolved);
            content = img;
        }
        // The tooltip shows the smiley name between colons, for example ":name:".
        var btn = MakeChromeButton(":" + name + ":");
        btn.Content = content;
        btn.Click += (_, _) =>
        {
            // The bar is dismissed first and the reaction call is not awaited, so the click
            // returns at once.
            Dismiss();
            vm.SetReactionAsync(row, name);
        };
        return btn;
    }

    private Button MakeIconButton(string? iconFile, string tip, Action click)
    {
        var btn = MakeChromeButton(tip);
        if (!string.IsNullOrWhiteSpace(iconFile))
        {
            btn.Content = new SvgIcon
            {
                Width = 18,
                Height = 18,
                Source = "pack://application:,,,/Assets/icons/" + iconFile,
                IsHitTestVisible = false,
            };
        }
        btn.Click += (_, _) => click();
        return btn;
    }

    private static Button MakeChromeButton(string tip)
    {
        Style? style = null;
        // Uses the application's IconButton style when it exists, otherwise the default button
        // style.
        if (Application.Current?.TryFindResource("IconButton") is Style s)
            style = s;
        return new Button
        {
            Style = style,
            Width = Cell,
            Height = Cell,
            Margin = new Thickness(1, 0, 1, 0),
            Padding = new Thickness(0),
            Focusable = false,
            ToolTip = tip,
            Cursor = Cursors.Hand,
        };
    }

    /// <summary>
    /// Tests the mouse position in the element's own coordinates against its size; a hidden or
    /// zero-size element, or a failed read, counts as not hovered.
    /// </summary>
    private static bool IsPointerOver(FrameworkElement el)
    {
        if (!el.IsVisible || el.ActualWidth < 1 || el.ActualHeight < 1) return false;
        try
        {
            var p = Mouse.GetPosition(el);
            return p.X >= 0 && p.Y >= 0 && p.X <= el.ActualWidth && p.Y <= el.ActualHeight;
        }
        catch { return false; }
    }

    private CustomPopupPlacement[] Place(Size popupSize, Size targetSize, Point offset)
    {
        double hOffset = 0;
        // Shifts the bar left when it is wider than the space to the right of the bubble, keeping
        // a 12-unit gap from the host's right edge. Example: host width 800, bubble at X 600 gives
        // rightSpace 188; a 300-wide bar gets hOffset 188 - 300 = -112.
        if (popupSize.Width > 1 && _bubble != null && _host != null)
        {
            try
            {
                var global = _bubble.TranslatePoint(new Point(0, 0), _host);
                var rightSpace = _host.ActualWidth - global.X - 12;
                if (popupSize.Width > rightSpace)
                    hOffset = rightSpace - popupSize.Width;
            }
            catch { }
        }
        // Example: a 60-tall bubble gives vOffset 50.
        var vOffset = targetSize.Height - BubbleOverlap;
        return new[] { new CustomPopupPlacement(new Point(hOffset, vOffset), PopupPrimaryAxis.None) };
    }

    private void InvalidatePlacement()
    {
        if (!_popup.IsOpen) return;
        // Switching HorizontalOffset between 0 and 0.01 changes the property, so the popup runs
        // placement again and calls Place with fresh sizes.
        _popup.HorizontalOffset = _popup.HorizontalOffset == 0 ? 0.01 : 0;
    }

    private void AttachPopupToHostWindow()
    {
        if (_host == null || !_popup.IsOpen) return;
        try
        {
            // Failures here are swallowed; the popup then stays open without being attached to the
            // host.
            _popupHwnd = PopupHwnd.ParentTo(_root, _host);
        }
        catch
        {
        }
    }

    private void HookHostLifecycle(Window host)
    {
        if (_hostLifecycleHooked) return;
        host.StateChanged += OnHostStateChanged;
        host.IsVisibleChanged += OnHostIsVisibleChanged;
        host.Closed += OnHostClosed;
        // EnsureHandle creates the native handle even if the window has not been shown yet, so the
        // message hook can always be added.
        var hwnd = new WindowInteropHelper(host).EnsureHandle();
        _hostSource = HwndSource.FromHwnd(hwnd);
        _hostHook = OnHostMessage;
        _hostSource?.AddHook(_hostHook);
        _hostLifecycleHooked = true;
    }

    private void UnhookHostLifecycle()
    {
        // The events are removed from _host, so this must run before _host is replaced.
        if (!_hostLifecycleHooked || _host == null) return;
        _host.StateChanged -= OnHostStateChanged;
        _host.IsVisibleChanged -= OnHostIsVisibleChanged;
        _host.Closed -= OnHostClosed;
        if (_hostSource != null && _hostHook != null)
            _hostSource.RemoveHook(_hostHook);
        _hostSource = null;
        _hostHook = null;
        _hostLifecycleHooked = false;
    }

    private IntPtr OnHostMessage(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        // A minimize hides the host's owned windows and closes the bar; a restore while the bar is
        // closed hides its visual again. Messages are never marked handled.
        if (PopupHwnd.IsMinimize(msg, wParam))
        {
            if (_host != null) PopupHwnd.HideOwned(_host);
            CloseImmediate();
        }
        else if (PopupHwnd.IsRestore(msg, wParam) && !_popup.IsOpen)
        {
            PopupHwnd.HideVisual(_root);
        }
        return IntPtr.Zero;
    }

    private void OnHostStateChanged(object? sender, EventArgs e)
    {
        if (sender is Window w && w.WindowState == WindowState.Minimized)
            CloseImmediate();
    }

    private void OnHostIsVisibleChanged(object? sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.NewValue is bool visible && !visible)
            CloseImmediate();
    }

    private void OnHostClosed(object? sender, EventArgs e)
    {
        // After the host closes, the hook is removed and the host is forgotten, so the next Show
        // hooks its window again.
        CloseImmediate();
        UnhookHostLifecycle();
        _host = null;
    }
}
