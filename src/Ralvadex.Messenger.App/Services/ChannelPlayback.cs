/*
 * Shares one WPF MediaPlayer for channel audio messages, tracking which audio key is loaded,
 * whether it plays, and which video key is shown. Starting audio hides any shown video, and
 * showing a video stops audio. Every state change raises Changed, and a 200 ms timer keeps raising
 * it while audio plays, so listeners can refresh Position. The player event hooks and the timer
 * start on the first ToggleAudio.
 */
using System.Windows.Media;
using System.Windows.Threading;

namespace Ralvadex.Messenger.App.Services;

public static class ChannelPlayback
{
    private static readonly MediaPlayer Player = new();
    private static readonly DispatcherTimer Timer = new() { Interval = TimeSpan.FromMilliseconds(200) };
    private static bool _timerHooked;

    public static string? AudioKey { get; private set; }
    public static bool Playing { get; private set; }
    public static string? VideoKey { get; private set; }
    public static event Action? Changed;

    public static TimeSpan Position => Player.Position;
    public static TimeSpan Duration => Player.NaturalDuration.HasTimeSpan ? Player.NaturalDuration.TimeSpan : TimeSpan.Zero;

    public static void ToggleAudio(string key, string path)
    {
        EnsureTimer();
        // Repeating the current key only pauses or resumes. A different key stops the old audio,
        // hides any shown video, and opens the new file.
        if (AudioKey == key)
        {
            if (Playing) { Player.Pause(); Playing = false; } else { Player.Play(); Playing = true; }
            Changed?.Invoke();
            return;
        }
        StopAudio();
        VideoKey = null;
        Player.Open(new Uri(path));
        Player.Play();
        AudioKey = key;
        Playing = true;
        Changed?.Invoke();
    }

    public static void Seek(string key, double fraction)
    {
        // Ignored unless this key is loaded and its length is known; a fraction of 0.25 on a 60 s
        // clip seeks to 15 s, and out-of-range fractions are clamped.
        if (AudioKey != key || !Player.NaturalDuration.HasTimeSpan) return;
        var clamped = Math.Clamp(fraction, 0, 1);
        Player.Position = Player.NaturalDuration.TimeSpan * clamped;
        Changed?.Invoke();
    }

    public static void ShowVideo(string key)
    {
        // The current key hides the video; any other key stops audio and becomes the shown video.
        if (VideoKey == key) VideoKey = null;
        else { StopAudio(); VideoKey = key; }
        Changed?.Invoke();
    }

    /// <summary>
    /// Does not raise Changed itself; ToggleAudio, ShowVideo and the failure handler raise it after
    /// calling this.
    /// </summary>
    public static void StopAudio()
    {
        Player.Stop();
        Player.Close();
        AudioKey = null;
        Playing = false;
    }

    private static void EnsureTimer()
    {
        // The flag keeps the handlers from being attached twice, which would raise Changed more
        // than once per event.
        if (_timerHooked) return;
        _timerHooked = true;
        Player.MediaEnded += (_, _) => { Playing = false; Changed?.Invoke(); };
        Player.MediaFailed += (_, _) => { StopAudio(); Changed?.Invoke(); };
        Timer.Tick += (_, _) => { if (Playing) Changed?.Invoke(); };
        Timer.Start();
    }
}
