/*
 * The speaker's grille, drawn in OnRender: woven cloth, wooden slats or a perforated metal grille,
 * in the model's light and dark colours.
 */
using System.Windows;
using System.Windows.Media;

namespace ValveRadioSdr;

/// <summary>
/// Draws the whole grille in OnRender rather than from child elements, so nothing changes on screen
/// until Apply asks for a new render pass.
/// </summary>
public sealed class SpeakerControl : FrameworkElement
{
    SpeakerStyle _style;
    Color _light = Colors.Tan, _dark = Colors.SaddleBrown;

    public void Apply(SpeakerStyle style, Color light, Color dark)
    {
        _style = style; _light = light; _dark = dark;
        // The three fields are plain fields, not dependency properties, so without
        // InvalidateVisual the old grille would stay until some other layout change redraws it.
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
        double w = ActualWidth, h = ActualHeight;
        // Nothing is drawn below 2 px in either direction, which covers the zero size before the
        // first layout.
        if (w < 2 || h < 2) return;
        var r = new Rect(0, 0, w, h);
        var light = new SolidColorBrush(_light); var dark = new SolidColorBrush(_dark);
        dc.DrawRoundedRectangle(dark, new Pen(Brushes.Black, 2), r, 6, 6);
        // The clip has the same 6 px corners as the frame, so no pattern spills past the rounded
        // edge; the Pop at the end removes it.
        dc.PushClip(new RectangleGeometry(r, 6, 6));
        switch (_style)
        {
            case SpeakerStyle.Cloth:
                // Tela: trama fitta di fili chiari su fondo scuro.
                dc.DrawRectangle(new LinearGradientBrush(_light, _dark, 90), null, r);
                // The threads are the dark colour at alpha 60 of 255, laid every 3 px both ways
                // over the vertical light-to-dark gradient.
                var thread = new Pen(new SolidColorBrush(Color.FromArgb(60, _dark.R, _dark.G, _dark.B)), 1);
                for (double x = 0; x < w; x += 3) dc.DrawLine(thread, new Point(x, 0), new Point(x, h));
                for (double y = 0; y < h; y += 3) dc.DrawLine(thread, new Point(0, y), new Point(w, y));
                break;
            case SpeakerStyle.Slats:
                // Listelli verticali davanti alla tela scura.
                for (double x = 10; x + 12 < w; x += 26)
                    dc.DrawRoundedRectangle(new LinearGradientBrush(_light, _dark, 0), new Pen(dark, 1), new Rect(x, 8, 14, h - 16), 5, 5);
                break;
            default:
                // Griglia metallica forata.
                for (double y = 8; y < h; y += 12)
                    for (double x = 8 + (y / 12 % 2) * 6; x < w; x += 12)
                        dc.DrawEllipse(light, null, new Point(x, y), 3, 3);
                break;
        }
        // The radial shade runs from transparent at the centre to black at alpha 90 at the rim; it
        // is drawn over every style and inside the clip.
        dc.DrawRectangle(new RadialGradientBrush(Color.FromArgb(0, 0, 0, 0), Color.FromArgb(90, 0, 0, 0)), null, r);
        dc.Pop();
    }
}
