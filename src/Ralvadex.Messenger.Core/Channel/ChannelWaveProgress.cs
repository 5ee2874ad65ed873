/*
 * Caps the clamped decode fraction by a pipeline fraction weighted from copy, bytes and the
 * settled flag.
 */
using System;

namespace Ralvadex.Messenger.Core.Channel;

public static class ChannelWaveProgress
{
    public static double Reveal(double decode, double copy, double bytes, bool settled)
    {
        var pipeline = Math.Clamp(0.15 * Math.Clamp(copy, 0, 1) + 0.7 * Math.Clamp(bytes, 0, 1) + (settled ? 0.15 : 0), 0, 1);
        return Math.Min(Math.Clamp(decode, 0, 1), pipeline);
    }
}
