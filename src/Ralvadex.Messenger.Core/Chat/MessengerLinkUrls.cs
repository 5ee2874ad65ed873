using System.Text.RegularExpressions;

namespace Ralvadex.Messenger.Core.Chat {

    public static class MessengerLinkUrls {

        /// <summary>
        /// Start and MatchLength locate the trimmed link in the original text, not the raw regex
        /// match; OpenUrl is Display with a scheme guaranteed.
        /// </summary>
        public readonly record struct Hit(
            int Start,
            int MatchLength,
            string Display,
            string OpenUrl);

        private static readonly Regex WebUrlRegex =
            new(
                @"(?<![@A-Za-z0-9_])(?:https?://)?(?:www\.)?(?:[a-z0-9](?:[a-z0-9-]{0,61}[a-z0-9])?\.)+[a-zA-Zа-яА-ЯёЁ]{2,24}(?::\d{2,5})?(?:/[^\s]*)?",
                RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant
            );

        /// <summary>
        /// A last label from this set, with no path after it, marks the candidate as a file name
        /// such as report.pdf rather than a domain.
        /// </summary>
        private static readonly HashSet<string> FileLikeExtensions = new(StringComparer.OrdinalIgnoreCase) {
            "7z", "apk", "avi", "bak", "bin", "bmp", "css", "csv", "deb", "dll", "dmg", "doc", "docx", "exe",
            "flac", "gif", "gz", "heic", "heif", "htm", "html", "ico", "ini", "java", "jpeg", "jpg", "js",
            "json", "kt", "log", "m4a", "md", "mkv", "mov", "mp3", "mp4", "msi", "odp", "ods", "odt",
            "ogg", "pdf", "png", "ppt", "pptx", "psd", "py", "rar", "rpm", "rtf", "sql", "svg", "tar",
            "tif", "tiff", "ts", "txt", "wav", "webm", "webp", "wmv", "woff", "woff2", "xls", "xlsx",
            "xml", "yaml", "yml", "zip"
        };

        private static readonly HashSet<string> AndroidPackageRootLabels = new(StringComparer.OrdinalIgnoreCase) {
            "com", "org", "net", "io", "ru", "app"
        };

        /// <summary>
        /// Plain-letter TLDs that IsValidHost accepts; any other all-ASCII-letter ending, e.g.
        /// example.museum, is rejected.
        /// </summary>
        private static readonly HashSet<string> CommonPublicTlds = new(StringComparer.OrdinalIgnoreCase) {
            "com", "org", "net", "edu", "gov", "mil", "int", "io", "app", "dev", "info", "biz", "xyz", "online",
            "site", "store", "shop", "blog", "cloud", "host", "tech", "news", "me", "tv", "cc", "pro", "art",
            "co", "uk", "us", "ca", "au", "de", "fr", "es", "it", "nl", "pl", "ua", "by", "kz", "su", "ru", "eu",
            "be", "ch", "at", "cz", "sk", "hu", "ro", "bg", "rs", "hr", "si", "lt", "lv", "ee", "fi", "se", "no",
            "dk", "ie", "pt", "gr", "tr", "il", "ae", "sa", "sg", "my", "th", "vn", "id", "ph", "nz", "za", "br",
            "mx", "ar", "cl", "jp", "cn", "kr", "in", "рф"
        };

        public static IReadOnlyList<Hit> Find(string? text) {
            // When the whole message looks like a local media URI, it yields no links, even if it
            // also holds a web address.
            if (string.IsNullOrEmpty( text ) || LooksLikeLocalMediaUri( text ))
                return Array.Empty<Hit>();

            var hits = new List<Hit>();
            foreach (Match match in WebUrlRegex.Matches( text )) {
                var raw = match.Value;
                var trimmed = NormalizeCandidate( raw );
                if (trimmed.Length == 0 || !IsValidCandidate( trimmed ))
                    continue;

                // NormalizeCandidate only strips characters from the ends, so the offset moves
                // Start past anything removed at the front. A match of 'example.com/page).' is
                // trimmed to 'example.com/page', at offset 0 with length 16.
                var idx = raw.IndexOf( trimmed, StringComparison.Ordinal );
                if (idx < 0)
                    idx = 0;

                hits.Add( new Hit(
                    Start: match.Index + idx,
                    MatchLength: trimmed.Length,
                    Display: trimmed,
                    OpenUrl: NormalizeForOpen( trimmed )
                ) );
            }

            return hits;
        }

        public static string? FirstOpenUrl(string? text) {
            var hits = Find( text );
            return hits.Count == 0 ? null : hits[0].OpenUrl;
        }

        public static string NormalizeCandidate(string raw) =>
            raw.Trim().TrimStart( '(', '[', '"', '\'', '«', '‹' )
               .TrimEnd( '.', ',', ';', ':', '!', '?', ')', ']', '"', '\'', '»', '›' );

        public static string OneLineLabel(string url, int maxChars = 34) {
            var t = url.Trim();
            // With the default of 34, a 50-character URL becomes its first 33 characters plus an
            // ellipsis. At least 8 characters are kept even when maxChars is smaller.
            return t.Length <= maxChars ? t : t[..Math.Max( 8, maxChars - 1 )] + "…";
        }

        public static string NormalizeForOpen(string href) {
            var t = href.Trim();
            if (t.StartsWith( "http://", StringComparison.OrdinalIgnoreCase ) ||
                t.StartsWith( "https://", StringComparison.OrdinalIgnoreCase ))
                return t;
            return "https://" + t;
        }

