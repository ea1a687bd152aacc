/*
 * A round knob, drawn in OnRender. Value runs 0..1 (clamped) and raises ValueChanged on every
 * change, from the mouse or from code. Dragging turns it by the pointer's angle around the centre,
 * SweepDegrees for the whole travel; each wheel detent moves it by WheelStep.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace ValveRadioSdr;

public sealed class KnobControl : FrameworkElement
{
    /// <summary>
    /// _dragAng holds the pointer's last angle in degrees. Each move adds only the change since the
    /// previous move.
    /// </summary>
    double _value, _dragAng;
    Color _light = Colors.WhiteSmoke, _mid = Colors.Silver, _dark = Colors.DimGray, _pointer = Colors.Black;

    public event EventHandler? ValueChanged;
    /// <summary>
    /// SweepDegrees scales dragging and also sets how far the drawn index turns. The default of 300
    /// takes the index from -150 to +150 degrees.
    /// </summary>
    public double SweepDegrees { get; set; } = 300;
    public double WheelStep { get; set; } = 0.02;

    public double Value
    {
        get => _value;
        set
        {
            double v = Math.Clamp(value, 0, 1);
            // Setting an equal value, including pushing past an end that is already reached,
            // returns without redrawing and without raising ValueChanged.
            if (v == _value) return;
            _value = v;
            InvalidateVisual();
            ValueChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public void ApplyColors(Color light, Color mid, Color dark, Color pointer)
    {
        _light = light; _mid = mid; _dark = dark; _pointer = pointer;
        InvalidateVisual();
    }

    Point Centre => new(ActualWidth / 2, ActualHeight / 2);
    /// <summary>
    /// Angles are in -180..180 degrees, with 0 pointing right. Because WPF's Y axis points down,
    /// positive angles go clockwise.
    /// </summary>
    double Ang(Point p) => Math.Atan2(p.Y - Centre.Y, p.X - Centre.X) * 180 / Math.PI;

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        _dragAng = Ang(e.GetPosition(this));
        // Capturing keeps move events coming when the pointer leaves the knob. OnMouseMove acts
        // only while the capture is held.
        CaptureMouse();
        e.Handled = true;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        if (!IsMouseCaptured) return;
        double a = Ang(e.GetPosition(this)), d = a - _dragAng;
        // Unwraps a crossing of the ±180 seam: moving from 179 to -179 gives d = -358, corrected
        // to +2.
        if (d > 180) d -= 360; if (d < -180) d += 360;
        _dragAng = a;
        // For example, a 30 degree turn with SweepDegrees 300 adds 0.1 to Value.
        Value += d / SweepDegrees;
    }

    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e) => ReleaseMouseCapture();

    protected override void OnMouseWheel(MouseWheelEventArgs e)
    {
        // Every wheel event moves the knob by exactly one WheelStep in the wheel's direction,
        // whatever the size of the delta.
        Value += Math.Sign(e.Delta) * WheelStep;
        e.Handled = true;
    }

    protected override void OnRender(DrawingContext dc)
    {
        double r = Math.Min(ActualWidth, ActualHeight) / 2 - 2;
        if (r < 4) return;
        var c = Centre;
        dc.DrawEllipse(Brushes.Transparent, null, c, r + 2, r + 2);     // tutta l'area riceve il mouse
        dc.DrawEllipse(new SolidColorBrush(Color.FromArgb(90, 0, 0, 0)), null, new Point(c.X + 2, c.Y + 4), r, r);
        var body = new RadialGradientBrush { GradientOrigin = new Point(0.35, 0.3) };
        body.GradientStops.Add(new GradientStop(_light, 0));
        body.GradientStops.Add(new GradientStop(_mid, 0.6));
        body.GradientStops.Add(new GradientStop(_dark, 1));
        dc.DrawEllipse(body, new Pen(new SolidColorBrush(_dark), 1.5), c, r, r);
        // Zigrinatura sul bordo.
        var knurl = new Pen(new SolidColorBrush(Color.FromArgb(80, _dark.R, _dark.G, _dark.B)), 1);
        for (int i = 0; i < 36; i++)
        {
            double a = i * Math.PI / 18;
            dc.DrawLine(knurl, new Point(c.X + Math.Cos(a) * r * 0.86, c.Y + Math.Sin(a) * r * 0.86), new Point(c.X + Math.Cos(a) * r, c.Y + Math.Sin(a) * r));
        }
        // Indice: parte da -150 gradi e gira quanto la manopola (piu' giri per le gamme lunghe).
        double ang = (-150 + _value * SweepDegrees) * Math.PI / 180;
        var p = new Pen(new SolidColorBrush(_pointer), Math.Max(2, r * 0.09)) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
        // The index runs from 30% to 80% of the radius. Sin is used for x and -cos for y, so angle
        // 0 points straight up, and Value 0 points to the lower left.
        dc.DrawLine(p, new Point(c.X + Math.Sin(ang) * r * 0.3, c.Y - Math.Cos(ang) * r * 0.3), new Point(c.X + Math.Sin(ang) * r * 0.8, c.Y - Math.Cos(ang) * r * 0.8));
    }
}
