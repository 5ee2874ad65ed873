/*
 * Displays one chat's message list, composer, smile picker and per-message popup, all driven by
 * the view model passed to Attach. Attach subscribes to appearance, collection, property and
 * initial-load events and hides the list while bootstrapping. A two-pass reveal then scrolls to
 * the bottom and shows the list. After that, _pinnedToTail, derived from the ScrollViewer offset,
 * decides whether new rows pull the view down, and scrolling to the top loads older history
 * without moving the reading place. Bubble width limits are recomputed from the viewport whenever
 * sizes change.
 */
using Ralvadex.Messenger.App.Services;
using Ralvadex.Messenger.App.ViewModels;
using Ralvadex.Messenger.App.Windows;
using Ralvadex.Messenger.Core.Models;
using System.ComponentModel;
using System.Collections.Specialized;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Ralvadex.Messenger.App.Controls;

/// <summary>Переписка; данные в <see cref="ChatSessionViewModel"/>.</summary>
public partial class ChatSessionView : UserControl
{
    /// <summary>
    /// The default of 280 stays in effect until UpdateBubbleMaxWidths finds a viewport or list
    /// width above 1.
    /// </summary>
    public static readonly DependencyProperty BubbleMaxIncomingProperty = DependencyProperty.Register(
        nameof(BubbleMaxIncoming), typeof(double), typeof(ChatSessionView), new PropertyMetadata(280d));

    public static readonly DependencyProperty BubbleMaxMineProperty = DependencyProperty.Register(
        nameof(BubbleMaxMine), typeof(double), typeof(ChatSessionView), new PropertyMetadata(280d));

    public static readonly DependencyProperty BubbleMaxAlbumProperty = DependencyProperty.Register(
        nameof(BubbleMaxAlbum), typeof(double), typeof(ChatSessionView), new PropertyMetadata(280d));

    /// <summary>
    /// True while a collection-change scroll is queued on the dispatcher; further changes in the
    /// same batch only fold into _stickPending instead of queueing again.
    /// </summary>
    private bool _scrollPending;
    /// <summary>
    /// ORs the ShouldStickToTail verdicts of changes coalesced while a scroll was pending, so a
    /// change that needs tailing is not lost when the queued callback only sees the first change's
    /// args.
    /// </summary>
    private bool _stickPending;
    /// <summary>
    /// True from Attach until the reveal's second pass; while set, collection changes, scroll
    /// events and the to-bottom button are all ignored or suppressed.
    /// </summary>
    private bool _bootstrapping;
    /// <summary>
    /// Stops the reveal from being scheduled twice, for example once by Attach for cached history
    /// and again by InitialLoadFinished.
    /// </summary>
    private bool _revealScheduled;
    /// <summary>
    /// The ScrollViewer found inside MsgList's visual tree; null until HookMessageScroll finds one,
    /// so readers fall back to searching again.
    /// </summary>
    private ScrollViewer? _msgScroll;

    public ChatSessionViewModel? ViewModel { get; private set; }

    /// <summary>Макс. ширина входящего пузыря.</summary>
    public double BubbleMaxIncoming
    {
        get => (double)GetValue(BubbleMaxIncomingProperty);
        set => SetValue(BubbleMaxIncomingProperty, value);
    }

    /// <summary>Макс. ширина своего пузыря.</summary>
    public double BubbleMaxMine
    {
        get => (double)GetValue(BubbleMaxMineProperty);
        set => SetValue(BubbleMaxMineProperty, value);
    }

    /// <summary>Макс. ширина альбома медиа в пузыре.</summary>
    public double BubbleMaxAlbum
    {
        get => (double)GetValue(BubbleMaxAlbumProperty);
        set => SetValue(BubbleMaxAlbumProperty, value);
    }

