/*
 * Splits message text into plain runs, catalog smileys and unrecognised :shortcode: tokens. Split
 * tries the catalog keys at each colon, longest first, so a longer name wins over a shorter key
 * that is a prefix of it. With an empty catalog it falls back to SplitWithoutCatalog, which can
 * only turn :uXXXX: stems into Unicode emoji. Both paths end in MergePlain, so neighbouring plain
 * pieces come back as one segment.
 */
namespace Ralvadex.Messenger.Core.Chat {
    public static class MessengerSmileText {

        public abstract record Segment;

        public sealed record Plain(string Text) : Segment;

        public sealed record Smile(string Name, string Url) : Segment;

        public sealed record Unknown(string Raw) : Segment;

        /// <summary>
        /// Callers that split many messages against the same catalog can compute this once and pass
        /// it to Split.
        /// </summary>
        public static IReadOnlyList<string> KeysLongestFirst(IReadOnlyDictionary<string, string> smileByName) =>
            smileByName.Keys.OrderByDescending( static k => k.Length ).ToList();

        public static IReadOnlyList<Segment> Split(
            string? text,
            IReadOnlyDictionary<string, string> smileByName,
            IReadOnlyList<string>? keysLongestFirst = null
        ) {
            if (string.IsNullOrEmpty( text ))
                return Array.Empty<Segment>();

            if (smileByName.Count == 0)
                return SplitWithoutCatalog( text );

            var keys = keysLongestFirst ?? KeysLongestFirst( smileByName );
            var result = new List<Segment>();
            var i = 0;

            while (i < text.Length) {
                if (text[i] == ':') {
                    string? matched = null;
                    foreach (var key in keys) {
                        // Leaves room for the key and its closing colon, and keeps the
                        // closing-colon index inside the string. For ':ok:' (length 4) and key
                        // 'ok', 0+2+2 = 4 fits.
                        if (i + 2 + key.Length > text.Length)
                            continue;
                        if (string.Compare( text, i + 1, key, 0, key.Length, StringComparison.Ordinal ) != 0)
                            continue;
                        if (text[i + 1 + key.Length] != ':')
                            continue;
                        matched = key;
                        break;
                    }

                    if (matched is not null) {
                        smileByName.TryGetValue( matched, out var url );
                        result.Add( new Smile( matched, url! ) );
                        i += 2 + matched.Length;
                        continue;
                    }

                    // With no key matched, a well-formed body up to the next colon becomes
                    // Unknown, and the token keeps both of its colons.
                    var closing = text.IndexOf( ':', i + 1 );
                    if (closing > i) {
                        var body = text[(i + 1)..closing];
                        if (LooksLikeShortcode( body )) {
                            result.Add( new Unknown( text[i..(closing + 1)] ) );
                            i = closing + 1;
                            continue;
                        }
                    }
                }

                // Plain run: takes the current character, which may be an unmatched colon, and
                // everything up to the next colon, which is then tried again as an opener. In 'a:
                // b :ok:', ': b ' is plain because its body ' b ' has whitespace.
                var start = i;
                i++;
                while (i < text.Length && text[i] != ':')
                    i++;
                var plain = text[start..i];
                if (plain.Length > 0)
                    result.Add( new Plain( plain ) );
            }

            return MergePlain( result );
        }

        private static IReadOnlyList<Segment> SplitWithoutCatalog(string text) {
            var result = new List<Segment>();
            var i = 0;
            while (i < text.Length) {
                if (text[i] == ':') {
                    var closing = text.IndexOf( ':', i + 1 );
                    if (closing > i) {
                        var body = text[(i + 1)..closing];
                        if (LooksLikeShortcode( body )) {
                            // A well-formed stem that is not a code point stays visible as an
                            // Unknown token rather than being dropped.
                            var emoji = UnicodeEmojiFromStem( body );
                            if (emoji is not null)
                                result.Add( new Plain( emoji ) );
                            else
                                result.Add( new Unknown( text[i..(closing + 1)] ) );
                            i = closing + 1;
                            continue;
                        }
                    }
                }

                var start = i;
                i++;
                while (i < text.Length && text[i] != ':')
                    i++;
                var plain = text[start..i];
                if (plain.Length > 0)
                    result.Add( new Plain( plain ) );
            }

            return MergePlain( result );
        }

        /// <summary>
        /// Needs u or U followed by at least four hex digits: 'u1f600' parses to 0x1F600 and
        /// returns that character. Non-positive results, such as 'uFFFFFFFF' parsing to -1, give
        /// null. So do values that ConvertFromUtf32 rejects, like surrogates or values above
        /// 0x10FFFF.
        /// </summary>
        public static string? UnicodeEmojiFromStem(string stem) {
            var t = stem.Trim();
            if (t.Length < 5 || (t[0] != 'u' && t[0] != 'U'))
                return null;
            if (!int.TryParse( t[1..], System.Globalization.NumberStyles.HexNumber, null, out var cp ))
                return null;
            if (cp <= 0)
                return null;
            try {
                return char.ConvertFromUtf32( cp );
            } catch {
                return null;
            }
        }

        /// <summary>
        /// A body qualifies when it has 1–96 characters, each a letter, a digit or one of - _ . +.
        /// </summary>
        private static bool LooksLikeShortcode(string body) {
            if (body.Length == 0 || body.Length > 96)
                return false;
            if (body.Any( char.IsWhiteSpace ))
                return false;
            return body.All( static ch => char.IsLetterOrDigit( ch ) || ch is '-' or '_' or '.' or '+' );
        }

        /// <summary>
        /// Needed because the scanners break text at every colon and emit emoji as Plain; adjacent
        /// pieces such as ': b ' and 'x' become one Plain.
        /// </summary>
        private static List<Segment> MergePlain(List<Segment> segments) {
            if (segments.Count == 0)
                return segments;
            var merged = new List<Segment>();
            foreach (var s in segments) {
                if (merged.Count > 0 && merged[^1] is Plain a && s is Plain b)
                    merged[^1] = new Plain( a.Text + b.Text );
                else
                    merged.Add( s );
            }
            return merged;
        }
    }
}
