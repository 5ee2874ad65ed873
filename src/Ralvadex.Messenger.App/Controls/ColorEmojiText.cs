using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Ralvadex.Messenger.App.Services;
using Ralvadex.Messenger.Core.Chat;
using SkiaSharp;
using SkiaSharp.HarfBuzz;

namespace Ralvadex.Messenger.App.Controls;

/// <summary>
/// Текст с цветными эмодзи в TextBlock: WPF рисует цветной шрифт одним цветом, поэтому
/// серии эмодзи (<see cref="ColorEmojiRuns.Split"/>) растрируются через Skia и встают картинками в строку.
/// </summary>
public static class ColorEmojiText
{
    private const string EmojiFamily = "Segoe UI Emoji";
    /// <summary>Растр с запасом под HiDPI.</summary>
    private const double Oversample = 2;

    /// <summary>
    /// Failed renders are cached as null too, so a run that cannot be drawn in colour is not
    /// retried at the same size.
    /// </summary>
    private static readonly Dictionary<(string, int), BitmapSource?> Rendered = new();

    public static void Set(TextBlock target, string? text)
    {
        target.Inlines.Clear();
        var size = target.FontSize;
        foreach (var piece in ColorEmojiRuns.Split(text ?? ""))
        {
            // The bitmap is rasterised at twice the font size, rounded up. For example, FontSize
            // 14 gives a 28 px font, and 14.5 gives 29 px.
            var image = piece.Emoji ? Render(piece.Text, (int)Math.Ceiling(size * Oversample)) : null;
            // Plain text, and any emoji that could not be rendered, falls back to a Run. That
            // emoji Run still gets the emoji family, so it keeps the right glyphs, though in one
            // colour.
            if (image is null)
            {
                var run = new Run(piece.Text);
                if (piece.Emoji)
                    run.FontFamily = new FontFamily(EmojiFamily);
                target.Inlines.Add(run);
                continue;
            }
            target.Inlines.Add(new InlineUIContainer(new Image
            {
                Source = image,
                Width = image.PixelWidth / Oversample,
                Height = image.PixelHeight / Oversample,
                Stretch = Stretch.Fill,
            })
            {
                BaselineAlignment = BaselineAlignment.Center,
            });
        }
    }

    /// <summary>Серия эмодзи в цвете; null — нет цветного шрифта или пустой результат.</summary>
    private static BitmapSource? Render(string emoji, int fontPx)
    {
        if (Rendered.TryGetValue((emoji, fontPx), out var hit))
            return hit;
        BitmapSource? result = null;
        try
        {
            using var typeface = SKTypeface.FromFamilyName(EmojiFamily);
            // FromFamilyName can hand back a substitute face. Unless the exact family came back,
            // the result stays null and the text path is used.
            if (string.Equals(typeface.FamilyName, EmojiFamily, StringComparison.OrdinalIgnoreCase))
            {
                using var font = new SKFont(typeface, fontPx);
                using var shaper = new SKShaper(typeface);
                var width = (int)Math.Ceiling(shaper.Shape(emoji, font).Width);
                var metrics = font.Metrics;
                // Ascent is negative, so Descent − Ascent is the full line height. Drawing at y =
                // −Ascent puts the baseline so that no glyph is clipped at the top.
                var height = (int)Math.Ceiling(metrics.Descent - metrics.Ascent);
                if (width > 0 && height > 0)
                {
                    using var bitmap = new SKBitmap(new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul));
                    using (var canvas = new SKCanvas(bitmap))
                    using (var paint = new SKPaint { IsAntialias = true })
                    {
                        canvas.Clear(SKColors.Transparent);
                        canvas.DrawShapedText(shaper, emoji, 0, -metrics.Ascent, font, paint);
                    }
                    result = WebpSmileClip.CopyFrame(bitmap);
                }
            }
        }
        catch
        {
            result = null;
        }
        // This is written after the try block, so an exception also leaves a cached null.
        Rendered[(emoji, fontPx)] = result;
        return result;
    }
}
