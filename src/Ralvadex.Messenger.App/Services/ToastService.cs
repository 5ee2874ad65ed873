using System.Security;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Win32;
using Ralvadex.Messenger.Core;
using Ralvadex.Messenger.Core.Logging;
using Windows.Data.Xml.Dom;
using Windows.UI.Notifications;

namespace Ralvadex.Messenger.App.Services;

/// <summary>
/// Всплывающие уведомления Windows (WinRT) от имени приложения (<see cref="AppIdentity.AppUserModelIdMain"/>).
/// Нажатие на уведомление вызывает обработчик в UI-потоке; в режиме «без звука» уведомление беззвучно.
/// </summary>
public sealed class ToastService
{
    /// <summary>Последние уведомления держатся в памяти: собранное сборщиком мусора не сообщит о нажатии.</summary>
    private const int KeepRecent = 20;

    /// <summary>
    /// Captured at construction, so activation handlers run on this dispatcher even when the toast
    /// event arrives on another thread.
    /// </summary>
    private readonly Dispatcher _dispatcher = Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher;
    private readonly List<ToastNotification> _recent = new();
    private ToastNotifier? _notifier;

    public void ShowMessageToast(string title, string body, Action? onActivated = null)
    {
        try
        {
            var xml = new XmlDocument();
            xml.LoadXml(
                "<toast><visual><binding template=\"ToastGeneric\">" +
                $"<text>{SecurityElement.Escape(title ?? "")}</text>" +
                $"<text>{SecurityElement.Escape(body ?? "")}</text>" +
                "</binding></visual>" +
                (NotificationSettings.Instance.GlobalMode == "silent" ? "<audio silent=\"true\"/>" : "") +
                "</toast>");
            var toast = new ToastNotification(xml);
            // Each outcome (activated, dismissed, failed) removes the toast from _recent, so the
            // list holds only toasts still pending.
            toast.Activated += (_, _) =>
            {
                Forget(toast);
                if (onActivated is not null)
                    _dispatcher.BeginInvoke(onActivated);
            };
            toast.Dismissed += (_, _) => Forget(toast);
            toast.Failed += (_, e) =>
            {
                Forget(toast);
                AppLog.Warn("toast", "failed", e.ErrorCode);
            };
            lock (_recent)
            {
                _recent.Add(toast);
                // With more than 20 pending, the oldest is dropped even if still on screen; a
                // later click on it may then go unreported.
                if (_recent.Count > KeepRecent)
                    _recent.RemoveAt(0);
            }
            (_notifier ??= CreateNotifier()).Show(toast);
        }
        catch (Exception ex)
        {
            AppLog.Warn("toast", $"show '{title}'", ex);
        }
    }

    private void Forget(ToastNotification toast)
    {
        lock (_recent)
            _recent.Remove(toast);
    }

    /// <summary>Программе без пакета Windows показывает уведомления, если её ID записан в HKCU с именем.</summary>
    private static ToastNotifier CreateNotifier()
    {
        var appId = AppIdentity.AppUserModelIdMain;
        // CreateSubKey opens the key if it already exists, so this runs safely on every start.
        using (var key = Registry.CurrentUser.CreateSubKey($@"Software\Classes\AppUserModelId\{appId}"))
            key.SetValue("DisplayName", AppIdentity.ProductDisplayName);
        return ToastNotificationManager.CreateToastNotifier(appId);
    }
}
