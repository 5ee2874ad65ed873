/*
 * Creates either a group or a channel, chosen by the channel flag. The flag picks the title, the
 * icon and whether the description field is shown. Saving sends a private community with the
 * trimmed name, awaits the caller's onCreated callback, and then closes the window.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using Ralvadex.Messenger.Api;
using Ralvadex.Messenger.Api.Contracts;

namespace Ralvadex.Messenger.App.Windows;

/// <summary>Создание группы или канала.</summary>
public sealed class CreateCommunityWindow : Window
{
    public CreateCommunityWindow(BffClient api, bool channel, Func<Task> onCreated)
    {
        var title = channel ? "Создать канал" : "Создать группу";
        var icon = channel ? "Megaphone.svg" : "AddGroup.svg";
        // The true after the icon turns on the save action, which the other dialogs leave off with
        // showSave: false.
        var host = MenuDialogShell.Attach(this, title, icon, true, "Отмена", "Создать", 420);

        var name = MenuDialogShell.FieldBox();
        // The description box is always created, but it is only added to the layout for channels.
        // For groups, ShortDescription is sent as null regardless of its contents.
        var descr = MenuDialogShell.FieldBox(multiline: true);
        descr.MinHeight = 64;
        host.OnSaveAsync = async () =>
        {
            await api.CreateCommunityAsync(new CommunityWriteRequest
            {
                Name = name.Text.Trim(), Type = "private", Channel = channel,
                ShortDescription = channel ? descr.Text.Trim() : null,
            });
            // The callback is awaited before Close, so the caller's work finishes first. If either
            // call throws, Close is skipped and the window stays open.
            await onCreated();
            Close();
        };

        var items = new List<UIElement>
        {
            MenuDialogShell.FieldLabel("Название"),
            name
        };
        if (channel)
        {
            items.Add(MenuDialogShell.FieldLabel("Краткое описание", top: 8));
            items.Add(descr);
            items.Add(MenuDialogShell.Hint("Публичность, тема и аватар канала — в следующей итерации."));
        }
        else
        {
            items.Add(MenuDialogShell.Hint("Добавление участников — после создания в карточке группы."));
        }

        MenuDialogShell.AddBody(host, items.ToArray());
    }
}
