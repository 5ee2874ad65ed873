/*
 * A support window with two panels in one body. A hub offers three request types, and a form
 * collects the subject and description. Choosing a type records it in a shared local and swaps
 * which panel is visible. Back returns to the hub. Send posts the request together with the client
 * version, OS version and machine name. On success, the fields are cleared and the hub is shown
 * again; on failure, the form stays open with the error in the status line.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Ralvadex.Messenger.Api;

namespace Ralvadex.Messenger.App.Windows;

public sealed class SupportWindow : Window
{
    public SupportWindow(BffClient api)
    {
        var host = MenuDialogShell.Attach(this, "Поддержка", "msg.svg", showSave: false, width: 460);

        var hub = new StackPanel();
        var form = new StackPanel { Visibility = Visibility.Collapsed };
        // This local is shared by OpenForm and the send handler through closures. Each button
        // overwrites it before the form becomes visible, and Back does not reset it.
        var ticketType = "problem";

        // Only visibility and the status text change here. The subject and body keep whatever was
        // typed until a successful send.
        void OpenForm(string type, string titleHint)
        {
            ticketType = type;
            hub.Visibility = Visibility.Collapsed;
            form.Visibility = Visibility.Visible;
            host.SetStatus(titleHint);
        }

        var btnProblem = MenuDialogShell.GlassButton("Сообщить о проблеме", primary: true, width: 200);
        btnProblem.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
        btnProblem.Margin = new Thickness(0, 0, 0, 8);
        btnProblem.Click += (_, _) => OpenForm("problem", "Новая заявка: проблема");

        var btnImprove = MenuDialogShell.GlassButton("Предложить улучшение", width: 200);
        btnImprove.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
        btnImprove.Margin = new Thickness(0, 0, 0, 8);
        btnImprove.Click += (_, _) => OpenForm("improvement", "Новая заявка: улучшение");

        var btnComplaint = MenuDialogShell.GlassButton("Пожаловаться на пользователя", width: 200);
        btnComplaint.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
        btnComplaint.Click += (_, _) => OpenForm("complaint", "Новая заявка: жалоба");

        hub.Children.Add(MenuDialogShell.Hint("Выберите тип обращения"));
        hub.Children.Add(btnProblem);
        hub.Children.Add(btnImprove);
        hub.Children.Add(btnComplaint);

        var subject = MenuDialogShell.FieldBox();
        var body = MenuDialogShell.FieldBox(multiline: true);

        var backBtn = MenuDialogShell.GlassButton("Назад", width: 108);
        backBtn.Click += (_, _) =>
        {
            form.Visibility = Visibility.Collapsed;
            hub.Visibility = Visibility.Visible;
            // Clears the type hint left by OpenForm.
            host.SetStatus("");
        };

        var sendBtn = MenuDialogShell.GlassButton("Отправить", primary: true, width: 108);
        sendBtn.Click += async (_, _) =>
        {
            try
            {
                // The subject and body are sent exactly as typed, without trimming. The client
                // version reads the VERSION file and falls back to "1.0.0" when it is absent.
                await api.PostJsonAsync("bff/api/support/tickets", new
                {
                    subject = subject.Text,
                    body = body.Text,
                    ticket_type = ticketType,
                    client_version = File.Exists(Path.Combine(AppContext.BaseDirectory, "VERSION"))
                        ? File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "VERSION")).Trim()
                        : "1.0.0",
                    os_version = Environment.OSVersion.ToString(),
                    device_model = Environment.MachineName
                });
                // Runs only after the post completes without throwing, so a failed send keeps the
                // user's text in the form.
                host.SetStatus("Отправлено");
                subject.Text = "";
                body.Text = "";
                form.Visibility = Visibility.Collapsed;
                hub.Visibility = Visibility.Visible;
            }
            catch (Exception ex) { host.SetStatus(ex.Message, isError: true); }
        };

        var actions = new DockPanel { Margin = new Thickness(0, 8, 0, 0) };
        // Send is docked to the right. Back is added last, so as DockPanel's last child it takes
        // the remaining space to the left, and its right margin keeps the two buttons 8 units
        // apart.
        DockPanel.SetDock(sendBtn, Dock.Right);
        backBtn.Margin = new Thickness(0, 0, 8, 0);
        actions.Children.Add(sendBtn);
        actions.Children.Add(backBtn);

        form.Children.Add(MenuDialogShell.FieldLabel("Тема"));
        form.Children.Add(subject);
        form.Children.Add(MenuDialogShell.FieldLabel("Описание", top: 8));
        form.Children.Add(body);
        form.Children.Add(actions);

        // The hub starts visible and the form starts collapsed, so only one of the two panels
        // shows at a time.
        MenuDialogShell.AddBody(host, hub, form);
    }
}
