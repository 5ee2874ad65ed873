/*
 * Lays out a sticker picker and picks a draw scale for its stickers. Items are split by canvas
 * aspect ratio: squares fill a seven-column grid, and wide items, sorted by ratio, flow into rows
 * beneath it. For pack names containing Kolobki, the draw scale depends on how much of the canvas
 * the pixels with alpha above 24 cover, as measured by OpaqueFrameFromArgb or OpaqueFrameFromBgra.
 * Ratios come from RatioFromBytes, which reads the canvas size from GIF, PNG or WebP headers
 * without decoding a frame. SplitItems and Boxes share the same 1.2 cutoff, and ParseSmilePath
 * separately pulls the pack and name out of asset URLs.
 */
namespace Ralvadex.Messenger.Core.Chat;

/// <summary>
/// Квадратные ячейки стикерпака Kolobki в сетке 7 колонок: фигура заполняет ячейку
/// без белого обрамления — объёмные края не обрезаются. Широкие — отдельной строкой под сеткой.
/// </summary>
public static class KolobokSmileLayout
{
    public const int SquareColumns = 7;
    /// <summary>Отношение сторон холста для разбиения на квадрат и широкую строку.</summary>
    public const double SquareRatioCutoff = 1.2;
    /// <summary>Масштаб фигуры, плотно заполняющей холст или очень маленькой по содержимому.</summary>
    public const double FullBleedDrawScale = 0.6493506493506493;
    /// <summary>Небольшое ужатие для широких стикеров, плотно заполняющих холст по обеим осям.</summary>
    public const double NearSquareWideScale = 0.81;
    /// <summary>
    /// Cutoffs DrawScale compares against: square stickers shrink once Fill reaches 0.9, wide ones
    /// only once both FillW and FillH reach 0.8.
    /// </summary>
    private const double FullBleedFill = 0.9;
    private const double NearSquareWideFill = 0.8;
    /// <summary>Наибольшая сторона непрозрачной области, до которой фигура ужимается всегда.</summary>
    private const double FullBleedContentMax = 49.0;

