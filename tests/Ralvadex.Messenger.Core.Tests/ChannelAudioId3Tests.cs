/*
 * Builds MP3-like files byte by byte and checks the (artist, title) pair that ChannelAudioId3.Read
 * returns. The files hold ID3v2 tags of major versions 2, 3 and 4 and, optionally, a 128-byte
 * ID3v1 tail. Size, Text, Tag and V1 compose the raw bytes, and Read concatenates the parts into
 * one temp file per call.
 */
using System.Text;
using Ralvadex.Messenger.Core.Channel;

namespace Ralvadex.Messenger.Core.Tests;

public sealed class ChannelAudioId3Tests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("id3").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// Big-endian size using 7 bits per byte when synchsafe and 8 otherwise. For example, 200 in
    /// four synchsafe bytes: the shifts of 21 and 14 give 0, the shift of 7 gives 1, and 200 &amp;
    /// 0x7F gives 72, so the bytes are 0, 0, 1, 72.
    /// </summary>
    private static byte[] Size(int value, int bytes, bool synchsafe) =>
        Enumerable.Range(0, bytes).Select(i => (byte)((value >> ((bytes - 1 - i) * (synchsafe ? 7 : 8))) & (synchsafe ? 0x7F : 0xFF))).ToArray();

    private static byte[] Text(byte encoding, string value)
    {
        // The leading byte selects Latin1 for 0, UTF-16 (Encoding.Unicode, written with its
        // preamble) for 1, and UTF-8 for anything else.
        var e = encoding switch { 0 => Encoding.Latin1, 1 => Encoding.Unicode, _ => Encoding.UTF8 };
        return [encoding, .. e.GetPreamble(), .. e.GetBytes(value)];
    }

    private static byte[] Tag(byte version, params (string Id, byte[] Body)[] frames)
    {
        // Each frame is its id followed by a size: four bytes for v3 and later, synchsafe only in
        // v4, and three bytes for v2. Versions 3 and later add two zero flag bytes. Sixteen zero
        // bytes after the last frame serve as padding.
        var body = frames.SelectMany(f => (byte[])
        [
            .. Encoding.ASCII.GetBytes(f.Id),
            .. Size(f.Body.Length, version >= 3 ? 4 : 3, version >= 4),
            .. (version >= 3 ? new byte[2] : []),
            .. f.Body,
        ]).Concat(new byte[16]).ToArray();
        // The header is "ID3", the major version, a zero revision and zero flags, then the tag
        // length, which is synchsafe in every version.
        return [.. "ID3"u8, version, 0, 0, .. Size(body.Length, 4, true), .. body];
    }

    private static byte[] V1(string title, string artist)
    {
        // The ID3v1 layout is "TAG" at offset 0, the title at offset 3 and the artist at offset
        // 33; every other byte stays zero.
        var tail = new byte[128];
        "TAG"u8.CopyTo(tail);
        Encoding.Latin1.GetBytes(title).CopyTo(tail, 3);
        Encoding.Latin1.GetBytes(artist).CopyTo(tail, 33);
        return tail;
    }

    private (string, string) Read(params byte[][] parts)
    {
        var path = Path.Combine(_dir, "a.mp3");
        File.WriteAllBytes(path, parts.SelectMany(p => p).ToArray());
        return ChannelAudioId3.Read(path);
    }

    [Fact]
    public void V23_reads_latin1_artist_and_utf16_title() =>
        Assert.Equal(("Artist", "Титул"), Read(Tag(3, ("TPE1", Text(0, "Artist ")), ("TIT2", Text(1, "Титул")))));

    [Fact]
    public void V24_frame_sizes_are_synchsafe_and_long_tags_are_clipped()
    {
        // The 150-character title must come back clipped to exactly MaxTag characters, while the
        // short artist is unchanged.
        var (artist, title) = Read(Tag(4, ("TIT2", Text(3, new string('я', 150))), ("TPE1", Text(3, "Группа"))));

        Assert.Equal(new string('я', ChannelAudioId3.MaxTag), title);
        Assert.Equal("Группа", artist);
    }

    [Fact]
    public void V22_reads_three_letter_frames() =>
        Assert.Equal(("Old", "Song"), Read(Tag(2, ("TT2", Text(0, "Song")), ("TP1", Text(0, "Old")))));

    [Fact]
    public void V1_tail_fills_only_what_v2_left_blank() =>
        Assert.Equal(("Tail artist", "Head title"), Read(Tag(3, ("TIT2", Text(0, "Head title"))), new byte[200], V1("Tail title", "Tail artist")));

    [Fact]
    public void Untagged_audio_gives_empty_strings() =>
        Assert.Equal(("", ""), Read(new byte[300]));
}
