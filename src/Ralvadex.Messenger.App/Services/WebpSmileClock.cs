/*
 * Drives every registered animated smile from one 40 ms DispatcherTimer at render priority on the
 * application dispatcher. Targets are held weakly, so a collected target drops out at the next
 * scan. A target also drops out when its TickMotion returns false, and the timer stops once the
 * list is empty. Subscribe and Unsubscribe move themselves onto the dispatcher thread, so the list
 * and the timer are only touched there.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Threading;

namespace Ralvadex.Messenger.App.Services;

/// <summary>One dispatcher tick for every animated static webp smile on screen.</summary>
internal static class WebpSmileClock
{
    private static readonly List<WeakReference<ISmileFrameTarget>> Targets = new();
    private static DispatcherTimer? _timer;
    /// <summary>
    /// Makes sure the Tick handler is attached once, even though EnsureTimer runs on every
    /// Subscribe.
    /// </summary>
    private static bool _timerHooked;

    public static void Subscribe(ISmileFrameTarget target)
    {
        // With no application dispatcher, subscribing does nothing.
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null)
        {
            return;
        }

        if (!dispatcher.CheckAccess())
        {
            dispatcher.Invoke(() => Subscribe(target));
            return;
        }

        // The backward scan lets RemoveAt work without skipping entries. It prunes dead references
        // and avoids registering a target twice, while still restarting a stopped timer.
        for (var i = Targets.Count - 1; i >= 0; i--)
        {
            if (!Targets[i].TryGetTarget(out var currentTarget))
            {
                Targets.RemoveAt(i);
                continue;
            }

            if (ReferenceEquals(currentTarget, target))
            {
                EnsureTimer(dispatcher);
                return;
            }
        }

        Targets.Add(new WeakReference<ISmileFrameTarget>(target));
        EnsureTimer(dispatcher);
    }

    public static void Unsubscribe(ISmileFrameTarget target)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null)
        {
            return;
        }

        if (!dispatcher.CheckAccess())
        {
            dispatcher.Invoke(() => Unsubscribe(target));
            return;
        }

        for (var i = Targets.Count - 1; i >= 0; i--)
        {
            // Unsubscribe also prunes entries whose targets have been collected.
            if (!Targets[i].TryGetTarget(out var currentTarget) || ReferenceEquals(currentTarget, target))
            {
                Targets.RemoveAt(i);
            }
        }

        if (Targets.Count == 0)
        {
            _timer?.Stop();
        }
    }

    private static void EnsureTimer(Dispatcher dispatcher)
    {
        // Created on the first subscribe and bound to that dispatcher; later calls reuse it.
        _timer ??= new DispatcherTimer(DispatcherPriority.Render, dispatcher)
        {
            Interval = TimeSpan.FromMilliseconds(40),
        };
        if (!_timerHooked)
        {
            _timerHooked = true;
            _timer.Tick += (_, _) =>
            {
                // One timestamp is shared by every target within a tick.
                var now = Environment.TickCount64;
                for (var i = Targets.Count - 1; i >= 0; i--)
                {
                    // A target removed here after returning false must Subscribe again to resume.
                    if (!Targets[i].TryGetTarget(out var target) || !target.TickMotion(now))
                    {
                        Targets.RemoveAt(i);
                    }
                }

                if (Targets.Count == 0)
                {
                    _timer.Stop();
                }
            };
        }

        if (!_timer.IsEnabled)
        {
            _timer.Start();
        }
    }
}
