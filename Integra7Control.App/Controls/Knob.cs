/*
 * Rotary control that maps an integer from Minimum to Maximum onto a 288° arc that passes through
 * the top. Assigning Value from code only clamps it and redraws, while dragging, the wheel, the
 * keys and a double-click all go through SetByUser, which also raises ValueChangedByUser. Render
 * draws the track, a value arc, a face ring that turns to the accent colour while hovered or
 * dragged, and a dot that marks the current angle. A drag records its starting point and value on
 * press, applies the total offset on each move and ends on release.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using Integra7Control.App.Theme;
using System.Runtime.InteropServices;

namespace Integra7Control.App.Controls;

/// <summary>
/// Rotary knob with a track arc, a value arc and a pill pointer. Dragging, the mouse wheel and the
/// arrow and page keys change the value within Minimum..Maximum (defaults 0..127); a double-click
/// restores DefaultValue.
/// </summary>
public sealed class Knob : Control
{
    public int Minimum { get; set; }
    public int Maximum { get; set; } = 127;
    public int DefaultValue { get; set; } = 64;
    public bool ArcFromCenter { get; set; }

    /// <summary>
    /// In radians, clockwise from straight up: 1.2π (216°) is lower left and 2.8π (504°, that is
    /// 144°) is lower right, so the sweep is 1.6π.
    /// </summary>
    private const double StartAngle = Math.PI * 1.2;
    private const double EndAngle = Math.PI * 2.8;

    private int value;
    private bool dragging, hover;
    private Point dragStart;
    private int dragStartValue;

    public event Action<int>? ValueChangedByUser;

    public Knob()
    {
        Focusable = true;
        Cursor = new Cursor(StandardCursorType.Hand);
        ThemeManager.Changed += InvalidateVisual;
    }

    public int Value
    {
        get => value;
        set => SetValueInternal(value, false);
    }

    private void SetByUser(int v) => SetValueInternal(v, true);

    /// <summary>
    /// The event is raised only when the clamped value actually changes, so pushing against a limit
    /// is silent.
    /// </summary>
    private void SetValueInternal(int v, bool fromUser)
    {
        int clamped = Math.Clamp(v, Minimum, Maximum);
        if (clamped == value) return;
        value = clamped;
        InvalidateVisual();
        if (fromUser) ValueChangedByUser?.Invoke(clamped);
    }

    /// <summary>
    /// This is the value as a 0..1 fraction of the range, and 0 when the range is empty to avoid
    /// dividing by zero; 64 in 0..127 gives about 0.504.
    /// </summary>
    private double Position => Maximum <= Minimum ? 0 : (double)(value - Minimum) / (Maximum - Minimum);

    // ---- Geometry helpers (angles measured clockwise from straight up) ----

    private static Point OnCircle(Point centre, double radius, double angle) =>
        new(centre.X + radius * Math.Sin(angle), centre.Y - radius * Math.Cos(angle));

    /// <summary>
    /// The large-arc flag is set for spans over π, and the sweep direction follows the sign, so an
    /// arc that runs below a centre reference bends the right way.
    /// </summary>
    private static Geometry Arc(Point centre, double radius, double from, double to)
    {
        var geo = new StreamGeometry();
        using (var ctx = geo.Open())
        {
            bool clockwise = to >= from;
            ctx.BeginFigure(OnCircle(centre, radius, from), false);
            ctx.ArcTo(OnCircle(centre, radius, to), new Size(radius, radius), 0, Math.Abs(to - from) > Math.PI,
                clockwise ? SweepDirection.Clockwise : SweepDirection.CounterClockwise);
            ctx.EndFigure(false);
        }
        return geo;
    }

    public override void Render(DrawingContext g)
    {
        var p = ThemeManager.Current;
        double alpha = IsEffectivelyEnabled ? 1 : 0.5;
        // Inset by 3 px and skipped under 8 px; the radius below also loses 2 px so the arc stroke
        // stays inside the bounds.
        Rect ring = new Rect(Bounds.Size).Deflate(3);
        double diameter = Math.Min(ring.Width, ring.Height);
        if (diameter < 8) return;

        Point centre = ring.Center;
        double radius = diameter * 0.5 - 2;
        double thickness = Math.Max(2.5, diameter * 0.06);

        Pen ArcPen(uint colour) => new(new SolidColorBrush(Palette.C(colour), alpha), thickness, null, PenLineCap.Round);

        double innerRadius = radius * 0.74;
        // The transparent fill makes the whole bounds respond to the pointer, not just the drawn
        // shapes.
        g.DrawRectangle(Brushes.Transparent, null, new Rect(Bounds.Size));

        g.DrawGeometry(null, ArcPen(p.KnobTrack), Arc(centre, radius, StartAngle, EndAngle));

        double valueAngle = StartAngle + Position * (EndAngle - StartAngle);
        double refAngle = StartAngle;
        // In this mode the value arc starts at DefaultValue's angle rather than the minimum; with
        // 0..127 and default 64 that is about halfway round the sweep.
        if (ArcFromCenter)
            refAngle = StartAngle + (Maximum > Minimum ? (double)(DefaultValue - Minimum) / (Maximum - Minimum) : 0.5) * (EndAngle - StartAngle);
        // Skips a near-zero arc, such as when the value sits at the reference.
        if (Math.Abs(valueAngle - refAngle) > 0.01)
            g.DrawGeometry(null, ArcPen(p.Accent), Arc(centre, radius, refAngle, valueAngle));

        bool active = hover || dragging;
        g.DrawEllipse(ThemeManager.Brush(p.KnobFace), new Pen(new SolidColorBrush(Palette.C(active ? p.Accent : p.KnobBorder), alpha)),
            centre, innerRadius, innerRadius);

        double pillDistance = innerRadius * 0.62;
        double pillRadius = Math.Max(2.5, innerRadius * 0.19);
        Point pill = OnCircle(centre, pillDistance, valueAngle);
        g.DrawEllipse(new SolidColorBrush(Palette.C(p.Accent), alpha), null, pill, pillRadius, pillRadius);
    }

    protected override void OnPointerEntered(PointerEventArgs e) { base.OnPointerEntered(e); hover = true; InvalidateVisual(); }
    protected override void OnPointerExited(PointerEventArgs e) { base.OnPointerExited(e); hover = false; InvalidateVisual(); }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
        // A double-click resets the value and does not start a drag.
        if (e.ClickCount == 2) { SetByUser(DefaultValue); e.Handled = true; return; }
        dragging = true;
        dragStart = e.GetPosition(this);
        dragStartValue = value;
        e.Pointer.Capture(this);
        Focus();
        e.Handled = true;
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        if (!dragging) return;
        var pt = e.GetPosition(this);
        // The full range takes 150 px of combined movement, where up and right both increase; for
        // 0..127 that is about 0.85 per pixel, so 30 px upward adds 25.
        double perPixel = (Maximum - Minimum) / 150.0;
        double delta = (dragStart.Y - pt.Y) + (pt.X - dragStart.X);
        SetByUser(dragStartValue + (int)Math.Round(delta * perPixel));
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        if (!dragging) return;
        dragging = false;
        e.Pointer.Capture(null);
        InvalidateVisual();
    }

    protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
    {
        base.OnPointerWheelChanged(e);
        // Each wheel event moves the value by exactly one step, whatever the size of the delta.
        SetByUser(value + (e.Delta.Y > 0 ? 1 : e.Delta.Y < 0 ? -1 : 0));
        e.Handled = true;
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // Arrow keys step by 1 and the page keys by 8; any other key is left unhandled.
        int step = e.Key switch
        {
            Key.Right or Key.Up => 1,
            Key.Left or Key.Down => -1,
            Key.PageUp => 8,
            Key.PageDown => -8,
            _ => 0
        };
        if (step != 0) { SetByUser(value + step); e.Handled = true; }
    }
}
