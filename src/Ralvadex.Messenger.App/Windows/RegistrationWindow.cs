/*
 * Drives a four-step phone registration wizard built entirely in code: phone entry with two
 * consent boxes, a flash-call code check, a profile name with an optional avatar, and then a
 * password. Every user action updates private fields and then calls Render, which discards and
 * rebuilds the whole control tree from those fields, so the fields hold the state between steps.
 * Each server call follows one busy/error pattern: set _busy, clear _error, redraw, await the
 * BffClient call, and redraw again in finally. A separate static helper keeps a surname in a small
 * JSON file whose path comes from AppIdentity.Combine.
 */
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using Ralvadex.Messenger.Api;
using Ralvadex.Messenger.Api.Contracts;
using Ralvadex.Messenger.Core;
using Ralvadex.Messenger.App.Services;
using Ralvadex.Messenger.App.Themes;
using Ralvadex.Messenger.App.ViewModels;

namespace Ralvadex.Messenger.App.Windows;

/// <summary>
/// Holds a surname in memory and saves it as a one-property JSON object, {"surname": ...}, in
/// profile-local.json.
/// </summary>
public static class ProfileLocalDrafts
{
    public static string Surname { get; set; } = "";

    private static string PathFile => AppIdentity.Combine("profile-local.json");

    /// <summary>
    /// Runs once before the class is first used. A missing file, an unreadable file, bad JSON or a
    /// non-string surname value all leave Surname as the empty string, because every exception is
    /// caught.
    /// </summary>
    static ProfileLocalDrafts()
    {
        try
        {
            if (!File.Exists(PathFile))
                return;

            using var doc = System.Text.Json.JsonDocument.Parse(File.ReadAllText(PathFile));
            if (doc.RootElement.TryGetProperty("surname", out var s))
                Surname = s.GetString() ?? "";
        }
        catch
        {
        }
    }

    public static void Save()
    {
        try
        {
            // The directory is created first so that a first save works. Any IO or serialization
            // failure is swallowed, so callers get no signal that the write did not happen.
            Directory.CreateDirectory(Path.GetDirectoryName(PathFile)!);
            File.WriteAllText(PathFile, System.Text.Json.JsonSerializer.Serialize(new { surname = Surname }));
        }
        catch
        {
        }
    }
}

/// <summary>Регистрация по номеру (шаги 1–4).</summary>
public sealed class RegistrationWindow : Window
{
    /// <summary>
    /// Wizard stages in the order the user moves through them; only Code offers a way back, to
    /// Phone.
    /// </summary>
    private enum Step
    {
        Phone,
        Code,
        Profile,
        Password
    }

    private readonly BffClient _api;
    private readonly Func<Task> _onCompleted;
    private Step _step = Step.Phone;
    /// <summary>
    /// Single container that Render clears and refills; the constructor places it inside the scroll
    /// viewer once.
    /// </summary>
    private readonly StackPanel _root = new() { Margin = new Thickness(16) };

    /// <summary>
    /// Starts as the country prefix so the phone box is pre-filled. After a successful code request
    /// it is replaced by the E.164 form that the later steps send and display.
    /// </summary>
    private string _phone = "+7";
    private string _code = "";
    private string _firstName = "";
    private string _lastName = "";
    private string _password = "";
    private string _passwordConfirm = "";
    private string? _avatarPath;
    private bool _agreePd;
    private bool _agreeOffer;
    /// <summary>
    /// True while a server call is in flight; it disables the step's main button and changes its
    /// label.
    /// </summary>
    private bool _busy;
    private string _error = "";
    private string _hint = "";
    /// <summary>
    /// Time of the last successful code request, in Unix milliseconds (UTC).
    /// </summary>
    private long? _flashcallAtMs;
    /// <summary>
    /// UIN returned by code verification, shown under the Profile and Password steps when
    /// non-empty.
    /// </summary>
    private string _loginUin = "";

