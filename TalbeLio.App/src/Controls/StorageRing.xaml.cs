/*
 * Draws a circular storage gauge as a full track ring, an arc for the used fraction and a second
 * arc for the reclaimable part. SetValues clamps the fractions and either redraws at once or hooks
 * the per-frame render event to tween the shown values toward the targets. Each frame and each
 * size change rebuild all three geometries from the current size. An automation peer reports the
 * control as an image.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.Foundation;

namespace TalbeLio.App.Controls;

/// <summary>
/// Volume-usage gauge: total ring, used arc and reclaimable highlight.
/// Geometry is computed in code from the control's current size.
/// </summary>
public sealed partial class StorageRing : UserControl
{
    /// <summary>
    /// Stroke width of the ring; the radius is inset by half of it so the stroke stays within the
    /// control.
    /// </summary>
    const double Thickness = 14;
    double _used, _reclaim;
    /// <summary>
    /// The shown values are what is drawn; the from values are where the current tween began.
    /// </summary>
    double _shownUsed, _shownReclaim, _fromUsed, _fromReclaim;
    DateTimeOffset _animStart;
    double _animMs;
    bool _animating;

    public StorageRing()
    {
        InitializeComponent();
        SizeChanged += (_, _) => Redraw();
        Unloaded += (_, _) => StopAnimation();
    }

    public void SetValues(double usedFraction, double reclaimableFraction, bool animate = true)
    {
        // Non-finite input counts as 0, so NaN from a zero-size volume draws an empty ring.
        _used = Math.Clamp(double.IsFinite(usedFraction) ? usedFraction : 0, 0, 1);
        // Reclaimable space is capped at the used fraction because its arc is drawn inside the
        // used arc.
        _reclaim = Math.Clamp(double.IsFinite(reclaimableFraction) ? reclaimableFraction : 0, 0, _used);
        if (!animate || !Services.Motion.Enabled)
        {
            StopAnimation();
            _shownUsed = _used;
            _shownReclaim = _reclaim;
            Redraw();
            return;
        }
        // Starting from the shown values rather than the old targets lets a call made mid-tween
        // continue smoothly.
        _fromUsed = _shownUsed;
        _fromReclaim = _shownReclaim;
        _animStart = DateTimeOffset.UtcNow;
        _animMs = Services.Motion.DurationMs("Ring", 900);
        // The render handler is attached only once, however many times SetValues is called.
        if (!_animating)
        {
            _animating = true;
            CompositionTarget.Rendering += OnRendering;
        }
    }

    void OnRendering(object? sender, object e)
    {
        // The divisor is at least 1 ms, so a zero duration finishes on the first frame.
        double t = (DateTimeOffset.UtcNow - _animStart).TotalMilliseconds / Math.Max(1, _animMs);
        double eased = Services.Motion.EaseOut(t);
        _shownUsed = _fromUsed + (_used - _fromUsed) * eased;
        _shownReclaim = _fromReclaim + (_reclaim - _fromReclaim) * eased;
        Redraw();
        if (t >= 1) StopAnimation();
    }

    void StopAnimation()
    {
        if (!_animating) return;
        _animating = false;
        CompositionTarget.Rendering -= OnRendering;
    }

    void Redraw()
    {
        double size = Math.Min(ActualWidth, ActualHeight);
        // With a size of 28 or less, the ring would have no room inside its stroke.
        if (size <= Thickness * 2) return;
        var center = new Point(ActualWidth / 2, ActualHeight / 2);
        // For example, a size of 100 gives a radius of 43.
        double r = (size - Thickness) / 2;
        Track.Data = new EllipseGeometry { Center = center, RadiusX = r, RadiusY = r };
        UsedArc.Data = Arc(center, r, 0, _shownUsed);
        // The reclaimable arc ends where the used arc ends, so it covers the last part of the used
        // space.
        ReclaimArc.Data = _shownReclaim > 0.0005 ? Arc(center, r, _shownUsed - _shownReclaim, _shownUsed) : null;
        UsedArc.Visibility = _shownUsed > 0.0005 ? Visibility.Visible : Visibility.Collapsed;
    }

    static Geometry Arc(Point c, double r, double from, double to)
    {
        // Keeping the span under a full turn stops the start and end points from meeting, which
        // would leave the arc undrawn.
        double span = Math.Clamp(to - from, 0, 0.9999);
        // Fractions are turns measured clockwise from the top: 0.25 gives an angle of 0, at the
        // right edge.
        double a0 = from * 2 * Math.PI - Math.PI / 2;
        double a1 = (from + span) * 2 * Math.PI - Math.PI / 2;
        var fig = new PathFigure
        {
            StartPoint = new Point(c.X + r * Math.Cos(a0), c.Y + r * Math.Sin(a0)),
            IsClosed = false,
            IsFilled = false,
        };
        fig.Segments.Add(new ArcSegment
        {
            Point = new Point(c.X + r * Math.Cos(a1), c.Y + r * Math.Sin(a1)),
            Size = new Size(r, r),
            IsLargeArc = span > 0.5,
            SweepDirection = SweepDirection.Clockwise,
        });
        var g = new PathGeometry();
        g.Figures.Add(fig);
        return g;
    }

    protected override AutomationPeer OnCreateAutomationPeer() => new StorageRingPeer(this);

    // Exposes the gauge to UI automation as an image.
    private sealed class StorageRingPeer(StorageRing owner)
        : FrameworkElementAutomationPeer(owner)
    {
        protected override AutomationControlType GetAutomationControlTypeCore() =>
            AutomationControlType.Image;

        protected override string GetClassNameCore() => "StorageRing";

        protected override bool IsContentElementCore() => true;
    }
}
