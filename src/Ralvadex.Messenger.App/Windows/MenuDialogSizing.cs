/*
 * Sizes menu dialogs to their content height, keeps them inside the primary monitor's work area,
 * and keeps them transparent until layout has settled. Apply sets a fixed width, height-to-content
 * sizing and zero opacity, then binds an owner, hooks placement handlers and attaches the reveal
 * pipeline. Per-window reveal state lives in a ConditionalWeakTable, so it disappears with the
 * window. DeferContent scopes raise a counter that blocks the reveal until each scope is disposed.
 * TryReveal waits for ContentRendered and a zero counter, then places the window twice, once now
 * and once at Loaded priority, before setting opacity to 1.
 */
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Ralvadex.Messenger.App.Windows;

/// <summary>
/// Размер диалогов по контенту; в центре рабочей области; показ после финального layout
/// (иначе WPF кратко рисует SizeToContent в растянутом окне — «дёрганье» при открытии контактов).
/// </summary>
public static class MenuDialogSizing
{
    private sealed class RevealState
    {
        /// <summary>
        /// Number of open DeferContent scopes; the window is revealed only at zero.
        /// </summary>
        public int DeferCount;
        public bool ContentRendered;
        public bool Revealed;
    }

    private static readonly ConditionalWeakTable<Window, RevealState> RevealStates = new();
    /// <summary>
    /// Used as a set: only the presence of a key matters, and it keeps placement handlers from
    /// being attached twice.
    /// </summary>
    private static readonly ConditionalWeakTable<Window, object> WorkAreaFitAttached = new();

    /// <summary>
    /// Half-pixel tolerance, so Left, Top and MaxHeight are not rewritten for differences that come
    /// only from rounding.
    /// </summary>
    private const double FitEpsilon = 0.5;

    public static void Apply(Window w, double width = 420)
    {
        w.Width = MenuDialogShell.Sz(width);
        w.ClearValue(FrameworkElement.HeightProperty);
        w.SizeToContent = SizeToContent.Height;
        // Caps the height at 92% of the work area with a floor of Sz(240); for example, a 1040 px
        // work area gives 956.8.
        w.MaxHeight = Math.Max(MenuDialogShell.Sz(240), SystemParameters.WorkArea.Height * 0.92);
        w.WindowStartupLocation = WindowStartupLocation.Manual;
        w.ShowInTaskbar = false;
        w.ResizeMode = ResizeMode.NoResize;
        // The window is still shown and laid out at zero opacity, so real sizes exist before it
        // becomes visible.
        w.Opacity = 0;
        BindOwner(w);
        AttachWorkAreaFit(w);
        AttachRevealPipeline(w);
    }

    /// <summary>Скрыть до первого корректного размера/позиции.</summary>
    public static void BeginHiddenUntilReady(Window w)
    {
        w.Opacity = 0;
        AttachRevealPipeline(w);
    }

    /// <summary>
    /// Пока scope открыт (<c>using</c>), выравнивание/показ откладывается — для диалогов со ScrollViewer:
    /// контент добавляется после конструктора, иначе размер окна зафиксируется до полного layout.
    /// </summary>
    public static IDisposable DeferContent(Window w)
    {
        var state = RevealStates.GetValue(w, _ => new RevealState());
        state.DeferCount++;
        return new DeferScope(w);
    }

    private sealed class DeferScope : IDisposable
    {
        private Window? _w;

        public DeferScope(Window w) => _w = w;

        public void Dispose()
        {
            // Interlocked.Exchange makes Dispose idempotent: a second call sees null and cannot
            // decrement the counter twice.
            var w = Interlocked.Exchange(ref _w, null);
            if (w is null)
                return;
            if (!RevealStates.TryGetValue(w, out var state))
                return;
            if (state.DeferCount > 0)
                state.DeferCount--;
            // Ending a scope only attempts the reveal; it still waits for ContentRendered.
            TryReveal(w);
        }
    }

    private static void AttachRevealPipeline(Window w)
    {
        var state = RevealStates.GetValue(w, _ => new RevealState());
        // The handler removes itself, so it runs once; the reveal is queued at Loaded priority,
        // after pending layout.
        w.ContentRendered += OnContentRendered;

        void OnContentRendered(object? _, EventArgs __)
        {
            w.ContentRendered -= OnContentRendered;
            state.ContentRendered = true;
            w.Dispatcher.BeginInvoke(() => TryReveal(w), DispatcherPriority.Loaded);
        }
    }

    public static void TryReveal(Window w)
    {
        // A window that never went through the reveal pipeline has no state, and nothing happens.
        if (!RevealStates.TryGetValue(w, out var state) || state.Revealed)
            return;
        if (!state.ContentRendered || state.DeferCount > 0)
            return;

        w.UpdateLayout();
        PlaceInWorkArea(w);
        // The second placement runs after layout passes the dispatcher still has queued, which can
        // change the height; Revealed is checked again because several TryReveal calls may have
        // queued this callback.
        w.Dispatcher.BeginInvoke(() =>
        {
            if (state.Revealed)
                return;
            w.UpdateLayout();
            PlaceInWorkArea(w);
            state.Revealed = true;
            w.Opacity = 1;
        }, DispatcherPriority.Loaded);
    }

