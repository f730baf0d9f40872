/*
 * Draws all 128 MIDI notes as equal-width keys across the control and lets the pointer edit a
 * Lower..Upper note range. A press picks a drag mode from where it lands, each move updates Lower
 * and Upper and raises RangeChanging, and the release raises RangeCommitted. FadeLower and
 * FadeUpper, counted in keys, draw translucent bands outside the range. With ShowLabels set, the
 * control only shows a keyboard with octave labels and ignores pointer input; it also draws no
 * range while disabled.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Platform;
using Integra7Control.App.Theme;
using Integra7Control.Core.Midi;

namespace Integra7Control.App.Controls;

/// <summary>
/// A horizontal keyboard that serves as both an editable note-range bar (drag the ends or the body;
/// commits only on release) and, with ShowLabels, a labelled keyboard display.
/// </summary>
public sealed class KeyRangeBar : Control
{
    /// <summary>
    /// Indexed by note % 12; positions 1, 3, 6, 8 and 10 of each octave are shaded as black keys.
    /// </summary>
    private static readonly bool[] Black = { false, true, false, true, false, false, true, false, true, false, true, false };

    public int Lower;
    public int Upper;
    public int FadeLower;
    public int FadeUpper;
    public Avalonia.Media.Color BarColor;
    public bool ShowLabels;

    private enum Drag { None, Lower, Upper, Move }
    private Drag drag = Drag.None;
    /// <summary>
    /// The key and range at press time, so a Move drag shifts the range by the total pointer offset
    /// instead of adding up per-event steps.
    /// </summary>
    private int dragStartKey;
    private int dragStartLower, dragStartUpper;

    public event Action? RangeCommitted;
    public event Action? RangeChanging;
    public event Action? Pressed;

    public KeyRangeBar()
    {
        Upper = 127;
        BarColor = Avalonia.Media.Color.FromRgb(60, 140, 230);
        ThemeManager.Changed += InvalidateVisual;
    }

    private double KeyWidth => Bounds.Width / 128.0;

    /// <summary>
    /// Takes the whole key index under x, clamped to 0..127, and the 0.01 floor keeps a zero width
    /// from dividing by zero; with a width of 256 (2 px per key), x = 101 gives key 50.
    /// </summary>
    private int KeyAt(double x) => Math.Clamp((int)(x / Math.Max(0.01, KeyWidth)), 0, 127);

    public override void Render(DrawingContext g)
    {
        var p = ThemeManager.Current;
        double w = Bounds.Width, h = Bounds.Height, kw = KeyWidth;
        bool dark = p.IsDark;
        g.DrawRectangle(new SolidColorBrush(dark ? Avalonia.Media.Color.FromRgb(58, 58, 62) : Avalonia.Media.Colors.White), null, new Rect(Bounds.Size));

        for (int k = 0; k < 128; k++)
        {
            // In label mode black keys are dark and 60% tall, as on a keyboard; otherwise they are
            // a faint full-height shading behind the bar.
            if (Black[k % 12])
            {
                var col = ShowLabels
                    ? (dark ? Avalonia.Media.Color.FromRgb(20, 20, 22) : Avalonia.Media.Color.FromRgb(40, 40, 40))
                    : (dark ? Avalonia.Media.Color.FromRgb(46, 46, 50) : Avalonia.Media.Color.FromRgb(225, 228, 233));
                g.DrawRectangle(new SolidColorBrush(col), null,
                    new Rect(k * kw, 0, kw, ShowLabels ? h * 0.6 : h));
            }
            // A vertical line at every multiple of 12 marks each octave boundary.
            if (k % 12 == 0)
                g.DrawLine(new Pen(new SolidColorBrush(dark ? Avalonia.Media.Color.FromRgb(90, 90, 96) : Avalonia.Media.Color.FromRgb(180, 185, 195)), 1), new Point(k * kw, 0), new Point(k * kw, h));
        }

        var border = new Pen(ThemeManager.Brush(p.ListBorder));
        var textBrush = ThemeManager.Brush(dark ? 0xFFFFFFFFu : 0xFF000000u);

        if (ShowLabels)
        {
            // Labels notes 0, 12, …, 120, which makes eleven labels, each at the left edge of its
            // octave.
            for (int oct = 0; oct < 128; oct += 12)
            {
                var t = new FormattedText(Integra7Addresses.NoteName(oct), System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                    new Typeface(ThemeManager.UiFont, FontStyle.Normal, FontWeight.Normal), 10, ThemeManager.Brush(p.Text));
                g.DrawText(t, new Point(oct * kw + 2, h - t.Height));
            }
            g.DrawRectangle(null, border, new Rect(Bounds.Size).Deflate(0.5));
            return;
        }

        if (!IsEffectivelyEnabled)
        {
            g.DrawRectangle(null, border, new Rect(Bounds.Size).Deflate(0.5));
            return;
        }

        // The values are ordered so a reversed pair still draws, and x1 uses hi + 1 so the upper
        // key itself is covered; at 2 px per key, 60..72 spans x = 120 to 146.
        int lo = Math.Min(Lower, Upper), hi = Math.Max(Lower, Upper);
        double x0 = lo * kw, x1 = (hi + 1) * kw;
        g.DrawRectangle(new SolidColorBrush(BarColor, 0.67), null, new Rect(x0, 4, Math.Max(2, x1 - x0), Math.Max(1, h - 8)));

        var fade = new SolidColorBrush(BarColor, 0.27);
        // The lower fade is clamped so it starts no further left than x = 0; the upper fade
        // likewise stops at the right edge.
        if (FadeLower > 0)
            g.DrawRectangle(fade, null, new Rect(Math.Max(0, x0 - FadeLower * kw), 6, Math.Min(x0, FadeLower * kw), Math.Max(1, h - 12)));
        if (FadeUpper > 0)
            g.DrawRectangle(fade, null, new Rect(x1, 6, Math.Min(w - x1, FadeUpper * kw), Math.Max(1, h - 12)));

        var edge = new Pen(new SolidColorBrush(BarColor, 1), 2);
        g.DrawLine(edge, new Point(x0, 2), new Point(x0, h - 2));
        g.DrawLine(edge, new Point(x1, 2), new Point(x1, h - 2));

        {
            var summary = new FormattedText($"{Integra7Addresses.NoteName(lo)} - {Integra7Addresses.NoteName(hi)}", System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                new Typeface(ThemeManager.UiFont, FontStyle.Normal, FontWeight.Bold), 10, textBrush);
            // Centres the note-range text over the bar but keeps it at least 1 px inside both
            // edges of the control.
            double mid = Math.Max(1, Math.Min(w - summary.Width - 1, (x0 + x1 - summary.Width) / 2.0));
            g.DrawText(summary, new Point(mid, (h - summary.Height) / 2));
        }
        g.DrawRectangle(null, border, new Rect(Bounds.Size).Deflate(0.5));
    }

    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        if (ShowLabels || !IsEffectivelyEnabled) return;
        double x = e.GetPosition(this).X;
        int key = KeyAt(x);

        // With no drag under way, this only sets the cursor: within 5 px of either edge it shows a
        // resize arrow, and inside the bar it shows a hand.
        if (drag == Drag.None)
        {
            double x0 = Lower * KeyWidth, x1 = (Upper + 1) * KeyWidth;
            Cursor = Math.Abs(x - x0) < 5 || Math.Abs(x - x1) < 5 ? new Cursor(StandardCursorType.SizeWestEast)
                   : x > x0 && x < x1 ? new Cursor(StandardCursorType.Hand)
                   : Cursor.Default;
            return;
        }

        // An end dragged past the other stops at it, so the range never inverts during a drag.
        if (drag == Drag.Lower) Lower = Math.Min(key, Upper);
        else if (drag == Drag.Upper) Upper = Math.Max(key, Lower);
        else
        {
            // Keeps the span and clamps the start so Upper stays ≤ 127; for 60..72 pressed at key
            // 66 and dragged to key 127, start = 121 is clamped to 115, which gives 115..127.
            int span = dragStartUpper - dragStartLower;
            int start = Math.Clamp(dragStartLower + key - dragStartKey, 0, 127 - span);
            Lower = start;
            Upper = start + span;
        }
        InvalidateVisual();
        RangeChanging?.Invoke();
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        if (ShowLabels || !IsEffectivelyEnabled) return;
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
        Pressed?.Invoke();
        double x = e.GetPosition(this).X;
        double x0 = Lower * KeyWidth, x1 = (Upper + 1) * KeyWidth;
        // The edges are tested first, so a thin range is still resizable; a press outside the bar
        // moves the nearer end to that key and drags it.
        if (Math.Abs(x - x0) < 5) drag = Drag.Lower;
        else if (Math.Abs(x - x1) < 5) drag = Drag.Upper;
        else if (x > x0 && x < x1) drag = Drag.Move;
        else if (x < x0) { drag = Drag.Lower; Lower = KeyAt(x); }
        else { drag = Drag.Upper; Upper = KeyAt(x); }
        // This is taken after any jump above, so the drag continues from the key that was clicked.
        dragStartKey = KeyAt(x);
        dragStartLower = Lower;
        dragStartUpper = Upper;
        // Capturing the pointer keeps moves and the release arriving even when the pointer leaves
        // the control.
        e.Pointer.Capture(this);
        InvalidateVisual();
        e.Handled = true;
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        // Only a press that started a drag commits, so RangeCommitted fires once per drag.
        if (drag == Drag.None) return;
        drag = Drag.None;
        e.Pointer.Capture(null);
        RangeCommitted?.Invoke();
    }
}
