/*
 * Computes a duration and a row of 48 loudness bars for an audio file, decoded through NAudio's
 * MediaFoundationReader. DurationMs checks the file size and decoded length, and throws when
 * either is out of range. Read calls it first and then decodes the whole file, adding squared
 * sample values into buckets by frame position. Provisional turns each bucket's mean energy into a
 * bar height, both for optional partial reports during decoding and for the final result.
 */
using System.IO;
using NAudio.Wave;

namespace Ralvadex.Messenger.App.Services;

public static class ChannelAudioPeaks
{
    public const int Count = 48;
    public const int MaxMs = 3_600_000;
    public const long MaxBytes = 25L * 1024 * 1024;

    /// <summary>
    /// Throws InvalidOperationException for an empty file, a file over MaxBytes, or a decoded
    /// length that rounds to zero or exceeds MaxMs; otherwise it returns whole milliseconds.
    /// </summary>
    public static int DurationMs(string path)
    {
        var length = new FileInfo(path).Length;
        if (length <= 0 || length > MaxBytes)
            throw new InvalidOperationException("Аудио не больше 25 МБ");
        using var reader = new MediaFoundationReader(path);
        var ms = (int)Math.Round(reader.TotalTime.TotalMilliseconds);
        if (ms <= 0 || ms > MaxMs)
            throw new InvalidOperationException("Аудио должно быть короче 60 минут");
        return ms;
    }

    public static (int DurationMs, int[] Peaks) Read(string path, Action<int[], double>? onPartial = null)
    {
        var ms = DurationMs(path);
        using var reader = new MediaFoundationReader(path);
        var readFormat = reader.WaveFormat;
        var blockAlign = Math.Max(1, readFormat.BlockAlign);
        // The Max keeps totalFrames at least 1, so the bucket index below never divides by zero,
        // even for a tiny file or one whose length is reported as zero.
        var totalFrames = Math.Max(1, reader.Length / blockAlign);
        var sums = new double[Count];
        var counts = new int[Count];
        var buffer = new byte[blockAlign * 4096];
        long position = 0;
        var lastReport = Environment.TickCount64;
        int read;
        while ((read = reader.Read(buffer, 0, buffer.Length)) > 0)
        {
            var frames = read / blockAlign;
            // Only every 32nd frame is measured, and only its first sample, which limits the work
            // on long files.
            for (var frame = 0; frame < frames; frame += 32)
            {
                // The frame's absolute position maps proportionally to a bucket: with 96000 total
                // frames, frame 50000 gives 50000*48/96000 = 25. Frames past the reported length
                // are clamped into the last bucket.
                var peakIndex = (int)((position + frame) * Count / totalFrames);
                if (peakIndex < 0) peakIndex = 0;
                if (peakIndex >= Count) peakIndex = Count - 1;
                sums[peakIndex] += SampleEnergy(buffer, frame * blockAlign, readFormat);
                counts[peakIndex]++;
            }
            position += frames;
            var now = Environment.TickCount64;
            // Reports at most once every 100 ms, and caps progress at 0.99, so a partial report
            // never signals completion.
            if (onPartial is not null && now - lastReport >= 100)
            {
                lastReport = now;
                var progress = Math.Min(0.99, Math.Max(0, (double)position / totalFrames));
                onPartial(Provisional(sums, counts), progress);
            }
        }
        var result = Provisional(sums, counts);
        // Silent or undecodable audio gets a flat row of 8; otherwise empty buckets get the
        // minimum height 4, so no bar is missing.
        if (result.All(value => value == 0))
        {
            Array.Fill(result, 8);
            return (ms, result);
        }
        for (var index = 0; index < Count; index++)
        {
            if (result[index] == 0) result[index] = 4;
        }
        return (ms, result);
    }

    private static int[] Provisional(double[] sums, int[] counts)
    {
        var values = new double[Count];
        var max = 0.0;
        for (var index = 0; index < Count; index++)
        {
            values[index] = counts[index] == 0 ? 0 : sums[index] / counts[index];
            if (values[index] > max) max = values[index];
        }
        var result = new int[Count];
        if (max <= 0)
            return result;
        for (var index = 0; index < Count; index++)
        {
            if (values[index] <= 0) continue;
            // Takes the square root of the energy relative to the loudest bucket, scaled to 100: a
            // bucket with a quarter of the maximum energy gives sqrt(0.25)*100 = 50. Heights of
            // non-empty buckets are kept within 4..100.
            var peak = (int)Math.Round(Math.Sqrt(values[index] / max) * 100);
            result[index] = Math.Clamp(peak, 4, 100);
        }
        return result;
    }

    private static double SampleEnergy(byte[] buffer, int offset, WaveFormat format)
    {
        // Reads a 32-bit float when the format is IeeeFloat and four bytes remain; otherwise it
        // reads a 16-bit integer scaled to roughly -1..1. Out-of-range offsets count as silence.
        if (offset < 0 || offset + 2 > buffer.Length) return 0;
        double sample;
        if (format.Encoding == WaveFormatEncoding.IeeeFloat && offset + 4 <= buffer.Length)
            sample = BitConverter.ToSingle(buffer, offset);
        else
            sample = BitConverter.ToInt16(buffer, offset) / 32768.0;
        return sample * sample;
    }
}
