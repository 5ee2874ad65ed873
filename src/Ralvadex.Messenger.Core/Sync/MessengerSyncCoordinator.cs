/*
 * A process-wide Shared instance drops repeat new-message events for the same chat and message
 * within 300 ms, and debounces chat list refreshes so only the last request in a 2.5 s window
 * runs.
 */
using System.Collections.Concurrent;
namespace Ralvadex.Messenger.Core.Sync;
public sealed class MessengerSyncCoordinator
{
    public static MessengerSyncCoordinator Shared { get; } = new();
    private readonly ConcurrentDictionary<string, long> _lastNewMessageAtMs = new(StringComparer.Ordinal);
    private readonly object _listGate = new();
    private CancellationTokenSource? _listDebounce;
    private const int NewMessageDedupeMs = 300;
    private const int ChatsListDebounceMs = 2500;
    private const int DedupeMapCap = 256;
    public bool TryAcceptNewMessage(long chatId, long messageId)
    {
        // Non-positive ids are always accepted and never tracked.
        if (chatId <= 0 || messageId <= 0)
        {
            return true;
        }
        var key = $"{chatId}:{messageId}";
        var now = Environment.TickCount64;
        lock (_lastNewMessageAtMs)
        {
            // Example: a key seen at 1000 ms and again at 1200 ms is rejected. At 1400 ms it is
            // accepted and restamped. A rejected event leaves the earlier stamp in place.
            if (_lastNewMessageAtMs.TryGetValue(key, out var prev) && now - prev < NewMessageDedupeMs)
            {
                return false;
            }
            _lastNewMessageAtMs[key] = now;
        }
        // Once more than 256 keys exist, entries older than 1200 ms are removed. Recent ones stay,
        // so the map can still exceed the cap.
        if (_lastNewMessageAtMs.Count > DedupeMapCap)
        {
            var staleBefore = now - NewMessageDedupeMs * 4;
            foreach (var stale in _lastNewMessageAtMs)
            {
                if (stale.Value < staleBefore)
                {
                    _lastNewMessageAtMs.TryRemove(stale.Key, out _);
                }
            }
        }
        return true;
    }
    public void ScheduleChatsListRefresh(Func<Task> refresh)
    {
        CancellationTokenSource cts;
        lock (_listGate)
        {
            // Cancelling stops only a pending delay. A refresh that has already started keeps
            // running.
            _listDebounce?.Cancel();
            cts = new CancellationTokenSource();
            _listDebounce = cts;
        }
        _ = RunDebouncedAsync(refresh, cts.Token);
    }
    /// <summary>
    /// Failures from the refresh are swallowed along with cancellation.
    /// </summary>
    private static async Task RunDebouncedAsync(Func<Task> refresh, CancellationToken ct)
    {
        try
        {
            await Task.Delay(ChatsListDebounceMs, ct);
            await refresh().ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
        catch
        {
        }
    }
}
