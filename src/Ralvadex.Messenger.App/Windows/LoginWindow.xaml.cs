using System.ComponentModel;
using System.Windows;
using Ralvadex.Messenger.App.Services;
using Ralvadex.Messenger.App.ViewModels;

namespace Ralvadex.Messenger.App.Windows;

/// <summary>Вход по UIN или телефону; закрытие лишь прячет окно (WindowManager показывает его снова).</summary>
public partial class LoginWindow : Window
{
    private readonly TrayService _tray;

    public LoginWindow(LoginViewModel vm, TrayService tray)
    {
        InitializeComponent();
        DataContext = vm;
        _tray = tray;

        // PasswordBox не привязывается: пароль переносится в обе стороны вручную.
        PasswordInput.PasswordChanged += (_, _) => vm.Password = PasswordInput.Password;
        vm.PropertyChanged += (_, e) =>
        {
            // Writes back only when the values differ, because assigning the box raises
            // PasswordChanged, which sets vm.Password again.
            if (e.PropertyName == nameof(LoginViewModel.Password) && PasswordInput.Password != vm.Password)
                PasswordInput.Password = vm.Password;
        };
        Closing += OnClosing;
    }

    private void OnClosing(object? sender, CancelEventArgs e)
    {
        if (_tray.ExitRequested)
            return;
        // Unless exit was requested, closing is cancelled and the window is only hidden, so the
        // same instance can be shown again.
        e.Cancel = true;
        Hide();
    }
}
