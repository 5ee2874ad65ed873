/*
 * Drives the app-update check and the offer dialog. A user check from a menu and a delayed
 * background check share one busy flag, so only one check runs at a time. Both call the update
 * service and, if it returns an offer, pass it to ShowOfferAsync. That method builds a modal
 * window whose download button downloads and launches the setup, then shuts the app down. For a
 * forced update, closing the dialog exits the app. Dismissing a background offer is recorded so
 * later background checks skip it.
 */
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using Ralvadex.Messenger.App.Services;
using Ralvadex.Messenger.Core.Logging;
using Microsoft.Extensions.DependencyInjection;

namespace Ralvadex.Messenger.App.Windows;

public static class AppUpdateUi
{
    /// <summary>
    /// Busy flag shared by both check methods: 0 means idle and 1 means a check is running. It is
    /// claimed with CompareExchange and released with Exchange in each method's finally block.
    /// </summary>
    private static int _busy;

    public static async Task CheckFromUserAsync(MenuDialogShell.Host? statusHost = null)
    {
        // If a check is already running, the user only sees a status line saying so. No second
        // request is made.
        if (Interlocked.CompareExchange(ref _busy, 1, 0) != 0)
        {
            statusHost?.SetStatus("Проверка обновлений уже выполняется…", isError: false);
            return;
        }

        try
        {
            statusHost?.SetStatus("Проверка обновлений…", isError: false);
            var svc = App.Services.GetRequiredService<AppUpdateService>();
            var r = await svc.CheckAsync();
            switch (r.Outcome)
            {
                case AppUpdateCheckOutcome.UpToDate:
                    statusHost?.SetStatus("Установлена актуальная версия.", isError: false);
                    MessageBox.Show(
                        $"Установлена актуальная версия ({AppUpdateService.ReadLocalVersionName()}).",
                        "Dranelor Desktop", MessageBoxButton.OK, MessageBoxImage.Information);
                    break;
                case AppUpdateCheckOutcome.Error:
                    statusHost?.SetStatus(r.ErrorMessage ?? "Ошибка", isError: true);
                    MessageBox.Show(
                        r.ErrorMessage ?? "Не удалось проверить обновления.",
                        "Dranelor Desktop", MessageBoxButton.OK, MessageBoxImage.Warning);
                    break;
                case AppUpdateCheckOutcome.Offer when r.Offer is not null:
                    statusHost?.SetStatus($"Доступна {r.Offer.Manifest.VersionName}", isError: false);
                    // ShowDialog blocks inside ShowOfferAsync, so on this path the busy flag stays
                    // set until the offer window closes.
                    await ShowOfferAsync(r.Offer, fromUser: true);
                    break;
            }
        }
        catch (Exception ex)
        {
            AppLog.Warn("update", "CheckFromUserAsync", ex);
            statusHost?.SetStatus(ex.Message, isError: true);
        }
        finally
        {
            Interlocked.Exchange(ref _busy, 0);
        }
    }

    public static async Task CheckInBackgroundAsync()
    {
        // The background check gives up silently when any other check holds the flag.
        if (Interlocked.CompareExchange(ref _busy, 1, 0) != 0)
            return;

        AppUpdateOffer? offer = null;
        try
        {
            // Waits 2.5 s before the first request, so the check starts after the app has come up.
            await Task.Delay(2500);
            var svc = App.Services.GetRequiredService<AppUpdateService>();
            var r = await svc.CheckAsync();
            if (r.Outcome == AppUpdateCheckOutcome.Offer && r.Offer is not null)
            {
                // A forced offer is shown even if the user dismissed that version before. Other
                // offers are skipped once dismissed.
                if (r.Offer.ForceUpdate || !svc.WasDismissed(r.Offer))
                    offer = r.Offer;
            }
        }
        catch (Exception ex)
        {
            AppLog.Warn("update", "CheckInBackgroundAsync", ex);
        }
        finally
        {
            // The flag is released before the offer window is shown. A user check can therefore
            // start while this background offer is open.
            Interlocked.Exchange(ref _busy, 0);
        }

        if (offer is null)
            return;

        // With no current application, or no dispatcher, there is nowhere to show the window, so
        // the offer is dropped.
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null)
            return;

