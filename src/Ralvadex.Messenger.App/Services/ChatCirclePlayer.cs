/*
 * Plays a video through LibVLC into a WPF WriteableBitmap by having LibVLC render into memory.
 * LibVLC calls Format to choose the frame size and allocate an unmanaged buffer, Lock to get that
 * buffer for each frame, and Display once a frame is ready; Display copies the frame out, and the
 * copy is written to the bitmap on the dispatcher. _gate guards the buffer and its dimensions
 * across LibVLC's threads. The _gen counter, bumped by every Play and Stop, lets queued callbacks
 * from an earlier playback discard themselves.
 */
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using LibVLCSharp.Shared;

namespace Ralvadex.Messenger.App.Services;

internal sealed class ChatCirclePlayer : IDisposable
{
    private readonly Dispatcher _dispatcher;
    private readonly LibVLCSharp.Shared.MediaPlayer.LibVLCVideoFormatCb _format;
    private readonly LibVLCSharp.Shared.MediaPlayer.LibVLCVideoCleanupCb _cleanup;
    private readonly LibVLCSharp.Shared.MediaPlayer.LibVLCVideoLockCb _lock;
    private readonly LibVLCSharp.Shared.MediaPlayer.LibVLCVideoDisplayCb _display;
    private LibVLCSharp.Shared.MediaPlayer? _player;
    private Media? _media;
    private IntPtr _buffer;
    private int _width, _height, _pitch;
    private int _gen;
    private bool _disposed;
    private int _paintQueued;
    private readonly object _gate = new();

    public ChatCirclePlayer(Dispatcher dispatcher)
    {
        _dispatcher = dispatcher;
        // The delegates are held in fields so they stay referenced, and are not collected, while
        // native code may still call them.
        _format = Format;
        _cleanup = Cleanup;
        _lock = Lock;
        _display = Display;
    }

    public WriteableBitmap? Bitmap { get; private set; }
    public event Action? FrameReady;
    public event Action? Ended;
    public event Action<string>? Failed;

    public long Time => _player?.Time ?? 0;
    public long Length => _player?.Length ?? 0;
    /// <summary>
    /// Reports whether a player exists, not whether it is advancing; it stays true after Ended
    /// until Stop is called.
    /// </summary>
    public bool IsPlaying => _player is not null;

    public void Play(string path)
    {
        Stop();
        // Each event handler captures this generation, so events from a player that has since been
        // replaced are dropped.
        var gen = ++_gen;
        var lib = ChatLibVlc.Instance;
        var player = new LibVLCSharp.Shared.MediaPlayer(lib) { Volume = 100 };
        player.SetVideoFormatCallbacks(_format, _cleanup);
        player.SetVideoCallbacks(_lock, null, _display);
        player.EndReached += (_, _) =>
        {
            if (gen != _gen) return;
            _dispatcher.BeginInvoke(() => Ended?.Invoke());
        };
        player.EncounteredError += (_, _) =>
        {
            if (gen != _gen) return;
            _dispatcher.BeginInvoke(() => Failed?.Invoke("LibVLC"));
        };
        var media = new Media(lib, path);
        _player = player;
        _media = media;
        player.Play(media);
    }

    public void Stop()
    {
        _gen++;
        var player = _player;
        var media = _media;
        _player = null;
        _media = null;
        try { player?.Stop(); } catch { }
        player?.Dispose();
        media?.Dispose();
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        Stop();
        lock (_gate) FreeBuffer();
    }

    private uint Format(ref IntPtr opaque, IntPtr chroma, ref uint width, ref uint height, ref uint pitches, ref uint lines)
    {
        ReadOnlySpan<byte> rv32 = "RV32"u8;
        Marshal.Copy(rv32.ToArray(), 0, chroma, 4);
        // Asks for 4 bytes per pixel: a width of 320 gives a pitch of 1280 and a buffer of
        // 1280*height bytes. Returning 0 for a zero size refuses the format.
        pitches = width * 4;
        lines = height;
        var w = (int)width;
        var h = (int)height;
        var p = (int)pitches;
        if (w <= 0 || h <= 0) return 0;
        lock (_gate)
        {
            // Any earlier buffer is freed before a new one is allocated, so a size change replaces
            // it.
            FreeBuffer();
            _width = w;
            _height = h;
            _pitch = p;
            _buffer = Marshal.AllocHGlobal(p * h);
        }
        var gen = _gen;
        // The bitmap is created on the dispatcher thread that owns WPF objects; FrameReady tells
        // listeners a new Bitmap instance exists.
        _dispatcher.BeginInvoke(() =>
        {
            if (gen != _gen) return;
            Bitmap = new WriteableBitmap(w, h, 96, 96, PixelFormats.Bgra32, null);
            FrameReady?.Invoke();
        });
        return 1;
    }

    private void Cleanup(ref IntPtr opaque) { lock (_gate) FreeBuffer(); }

    private IntPtr Lock(IntPtr opaque, IntPtr planes)
    {
        lock (_gate)
        {
            Marshal.WriteIntPtr(planes, _buffer);
            return _buffer;
        }
    }

    private void Display(IntPtr opaque, IntPtr picture)
    {
        int w, h;
        byte[] copy;
        int pitch;
        lock (_gate)
        {
            // The frame is copied under the lock so the buffer cannot be freed or reallocated
            // during the copy.
            if (_buffer == IntPtr.Zero || _width <= 0 || _height <= 0 || _pitch <= 0) return;
            w = _width;
            h = _height;
            pitch = _pitch;
            copy = new byte[pitch * h];
            Marshal.Copy(_buffer, copy, 0, copy.Length);
        }
        // Only one paint is queued at a time; frames arriving while one is pending are skipped,
        // and the pending paint writes its own snapshot.
        if (Interlocked.CompareExchange(ref _paintQueued, 1, 0) != 0)
            return;
        var gen = _gen;
        _dispatcher.BeginInvoke(() =>
        {
            Interlocked.Exchange(ref _paintQueued, 0);
            // Skips the write when a newer playback has started, or when the bitmap does not exist
            // yet or has a different size, since it is created asynchronously after Format.
            if (gen != _gen || Bitmap is not { } bmp ||
                bmp.PixelWidth != w || bmp.PixelHeight != h) return;
            bmp.WritePixels(new Int32Rect(0, 0, w, h), copy, pitch, 0);
        });
    }

    private void FreeBuffer()
    {
        if (_buffer == IntPtr.Zero) return;
        Marshal.FreeHGlobal(_buffer);
        _buffer = IntPtr.Zero;
    }
}
