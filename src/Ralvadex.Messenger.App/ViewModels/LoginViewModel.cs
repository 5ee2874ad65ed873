/*
 * Turns the single identifier field into either a phone or a numeric UIN login request, sends it,
 * and on success runs the shared post-authentication sequence. The Busy flag keeps LoginAsync from
 * overlapping itself and is reset in finally on every exit, including validation returns.
 * AfterAuthAsync is also passed to the registration window as its completion callback, so both
 * flows end by registering the device, starting _sse and showing the contact list. Status carries
 * validation and server error text to the view.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Ralvadex.Messenger.Api;
using Ralvadex.Messenger.Api.Contracts;
using Ralvadex.Messenger.App.Services;
using System.Windows;
using System.Windows.Controls;

namespace Ralvadex.Messenger.App.ViewModels;

public partial class LoginViewModel : ObservableObject
{
    private readonly BffClient _api;
    private readonly WindowManager _windows;
    private readonly MessengerSseClient _sse;

    /// <summary>
    /// The toolkit's source generator turns these fields into notifying properties (Identifier,
    /// Password and so on) that the commands below read and write.
    /// </summary>
    [ObservableProperty]
    private string _identifier = "";

    [ObservableProperty]
    private string _password = "";

    [ObservableProperty]
    private bool _passwordVisible;

    [ObservableProperty]
    private string _status = "";

    [ObservableProperty]
    private bool _showForgotPassword;

    [ObservableProperty]
    private bool _busy;

    public LoginViewModel(BffClient api, WindowManager windows, TrayService tray, MessengerSseClient sse)
    {
        _api = api;
        _windows = windows;
        _sse = sse;
    }

    [RelayCommand]
    private async Task LoginAsync()
    {
        // A second invocation while a request is running returns at once; each later return still
        // passes through finally, which clears Busy.
        if (Busy) return;
        Busy = true;
        Status = "";
        ShowForgotPassword = false;
        try
        {
            var raw = Identifier.Trim();
            // Digits come from the whole input, so separators are ignored: "912-345-67-89" yields
            // ten digits and is treated as a phone.
            var digits = DigitsOnly(raw);

            if (string.IsNullOrEmpty(raw))
            {
                Status = "Введите UIN или номер телефона";
                return;
            }

            // UIN vs телефон: +, 11 с 7/8, или ровно 10 цифр без префикса
            if (raw.StartsWith('+') || (digits.Length == 11 && (digits.StartsWith('7') || digits.StartsWith('8'))))
            {
                // A leading + or an 11-digit number starting with 7 or 8, such as "89123456789",
                // is rejected rather than normalized.
                Status = "Введите номер телефона без +7 (10 цифр)";
                return;
            }
            // Any 10-digit input counts as a phone, so a UIN of exactly ten digits never reaches
            // the UIN branch.
            var isPhoneDigits = digits.Length == 10;

            LoginBody body;
            if (isPhoneDigits)
            {
                // The phone is rebuilt as +7 plus the ten digits, so 9123456789 is sent as
                // +79123456789.
                body = new LoginBody
                {
                    Password = Password,
                    DeviceName = Environment.MachineName,
                    Platform = "windows",
                    Phone = "+7" + digits,
                };
            }
            else
            {
                // Fails when no digits were typed ("abc") and above int.MaxValue; any 11-digit
                // value not starting with 7 or 8, such as 12345678901, overflows and ends here.
                if (!int.TryParse(digits, out _))
                {
                    Status = "Введите корректный UIN";
                    return;
                }

                body = new LoginBody
                {
                    Password = Password,
                    DeviceName = Environment.MachineName,
                    Platform = "windows",
                    Uin = int.Parse(digits, System.Globalization.CultureInfo.InvariantCulture),
                };
            }

            // Checked after the identifier, so identifier errors show first; a whitespace-only
            // password is rejected, while a non-blank one is sent untrimmed.
            if (string.IsNullOrWhiteSpace(Password))
            {
                Status = "Введите пароль";
                return;
            }

            // A failure here or in AfterAuthAsync arrives as an exception whose Message becomes
            // Status in the catch below.
            await _api.LoginAsync(body);
            await AfterAuthAsync();
        }
        catch (Exception ex)
        {
            Status = ex.Message;
            // The recovery link is offered only when the error text matches one of the substrings
            // in LooksLikeWrongCreds.
            if (LooksLikeWrongCreds(ex.Message))
                ShowForgotPassword = true;
        }
        finally
        {
            Busy = false;
        }
    }

    [RelayCommand]
    private void OpenRegister()
    {
        // The first open LoginWindow becomes the owner when there is one; otherwise the dialog
        // opens unowned. ShowDialog blocks until the window closes.
        var owner = Application.Current.Windows.OfType<Windows.LoginWindow>().FirstOrDefault();
        var w = new Windows.RegistrationWindow(_api, async () => await AfterAuthAsync());
        if (owner != null) w.Owner = owner;
        w.ShowDialog();
    }

    [RelayCommand]
    private void OpenRecovery()
    {
        var owner = Application.Current.Windows.OfType<Windows.LoginWindow>().FirstOrDefault();
        // Recovery is prefilled with the raw identifier text, without the validation LoginAsync
        // applies.
        var w = new Windows.PasswordRecoveryWindow(_api, Identifier);
        if (owner != null) w.Owner = owner;
        var ok = w.ShowDialog();
        // ShowDialog returns bool?, and only an explicit true clears the password and the recovery
        // hint.
        if (ok == true)
        {
            Password = "";
            Status = "Пароль обновлён — войдите";
            ShowForgotPassword = false;
        }
    }

    [RelayCommand]
    private void TogglePasswordVisible()
    {
        PasswordVisible = !PasswordVisible;
    }

    public async Task AfterAuthAsync()
    {
        // Device registration errors are swallowed so they never block entry; an exception from
        // _sse.Start or ShowContactList still reaches the caller.
        try { await _api.RegisterDeviceAsync(); } catch { /* опционально */ }
        _sse.Start();
        Status = "";
        _windows.ShowContactList();
    }

    /// <summary>
    /// Removes every non-digit character; input with no digits gives an empty string.
    /// </summary>
    private static string DigitsOnly(string s) => System.Text.RegularExpressions.Regex.Replace(s, @"\D", "");

    /// <summary>Ответ сервера при неверной паре идентификатор/пароль (подстрока).</summary>
    private static bool LooksLikeWrongCreds(string msg) =>
        msg.Contains("парол", StringComparison.OrdinalIgnoreCase)
        || msg.Contains("учётн", StringComparison.OrdinalIgnoreCase)
        || msg.Contains("неверн", StringComparison.OrdinalIgnoreCase)
        || msg.Contains("wrong", StringComparison.OrdinalIgnoreCase);
}
