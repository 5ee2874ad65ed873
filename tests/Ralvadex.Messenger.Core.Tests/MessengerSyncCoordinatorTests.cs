/*
 * Checks that a scheduled chats-list refresh is posted to the SynchronizationContext current when
 * it was scheduled, and that it runs there rather than on a pool thread.
 */
using System.Collections.Concurrent;
using Ralvadex.Messenger.Core.Sync;

namespace Ralvadex.Messenger.Core.Tests;

public class MessengerSyncCoordinatorTests
{
    /// <summary>
    /// Queues posted callbacks instead of running them, so the test can drain them on its own
    /// thread.
    /// </summary>
    private sealed class QueueContext : SynchronizationContext
    {
        public readonly BlockingCollection<(SendOrPostCallback, object?)> Queue = new();
        public override void Post(SendOrPostCallback d, object? state) => Queue.Add((d, state));
    }

    [Fact]
    public void Chats_list_refresh_runs_on_the_scheduling_thread()
    {
        var context = new QueueContext();
        var previous = SynchronizationContext.Current;
        SynchronizationContext.SetSynchronizationContext(context);
        try
        {
            var coordinator = new MessengerSyncCoordinator();
            var runs = new List<int>();

            coordinator.ScheduleChatsListRefresh(() => { runs.Add(Environment.CurrentManagedThreadId); return Task.CompletedTask; });
            // Runs queued callbacks until the refresh has run, or until nothing arrives for ten
            // seconds, after which the assert fails.
            while (runs.Count == 0 && context.Queue.TryTake(out var work, TimeSpan.FromSeconds(10)))
                work.Item1(work.Item2);

            Assert.Equal([Environment.CurrentManagedThreadId], runs);
        }
        finally
        {
            // Restores the earlier context so other tests on this thread are not affected.
            SynchronizationContext.SetSynchronizationContext(previous);
        }
    }
}
