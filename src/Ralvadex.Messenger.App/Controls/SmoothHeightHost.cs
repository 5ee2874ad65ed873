using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace Ralvadex.Messenger.App.Controls;

/// <summary>A Decorator that animates its own height when its child's desired height changes.
/// Unlike a LayoutTransform (which leaves the layout height unchanged so neighbours jump), this
/// host reports its animated height from MeasureOverride, so siblings below it re-layout every
/// frame of the animation. The child is bottom-anchored while the height animates.</summary>
public sealed class SmoothHeightHost : Decorator
{
    /// <summary>
    /// AffectsMeasure makes every animated frame remeasure the host, so siblings re-layout with it.
    /// </summary>
    public static readonly DependencyProperty ShownHeightProperty =
        DependencyProperty.Register(nameof(ShownHeight), typeof(double), typeof(SmoothHeightHost),
            new FrameworkPropertyMetadata(0d, FrameworkPropertyMetadataOptions.AffectsMeasure));

    private bool _queued;
    /// <summary>
    /// Negative means no height known; the next measure snaps to full height.
    /// </summary>
    private double _target = -1;

    public SmoothHeightHost()
    {
        ClipToBounds = true;
        IsVisibleChanged += (_, _) =>
        {
            if (!IsVisible)
            {
                // Removing the held animation lets the local value below take effect.
                BeginAnimation(ShownHeightProperty, null);
                _target = -1;
                ShownHeight = 0;
            }
        };
    }

    public double ShownHeight
    {
        get => (double)GetValue(ShownHeightProperty);
        set => SetValue(ShownHeightProperty, value);
    }

    protected override Size MeasureOverride(Size available)
    {
        if (Child == null) return new Size(0, 0);
        // Infinite height makes the child report its full natural height.
        Child.Measure(new Size(available.Width, double.PositiveInfinity));
        var full = Math.Max(0, Child.DesiredSize.Height);
        var width = double.IsInfinity(available.Width) ? Child.DesiredSize.Width : available.Width;

        if (_target < 0)        // first layout: appear at full height, no animation
        {
            _target = full;
            BeginAnimation(ShownHeightProperty, null);
            ShownHeight = full;
            return new Size(width, full);
        }
        // Changes under half a pixel are ignored so layout rounding cannot restart the animation.
        if (Math.Abs(_target - full) > 0.5)
        {
            _target = full;
            QueueAnimation();
        }
        var h = ShownHeight;
        if (double.IsNaN(h) || h < 0) h = full;
        return new Size(width, h);   // bottom-anchored: cropped from the top
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        if (Child != null)
        {
            var ch = Child.DesiredSize.Height;
            // Child keeps its full height; e.g. shown 40, child 100 gives y = -60, cropping the
            // top 60.
            Child.Arrange(new Rect(0, finalSize.Height - ch, finalSize.Width, Math.Max(ch, 0)));
        }
        return finalSize;
    }

    private void QueueAnimation()
    {
        // Repeated measures before the Render callback runs start only one animation.
        if (_queued) return;
        _queued = true;
        Dispatcher.BeginInvoke(DispatcherPriority.Render, () =>
        {
            _queued = false;
            if (!IsVisible || _target < 0) return;
            var h = ShownHeight;
            if (double.IsNaN(h) || h < 0) h = 0;
            if (Math.Abs(h - _target) < 0.5) return;
            BeginAnimation(ShownHeightProperty, new DoubleAnimation(h, _target, TimeSpan.FromMilliseconds(220))
            {
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut },
                FillBehavior = FillBehavior.HoldEnd
            });
        });
    }
}