    /// <summary>
    /// Distance from the bottom that still counts as being at the tail; with ScrollableHeight 1000,
    /// any offset of 928 or more is treated as pinned.
    /// </summary>
    private const double NearTailPx = 72;
    /// <summary>
    /// Subtracted from both incoming and own bubble limits, while MineExtraStart is subtracted only
    /// from own bubbles.
    /// </summary>
    private const double AvatarGap = 48;
    private const double MineExtraStart = 40;
    /// <summary>Запас ширины вьюпорта под тень пузыря справа.</summary>
    private const double RowShadowRight = 14;
    /// <summary>
    /// Whether new content should pull the view down; starts true, is re-derived on every scroll
    /// event and is forced true by ScrollToEnd.
    /// </summary>
    private bool _pinnedToTail = true;

    /// <summary>
    /// One popup instance is reused for both reactions and the context menu, and is dismissed on
    /// detach and when overlays are dismissed.
    /// </summary>
    private readonly MessageActionPopup _messageChrome = new();
    /// <summary>
    /// The set currently shown in the smile grid; cleared when the panel closes.
    /// </summary>
    private SmileSetDto? _selectedSmileSet;

    public ChatSessionView()
    {
        InitializeComponent();
        // The ScrollViewer is looked up in the visual tree, which may not be built yet when Attach
        // runs, so hooking and width updates repeat here; during bootstrapping the reveal owns the
        // first scroll.
        Loaded += (_, _) =>
        {
            RefreshComposerHint();
            HookMessageScroll();
            UpdateBubbleMaxWidths();
            if (!_bootstrapping)
                ScrollToEnd();
        };
        // Only the scroll hook is released here; view model and appearance subscriptions stay
        // until Detach.
        Unloaded += (_, _) => UnhookMessageScroll();
        SizeChanged += (_, _) => UpdateBubbleMaxWidths();
        // The list's own width can change independently of the control, so both size events
        // recompute limits.
        MsgList.SizeChanged += (_, _) => UpdateBubbleMaxWidths();
    }