    private static void AttachWorkAreaFit(Window w)
    {
        // TryAdd fails for a window that is already registered, so calling Apply again does not
        // stack handlers.
        if (!WorkAreaFitAttached.TryAdd(w, new object()))
            return;

        w.SourceInitialized += (_, _) => PlaceInWorkArea(w);
        w.ContentRendered += (_, _) => PlaceInWorkArea(w);
        w.SizeChanged += (_, _) =>
        {
            // Size changes while the window is still hidden are ignored; TryReveal does the
            // placement then.
            if (RevealStates.TryGetValue(w, out var state) && !state.Revealed)
                return;
            PlaceInWorkArea(w);
        };
    }

    /// <summary>Окно целиком внутри рабочей области; не трогать координаты без реальных размеров окна.</summary>
    public static void PlaceInWorkArea(Window w)
    {
        var area = SystemParameters.WorkArea;
        w.UpdateLayout();
        var h = w.ActualHeight;
        var winW = w.ActualWidth;
        // Before layout ActualHeight and ActualWidth are 0, and placing with those values would
        // move the window to wrong coordinates.
        if (h <= 1 || winW <= 1)
            return;

        // Слишком большие диалоги (примечания, множество секций) — ограничить высоту и прижать к верху
        var maxReasonable = Math.Max(MenuDialogShell.Sz(240), area.Height * 0.92);
        if (h > maxReasonable + FitEpsilon)
            w.MaxHeight = maxReasonable;

        // The margin is 3% of the work-area height with a minimum of 16, e.g. 31.2 for 1040 px; a
        // window wider than the area is pinned to its left edge.
        var margin = Math.Max(16, area.Height * 0.03);
        var left = area.Left + Math.Max(0, (area.Width - winW) / 2);

        double top;
        // In a 1040 px area with its top at 0, h = 400 is centred at top 320 (its bottom, 720,
        // stays above 1008.8), while h = 600 reaches 55% (572) and is placed at 31.2.
        if (h >= area.Height * 0.55 || area.Top + (area.Height - h) / 2 + h > area.Bottom - margin)
            top = area.Top + margin;
        else
            top = area.Top + (area.Height - h) / 2;

        // Final clamp keeps the bottom at least 4 px inside the area without moving the top above
        // area.Top + 4.
        if (top + h > area.Bottom - 4)
            top = Math.Max(area.Top + 4, area.Bottom - h - 4);

        if (Math.Abs(w.Left - left) > FitEpsilon)
            w.Left = left;
        if (Math.Abs(w.Top - top) > FitEpsilon)
            w.Top = top;
    }

    /// <summary>Окно, поверх которого оптимально показывать диалоги (контакты).</summary>
    public static Window? ResolveOwner()
    {
        var app = Application.Current;
        // Prefers a loaded contact list; otherwise takes the first loaded, visible window that is
        // not an AppearanceWindow, which BindOwner checks is not the dialog itself.
        var contactList = app?.Windows.OfType<ContactListWindow>().FirstOrDefault(static x => x.IsLoaded);
        if (contactList is not null)
            return contactList;

        return app?.Windows.OfType<Window>().FirstOrDefault(static x =>
            x.IsLoaded && x.IsVisible && x is not AppearanceWindow);
    }

    public static void BindOwner(Window w)
    {
        var owner = ResolveOwner();
        if (owner is null || ReferenceEquals(owner, w))
            return;
        try
        {
            w.Owner = owner;
        }
        catch
        {
            // окно уже показано без владельца или Owner не устанавливается
        }
    }

    /// <summary>После закрытия вложенного диалога вернуть активное окно в фокус (контакты, редактор).</summary>
    public static void BringOpenDialogsForward(Window? owner = null)
    {
        owner ??= ResolveOwner();
        if (owner is null)
            return;

        foreach (Window child in Application.Current.Windows)
        {
            if (ReferenceEquals(child, owner) || !child.IsVisible)
                continue;
            // Only windows owned by this owner, plus any AppearanceWindow, are brought forward.
            if (!ReferenceEquals(child.Owner, owner) && child is not AppearanceWindow)
                continue;
            if (child.WindowState == WindowState.Minimized)
                child.WindowState = WindowState.Normal;

            try
            {
                child.Show();
                child.Activate();
                // Switching Topmost on and off raises the window in the z-order without leaving it
                // topmost.
                child.Topmost = true;
                child.Topmost = false;
                child.Focus();
            }
            catch
            {
                // ignore
            }
        }
    }

    /// <summary>Оборачивает длинное содержимое диалога в ScrollViewer с потолком высоты окна.</summary>
    public static ScrollViewer WrapBody(UIElement body, double reservedChrome = 48)
    {
        var area = SystemParameters.WorkArea;
        // The cap is 92% of the work area minus the space reserved for chrome, with a floor of
        // 200; for example, 1040 × 0.92 − 48 = 908.8.
        var maxScroll = Math.Max(200, area.Height * 0.92 - reservedChrome);
        return new ScrollViewer
        {
            Content = body,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            MaxHeight = maxScroll,
        };
    }
}
