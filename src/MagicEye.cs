/*
 * The tuning eye, drawn in OnRender: a green glowing disc whose dark shadow sector closes as Level
 * (0..1) rises; Power (0..1) sets how brightly it glows.
 */
using System.Windows;
using System.Windows.Media;

namespace ValveRadioSdr;

public sealed class MagicEye : FrameworkElement
{
    double _level, _power;

    public double Level { get => _level; set { _level = Math.Clamp(value, 0, 1); InvalidateVisual(); } }
    public double Power { get => _power; set { _power = Math.Clamp(value, 0, 1); InvalidateVisual(); } }

    protected override void OnRender(DrawingContext dc)
    {
        double r = Math.Min(ActualWidth, ActualHeight) / 2 - 2;
        if (r < 4) return;
        var c = new Point(ActualWidth / 2, ActualHeight / 2);
        dc.DrawEllipse(new SolidColorBrush(Color.FromRgb(20, 24, 20)), new Pen(new SolidColorBrush(Color.FromRgb(90, 90, 80)), 3), c, r + 1, r + 1);
        byte g = (byte)(40 + 200 * _power);
        var glow = new RadialGradientBrush(Color.FromRgb((byte)(g / 3), g, (byte)(g / 2)), Color.FromRgb((byte)(g / 6), (byte)(g / 2), (byte)(g / 4)));
        dc.DrawEllipse(glow, null, c, r, r);
        // Settore d'ombra in alto: 90 gradi senza segnale, quasi chiuso a segnale pieno.
        double half = (45 - 42 * _level) * Math.PI / 180;
        var sector = new StreamGeometry();
        using (var s = sector.Open())
        {
            s.BeginFigure(c, true, true);
            s.LineTo(new Point(c.X - Math.Sin(half) * r, c.Y - Math.Cos(half) * r), true, false);
            s.ArcTo(new Point(c.X + Math.Sin(half) * r, c.Y - Math.Cos(half) * r), new Size(r, r), 0, false, SweepDirection.Clockwise, true, false);
        }
        dc.DrawGeometry(new SolidColorBrush(Color.FromRgb(10, 14, 10)), null, sector);
        dc.DrawEllipse(new SolidColorBrush(Color.FromRgb(30, 30, 26)), null, c, r * 0.28, r * 0.28);
    }
}