    /// <summary>
    /// Case-insensitive substring test; null or empty names never count as Kolobki.
    /// </summary>
    public static bool IsKolobkiName(string? name)
    {
        return !string.IsNullOrEmpty(name)
            && name.Contains("Kolobki", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Branches are checked in order: non-Kolobki gives 1.0, small content shrinks, wide stickers
    /// use per-axis fill, and square stickers use the larger fill; for example Fill 0.95,
    /// ContentMax 120 and ratio 1.0 give FullBleedDrawScale, while Fill 0.85 gives 1.0.
    /// </summary>
    public static double DrawScale(OpaqueFrame frame, double ratio, bool isKolobki)
    {
        if (!isKolobki)
        {
            return 1.0;
        }

        // Checked before the ratio so small content shrinks whatever its shape; ContentMax 0, a
        // canvas with no pixel above the alpha cutoff, fails the > 0 test and falls through.
        if (frame.ContentMax is > 0 and <= FullBleedContentMax)
        {
            return FullBleedDrawScale;
        }

        if (ratio > SquareRatioCutoff)
        {
            // Wide stickers keep full size unless they fill at least 0.8 on both axes, for example
            // FillW 0.95 and FillH 0.7 give 1.0.
            if (frame.FillW < NearSquareWideFill || frame.FillH < NearSquareWideFill)
            {
                return 1.0;
            }

            return NearSquareWideScale;
        }

        if (frame.Fill < FullBleedFill)
        {
            return 1.0;
        }

        return FullBleedDrawScale;
    }

    /// <summary>
    /// Squares keep input order; Wide pairs each item with its ratio, ascending by ratio.
    /// </summary>
    public readonly record struct Split<T>(IReadOnlyList<T> Squares, IReadOnlyList<(T Item, double Ratio)> Wide);

    public static Split<T> SplitItems<T>(IReadOnlyList<T> items, Func<T, double> ratioOf)
    {
        var squares = new List<T>();
        // The index is kept only to break ratio ties, because List.Sort is not stable and
        // equal-ratio items could otherwise lose their input order.
        var wide = new List<(T Item, double Ratio, int Index)>();
        for (var i = 0; i < items.Count; i++)
        {
            var ratio = ratioOf(items[i]);
            // A ratio of exactly 1.2 still counts as square, and so does NaN, since comparisons
            // with NaN are false.
            if (ratio > SquareRatioCutoff)
            {
                wide.Add((items[i], ratio, i));
            }
            else
            {
                squares.Add(items[i]);
            }
        }

        wide.Sort((a, b) =>
        {
            var byRatio = a.Ratio.CompareTo(b.Ratio);
            return byRatio != 0 ? byRatio : a.Index.CompareTo(b.Index);
        });

        return new Split<T>(
            squares,
            wide.Select(w => (w.Item, w.Ratio)).ToList());
    }

    public readonly record struct CellBox(double X, double Y, double W, double H);

    /// <summary>Ширина ячейки для стикера с заданным отношением сторон.</summary>
    public static double CellWidth(double ratio, double side, double maxWidth, double spacing)
    {
        // Natural width is side times ratio, at least side and at most maxWidth; packed caps a
        // wide cell so about five fit per row, for example ratio 2, side 100, maxWidth 724 and
        // spacing 4 give natural 200 and packed 141.6, so 141.6.
        var natural = Math.Min(maxWidth, Math.Max(side, side * ratio));
        var packed = (maxWidth - spacing * 4) / 5.0;
        // When the row is so narrow that packed is not wider than a square cell, the cap would
        // shrink wide stickers below square size, so the natural width is used instead.
        return packed <= side ? natural : Math.Min(natural, packed);
    }

    public static IReadOnlyList<CellBox> Boxes(
        double width,
        int squareCount,
        IReadOnlyList<double> wideRatios,
        double spacing)
    {
        // A width of 1 or less yields no boxes at all.
        if (width <= 1)
        {
            return Array.Empty<CellBox>();
        }

        // Seven cells and six gaps fill the width, for example width 724 and spacing 4 give side
        // 100; side never drops below 1.
        var side = Math.Max(1.0, (width - spacing * (SquareColumns - 1)) / SquareColumns);
        var squareRows = squareCount == 0 ? 0 : (squareCount + SquareColumns - 1) / SquareColumns;
        // Wide rows start below the grid: 10 squares make (10 + 6) / 7 = 2 rows, so wideTop is 2 ×
        // 100 + 1 × 4 = 204.
        var wideTop = squareRows == 0 ? 0.0 : squareRows * side + (squareRows - 1) * spacing;
        var boxes = new List<CellBox>(squareCount + wideRatios.Count);

        for (var i = 0; i < squareCount; i++)
        {
            var row = i / SquareColumns;
            var col = i % SquareColumns;
            // Squares fill row-major, so square i lands at column i % 7 and row i / 7, with the
            // same order as SplitItems' Squares.
            boxes.Add(new CellBox(col * (side + spacing), row * (side + spacing), side, side));
        }

        var x = 0.0;
        var y = wideTop;
        // The gap between grid and wide rows is added only when both exist, so a wide-only layout
        // starts at y 0.
        if (squareCount > 0 && wideRatios.Count > 0)
        {
            y += spacing;
        }

        var rowUsed = 0.0;
        foreach (var ratio in wideRatios)
        {
            var w = CellWidth(ratio, side, width, spacing);
            // An item wraps to a new row when it would overrun the width by more than half a unit,
            // which tolerates rounding; the first item of a row never wraps, and CellWidth keeps
            // it no wider than width.
            if (rowUsed > 0 && rowUsed + spacing + w > width + 0.5)
            {
                x = 0;
                y += side + spacing;
                rowUsed = 0;
            }

            if (rowUsed > 0)
            {
                x += spacing;
            }

            boxes.Add(new CellBox(x, y, w, side));
            x += w;
            // rowUsed counts widths plus the gaps between items, matching how x advances, so the
            // overrun test measures the real right edge.
            rowUsed += w + (rowUsed > 0 ? spacing : 0);
        }

        return boxes;
    }

    /// <summary>
    /// Доля холста, которую занимает ограничивающий прямоугольник непрозрачных пикселей.
    /// <see cref="Fill"/> — по max сторон; FillW/FillH — по осям отдельно.
    /// </summary>
    public readonly record struct OpaqueFrame(double Fill, double FillW, double FillH, double ContentMax);

    private static OpaqueFrame FrameFromOpaqueBounds(int left, int top, int right, int bottom, int canvasW, int canvasH)
    {
        // Bounds left at their starting sentinels mean no pixel passed the alpha cutoff, which
        // gives an all-zero frame.
        if (right < left || bottom < top)
        {
            return new OpaqueFrame(0, 0, 0, 0);
        }

        // Bounds are inclusive, for example a 100×50 canvas with opaque x 10..89 and y 5..44 gives
        // bw 80, bh 40, FillW and FillH 0.8, Fill 0.8 and ContentMax 80.
        var bw = right - left + 1;
        var bh = bottom - top + 1;
        var fillW = (double)bw / canvasW;
        var fillH = (double)bh / canvasH;
        return new OpaqueFrame(Math.Max(fillW, fillH), fillW, fillH, Math.Max(bw, bh));
    }

    public static OpaqueFrame OpaqueFrameFromArgb(int[] pixels, int width, int height)
    {
        // Canvases 1 pixel thin or empty are reported as fully filled, with ContentMax as the
        // larger side.
        if (width <= 1 || height <= 1)
        {
            var side = Math.Max(width, height);
            return new OpaqueFrame(1.0, 1.0, 1.0, side);
        }

        // Left and top start past the last pixel and right and bottom before the first, so the
        // first counted pixel sets all four.
        var left = width;
        var top = height;
        var right = -1;
        var bottom = -1;
        var idx = 0;
        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                // Pixels are read row-major, one int each, with alpha in the top byte; the
                // unsigned shift keeps alpha positive, and pixels with alpha of 24 or less are
                // ignored.
                var a = (pixels[idx++] >>> 24) & 0xFF;
                if (a <= 24)
                {
                    continue;
                }

                if (x < left)
                {
                    left = x;
                }

                if (y < top)
                {
                    top = y;
                }

                if (x > right)
                {
                    right = x;
                }

                if (y > bottom)
                {
                    bottom = y;
                }
            }
        }

        return FrameFromOpaqueBounds(left, top, right, bottom, width, height);
    }

