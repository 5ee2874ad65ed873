/*
 * Reads a contact UIN from QR text and decodes QR codes from WPF bitmaps or image files through
 * ZXing. It can also save a bitmap as a PNG. The decoders return null on any failure instead of
 * throwing. The text they return is meant for ParseUinFromQrText.
 */
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ZXing;
using ZXing.QrCode;
namespace Ralvadex.Messenger.App.Services;
public static class ContactQrCodec
{
    public static long? ParseUinFromQrText(string raw)
    {
        var s = (raw ?? "").Trim();
        if (s.Length == 0) return null;
        if (s.StartsWith("dranelor://", StringComparison.OrdinalIgnoreCase) ||
            s.StartsWith("ralvadex://", StringComparison.OrdinalIgnoreCase))
        {
            // Only the text after the first '?' is scanned. Values here are not URL-unescaped,
            // unlike the http branch.
            foreach (var part in (s.Split('?', 2).ElementAtOrDefault(1) ?? "").Split('&'))
            {
                var kv = part.Split('=', 2);
                if (kv.Length == 2 && kv[0].Equals("uin", StringComparison.OrdinalIgnoreCase) &&
                    long.TryParse(kv[1], out var u)) return u;
            }
        }
        if (Uri.TryCreate(s, UriKind.Absolute, out var uri)
            && (uri.Scheme.Equals("http", StringComparison.OrdinalIgnoreCase) ||
                uri.Scheme.Equals("https", StringComparison.OrdinalIgnoreCase)))
        {
            var seg = uri.AbsolutePath.Trim('/').Split('/', StringSplitOptions.RemoveEmptyEntries);
            if (seg.Length == 1 && seg[0].All(char.IsDigit) && long.TryParse(seg[0], out var u)) return u;
            foreach (var part in uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                var kv = part.Split('=', 2);
                if (kv.Length == 2 && kv[0].Equals("uin", StringComparison.OrdinalIgnoreCase) &&
                    long.TryParse(Uri.UnescapeDataString(kv[1]), out var fromQuery)) return fromQuery;
            }
        }
        return long.TryParse(s, out var direct) ? direct : null;
    }

    public static string? DecodeQrText(BitmapSource? bitmap)
    {
        // An image that is null or empty returns null before any pixel work.
        if (bitmap is null || bitmap.PixelWidth <= 0 || bitmap.PixelHeight <= 0) return null;
        try
        {
            // Converting to Bgra32 fixes the pixel layout at 4 bytes per pixel, so stride is
            // exactly w*4. Freezing lets the bitmap be used off its creating thread.
            var converted = new FormatConvertedBitmap(bitmap, PixelFormats.Bgra32, null, 0);
            converted.Freeze();
            var w = converted.PixelWidth;
            var h = converted.PixelHeight;
            var stride = w * 4;
            var bgra = new byte[h * stride];
            converted.CopyPixels(bgra, stride, 0);
            var rgb = new byte[w * h * 3];
            // Each BGRA quad becomes RGB and alpha is dropped. For a 2×1 image, 8 source bytes
            // become 6, in the order R,G,B of each pixel.
            for (int i = 0, j = 0; i < bgra.Length; i += 4)
            {
                rgb[j++] = bgra[i + 2];
                rgb[j++] = bgra[i + 1];
                rgb[j++] = bgra[i];
            }
            var lum = new RGBLuminanceSource(rgb, w, h, RGBLuminanceSource.BitmapFormat.RGB24);
            // Only QR codes are searched for. Rotation and the slower, more thorough mode are on
            // so that photos taken at an angle can still be read.
            var decoder = new BarcodeReaderGeneric
            {
                AutoRotate = true,
                Options = new ZXing.Common.DecodingOptions { PossibleFormats = [BarcodeFormat.QR_CODE], TryHarder = true }
            };
            var text = decoder.Decode(lum)?.Text?.Trim();
            return string.IsNullOrEmpty(text) ? null : text;
        }
        catch { return null; }
    }

    public static string? DecodeQrTextFromFile(string path)
    {
        try
        {
            var bmp = new BitmapImage();
            using var stream = File.OpenRead(path);
            bmp.BeginInit();
            // OnLoad reads the whole image during EndInit, so the stream can be disposed when the
            // method returns.
            bmp.CacheOption = BitmapCacheOption.OnLoad;
            bmp.StreamSource = stream;
            bmp.EndInit();
            bmp.Freeze();
            return DecodeQrText(bmp);
        }
        catch { return null; }
    }

    /// <summary>
    /// Unlike the decoders, this catches nothing, so IO errors reach the caller.
    /// </summary>
    public static void SavePng(BitmapSource image, string path)
    {
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(image));
        using var stream = File.Create(path);
        encoder.Save(stream);
    }
}
