/*
 * Builds a status editor with a text of up to 90 characters, a smile icon chosen in a separate
 * picker dialog, and visibility radios. Text and smile reach the server together, either through
 * Save or as empty strings through "Удалить статус". Visibility is sent on its own each time a
 * radio becomes checked. When the window loads, it makes sure the smile catalog is loaded, fetches
 * the profile and fills the controls. The local smileUrl keeps the raw value that is sent on save,
 * while the image shows the URL resolved through the catalog and made absolute.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Ralvadex.Messenger.Api;
using Ralvadex.Messenger.App.Controls;
using Ralvadex.Messenger.App.Services;

namespace Ralvadex.Messenger.App.Windows;

public sealed class StatusesWindow : Window
{
    /// <summary>
    /// This value limits the text box and also forms the counter; with 12 characters typed, the
    /// counter reads "12/90 символов".
    /// </summary>
    private const int MaxLen = 90;

    public StatusesWindow(BffClient api)
    {
        var host = MenuDialogShell.Attach(this, "Мой статус", "IDBadge.svg", showSave: false, cancelLabel: "Закрыть", width: 460);
        // Holds the smile value as it was picked or loaded, not the display URL. On save, a null
        // value is sent as an empty string.
        string? smileUrl = null;

        var smileImg = new CachedRemoteImage
        {
            Width = 40,
            Height = 40,
            Background = Brushes.Transparent,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        var smilePreview = new Border
        {
            Width = 52,
            Height = 52,
            CornerRadius = new CornerRadius(12),
            Background = MenuDialogShell.Panel,
            BorderBrush = MenuDialogShell.Stroke,
            BorderThickness = new Thickness(1),
            Cursor = Cursors.Hand,
            Child = smileImg,
        };

        var text = MenuDialogShell.FieldBox(multiline: true);
        // In a WPF TextBox, MaxLength limits typing and pasting but not text assigned from code.
        // Text loaded from the profile can therefore exceed 90 characters.
        text.MaxLength = MaxLen;
        var counter = new TextBlock
        {
            FontSize = 11,
            FontFamily = new FontFamily("Consolas"),
            Foreground = MenuDialogShell.TextMuted,
            HorizontalAlignment = HorizontalAlignment.Right,
        };

        void UpdateCounter() => counter.Text = $"{text.Text.Length}/{MaxLen} символов";
        text.TextChanged += (_, _) => UpdateCounter();

        // visAll is checked in the initializer before the Checked handlers are attached, so
        // building the window sends nothing. Checking a radio from the loaded profile does fire
        // Checked, which writes the same value back.
        var visAll = new RadioButton { Content = "Все контакты", GroupName = "stvis", IsChecked = true, Margin = new Thickness(0, 4, 0, 2) };
        var visGroups = new RadioButton { Content = "Группы контактов", GroupName = "stvis", Margin = new Thickness(0, 2, 0, 2) };
        var visNone = new RadioButton { Content = "Никто", GroupName = "stvis", Margin = new Thickness(0, 2, 0, 2) };

        // Uses the same three-way choice as the security dialog. A failure is shown in the status
        // line rather than thrown, so the async handlers that call this cannot raise an exception.
        async Task SaveVisibilityAsync()
        {
            var vis = visNone.IsChecked == true ? "none" : visGroups.IsChecked == true ? "groups" : "all_contacts";
            try
            {
                await api.UpdateProfileAsync(new Dictionary<string, object?> { ["messenger_status_visibility"] = vis });
            }
            catch (Exception ex)
            {
                host.SetStatus(ex.Message, true);
            }
        }

        visAll.Checked += async (_, _) => await SaveVisibilityAsync();
        visGroups.Checked += async (_, _) => await SaveVisibilityAsync();
        visNone.Checked += async (_, _) => await SaveVisibilityAsync();

        smilePreview.MouseLeftButtonUp += (_, _) =>
        {
            var dlg = new StatusSmilePickerWindow { Owner = this };
            // A cancelled picker, or a blank selection, keeps the current smile unchanged.
            if (dlg.ShowDialog() == true && !string.IsNullOrWhiteSpace(dlg.SelectedUrl))
            {
                smileUrl = dlg.SelectedUrl;
                // The catalog maps the stored value to a media URL. When there is no catalog or no
                // mapping, the raw value is used instead, and the result is made absolute.
                smileImg.SourceUrl = MenuDialogShell.AbsoluteMediaUrl(SmileCatalog.Instance?.ResolveUrl(smileUrl) ?? smileUrl);
            }
        };

        var clearBtn = MenuDialogShell.GlassButton("Удалить статус", width: 108);
        var saveBtn = MenuDialogShell.GlassButton("Сохранить", primary: true, width: 108);

        // saveBtn is docked right. clearBtn is added last, takes the remaining space to its left
        // and gets an 8-pixel gap from its right margin.
        var actions = new DockPanel { Margin = new Thickness(0, 8, 0, 0) };
        DockPanel.SetDock(saveBtn, Dock.Right);
        clearBtn.Margin = new Thickness(0, 0, 8, 0);
        actions.Children.Add(saveBtn);
        actions.Children.Add(clearBtn);

        // The fields are cleared locally only after the server accepts the empty strings.
        // UpdateCounter is called explicitly because assigning "" to text that is already empty
        // raises no TextChanged.
        clearBtn.Click += async (_, _) =>
        {
            try
            {
                await api.UpdateProfileAsync(new Dictionary<string, object?>
                {
                    ["messenger_status_text"] = "",
                    ["messenger_status_smile_url"] = "",
                });
                text.Text = "";
                smileUrl = null;
                smileImg.SourceUrl = null;
                host.SetStatus("Статус удалён", false);
                UpdateCounter();
            }
            catch (Exception ex) { host.SetStatus(ex.Message, true); }
        };

        saveBtn.Click += async (_, _) =>
        {
            try
            {
                // Leading and trailing whitespace is trimmed, so a status of only spaces is stored
                // as an empty string.
                await api.UpdateProfileAsync(new Dictionary<string, object?>
                {
                    ["messenger_status_text"] = text.Text.Trim(),
                    ["messenger_status_smile_url"] = smileUrl ?? "",
                });
                host.SetStatus("Сохранено", false);
                // Close runs only after a successful update. A failure keeps the window open with
                // the error shown.
                Close();
            }
            catch (Exception ex) { host.SetStatus(ex.Message, true); }
        };

        var inputRow = new DockPanel { Margin = new Thickness(0, 8, 0, 0) };
        // The smile preview is docked left. The text box, added last, fills the rest of the row.
        DockPanel.SetDock(smilePreview, Dock.Left);
        smilePreview.Margin = new Thickness(0, 0, 10, 0);
        inputRow.Children.Add(smilePreview);
        inputRow.Children.Add(text);

        MenuDialogShell.AddBody(host,
            MenuDialogShell.SectionTitle("Мой статус", 0),
            MenuDialogShell.Hint("Напишите статус и выберите значок — так вас будут видеть контакты"),
            inputRow,
            counter,
            actions,
            MenuDialogShell.SectionTitle("Кто видит мой статус", 12),
            visAll, visGroups, visNone);

        // Sets the initial counter text, "0/90 символов", before any text is entered.
        UpdateCounter();

        Loaded += async (_, _) =>
        {
            using var defer = host.DeferContent();
            try
            {
                // The catalog is loaded before the profile so that ResolveUrl below can map the
                // stored smile value.
                await SmileCatalog.Instance.EnsureLoadedAsync();
                var p = await api.GetProfileAsync();
                text.Text = p?.MessengerStatusText ?? "";
                smileUrl = p?.MessengerStatusSmileUrl;
                // A null smileUrl is resolved as an empty string. If resolving gives null, the raw
                // smileUrl, possibly null, becomes the image source, and the image stays empty.
                smileImg.SourceUrl = MenuDialogShell.AbsoluteMediaUrl(SmileCatalog.Instance?.ResolveUrl(smileUrl ?? "") ?? smileUrl);
                // Case is ignored. Null or an unknown value selects "all contacts", as in the
                // security dialog.
                switch ((p?.MessengerStatusVisibility ?? "all_contacts").ToLowerInvariant())
                {
                    case "none": visNone.IsChecked = true; break;
                    case "groups": visGroups.IsChecked = true; break;
                    default: visAll.IsChecked = true; break;
                }
                // Called again because the text assignment above raises no TextChanged when the
                // loaded text equals the current text.
                UpdateCounter();
            }
            catch (Exception ex) { host.SetStatus(ex.Message, true); }
        };
    }
}
