/*
 * Two owner-side dialogs for a group or channel, both built on MenuDialogShell and both reporting
 * their outcome through a flag that the caller reads after the window closes. The invite dialog
 * shows the contacts as checkboxes sorted by title. Its save handler sends the checked UINs in one
 * request, sets Invited and closes. The exit dialog can offer an ownership transfer and a delete
 * button, each decided by a flag on the chat. A successful delete sets LeftCommunity, and so does
 * a transfer with leave-after checked; either one closes the window.
 */
using Ralvadex.Messenger.Api;
using Ralvadex.Messenger.Core.Models;
using System.Windows;

namespace Ralvadex.Messenger.App.Windows;

internal sealed class CommunityInviteWindow : Window
{
    /// <summary>
    /// Set only after InviteToChatAsync returns, so an exception leaves it false.
    /// </summary>
    public bool Invited { get; private set; }

    public CommunityInviteWindow(
        BffClient api,
        long chatId,
        bool channel,
        IReadOnlyList<ContactDto> contacts)
    {
        var host = MenuDialogShell.Attach(
            this,
            channel ? "Пригласить в канал" : "Пригласить",
            channel ? "Megaphone.svg" : "AddGroup.svg",
            showSave: true,
            cancelLabel: "Отмена",
            saveLabel: "Пригласить");

        // Pairs each checkbox with its contact's UIN, so the save handler can map checked boxes to
        // ids without sorting the contacts again.
        var boxes = new List<(System.Windows.Controls.CheckBox Box, long Uin)>();
        var list = new System.Windows.Controls.StackPanel();
        foreach (var c in contacts.OrderBy(c => c.Title, StringComparer.CurrentCultureIgnoreCase))
        {
            var cb = MenuDialogShell.Toggle(c.Title);
            boxes.Add((cb, c.ContactUin));
            list.Children.Add(cb);
        }

        host.OnSaveAsync = async () =>
        {
            var uins = boxes
                .Where(x => x.Box.IsChecked == true)
                .Select(x => x.Uin)
                .ToList();
            // An empty selection ends the handler with this message, so no request is ever sent
            // with an empty list.
            if (uins.Count == 0)
                throw new InvalidOperationException("Выберите контакты для приглашения");

            var result = await api.InviteToChatAsync(chatId, uins);
            Invited = true;
            // When the server returns no count, the number of selected contacts is shown instead:
            // 3 checked and a null Invited gives "Приглашено: 3".
            host.SetStatus($"Приглашено: {result.Invited ?? uins.Count}", false);
            Close();
        };

        MenuDialogShell.AddBody(host, contacts.Count > 0
            ? list
            : MenuDialogShell.Hint("Нет контактов для приглашения"));
        // With no contacts the body is only a hint, so nothing can be saved; the null check covers
        // a shell that has no save button.
        if (host.SaveButton is not null)
            host.SaveButton.IsEnabled = contacts.Count > 0;
    }
}

internal sealed class CommunityOwnerExitWindow : Window
{
    public bool LeftCommunity { get; private set; }

    public CommunityOwnerExitWindow(BffClient api, ChatDto chat, long? myUserId)
    {
        // kindAcc is the form used in the middle of a sentence, and kind the capitalised form used
        // at the start of one.
        var kindAcc = chat.IsChannel == true ? "канал" : "группу";
        var kind = chat.IsChannel == true ? "Канал" : "Группа";
        var name = string.IsNullOrWhiteSpace(chat.GroupName) ? "Без названия" : chat.GroupName.Trim();

        var canTransfer = chat.CanTransferOwnership == true;
        // The two flags are read differently: transfer needs an explicit true, while delete is
        // offered for null or true and hidden only for an explicit false.
        var canDelete = chat.CanDeleteCommunity != false;

        var host = MenuDialogShell.Attach(
            this,
            "Выйти как владелец",
            chat.IsChannel == true ? "Megaphone.svg" : "AddGroup.svg",
            showSave: false,
            cancelLabel: "Отмена",
            saveLabel: "Применить",
            440);

        var form = new System.Windows.Controls.StackPanel();
        MenuDialogShell.AddBody(host, form);

        form.Children.Add(MenuDialogShell.Hint(
            $"{kind} «{name}»: передайте управление другому участнику с платной подпиской или удалите {kindAcc}."));

        if (canTransfer)
        {
            // The candidates are participants with a user id, minus the current user; a null
            // myUserId excludes no one. The combo is built from this same ordered list, so its
            // SelectedIndex indexes candidates directly.
            var candidates = (chat.Participants ?? [])
                .Where(p => p.UserId.HasValue && p.UserId != myUserId)
                .OrderBy(p => p.Title, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
            var combo = MenuDialogShell.DropDown(candidates.Select(p => p.Title));

            var leaveAfter = MenuDialogShell.Toggle("Выйти после передачи");
            leaveAfter.IsChecked = true;

            var transferBtn = MenuDialogShell.GlassButton("Передать владение", primary: true, width: 108);
            transferBtn.HorizontalAlignment = HorizontalAlignment.Stretch;
            transferBtn.Margin = new Thickness(0, 8, 0, 8);
            transferBtn.IsEnabled = candidates.Count > 0;
            transferBtn.Click += async (_, _) =>
            {
                // SelectedIndex is -1 when nothing is chosen; the range check also guards the
                // empty-candidates case.
                if (combo.SelectedIndex < 0 || combo.SelectedIndex >= candidates.Count)
                {
                    host.SetStatus("Выберите нового владельца", isError: true);
                    return;
                }
                var uid = candidates[combo.SelectedIndex].UserId;
                if (uid is null)
                {
                    host.SetStatus("У участника нет user_id", isError: true);
                    return;
                }
                try
                {
                    host.SetStatus("Передача…");
                    await api.TransferCommunityOwnershipAsync(
                        chat.Id,
                        uid.Value,
                        leaveAfter.IsChecked == true);
                    // A transfer without leaving keeps the user in the community, so LeftCommunity
                    // stays false and the caller keeps the chat.
                    LeftCommunity = leaveAfter.IsChecked == true;
                    Close();
                }
                catch (Exception ex)
                {
                    // A failure keeps the window open with the server's message, so the user can
                    // choose again.
                    host.SetStatus(ex.Message, isError: true);
                }
            };

            form.Children.Add(MenuDialogShell.FieldLabel("Новый владелец"));
            form.Children.Add(MenuDialogShell.Hint("У участника должна быть активная платная подписка."));
            if (candidates.Count == 0)
                form.Children.Add(MenuDialogShell.Hint("Нет других участников для передачи."));
            else
                form.Children.Add(combo);
            form.Children.Add(leaveAfter);
            form.Children.Add(transferBtn);
        }

        if (canDelete)
        {
            var del = MenuDialogShell.DangerButton(chat.IsChannel == true ? "Удалить канал" : "Удалить группу");
            del.Margin = new Thickness(0, 8, 0, 0);
            del.Click += async (_, _) =>
            {
                // Any answer other than Yes returns before a request is made.
                if (MessageBox.Show(this, $"Удалить {kindAcc} «{name}» безвозвратно?", "Подтверждение",
                        MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                    return;
                try
                {
                    host.SetStatus("Удаление…");
                    await api.DeleteCommunityAsync(chat.Id);
                    LeftCommunity = true;
                    Close();
                }
                catch (Exception ex)
                {
                    host.SetStatus(ex.Message, isError: true);
                }
            };
            form.Children.Add(del);
        }
    }
}
