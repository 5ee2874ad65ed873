/*
 * Family invite dialog that lists each contact as a button and gives a separate way to share an
 * invitation message outside the app. Contacts whose Id is in pendingContactIds start disabled and
 * labelled as already invited. A click marks the contact as sent before awaiting the caller's
 * invite delegate, and restores the button if the delegate throws. The share button opens a nested
 * modal dialog that builds the message text. It copies that text to the clipboard and calls
 * onDranelorShared only when the system share UI reports success.
 */
using Ralvadex.Messenger.Api;
using Ralvadex.Messenger.App.Services;
using Ralvadex.Messenger.Core.Models;
using QRCoder;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Ralvadex.Messenger.App.Windows;

public sealed class FamilyInviteWindow : Window
{
    public FamilyInviteWindow(
        IReadOnlyList<ContactDto> contacts,
        IReadOnlySet<long> pendingContactIds,
        long? myUin,
        string? inviteUrl,
        Func<ContactDto, Task> invite,
        Action? onDranelorShared = null)
    {
        var host = MenuDialogShell.Attach(
            this,
            "Пригласить в семью",
            "Family.svg",
            showSave: false,
            cancelLabel: "Закрыть");
        var list = new StackPanel();
        if (contacts.Count == 0)
        {
            list.Children.Add(MenuDialogShell.Hint("Нет контактов для приглашения"));
        }
        else
        {
            foreach (var c in contacts)
            {
                var current = c;
                // Pending is looked up by the contact's Id, so pendingContactIds must hold Id
                // values, not UINs.
                var pending = pendingContactIds.Contains(current.Id);
                var btn = new System.Windows.Controls.Button
                {
                    Content = pending ? $"{current.Title} — Приглашение отправлено" : current.Title,
                    IsEnabled = !pending,
                    Margin = new Thickness(0, 0, 0, 6),
                    Padding = new Thickness(10, 8, 10, 8),
                    HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left,
                    Cursor = System.Windows.Input.Cursors.Hand,
                    Background = MenuDialogShell.Panel,
                    BorderThickness = new Thickness(0),
                };
                btn.Click += async (_, _) =>
                {
                    // The button is disabled before the await, so repeat clicks cannot start a
                    // second invite while one is in flight; the catch block restores the label and
                    // re-enables it.
                    btn.IsEnabled = false;
                    btn.Content = $"{current.Title} — Приглашение отправлено";
                    try
                    {
                        await invite(current);
                    }
                    catch (Exception ex)
                    {
                        btn.IsEnabled = true;
                        btn.Content = current.Title;
                        host.SetStatus(ex.Message, isError: true);
                    }
                };
                list.Children.Add(btn);
            }
        }

        var hint = new TextBlock
        {
            Text = "Если ваших близких нет в Dranelor - просто пригласите их!",
            TextWrapping = TextWrapping.Wrap,
            Foreground = MenuDialogShell.TextMuted,
            Margin = new Thickness(0, 12, 0, 8)
        };

        var dranelorBtn = MenuDialogShell.GlassButton("Пригласить близких в Dranelor", primary: true, width: 108);
        dranelorBtn.HorizontalAlignment = HorizontalAlignment.Stretch;
        dranelorBtn.Click += (_, _) =>
            OpenShare(myUin, inviteUrl, onDranelorShared);

        MenuDialogShell.AddBody(host, list, hint, dranelorBtn);
        MenuDialogSizing.PlaceInWorkArea(this);
    }

    private void OpenShare(long? myUin, string? inviteUrl, Action? onDranelorShared)
    {
        var dlg = new Window
        {
            Title = "Пригласить",
            Owner = this,
            Width = 420,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        var host = MenuDialogShell.Attach(dlg, "Пригласить", "ContactList.svg", false, "Закрыть");

        var link = "https://invite.example";
        // A missing or non-positive UIN becomes 0, which means "no UIN": the link falls back and
        // the message leaves the UIN sentence out.
        var uin = myUin.HasValue && myUin.Value > 0 ? myUin.Value : 0;
        // An explicit inviteUrl wins, then a link with the UIN appended, then the base link. With
        // inviteUrl null and myUin 12345, the link ends in "/12345" and the text ends "Мой UIN -
        // 12345".
        if (!string.IsNullOrWhiteSpace(inviteUrl))
            link = inviteUrl;
        else if (uin > 0)
            link = $"https://invite.example/{uin}";

        var text = uin > 0
            ? $"Привет! Я пользуюсь мессенджером Dranelor! Скачай по ссылке {link} и добавь меня в контакты. Мой UIN - {uin}"
            : $"Привет! Я пользуюсь мессенджером Dranelor! Скачай по ссылке {link} и добавь меня в контакты.";

        var tb = new TextBlock
        {
            Text = text,
            TextWrapping = TextWrapping.Wrap,
            Foreground = MenuDialogShell.TextPrimary
        };

        var inviteBtn = new Button
        {
            Content = "Пригласить",
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new Thickness(0, 8, 0, 0),
            Padding = new Thickness(14, 6, 14, 6),
            Background = new SolidColorBrush(Color.FromRgb(0xB9, 0xE8, 0xB8)),
            Foreground = Brushes.Black,
            BorderThickness = new Thickness(0),
            Cursor = System.Windows.Input.Cursors.Hand
        };
        inviteBtn.Click += (_, _) =>
        {
            // A clipboard error is swallowed so that the share UI still opens with the same text.
            try { Clipboard.SetText(text); }
            catch { /* ignore */ }
            // The callback runs only when Show returns true, not on every click.
            if (WindowsShareUi.Show(dlg, text))
                onDranelorShared?.Invoke();
        };

        MenuDialogShell.AddBody(host, tb, inviteBtn);
        MenuDialogSizing.PlaceInWorkArea(dlg);
        // ShowDialog blocks here until the share dialog is closed; its Owner makes it modal over
        // the family window.
        dlg.ShowDialog();
    }
}