        if (dispatcher.CheckAccess())
            await ShowOfferAsync(offer, fromUser: false);
        else
            await dispatcher.InvokeAsync(() => ShowOfferAsync(offer, fromUser: false)).Task.Unwrap();
    }

    private static async Task ShowOfferAsync(AppUpdateOffer offer, bool fromUser)
    {
        var m = offer.Manifest;
        var notes = string.IsNullOrWhiteSpace(m.ReleaseNotes)
            ? "Доступна новая версия."
            : m.ReleaseNotes.Trim();
        var title = offer.ForceUpdate
            ? $"Требуется обновление {m.VersionName}"
            : $"Доступно обновление {m.VersionName}";

        var window = new Window
        {
            Title = title,
            Width = 440,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
            Topmost = true,
        };

        var host = MenuDialogShell.Attach(
            window,
            title,
            "Information.svg",
            showSave: true,
            offer.ForceUpdate ? "Выход" : "Позже",
            "Скачать и установить",
            440);

        // The range is 0 to 1, so the download service is expected to report progress as a
        // fraction, for example 0.5 for half done.
        var progress = new ProgressBar
        {
            Height = 8,
            Minimum = 0,
            Maximum = 1,
            Value = 0,
            Margin = new Thickness(0, 12, 0, 0),
            Visibility = Visibility.Collapsed,
        };

        MenuDialogShell.AddBody(
            host,
            new TextBlock
            {
                Text = $"Текущая: {offer.LocalVersionName}  →  новая: {m.VersionName}",
                Margin = new Thickness(0, 0, 0, 8),
                TextWrapping = TextWrapping.Wrap,
            },
            new TextBlock
            {
                Text = notes,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 4),
            },
            progress);

        // These locals are captured by the save handler and the Closing handler. They form the
        // dialog's shared state.
        var downloading = false;
        var launchedSetup = false;
        var cancel = new CancellationTokenSource();

        host.OnSaveAsync = async () =>
        {
            // Ignores repeated clicks while a download is running. On failure the flag is reset,
            // so the user can retry.
            if (downloading) return;
            downloading = true;
            progress.Visibility = Visibility.Visible;
            host.SetStatus("Скачивание установщика…", isError: false);
            try
            {
                var svc = App.Services.GetRequiredService<AppUpdateService>();
                // Progress<T> captures the UI synchronization context it is created on, so the bar
                // is updated on the UI thread.
                var reporter = new Progress<double>(p => progress.Value = p);
                await svc.DownloadAndLaunchSetupAsync(offer, reporter, cancel.Token);
                // Set before Shutdown so that the Closing handler, which runs as the app closes
                // this window, does nothing.
                launchedSetup = true;
                host.SetStatus("Установщик запущен. Приложение закроется.", isError: false);
                // The short pause lets the status text render before the app shuts down.
                await Task.Delay(400);
                Application.Current.Shutdown();
            }
            catch (Exception ex)
            {
                AppLog.Warn("update", "download/install", ex);
                host.SetStatus(ex.Message, isError: true);
                downloading = false;
            }
        };

        window.Closing += (_, args) =>
        {
            if (launchedSetup)
                return;
            // When the update is forced, closing the dialog any way other than the launched setup
            // exits the app.
            if (offer.ForceUpdate)
            {
                Application.Current.Shutdown();
                return;
            }
            // Cancels any download in progress through the shared token.
            cancel.Cancel();
            // Only dismissals of background offers are remembered. A user check always shows the
            // offer again.
            if (!fromUser)
            {
                try
                {
                    App.Services.GetRequiredService<AppUpdateService>().RememberDismiss(offer);
                }
                catch { /* ignore */ }
            }
        };

        window.ShowDialog();
        await Task.CompletedTask;
    }
}
