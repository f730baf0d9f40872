/*
 * Draws a fixed set of instrument and category pictograms, chosen by a TileIcon value, onto an
 * Avalonia DrawingContext. Draw scales a 100x100 logical space into the target area, pushes that
 * transform plus an opacity, and hands a Painter wrapping the context to DrawIcon. DrawIcon
 * switches on the icon and issues primitive calls back to front, so each later shape covers
 * earlier ones. Painter turns each call into a fresh brush or round-capped pen and a context call,
 * and its static helpers build polylines, ellipse unions, stars and sampled sine curves as
 * geometries. Nothing is kept between calls.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Media;

namespace Integra7Control.App.Controls;

/// <summary>
/// Vector notation glyphs for the <see cref="TileIcon"/> tiles.  Every icon is
/// drawn once into a 100x100 logical space and scaled to fit the requested
/// area, so rendering is deterministic on any DPI and the tile buttons stay
/// pure code.
/// </summary>
public static class IconPainter
{
    /// <summary>Scale the 0-100 logical drawing into <paramref name="area"/>.</summary>
    public static void Draw(DrawingContext g, TileIcon icon, Rect area, bool enabled)
    {
        // The smaller side sets the scale so the whole square fits. For an 80x60 area the scale is
        // 0.6 and the icon fills a 60x60 square at the area's top-left corner, leaving the spare
        // 20 units of width empty on the right.
        double scale = Math.Min(area.Width, area.Height) / 100.0;
        // Scale is applied before translation, so area.X and area.Y move the drawing in device
        // units and are not themselves scaled.
        var m = Matrix.CreateScale(scale, scale) * Matrix.CreateTranslation(
            area.X, area.Y);
        // The using blocks pop the opacity and then the transform once the icon is drawn, so later
        // drawing on the same context is unaffected. Opacity applies to the icon as one group, so
        // disabled icons fade evenly to 35%.
        using (g.PushTransform(m))
        using (g.PushOpacity(enabled ? 1.0 : 0.35))
            DrawIcon(new Painter(g), icon);
    }

    /// <summary>
    /// A TileIcon value with no case here matches nothing and draws nothing.
    /// </summary>
    private static void DrawIcon(Painter p, TileIcon icon)
    {
        switch (icon)
        {
            case TileIcon.Piano:                          // grand keyboard
                p.Rect(8, 28, 84, 48, 5, 0xFF1D1D1D);
                p.Keys(12, 38, 76, 34);
                p.Ellipse(14, 31, 4, 4, 0xFFE53935);      // logo
                break;

            case TileIcon.ElectricPiano:                  // stage piano: legs + amber LEDs
                p.Line(24, 62, 16, 90, 4, 0xFF555555);
                p.Line(76, 62, 84, 90, 4, 0xFF555555);
                p.Rect(6, 20, 88, 42, 5, 0xFFD63A2F);
                p.Keys(10, 33, 80, 26);
                foreach (double x in new double[] { 12, 20, 28 })
                    p.Ellipse(x, 23.5, 5, 5, 0xFFFFD54F);
                break;

            case TileIcon.Organ:                          // drawbar organ
            {
                // Bar heights are measured up from y = 74, the top of the base, so every drawbar
                // stands on it. For i = 0: x = 15, h = 52, y = 22, and its key sits at 74 - 52 *
                // 0.32 = 57.36. The last bar (i = 4) starts at x = 73 and ends at 84, inside the
                // base's 8 to 92 span.
                double[] bar = { 52, 40, 64, 46, 34 };
                p.Rect(8, 74, 84, 16, 3, 0xFF8B4A1C);
                for (int i = 0; i < 5; i++)
                {
                    double x = 15 + i * 14.5, h = bar[i], y = 74 - h;
                    p.Rect(x, y, 11, h, 4, 0xFFF2B705);
                    p.Rect(x + 1.5, y + 3, 3, h - 6, 1.5, 0xFFFFE082);   // glossy highlight
                    p.Rect(x + 2.5, 74 - h * 0.32, 6, 4, 1, 0xFF6D4C11);  // key
                }
                break;
            }

            case TileIcon.Mallets:                        // vibraphone bars + mallet heads
            {
                uint[] bar = { 0xFFE53935, 0xFFFB8C00, 0xFFFDD835, 0xFF43A047, 0xFF1E88E5, 0xFF8E24AA };
                p.Rect(8, 30, 84, 5, 2, 0xFF8B4A1C);
                p.Rect(8, 60, 84, 5, 2, 0xFF8B4A1C);
                for (int i = 0; i < 6; i++)
                {
                    double top = 14 + i * 4;              // shortening bars toward the right
                    // Height is 70 - top - 2i, so the bottom edge also rises by 2 per bar: bar 0
                    // spans y 14 to 70, bar 5 spans y 34 to 60. The bars are drawn after both
                    // rails and cover them.
                    p.Rect(11 + i * 13.5, top, 10.5, 60 - top + 10 - i * 2, 2.5, bar[i]);
                }
                p.Line(18, 96, 36, 82, 3.5, 0xFFC28A4C);  // mallet sticks
                p.Line(82, 96, 64, 82, 3.5, 0xFFC28A4C);
                p.Ellipse(33, 74, 11, 11, 0xFFD32F2F);    // mallet heads
                p.Ellipse(56, 74, 11, 11, 0xFFD32F2F);
                break;
            }

            case TileIcon.Guitar:                         // orange guitar, body left
            {
                p.Line(48, 46, 80, 14, 9, 0xFF8B4A1C);    // fretboard
                p.Line(79, 15, 89, 5, 12, 0xFF5D2E0A);    // headstock
                // Uniting the two ellipses into one geometry lets Fill and Outline trace a single
                // silhouette, with no stroke across the overlap between the lower and upper bulge.
                Geometry body = Painter.TwoEllipses(new Rect(12, 48, 46, 42), new Rect(27, 31, 32, 30));
                p.Fill(body, 0xFFF39C12);
                p.Outline(body, 0xFFB36A00, 2);
                p.Ellipse(31, 51, 13, 13, 0xFF5D2E0A);    // sound hole
                p.Line(26, 77, 38, 65, 5, 0xFF5D2E0A);    // bridge
                p.Line(31, 72, 84, 10, 1, 0xFFF5F5F5);    // string
                break;
            }

            case TileIcon.Bass:                           // blue bass, body left
            {
                p.Line(38, 54, 82, 10, 7, 0xFFE0B26B);
                p.Line(81, 11, 91, 1, 11, 0xFF3A3A3A);
                Geometry body = Painter.TwoEllipses(new Rect(10, 54, 38, 36), new Rect(19, 42, 26, 26));
                p.Fill(body, 0xFF1E6FD9);
                p.Outline(body, 0xFF0D47A1, 2);
                p.Ellipse(20, 58, 18, 16, 0xFFF5F5F5);    // pickup cover
                p.Line(24, 70, 34, 60, 4, 0xFF222222);
                p.Line(30, 76, 40, 66, 4, 0xFF222222);
                break;
            }

            case TileIcon.Violin:                         // brown violin, head top-left
            {
                p.Line(73, 94, 89, 8, 3, 0xFF8B4A1C);     // bow
                p.Line(77, 93, 92, 14, 1.5, 0xFFBDBDBD);  // bow hair
                p.Line(44, 30, 44, 10, 5, 0xFF6B3410);    // neck
                p.Ellipse(40, 2, 9, 9, 0xFF6B3410);       // scroll
                Geometry body = Painter.TwoEllipses(new Rect(30, 26, 28, 26), new Rect(26, 46, 36, 38));
                p.Fill(body, 0xFFB5541C);
                p.Outline(body, 0xFF6B3410, 2);
                p.Line(44, 30, 44, 70, 5, 0xFF222222);    // bridge
                p.Line(44, 72, 44, 82, 6, 0xFF222222);    // tailpiece
                p.Line(35, 58, 35, 70, 2, 0xFF222222);    // f-holes
                p.Line(53, 58, 53, 70, 2, 0xFF222222);
                break;
            }

            case TileIcon.Harp:                           // gold frame, grey strings
            {
                // The strings are drawn first so the pillar and shaft, drawn afterwards, cover
                // their ends.
                foreach (double sx in new double[] { 32, 42, 52, 62, 72 })
                {
                    double top = 15 + (sx - 22) * 0.15;
                    // The bottom follows the base pillar's centreline, which falls 66 over 58
                    // units (33/29) from (84, 24) to (26, 90). For sx = 52: bottom = 24 + 32 *
                    // 33/29 ≈ 60.4, which lies on the pillar. The top rises gently along a 0.15
                    // slope toward the shaft.
                    double bottom = 24 + (84 - sx) * (33 / 29.0);
                    p.Line(sx, top, sx, bottom, 1.4, 0xFF9E9E9E);
                }
                p.Line(84, 24, 26, 90, 11, 0xFF8B4A1C);   // base pillar
                p.Line(22, 92, 22, 14, 7, 0xFFE0A326);    // shaft
                StreamGeometry arm = new();
                using (StreamGeometryContext ctx = arm.Open())
                {                                         // harp arm (measured)
                    // The figure is open and unfilled, so only the 7-unit stroke shows the arm
                    // curve.
                    ctx.BeginFigure(new Point(22, 14), false);
                    ctx.CubicBezierTo(new Point(42, 4), new Point(60, 30), new Point(86, 22), true);
                    ctx.EndFigure(false);
                }
                p.Outline(arm, 0xFFE0A326, 7);
                p.Ellipse(14, 88, 22, 8, 0xFF8B4A1C);     // base foot
                break;
            }

            case TileIcon.Trumpet:                        // gold horn, bell right
                // The valve slide is drawn before the main pipe so the pipe's stroke covers the
                // slide's top edge at y = 50.
                p.RoundRectOutline(26, 50, 34, 18, 8, 0xFFD49B00, 4);  // valve slide
                p.Line(8, 50, 62, 50, 5, 0xFFF2B705);                  // main pipe
                p.Rect(3, 46.5, 7, 7, 2, 0xFF9E9E9E);                  // mouthpiece
                p.Fill(Painter.Poly(true, new Point(60, 45), new Point(90, 28),
                                  new Point(90, 72), new Point(60, 55)), 0xFFF2B705);
                // The lip ellipse spans x 86 to 94 and y 28 to 72, so it is centred on the bell
                // polygon's right edge at x = 90.
                p.Ellipse(86, 28, 8, 44, 0xFFFFD54F);                  // bell lip
                foreach (double x in new double[] { 31, 40, 49 })      // valves + caps
                {
                    p.Rect(x, 36, 6, 14, 1.5, 0xFFD49B00);
                    p.Rect(x - 1, 32, 8, 5, 1.5, 0xFFFFD54F);
                }
                break;

            case TileIcon.Sax:                            // gold sax, pad joints
            {
                StreamGeometry s = new();
                using (StreamGeometryContext ctx = s.Open())
                {                                         // the S curve (measured)
                    // The curve begins where the neck line on the next lines starts (60, 16), so
                    // neck and body join without a gap.
                    ctx.BeginFigure(new Point(60, 16), false);
                    ctx.LineTo(new Point(60, 64), true);
                    ctx.QuadraticBezierTo(new Point(60, 88), new Point(40, 88), true);
                    ctx.QuadraticBezierTo(new Point(24, 88), new Point(26, 68), true);
                    ctx.EndFigure(false);
                }
                p.Outline(s, 0xFFF2B705, 11);
                p.Line(60, 16, 74, 8, 5, 0xFFF2B705);     // neck
                p.Line(74, 8, 82, 4, 5, 0xFF222222);      // mouthpiece
                p.Fill(Painter.Poly(true, new Point(12, 52), new Point(42, 52),
                                  new Point(31, 72), new Point(22, 72)), 0xFFF2B705);
                p.Line(12, 52, 42, 52, 4, 0xFFFFD54F);    // bell rim
                foreach (double ky in new double[] { 26, 37, 48, 59 })
                    p.Ellipse(64, ky - 3.5, 7, 7, 0xFFC08A00);  // pad joints
                break;
            }

            case TileIcon.Microphone:                     // grey mic on a stand
            {
                // The grip arch is stroked before the handle, base and capsule, so those later
                // shapes sit on top of it.
                StreamGeometry hold = new();
                using (StreamGeometryContext ctx = hold.Open())
                {                                         // grip arch (measured)
                    ctx.BeginFigure(new Point(28, 40), false);
                    ctx.QuadraticBezierTo(new Point(28, 64), new Point(50, 64), true);
                    ctx.QuadraticBezierTo(new Point(72, 64), new Point(72, 40), true);
                    ctx.EndFigure(false);
                }
                p.Outline(hold, 0xFF757575, 4);
                p.Line(50, 64, 50, 84, 5, 0xFF757575);    // handle
                p.Ellipse(30, 82, 40, 10, 0xFF424242);    // base
                p.Rect(36, 8, 28, 42, 14, 0xFFB0B0B0);    // capsule body
                foreach (double cy in new double[] { 16, 22, 28, 34, 40 })
                    p.Line(39, cy, 61, cy, 1.5, 0xFF6E6E6E);   // mesh grill
                p.Rect(36, 44, 28, 7, 2, 0xFF616161);     // nozzle
                break;
            }

            case TileIcon.SawWave:                        // orange sawtooth
            {
                p.Screen();
                // Starting low at y = 66, each x adds a high point then a low point at the same x,
                // producing slow ramps up and vertical drops: (16,66) → (33,34) → (33,66) → … →
                // (84,34).
                var pts = new List<Point> { new(16, 66) };
                foreach (double x in new double[] { 33, 50, 67 })
                {
                    pts.Add(new Point(x, 34));
                    pts.Add(new Point(x, 66));
                }
                pts.Add(new Point(84, 34));
                p.Outline(Painter.Poly(false, pts.ToArray()), 0xFFFF7043, 4.5);
                break;
            }

            case TileIcon.PadWave:                        // teal sine over violet sine
                // Each wave case paints the screen panel first so the waveform is stroked on top
                // of it.
                p.Screen();
                p.Outline(Painter.Sine(16, 84, 42, 11, 1.5), 0xFF26C6DA, 4.5);
                p.Outline(Painter.Sine(16, 84, 60, 8, 2.5), 0xFFAB47BC, 4);
                break;

            case TileIcon.SquareWave:                     // green square steps
                p.Screen();
                p.Outline(Painter.Poly(false,
                    new Point(16, 64), new Point(16, 36), new Point(33, 36),
                    new Point(33, 64), new Point(50, 64), new Point(50, 36),
                    new Point(67, 36), new Point(67, 64), new Point(84, 64),
                    new Point(84, 36)), 0xFF66BB6A, 4.5);
                break;

            case TileIcon.BassWave:                       // purple rounded sine
                p.Screen();
                // With one period and amplitude 22 the crest is at x = 33, y = 28 and the trough
                // at x = 67, y = 72, just above the axis line at y = 74.
                p.Outline(Painter.Sine(16, 84, 50, 22, 1), 0xFFAB47BC, 5.5);
                p.Line(16, 74, 84, 74, 2, 0xFF46577F);    // base axis
                break;

            case TileIcon.Drum:                           // red drum with sticks
                // Draw order builds the drum: the hoop's lower half shows below the side rectangle
                // (y 40 to 71), and the head ellipse (y 30 to 52) covers the side's top edge.
                p.Ellipse(12, 60, 76, 22, 0xFFC62828);    // base hoop
                p.Rect(12, 40, 76, 31, 0, 0xFFE53935);    // drum side
                foreach (double lx in new double[] { 21, 37, 54, 71 })
                    p.Rect(lx, 46, 5, 20, 2, 0xFFD0D0D0); // lacings
                p.Ellipse(12, 30, 76, 22, 0xFFF5F5F5);    // drum head
                p.EllipseOutline(12, 30, 76, 22, 0xFFBDBDBD, 3);
                p.Line(20, 6, 52, 34, 4, 0xFFE0B26B);     // stick
                p.Line(80, 6, 48, 34, 4, 0xFFE0B26B);     // stick
                break;

            case TileIcon.Burst:                          // orange and yellow spark
                // With 12 spikes the 24 vertices are 15 degrees apart, alternating radius 46 and
                // 22. The smaller star is turned by 0.3 radians so its tips do not line up with
                // the larger star's.
                p.Fill(Painter.Star(new Point(50, 50), 12, 22, 46, 0), 0xFFFFCA28);
                p.Fill(Painter.Star(new Point(50, 50), 8, 12, 28, 0.3), 0xFFFF7043);
                p.Ellipse(42, 42, 16, 16, 0xFFFFF8E1);
                break;

            case TileIcon.Favourites:                     // star
            {
                Geometry star = Painter.Star(new Point(50, 52), 5, 18, 42, 0);
                p.Fill(star, 0xFFF5B800);
                p.Outline(star, 0xFFC79100, 2.5);
                break;
            }

            case TileIcon.Recent:                         // wall-clock face
                p.Ellipse(12, 12, 76, 76, 0xFFFFFFFF);
                p.EllipseOutline(12, 12, 76, 76, 0xFF1E88E5, 7);
                for (int i = 0; i < 12; i++)              // hour ticks
                {
                    // Angle 0 points up and runs clockwise because x uses Sin and y uses -Cos.
                    // Every tick spans radius 28 to 32; len is passed as the line thickness, so
                    // ticks where i is a multiple of 3 are drawn 3 units thick and the rest 1.5.
                    double a = Math.PI * 2 * i / 12, len = i % 3 == 0 ? 3 : 1.5;
                    p.Line(50 + 28 * Math.Sin(a), 50 - 28 * Math.Cos(a),
                           50 + 32 * Math.Sin(a), 50 - 32 * Math.Cos(a),
                           len, 0xFF424242);
                }
                p.Line(50, 50, 50, 26, 5, 0xFF222222);     // hour hand
                p.Line(50, 50, 66, 60, 4, 0xFF222222);     // minute hand
                p.Ellipse(46, 46, 8, 8, 0xFFE53935);
                break;

            case TileIcon.Mixer:                          // channel strips with faders
                p.Rect(10, 8, 80, 84, 8, 0xFF37474F);
                foreach (double x in new double[] { 28, 50, 72 })
                    p.Line(x, 18, x, 82, 4, 0xFF111111);   // channel recesses
                // The three fader caps sit at different heights on the channels at x 28, 50 and
                // 72, each cap 16 units wide and centred on its channel.
                p.Rect(20, 56, 16, 10, 2, 0xFFE53935);     // faders
                p.Rect(42, 28, 16, 10, 2, 0xFFFDD835);
                p.Rect(64, 44, 16, 10, 2, 0xFF1E88E5);
                break;
        }
    }

    /// <summary>
    /// Immediate-mode drawing helpers in logical (0-100) coordinates. The lit,
    /// rounded style (light fill, dark stroke, soft corners) reads at these
    /// sizes inside a tile.
    /// </summary>
    private sealed class Painter
    {
        /// <summary>
        /// The context is borrowed from Draw; a Painter is created per Draw call and does not
        /// outlive it.
        /// </summary>
        private readonly DrawingContext g;
        public Painter(DrawingContext g) { this.g = g; }

        /// <summary>
        /// A new brush is created on every call; nothing is cached between primitives.
        /// </summary>
        private static IBrush B(uint argb) => new SolidColorBrush(Color.FromUInt32(argb));
        /// <summary>
        /// Round caps and joins soften line ends and polyline corners. Thickness is in logical
        /// units, so it scales with the transform pushed in Draw.
        /// </summary>
        private static Pen P(uint argb, double thickness) =>
            new(B(argb), thickness, null, PenLineCap.Round, PenLineJoin.Round);

        /// <summary>
        /// The same corner value is used for both radii; a corner of 0 gives square corners, as on
        /// the drum side.
        /// </summary>
        public void Rect(double x, double y, double w, double h, double corner, uint argb) =>
            g.DrawRectangle(B(argb), null, new Rect(x, y, w, h), corner, corner);
        public void Ellipse(double x, double y, double w, double h, uint argb) =>
            g.DrawEllipse(B(argb), null, new Rect(x, y, w, h));
        public void EllipseOutline(double x, double y, double w, double h,
                                   uint argb, double thickness) =>
            g.DrawEllipse(null, P(argb, thickness), new Rect(x, y, w, h));
        public void Line(double x1, double y1, double x2, double y2,
                         double thickness, uint argb) =>
            g.DrawLine(P(argb, thickness), new Point(x1, y1), new Point(x2, y2));
        public void Fill(Geometry geometry, uint argb) => g.DrawGeometry(B(argb), null, geometry);
        public void Outline(Geometry geometry, uint argb, double thickness) =>
            g.DrawGeometry(null, P(argb, thickness), geometry);
        public void RoundRectOutline(double x, double y, double w, double h,
                                     double corner, uint argb, double thickness) =>
            g.DrawRectangle(null, P(argb, thickness), new Rect(x, y, w, h), corner, corner);

        /// <summary>Closed or open polyline as a geometry.</summary>
        public static Geometry Poly(bool closed, params Point[] points)
        {
            StreamGeometry geo = new();
            using (StreamGeometryContext ctx = geo.Open())
            {
                // The closed flag is passed both as the figure's filled flag and to EndFigure, so
                // closed polylines are filled shapes while open ones are stroke-only. An empty
                // points array throws at points[0].
                ctx.BeginFigure(points[0], closed);
                for (int i = 1; i < points.Length; i++) ctx.LineTo(points[i], true);
                ctx.EndFigure(closed);
            }
            return geo;
        }

        /// <summary>An instrument body: the union of two ellipses.</summary>
        public static Geometry TwoEllipses(Rect a, Rect b) =>
            new CombinedGeometry(GeometryCombineMode.Union,
                new EllipseGeometry(a), new EllipseGeometry(b));

        /// <summary>
        /// A star with numPoints spikes (2*numPoints vertices); vertices
        /// alternate outer -> inner, starting with an outer tip at startAngle
        /// (0 points up).
        /// </summary>
        public static Geometry Star(Point centre, int numPoints,
                                    double innerRadius, double outerRadius, double startAngle)
        {
            var vertices = new Point[numPoints * 2];
            for (int i = 0; i < vertices.Length; i++)
            {
                // Consecutive vertices are 180/numPoints degrees apart. For the five-point star
                // centred at (50, 52) with radii 18 and 42, vertex 0 is the outer tip at (50, 10)
                // and vertex 1 is the inner point at 36 degrees, about (60.6, 37.4).
                double angle = startAngle + i * Math.PI / numPoints;
                // Even indices take the outer radius and odd the inner, so the polygon alternates
                // tip and notch.
                double radius = (i & 1) == 1 ? innerRadius : outerRadius;
                vertices[i] = new Point(centre.X + radius * Math.Sin(angle),
                                        centre.Y - radius * Math.Cos(angle));
            }
            return Poly(true, vertices);
        }

        /// <summary>
        /// A sine curve rendered as an open polyline so it always carries a stroke.
        /// </summary>
        public static Geometry Sine(double x0, double x1, double yCentre,
                                    double amplitude, double periods)
        {
            // The curve is sampled at 48 equal x steps (49 points). Fractional periods are
            // allowed: 1.5 periods end back on the centreline, since sin(3π) = 0.
            const int steps = 48;
            var pts = new Point[steps + 1];
            for (int i = 0; i <= steps; i++)
            {
                double x = x0 + (x1 - x0) * i / steps;
                // Subtracting the sine makes the first half-period rise above yCentre, because
                // screen y grows downward.
                double y = yCentre - amplitude * Math.Sin(2 * Math.PI * periods * i / steps);
                pts[i] = new Point(x, y);
            }
            return Poly(false, pts);
        }

        /// <summary>Seven white keys with black keys over their upper part.</summary>
        public void Keys(double x, double y, double w, double h)
        {
            // Each white key takes a seventh of the width, inset 0.6 on each side to leave visible
            // gaps.
            double key = w / 7;
            for (int i = 0; i < 7; i++)
                Rect(x + i * key + 0.6, y, key - 1.2, h, 1, 0xFFFFFFFF);
            // Each black key is centred on the boundary after white key k and is 0.6 of a white
            // key wide. Skipping boundaries 2 and 6 gives the two-and-three grouping. For the
            // piano (w = 76, key ≈ 10.86) the first black key is centred at x ≈ 22.9.
            foreach (int k in new[] { 0, 1, 3, 4, 5 })           // black-key positions
                Rect(x + (k + 1) * key - key * 0.3, y, key * 0.6, h * 0.6, 0.8, 0xFF111111);
        }

        /// <summary>The dark screen panel the waveshapes are drawn on.</summary>
        public void Screen()
        {
            // Fill and outline use the same rectangle and corner radius, so the border is centred
            // on the panel's edge.
            Rect(8, 18, 84, 64, 8, 0xFF1F2A44);
            RoundRectOutline(8, 18, 84, 64, 8, 0xFF46577F, 2);
        }
    }
}
