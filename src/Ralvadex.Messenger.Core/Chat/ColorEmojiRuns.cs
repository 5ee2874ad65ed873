/*
 * Splits a string into alternating runs of plain text and emoji. Split walks the string rune by
 * rune, and when IsEmojiBase matches it hands off to ReadCluster. ReadCluster extends the match
 * over trailing modifiers, zero-width-joiner sequences and flag pairs. Adjacent emoji clusters
 * land in one emoji piece.
 */
using System.Text;

namespace Ralvadex.Messenger.Core.Chat;

public static class ColorEmojiRuns
{
    public readonly record struct Piece(string Text, bool Emoji);

    public static List<Piece> Split(string text)
    {
        var s = text ?? "";
        var parts = new List<Piece>();
        if (s.Length == 0)
            return parts;

        var buf = new StringBuilder();
        var emoji = false;

        var i = 0;
        while (i < s.Length)
        {
            // An undecodable position, such as a lone surrogate, reads as the replacement char.
            // That char is not an emoji base, so the original single char is copied into the text
            // run unchanged.
            if (!Rune.TryGetRuneAt(s, i, out var rune))
                rune = Rune.ReplacementChar;
            if (IsEmojiBase(rune))
            {
                // Switching from text to emoji flushes the pending text. Example: "ok", then
                // U+1F44D U+1F3FD, then "!" yields a text piece, one emoji piece and a text piece.
                if (buf.Length > 0 && !emoji)
                {
                    parts.Add(new Piece(buf.ToString(), false));
                    buf.Clear();
                }

                emoji = true;
                buf.Append(ReadCluster(s, ref i));
                continue;
            }

            if (buf.Length > 0 && emoji)
            {
                parts.Add(new Piece(buf.ToString(), true));
                buf.Clear();
            }

            emoji = false;
            buf.Append(s.AsSpan(i, rune.Utf16SequenceLength));
            i += rune.Utf16SequenceLength;
        }

        if (buf.Length > 0)
            parts.Add(new Piece(buf.ToString(), emoji));

        return parts;
    }

    private static string ReadCluster(string text, ref int i)
    {
        var start = i;
        // GetRuneAt cannot fail here, because Split calls this only after TryGetRuneAt decoded an
        // emoji base at i.
        var first = Rune.GetRuneAt(text, i);
        i += first.Utf16SequenceLength;

        while (i < text.Length)
        {
            if (!Rune.TryGetRuneAt(text, i, out var next))
                break;
            var code = next.Value;
            // Keycap, variation selectors and skin-tone modifiers join the cluster and do not end
            // it.
            if (code is 0x20E3 or 0xFE0E or 0xFE0F or >= 0x1F3FB and <= 0x1F3FF)
            {
                i += next.Utf16SequenceLength;
                continue;
            }

            if (next.Value == 0x200D)
            {
                var after = i + next.Utf16SequenceLength;
                // A zero-width joiner is taken only together with the emoji base after it. A
                // trailing joiner, or one before plain text, ends the cluster and is left for the
                // next pass.
                if (after >= text.Length || !Rune.TryGetRuneAt(text, after, out var zw) || !IsEmojiBase(zw))
                    break;
                i = after + zw.Utf16SequenceLength;
                continue;
            }

            // Two regional indicators form one flag and end the cluster, so four in a row become
            // two clusters of two.
            if (IsRegional(first) && IsRegional(next))
            {
                i += next.Utf16SequenceLength;
                break;
            }

            break;
        }

        return text[start..i];
    }

    private static bool IsRegional(Rune rune) => rune.Value is >= 0x1F1E6 and <= 0x1F1FF;

    private static bool IsEmojiBase(Rune rune)
    {
        var c = rune.Value;
        if (c is >= 0x1F1E6 and <= 0x1F1FF)
            return true;
        if (c is >= 0x1F300 and <= 0x1F9FF)
            return true;
        if (c is >= 0x2600 and <= 0x27BF)
            return true;
        if (c is 0x00A9 or 0x00AE or 0x203C or 0x2049 or 0x2122 or 0x2139)
            return true;
        if (c is >= 0x2194 and <= 0x2199)
            return true;
        if (c is >= 0x21A9 and <= 0x21AA)
            return true;
        if (c is >= 0x231A and <= 0x231B)
            return true;
        if (c is >= 0x2328 and <= 0x23FA)
            return true;
        if (c is 0x24C2 or 0x25AA or 0x25AB or 0x25B6 or 0x25C0)
            return true;
        if (c is >= 0x25FB and <= 0x25FE)
            return true;
        if (c is >= 0x2934 and <= 0x2935)
            return true;
        if (c is >= 0x2B05 and <= 0x2B07)
            return true;
        if (c is >= 0x2B1B and <= 0x2B1C)
            return true;
        if (c is 0x2B50 or 0x2B55 or 0x3030 or 0x303D or 0x3297 or 0x3299)
            return true;
        return false;
    }
}
