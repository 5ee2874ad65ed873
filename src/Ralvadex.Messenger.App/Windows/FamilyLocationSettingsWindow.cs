/*
 * Edits family location sharing: who may see the user's location and whose location appears on the
 * user's map, then saves these choices through the API. The constructor turns each member in
 * settings.Members into a pair of checkboxes, places them in the _seeMe and _iSee panels and
 * records them in _rows. SyncEnabled ties both panels' enabled state to the sharing toggle, on
 * each change and once after the body is built. SaveAsync sends the toggle and every row in one
 * request, then closes with a true DialogResult.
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
    public sealed class FamilyLocationSettingsWindow : Window
    {
        private readonly BffClient _api;
        private readonly CheckBox _sharing;
        /// <summary>
        /// The panels are fields rather than locals so that SyncEnabled can reach them from the
        /// toggle handlers.
        /// </summary>
        private readonly StackPanel _seeMe = new();
        private readonly StackPanel _iSee = new();
        private readonly List<MemberRow> _rows = new();

        public FamilyLocationSettingsWindow(BffClient api, FamilyLocationSettingsDto settings)
        {
            _api = api;
            Title = "Ваши настройки геопозиции";
            Width = 440;
            Height = 520;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ResizeMode = ResizeMode.CanResizeWithGrip;

            var host = MenuDialogShell.Attach(this, "Ваши настройки геопозиции", "Geo.svg", true, "Отмена", "Сохранить", 440);
            host.OnSaveAsync = SaveAsync;

            _sharing = MenuDialogShell.Toggle("Делиться геопозицией");
            _sharing.IsChecked = settings.SharingEnabled;
            // Checked and Unchecked both call SyncEnabled, which reads the current toggle state
            // instead of relying on which event fired.
            _sharing.Checked += (_, _) => SyncEnabled();
            _sharing.Unchecked += (_, _) => SyncEnabled();

            foreach (var member in settings.Members)
            {
                var canSeeMine = new CheckBox
                {
                    Content = member.DisplayName ?? $"UIN {member.Uin}",
                    IsChecked = member.CanSeeMyLocation,
                    Margin = new Thickness(0, 4, 0, 0)
                };
                var showOnMap = new CheckBox
                {
                    Content = member.DisplayName ?? $"UIN {member.Uin}",
                    IsChecked = member.ShowOnMyMap,
                    IsEnabled = member.SharesWithMe,
                    Opacity = member.SharesWithMe ? 1 : 0.45,
                    Margin = new Thickness(0, 4, 0, 0)
                };
                _seeMe.Children.Add(canSeeMine);
                _iSee.Children.Add(showOnMap);
                _rows.Add(new MemberRow
                {
                    Uin = member.Uin,
                    CanSeeMine = canSeeMine,
                    ShowOnMap = showOnMap,
                    SharesWithMe = member.SharesWithMe
                });
            }

            MenuDialogShell.AddBody(host, new UIElement[]
            {
                _sharing,
                MenuDialogShell.SectionTitle("Кто может видеть мою геопозицию:", 12),
                _seeMe,
                MenuDialogShell.SectionTitle("Чью геопозицию я вижу:", 12),
                _iSee
            });
            // The handlers react only to later changes, so this call applies the loaded toggle
            // state to both panels.
            SyncEnabled();
        }

        private void SyncEnabled()
        {
            // A null IsChecked counts as off. Disabling a panel also disables the checkboxes
            // inside it, because WPF passes IsEnabled down to child elements.
            bool enabled = _sharing.IsChecked.GetValueOrDefault();
            _seeMe.IsEnabled = enabled;
            _iSee.IsEnabled = enabled;
        }

        private async Task SaveAsync()
        {
            // Every row is sent regardless of the toggle or whether its box is enabled. For
            // example, with sharing off, each member's last checked values still go into the
            // request.
            await _api.PutFamilyLocationSettingsAsync(new PutFamilyLocationSettingsBody
            {
                SharingEnabled = _sharing.IsChecked.GetValueOrDefault(),
                Members = _rows.Select(r => new PutFamilyLocationMemberBody
                {
                    Uin = r.Uin,
                    CanSeeMyLocation = r.CanSeeMine.IsChecked.GetValueOrDefault(),
                    ShowOnMyMap = r.ShowOnMap.IsChecked.GetValueOrDefault()
                }).ToList()
            }, default);
            // Skipped if the request throws, so a failed save leaves the window open as far as
            // this method is concerned.
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// Holds one member's UIN, both of that member's checkboxes and the SharesWithMe flag as
        /// loaded.
        /// </summary>
        private sealed class MemberRow
        {
            public long Uin { get; init; }
            public CheckBox CanSeeMine { get; init; }
            public CheckBox ShowOnMap { get; init; }
            public bool SharesWithMe { get; init; }
        }
    }
}
