/*
 * Starts and stops the WPF messenger client. Startup installs crash logging, shows a splash
 * screen, builds a dependency-injection container of mostly singleton services, and wires the
 * image cache, tray, reminders and system power and network events to those services. It then
 * either restores a saved session (validate it, start the server-sent-events stream, show
 * contacts) or shows the login window. Power and network events feed a debounced, rate-limited
 * forced reconnect of the event stream. OnExit unsubscribes those handlers and stops the stream
 * and tray.
 */
using System.Net.Http;
using Ralvadex.Messenger.Api;
using Ralvadex.Messenger.App.Services;
using Ralvadex.Messenger.App.ViewModels;
using Ralvadex.Messenger.App.Windows;
using Ralvadex.Messenger.Core.Cache;
using Ralvadex.Messenger.Core.Logging;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using System.Net.NetworkInformation;

namespace Ralvadex.Messenger.App;

public partial class App : System.Windows.Application
{
    /// <summary>
    /// Assigned once in OnStartup after the container is built. Static so that static helpers and
    /// system event handlers can resolve services. It is null until then, which is why OnExit uses
    /// the null-conditional form.
    /// </summary>
    public static IServiceProvider Services { get; private set; } = null!;

    /// <summary>
    /// The second try has no catch, so a startup failure only runs the finally. Because the method
    /// is async void, the exception then surfaces on the dispatcher, where the handler from
    /// InstallCrashHooks logs it.
    /// </summary>
    protected override async void OnStartup(System.Windows.StartupEventArgs e)
    {
        // Installed first so that anything thrown later during startup reaches the log handlers.
        InstallCrashHooks();
        AppLog.Init(ReadVersion());
        AppLog.Info("app", $"args=[{string.Join(' ', e.Args)}]");
        AppUserModelId.SetProcessDefault("Dranelor.Desktop");
        base.OnStartup(e);

        SplashWindow? splash = null;
        try
        {
            splash = new SplashWindow();
            splash.Show();
            // Yielding at Render priority lets the dispatcher paint the splash before the
            // synchronous container setup below blocks the UI thread.
            await System.Windows.Threading.Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.Render);
        }
        catch (Exception ex)
        {
            AppLog.Warn("app", "Splash show", ex);
            // A failed splash is not fatal; null makes the finally skip Close.
            splash = null;
        }

