/*
 * The glass dial, drawn in OnRender: one scale a band, stacked top to bottom, with ticks, the band's
 * name, and the station names at their frequencies; the needle stands on the active band. Lit (0..1)
 * brightens the face as the lamp warms. A click on a scale raises DialClicked with that band and the
 * frequency under the pointer. DialOverlay paints the lamp's glow over it.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace ValveRadioSdr;

public sealed class DialControl : FrameworkElement
{
    const double Gutter = 46;              // spazio a sinistra per il nome della gamma
    Band[] _bands = Array.Empty<Band>();
    List<Station> _stations = new();
    int _active;
    double _freq, _lit;
    Color _top = Colors.Beige, _bottom = Colors.Tan, _ink = Colors.Black;

    public event Action<int, double>? DialClicked;

    public void Setup(Band[] bands, List<Station> stations) { _bands = bands; _stations = stations; InvalidateVisual(); }
    public void ApplyTheme(Color faceTop, Color faceBottom, Color ink) { _top = faceTop; _bottom = faceBottom; _ink = ink; InvalidateVisual(); }
    public int ActiveIndex { get => _active; set { _active = value; InvalidateVisual(); } }
    public double Frequency { get => _freq; set { _freq = value; InvalidateVisual(); } }
    public double Lit { get => _lit; set { _lit = Math.Clamp(value, 0, 1); InvalidateVisual(); } }

    double RowHeight => ActualHeight / Math.Max(1, _bands.Length);
    double X(Band b, double hz) => Gutter + (hz - b.Min) / (b.Max - b.Min) * (ActualWidth - Gutter - 12);

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        if (_bands.Length == 0) return;
        var p = e.GetPosition(this);
        int i = Math.Clamp((int)(p.Y / RowHeight), 0, _bands.Length - 1);
        var b = _bands[i];
        double hz = b.Min + (p.X - Gutter) / (ActualWidth - Gutter - 12) * (b.Max - b.Min);
        DialClicked?.Invoke(i, Math.Clamp(hz, b.Min, b.Max));
        e.Handled = true;
    }

    static Color Mix(Color a, Color b, double t) =>
        Color.FromRgb((byte)(a.R + (b.R - a.R) * t), (byte)(a.G + (b.G - a.G) * t), (byte)(a.B + (b.B - a.B) * t));

    protected override void OnRender(DrawingContext dc)
    {
        double w = ActualWidth, h = ActualHeight;
        if (w < Gutter + 20 || h < 10) return;
        // Spenta la scala e' in penombra; accesa prende i suoi colori.
        double k = 0.35 + 0.65 * _lit;
        dc.DrawRectangle(new LinearGradientBrush(Mix(Colors.Black, _top, k), Mix(Colors.Black, _bottom, k), 90), null, new Rect(0, 0, w, h));
        var ink = new SolidColorBrush(_ink); var pen = new Pen(ink, 1);
        double dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip, rh = RowHeight;
        var face = new Typeface("Georgia");
        for (int i = 0; i < _bands.Length; i++)
        {
            var b = _bands[i]; double y = i * rh + rh * 0.62;
            var name = new FormattedText(b.Name, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, face, Math.Min(20, rh * 0.5), ink, dpi);
            dc.DrawText(name, new Point(12, y - name.Height / 2));
            dc.DrawLine(pen, new Point(X(b, b.Min), y), new Point(X(b, b.Max), y));
            for (int t = 0; t <= 20; t++)
            {
                double x = X(b, b.Min + t * (b.Max - b.Min) / 20);
                dc.DrawLine(pen, new Point(x, y), new Point(x, y - (t % 5 == 0 ? 8 : 4)));
            }
            foreach (var s in _stations)
            {
                if (s.Hz < b.Min || s.Hz > b.Max) continue;
                double x = X(b, s.Hz);
                dc.DrawLine(pen, new Point(x, y), new Point(x, y + 4));
                var ft = new FormattedText(s.Name, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, face, Math.Min(10, rh * 0.25), ink, dpi);
                dc.PushTransform(new RotateTransform(-35, x, y + 6));
                dc.DrawText(ft, new Point(x, y + 6 - ft.Height / 2));
                dc.Pop();
            }
        }
        if (_active >= 0 && _active < _bands.Length)
        {
            // Lancetta rossa sulla gamma attiva.
            var b = _bands[_active]; double x = X(b, Math.Clamp(_freq, b.Min, b.Max));
            dc.DrawRectangle(new SolidColorBrush(Color.FromArgb(40, 0, 0, 0)), null, new Rect(0, _active * rh, w, rh));
            dc.DrawLine(new Pen(new SolidColorBrush(Color.FromRgb(200, 30, 20)), 3), new Point(x, _active * rh + 3), new Point(x, (_active + 1) * rh - 3));
        }
    }
}

public sealed class DialOverlay : FrameworkElement
{
    Color _lamp = Colors.Orange;
    double _lit, _flicker = 1;

    public Color Lamp { get => _lamp; set { _lamp = value; InvalidateVisual(); } }
    public double Lit { get => _lit; set { _lit = value; InvalidateVisual(); } }
    public double Flicker { get => _flicker; set { _flicker = value; InvalidateVisual(); } }

    protected override void OnRender(DrawingContext dc)
    {
        // Bagliore della lampadina dietro il vetro, al centro della scala.
        byte a = (byte)Math.Clamp(110 * _lit * _flicker, 0, 255);
        if (a == 0 || ActualWidth < 1) return;
        var g = new RadialGradientBrush(Color.FromArgb(a, _lamp.R, _lamp.G, _lamp.B), Color.FromArgb(0, _lamp.R, _lamp.G, _lamp.B));
        dc.DrawRectangle(g, null, new Rect(0, 0, ActualWidth, ActualHeight));
    }
}
