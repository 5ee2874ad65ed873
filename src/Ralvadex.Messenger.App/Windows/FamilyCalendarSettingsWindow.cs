/*
 * Edits who may see the user's family calendar events and whose events appear on the user's
 * calendar, then saves both choices through the API. The constructor builds two parallel checkbox
 * columns from settings.Members and records each member's pair with its UIN in _rows. A sharing
 * toggle enables or disables both columns. SaveAsync reads the toggle and every row into one
 * request and closes the window only after that request completes.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Ralvadex.Messenger.Api;
using Ralvadex.Messenger.Api.Contracts;
using Ralvadex.Messenger.Core.Models;

namespace Ralvadex.Messenger.App.Windows
{
    internal sealed class FamilyCalendarSettingsWindow : Window
    {
        private readonly BffClient _api;
        private readonly CheckBox _sharing;
        /// <summary>
        /// Each tuple pairs a member's UIN with that member's two checkboxes, in settings.Members
        /// order. SaveAsync reads every row back from this list.
        /// </summary>
        private readonly List<(long Uin, CheckBox CanSeeMine, CheckBox ShowOnCalendar)> _rows = new();

        public FamilyCalendarSettingsWindow(BffClient api, FamilyCalendarSettingsDto settings)
        {
            _api = api;
            Title = "Настройки семейного календаря";
            Width = 440;
            Height = 520;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;

            var host = MenuDialogShell.Attach(this, Title, "Family.svg", true, "Отмена", "Сохранить", 440);
            host.OnSaveAsync = SaveAsync;

            _sharing = MenuDialogShell.Toggle("Делиться событиями календаря");
            _sharing.IsChecked = settings.SharingEnabled;

            var seeMe = new StackPanel();
            var iSee = new StackPanel();

            foreach (var member in settings.Members)
            {
                var canSeeMine = new CheckBox
                {
                    Content = member.DisplayName ?? $"UIN {member.Uin}",
                    IsChecked = member.CanSeeMyEvents,
                    Margin = new Thickness(0, 4, 0, 0)
                };
                var showOnCalendar = new CheckBox
                {
                    Content = member.DisplayName ?? $"UIN {member.Uin}",
                    IsChecked = member.ShowOnMyCalendar,
                    IsEnabled = member.SharesEventsWithMe,
                    Opacity = member.SharesEventsWithMe ? 1 : 0.45,
                    Margin = new Thickness(0, 4, 0, 0)
                };
                seeMe.Children.Add(canSeeMine);
                iSee.Children.Add(showOnCalendar);
                _rows.Add((member.Uin, canSeeMine, showOnCalendar));
            }

            _sharing.Checked += (_, _) =>
            {
                seeMe.IsEnabled = true;
                iSee.IsEnabled = true;
            };
            _sharing.Unchecked += (_, _) =>
            {
                seeMe.IsEnabled = false;
                iSee.IsEnabled = false;
            };
            // The toggle handlers fire only on later changes, so the initial enabled state is set
            // here from the loaded setting.
            seeMe.IsEnabled = _sharing.IsChecked.GetValueOrDefault();
            iSee.IsEnabled = _sharing.IsChecked.GetValueOrDefault();

            MenuDialogShell.AddBody(host, new UIElement[]
            {
                _sharing,
                MenuDialogShell.SectionTitle("Кто может видеть мои события:", 12),
                seeMe,
                MenuDialogShell.SectionTitle("Чьи события я вижу:", 12),
                iSee
            });
        }

        private async Task SaveAsync()
        {
            // Rows are sent even when sharing is off, because disabling the panels blocks editing
            // but leaves their values in place. The call passes no cancellation token.
            await _api.PutFamilyCalendarSettingsAsync(new PutFamilyCalendarSettingsBody
            {
                SharingEnabled = _sharing.IsChecked.GetValueOrDefault(),
                Members = _rows.Select(r => new PutFamilyCalendarMemberBody
                {
                    Uin = r.Uin,
                    CanSeeMyEvents = r.CanSeeMine.IsChecked.GetValueOrDefault(),
                    ShowOnMyCalendar = r.ShowOnCalendar.IsChecked.GetValueOrDefault()
                }).ToList()
            }, default);
            // These lines run only if the await completes; if the request throws, they are skipped
            // and the window is not closed here.
            DialogResult = true;
            Close();
        }
    }
}