        try
        {
            var services = new ServiceCollection();
            services.AddSingleton<SessionStore>();
            services.AddSingleton<JsonDiskCache>();
            services.AddSingleton<WindowGeometryStore>();
            services.AddSingleton<WindowManager>();
            services.AddSingleton<TrayService>();
            services.AddSingleton<ToastService>();
            services.AddSingleton<DeepLinkService>();
            services.AddSingleton<AppUpdateService>();
            services.AddSingleton<SmileCatalog>();

            // BffClient and the SSE client both request this named client, so they share this
            // handler configuration.
            services.AddHttpClient("bff").ConfigurePrimaryHttpMessageHandler(() =>
                new HttpClientHandler { AllowAutoRedirect = true });

            services.AddSingleton(sp =>
            {
                var factory = sp.GetRequiredService<IHttpClientFactory>();
                var session = sp.GetRequiredService<SessionStore>();
                return new BffClient(factory.CreateClient("bff"), session);
            });

            // The SSE client gets a delegate that creates a new "bff" client on each call, plus a
            // callback that runs BffClient.RefreshAsync, instead of a single client instance.
            services.AddSingleton(sp =>
            {
                var session = sp.GetRequiredService<SessionStore>();
                var factory = sp.GetRequiredService<IHttpClientFactory>();
                var api = sp.GetRequiredService<BffClient>();
                return new MessengerSseClient(
                    session,
                    () => factory.CreateClient("bff"),
                    ct => api.RefreshAsync(ct));
            });

            services.AddTransient<LoginViewModel>();
            services.AddSingleton<ContactListViewModel>();
            // A delegate that builds a new view model for each chat while sharing the singleton
            // API client, session and disk cache.
            services.AddSingleton<ChatSessionViewModel.Factory>(sp =>
                chat => new ChatSessionViewModel(
                    chat,
                    sp.GetRequiredService<BffClient>(),
                    sp.GetRequiredService<SessionStore>(),
                    sp.GetRequiredService<JsonDiskCache>()));
            services.AddTransient<LoginWindow>();
            services.AddTransient<ContactListWindow>();
            services.AddTransient<MainShellWindow>();

            Services = services.BuildServiceProvider();

            var session = Services.GetRequiredService<SessionStore>();
            // Runs after SessionStore exists; it overrides BaseUrl only when the settings file
            // supplies a non-blank value.
            TryLoadBaseUrl(session);
            AppLog.Info("app", $"baseUrl={session.State.BaseUrl} hasSession={session.State.HasSession} uin={session.State.Uin}");
            // These lambdas read session.State on every call, so later base-URL or token changes
            // reach the image cache. The auth header is null while the access token is blank.
            HttpImageCache.Shared.ApiBaseUrlProvider = () => session.State.BaseUrl;
            HttpImageCache.Shared.AuthHeaderProvider = () =>
                string.IsNullOrWhiteSpace(session.State.AccessToken) ? null : session.State.Bearer;

            var smileCatalog = Services.GetRequiredService<SmileCatalog>();
            _ = smileCatalog.WarmFromAssetsAsync();

            var tray = Services.GetRequiredService<TrayService>();
            tray.Initialize();

            var windows = Services.GetRequiredService<WindowManager>();
            var sse = Services.GetRequiredService<MessengerSseClient>();
            sse.ConnectionChanged += state => AppLog.Info("sse", $"connection={state}");
            var deepLink = Services.GetRequiredService<DeepLinkService>();

            var toasts = Services.GetRequiredService<ToastService>();
            MessageReminderWatchdog.Shared.Bind(toasts, (chatId, messageId) =>
            {
                AppLog.Info("reminder", $"open chat={chatId} msg={messageId}");
                // Fire-and-forget; OpenChatFromReminderAsync catches and logs its own failures.
                _ = OpenChatFromReminderAsync(chatId, windows);
            });

            // Subscribed only after Services is assigned, because the handlers resolve services
            // from it.
            SystemEvents.PowerModeChanged += OnPowerModeChanged;
            NetworkChange.NetworkAddressChanged += OnNetworkAddressChanged;
            NetworkChange.NetworkAvailabilityChanged += OnNetworkAvailabilityChanged;

            // Restore order: GetMe validates the stored tokens first. A device-registration
            // failure is only logged. The stream starts before the contact list loads. A failure
            // in any other step falls to the catch, which returns the app to the login screen.
            if (session.State.HasSession)
            {
                try
                {
                    await Services.GetRequiredService<BffClient>().GetMeAsync();
                    AppLog.Info("auth", "GetMe ok");
                    try
                    {
                        await Services.GetRequiredService<BffClient>().RegisterDeviceAsync(deviceLabel: null);
                    }
                    catch (Exception ex)
                    {
                        AppLog.Warn("auth", "RegisterDevice", ex);
                    }
                    sse.Start();
                    await Services.GetRequiredService<ContactListViewModel>().InitializeAsync();
                    windows.ShowContactList();
                    // Only the first command-line argument is treated as a deep link, and only
                    // when a session was restored.
                    if (e.Args.Length > 0)
                        await deepLink.HandleAsync(e.Args[0]);
                    _ = smileCatalog.EnsureLoadedAsync();
                    _ = AppUpdateUi.CheckInBackgroundAsync();
                }
                catch (Exception ex)
                {
                    AppLog.Error("auth", "session restore failed → login", ex);
                    sse.Stop();
                    session.ClearTokens();
                    // Resets the singleton contact list so a later login initializes it again.
                    Services.GetRequiredService<ContactListViewModel>().InvalidateInitialization();
                    windows.ShowLogin();
                }
            }
            else
            {
                windows.ShowLogin();
                _ = smileCatalog.EnsureLoadedAsync();
                _ = AppUpdateUi.CheckInBackgroundAsync();
            }
        }
        finally
        {
            if (splash is not null)
            {
                // Close errors are swallowed so they cannot replace a startup exception.
                try { splash.Close(); } catch { }
            }
        }
    }

    /// <summary>
    /// MinValue guarantees the first forced reconnect passes the 5-second check.
    /// </summary>
    private DateTime _lastForcedReconnectUtc = DateTime.MinValue;
    /// <summary>
    /// Holds the token source of the pending debounce; each new schedule swaps it and cancels the
    /// previous one.
    /// </summary>
    private System.Threading.CancellationTokenSource? _reconnectDebounce;

    protected override void OnExit(System.Windows.ExitEventArgs e)
    {
        try
        {
            AppLog.Info("app", $"OnExit code={e.ApplicationExitCode}");
            SystemEvents.PowerModeChanged -= OnPowerModeChanged;
            NetworkChange.NetworkAddressChanged -= OnNetworkAddressChanged;
            NetworkChange.NetworkAvailabilityChanged -= OnNetworkAvailabilityChanged;
            // Cancels any pending debounced reconnect before the stream is stopped.
            _reconnectDebounce?.Cancel();
            Services?.GetService<MessengerSseClient>()?.Stop();
            Services?.GetService<TrayService>()?.Dispose();
        }
        catch (Exception ex)
        {
            AppLog.Warn("app", "OnExit cleanup", ex);
        }

        AppLog.Shutdown();
        base.OnExit(e);
    }

    private void InstallCrashHooks()
    {
        DispatcherUnhandledException += (_, args) =>
        {
            AppLog.Error("ui", "DispatcherUnhandledException", args.Exception);
            try
            {
                System.Windows.MessageBox.Show(
                    $"Ошибка UI записана в лог.\n\n{args.Exception.GetType().Name}: {args.Exception.Message}\n\nЛоги: {AppLog.LogsDirectory}",
                    "Dranelor",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Warning);
                // Marking the exception handled keeps the app running after the message. If the
                // message box itself throws, Handled stays false and WPF applies its default crash
                // behaviour.
                args.Handled = true;
            }
            catch
            {
                args.Handled = false;
            }
        };

        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            // ExceptionObject need not be an Exception; in that case null is logged.
            var ex = args.ExceptionObject as Exception;
            AppLog.Error("app", $"UnhandledException isTerminating={args.IsTerminating}", ex);
        };

        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            AppLog.Error("task", "UnobservedTaskException", args.Exception);
            // Marking it observed stops the runtime from escalating the unobserved exception.
            args.SetObserved();
        };
    }

    private void OnPowerModeChanged(object sender, PowerModeChangedEventArgs e)
    {
        AppLog.Info("power", $"PowerMode={e.Mode}");
        // Only Resume schedules a reconnect, and it includes a token refresh; other power modes
        // are only logged.
        if (e.Mode == PowerModes.Resume)
            ScheduleForcedReconnect(refreshSession: true);
    }

    private void OnNetworkAddressChanged(object? sender, EventArgs e)
    {
        AppLog.Info("net", "NetworkAddressChanged");
        // An address change reconnects without refreshing tokens.
        ScheduleForcedReconnect(refreshSession: false);
    }

    private void OnNetworkAvailabilityChanged(object? sender, NetworkAvailabilityEventArgs e)
    {
        AppLog.Info("net", $"NetworkAvailability isAvailable={e.IsAvailable}");
        // Only the transition to available schedules a reconnect; losing the network is just
        // logged.
        if (e.IsAvailable)
            ScheduleForcedReconnect(refreshSession: true);
    }

    private void ScheduleForcedReconnect(bool refreshSession)
    {
        try
        {
            var session = Services.GetService<SessionStore>();
            // Without a session there is no stream to reconnect, so the event is ignored.
            if (session is null || !session.State.HasSession) return;

            var cts = new System.Threading.CancellationTokenSource();
            // Exchange installs the new source and cancels the old one in a single step. The
            // cancelled task's delay throws and it returns. Example: three events within 800 ms
            // result in only the last reconnecting.
            Interlocked.Exchange(ref _reconnectDebounce, cts)?.Cancel();
            _ = DebouncedReconnectAsync(refreshSession, cts.Token);
        }
        catch (Exception ex)
        {
            AppLog.Warn("net", "ScheduleForcedReconnect", ex);
        }
    }

    private async Task DebouncedReconnectAsync(bool refreshSession, System.Threading.CancellationToken ct)
    {
        try
        {
            // Waiting 800 ms collapses bursts of network events into one attempt.
            await Task.Delay(800, ct);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        var now = DateTime.UtcNow;
        // Rate limit. Example: events at t=0 s and t=3 s fire at 0.8 s and 3.8 s. The second sees
        // 3.0 s elapsed, which is under 5, so it is dropped, together with its refreshSession
        // flag.
        if ((now - _lastForcedReconnectUtc).TotalSeconds < 5) return;
        _lastForcedReconnectUtc = now;

        try
        {
            AppLog.Info("net", $"ForceReconnect refreshSession={refreshSession}");
            var sse = Services.GetRequiredService<MessengerSseClient>();
            var api = Services.GetRequiredService<BffClient>();
            if (refreshSession)
            {
                try
                {
                    // A failed refresh is only logged; the reconnect still proceeds with the
                    // current tokens.
                    await api.RefreshAsync(ct);
                }
                catch (Exception ex)
                {
                    AppLog.Warn("auth", "Refresh on reconnect", ex);
                }
            }

            sse.ForceReconnect();
        }
        catch (Exception ex)
        {
            AppLog.Warn("net", "DebouncedReconnect", ex);
        }
    }

    private static async Task OpenChatFromReminderAsync(long chatId, WindowManager windows)
    {
        try
        {
            // Fetches the whole chat list to find the chat by id. An unknown id or any error falls
            // back to the contact list.
            var chats = await Services.GetRequiredService<BffClient>().GetChatsAsync();
            var chat = chats.FirstOrDefault(c => c.Id == chatId);
            if (chat is not null)
                windows.OpenOrFocusChat(chat);
            else
                windows.ShowContactList();
        }
        catch (Exception ex)
        {
            AppLog.Warn("reminder", $"OpenChatFromReminder chat={chatId}", ex);
            windows.ShowContactList();
        }
    }

    /// <summary>
    /// Reads appsettings.json beside the executable. A missing file, invalid JSON, or a missing or
    /// blank BaseUrl leaves the existing value unchanged.
    /// </summary>
    private static void TryLoadBaseUrl(SessionStore session)
    {
        try
        {
            var path = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
            if (!File.Exists(path)) return;
            using var doc = System.Text.Json.JsonDocument.Parse(File.ReadAllText(path));
            if (doc.RootElement.TryGetProperty("BaseUrl", out var el))
            {
                var value = el.GetString();
                if (!string.IsNullOrWhiteSpace(value))
                    session.State.BaseUrl = value!;
            }
        }
        catch (Exception ex)
        {
            AppLog.Warn("app", "TryLoadBaseUrl", ex);
        }
    }

    /// <summary>
    /// Returns the trimmed contents of the VERSION file, or "?" when the file is missing or
    /// unreadable.
    /// </summary>
    private static string ReadVersion()
    {
        try
        {
            var versionPath = Path.Combine(AppContext.BaseDirectory, "VERSION");
            if (File.Exists(versionPath))
                return File.ReadAllText(versionPath).Trim();
        }
        catch
        {
            // ignore
        }
        return "?";
    }
}