    /// <summary>
    /// Re-attaching the same view model does nothing. Otherwise the previous model is unhooked with
    /// Detach(false), which does not call its own Detach, and bootstrapping restarts.
    /// </summary>
    public void Attach(ChatSessionViewModel vm)
    {
        if (ReferenceEquals(ViewModel, vm))
            return;
        Detach(false);
        ViewModel = vm;
        DataContext = vm;
        _bootstrapping = true;
        _revealScheduled = false;
        _pinnedToTail = true;
        // The list stays invisible until ScheduleRevealAtBottom's second pass restores opacity.
        MsgList.Opacity = 0;
        AppearanceSettings.Instance.Changed += OnAppearanceChanged;
        vm.Messages.CollectionChanged += OnMessagesChanged;
        vm.PropertyChanged += OnVmChanged;
        vm.InitialLoadFinished += OnInitialLoadFinished;
        ApplyAppearanceChrome();
        RefreshComposerHint();
        HookMessageScroll();
        UpdateBubbleMaxWidths();
        // если история пришла из кеша, сразу раскрыть
        if (vm.Messages.Count > 0)
            Dispatcher.BeginInvoke(ScheduleRevealAtBottom, System.Windows.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>
    /// The public path also calls the view model's Detach; Attach uses the private overload with
    /// false when switching models.
    /// </summary>
    public void Detach() => Detach(true);

    /// <summary>
    /// Does nothing when no view model is attached. Otherwise it removes every handler Attach
    /// added, closes overlays, clears bootstrap flags and restores opacity, so a detached control
    /// is not left invisible.
    /// </summary>
    private void Detach(bool callVmDetach)
    {
        var vm = ViewModel;
        if (vm is null)
            return;
        _messageChrome.Dismiss();
        CloseSmilePanel();
        AppearanceSettings.Instance.Changed -= OnAppearanceChanged;
        vm.Messages.CollectionChanged -= OnMessagesChanged;
        vm.PropertyChanged -= OnVmChanged;
        vm.InitialLoadFinished -= OnInitialLoadFinished;
        if (callVmDetach)
            vm.Detach();
        DataContext = null;
        ViewModel = null;
        _bootstrapping = false;
        _revealScheduled = false;
        MsgList.Opacity = 1;
    }

    /// <summary>Скрыть всплывшие панели сообщения и смайлов (при уходе с вкладки).</summary>
    public void DismissOverlays()
    {
        _messageChrome.Dismiss();
        CloseSmilePanel();
    }

    private void OnAppearanceChanged()
    {
        // Queued at Background priority; the chrome is reapplied first, then the rows are rebuilt
        // so they pick up the new palette.
        Dispatcher.BeginInvoke(() =>
        {
            ApplyAppearanceChrome();
            ViewModel?.RebuildRows();
        }, System.Windows.Threading.DispatcherPriority.Background);
    }

    /// <summary>
    /// GlassPanel takes the palette's panel colour with alpha 227, about 89% opaque. Any exception
    /// while loading the chosen background falls back to the bundled pack image.
    /// </summary>
    private void ApplyAppearanceChrome()
    {
        var app = AppearanceSettings.Instance;
        var palette = app.CurrentPalette;
        Resources["GlassPanel"] = new SolidColorBrush(
            Color.FromArgb(227, palette.Panel.R, palette.Panel.G, palette.Panel.B));
        Resources["GlassStrong"] = new SolidColorBrush(palette.Strong);
        try
        {
            Wallpaper.Source = AppearanceSettings.LoadBackgroundImage(app.BackgroundKey);
        }
        catch
        {
            Wallpaper.Source = new BitmapImage(new Uri("pack://application:,,,/Assets/ralvadex_original.png"));
        }
    }


    /// <summary>
    /// A left click opens the reactions popup only on incoming rows with a positive id that are not
    /// deleted in either form. On media rows, clicks inside a ChatMediaBlock are left to the media,
    /// and only clicks on the status bar open the popup.
    /// </summary>
    private void OnBubbleLeftUp(object sender, MouseButtonEventArgs e)
    {
        if (ViewModel is null || sender is not FrameworkElement fe || fe.DataContext is not MessageRowVm row)
            return;
        if (row.IsDateHeader || row.IsMine || row.Source.Id <= 0)
            return;
        if (!string.IsNullOrWhiteSpace(row.Source.DeletedAt))
            return;
        if (row.Source.IsDeletedForEveryone == true)
            return;
        var src = e.OriginalSource as DependencyObject;
        if (row.HasMedia && FindVisualAncestor<ChatMediaBlock>(src) is not null)
            return;
        if (row.HasMedia && !IsMessageStatusBar(src))
            return;
        var window = Window.GetWindow(this);
        if (window is null)
            return;
        // The popup is positioned from the click point relative to this control, not the bubble.
        var local = e.GetPosition(this);
        _messageChrome.Show(
            window, this, fe, row, ViewModel, MessageActionPopup.Mode.Reactions, local);
        e.Handled = true;
    }

    /// <summary>Клик пришёлся на строку состояния сообщения (Tag = MessageStatusBar).</summary>
    private static bool IsMessageStatusBar(DependencyObject? src)
    {
        // Walks upward through visual parents, switching to the logical parent when the visual
        // parent is null, and includes src itself in the check.
        for (var cur = src; cur is not null; cur = VisualTreeHelper.GetParent(cur) ?? LogicalTreeHelper.GetParent(cur))
        {
            if (cur is FrameworkElement { Tag: string tag }
                && string.Equals(tag, "MessageStatusBar", StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Uses the same upward walk and returns the nearest element of type T, which may be src
    /// itself, or null if none is found.
    /// </summary>
    private static T? FindVisualAncestor<T>(DependencyObject? src) where T : DependencyObject
    {
        for (var cur = src; cur is not null; cur = VisualTreeHelper.GetParent(cur) ?? LogicalTreeHelper.GetParent(cur))
        {
            if (cur is T typed)
                return typed;
        }

        return null;
    }

    /// <summary>
    /// Unlike the left click, the context menu opens for any non-header row, including own and
    /// deleted messages.
    /// </summary>
    private void OnBubbleRightUp(object sender, MouseButtonEventArgs e)
    {
        if (ViewModel is null || sender is not FrameworkElement fe || fe.DataContext is not MessageRowVm row)
            return;
        if (row.IsDateHeader)
            return;
        var window = Window.GetWindow(this);
        if (window is null)
            return;
        var local = e.GetPosition(this);
        _messageChrome.Show(
            window, this, fe, row, ViewModel, MessageActionPopup.Mode.ContextMenu, local);
        e.Handled = true;
    }

    private void OnComposerFocus(object sender, RoutedEventArgs e) => RefreshComposerHint();

    private void OnComposerTextChanged(object sender, TextChangedEventArgs e) => RefreshComposerHint();

    private void RefreshComposerHint()
    {
        // The hint is visible only when the composer is both empty and unfocused.
        var focused = ComposerBox.IsKeyboardFocusWithin;
        var empty = string.IsNullOrEmpty(ComposerBox.Text);
        ComposerHint.Visibility = !focused && empty ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Ctrl+V first tries an image paste and falls through to normal handling when none is found.
    /// Enter without Shift is always swallowed, even when SendCommand cannot execute; Shift+Enter
    /// is left to the TextBox.
    /// </summary>
    private void OnComposerKeyDown(object sender, KeyEventArgs e)
    {
        if (ViewModel is null)
            return;
        // WPF TextBox не выставляет Command для Ctrl+V — ловим вручную.
        if (e.Key == Key.V && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control
            && TryPasteImageFromClipboard())
        {
            e.Handled = true;
            return;
        }
        if (e.Key == Key.Return && (Keyboard.Modifiers & ModifierKeys.Shift) == 0)
        {
            e.Handled = true;
            if (ViewModel.SendCommand.CanExecute(null))
                ViewModel.SendCommand.Execute(null);
        }
    }

    private void OnComposerKeyUp(object sender, KeyEventArgs e)
    {
    }

    /// <summary>
    /// A paste arriving as a routed command gets the same image-first attempt; if no image is
    /// added, the event stays unhandled and the normal text paste runs.
    /// </summary>
    private void OnComposerPreviewExecuted(object sender, ExecutedRoutedEventArgs e)
    {
        if (e.Command == ApplicationCommands.Paste && TryPasteImageFromClipboard())
            e.Handled = true;
    }

    /// <summary>Изображение из буфера — в список вложений перед отправкой.</summary>
    private bool TryPasteImageFromClipboard()
    {
        // Returns true only when something was queued. A bitmap's result comes from
        // TryAddPendingFromClipboardImage, and a file drop list counts only when at least one path
        // has an image extension. Any exception, such as a locked clipboard, yields false.
        if (ViewModel is null)
            return false;
        try
        {
            if (Clipboard.ContainsImage())
            {
                var bmp = Clipboard.GetImage();
                if (bmp is not null)
                    return ViewModel.TryAddPendingFromClipboardImage(bmp);
            }
            if (Clipboard.ContainsFileDropList())
            {
                var paths = Clipboard.GetFileDropList()
                    .Cast<string>()
                    .Where(IsImagePath)
                    .ToArray();
                if (paths.Length > 0)
                {
                    ViewModel.AddPendingFiles(paths);
                    return true;
                }
            }
        }
        catch
        {
            /* ignore clipboard locks */
        }
        return false;
    }

    private static bool IsImagePath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return false;
        // Lowercasing makes the match case-insensitive, so "Photo.JPG" becomes ".jpg" and is
        // accepted.
        var ext = Path.GetExtension(path).ToLowerInvariant();
        return ext is ".png" or ".jpg" or ".jpeg" or ".webp" or ".gif" or ".bmp";
    }

    private void OnSmileClick(object sender, RoutedEventArgs e)
    {
        // The smile button toggles the panel.
        if (SmilePanel.Visibility == Visibility.Visible)
        {
            CloseSmilePanel();
            return;
        }

        OpenSmilePanel();
    }

    private void OpenSmilePanel()
    {
        SmilePanel.Visibility = Visibility.Visible;
        SmilePanelHint.Text = "Загрузка…";
        SmileSetBar.Children.Clear();
        SmileGrid.Children.Clear();
        // The panel appears at once with a loading hint, and building is deferred to Background
        // priority.
        Dispatcher.BeginInvoke(BuildSmilePicker, System.Windows.Threading.DispatcherPriority.Background);
    }

    private void CloseSmilePanel()
    {
        SmilePanel.Visibility = Visibility.Collapsed;
        SmileSetBar.Children.Clear();
        SmileGrid.Children.Clear();
        _selectedSmileSet = null;
    }

    private void BuildSmilePicker()
    {
        // The panel may have been closed before this queued call ran.
        if (SmilePanel.Visibility != Visibility.Visible)
            return;
        SmileSetBar.Children.Clear();
        SmileGrid.Children.Clear();

        var sets = SmileCatalog.Instance?.Sets;
        if (sets is null || sets.Count == 0)
        {
            SmilePanelHint.Text = "Наборы смайлов ещё загружаются…";
            // This is a single retry off the UI thread. Bundled sets are invalidated, the catalog
            // load is awaited with errors swallowed, and the dispatcher callback rebuilds only if
            // the panel is still open and sets now exist; otherwise it shows the unavailable hint,
            // so there is no loop.
            _ = Task.Run(async () =>
            {
                try
                {
                    BundledSmileSets.Invalidate();
                    if (SmileCatalog.Instance is not null)
                        await SmileCatalog.Instance.EnsureLoadedAsync();
                }
                catch
                {
                }

                await Dispatcher.InvokeAsync(() =>
                {
                    if (SmilePanel.Visibility != Visibility.Visible)
                        return;
                    var again = SmileCatalog.Instance?.Sets;
                    if (again is { Count: > 0 })
                        BuildSmilePicker();
                    else
                        SmilePanelHint.Text = "Смайлы недоступны.";
                });
            });
            return;
        }

        SmilePanelHint.Text = "Смайлики";
        // Sets without items get no tab, and the first non-empty set is selected.
        var nonEmpty = sets.Where(s => s.Items is { Count: > 0 }).ToList();
        foreach (var set in nonEmpty)
        {
            var title = string.IsNullOrWhiteSpace(set.DisplayName) ? set.SetName : set.DisplayName;
            var bubble = CreateSmileSetBubble(title, set);
            SmileSetBar.Children.Add(bubble);
        }

        if (nonEmpty.Count > 0)
            SelectSmileSet(nonEmpty[0]);
    }

    /// <summary>
    /// The button template is reduced to a bare ContentPresenter so only the Border bubble is
    /// drawn. Tag holds the set for the reference match in SelectSmileSet, and the button is not
    /// focusable, so clicking it does not take keyboard focus.
    /// </summary>
    private Button CreateSmileSetBubble(string title, SmileSetDto set)
    {
        var label = new TextBlock
        {
            Text = title,
            FontSize = 12,
            FontWeight = FontWeights.Medium,
            Foreground = (Brush)FindResource("TextPrimary"),
            MaxWidth = 120,
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
        };
        var bubble = new Border
        {
            CornerRadius = new CornerRadius(16),
            Padding = new Thickness(12, 6, 12, 6),
            BorderThickness = new Thickness(1),
            BorderBrush = (Brush)FindResource("GlassStroke"),
            Background = new SolidColorBrush(Color.FromArgb(0x66, 0xFF, 0xFF, 0xFF)),
            Child = label,
            SnapsToDevicePixels = true,
        };
        var btn = new Button
        {
            Content = bubble,
            Tag = set,
            Margin = new Thickness(0, 0, 6, 0),
            Padding = new Thickness(0),
            Cursor = Cursors.Hand,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            ToolTip = title,
            Focusable = false,
        };
        btn.Template = new ControlTemplate(typeof(Button))
        {
            VisualTree = new FrameworkElementFactory(typeof(ContentPresenter)),
        };
        btn.Click += (_, _) => SelectSmileSet(set);
        return btn;
    }

    private void SelectSmileSet(SmileSetDto set)
    {
        _selectedSmileSet = set;
        var title = string.IsNullOrWhiteSpace(set.DisplayName) ? set.SetName : set.DisplayName;
        SmilePanelHint.Text = string.IsNullOrWhiteSpace(title) ? "Смайлики" : title;

        foreach (var child in SmileSetBar.Children.OfType<Button>())
        {
            if (child.Content is not Border bubble)
                continue;
            // The selected tab is matched by reference to the set object, not by name.
            var selected = ReferenceEquals(child.Tag, set);
            bubble.Background = selected
                ? (Brush)FindResource("GlassStrong")
                : new SolidColorBrush(Color.FromArgb(0x66, 0xFF, 0xFF, 0xFF));
            bubble.BorderBrush = selected
                ? new SolidColorBrush(Color.FromArgb(0x99, 0x00, 0x00, 0x00))
                : (Brush)FindResource("GlassStroke");
            if (bubble.Child is TextBlock tb)
                tb.FontWeight = selected ? FontWeights.SemiBold : FontWeights.Medium;
        }

        PopulateSmileGrid(set);
    }

    /// <summary>
    /// Rebuilds the grid for one set. Items with a blank name are skipped. The URL comes from the
    /// catalog, or from the item itself when there is no catalog or it returns null. Images decode
    /// at 96 px for a 48 px cell, double density. The grid scrolls back to the top.
    /// </summary>
    private void PopulateSmileGrid(SmileSetDto set)
    {
        SmileGrid.Children.Clear();
        foreach (var item in set.Items)
        {
            var name = item.Name;
            if (string.IsNullOrWhiteSpace(name))
                continue;
            var url = SmileCatalog.Instance?.ResolveUrl(name) ?? item.Url;

            var cell = new Button
            {
                Style = (Style)FindResource("IconButton"),
                Width = 60,
                Height = 60,
                Margin = new Thickness(1),
                Padding = new Thickness(2),
                ToolTip = $":{name}:",
                Tag = name,
            };
            var img = new CachedRemoteImage
            {
                Width = 48,
                Height = 48,
                Stretch = Stretch.Uniform,
                DecodePixelWidth = 96,
                Background = Brushes.Transparent,
                CornerRadius = new CornerRadius(8),
                SourceUrl = url,
            };
            cell.Content = img;
            cell.Click += (_, _) => InsertSmileToken(name);
            SmileGrid.Children.Add(cell);
        }

        SmileGridScroll.ScrollToHome();
    }

    /// <summary>
    /// Inserts ":name:" at the caret, clamping an out-of-range caret to the end. With text "hi",
    /// caret 2 and name "ok", the result is "hi:ok:" with the caret at 6. The view model's
    /// ComposerText is set directly as well.
    /// </summary>
    private void InsertSmileToken(string name)
    {
        if (ViewModel is null)
            return;
        var token = $":{name}:";
        var box = ComposerBox;
        var caret = box.CaretIndex;
        var current = box.Text ?? "";
        if (caret < 0 || caret > current.Length)
            caret = current.Length;
        box.Text = current.Insert(caret, token);
        box.CaretIndex = caret + token.Length;
        box.Focus();
        ViewModel.ComposerText = box.Text;
        RefreshComposerHint();
    }

    /// <summary>
    /// Ignored while bootstrapping, because the reveal handles the first scroll. Several changes
    /// before the queued Loaded callback, such as three Adds, produce one scroll or button refresh.
    /// </summary>
    private void OnMessagesChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (_bootstrapping)
            return;
        if (_scrollPending)
        {
            _stickPending |= ShouldStickToTail(e);
            return;
        }
        _scrollPending = true;
        Dispatcher.BeginInvoke(() =>
        {
            _scrollPending = false;
            if (_stickPending || ShouldStickToTail(e))
                ScrollToEnd();
            else
                RefreshScrollToBottomButton();
            _stickPending = false;
        }, System.Windows.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>Догрузка в начало списка не должна прыгать в конец, если пользователь читал историю.</summary>
    private bool ShouldStickToTail(NotifyCollectionChangedEventArgs e)
    {
        // When pinned, every change follows the tail. Otherwise only an Add containing an own,
        // non-header row does, so history prepended above the reader does not jump the view.
        if (_pinnedToTail)
            return true;
        if (e.Action == NotifyCollectionChangedAction.Add && e.NewItems is not null)
        {
            foreach (var item in e.NewItems)
            {
                if (item is MessageRowVm row && !row.IsDateHeader && row.IsMine)
                    return true;
            }
        }
        return false;
    }

    private void OnVmChanged(object? sender, PropertyChangedEventArgs e)
    {
        // When Busy turns false while pinned, the scroll is queued at Loaded priority so the rows
        // are laid out first.
        if (e.PropertyName == nameof(ChatSessionViewModel.Busy) && ViewModel?.Busy == false
            && !_bootstrapping && _pinnedToTail)
            Dispatcher.BeginInvoke(ScrollToEnd, System.Windows.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Deferred through the dispatcher, then handled by the guarded reveal below.
    /// </summary>
    private void OnInitialLoadFinished() => Dispatcher.BeginInvoke(ScheduleRevealAtBottom);

    /// <summary>
    /// Runs only during bootstrapping and only once per attach. The second pass at ContextIdle,
    /// lower than Render, ends bootstrapping and pins to the tail.
    /// </summary>
    private void ScheduleRevealAtBottom()
    {
        if (!_bootstrapping)
            return;
        if (_revealScheduled)
            return;
        _revealScheduled = true;
        // Два прохода: первый — дать ScrollViewer посчитать layout; второй — дожать в самый низ и показать.
        Dispatcher.BeginInvoke(() =>
        {
            ScrollToEnd();
            Dispatcher.BeginInvoke(() =>
            {
                ScrollToEnd();
                MsgList.Opacity = 1;
                _bootstrapping = false;
                _revealScheduled = false;
                _pinnedToTail = true;
                RefreshScrollToBottomButton();
            }, System.Windows.Threading.DispatcherPriority.ContextIdle);
        }, System.Windows.Threading.DispatcherPriority.Loaded);
    }

    private void HookMessageScroll()
    {
        // Unhooking first keeps repeated calls from Loaded and Attach from subscribing twice.
        UnhookMessageScroll();
        _msgScroll = FindScrollViewer(MsgList);
        if (_msgScroll is not null)
            _msgScroll.ScrollChanged += OnMessageScrollChanged;
        UpdateBubbleMaxWidths();
    }

    /// <summary>
    /// Prefers the viewport width and falls back to the list width minus padding; it returns
    /// without changes if both are 1 or less. With a viewport of 600: vw = floor(600 - 14) = 586,
    /// album 586, incoming 538, own 498. Each value is floored at 120.
    /// </summary>
    private void UpdateBubbleMaxWidths()
    {
        var sv = _msgScroll ?? FindScrollViewer(MsgList);
        double vw;
        if (sv is not null && sv.ViewportWidth > 1)
            vw = sv.ViewportWidth;
        else if (MsgList.ActualWidth > 1)
            vw = Math.Max(120, MsgList.ActualWidth - MsgList.Padding.Left - MsgList.Padding.Right);
        else
            return;

        vw = Math.Max(120, Math.Floor(vw - RowShadowRight));
        BubbleMaxAlbum = vw;
        BubbleMaxIncoming = Math.Max(120, vw - AvatarGap);
        BubbleMaxMine = Math.Max(120, vw - MineExtraStart - AvatarGap);
    }

    private void UnhookMessageScroll()
    {
        if (_msgScroll is not null)
        {
            _msgScroll.ScrollChanged -= OnMessageScrollChanged;
            _msgScroll = null;
        }
    }

    private void OnMessageScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        // Events are ignored during the reveal so its scrolls do not change pinning.
        if (_bootstrapping)
            return;
        if (e.ViewportWidthChange != 0)
            UpdateBubbleMaxWidths();
        // Pinning is re-derived from the position after every scroll. If pinned and the content
        // grew, the view follows it; an upward scroll that reaches offset 0 starts a
        // fire-and-forget load of older messages.
        var near = IsNearBottom();
        if (near != _pinnedToTail)
            _pinnedToTail = near;
        RefreshScrollToBottomButton();
        if (_pinnedToTail && e.ExtentHeightChange > 0)
            ScrollToEnd();
        else if (e.VerticalChange < 0 && sender is ScrollViewer sv && sv.VerticalOffset <= 0)
            _ = LoadOlderKeepingPlaceAsync(sv);
    }

    /// <summary>Старые сообщения встают над прочитанным: место чтения держится по расстоянию от низа ленты.</summary>
    private async Task LoadOlderKeepingPlaceAsync(ScrollViewer sv)
    {
        // Keeps the distance from the bottom constant. With extent 2000 and offset 0, fromBottom
        // is 2000; if the extent grows to 3200, the offset becomes 1200, keeping the same rows in
        // view. This is applied only if the same view model is still attached after the await.
        if (ViewModel is not { } vm)
            return;
        var fromBottom = sv.ExtentHeight - sv.VerticalOffset;
        await vm.LoadOlderAsync();
        if (ReferenceEquals(vm, ViewModel))
            Dispatcher.BeginInvoke(() => sv.ScrollToVerticalOffset(sv.ExtentHeight - fromBottom),
                System.Windows.Threading.DispatcherPriority.Loaded);
    }

    private void OnScrollToBottomClick(object sender, RoutedEventArgs e)
    {
        // Pins explicitly so later additions keep following the tail.
        _pinnedToTail = true;
        ScrollToEnd();
        RefreshScrollToBottomButton();
    }

    private void RefreshScrollToBottomButton()
    {
        // The button is hidden during bootstrap, while pinned, or when the list is empty.
        var show = !_bootstrapping && !_pinnedToTail
                   && MsgList.Items.Count > 0;
        ScrollToBottomBtn.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
    }

    private bool IsNearBottom()
    {
        var sv = _msgScroll ?? FindScrollViewer(MsgList);
        // Having no ScrollViewer, or content that does not scroll, counts as being at the bottom.
        if (sv is null)
            return true;
        if (sv.ScrollableHeight <= 0)
            return true;
        return sv.VerticalOffset >= sv.ScrollableHeight - NearTailPx;
    }

    private void ScrollToEnd()
    {
        // An empty list has nothing to scroll to, and pinning is left unchanged.
        if (MsgList.Items.Count == 0)
            return;
        _pinnedToTail = true;
        // ScrollIntoView для последнего элемента — надёжнее ручного ScrollToBottom() при VariableSizeItems
        var last = MsgList.Items[MsgList.Items.Count - 1];
        MsgList.ScrollIntoView(last);
        // ScrollToEnd after ScrollIntoView lands fully at the bottom even when the last row is
        // taller than the viewport.
        var sv = _msgScroll ?? FindScrollViewer(MsgList);
        sv?.ScrollToEnd();
        RefreshScrollToBottomButton();
    }

    /// <summary>
    /// Depth-first search through visual children that returns the first ScrollViewer found,
    /// including root itself, or null.
    /// </summary>
    private static ScrollViewer? FindScrollViewer(DependencyObject root)
    {
        if (root is ScrollViewer sv)
            return sv;
        var count = VisualTreeHelper.GetChildrenCount(root);
        for (var i = 0; i < count; i++)
        {
            var found = FindScrollViewer(VisualTreeHelper.GetChild(root, i));
            if (found is not null)
                return found;
        }
        return null;
    }
}
