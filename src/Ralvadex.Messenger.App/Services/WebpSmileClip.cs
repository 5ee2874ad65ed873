/*
 * Decodes animated WebP smiles into frozen WPF bitmaps with SkiaSharp and keeps them in
 * per-process caches. Load returns every frame with its timing, and Poster returns only the first
 * frame, reusing a cached full clip when one exists. Both methods check the cache under Gate and
 * decline to start a decode while the chat feed is scrolling. They then take DecodeGate so that
 * only one decode runs at a time, and check the cache again. Each cache is capped and evicts the
 * key inserted longest ago. IndexAt maps a clock time onto a frame for looping playback.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SkiaSharp;

namespace Ralvadex.Messenger.App.Services;

/// <summary>
/// Анимированный WebP-смайл: все кадры BGRA + задержки покадрово.
/// </summary>
public sealed class WebpSmileClip
{
    public BitmapSource[] Frames { get; }
    private readonly int[] _ends; // накопленная длительность до каждого кадра, мс
    private readonly int _totalMs;

    /// <summary>
    /// Turns per-frame durations into cumulative end times, replacing zero or negative durations
    /// with 100 ms. For example, [50, 0, 30] becomes end times [50, 150, 180] with a total of 180.
    /// </summary>
    private WebpSmileClip(BitmapSource[] frames, int[] durationsMs)
    {
        Frames = frames;
        _ends = new int[durationsMs.Length];
        var acc = 0;
        for (var i = 0; i < durationsMs.Length; i++)
        {
            var d = durationsMs[i] > 0 ? durationsMs[i] : 100;
            acc += d;
            _ends[i] = acc;
        }
        // The floor of 1 keeps the modulo in IndexAt from dividing by zero when there are no
        // durations.
        _totalMs = Math.Max(1, acc);
    }

    /// <summary>Индекс кадра на момент <paramref name="nowMs"/> (зацикливание по сумме задержек).</summary>
    public int IndexAt(long nowMs)
    {
        if (Frames.Length <= 1) return 0;
        // With end times [50, 150, 180], nowMs 200 gives t=20 and frame 0, while nowMs 100 gives
        // frame 1. The remainder is below _totalMs, so the cast to int is safe.
        var t = (int)(nowMs % _totalMs);
        for (var i = 0; i < _ends.Length; i++)
            if (t < _ends[i]) return i;
        return Frames.Length - 1;
    }

    /// <summary>Проверка сигнатуры RIFF/WEBP в заголовке файла.</summary>
    public static bool IsWebp(string path)
    {
        try
        {
            // A WebP file starts with "RIFF", a four-byte size and "WEBP", so only bytes 0–3 and
            // 8–11 are compared. A short file or an IO error yields false.
            using var fs = File.OpenRead(path);
            Span<byte> h = stackalloc byte[12];
            if (fs.Read(h) < 12) return false;
            return h[0] == 'R' && h[1] == 'I' && h[2] == 'F' && h[3] == 'F'
                && h[8] == 'W' && h[9] == 'E' && h[10] == 'B' && h[11] == 'P';
        }
        catch { return false; }
    }

    /// <summary>Полный покадровый декод. NULL — файла нет, он битый или лента прокручивается.</summary>
    public static WebpSmileClip? Load(string path)
    {
        var key = CacheKey(path);
        if (key is null) return null;
        lock (Gate) if (Clips.TryGetValue(key, out var hit)) return hit;
        // While scrolling, null is returned without caching anything, so a later call will decode
        // the file.
        if (ChatFeedScroll.IsScrolling) return null;

        DecodeGate.Wait();
        try
        {
            // Checked again because another thread may have finished decoding this file while this
            // one waited on DecodeGate.
            lock (Gate) if (Clips.TryGetValue(key, out var again)) return again;
            var clip = Decode(path);
            if (clip is null) return null;
            lock (Gate) Remember(ClipOrder, Clips, key, clip, 48);
            return clip;
        }
        finally
        {
            DecodeGate.Release();
        }
    }

    /// <summary>Декодируем только первый кадр (превью) — не блокирует UI на больших смайлах.</summary>
    public static BitmapSource? Poster(string path)
    {
        var key = CacheKey(path);
        if (key is null) return null;
        lock (Gate)
        {
            // A cached full clip is preferred, so its first frame is reused rather than decoded
            // again.
            if (Clips.TryGetValue(key, out var hit) && hit.Frames.Length > 0) return hit.Frames[0];
            if (Posters.TryGetValue(key, out var p)) return p;
        }
        if (ChatFeedScroll.IsScrolling) return null;

        DecodeGate.Wait();
        try
        {
            lock (Gate)
            {
                if (Posters.TryGetValue(key, out var p)) return p;
                if (Clips.TryGetValue(key, out var hit) && hit.Frames.Length > 0) return hit.Frames[0];
            }
            var bs = DecodeFirst(path);
            if (bs is null) return null;
            lock (Gate) Remember(PosterOrder, Posters, key, bs, 180);
            return bs;
        }
        finally
        {
            DecodeGate.Release();
        }
    }

    private static string? CacheKey(string path)
    {
        try
        {
            var fi = new FileInfo(path);
            if (!fi.Exists) return null;
            // Size and write time are part of the key, so a file changed in place gets a fresh
            // entry instead of a stale one.
            return fi.FullName + "|" + fi.Length + "|" + fi.LastWriteTimeUtc.Ticks;
        }
        catch { return null; }
    }

    private static BitmapSource? DecodeFirst(string path)
    {
        try
        {
            using var codec = SKCodec.Create(path);
            if (codec is null || codec.Info.Width <= 0 || codec.Info.Height <= 0) return null;
            var info = new SKImageInfo(codec.Info.Width, codec.Info.Height, SKColorType.Bgra8888, SKAlphaType.Premul);
            using var canvas = new SKBitmap(info);
            // Options (0, -1) mean frame 0 with no prior frame required. IncompleteInput is
            // accepted so a truncated file still yields the part that was decoded.
            var result = codec.GetPixels(info, canvas.GetPixels(), new SKCodecOptions(0, -1));
            if (result != SKCodecResult.Success && result != SKCodecResult.IncompleteInput) return null;
            return CopyFrame(canvas);
        }
        catch { return null; }
    }

    private static WebpSmileClip? Decode(string path)
    {
        try
        {
            using var codec = SKCodec.Create(path);
            if (codec is null || codec.Info.Width <= 0 || codec.Info.Height <= 0) return null;

            // A still image reports zero frames, which is raised to one so it decodes as a
            // single-frame clip.
            var frameCount = Math.Max(1, codec.FrameCount);
            var info = new SKImageInfo(codec.Info.Width, codec.Info.Height, SKColorType.Bgra8888, SKAlphaType.Premul);
            using var canvas = new SKBitmap(info);

            var frames = new List<BitmapSource>(frameCount);
            var durations = new List<int>(frameCount);
            var frameInfos = codec.FrameInfo;

            for (var f = 0; f < frameCount; f++)
            {
                // The canvas is reused across frames, so each frame is drawn over the previous
                // one's pixels, and frames must be decoded in order.
                var requiredFrame = f == 0 ? -1 : f - 1;
                var result = codec.GetPixels(info, canvas.GetPixels(), new SKCodecOptions(f, requiredFrame));
                // Decoding stops at the first frame that fails, keeping the frames decoded before
                // it.
                if (result != SKCodecResult.Success && result != SKCodecResult.IncompleteInput) break;
                frames.Add(CopyFrame(canvas));
                durations.Add(frameInfos.Length > f ? frameInfos[f].Duration : 100);
            }

            if (frames.Count == 0) return null;
            return new WebpSmileClip(frames.ToArray(), durations.ToArray());
        }
        catch { return null; }
    }

    internal static BitmapSource CopyFrame(SKBitmap bitmap)
    {
        var stride = bitmap.RowBytes;
        // Copies whole rows including padding, so the WPF bitmap uses Skia's stride. Premultiplied
        // BGRA8888 matches the Pbgra32 layout.
        var pixels = new byte[stride * bitmap.Height];
        Marshal.Copy(bitmap.GetPixels(), pixels, 0, pixels.Length);
        var bs = BitmapSource.Create(
            bitmap.Width,
            bitmap.Height,
            96,
            96,
            System.Windows.Media.PixelFormats.Pbgra32,
            null,
            pixels,
            stride);
        // Freezing lets the bitmap be read from threads other than the one that decoded it.
        bs.Freeze();
        return bs;
    }

    /// <summary>
    /// Adds a key to an ordered map with a cap, keeping the newest keys at the front of order.
    /// Lookups elsewhere do not reorder keys, so eviction follows insertion, not use.
    /// </summary>
    private static void Remember<T>(List<string> order, Dictionary<string, T> map, string key, T value, int cap)
        where T : class
    {
        // A key that is stored again is moved to the front instead of appearing twice in order.
        if (map.ContainsKey(key)) order.Remove(key);
        order.Insert(0, key);
        map[key] = value;
        // Drops entries from the back of order until the count is within the cap, which is 48
        // clips or 180 posters.
        while (map.Count > cap && order.Count > 0)
        {
            var last = order[^1];
            order.RemoveAt(order.Count - 1);
            map.Remove(last);
        }
    }

    // Per-process кэши, ключ — путь + размер + mtime: файлы на диске могут меняться.
    private static readonly object Gate = new();
    /// <summary>
    /// Shared by Load and Poster, so a full decode and a poster decode never run at the same time.
    /// </summary>
    private static readonly SemaphoreSlim DecodeGate = new(1, 1);
    /// <summary>
    /// Keys compare ignoring case, so two spellings of the same path share one entry.
    /// </summary>
    private static readonly Dictionary<string, WebpSmileClip> Clips = new(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<string, BitmapSource> Posters = new(StringComparer.OrdinalIgnoreCase);
    private static readonly List<string> ClipOrder = [];
    private static readonly List<string> PosterOrder = [];
}
