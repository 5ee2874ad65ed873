using System.IO;
using System.Windows.Media.Imaging;
using Ralvadex.Messenger.Core.Cache;

namespace Ralvadex.Messenger.App.Services;

/// <summary>Картинки смайлов и стикеров с диска: путь из URL через <see cref="HttpImageCache"/>, декод в фоне.</summary>
public static class SmileImageLoader
{
    /// <summary>Файл на диске для пути, file:// или скачанного http(s); null — локальной копии нет.</summary>
    public static string? ToLocalPath(string pathOrUrl)
    {
        if (string.IsNullOrWhiteSpace(pathOrUrl))
            return null;
        var s = pathOrUrl.Trim();
        if (s.StartsWith("file://", StringComparison.OrdinalIgnoreCase))
            return Uri.TryCreate(s, UriKind.Absolute, out var uri) ? uri.LocalPath : null;
        if (Path.IsPathFullyQualified(s))
            return s;
        // Anything else, such as an http(s) URL, is looked up in the download cache. The result is
        // null until the file has been downloaded.
        return HttpImageCache.Shared.FindLocalPath(s);
    }

    /// <summary>Замороженное превью шириной <paramref name="decodePixelWidth"/> px (0 — исходная); годится из любого потока.
    /// Декод тот же, что у ленты (<see cref="FeedBitmapCache"/>).</summary>
    public static BitmapImage? LoadThumb(string path, int decodePixelWidth) =>
        FeedBitmapCache.Decode(path, decodePixelWidth) as BitmapImage;
}
