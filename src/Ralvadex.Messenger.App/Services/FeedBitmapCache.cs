/*
 * Caches decoded, frozen preview bitmaps in a MemorySlotCache created with a capacity of 240,
 * keyed by the resolved local path plus the decode width, so recycled feed items can reuse a
 * bitmap instead of decoding it again. Load looks in the cache first. On a miss it decodes on the
 * calling thread and stores the result, unless the caller forbids decoding or the feed is
 * scrolling. Store only adds bitmaps decoded elsewhere, and TryGet only looks up.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Windows.Media.Imaging;
using Ralvadex.Messenger.Core.Cache;

namespace Ralvadex.Messenger.App.Services;

/// <summary>Decoded preview bitmaps shared by VirtualizingPanel recycling (key: file + width).</summary>
public static class FeedBitmapCache
{
    const int Capacity = 240;
    static readonly MemorySlotCache<BitmapSource> Slots = new(Capacity);

    public static void Store(string path, int decodeWidth, BitmapSource source)
    {
        var key = Key(path, decodeWidth);
        // Unfrozen bitmaps are refused because a cached bitmap is handed to many items, and only a
        // frozen WPF object can be read from any thread; Decode always freezes what it returns.
        if (key is null || !source.IsFrozen)
            return;
        Slots.Put(key, source);
    }

    public static BitmapSource? TryGet(string? path, int decodeWidth)
    {
        var key = Key(path, decodeWidth);
        return key is null ? null : Slots.TryGet(key);
    }

    /// <param name="allowDecode">First decode during recycle is deferred while the feed scrolls.</param>
    public static BitmapSource? Load(string? path, int decodeWidth, bool allowDecode)
    {
        var key = Key(path, decodeWidth);
        if (key is null)
            return null;
        var hit = Slots.TryGet(key);
        if (hit is not null)
            return hit;
        // A deferred miss stores nothing, so a later call for the same key can still decode and
        // fill the slot.
        if (!allowDecode || ChatFeedScroll.IsScrolling)
            return null;
        var decoded = Decode(path!, decodeWidth);
        if (decoded is null)
            return null;
        Slots.Put(key, decoded);
        return decoded;
    }

    /// <summary>
    /// A null or blank path gives a null key, and every caller treats that as "no cache". Otherwise
    /// ToLocalPath is tried with the raw path as fallback, so "C:\img\a.png" at width 320 gives
    /// "C:\img\a.png|320"; the invariant culture keeps the digits stable.
    /// </summary>
    static string? Key(string? path, int decodeWidth)
    {
        if (string.IsNullOrWhiteSpace(path))
            return null;
        var resolved = SmileImageLoader.ToLocalPath(path) ?? path;
        return resolved + "|" + decodeWidth.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The file is read fully into memory and CacheOption OnLoad finishes decoding inside EndInit,
    /// so disposing the stream on return is fine. A width of 0 or less decodes at full size, and a
    /// missing file or any exception yields null.
    /// </summary>
    internal static BitmapSource? Decode(string path, int decodeWidth)
    {
        try
        {
            var resolved = SmileImageLoader.ToLocalPath(path) ?? path;
            if (!File.Exists(resolved))
                return null;
            var bytes = File.ReadAllBytes(resolved);
            using var ms = new MemoryStream(bytes, writable: false);
            var bmp = new BitmapImage();
            bmp.BeginInit();
            bmp.StreamSource = ms;
            bmp.CacheOption = BitmapCacheOption.OnLoad;
            bmp.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
            if (decodeWidth > 0)
                bmp.DecodePixelWidth = decodeWidth;
            bmp.EndInit();
            bmp.Freeze();
            return bmp;
        }
        catch
        {
            return null;
        }
    }
}