        /// <summary>
        /// Text-shape rejections run first. HostOf returns null when nothing comes before the first
        /// slash, as in '/path'.
        /// </summary>
        public static bool IsValidCandidate(string candidate) {
            var n = NormalizeCandidate( candidate );
            if (n.Length == 0)
                return false;
            if (LooksLikeLocalMediaUri( n ))
                return false;
            if (HasNonWebScheme( n ))
                return false;
            if (LooksLikeBareFilename( n ))
                return false;

            var host = HostOf( n );
            if (host is null)
                return false;
            if (LooksLikeAndroidPackageHost( host ))
                return false;
            if (host.Contains( "photopicker", StringComparison.OrdinalIgnoreCase ))
                return false;

            return IsValidHost( host );
        }

        /// <summary>
        /// Lowercases once, so every test below ignores case. The app-private path test needs
        /// /data/user/ together with /cache/ or /files/.
        /// </summary>
        public static bool LooksLikeLocalMediaUri(string text) {
            var t = text.Trim().ToLowerInvariant();
            if (t.Length == 0)
                return false;
            if (t.StartsWith( "content:", StringComparison.Ordinal ) ||
                t.StartsWith( "file:", StringComparison.Ordinal ) ||
                t.StartsWith( "android.resource:", StringComparison.Ordinal ))
                return true;
            if (t.Contains( "android.providers.media.photopicker", StringComparison.Ordinal ))
                return true;
            if (t.Contains( "/data/user/", StringComparison.Ordinal ) &&
                (t.Contains( "/cache/", StringComparison.Ordinal ) ||
                 t.Contains( "/files/", StringComparison.Ordinal )))
                return true;
            return false;
        }

        public static bool LooksLikeAndroidPackageHost(string host) {
            // com.example.myapp counts as a package: it has three labels, starts with com, and
            // ends in a label that is not a public TLD. com.example.org does not count, because
            // org is public.
            var parts = host.Trim().TrimEnd( '.' ).ToLowerInvariant().Split( '.' );
            if (parts.Length < 3 || !AndroidPackageRootLabels.Contains( parts[0] ))
                return false;
            var tld = parts[^1];
            return !CommonPublicTlds.Contains( tld ) && tld != "рф" && !tld.StartsWith( "xn--", StringComparison.Ordinal );
        }

        private static bool HasNonWebScheme(string s) {
            var colon = s.IndexOf( "://", StringComparison.Ordinal );
            if (colon <= 0)
                return false;
            var scheme = s[..colon];
            return !scheme.Equals( "http", StringComparison.OrdinalIgnoreCase ) &&
                   !scheme.Equals( "https", StringComparison.OrdinalIgnoreCase );
        }

        private static string? HostOf(string candidate) {
            var n = NormalizeCandidate( candidate );
            var rest = n.StartsWith( "http://", StringComparison.OrdinalIgnoreCase )
                ? n[7..]
                : n.StartsWith( "https://", StringComparison.OrdinalIgnoreCase )
                    ? n[8..]
                    : n;
            var host = Cut( Cut( rest, '#' ), '?' );
            var slash = host.IndexOf( '/' );
            var hostPart = Regex.Replace( (slash >= 0 ? host[..slash] : host).Trim(), @":\d{2,5}$", "" ).TrimEnd( '.' );
            return hostPart.Length == 0 ? null : hostPart;
        }

        private static string Cut(string value, char mark) {
            var i = value.IndexOf( mark );
            return i >= 0 ? value[..i] : value;
        }

        private static bool LooksLikeBareFilename(string candidate) {
            var n = NormalizeCandidate( candidate );
            var rest = n.StartsWith( "http://", StringComparison.OrdinalIgnoreCase )
                ? n[7..]
                : n.StartsWith( "https://", StringComparison.OrdinalIgnoreCase )
                    ? n[8..]
                    : n;
            var host = Cut( Cut( rest, '#' ), '?' );
            var slash = host.IndexOf( '/' );
            // A non-empty path means the address points into a site, so 'example.com/report.pdf'
            // is kept, while 'photo.jpg' and 'photo.jpg/' are treated as file names.
            if (slash >= 0 && host.Length > slash + 1)
                return false;
            var hostPart = slash >= 0 ? host[..slash] : host;
            var parts = hostPart.Split( '.' );
            if (parts.Length < 2)
                return false;
            return FileLikeExtensions.Contains( parts[^1] );
        }

        private static bool IsValidHost(string host) {
            var h = host.Trim().TrimEnd( '.' ).ToLowerInvariant();
            if (h.Length == 0)
                return false;

            if (Regex.IsMatch( h, @"^\d{1,3}(\.\d{1,3}){3}$" ))
                return true;
            if (h.StartsWith( '[' ) && h.EndsWith( ']' ))
                return true;

            var labels = h.Split( '.' );
            if (labels.Length < 2)
                return false;

            var tld = labels[^1];
            if (tld.Length == 0)
                return false;
            if (tld == "рф")
                return true;

            // Punycode TLDs and TLDs that contain a digit pass on length alone, and plain-letter
            // TLDs must be in the list. Non-ASCII endings other than рф fail.
            if (tld.All( c => char.IsAsciiLetterLower( c ) || char.IsAsciiDigit( c ) || c == '-' )) {
                if (tld.StartsWith( "xn--", StringComparison.Ordinal ))
                    return tld.Length >= 4;
                if (tld.Any( char.IsDigit ))
                    return tld.Length >= 2;
                return CommonPublicTlds.Contains( tld );
            }

            return false;
        }
    }
}
