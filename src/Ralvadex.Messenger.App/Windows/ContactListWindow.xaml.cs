/*
 * Code-behind for the main contact-list window. It restores its position and size from the
 * geometry store, clamped to the work area, with a minimum width of 320. After load, every move or
 * resize is saved. A normal close is cancelled and the window is hidden instead. It only really
 * closes when the tray service reports an exit request or ForceClose is called.
 */
using System.ComponentModel;
using System.Windows;
using Ralvadex.Messenger.App.Services;
using Ralvadex.Messenger.App.ViewModels;

namespace Ralvadex.Messenger.App.Windows;

public partial class ContactListWindow
{
    private readonly WindowGeometryStore _geometryStore;
    private readonly TrayService _tray;
    private ContactListGeometry _geometry;
    /// <summary>
    /// Set in Loaded, so that moves and resizes made while the window is being set up are not
    /// saved.
    /// </summary>
    private bool _loaded;
    /// <summary>
    /// Set only by ForceClose. It lets OnClosing allow a real close.
    /// </summary>
    private bool _allowClose;

    public ContactListWindow(
        ContactListViewModel vm,
        WindowGeometryStore geometryStore,
        TrayService tray)
    {
        InitializeComponent();
        Title = "Dranelor";
        DataContext = vm;
        AppUserModelId.ApplyToWindow(this, "Dranelor.Desktop", false);

        _geometryStore = geometryStore;
        _tray = tray;
        _geometry = geometryStore.LoadContactList();
        _geometry.ClampToWorkArea();
        Width = Math.Max(_geometry.Width, 320);
        Height = _geometry.Height;
        Left = _geometry.Left;
        Top = _geometry.Top;
        // Основное окно — обычное, не поверх других программ.
        Topmost = false;
        WindowStartupLocation = WindowStartupLocation.Manual;

        // After load, the window clamps to the work area again, reapplies Left and Top, activates
        // itself, and then starts the view model's initialization.
        Loaded += async (_, _) =>
        {
            _loaded = true;
            _geometry.ClampToWorkArea();
            Left = _geometry.Left;
            Top = _geometry.Top;
            Activate();
            await vm.InitializeAsync();
        };

        LocationChanged += (_, _) => PersistGeometry();
        SizeChanged += (_, _) => PersistGeometry();
        Closing += OnClosing;

        // Подтянуть открытые модальные окна (вкладки настроек, меню) вслед за
        // основным окном, когда оно получает активацию.
        Activated += (_, _) => MenuDialogSizing.BringOpenDialogsForward(this);
    }

    public Rect ScreenBounds => new(Left, Top, ActualWidth, ActualHeight);

    public void ForceClose()
    {
        _allowClose = true;
        Close();
    }

    private void PersistGeometry()
    {
        if (!_loaded)
            return;
        _geometry.Left = Left;
        _geometry.Top = Top;
        _geometry.Width = Width;
        _geometry.Height = Height;
        // A position saved here always records no snap side.
        _geometry.SnapSide = "none";
        _geometryStore.SaveContactList(_geometry);
    }

    private void OnClosing(object? sender, CancelEventArgs e)
    {
        if (_tray.ExitRequested || _allowClose)
            return;
        // Cancels the close and hides the window, saving its geometry first.
        e.Cancel = true;
        PersistGeometry();
        Hide();
    }
}
