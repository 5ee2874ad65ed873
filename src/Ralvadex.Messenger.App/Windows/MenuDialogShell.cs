/*
 * Builds the chrome for borderless, light-themed dialog windows and supplies small factory helpers
 * for the controls placed inside them. Attach strips the window frame and stacks a draggable title
 * row above a rounded card that holds a scrolling body and a button footer. It scales the whole
 * tree and returns a Host. Callers then fill the body through Host.AddBody, which keeps the status
 * line as the last child, and assign OnSave or OnSaveAsync, which the save button reads only when
 * clicked. The static brushes are frozen and shared by every dialog built here.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using Ralvadex.Messenger.Api;
using Ralvadex.Messenger.App.Controls;
using Microsoft.Extensions.DependencyInjection;

namespace Ralvadex.Messenger.App.Windows;

/// <summary>
/// Корпус соц-диалогов: прозрачный light-glass, лёгкие hairline-границы,
/// title-bar (иконка · текст · скруглённая кнопка «×»), низ — «Закрыть | Применить». Тема всегда светлая.
/// </summary>
public static class MenuDialogShell
{
    // Общий масштаб макета диалогов; внутренний холст остаётся 440–640 dip.
    public const double UiScale = 1.0666666666666667;

    /// <summary>Размер в пикселях, умноженный на <see cref="UiScale"/> и округлённый до 0.1.</summary>
    public static double Sz(double px) => Math.Round(px * UiScale, 1);
    // Кисти
    public static readonly Brush Panel = Freeze(new SolidColorBrush(Color.FromArgb(0xE3, 0xE6, 0xF3, 0xEE)));
    public static readonly Brush Strong = Freeze(new SolidColorBrush(Color.FromRgb(0xEF, 0xF8, 0xF4)));
    public static readonly Brush Stroke = Freeze(new SolidColorBrush(Color.FromArgb(0xAA, 0xC9, 0xCC, 0xD4)));
    public static readonly Brush TextPrimary = Freeze(new SolidColorBrush(Color.FromRgb(0x1A, 0x1A, 0x1A)));
    public static readonly Brush TextMuted = Freeze(new SolidColorBrush(Color.FromRgb(0x6B, 0x6B, 0x6B)));
    public static readonly Brush Accent = Freeze(new SolidColorBrush(Color.FromRgb(0x21, 0x96, 0xF3)));

    /// <summary>Оборачивает <paramref name="content"/> в корпус; возвращает хост: в нем body (содержимое),
    /// status (строка подтверждения) и кнопка «Закрыть»/«Применить».</summary>
    public static Host Attach(Window w, string title, string iconFileName, bool showSave,
        string cancelLabel = "Закрыть", string saveLabel = "Применить", double width = 440)
    {
        MenuDialogSizing.Apply(w, width);

        // WPF only accepts AllowsTransparency = true on a window whose WindowStyle is None and
        // before it is shown, so the style is set first. The transparent background lets the
        // rounded borders and drop shadow show without a rectangular frame.
        w.WindowStyle = WindowStyle.None;
        w.AllowsTransparency = true;
        w.Background = Brushes.Transparent;
        w.Title = title;

        var body = new StackPanel();
        var status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0), Foreground = TextMuted, FontSize = 12 };

        // For example, with a 1000-dip work area the body starts scrolling beyond 1000 * 0.92 -
        // 140 = 780. On a very small screen the limit never drops under 180.
        var scroll = new ScrollViewer
        {
            Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Padding = new Thickness(12),
            MaxHeight = Math.Max(180, SystemParameters.WorkArea.Height * 0.92 - 140),
        };

        // Подвал
        var footer = new Grid { Margin = new Thickness(12, 0, 12, 12) };
        // The star-sized first column takes all spare width, pushing the Auto-sized cancel and
        // save buttons to the right edge.
        footer.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // The named argument isPrimary selects the object-content overload directly, with the
        // default minimum width 108 and height 40.
        var dismiss = GlassButton(cancelLabel, isPrimary: false);
        dismiss.Click += (_, _) => w.Close();
        Grid.SetColumn(dismiss, 1);
        footer.Children.Add(dismiss);

        Button? save = null;
        // Declared before the button so the click lambda can capture it. It is assigned only after
        // the whole tree is built, and the handler reads it at click time, after the caller has
        // set OnSave or OnSaveAsync.
        Host? hostRef = null;
        if (showSave)
        {
            save = GlassButton(saveLabel, isPrimary: true);
            save.Margin = new Thickness(8, 0, 0, 0);
            save.Click += async (_, _) =>
            {
                // OnSaveAsync wins when both handlers are set. An exception from it is caught and
                // shown in red in the status line instead of leaving the async lambda. With
                // neither handler set, the click does nothing.
                if (hostRef?.OnSaveAsync is not null)
                {
                    try { await hostRef.OnSaveAsync(); }
                    catch (Exception ex) { hostRef.SetStatus(ex.Message, isError: true); }
                }
                else hostRef?.OnSave?.Invoke();
            };
            Grid.SetColumn(save, 2);
            footer.Children.Add(save);
        }

        // Собираем корпус
        var dock = new DockPanel();
        // The footer is added before the scroll viewer because DockPanel lets its last child fill
        // what remains. Docked at the bottom first, the footer keeps its space and only the
        // scrolled body shrinks.
        DockPanel.SetDock(footer, Dock.Bottom);
        dock.Children.Add(footer);
        dock.Children.Add(scroll);

        // Высота тела ограничена ~92% рабочей области: ScrollViewer.MaxHeight режет лишь
        // содержимое, чтобы подвал с кнопками оставался виден всегда.
        var innerCard = new Border
        {
            Background = Strong,
            BorderBrush = Stroke,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Child = dock,
            Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                BlurRadius = 18, ShadowDepth = 4, Opacity = 0.22, Color = Colors.Black,
            },
        };

        // The title row and the card share one root, so ApplyUiScale enlarges both, together with
        // the 14 margin around them, by the same factor.
        var titleRow = BuildTitleRow(w, title, iconFileName);
        var uiScaleRoot = new StackPanel { Margin = new Thickness(14) };
        uiScaleRoot.Children.Add(titleRow);
        uiScaleRoot.Children.Add(new Border { Height = 8 });
        uiScaleRoot.Children.Add(innerCard);
        ApplyUiScale(uiScaleRoot);
        w.Content = uiScaleRoot;

        // Строка подтверждения — внизу тела, под остальными строками.
        hostRef = new Host { Window = w, Body = body, Status = status, SaveButton = save };
        // Status is appended once the Host exists, so it starts as the only child of body and
        // every later AddBody call inserts above it.
        body.Children.Add(status);
        return hostRef;
    }

    /// <summary>Растягивает диалог на <see cref="UiScale"/> через <see cref="FrameworkElement.LayoutTransform"/>.</summary>
    public static void ApplyUiScale(FrameworkElement root)
    {
        // A LayoutTransform, unlike a RenderTransform, takes part in measuring, so the window
        // sizes itself around the enlarged content instead of clipping it.
        root.LayoutTransform = new ScaleTransform(UiScale, UiScale);
    }

    /// <summary>Вставляет элементы в тело диалога (перед строкой статуса).</summary>
    public static void AddBody(Host host, params UIElement[] elements)
    {
        // Removing and re-adding the status block keeps it last. For example, body [status] plus
        // AddBody(a, b) becomes [a, b, status], with elements appended in argument order.
        var statusBlock = host.Status;
        host.Body.Children.Remove(statusBlock);
        foreach (var e in elements) host.Body.Children.Add(e);
        host.Body.Children.Add(statusBlock);
    }

    /// <summary>
    /// ToList copies the sequence once, so later changes to the source collection do not reach the
    /// drop-down.
    /// </summary>
    public static ComboBox DropDown(IEnumerable<string?> items) => new()
    {
        ItemsSource = items.ToList(), Padding = new Thickness(10, 8, 10, 8),
        BorderBrush = Stroke, BorderThickness = new Thickness(1), Background = Brushes.White,
    };

    public static TextBlock SectionTitle(string text, double top = 0) => new()
    {
        Text = text, FontWeight = FontWeights.Medium, FontSize = 13, Foreground = TextPrimary,
        Margin = new Thickness(0, top, 0, 6),
    };

    public static TextBlock Hint(string text) => new()
    {
        Text = text, FontSize = 11.5, Foreground = TextMuted, TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 0, 0, 8),
    };

    public static TextBlock FieldLabel(string text, double top = 8) => new()
    {
        Text = text, FontSize = 12, Foreground = TextMuted, Margin = new Thickness(0, top, 0, 4),
    };

    /// <summary>
    /// Multiline boxes accept Enter as a newline, wrap text and are at least 88 tall. Single-line
    /// boxes neither wrap nor have a minimum height.
    /// </summary>
    public static TextBox FieldBox(bool multiline = false) => new()
    {
        Padding = new Thickness(10, 8, 10, 8), AcceptsReturn = multiline,
        TextWrapping = multiline ? TextWrapping.Wrap : TextWrapping.NoWrap,
        MinHeight = multiline ? 88 : 0,
        BorderBrush = Stroke, BorderThickness = new Thickness(1), Background = Brushes.White,
    };

    public static CheckBox Toggle(string label) => new()
    {
        Content = label, Margin = new Thickness(0, 4, 0, 4), VerticalContentAlignment = VerticalAlignment.Center,
    };

    /// <summary>Стеклянная кнопка: primary (Strong) для главного действия, обычная (Panel) для второстепенного.</summary>
    public static Button GlassButton(string text, bool primary = false, double width = 108)
        => GlassButton(text, primary, width, 40);

    /// <summary>Кнопка необратимого действия (удаление): стеклянная, с текстом цвета ошибки.</summary>
    public static Button DangerButton(string text)
    {
        // The color is set on the button itself; the template's ContentPresenter inherits
        // Foreground, so this replaces TextPrimary for the label.
        var b = GlassButton(text);
        b.Foreground = Brushes.IndianRed;
        return b;
    }

    /// <summary>Вариант с произвольным содержимым (например галочка в круге) и высотой;
    /// <c>height = null</c> — не фиксировать высоту (авто, не менее 40).</summary>
    public static Button GlassButton(object content, bool isPrimary, double minWidth = 108, double? height = 40)
    {
        var b = new Button
        {
            Content = content,
            MinWidth = minWidth, FontWeight = FontWeights.Medium, Cursor = Cursors.Hand,
            BorderThickness = new Thickness(0), Padding = new Thickness(14, 0, 14, 0),
            Background = isPrimary ? Strong : Panel, Foreground = TextPrimary,
        };
        // A given height fixes the button at that size; null leaves the height to the content, but
        // never under 40.
        if (height is { } h) b.Height = h;
        else b.MinHeight = 40;

        // Скругление 12 и тонкая обводка — через свой шаблон.
        b.Template = CreateRoundedButtonTemplate();
        return b;
    }

    /// <summary>Относительный URL медиа (<c>/files/media/…</c>) → полный адрес относительно текущего сервера.</summary>
    public static string? AbsoluteMediaUrl(string? url)
    {
        if (string.IsNullOrWhiteSpace(url)) return null;
        var u = url.Trim();
        // Absolute http or https URLs, file: URLs and drive paths whose second character is ':'
        // come back trimmed but otherwise unchanged.
        if (u.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            || u.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
            || u.StartsWith("file:", StringComparison.OrdinalIgnoreCase)
            || (u.Length >= 2 && u[1] == ':')) return u;
        try
        {
            // The server base loses any trailing slash and the path gains a leading one, so
            // exactly one slash joins them: base "S/" plus "files/x.png" gives "S/files/x.png".
            // With no known base, or if the session store cannot be resolved, the trimmed relative
            // URL is returned.
            var baseUrl = (App.Services.GetRequiredService<SessionStore>().State.BaseUrl ?? "").TrimEnd('/');
            if (string.IsNullOrWhiteSpace(baseUrl)) return u;
            if (!u.StartsWith('/')) u = "/" + u;
            return baseUrl + u;
        }
        catch { return u; }
    }

    /// <summary>
    /// Builds a pack URI that points at a resource compiled into the application assembly under
    /// Assets/icons.
    /// </summary>
    public static string IconPack(string fileName) => $"pack://application:,,,/Assets/icons/{fileName}";

    private static Border BuildTitleRow(Window w, string title, string iconFileName)
    {
        // The close square is docked right and added first, so the title strip, as the last child,
        // fills the remaining width.
        var dock = new DockPanel { LastChildFill = true };

        var closeBg = new Border
        {
            Width = 48, Height = 48, CornerRadius = new CornerRadius(12),
            Background = Panel, BorderBrush = Stroke, BorderThickness = new Thickness(1),
            Margin = new Thickness(8, 0, 0, 0), Cursor = Cursors.Hand, ToolTip = "Закрыть",
            Child = new TextBlock
            {
                Text = "×", FontSize = 26, FontWeight = FontWeights.Medium,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                Foreground = TextPrimary, Margin = new Thickness(0, -2, 0, 0),
            },
        };
        // The dialog closes when the mouse button is released over the square, not when it is
        // pressed.
        closeBg.MouseLeftButtonUp += (_, _) => w.Close();
        DockPanel.SetDock(closeBg, Dock.Right);
        dock.Children.Add(closeBg);

        var content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(14, 0, 14, 0),
        };
        if (!string.IsNullOrWhiteSpace(iconFileName))
        {
            content.Children.Add(new SvgIcon
            {
                Source = IconPack(iconFileName), Width = 18, Height = 18,
                Margin = new Thickness(0, 0, 10, 0),
            });
        }
        content.Children.Add(new TextBlock
        {
            Text = title, FontSize = 15, FontWeight = FontWeights.Medium,
            VerticalAlignment = VerticalAlignment.Center, Foreground = TextPrimary,
        });
        var shell = new Border
        {
            Height = 48,
            CornerRadius = new CornerRadius(12),
            Background = Panel,
            BorderBrush = Stroke,
            BorderThickness = new Thickness(1),
            Child = content,
            Cursor = Cursors.SizeAll,
        };
        shell.MouseLeftButtonDown += (_, e) =>
        {
            // DragMove throws if the left button is not down when it is called. The state check
            // and the empty catch keep such a case from raising an exception out of the handler.
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                try { w.DragMove(); }
                catch { }
            }
        };
        dock.Children.Add(shell);

        return new Border { Child = dock };
    }

    /// <summary>Шаблон кнопки: скругленная подложка (CornerRadius 12, тонкая обводка Stroke) + центрирование контента;
    /// фон берется из TemplatedParent.</summary>
    private static ControlTemplate CreateRoundedButtonTemplate()
    {
        var tpl = new ControlTemplate(typeof(Button));
        var border = new FrameworkElementFactory(typeof(Border));
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(12));
        border.SetValue(Border.BorderThicknessProperty, new Thickness(1));
        border.SetValue(Border.BorderBrushProperty, Stroke);
        // Binding Background to the templated parent draws each button's own Strong or Panel
        // brush, including later changes. Corner radius, border thickness and border brush are the
        // same for every button.
        border.SetBinding(Border.BackgroundProperty, new Binding("Background") { RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent) });
        var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
        presenter.SetValue(ContentPresenter.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        presenter.SetValue(ContentPresenter.VerticalAlignmentProperty, VerticalAlignment.Center);
        // The presenter centers the content in both directions and inherits Foreground from the
        // button, which is how DangerButton's red text shows.
        border.AppendChild(presenter);
        tpl.VisualTree = border;
        return tpl;
    }

    /// <summary>
    /// Frozen brushes are read-only and can be shared across all dialogs and threads, which the
    /// static brush fields rely on.
    /// </summary>
    private static Brush Freeze(SolidColorBrush b) { b.Freeze(); return b; }

    public sealed class Host
    {
        /// <summary>
        /// Window, Body and Status are required and init-only, so a Host always refers to the parts
        /// Attach built. SaveButton stays null when showSave is false.
        /// </summary>
        public required Window Window { get; init; }
        public required StackPanel Body { get; init; }
        public required TextBlock Status { get; init; }
        public Button? SaveButton { get; init; }

        /// <summary>
        /// Both handlers are settable so callers can assign them after Attach has returned the
        /// Host.
        /// </summary>
        public Action? OnSave { get; set; }
        public Func<Task>? OnSaveAsync { get; set; }

        public void Close() => Window.Close();

        /// <summary>Откладывает подмену содержимого окна через <c>MenuDialogSizing.DeferContent</c>.</summary>
        public IDisposable DeferContent() => MenuDialogSizing.DeferContent(Window);

        public void AddBody(params UIElement[] elements) => MenuDialogShell.AddBody(this, elements);

        public void SetStatus(string text, bool isError = false)
        {
            // Null text becomes empty. An error shows in red, and a later non-error call restores
            // the muted color.
            Status.Text = text ?? "";
            Status.Foreground = isError ? Brushes.IndianRed : TextMuted;
        }
    }
}
