/*
 * Lazily creates one shared LibVLC instance under a lock. It loads the native libraries from a
 * bundled libvlc/win-x64 folder when that folder exists, and uses LibVLC's default lookup
 * otherwise. IsReady reports whether the instance exists without creating it.
 */
using System.IO;
using LibVLCSharp.Shared;

namespace Ralvadex.Messenger.App.Services;
using Core = LibVLCSharp.Shared.Core; // LibVLC's Core, not the namespace Ralvadex.Messenger.Core

internal static class ChatLibVlc
{
    private static readonly object Gate = new();
    private static LibVLC? _lib;

    public static bool IsReady { get { lock (Gate) return _lib is not null; } }

    public static LibVLC Instance
    {
        get
        {
            lock (Gate)
            {
                if (_lib is not null) return _lib;
                var dir = Path.Combine(AppContext.BaseDirectory, "libvlc", "win-x64");
                if (Directory.Exists(dir))
                    Core.Initialize(dir);
                else
                    Core.Initialize(null);
                _lib = new LibVLC("--no-video-title-show", "--quiet");
                return _lib;
            }
        }
    }
}
