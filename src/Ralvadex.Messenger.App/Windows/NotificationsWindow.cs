/*
 * Builds a notification settings dialog that reads and writes the shared
 * NotificationSettings.Instance object. Each of the four mode rows has a cycle button. The button
 * advances its mode with NotificationSettings.Cycle, saves the settings and relabels every row
 * through Refresh. The sound radio buttons save a "system" or "custom" choice as soon as one is
 * checked. The autostart toggle goes straight to AutostartService rather than through the settings
 * object. There is no save button: each change is stored as it is made, so the cancel button only
 * dismisses the window.
 */
using System.Windows;
using System.Windows.Controls;
using Ralvadex.Messenger.Api;
using Ralvadex.Messenger.App.Services;

namespace Ralvadex.Messenger.App.Windows;

public sealed class NotificationsWindow : Window
{
    public NotificationsWindow(BffClient api)
    {
        var host = MenuDialogShell.Attach(this, "Уведомления", "Notification.svg", showSave: false, cancelLabel: "Закрыть", width: 420);
        var s = NotificationSettings.Instance;
        TextBlock globalLabel = new() { VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };
        TextBlock contactsLabel = new() { VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };
        TextBlock groupsLabel = new() { VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };
        TextBlock channelsLabel = new() { VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };

        // Rewrites all four labels from the current modes. It runs once before the rows are built
        // and again after every cycle, so a label always shows the stored mode.
        void Refresh()
        {
            globalLabel.Text = NotificationSettings.GlobalLabel(s.GlobalMode);
            contactsLabel.Text = NotificationSettings.Label("от контактов", s.ContactsMode);
            groupsLabel.Text = NotificationSettings.Label("от групп", s.GroupsMode);
            channelsLabel.Text = NotificationSettings.Label("от каналов", s.ChannelsMode);
        }

        // The button is docked right and added first, and the label is added last. The label
        // therefore becomes the DockPanel's filling child and wraps in the width left over;
        // reversing the two adds would change the layout.
        UIElement CycleRow(TextBlock label, Action cycle)
        {
            var cyc = MenuDialogShell.GlassButton("⇄", width: 44);
            // The order matters: the mode is changed first, then persisted, then shown, so Refresh
            // reads the value that was just saved.
            cyc.Click += (_, _) => { cycle(); s.Save(); Refresh(); };
            var dock = new DockPanel { Margin = new Thickness(0, 6, 0, 6) };
            DockPanel.SetDock(cyc, Dock.Right);
            dock.Children.Add(cyc);
            dock.Children.Add(label);
            return dock;
        }

        Refresh();

        var autostart = MenuDialogShell.Toggle("Автозапуск с Windows");
        // The initial state is set before the handlers are attached, so showing the window does
        // not call SetEnabled.
        autostart.IsChecked = AutostartService.IsEnabled();
        autostart.Checked += (_, _) => AutostartService.SetEnabled(true);
        autostart.Unchecked += (_, _) => AutostartService.SetEnabled(false);

        // Any stored choice other than "custom", null included, selects the system sound.
        // IsChecked is set in the initializer before the Checked handlers exist, so building the
        // window saves nothing.
        var sndSys = new RadioButton { Content = "Системный звук", GroupName = "snd", IsChecked = s.SoundChoice != "custom", Margin = new Thickness(0, 4, 0, 2) };
        var sndCustom = new RadioButton { Content = "Свой звук (как в Android OOU)", GroupName = "snd", IsChecked = s.SoundChoice == "custom", Margin = new Thickness(0, 2, 0, 2) };
        sndSys.Checked += (_, _) => { s.SoundChoice = "system"; s.Save(); };
        sndCustom.Checked += (_, _) => { s.SoundChoice = "custom"; s.Save(); };

        MenuDialogShell.AddBody(host,
            CycleRow(globalLabel, () => s.GlobalMode = NotificationSettings.Cycle(s.GlobalMode)),
            CycleRow(contactsLabel, () => s.ContactsMode = NotificationSettings.Cycle(s.ContactsMode)),
            CycleRow(groupsLabel, () => s.GroupsMode = NotificationSettings.Cycle(s.GroupsMode)),
            CycleRow(channelsLabel, () => s.ChannelsMode = NotificationSettings.Cycle(s.ChannelsMode)),
            MenuDialogShell.SectionTitle("Звук", 8),
            sndSys, sndCustom,
            MenuDialogShell.SectionTitle("Система Windows", 12),
            autostart,
            MenuDialogShell.Hint("Push (WNS) регистрируется при входе. Пока канал URI не выдан ОС — локальные toast при SSE."));
    }
}
