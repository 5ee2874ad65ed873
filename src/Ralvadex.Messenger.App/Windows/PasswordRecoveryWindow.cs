/*
 * Runs a three-step password recovery dialog: it asks for a UIN or phone, then a code, then a new
 * password, and it redraws its whole content from private fields after every state change. The
 * first step asks the server to send a code, and the last step sends the phone, code and password
 * to reset the account. The code step only moves the dialog forward, so a wrong code is reported
 * by the reset call. The window closes with DialogResult true only when the reset succeeds.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using Ralvadex.Messenger.Api;
using Ralvadex.Messenger.Api.Contracts;
using Ralvadex.Messenger.App.Services;
using Ralvadex.Messenger.App.Themes;
using Ralvadex.Messenger.App.ViewModels;

namespace Ralvadex.Messenger.App.Windows;

/// <summary>Восстановление пароля: identifier → код → новый пароль.</summary>
public sealed class PasswordRecoveryWindow : Window
{
    /// <summary>
    /// Client for both recovery calls; it is used only inside the button handlers.
    /// </summary>
    private readonly BffClient _api;
    /// <summary>
    /// Holds every visible control, and each Render call clears it and fills it again.
    /// </summary>
    private readonly StackPanel _root = new() { Margin = new Thickness(16) };

    private enum Step { Identifier, Code, Password }

    /// <summary>
    /// Starts at Identifier (the enum's default) and only moves forward; no control leads back to
    /// an earlier step.
    /// </summary>
    private Step _step;
    private string _identifier;
    /// <summary>
    /// Stays empty until the code request succeeds, then holds the phone that the reset call sends.
    /// </summary>
    private string _phone = "";
    private string _code = "";
    private string _password = "";
    private string _passwordConfirm = "";
    /// <summary>
    /// Set while a server call is awaited; Render uses it to disable the button and change its
    /// label.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Shown under the current step when not blank; each successful validation or new request
    /// clears it.
    /// </summary>
    private string _error = "";

    /// <summary>
    /// A null initialIdentifier becomes an empty string, so the Trim and normalization calls never
    /// get null.
    /// </summary>
    public PasswordRecoveryWindow(BffClient api, string initialIdentifier)
    {
        _api = api;
        _identifier = initialIdentifier ?? "";
        Title = "Восстановление пароля";
        Width = 400;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.NoResize;
        Background = AuthTheme.GlassFillBrush;
        Content = new Border
        {
            Background = AuthTheme.GlassFillBrush,
            BorderBrush = AuthTheme.GlassStrokeBrush,
            BorderThickness = new Thickness(1),
            CornerRadius = AuthTheme.GlassRadius,
            Child = _root,
        };
        // The first render has to run here, or the window would show only an empty border.
        Render();
    }

    /// <summary>
    /// Builds all controls again, so any typed text survives only because the field callbacks copy
    /// it into private fields before the next render.
    /// </summary>
    private void Render()
    {
        _root.Children.Clear();
        _root.Children.Add(new TextBlock
        {
            Text = _step switch
            {
                Step.Code => "Введите код из звонка / SMS",
                Step.Password => "Новый пароль",
                _ => "Восстановление пароля",
            },
            FontSize = 16,
            FontWeight = FontWeights.Medium,
            Margin = new Thickness(0, 0, 0, 10),
            TextWrapping = TextWrapping.Wrap,
        });

        switch (_step)
        {
            case Step.Identifier:
                _root.Children.Add(Muted("UIN или номер телефона"));
                // The callback saves every keystroke into _identifier, so a re-render shows the
                // same text.
                _root.Children.Add(Field(_identifier, v => _identifier = v));
                _root.Children.Add(Green(_busy ? "Отправка..." : "Получить код", !_busy, async () =>
                {
                    if (string.IsNullOrWhiteSpace(_identifier))
                    {
                        _error = "Укажите UIN или телефон";
                        Render();
                        return;
                    }
                    _busy = true;
                    _error = "";
                    Render();
                    try
                    {
                        await _api.RecoverRequestCodeAsync(_identifier.Trim());
                        // Runs only after the request call returns: a value that normalizes as a
                        // Russian phone is stored in E.164 form, anything else is stored trimmed.
                        _phone = AuthPhone.NormalizeRuPhone(_identifier) is { } n ? AuthPhone.ToE164(n) : _identifier.Trim();
                        _step = Step.Code;
                    }
                    catch (Exception ex)
                    {
                        _error = ex.Message;
                    }
                    finally
                    {
                        // In finally, so the button is enabled again and either the error or the
                        // code step is shown, whether the call succeeded or threw.
                        _busy = false;
                        Render();
                    }
                }));
                break;

            case Step.Code:
                _root.Children.Add(Field(_code, v => _code = v));
                // Makes no server call; the code is only checked for blank input here and is sent
                // with the reset request.
                _root.Children.Add(Green("Далее", true, () =>
                {
                    if (string.IsNullOrWhiteSpace(_code))
                    {
                        _error = "Введите код";
                        Render();
                        return Task.CompletedTask;
                    }
                    _error = "";
                    _step = Step.Password;
                    Render();
                    return Task.CompletedTask;
                }));
                break;

            case Step.Password:
                _root.Children.Add(Pwd(_password, v => _password = v));
                _root.Children.Add(Pwd(_passwordConfirm, v => _passwordConfirm = v));
                _root.Children.Add(Green(_busy ? "Сохранение..." : "Сменить пароль", !_busy, async () =>
                {
                    // The mismatch check runs before the length check, so "abc" and "abd" report a
                    // mismatch, while "abc" twice reports a password that is too short.
                    if (_password != _passwordConfirm)
                    {
                        _error = "Пароли не совпадают";
                        Render();
                        return;
                    }
                    if (_password.Length < 6)
                    {
                        _error = "Пароль слишком короткий";
                        Render();
                        return;
                    }
                    _busy = true;
                    _error = "";
                    Render();
                    try
                    {
                        // Sends the password and its confirmation separately and trims only the
                        // code; the password is sent exactly as typed.
                        await _api.RecoverResetAsync(new RecoverResetBody
                        {
                            Phone = ResolveRecoveryPhone(),
                            Code = _code.Trim(),
                            Password = _password,
                            PasswordConfirmation = _passwordConfirm,
                        });
                        // Setting DialogResult and calling Close are reached only when the reset
                        // call did not throw.
                        DialogResult = true;
                        Close();
                    }
                    catch (Exception ex)
                    {
                        _error = ex.Message;
                    }
                    finally
                    {
                        _busy = false;
                        // After a successful Close the window is no longer visible, so controls
                        // are rebuilt only when the call failed.
                        if (IsVisible) Render();
                    }
                }));
                break;
        }

        // Added last, so the message always appears below the current step's button.
        if (!string.IsNullOrWhiteSpace(_error))
            _root.Children.Add(new TextBlock
            {
                Text = _error,
                Foreground = AuthTheme.ErrorBrush,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 8, 0, 0),
            });
    }

    /// <summary>
    /// Prefers the stored _phone and then the original identifier, returning the first one that
    /// normalizes, in E.164 form; if neither normalizes, it returns the stored _phone.
    /// </summary>
    private string ResolveRecoveryPhone()
    {
        var fromPhone = AuthPhone.NormalizeRuPhone(_phone);
        if (fromPhone != null) return AuthPhone.ToE164(fromPhone);
        var fromId = AuthPhone.NormalizeRuPhone(_identifier);
        if (fromId != null) return AuthPhone.ToE164(fromId);
        return _phone.StartsWith('+') ? _phone : _phone;
    }

    private static TextBlock Muted(string t) =>
        new() { Text = t, Foreground = AuthTheme.MutedBrush, FontSize = 12, Margin = new Thickness(0, 0, 0, 8) };

    /// <summary>
    /// Returns the text box inside a styled border; the caller gets the wrapper, not the TextBox.
    /// </summary>
    private static Border Field(string value, Action<string> set)
    {
        var box = new TextBox
        {
            Text = value,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            FontSize = 15,
        };
        // The box is captured so the callback always reads the current text.
        box.TextChanged += (_, _) => set(box.Text);
        return GlassWrap(box);
    }

    private static Border Pwd(string value, Action<string> set)
    {
        // PasswordBox.Password cannot be data-bound, so the PasswordChanged event copies the value
        // out by hand.
        var box = new PasswordBox { Password = value, FontSize = 15 };
        box.PasswordChanged += (_, _) => set(box.Password);
        return GlassWrap(box);
    }

    private static Border GlassWrap(UIElement child) => new()
    {
        Child = child,
        Background = AuthTheme.GlassStrongBrush,
        BorderBrush = AuthTheme.GlassStrokeBrush,
        BorderThickness = new Thickness(1),
        CornerRadius = AuthTheme.GlassRadius,
        Padding = new Thickness(14, 12, 14, 12),
        Margin = new Thickness(0, 0, 0, 10),
        Effect = new DropShadowEffect
        {
            BlurRadius = 16,
            ShadowDepth = 2,
            Opacity = 0.22,
            Color = Colors.Black,
        },
    };

    /// <summary>
    /// Builds a green button whose click handler awaits the given delegate; the step handlers catch
    /// their own server errors.
    /// </summary>
    private static Button Green(string text, bool enabled, Func<Task> click)
    {
        var b = new Button
        {
            Content = text,
            IsEnabled = enabled,
            Background = AuthTheme.ButtonGreenBrush,
            Foreground = AuthTheme.ButtonGreenTextBrush,
            FontWeight = FontWeights.Medium,
            Padding = new Thickness(14),
            Margin = new Thickness(0, 4, 0, 0),
            BorderBrush = AuthTheme.GlassStrokeBrush,
            BorderThickness = new Thickness(1),
        };
        // This template replaces the default button look with one Border, whose brushes, border
        // thickness and padding come from the button, plus a centered ContentPresenter.
        var template = new ControlTemplate(typeof(Button));
        var border = new FrameworkElementFactory(typeof(Border));
        border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Button.BackgroundProperty));
        border.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Button.BorderBrushProperty));
        border.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Button.BorderThicknessProperty));
        // The corner radius is set directly rather than through a template binding, because Button
        // has no CornerRadius property.
        border.SetValue(Border.CornerRadiusProperty, AuthTheme.GlassRadius);
        border.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Button.PaddingProperty));
        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        content.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
        content.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        border.AppendChild(content);
        template.VisualTree = border;
        b.Template = template;
        b.Click += async (_, _) => await click();
        return b;
    }
}
