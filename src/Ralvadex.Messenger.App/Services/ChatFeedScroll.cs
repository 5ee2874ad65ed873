/*
 * Tracks whether the chat feed is scrolling: NoteMotion sets the flag and restarts a 160 ms
 * background timer, and OnQuiet clears the flag once no motion arrives within that interval.
 * Changed fires only when the state flips.
 */
using System.Windows;
using System.Windows.Threading;

namespace Ralvadex.Messenger.App.Services;

public static class ChatFeedScroll
{
    private const int QuietMs = 160;
    private static DispatcherTimer? _idle;
    private static bool _scrolling;

    public static bool IsScrolling => _scrolling;
    public static event Action? Changed;

    public static void NoteMotion()
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null) return;
        // Calls from other threads are re-posted to the UI dispatcher, so the flag and the timer
        // are only touched there.
        if (!dispatcher.CheckAccess())
        {
            dispatcher.BeginInvoke((Action)NoteMotion);
            return;
        }
        if (!_scrolling)
        {
            _scrolling = true;
            Changed?.Invoke();
        }
        _idle ??= new DispatcherTimer(DispatcherPriority.Background, dispatcher)
        {
            Interval = TimeSpan.FromMilliseconds(QuietMs),
        };
        // Removing the handler before adding it keeps exactly one handler attached across repeated
        // calls.
        _idle.Tick -= OnQuiet;
        _idle.Tick += OnQuiet;
        _idle.Stop();
        _idle.Start();
    }

    private static void OnQuiet(object? sender, EventArgs e)
    {
        _idle?.Stop();
        if (!_scrolling) return;
        _scrolling = false;
        Changed?.Invoke();
    }
}