    /// <summary>Тот же bounds, что <see cref="OpaqueFrameFromArgb"/>, по памяти BGRA без копии в массив int[].</summary>
    public static OpaqueFrame OpaqueFrameFromBgra(byte[] pixels, int stride, int width, int height)
    {
        if (width <= 1 || height <= 1)
        {
            var side = Math.Max(width, height);
            return new OpaqueFrame(1.0, 1.0, 1.0, side);
        }

        var left = width;
        var top = height;
        var right = -1;
        var bottom = -1;
        for (var y = 0; y < height; y++)
        {
            // Rows start stride bytes apart, so padded rows are read correctly; each pixel takes
            // four bytes.
            var row = y * stride;
            for (var x = 0; x < width; x++)
            {
                // In BGRA order alpha is the fourth byte; the same cutoff as the ARGB path
                // applies, so both paths give the same frame for the same image.
                var a = pixels[row + x * 4 + 3];
                if (a <= 24)
                {
                    continue;
                }

                if (x < left)
                {
                    left = x;
                }

                if (y < top)
                {
                    top = y;
                }

                if (x > right)
                {
                    right = x;
                }

                if (y > bottom)
                {
                    bottom = y;
                }
            }
        }

        return FrameFromOpaqueBounds(left, top, right, bottom, width, height);
    }

    /// <summary>Размер холста из заголовка GIF, PNG или WebP без декодирования кадра.</summary>
    public static (int Width, int Height)? CanvasSize(byte[] data)
    {
        // WebP is checked first because its size sits inside chunks, not at a fixed offset.
        if (data.Length >= 12 && TagAt(data, 0, "RIFF") && TagAt(data, 8, "WEBP"))
        {
            return WebpCanvasSize(data);
        }

        // GIF: размер логического экрана, little-endian.
        if (data.Length >= 10 && data[0] == 'G' && data[1] == 'I' && data[2] == 'F')
        {
            var gw = U16Le(data, 6);
            var gh = U16Le(data, 8);
            // A GIF whose width or height is 1 or less falls through and ends up returning null.
            if (gw > 1 && gh > 1)
            {
                return (gw, gh);
            }
        }

        if (data.Length >= 24 && data[0] == 0x89 && TagAt(data, 1, "PNG"))
        {
            // PNG width and height are the big-endian fields of the IHDR chunk that follows the
            // 8-byte signature.
            var pw = U32Be(data, 16);
            var ph = U32Be(data, 20);
            if (pw > 1 && ph > 1)
            {
                return (pw, ph);
            }
        }

        return null;
    }

    /// <summary>Отношение canvas width/height из заголовка ассета.</summary>
    public static double? RatioFromBytes(byte[] data)
    {
        var size = CanvasSize(data);
        // Missing sizes or sides of 1 or less give null instead of a ratio.
        if (size is not (var w, var h) || w <= 1 || h <= 1)
        {
            return null;
        }

        return (double)w / h;
    }

    /// <summary>smiles/&lt;pack&gt;/&lt;name&gt;.(gif|png|webp) или абсолютный путь к тому же файлу.</summary>
    public static (string Pack, string Name)? ParseSmilePath(string url)
    {
        var relative = SmileAssetRelative(url);
        if (relative == null)
        {
            return null;
        }

        var rel = relative.StartsWith("smiles/", StringComparison.Ordinal)
            ? relative["smiles/".Length..]
            : relative;
        var parts = rel.Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 2)
        {
            return null;
        }

        // Only the last two segments matter, so deeper paths take the file's parent folder as the
        // pack.
        var file = parts[^1];
        var dot = file.LastIndexOf('.');
        // The dot must come after the first character, so a file named .gif keeps its whole name.
        var name = dot > 0 ? file[..dot] : file;
        var pack = parts[^2];
        if (pack.Length == 0 || name.Length == 0)
        {
            return null;
        }