    public RegistrationWindow(BffClient api, Func<Task> onCompleted)
    {
        _api = api;
        _onCompleted = onCompleted;
        Title = "Регистрация";
        Width = 420;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.NoResize;
        Background = AuthTheme.GlassFillBrush;

        var frame = new Border
        {
            Background = AuthTheme.GlassFillBrush,
            BorderBrush = AuthTheme.GlassStrokeBrush,
            BorderThickness = new Thickness(1),
            CornerRadius = AuthTheme.GlassRadius,
            Padding = new Thickness(4)
        };
        // With SizeToContent.Height the window grows with its content until it reaches 85% of the
        // work-area height, after which the viewer scrolls. For example, a 1000-unit work area
        // caps the visible content at 850.
        var scroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            MaxHeight = SystemParameters.WorkArea.Height * 0.85,
            Content = _root
        };
        frame.Child = scroll;
        Content = frame;

        // Builds the first step immediately so the window is not empty when it is shown.
        Render();
    }

    /// <summary>
    /// Rebuilds the whole view from fields: the title, the current step's controls, and then the
    /// hint, error and UIN lines in that order. Controls are not reused, so each call creates fresh
    /// inputs seeded from the stored values.
    /// </summary>
    private void Render()
    {
        _root.Children.Clear();
        _root.Children.Add(TitleBlock(_step switch
        {
            Step.Code => "Код подтверждения",
            Step.Profile => "Настройка профиля",
            Step.Password => "Придумайте пароль для своей учётной записи",
            _ => "Регистрация по номеру телефона"
        }));

        switch (_step)
        {
            case Step.Phone:
                _root.Children.Add(Muted("Подтверждение номера выполняется входящим звонком. Код — последние 4 цифры номера звонящего."));
                // Typing only updates _phone and does not call Render, which would recreate the
                // text box and lose focus on every keystroke.
                _root.Children.Add(GlassInput("Телефон +7…", _phone, v => _phone = v));
                // The checkbox setters do call Render, because the enabled state of the Get code
                // button depends on both consent flags.
                _root.Children.Add(CheckRow(
                    "Я ознакомился и согласен с Политикой обработки персональных данных",
                    _agreePd, v => { _agreePd = v; Render(); }));
                _root.Children.Add(CheckRow(
                    "Я ознакомился и принимаю Пользовательское соглашение",
                    _agreeOffer, v => { _agreeOffer = v; Render(); }));
                // Enabled only when idle and when both consents are ticked.
                _root.Children.Add(GreenButton(_busy ? "Отправка..." : "Получить код", !_busy && _agreePd && _agreeOffer, async () =>
                {
                    // A null result means the input was not accepted as a Russian number. The user
                    // stays on this step with an error, and no request is sent.
                    var formatted = AuthPhone.NormalizeRuPhone(_phone);
                    if (formatted is null)
                    {
                        _error = "Введите номер в формате +7XXXXXXXXXX";
                        Render();
                        return;
                    }

                    _busy = true;
                    _error = "";
                    _hint = "";
                    // Redraws before awaiting so the disabled button and the 'Отправка...' label
                    // are visible during the call.
                    Render();
                    try
                    {
                        await _api.RequestCodeAsync(AuthPhone.ToE164(formatted));
                        // The step only advances after RequestCodeAsync returns. On an exception
                        // _step stays Phone and the message is shown.
                        _phone = AuthPhone.ToE164(formatted);
                        _flashcallAtMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                        _step = Step.Code;
                        _hint = "Ожидайте входящий звонок";
                    }
                    catch (Exception ex)
                    {
                        _error = ex.Message;
                    }
                    finally
                    {
                        _busy = false;
                        Render();
                    }
                }));
                break;

            case Step.Code:
                _root.Children.Add(Muted($"Код отправлен на {_phone}. Введите последние 4 цифры номера звонящего."));
                _root.Children.Add(GlassInput("Код", _code, v => _code = v));
                _root.Children.Add(GreenButton(_busy ? "Проверка..." : "Подтвердить", !_busy, async () =>
                {
                    // Only blank input is rejected locally; length and digits are left to the
                    // server, which receives the trimmed code.
                    if (string.IsNullOrWhiteSpace(_code))
                    {
                        _error = "Введите код";
                        Render();
                        return;
                    }

                    _busy = true;
                    _error = "";
                    Render();
                    try
                    {
                        // Both consent flags are sent as true because the Phone step cannot
                        // request a code until both boxes are ticked.
                        var v = await _api.VerifyCodeAsync(new VerifyCodeBody
                        {
                            Phone = _phone,
                            Code = _code.Trim(),
                            Platform = "windows",
                            DeviceName = Environment.MachineName,
                            ConsentPersonalData = true,
                            ConsentOffer = true
                        });

                        // Either the registration-required flag or a non-blank session token
                        // counts as success. Otherwise the server's Error text, or a generic
                        // message, is shown and the step stays Code.
                        if (v.RegistrationRequired == true || !string.IsNullOrWhiteSpace(v.SessionToken))
                        {
                            // Prefers LoginUin, then the user's Uin, and otherwise uses an empty
                            // string, which hides the UIN line.
                            _loginUin = v.LoginUin?.ToString() ?? v.User?.Uin?.ToString() ?? "";
                            _step = Step.Profile;
                            _hint = "";
                        }
                        else
                        {
                            _error = v.Error ?? "Не удалось подтвердить код";
                        }
                    }
                    catch (Exception ex)
                    {
                        _error = ex.Message;
                    }
                    finally
                    {
                        _busy = false;
                        Render();
                    }
                }));
                // Returns to Phone without clearing _code or the consents; _phone keeps its E.164
                // form.
                _root.Children.Add(SecondaryButton("Назад", () =>
                {
                    _step = Step.Phone;
                    Render();
                }));
                break;

            case Step.Profile:
                _root.Children.Add(GlassInput("Имя", _firstName, v => _firstName = v));
                _root.Children.Add(GlassInput("Фамилия", _lastName, v => _lastName = v));
                // The label shows whether a file has been chosen. Cancelling the dialog keeps any
                // earlier choice.
                _root.Children.Add(SecondaryButton(_avatarPath == null ? "Выбрать аватар (опционально)" : "Аватар выбран", () =>
                {
                    var dlg = new Microsoft.Win32.OpenFileDialog { Filter = "Изображения|*.png;*.jpg;*.jpeg;*.webp" };
                    if (dlg.ShowDialog() == true)
                        _avatarPath = dlg.FileName;
                    Render();
                }));
                _root.Children.Add(GreenButton("Далее", !_busy, async () =>
                {
                    // At least one of the two names is required; whitespace-only input counts as
                    // empty.
                    if (string.IsNullOrWhiteSpace(_firstName) && string.IsNullOrWhiteSpace(_lastName))
                    {
                        _error = "Укажите имя или фамилию";
                        Render();
                        return;
                    }

                    _busy = true;
                    _error = "";
                    Render();
                    try
                    {
                        // Joins the trimmed, non-empty parts with one space. For example, first
                        // 'Anna ' with an empty last name gives 'Anna', while 'Anna' and 'Ivanova'
                        // gives 'Anna Ivanova'.
                        var display = string.Join(' ', new[] { _firstName.Trim(), _lastName.Trim() }
                            .Where(s => s.Length > 0));
                        await _api.UpdateProfileAsync(new Dictionary<string, object?>
                        {
                            ["display_name"] = display
                        });
                        // Avatar upload errors are swallowed, so the wizard moves on to Password
                        // even when the upload fails. A failed profile update, by contrast, keeps
                        // the user on Profile.
                        if (_avatarPath is not null)
                        {
                            try
                            {
                                await _api.UploadProfileAvatarAsync(_avatarPath);
                            }
                            catch
                            {
                            }
                        }

                        _step = Step.Password;
                    }
                    catch (Exception ex)
                    {
                        _error = ex.Message;
                    }
                    finally
                    {
                        _busy = false;
                        Render();
                    }
                }));
                break;

            case Step.Password:
                // Both fields pass password: true so GlassInput builds a PasswordBox instead of a
                // TextBox.
                _root.Children.Add(GlassInput("Пароль", _password, v => _password = v, password: true));
                _root.Children.Add(GlassInput("Повтор пароля", _passwordConfirm, v => _passwordConfirm = v, password: true));
                _root.Children.Add(GreenButton(_busy ? "Сохранение..." : "Готово", !_busy, async () =>
                {
                    // Length is checked before equality, so a short mismatched pair reports only
                    // 'too short'. The minimum is 6 characters: 'abcde' fails and 'abcdef' passes.
                    if (_password.Length < 6)
                    {
                        _error = "Пароль слишком короткий";
                        Render();
                        return;
                    }

                    if (_password != _passwordConfirm)
                    {
                        _error = "Пароли не совпадают";
                        Render();
                        return;
                    }

                    _busy = true;
                    _error = "";
                    Render();
                    try
                    {
                        // On success the window sets its dialog result to true and closes before
                        // the completion callback is awaited.
                        await _api.SetPasswordBySessionAsync(_password);
                        DialogResult = true;
                        Close();
                        await _onCompleted();
                    }
                    catch (Exception ex)
                    {
                        _error = ex.Message;
                    }
                    finally
                    {
                        _busy = false;
                        Render();
                    }
                }));
                break;
        }

        // Status lines follow the step's controls, with the hint first and then the error.
        if (!string.IsNullOrWhiteSpace(_hint))
            _root.Children.Add(Muted(_hint));
        if (!string.IsNullOrWhiteSpace(_error))
            _root.Children.Add(ErrorText(_error));
        // The pattern `is Step.Profile or Step.Password` binds tighter than &&, so the UIN shows
        // only on those two steps.
        if (!string.IsNullOrWhiteSpace(_loginUin) && _step is Step.Profile or Step.Password)
            _root.Children.Add(Muted($"Ваш UIN: {_loginUin}"));
    }

    private static TextBlock TitleBlock(string t) => new()
    {
        Text = t,
        FontSize = 16,
        FontWeight = FontWeights.Medium,
        Foreground = AuthTheme.OnSurfaceBrush,
        Margin = new Thickness(0, 0, 0, 10),
        TextWrapping = TextWrapping.Wrap
    };

    private static TextBlock Muted(string t) => new()
    {
        Text = t,
        FontSize = 12,
        Foreground = AuthTheme.MutedBrush,
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 0, 0, 10)
    };

    private static TextBlock ErrorText(string t) => new()
    {
        Text = t,
        FontSize = 13,
        Foreground = AuthTheme.ErrorBrush,
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 8, 0, 0)
    };

    /// <summary>
    /// Returns a bordered input that writes every change back through set. The value argument seeds
    /// the control, because Render recreates inputs each time.
    /// </summary>
    private static UIElement GlassInput(string placeholder, string value, Action<string> set, bool password = false)
    {
        var frame = new Border
        {
            Background = AuthTheme.GlassStrongBrush,
            BorderBrush = AuthTheme.GlassStrokeBrush,
            BorderThickness = new Thickness(1),
            CornerRadius = AuthTheme.GlassRadius,
            Padding = new Thickness(14, 12, 14, 12),
            Margin = new Thickness(0, 0, 0, 10),
            Effect = Shadow()
        };

        // This PasswordBox has no placeholder overlay, so the placeholder text becomes the frame's
        // tooltip.
        if (password)
        {
            var box = new PasswordBox { FontSize = 15 };
            if (!string.IsNullOrEmpty(value))
                box.Password = value;
            box.PasswordChanged += (_, _) => set(box.Password);
            frame.Child = box;
            frame.ToolTip = placeholder;
        }
        else
        {
            var grid = new Grid();
            // The placeholder sits beneath the transparent text box in the same grid cell;
            // IsHitTestVisible false lets clicks reach the box.
            var ph = new TextBlock
            {
                Text = placeholder,
                Foreground = Brushes.Gray,
                VerticalAlignment = VerticalAlignment.Center,
                IsHitTestVisible = false,
                Visibility = string.IsNullOrEmpty(value) ? Visibility.Visible : Visibility.Collapsed
            };
            var box = new TextBox
            {
                Text = value,
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                FontSize = 15
            };
            box.TextChanged += (_, _) =>
            {
                set(box.Text);
                // The placeholder hides as soon as the text is non-empty and returns when the text
                // is cleared.
                ph.Visibility = string.IsNullOrEmpty(box.Text) ? Visibility.Visible : Visibility.Collapsed;
            };
            grid.Children.Add(ph);
            grid.Children.Add(box);
            frame.Child = grid;
        }

        return frame;
    }

    private static UIElement CheckRow(string text, bool value, Action<bool> set)
    {
        // A fixed text width lets long consent labels wrap inside the 420-wide window.
        var cb = new CheckBox
        {
            Content = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Width = 320 },
            IsChecked = value,
            Margin = new Thickness(0, 0, 0, 8)
        };
        // Checked and Unchecked map to true and false, so set always receives the box's new state.
        cb.Checked += (_, _) => set(true);
        cb.Unchecked += (_, _) => set(false);
        return cb;
    }

    private static Button GreenButton(string text, bool enabled, Func<Task> onClick)
    {
        var btn = new Button
        {
            Content = text,
            IsEnabled = enabled,
            Background = AuthTheme.ButtonGreenBrush,
            Foreground = AuthTheme.ButtonGreenTextBrush,
            FontWeight = FontWeights.Medium,
            FontSize = 15,
            Padding = new Thickness(14, 14, 14, 14),
            BorderBrush = AuthTheme.GlassStrokeBrush,
            BorderThickness = new Thickness(1),
            Margin = new Thickness(0, 4, 0, 0),
            Cursor = System.Windows.Input.Cursors.Hand,
            Template = RoundedButtonTemplate()
        };
        // The handler awaits onClick. Each step callback wraps its server calls in try/catch and
        // reports failures through _error.
        btn.Click += async (_, _) => await onClick();
        return btn;
    }

    private static Button SecondaryButton(string text, Action onClick)
    {
        var btn = new Button
        {
            Content = text,
            Background = AuthTheme.GlassStrongBrush,
            Foreground = AuthTheme.OnSurfaceBrush,
            Padding = new Thickness(12),
            BorderBrush = AuthTheme.GlassStrokeBrush,
            BorderThickness = new Thickness(1),
            Margin = new Thickness(0, 8, 0, 0),
            Cursor = System.Windows.Input.Cursors.Hand,
            Template = RoundedButtonTemplate()
        };
        btn.Click += (_, _) => onClick();
        return btn;
    }

    /// <summary>
    /// Replaces the default button chrome so the shared corner radius and a shadow can be applied.
    /// Background, border and padding are template-bound to the button's own properties, and the
    /// content is centered.
    /// </summary>
    private static ControlTemplate RoundedButtonTemplate()
    {
        var t = new ControlTemplate(typeof(Button));
        var border = new FrameworkElementFactory(typeof(Border));
        border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Button.BackgroundProperty));
        border.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Button.BorderBrushProperty));
        border.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Button.BorderThicknessProperty));
        border.SetValue(Border.CornerRadiusProperty, AuthTheme.GlassRadius);
        border.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Button.PaddingProperty));
        border.SetValue(UIElement.EffectProperty, Shadow());
        var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
        presenter.SetValue(HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Center);
        presenter.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        border.AppendChild(presenter);
        t.VisualTree = border;
        return t;
    }

    /// <summary>
    /// Returns a new effect instance on each call, giving one per element that uses it.
    /// </summary>
    private static DropShadowEffect Shadow() => new()
    {
        BlurRadius = 16,
        ShadowDepth = 2,
        Opacity = 0.22,
        Color = Colors.Black
    };
}
