/*
 * Turns a video reference into a local file path. File URLs and existing rooted paths are returned
 * directly, and anything else goes through the shared HTTP cache. A cached file with a .bin
 * extension gets an .mp4 copy beside it, created once under a lock, and the copy's path is
 * returned.
 */
using System.IO;
using Ralvadex.Messenger.Core.Cache;

namespace Ralvadex.Messenger.App.Services;

public static class ChatVideoFile
{
    private static readonly object CopyGate = new();

    public static async Task<string?> EnsureLocalAsync(string? url, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(url)) return null;
        if (url.StartsWith("file://", StringComparison.OrdinalIgnoreCase))
        {
            try { return new Uri(url).LocalPath; } catch { return null; }
        }
        if (Path.IsPathRooted(url) && File.Exists(url)) return url;
        var local = await HttpImageCache.Shared.EnsureLocalAsync(url, ct).ConfigureAwait(false);
        if (local is not null && local.EndsWith(".bin", StringComparison.OrdinalIgnoreCase))
        {
            var withExt = Path.ChangeExtension(local, ".mp4");
            lock (CopyGate)
                if (!File.Exists(withExt))
                    File.Copy(local, withExt, overwrite: false);
            return withExt;
        }
        return local;
    }
}
