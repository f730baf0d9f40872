using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Integra7Control.App.Theme;

namespace Integra7Control.App.Controls;

/// <summary>
/// The on-screen volume fader, drawn like a broadcast desk's fader rather
/// than a browser slider: a channel with graduation ticks, an accent fill
/// below the cap, and a rectangular grip.  Wheel or up/down arrows nudge by
/// one, page up/down by eight, click jumps, a drag tracks the pointer, and
/// double-click restores the default (level 100).
/// Every user move, drag included, raises <see cref="ValueChangedByUser"/>;
/// setting <see cref="Value"/> from code does not.
/// </summary>
public sealed class Fader : Control
{
    private int value;
    private bool dragging;
    private bool hover;

    private const double CapHeight = 22, TrackMargin = 12;

    /// <summary>Fires for user changes only, drag change included.</summary>
    public event Action<int>? ValueChangedByUser;
    public int Minimum { get; set; } = 0;
    public int Maximum { get; set; } = 127;
    public int DefaultValue { get; set; } = 100;

    public Fader()
    {
        Focusable = true;
        Cursor = new Cursor(StandardCursorType.Hand);
        ThemeManager.Changed += InvalidateVisual;
    }

    public int Value
    {
        get => value;
        set
        {
            // Math.Clamp throws when Minimum exceeds Maximum, so the bounds must stay ordered. An
            // unchanged value skips the repaint, and no event is raised from here.
            int nv = Math.Clamp(value, Minimum, Maximum);
            if (nv != this.value)
            {
                this.value = nv;
                InvalidateVisual();
            }
        }
    }

    /// <summary>
    /// The only path that raises ValueChangedByUser, and only when the clamped value really
    /// changes. A drag that stays within one step raises nothing.
    /// </summary>
    private void SetByUser(int v)
    {
        v = Math.Clamp(v, Minimum, Maximum);
        if (v == value) return;
        value = v;
        InvalidateVisual();
        ValueChangedByUser?.Invoke(v);
    }

    private double TrackTop => TrackMargin;
    private double TrackBottom => Bounds.Height - TrackMargin;

    /// <summary>
    /// Minimum sits at TrackBottom and Maximum at TrackTop, and with an empty range every value
    /// draws at the bottom. Example: height 150 gives a track from 12 to 138, and 64 of 0..127
    /// lands at 138 - 126 * 64/127 ≈ 74.5.
    /// </summary>
    private double YForValue(int v) =>
        TrackBottom - (TrackBottom - TrackTop)
        * (Maximum > Minimum ? (double)(v - Minimum) / (Maximum - Minimum) : 0);

    private int ValueForY(double y)
    {
        // Points above or below the track clamp to its ends. The Max(1, ...) keeps the division
        // finite when the control is too short for a track. This is the inverse of YForValue: y
        // 74.5 on that track rounds back to 64.
        double frac = (TrackBottom - Math.Clamp(y, TrackTop, TrackBottom))
                      / Math.Max(1, TrackBottom - TrackTop);
        return Minimum + (int)Math.Round(frac * (Maximum - Minimum));
    }

    public override void Render(DrawingContext g)
    {
        var p = ThemeManager.Current;
        double a = IsEffectivelyEnabled ? 1.0 : 0.45;
        double w = Bounds.Width, cx = w / 2.0;

        // transparent backing keeps the whole widget clickable
        g.DrawRectangle(Brushes.Transparent, null, new Rect(Bounds.Size));

        // graduation ticks either side of the channel
        var tick = new Pen(new SolidColorBrush(Palette.C(p.SubText), 0.45 * a), 1);
        // Nine ticks at eighths of the track, with the even ones longer so the ends and the middle
        // stand out.
        for (int i = 0; i <= 8; i++)
        {
            double y = TrackTop + (TrackBottom - TrackTop) * i / 8.0;
            double len = i % 2 == 0 ? 7 : 4;
            g.DrawLine(tick, new Point(2, y), new Point(2 + len, y));
            g.DrawLine(tick, new Point(w - 2 - len, y), new Point(w - 2, y));
        }

        // channel track
        var track = new Rect(cx - 3, TrackTop, 6, TrackBottom - TrackTop);
        g.DrawRectangle(new SolidColorBrush(Palette.C(p.KnobTrack), a), null,
                        track, 3, 3);

        double cy = YForValue(value);
        // accent fill from the bottom up to the cap
        if (TrackBottom - cy > 0.5)
            g.DrawRectangle(new SolidColorBrush(Palette.C(p.Accent), a), null,
                            new Rect(cx - 3, cy, 6, TrackBottom - cy), 3, 3);

        // broadcast-desk cap: a wide grip with an accent level line across it
        var cap = new Rect(cx - w * 0.42, cy - CapHeight / 2, w * 0.84, CapHeight);
        bool lit = hover || dragging;
        g.DrawRectangle(new SolidColorBrush(Palette.C(p.KnobFace), a),
            new Pen(new SolidColorBrush(Palette.C(lit ? p.Accent : p.KnobBorder), a), lit ? 1.5 : 1),
            cap, 4, 4);
        g.DrawLine(new Pen(new SolidColorBrush(Palette.C(p.Accent), a), 2),
                   new Point(cap.X + 5, cy), new Point(cap.Right - 5, cy));
    }

    protected override void OnPointerEntered(PointerEventArgs e) { base.OnPointerEntered(e); hover = true; InvalidateVisual(); }
    protected override void OnPointerExited(PointerEventArgs e) { base.OnPointerExited(e); hover = false; InvalidateVisual(); }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
        // On a double-click the first press has already jumped to the pointer. The second press
        // restores DefaultValue and starts no drag.
        if (e.ClickCount == 2) { SetByUser(DefaultValue); e.Handled = true; return; }
        dragging = true;
        SetByUser(ValueForY(e.GetPosition(this).Y));     // click jumps, drag tracks
        // Captured so moves and the release still arrive after the pointer leaves the control; the
        // release ends the drag and unlights the cap.
        e.Pointer.Capture(this);
        Focus();
        e.Handled = true;
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        if (dragging) SetByUser(ValueForY(e.GetPosition(this).Y));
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
        // One step per wheel event, whatever the size of the delta.
        SetByUser(value + (e.Delta.Y > 0 ? 1 : e.Delta.Y < 0 ? -1 : 0));
        e.Handled = true;
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        int delta = e.Key switch
        {
            Key.Up => 1, Key.Down => -1,
            Key.PageUp => 8, Key.PageDown => -8, _ => 0
        };
        if (delta != 0) { SetByUser(value + delta); e.Handled = true; }
    }
}
