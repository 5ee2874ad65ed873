using System.Windows;
using System.Windows.Media;

namespace Ralvadex.Messenger.App.Controls;

/// <summary>Обрезка элемента по скруглённым углам; клип следует за размером элемента.</summary>
public static class RoundedClip
{
    private static readonly DependencyProperty RadiusProperty = DependencyProperty.RegisterAttached(
        "Radius", typeof(CornerRadius?), typeof(RoundedClip));

    public static void Attach(FrameworkElement el, double r) => Attach(el, new CornerRadius(r));

    /// <summary>Повторный вызов лишь меняет радиус: подписка на размер одна.</summary>
    public static void Attach(FrameworkElement el, CornerRadius r)
    {
        var hooked = el.GetValue(RadiusProperty) is not null;
        el.SetValue(RadiusProperty, r);
        if (!hooked)
            el.SizeChanged += (_, _) => Apply(el);
        Apply(el);
    }

    private static void Apply(FrameworkElement el)
    {
        if (el.GetValue(RadiusProperty) is not CornerRadius r)
            return;
        var w = el.ActualWidth;
        var h = el.ActualHeight;
        if (w <= 0 || h <= 0)
            return;
        var clip = Build(new Rect(0, 0, w, h), r);
        clip.Freeze();
        el.Clip = clip;
    }

    private static Geometry Build(Rect box, CornerRadius r)
    {
        var max = Math.Min(box.Width, box.Height) / 2;
        double tl = Math.Min(r.TopLeft, max), tr = Math.Min(r.TopRight, max);
        double br = Math.Min(r.BottomRight, max), bl = Math.Min(r.BottomLeft, max);
        if (tl == tr && tr == br && br == bl)
            return new RectangleGeometry(box, tl, tl);

        var g = new StreamGeometry();
        using (var c = g.Open())
        {
            c.BeginFigure(new Point(tl, 0), true, true);
            c.LineTo(new Point(box.Width - tr, 0), false, false);
            c.ArcTo(new Point(box.Width, tr), new Size(tr, tr), 0, false, SweepDirection.Clockwise, false, false);
            c.LineTo(new Point(box.Width, box.Height - br), false, false);
            c.ArcTo(new Point(box.Width - br, box.Height), new Size(br, br), 0, false, SweepDirection.Clockwise, false, false);
            c.LineTo(new Point(bl, box.Height), false, false);
            c.ArcTo(new Point(0, box.Height - bl), new Size(bl, bl), 0, false, SweepDirection.Clockwise, false, false);
            c.LineTo(new Point(0, tl), false, false);
            c.ArcTo(new Point(tl, 0), new Size(tl, tl), 0, false, SweepDirection.Clockwise, false, false);
        }
        return g;
    }
}
