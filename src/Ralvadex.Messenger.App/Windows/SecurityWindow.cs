/*
 * Builds a privacy and security dialog that mirrors profile flags kept on the server. When the
 * window loads, it fetches the profile with GetProfileAsync and sets the toggles and contact
 * visibility radios from it. Save sends all nine fields in one UpdateProfileAsync call and then
 * closes the window. The "allow adding me" toggle is the inverse of the server's
 * block_add_to_contacts flag. The confirmation toggle can only be used while adding is allowed.
 */
using System.Windows;
using System.Windows.Controls;
using Ralvadex.Messenger.Api;

namespace Ralvadex.Messenger.App.Windows;

public sealed class SecurityWindow : Window
{
    public SecurityWindow(BffClient api)
    {
        var host = MenuDialogShell.Attach(this, "Безопасность", "Encryption.svg", showSave: true);
        var allowFind = MenuDialogShell.Toggle("Поиск меня по имени");
        var contactsOnly = MenuDialogShell.Toggle("Сообщения только от контактов");
        var allowAdd = MenuDialogShell.Toggle("Разрешить добавлять меня в контакты");
        var confirmAdd = MenuDialogShell.Toggle("Подтверждение для добавления в контакты");
        var blockGroups = MenuDialogShell.Toggle("Запретить приглашать меня в группы");
        var invisible = MenuDialogShell.Toggle("Режим невидимки");
        var blockDevices = MenuDialogShell.Toggle("Запретить вход с новых устройств");
        var emailCode = MenuDialogShell.Toggle("Код из e-mail при входе с нового устройства");

        var visNone = new RadioButton { Content = "Никому", GroupName = "vis", Margin = new Thickness(0, 4, 0, 2) };
        var visGroups = new RadioButton { Content = "Группам контактов", GroupName = "vis", Margin = new Thickness(0, 2, 0, 2) };
        var visAll = new RadioButton { Content = "Всем контактам", GroupName = "vis", Margin = new Thickness(0, 2, 0, 2), IsChecked = true };

        // Confirmation only means something while others may add this user. Unchecking allowAdd
        // therefore clears and disables confirmAdd, and a later save sends false for it.
        allowAdd.Checked += (_, _) => confirmAdd.IsEnabled = true;
        allowAdd.Unchecked += (_, _) =>
        {
            confirmAdd.IsChecked = false;
            confirmAdd.IsEnabled = false;
        };

        host.OnSaveAsync = async () =>
        {
            // Neither "none" nor "groups" checked falls through to "all_contacts". visAll starts
            // checked, so one of the three is normally selected.
            var vis = visNone.IsChecked == true ? "none" : visGroups.IsChecked == true ? "groups" : "all_contacts";
            // block_add_to_contacts is sent as the negation of allowAdd. An unchecked, or null,
            // toggle sends true. If this call throws, Close is skipped and the dialog stays open.
            await api.UpdateProfileAsync(new Dictionary<string, object?>
            {
                ["allow_find_me"] = allowFind.IsChecked == true,
                ["messages_from_contacts_only"] = contactsOnly.IsChecked == true,
                ["block_add_to_contacts"] = allowAdd.IsChecked != true,
                ["require_contact_add_confirmation"] = confirmAdd.IsChecked == true,
                ["block_group_invites"] = blockGroups.IsChecked == true,
                ["invisible_mode"] = invisible.IsChecked == true,
                ["block_new_web_devices"] = blockDevices.IsChecked == true,
                ["require_email_code_new_web_device"] = emailCode.IsChecked == true,
                ["contact_visibility"] = vis,
            });
            Close();
        };

        MenuDialogShell.AddBody(host,
            MenuDialogShell.SectionTitle("Приватность", 0),
            allowFind, contactsOnly, allowAdd, confirmAdd, blockGroups, invisible,
            MenuDialogShell.SectionTitle("Отображать мой контактный телефон и e-mail", 12),
            visNone, visGroups, visAll,
            MenuDialogShell.Hint("Выбор конкретных групп контактов — в следующей итерации."),
            MenuDialogShell.SectionTitle("Безопасность устройств", 8),
            blockDevices, emailCode);

        Loaded += async (_, _) =>
        {
            // The deferral object is disposed when the handler ends, including on the early return
            // and on an exception.
            using var defer = host.DeferContent();
            try
            {
                var p = await api.GetProfileAsync();
                // A null profile returns early and leaves every control as it was built.
                if (p == null) return;
                // A missing AllowFindMe counts as allowed. Every other flag needs an explicit true
                // to be checked.
                allowFind.IsChecked = p.AllowFindMe != false;
                contactsOnly.IsChecked = p.MessagesFromContactsOnly == true;
                // Setting allowAdd can fire its Unchecked handler, which clears confirmAdd.
                // confirmAdd is therefore assigned after it. The next line sets IsEnabled directly
                // because no event fires when allowAdd's state does not change.
                allowAdd.IsChecked = p.BlockAddToContacts != true;
                confirmAdd.IsChecked = p.RequireContactAddConfirmation == true;
                confirmAdd.IsEnabled = allowAdd.IsChecked == true;
                blockGroups.IsChecked = p.BlockGroupInvites == true;
                invisible.IsChecked = p.InvisibleMode == true;
                blockDevices.IsChecked = p.BlockNewWebDevices == true;
                emailCode.IsChecked = p.RequireEmailCodeNewWebDevice == true;
                // The match ignores case. Null or any unrecognised value selects "all contacts";
                // for example, "GROUPS" selects visGroups.
                switch ((p.ContactVisibility ?? "all_contacts").ToLowerInvariant())
                {
                    case "none": visNone.IsChecked = true; break;
                    case "groups": visGroups.IsChecked = true; break;
                    default: visAll.IsChecked = true; break;
                }
            }
            catch (Exception ex) { host.SetStatus(ex.Message, true); }
        };
    }
}
