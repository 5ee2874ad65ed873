/*
 * Pulls an artist and title from an audio stream, first by walking ID3v2 frames at the stream's
 * current position and then, for any field still empty, from an ID3v1 block in the last 128 bytes.
 * The v1 pass runs only on seekable streams of at least 128 bytes. The path overload opens the
 * file and hands the stream to the stream overload. Frame text goes through DecodeText and the
 * fixed v1 fields go through Latin, and both results pass through Clip before they are returned.
 */
using System.Text;

namespace Ralvadex.Messenger.Core.Channel;

/// <summary>
/// Reads ID3v2 (TPE1 artist / TIT2 title) or ID3v1 tail tags from an audio stream. Returns
/// empty strings when there are no recognizable tags.
/// </summary>
public static class ChannelAudioId3
{
    /// <summary>Cap per tag string, defensive against absurdly large headers.</summary>
    public const int MaxTag = 120;

    public static (string Artist, string Title) Read(string path)
    {
        using FileStream stream = File.OpenRead(path);
        return Read(stream);
    }

    public static (string Artist, string Title) Read(Stream stream)
    {
        var artist = "";
        var title = "";

        // ID3v2 at the file start.
        Span<byte> header = stackalloc byte[10];
        if (stream.Read(header) == 10 && header[0] == 'I' && header[1] == 'D' && header[2] == '3')
        {
            byte version = header[3];
            // Each size byte carries 7 bits, so 00 00 02 01 gives 2*128+1 = 257.
            int tagSize = Synchsafe(header.Slice(6, 4));
            // The buffer is capped at 256 KiB and the read may come up short, so frames are
            // bounded by read and not by tagSize.
            var data = new byte[Math.Min(tagSize, 256 * 1024)];
            int read = stream.Read(data, 0, data.Length);

            int offset = 0;
            // Version 2 frames use 3-byte ids and sizes with no flag bytes, while version 3 and
            // later frames use 4-byte ids and sizes followed by 2 flag bytes.
            int idLen = version >= 3 ? 4 : 3;
            int sizeLen = version >= 3 ? 4 : 3;
            while (offset + idLen + sizeLen + 2 < read)
            {
                string frameId = Encoding.ASCII.GetString(data, offset, idLen);
                // A zero byte here marks padding, which ends the frame list.
                if (frameId[0] == '\0')
                {
                    break;
                }
                // Only version 4 frame sizes are synchsafe, and older ones are plain big-endian,
                // so 00 00 01 00 gives 256.
                int frameSize = version >= 4
                    ? Synchsafe(data.AsSpan(offset + idLen, sizeLen))
                    : BigEndian(data.AsSpan(offset + idLen, sizeLen));
                int dataStart = offset + idLen + sizeLen + (version >= 3 ? 2 : 0);
                // A size with its top bit set comes out negative, and both that and a frame
                // running past the data end the walk.
                if (frameSize < 0 || dataStart + frameSize > read)
                {
                    break;
                }

                // A later frame of the same kind overwrites an earlier one.
                if (frameId is "TPE1" or "TIT2" or "TP1" or "TT2")
                {
                    string value = DecodeText(data.AsSpan(dataStart, frameSize));
                    if (frameId is "TPE1" or "TP1")
                    {
                        artist = value;
                    }
                    else
                    {
                        title = value;
                    }
                }

                offset = dataStart + frameSize;
            }
        }

        // ID3v1 at the file end, filling whatever ID3v2 left blank.
        if ((artist.Length == 0 || title.Length == 0) && stream.CanSeek && stream.Length >= 128)
        {
            stream.Seek(-128, SeekOrigin.End);
            var tail = new byte[128];
            // The v1 block is "TAG", then a 30-byte title at offset 3, then a 30-byte artist at
            // offset 33.
            if (stream.Read(tail, 0, 128) == 128 && tail[0] == 'T' && tail[1] == 'A' && tail[2] == 'G')
            {
                if (title.Length == 0)
                {
                    title = Latin(tail.AsSpan(3, 30));
                }
                if (artist.Length == 0)
                {
                    artist = Latin(tail.AsSpan(33, 30));
                }
            }
        }
        return (Clip(artist), Clip(title));
    }

    private static string DecodeText(ReadOnlySpan<byte> frame)
    {
        // A frame needs the encoding byte plus at least one text byte.
        if (frame.Length < 2)
        {
            return "";
        }
        byte encoding = frame[0];
        ReadOnlySpan<byte> body = frame[1..];
        // Encoding 1 without a leading FE FF is read as little-endian UTF-16, and any byte above 2
        // is read as UTF-8.
        string value = encoding switch
        {
            0 => Encoding.Latin1.GetString(body),
            1 when body is [0xFE, 0xFF, ..] => Encoding.BigEndianUnicode.GetString(body),
            1 => Encoding.Unicode.GetString(body),
            2 => Encoding.BigEndianUnicode.GetString(body),
            _ => Encoding.UTF8.GetString(body),
        };
        return value.Trim('\0', ' ', '\uFEFF').Trim();
    }

    private static string Latin(ReadOnlySpan<byte> bytes)
    {
        // The fields are zero-padded, so the text ends at the first zero byte.
        int end = bytes.IndexOf((byte)0);
        if (end < 0)
        {
            end = bytes.Length;
        }
        return Encoding.Latin1.GetString(bytes[..end]).Trim();
    }

    private static string Clip(string value)
    {
        string trimmed = value.Trim();
        // If the last kept char would be a high surrogate, the cut moves back by one so a
        // surrogate pair is never split.
        return trimmed.Length <= MaxTag ? trimmed : trimmed[..(char.IsHighSurrogate(trimmed[MaxTag - 1]) ? MaxTag - 1 : MaxTag)];
    }

    private static int Synchsafe(ReadOnlySpan<byte> bytes)
    {
        int result = 0;
        foreach (var b in bytes)
        {
            // The top bit of each byte is dropped, so four bytes give at most 28 bits.
            result = (result << 7) | (b & 0x7F);
        }
        return result;
    }

    private static int BigEndian(ReadOnlySpan<byte> bytes)
    {
        int result = 0;
        foreach (var b in bytes)
        {
            result = (result << 8) | b;
        }
        return result;
    }
}
