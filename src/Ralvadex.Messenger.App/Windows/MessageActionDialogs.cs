/*
 * Builds two modal dialogs on the shared MenuDialogShell frame: one picks a chat to forward a
 * message to, the other picks a future local time for a reminder. Each wires the save button to a
 * check. A failed check writes an error into the dialog's status line and keeps the dialog open; a
 * passed check sets DialogResult, which closes it. Cancelling, or closing without saving, gives
 * null.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using Ralvadex.Messenger.Core.Models;

namespace Ralvadex.Messenger.App.Windows;

/// <summary>Диалоги действий с сообщением из <see cref="MessageActionPopup"/>: куда переслать и когда напомнить.</summary>
public static class MessageActionDialogs
{
    /// <summary>Чат, в который переслать сообщение; null — отмена.</summary>
    public static ChatDto? PickForwardTarget(Window owner, IReadOnlyList<ChatDto> chats)
    {
        var (dlg, host) = Open(owner, "Переслать", "forward.svg", "Переслать");
        var list = new ListBox
        {
            ItemsSource = chats,
            DisplayMemberPath = nameof(ChatDto.Title),
            MinHeight = 80,
            MaxHeight = 320,
            BorderBrush = MenuDialogShell.Stroke,
        };
        host.AddBody(MenuDialogShell.SectionTitle("Выберите чат"), list);
        // With no chats the dialog still opens and shows a note, and saving is refused since
        // nothing can be selected.
        if (chats.Count == 0)
            host.SetStatus("Нет чатов для пересылки");

        host.OnSave = () =>
        {
            if (list.SelectedItem is null)
            {
                host.SetStatus("Выберите чат", isError: true);
                return;
            }
            dlg.DialogResult = true;
        };
        return dlg.ShowDialog() == true ? list.SelectedItem as ChatDto : null;
    }

    /// <summary>Момент напоминания (местное время, в будущем); null — отмена.</summary>
    public static DateTimeOffset? PickReminderTime(Window owner)
    {
        var (dlg, host) = Open(owner, "Напоминание", "time.svg", "Напомнить");
        // Defaults to an hour from now; at 23:30 that is 00:30 on the next day, and the date
        // picker is set to that day too.
        var start = DateTime.Now.AddHours(1);
        var date = new DatePicker { SelectedDate = start.Date, SelectedDateFormat = DatePickerFormat.Short };
        var time = MenuDialogShell.FieldBox();
        time.Text = start.ToString("HH:mm", CultureInfo.InvariantCulture);
        host.AddBody(MenuDialogShell.FieldLabel("Дата", 0), date, MenuDialogShell.FieldLabel("Время (ЧЧ:ММ)"), time);

        DateTimeOffset? picked = null;
        host.OnSave = () =>
        {
            // Times such as "9:30" parse; negative values, or values of a day or more such as
            // "1.02:00", are refused.
            if (date.SelectedDate is not { } day
                || !TimeSpan.TryParse(time.Text.Trim(), CultureInfo.InvariantCulture, out var at)
                || at < TimeSpan.Zero || at >= TimeSpan.FromDays(1))
            {
                host.SetStatus("Укажите дату и время (ЧЧ:ММ)", isError: true);
                return;
            }
            // The picker's date carries no offset, so the result takes the local machine's offset.
            var when = new DateTimeOffset(day.Date + at);
            if (when <= DateTimeOffset.Now)
            {
                host.SetStatus("Это время уже прошло", isError: true);
                return;
            }
            picked = when;
            dlg.DialogResult = true;
        };
        return dlg.ShowDialog() == true ? picked : null;
    }

    private static (Window Dialog, MenuDialogShell.Host Host) Open(Window owner, string title, string icon, string saveLabel)
    {
        var dlg = new Window { Title = title, Owner = owner, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        return (dlg, MenuDialogShell.Attach(dlg, title, icon, true, "Отмена", saveLabel, 400));
    }
}
