/*
 * Persists message reminders to a JSON file and raises a toast for each one when it falls due.
 * Clicking the toast calls back to open that chat message. Entries are keyed by chat and message
 * id and guarded by a lock, and each write saves the whole set to disk. Timers live on the WPF
 * dispatcher. Reminders loaded at construction are armed only after Bind provides the toast
 * service and the open callback. Schedule or Bind can arm them, but only once an Application
 * exists.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
namespace Ralvadex.Messenger.App.Services;
public sealed class MessageReminderWatchdog
{
    public record Entry(long ChatId, long MessageId, long TriggerAtMs, string? Body);

    private readonly string _path;
    private readonly object _gate = new();
    private readonly Dictionary<string, Entry> _entries = new(StringComparer.Ordinal);
    private readonly Dictionary<string, DispatcherTimer> _timers = new(StringComparer.Ordinal);
    private ToastService? _toasts;
    private Action<long, long>? _onOpen;

    private MessageReminderWatchdog()
    {
        _path = Ralvadex.Messenger.Core.AppIdentity.Combine("message_reminders.json");
        Load();
    }

    /// <summary>
    /// This single shared instance reads the saved reminders when it is first used.
    /// </summary>
    public static MessageReminderWatchdog Shared { get; } = new();

    public void Bind(ToastService toasts, Action<long, long> onOpenChatMessage)
    {
        _toasts = toasts;
        _onOpen = onOpenChatMessage;
        // Saved reminders are armed here, and any that are already overdue fire right away.
        RescheduleAll();
    }

    /// <summary>
    /// The key has the form chat:message, so Key(5, 42) is "5:42".
    /// </summary>
    public static string Key(long chatId, long messageId) => $"{chatId}:{messageId}";

    public long? GetTriggerAtMs(long chatId, long messageId)
    {
        lock (_gate)
            return _entries.TryGetValue(Key(chatId, messageId), out var e) ? e.TriggerAtMs : null;
    }

    public void Schedule(long chatId, long messageId, DateTimeOffset triggerAt, string? body)
    {
        var key = Key(chatId, messageId);
        // Stored as Unix milliseconds, so the JSON stays independent of time zones.
        var entry = new Entry(chatId, messageId, triggerAt.ToUnixTimeMilliseconds(), body);
        lock (_gate)
        {
            // Scheduling the same message again replaces its entry, and ArmTimer replaces its
            // timer.
            _entries[key] = entry;
            SaveUnlocked();
        }

        ArmTimer(entry);
    }

    public void Cancel(long chatId, long messageId)
    {
        var key = Key(chatId, messageId);
        lock (_gate)
        {
            _entries.Remove(key);
            SaveUnlocked();
        }

        if (_timers.TryGetValue(key, out var timer))
        {
            timer.Stop();
            _timers.Remove(key);
        }
    }

    private void RescheduleAll()
    {
        List<Entry> snapshot;
        lock (_gate)
            snapshot = _entries.Values.ToList();
        foreach (var entry in snapshot)
            ArmTimer(entry);
    }

    /// <summary>
    /// Runs through BeginInvoke, so timers are created and used only on the UI thread. With no
    /// Application nothing is armed, but the entry stays saved.
    /// </summary>
    private void ArmTimer(Entry entry)
    {
        var key = Key(entry.ChatId, entry.MessageId);
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null)
            return;

        dispatcher.BeginInvoke(new Action(() =>
        {
            // An older timer for the same key is stopped so that at most one is live per reminder.
            if (_timers.TryGetValue(key, out var existing))
            {
                existing.Stop();
                _timers.Remove(key);
            }

            var due = DateTimeOffset.FromUnixTimeMilliseconds(entry.TriggerAtMs);
            var remaining = due - DateTimeOffset.UtcNow;
            if (remaining <= TimeSpan.Zero)
            {
                Fire(entry);
                return;
            }

            // Long waits are capped at one day. The tick then checks whether the reminder is due
            // and re-arms if not. For example, a reminder 3 days away takes three one-day ticks.
            if (remaining > TimeSpan.FromDays(1))
                remaining = TimeSpan.FromDays(1);

            var timer = new DispatcherTimer { Interval = remaining };
            timer.Tick += (_, _) =>
            {
                timer.Stop();
                _timers.Remove(key);
                if (DateTimeOffset.UtcNow >= due)
                    Fire(entry);
                else
                    ArmTimer(entry);
            };
            _timers[key] = timer;
            timer.Start();
        }));
    }

    private void Fire(Entry entry)
    {
        // The entry is removed and saved before the toast is shown, so a reminder fires at most
        // once and does not come back after a restart.
        Cancel(entry.ChatId, entry.MessageId);
        var body = string.IsNullOrWhiteSpace(entry.Body) ? "Напоминание о сообщении" : entry.Body;
        _toasts?.ShowMessageToast("Напоминание", body, () =>
            _onOpen?.Invoke(entry.ChatId, entry.MessageId));
    }

    private void Load()
    {
        try
        {
            if (!File.Exists(_path)) return;
            // A missing, empty or unreadable file leaves the store empty. Duplicate keys keep the
            // last entry.
            var list = JsonSerializer.Deserialize<List<Entry>>(File.ReadAllText(_path));
            if (list is null) return;
            foreach (var e in list)
                _entries[Key(e.ChatId, e.MessageId)] = e;
        }
        catch { }
    }

    /// <summary>
    /// Callers hold _gate. Write errors are ignored.
    /// </summary>
    private void SaveUnlocked()
    {
        try
        {
            File.WriteAllText(_path, JsonSerializer.Serialize(_entries.Values.ToList()));
        }
        catch { }
    }
}