        return (pack, name);
    }

    private static string? SmileAssetRelative(string url)
    {
        // Query and fragment are dropped before any matching.
        var u = url.Split(['?', '#'])[0];
        // The checks run in order: after /android_asset/ (case-sensitive), after /storage/ (any
        // case), then a bare relative path; each accepts only paths that continue with smiles/.
        var assetIdx = u.IndexOf("/android_asset/", StringComparison.Ordinal);
        if (assetIdx >= 0)
        {
            var rest = u[(assetIdx + "/android_asset/".Length)..].TrimStart('/');
            if (rest.StartsWith("smiles/", StringComparison.Ordinal))
            {
                return rest;
            }
        }

        var storageIdx = u.IndexOf("/storage/", StringComparison.OrdinalIgnoreCase);
        if (storageIdx >= 0)
        {
            var rest = u[(storageIdx + "/storage/".Length)..].TrimStart('/');
            if (rest.StartsWith("smiles/", StringComparison.Ordinal))
            {
                return rest;
            }
        }

        var trimmed = u.Trim().TrimStart('/');
        if (trimmed.StartsWith("smiles/", StringComparison.Ordinal))
        {
            return trimmed;
        }

        if (trimmed.StartsWith("storage/smiles/", StringComparison.Ordinal))
        {
            // Drops the storage/ prefix so callers always get a path starting with smiles/.
            return trimmed["storage/".Length..];
        }

        return null;
    }

    /// <summary>Размер холста по первому чанку VP8X/VP8/VP8L.</summary>
    private static (int Width, int Height)? WebpCanvasSize(byte[] data)
    {
        // Chunks start after the 12-byte RIFF and WEBP header; only the first VP8X, VP8 or VP8L
        // chunk is read.
        var pos = 12;
        while (pos + 8 <= data.Length)
        {
            int chunkSize = U32Le(data, pos + 4);
            int payload = pos + 8;
            // A size with the high bit set reads as negative, and a chunk running past the data
            // would overrun it, so both give null.
            if (chunkSize < 0 || (long)payload + chunkSize > data.Length)
            {
                return null;
            }

            if (TagAt(data, pos, "VP8X") && chunkSize >= 10)
            {
                // VP8X stores canvas width minus 1 and height minus 1 as 24-bit little-endian
                // values at payload offsets 4 and 7.
                var w = 1 + U24Le(data, payload + 4);
                var h = 1 + U24Le(data, payload + 7);
                return w > 1 && h > 1 ? (w, h) : null;
            }

            if (TagAt(data, pos, "VP8 ") && chunkSize >= 10)
            {
                // In a VP8 frame the dimensions are 16-bit fields at offsets 6 and 8, of which
                // only the low 14 bits are size.
                var w = U16Le(data, payload + 6) & 0x3FFF;
                var h = U16Le(data, payload + 8) & 0x3FFF;
                return w > 1 && h > 1 ? (w, h) : null;
            }

            if (TagAt(data, pos, "VP8L") && chunkSize >= 5)
            {
                var b = data[payload + 1];
                var b2 = data[payload + 2];
                var b3 = data[payload + 3];
                var b4 = data[payload + 4];
                // VP8L packs width minus 1 and height minus 1 as two 14-bit fields right after the
                // signature byte.
                var w = 1 + (((b2 & 0x3F) << 8) | b);
                var h = 1 + (((b4 & 0xF) << 10) | (b3 << 2) | ((b2 & 0xC0) >> 6));
                return w > 1 && h > 1 ? (w, h) : null;
            }

            // Chunk payloads are padded to even length, so an odd size skips one extra byte.
            pos = payload + chunkSize + (chunkSize & 1);
        }

        return null;
    }

    /// <summary>
    /// Compares ASCII tags byte by byte; a tag that would run past the data never matches.
    /// </summary>
    private static bool TagAt(byte[] data, int index, string tag)
    {
        if (index < 0 || index + tag.Length > data.Length)
        {
            return false;
        }

        for (var i = 0; i < tag.Length; i++)
        {
            if (data[index + i] != (byte)tag[i])
            {
                return false;
            }
        }

        return true;
    }

    private static int U16Le(byte[] data, int at) => data[at] | (data[at + 1] << 8);
    private static int U24Le(byte[] data, int at) => data[at] | (data[at + 1] << 8) | (data[at + 2] << 16);
    private static int U32Le(byte[] data, int at) =>
        data[at] | (data[at + 1] << 8) | (data[at + 2] << 16) | (data[at + 3] << 24);
    private static int U32Be(byte[] data, int at) =>
        (data[at] << 24) | (data[at + 1] << 16) | (data[at + 2] << 8) | data[at + 3];
}
