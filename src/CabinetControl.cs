/*
 * The radio's cabinet, drawn in OnRender: a rounded box in the model's colours. Wood gets grain
 * lines and knots placed by the seed, bakelite a mottled gloss, lacquer a smooth sheen.
 */
using System.Windows;
using System.Windows.Media;

namespace ValveRadioSdr;

public sealed class CabinetControl : FrameworkElement
{
    /// <summary>
    /// Until Apply is called these defaults draw the box; _mat starts as Wood because Wood is the
    /// first CabinetMaterial member.
    /// </summary>
    CabinetMaterial _mat;
    Color _light = Colors.SaddleBrown, _mid = Colors.Sienna, _dark = Colors.Maroon, _grain = Colors.Black;
    CornerRadius _radii = new(12);
    int _seed = 1;

    /// <summary>
    /// Apply replaces every look setting at once and invalidates, so the next OnRender repaints.
    /// The seed makes the random grain repeatable: the same seed gives the same sequence of lines
    /// and knots on every redraw.
    /// </summary>
    public void Apply(CabinetMaterial material, Color light, Color mid, Color dark, Color grain, CornerRadius radii, int seed)
    {
        _mat = material; _light = light; _mid = mid; _dark = dark; _grain = grain; _radii = radii; _seed = seed;
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
        double w = ActualWidth, h = ActualHeight;
        // A box under 2 px on either side is not drawn at all.
        if (w < 2 || h < 2) return;
        var box = Rounded(new Rect(0, 0, w, h), _radii);
        var fill = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(0.3, 1) };
        fill.GradientStops.Add(new GradientStop(_light, 0));
        fill.GradientStops.Add(new GradientStop(_mid, 0.45));
        fill.GradientStops.Add(new GradientStop(_dark, 1));
        // The box is filled first with the diagonal gradient and outlined with the dark colour;
        // the texture for the material is drawn on top of it.
        dc.DrawGeometry(fill, new Pen(new SolidColorBrush(_dark), 3), box);
        // The clip keeps the grain and gloss inside the rounded corners. It stays in force until
        // the Pop at the end of OnRender.
        dc.PushClip(box);
        // A new Random with the same seed on every render reproduces the draws. Positions are
        // fractions of the current size, so a resized cabinet keeps its pattern, scaled to fit.
        var rnd = new Random(_seed);
        if (_mat == CabinetMaterial.Wood)
        {
            // Venatura: linee ondulate orizzontali, e qualche nodo ellittico.
            var pen = new Pen(new SolidColorBrush(Color.FromArgb(70, _grain.R, _grain.G, _grain.B)), 1.2);
            // Grain lines are 5 to 14 px apart, with a fresh random gap each step.
            for (double y = 4; y < h; y += 5 + rnd.NextDouble() * 9)
            {
                var g = new StreamGeometry();
                using (var c = g.Open())
                {
                    // a is the wave height (1 to 5 px), ph its phase and k its spatial frequency,
                    // all drawn once per line.
                    double a = 1 + rnd.NextDouble() * 4, ph = rnd.NextDouble() * 6, k = 0.004 + rnd.NextDouble() * 0.01;
                    c.BeginFigure(new Point(0, y), false, false);
                    // Points are placed every 8 px up to w+8, so the last segment passes the right
                    // edge and the clip trims it.
                    for (double x = 8; x <= w + 8; x += 8) c.LineTo(new Point(x, y + a * Math.Sin(x * k + ph)), true, true);
                }
                dc.DrawGeometry(null, pen, g);
            }
            // The bound draws rnd.Next(3) again on every test. i = 0 and 1 always pass, i = 2
            // passes on a draw of 1 or 2, i = 3 only on a draw of 2, and i = 4 never does, so
            // there are 2 to 4 knots.
            for (int i = 0; i < 2 + rnd.Next(3); i++)
            {
                var p = new Point(rnd.NextDouble() * w, rnd.NextDouble() * h);
                // Each knot has four rings, growing from 9 by 4.2 to 24 by 10.8 px. Their alpha
                // fades from 100 to 40, so the outer rings are fainter.
                for (int r = 1; r <= 4; r++)
                    dc.DrawEllipse(null, new Pen(new SolidColorBrush(Color.FromArgb((byte)(120 - r * 20), _grain.R, _grain.G, _grain.B)), 1.5), p, 5 * r + 4, 2.2 * r + 2);
            }
        }
        else if (_mat == CabinetMaterial.Bakelite)
        {
            // Bachelite: macchie scure sparse sotto un riflesso lucido.
            for (int i = 0; i < 160; i++)
                dc.DrawEllipse(new SolidColorBrush(Color.FromArgb(40, _grain.R, _grain.G, _grain.B)), null,
                    new Point(rnd.NextDouble() * w, rnd.NextDouble() * h), 3 + rnd.NextDouble() * 14, 2 + rnd.NextDouble() * 8);
            // The gloss covers the top 35% of the height and fades to transparent going down.
            dc.DrawRectangle(new LinearGradientBrush(Color.FromArgb(70, 255, 255, 255), Color.FromArgb(0, 255, 255, 255), 90), null, new Rect(0, 0, w, h * 0.35));
        }
        else
            dc.DrawRectangle(new LinearGradientBrush(Color.FromArgb(90, 255, 255, 255), Color.FromArgb(0, 255, 255, 255), 30), null, new Rect(0, 0, w * 0.6, h));
        // This Pop removes the clip pushed before the texture was drawn.
        dc.Pop();
    }

    // Rettangolo con i quattro raggi del modello.
    static Geometry Rounded(Rect r, CornerRadius c)
    {
        var g = new StreamGeometry();
        using (var ctx = g.Open())
        {
            // The figure starts just right of the top-left arc. Each side is followed by a
            // clockwise quarter arc with that corner's radius, and the last arc closes back to
            // this point.
            ctx.BeginFigure(new Point(r.Left + c.TopLeft, r.Top), true, true);
            ctx.LineTo(new Point(r.Right - c.TopRight, r.Top), true, true);
            ctx.ArcTo(new Point(r.Right, r.Top + c.TopRight), new Size(c.TopRight, c.TopRight), 0, false, SweepDirection.Clockwise, true, true);
            ctx.LineTo(new Point(r.Right, r.Bottom - c.BottomRight), true, true);
            ctx.ArcTo(new Point(r.Right - c.BottomRight, r.Bottom), new Size(c.BottomRight, c.BottomRight), 0, false, SweepDirection.Clockwise, true, true);
            ctx.LineTo(new Point(r.Left + c.BottomLeft, r.Bottom), true, true);
            ctx.ArcTo(new Point(r.Left, r.Bottom - c.BottomLeft), new Size(c.BottomLeft, c.BottomLeft), 0, false, SweepDirection.Clockwise, true, true);
            ctx.LineTo(new Point(r.Left, r.Top + c.TopLeft), true, true);
            ctx.ArcTo(new Point(r.Left + c.TopLeft, r.Top), new Size(c.TopLeft, c.TopLeft), 0, false, SweepDirection.Clockwise, true, true);
        }
        return g;
    }
}
