/*
 * Collects a family calendar event in a modal window and exposes it as Body, for the caller to
 * read after a true DialogResult. The fields are prefilled from an existing event or, for a new
 * event, from the given date. One checkbox per family UIN decides who can see the event. The save
 * handler validates the input, builds Body and closes the window, and Body is assigned nowhere
 * else.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Ralvadex.Messenger.Api.Contracts;
using Ralvadex.Messenger.Core.Models;

namespace Ralvadex.Messenger.App.Windows
{
    internal sealed class FamilyCalendarEventDialog : Window
    {
        public PutFamilyCalendarEventBody Body { get; private set; }

        public FamilyCalendarEventDialog(FamilyCalendarEventDto existing, DateTime defaultDate, HashSet<long> familyUins)
        {
            Title = existing == null ? "Новое событие" : "Изменить событие";
            Width = 420;
            Height = 360;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;

            var host = MenuDialogShell.Attach(this, Title, "Family.svg", true, "Отмена", "Сохранить", 420);

            var title = MenuDialogShell.FieldBox(false);
            title.Text = existing?.Title ?? "";
            var date = MenuDialogShell.FieldBox(false);
            // Dates are handled as yyyy-MM-dd strings in the invariant culture, so the default
            // date looks the same in any user locale and matches the format checked on save.
            date.Text = existing?.EventDate ?? defaultDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            var time = MenuDialogShell.FieldBox(false);
            time.Text = existing?.EventTime ?? "";
            var reminder = MenuDialogShell.FieldBox(false);
            reminder.Text = existing?.ReminderAt ?? "";

            var visiblePanel = new StackPanel();
            var checks = new List<(long Uin, CheckBox Box)>();
            // With no existing event, or one whose VisibleUins is null, every family member starts
            // checked. UINs in the existing event that are not in familyUins get no checkbox, so
            // saving drops them.
            var visible = existing?.VisibleUins?.ToHashSet() ?? familyUins.ToHashSet();

            // Boxes are ordered by ascending UIN; for example, familyUins {30, 10} on a new event
            // gives UIN 10 then UIN 30, both checked.
            foreach (var uin in familyUins.OrderBy(u => u))
            {
                var box = new CheckBox
                {
                    Content = $"UIN {uin}",
                    IsChecked = visible.Contains(uin),
                    Margin = new Thickness(0, 2, 0, 0)
                };
                checks.Add((uin, box));
                visiblePanel.Children.Add(box);
            }

            MenuDialogShell.AddBody(host, new UIElement[]
            {
                MenuDialogShell.FieldLabel("Название", 8),
                title,
                MenuDialogShell.FieldLabel("Дата (ГГГГ-ММ-ДД)", 8),
                date,
                MenuDialogShell.FieldLabel("Время (ЧЧ:ММ, необязательно)", 8),
                time,
                MenuDialogShell.FieldLabel("Напоминание (необязательно)", 8),
                reminder,
                MenuDialogShell.SectionTitle("Кто видит:", 8),
                visiblePanel
            });

            host.OnSaveAsync = () =>
            {
                // Each failed check shows an error status and returns a completed task without
                // closing, so the user can correct the input and save again.
                if (string.IsNullOrWhiteSpace(title.Text))
                {
                    host.SetStatus("Укажите название", true);
                    return Task.CompletedTask;
                }

                // Only the date is validated: the trimmed text must match yyyy-MM-dd exactly and
                // form a real calendar day. Time and reminder are sent as typed.
                if (!DateTime.TryParseExact(date.Text.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
                {
                    host.SetStatus("Некорректная дата", true);
                    return Task.CompletedTask;
                }

                Body = new PutFamilyCalendarEventBody
                {
                    Title = title.Text.Trim(),
                    EventDate = date.Text.Trim(),
                    EventTime = string.IsNullOrWhiteSpace(time.Text) ? null : time.Text.Trim(),
                    ReminderAt = string.IsNullOrWhiteSpace(reminder.Text) ? null : reminder.Text.Trim(),
                    VisibleUins = checks.Where(c => c.Box.IsChecked.GetValueOrDefault()).Select(c => c.Uin).ToList()
                };
                DialogResult = true;
                Close();
                return Task.CompletedTask;
            };
        }
    }
}
