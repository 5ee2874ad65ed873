/*
 * Puts an icon in the Windows notification area: a left click toggles the contact list, and its
 * menu can open the list or quit the program. While there is no session, both routes show the
 * login window instead. Initialize must run before the icon appears, and Dispose removes it.
 * ExitRequested is set only by the quit item, and the windows' Closing handlers check it to tell a
 * real exit from a close that should just hide.
 */
using System.Windows;
using Ralvadex.Messenger.Api;
using Ralvadex.Messenger.Core;
using Forms = System.Windows.Forms;

namespace Ralvadex.Messenger.App.Services;

/// <summary>
/// Значок в области уведомлений: щелчок показывает или прячет список контактов, меню — «Открыть» и «Выход».
/// Закрытие окна списка лишь прячет его; выход из меню закрывает программу.
/// </summary>
public sealed class TrayService : IDisposable
{
    private readonly WindowManager _windows;
    private readonly SessionStore _session;
    private Forms.NotifyIcon? _icon;

    public TrayService(WindowManager windows, SessionStore session)
    {
        _windows = windows;
        _session = session;
    }

    /// <summary>Выбран «Выход»: окна закрываются по-настоящему.</summary>
    public bool ExitRequested { get; private set; }

    public void Initialize()
    {
        // A second call does nothing, so only one icon and one menu are ever created.
        if (_icon is not null)
            return;
        var menu = new Forms.ContextMenuStrip();
        menu.Items.Add("Открыть", null, (_, _) => Open(toggle: false));
        menu.Items.Add("Выход", null, (_, _) => Exit());
        _icon = new Forms.NotifyIcon
        {
            Text = AppIdentity.TrayTooltip,
            Icon = AppIcon(),
            ContextMenuStrip = menu,
            Visible = true,
        };
        _icon.MouseClick += (_, e) =>
        {
            if (e.Button == Forms.MouseButtons.Left)
                Open(toggle: true);
        };
    }

    /// <summary>
    /// toggle is true for a left click and false for the Open menu item; without a session both
    /// show the login window.
    /// </summary>
    private void Open(bool toggle)
    {
        if (!_session.State.HasSession)
            _windows.ShowLogin();
        else if (toggle)
            _windows.ToggleContactList();
        else
            _windows.ShowContactList();
    }

    private void Exit()
    {
        // Set before Shutdown so the windows' Closing handlers, which cancel and hide while this
        // is false, let them close.
        ExitRequested = true;
        Application.Current.Shutdown();
    }

    private static System.Drawing.Icon AppIcon()
    {
        try
        {
            if (Environment.ProcessPath is { } exe && System.Drawing.Icon.ExtractAssociatedIcon(exe) is { } icon)
                return icon;
        }
        catch
        {
            // значок exe недоступен — системный
        }
        return System.Drawing.SystemIcons.Application;
    }

    public void Dispose()
    {
        if (_icon is null)
            return;
        _icon.Visible = false;
        _icon.ContextMenuStrip?.Dispose();
        _icon.Dispose();
        _icon = null;
    }
}
