/*
 * Draws the frequency-response curve of a three-band EQ with a low shelf, a mid peak and a high
 * shelf. The public fields hold the band settings, and Render samples Response once per pixel
 * column on a log scale from 20 Hz to 20 kHz. The gain axis spans ±15 dB; the curve is clamped to
 * that range and, when EqOn is false, drawn flat at 0 dB in grey. Setting a field does not redraw
 * the control by itself, but a theme change does, through ThemeManager.Changed.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Integra7Control.App.Theme;
using System.Globalization;

namespace Integra7Control.App.Controls;

/// <summary>
/// Shelf/peak EQ response plot.
/// </summary>
public sealed class EqCurve : Control
{
    public bool EqOn;
    public double LowFreq, LowGain;
    public double MidFreq, MidGain, MidQ;
    public double HighFreq, HighGain;

    public EqCurve()
    {
        EqOn = true;
        LowFreq = 200;
        MidFreq = 1000;
        MidQ = 1;
        HighFreq = 4000;
        ThemeManager.Changed += InvalidateVisual;
    }

    private double Response(double f)
    {
        // Sums three smooth band shapes in dB: the low term gives full LowGain well below LowFreq
        // and half of it at LowFreq, and the high term mirrors this around HighFreq. The mid term
        // peaks at MidGain when f equals MidFreq and narrows as MidQ grows; with MidQ 1 and f =
        // 2·MidFreq, r = 2 − 0.5 = 1.5, so mid = MidGain / 3.25.
        double low = LowGain / (1 + Math.Pow(f / LowFreq, 2));
        double high = HighGain / (1 + Math.Pow(HighFreq / f, 2));
        double r = MidQ * (f / MidFreq - MidFreq / f);
        double mid = MidGain / (1 + r * r);
        return low + mid + high;
    }

    public override void Render(DrawingContext g)
    {
        // One pixel is taken off each size so the last column and row fall inside the bounds;
        // below 10 px nothing is drawn at all.
        double w = Bounds.Width - 1, h = Bounds.Height - 1;
        if (w < 10 || h < 10) return;
        g.DrawRectangle(new SolidColorBrush(Avalonia.Media.Color.FromRgb(30, 32, 38)), null, new Rect(Bounds.Size), 6, 6);

        double lmin = Math.Log10(20), lmax = Math.Log10(20000);
        // Maps log frequency across the width: 20 Hz goes to 0 and 20 kHz to w, and 1 kHz lands at
        // about (3 − 1.301) / 3 ≈ 0.57 of w.
        double Fx(double f) => (Math.Log10(f) - lmin) / (lmax - lmin) * w;
        // Puts 0 dB at mid-height and ±15 dB 6 px from the top and bottom; with h = 100, +15 dB
        // maps to y = 6 and −15 dB to y = 94.
        double Gy(double db) => h / 2 - db / 15 * (h / 2 - 6);

        var grid = new Pen(new SolidColorBrush(Avalonia.Media.Color.FromRgb(58, 61, 70)), 1);
        var label = new SolidColorBrush(Avalonia.Media.Color.FromRgb(140, 145, 155), 1);
        var font = new Typeface(ThemeManager.UiFont, FontStyle.Normal, FontWeight.Normal);

        foreach (double f in new[] { 50, 100, 200, 500, 1000, 2000, 5000, 10000 })
        {
            double x = Fx(f);
            g.DrawLine(grid, new Point(x, 0), new Point(x, h));
            var txt = new FormattedText(f >= 1000 ? (f / 1000) + "k" : f.ToString(CultureInfo.InvariantCulture),
                CultureInfo.CurrentCulture, FlowDirection.LeftToRight, font, 10, label);
            g.DrawText(txt, new Point(x + 2, h - txt.Height - 1));
        }
        foreach (double db in new[] { -12.0, -6, 0, 6, 12 })
        {
            double y = Gy(db);
            g.DrawLine(grid, new Point(0, y), new Point(w, y));
            var txt = new FormattedText((db > 0 ? "+" : "") + db + " dB", CultureInfo.CurrentCulture, FlowDirection.LeftToRight, font, 10, label);
            g.DrawText(txt, new Point(3, y - txt.Height));
        }

        // Takes one sample per pixel column, and at least two so the division by steps − 1 below
        // is never by zero.
        int steps = Math.Max(2, (int)w);
        var geo = new StreamGeometry();
        using (var ctx = geo.Open())
        {
            for (int i = 0; i < steps; i++)
            {
                // Inverts Fx, so sample i lands exactly at x = i: i = 0 gives 20 Hz and i = steps
                // − 1 gives 20 kHz.
                double f = Math.Pow(10, lmin + (lmax - lmin) * i / (steps - 1));
                var pt = new Point(i, Gy(EqOn ? Math.Clamp(Response(f), -15, 15) : 0));
                if (i == 0) ctx.BeginFigure(pt, false);
                else ctx.LineTo(pt);
            }
            ctx.EndFigure(false);
        }
        var colour = EqOn ? Avalonia.Media.Color.FromRgb(255, 196, 0) : Avalonia.Media.Color.FromRgb(110, 110, 110);
        g.DrawGeometry(null, new Pen(new SolidColorBrush(colour), 2, lineJoin: PenLineJoin.Round), geo);
    }
}
