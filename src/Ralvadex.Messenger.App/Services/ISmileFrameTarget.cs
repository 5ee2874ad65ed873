using System.Collections.Concurrent;

namespace Ralvadex.Messenger.App.Services;

/// <summary>
/// Contract for an image-source target that the smile frame driver pumps on its shared UI-thread
/// tick; returns true while still animating (per-frame repaint), false when settled.
/// </summary>
internal interface ISmileFrameTarget
{
    /// <summary>
    /// nowMs is in milliseconds; true requests another frame, false means settled.
    /// </summary>
    bool TickMotion(long nowMs);
}
