/*
 * Draws a fixed-size photo of a stereo and paints live displays, LEDs, level meters and knobs over
 * it, and turns mouse input on the photo into changes on the model and its engine. Attach stores
 * the model, runs Build to fill the hotspot and knob lists, and starts a 40 ms timer that calls
 * UpdateSignal and then invalidates, so OnRender repaints from current state. Mouse handlers shift
 * the pointer into photo coordinates, pick the most recently added matching hotspot, and call its
 * Down, Drag, Up or Wheel delegate. Hold-to-repeat buttons share one second timer. Actions the
 * panel cannot carry out itself are raised as command strings through Request.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace ValveRadioSdr;

/// <summary>Pannello stereo fotografico: hotspot mappati in coordinate foto.
/// Tutto viene disegnato in codice e collegato al modello/engine, vedi Attach.</summary>
public sealed class StereoPanel : FrameworkElement
{
    /// <summary>
    /// Used for the text culture and for formatting frequencies, so the decimal separator is a
    /// point whatever the system locale.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>
    /// Hotspots and drawing use photo coordinates, in which the control's top-left corner is
    /// (CropX, CropY); PW and PH are the control's fixed size in pixels.
    /// </summary>
    public const double CropX = 290, CropY = 40, PW = 1960, PH = 1860;
    private readonly BitmapImage _photo;
    /// <summary>
    /// Stays null until Attach; rendering and the mouse down, move and wheel handlers check for
    /// null and do nothing else while it is unset.
    /// </summary>
    private StereoModel _m;
    /// <summary>
    /// Each tick refreshes the signal and forces a repaint, about 25 frames per second.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(40) };
    /// <summary>
    /// Carries plain command strings to the host: "tunermenu", "freq", "eject", "append" and
    /// "playlist".
    /// </summary>
    public event Action<string> Request;
    /// <summary>
    /// Kept only in this panel: Build toggles them and DrawEq shows them as LEDs, and nothing here
    /// passes them to the engine.
    /// </summary>
    private bool _eqRec, _tapeMon;
    /// <summary>
    /// One pair shared by every knob, since only one drag runs at a time; each knob's Down reloads
    /// them from that knob's current value.
    /// </summary>
    private double _dragAng, _dragVal;

    /// <summary>
    /// Order matters: Find searches from the end, so a hotspot added later wins where rectangles
    /// overlap.
    /// </summary>
    private readonly List<Hot> _hot = new();
    private readonly List<KnobDef> _knobs = new();
    /// <summary>
    /// A clickable area, either a rectangle or, when Circle is set, a disc of radius Rad around C;
    /// a null delegate means it ignores that kind of input.
    /// </summary>
    sealed class Hot
    {
        public Rect R;
        public bool Circle;
        public Point C;
        public double Rad;
        public Action<Point, MouseButtonEventArgs> Down;
        public Action<Point> Drag;
        public Action Up;
        public Action<int> Wheel;           // one dir (-1/+1) per detent: strictly discrete
        /// <summary>
        /// Hit test in photo coordinates; the circle test uses the distance from the centre, so a
        /// point exactly on the edge counts.
        /// </summary>
        public bool Hit(Point p) => Circle ? (p - C).Length <= Rad : R.Contains(p);
    }
    /// <summary>
    /// Drawing data for a rotary knob: base at C with radius R and a cap at CapC, which may sit
    /// off-centre. AMin and AMax are the pointer angles in degrees for values 0 and 1.
    /// </summary>
    sealed class KnobDef
    {
        public Point C, CapC;
        public double R, CapR, AMin, AMax;
        public Func<double> Get = null!;
        public Action<double> Set = null!;
    }

    private readonly DispatcherTimer _rep = new();
    // Continuous hold: first after 380ms, then every 70ms.
    private Action? _repAct;
    /// <summary>
    /// Counts repeat ticks since the last StartRepeat, so held buttons can speed up the longer they
    /// are held.
    /// </summary>
    private int _repN;

    public StereoPanel()
    {
        Width = PW; Height = PH;
        ClipToBounds = true;
        _photo = new BitmapImage(new Uri("pack://application:,,,/Assets/stereo.jpg"));
        // The first tick arrives after the 380 ms set by StartRepeat and switches the interval to
        // 70 ms; _repN is incremented before the action runs, so the first repeat sees 1.
        _rep.Tick += (_, _) => { _rep.Interval = TimeSpan.FromMilliseconds(70); _repN++; _repAct?.Invoke(); };
    }

    public void Attach(StereoModel m)
    {
        // The model must be set before Build, because Build captures _m.Engine and its player into
        // the hotspot delegates.
        _m = m;
        Build();
        _timer.Tick += (_, _) => { _m.UpdateSignal(); InvalidateVisual(); };
        _timer.Start();
    }
    /// <summary>
    /// The calling Down handler has already done one immediate step, so this only adds the repeats
    /// that follow; a new call replaces any running repeat action.
    /// </summary>
    private void StartRepeat(Action a)
    {
        _repAct = a; _repN = 0;
        _rep.Interval = TimeSpan.FromMilliseconds(380); _rep.Start();
    }
    private void StopRepeat() { _rep.Stop(); _repAct = null; }

    /// <summary>
    /// Makes a click-only hotspot. OnMouseDown does not filter buttons, so the action runs for any
    /// button, and handlers that care test e.ChangedButton themselves.
    /// </summary>
    private Hot Btn(Rect r, Action<MouseButtonEventArgs> click)
    { var h = new Hot { R = r, Down = (p, e) => click(e) }; _hot.Add(h); return h; }

    /// <summary>
    /// Angle of p around c in degrees, in the range -180..180; with screen y pointing down, a
    /// larger angle means clockwise.
    /// </summary>
    private static double Ang(Point p, Point c) => Math.Atan2(p.Y - c.Y, p.X - c.X) * 180 / Math.PI;

    /// <summary>
    /// Registers a knob for drawing and adds a circular hotspot 4 px wider than the base. Dragging
    /// turns the knob by the pointer's change in angle around the base centre, not by its absolute
    /// position.
    /// </summary>
    private void AddKnob(Point c, double r, Point capC, double capR, double aMin, double aMax,
                         Func<double> get, Action<double> set)
    {
        _knobs.Add(new KnobDef { C = c, R = r, CapC = capC, CapR = capR, AMin = aMin, AMax = aMax, Get = get, Set = set });
        _hot.Add(new Hot
        {
            Circle = true, C = c, Rad = r + 4,
            Down = (p, _) => { _dragAng = Ang(p, c); _dragVal = get(); },
            Drag = p =>
            {
                double a = Ang(p, c);
                double d = a - _dragAng;
                // Unwraps the crossing of the ±180° seam: moving from 170° to -170° gives a raw
                // -340, which becomes +20.
                if (d > 180) d -= 360; if (d < -180) d += 360;
                _dragAng = a;
                // The full sweep aMax - aMin maps onto 0..1. With a 280° sweep, a 28° turn moves
                // 0.1. _dragVal accumulates unsnapped, so a setter that snaps near the centre does
                // not stall the drag.
                _dragVal = Math.Clamp(_dragVal + d / (aMax - aMin), 0, 1);
                set(_dragVal);
            },
            Wheel = d => set(Math.Clamp(get() + 0.03 * d, 0, 1))
        });
    }

    // ---------------- Hotspot (coordinate foto) ----------------

    private void Build()
    {
        var e = _m.Engine;
        // Wheel-only hotspot over the whole tuner strip: each detent tunes one step up or down.
        // Clicks pass it by, because OnMouseDown only picks hotspots that have Down or Drag.
        _hot.Add(new Hot { R = new Rect(410, 325, 1770, 200), Wheel = d => _m.Step(d > 0 ? +1 : -1) });   // DIAL (VFO)
        // Lies inside the dial rectangle but is added later, so it takes clicks there; it has no
        // Wheel, so the wheel still reaches the dial.
        Btn(new Rect(418, 327, 150, 193), ev => _m.SetTuner(!_m.TunerOn));              // TUNER POWER
        // A right click selects the AM entry in the -1 direction; a left or middle click moves +1.
        Btn(new Rect(1240, 375, 62, 125), ev => { if (ev.ChangedButton == MouseButton.Right) _m.SelectAm(-1); else _m.SelectAm(+1); });  // AM reg/pan
        Btn(new Rect(1312, 375, 62, 125), ev => _m.SelectFm());                        // FM
        // Six preset buttons centred on PresetX. A right click or a Ctrl-click stores the preset,
        // any other click recalls it.
        for (int i = 0; i < 6; i++)
        {
            // The for variable is one shared variable, so the delegate needs its own copy;
            // otherwise every button would see i = 6 when it runs.
            int k = i;
            Btn(new Rect(PresetX[i] - 24, 375, 48, 125),
                ev => { if (ev.ChangedButton == MouseButton.Right || Keyboard.Modifiers.HasFlag(ModifierKeys.Control)) _m.StorePreset(k); else _m.RecallPreset(k); });
        }
        // Potenziometri grandi sull'etichetta (sopra il display grande): = DIAL
        foreach (var (r, s) in new[] { (new Rect(1967, 340, 98, 180), -1), (new Rect(2069, 340, 98, 180), 1) })
        {
            // A press steps once by 1 and then repeats, speeding up. With ticks at 380 + (n-1)·70
            // ms, ticks 1–10 step 1, ticks 11–25 (from 1080 ms) step 3, and from tick 26 (2130 ms)
            // each tick steps 8.
            _hot.Add(new Hot
            {
                R = r,
                Down = (_, _) => { _m.Step(s, 1); StartRepeat(() => _m.Step(s, _repN > 25 ? 8 : _repN > 10 ? 3 : 1)); },
                Up = StopRepeat
            });
        }
        // Click sul display: tasto destro = menu tuner; doppio click = digita la frequenza
        Btn(new Rect(820, 355, 235, 70), ev =>
        {
            // A right click opens the tuner menu. Any other double click asks for frequency entry,
            // and a single left click does nothing.
            if (ev.ChangedButton == MouseButton.Right) { Request?.Invoke("tunermenu"); return; }
            if (ev.ClickCount == 2) Request?.Invoke("freq");
        });
        Btn(new Rect(1060, 355, 180, 68), _ => Request?.Invoke("tunermenu"));          // freccia DOWN = menu

        // Equalizzatore: accensione dell'unità EQ
        Btn(new Rect(404, 800, 170, 135), _ => e.EqUnitOn = !e.EqUnitOn);
        // Stampa UP/DOWN: EQ switch on/off, record EQ monitor, tape monitor
        Btn(new Rect(1975, 665, 115, 40), _ => e.EqSwitchOn = !e.EqSwitchOn);
        // Toggles only local LED state, with no effect on the engine here.
        Btn(new Rect(1975, 758, 115, 40), _ => _eqRec = !_eqRec);
        Btn(new Rect(1975, 853, 115, 40), _ => _tapeMon = !_tapeMon);

        // Slider EQ: click/trascina il tasto, tasto destro = 0 dB
        for (int chi = 0; chi < 2; chi++)
        {
            // Two passes, left and right channel, each with seven bands; the slider hotspot x
            // positions come from the static EqLeftX and EqRightX tables that DrawEq also uses.
            var arr = chi == 0 ? e.EqL : e.EqR;
            var xs = chi == 0 ? EqLeftX : EqRightX;
            for (int bi = 0; bi < 7; bi++)
            {
                // A per-iteration copy, because the setY and delegate closures outlive the loop.
                int b = bi;
                _hot.Add(new Hot
                {
                    R = new Rect(xs[bi] - 24, 628, 48, 312),
                    Down = (p, ev) => { if (ev.ChangedButton == MouseButton.Right) arr[b] = 0; else setY(p.Y); },
                    Drag = p => setY(p.Y),
                    Wheel = d => arr[b] = Math.Clamp(arr[b] + d, -10f, 10f)
                });

                // Maps a pointer y to gain: y = 782 is 0 dB and each 10.4 px is 1 dB. For example,
                // y = 760 gives 2.115 dB, which rounds to 2.0. Anything above +10 or below -10 is
                // clamped. The dead zone pulls |dB| < 0.5 to 0: y = 778 gives 0.385 dB, which
                // would otherwise round to 0.5. The wheel instead moves 1 dB per detent without
                // this rounding.
                void setY(double y)
                {
                    double db = (782 - y) / 10.4;
                    if (Math.Abs(db) < .5) db = 0;
                    arr[b] = (float)(Math.Round(Math.Clamp(db, -10, 10) * 2) / 2);   // passo 0,5 dB
                }
            }
        }

        // Plancia: alimentazione, ingressi, diffusori, LOUDNESS
        Btn(new Rect(406, 1068, 170, 170), _ => e.AmpOn = !e.AmpOn);
        // Source indices: 0 PHONO, 1 AUX, 2 TAPE, 3 FM. DrawAmp lights its input LEDs by these
        // numbers, and the deck buttons set 2.
        Btn(new Rect(1481, 1065, 156, 159), _ => e.Source = 0); // PHONO/PICK UP
        Btn(new Rect(1669, 1065, 151, 159), _ => e.Source = 1); // AUX
        Btn(new Rect(1481, 1226, 156, 160), _ => e.Source = 2); // TAPE
        Btn(new Rect(1669, 1226, 151, 160), _ => e.Source = 3); // FM
        Btn(new Rect(404, 1290, 45, 75), _ => e.SpkA = !e.SpkA);
        Btn(new Rect(535, 1290, 45, 75), _ => e.SpkB = !e.SpkB);
        Btn(new Rect(770, 1140, 100, 45), _ => e.Loudness = !e.Loudness);

        // Knob BASS (825), TREBLE (1012), BALANCE (1191), VOLUME (2068)
        AddKnob(new Point(824, 1305), 63, new Point(804, 1328), 47, -140, 140, () => (e.Bass + 1) / 2, v => { double d = v * 2 - 1; e.Bass = (float)(Math.Abs(d) < .06 ? 0 : d); });
        AddKnob(new Point(1011, 1305), 63, new Point(990, 1328), 48, -140, 140, () => (e.Treble + 1) / 2, v => { double d = v * 2 - 1; e.Treble = (float)(Math.Abs(d) < .06 ? 0 : d); });
        AddKnob(new Point(1191, 1305), 63, new Point(1183, 1327), 45, -140, 140, () => (e.Balance + 1) / 2, v => { double d = v * 2 - 1; e.Balance = (float)(Math.Abs(d) < .06 ? 0 : d); });
        // Volume stores the raw 0..1 value with no dead zone, over a 195° sweep from -135° to 60°.
        AddKnob(new Point(2068, 1220), 107, new Point(2081, 1235), 85, -135, 60, () => e.Volume, v => e.Volume = (float)v);

        // Deck: accensione, eject playlist, pulsanti
        var pl = e.Player;
        // Each deck transport button below first checks _m.DeckOn and does nothing while the deck
        // is off.
        Btn(new Rect(310, 1775, 75, 70), _ => _m.SetDeck(!_m.DeckOn));
        Btn(new Rect(315, 1521, 50, 75), _ => Request?.Invoke("eject"));               // EJECT: apri cassetta
        Btn(new Rect(2175, 1515, 50, 75), _ => Request?.Invoke("append"));  // inserisci file (aggiunge a quella corrente)
        Btn(new Rect(545, 1596, 250, 36), ev =>                    // Titolo: tasto destro / doppio click = playlist
        {
            if (ev.ChangedButton == MouseButton.Right || ev.ClickCount == 2) Request?.Invoke("playlist");
        });
        // Switches the amplifier to TAPE and starts playback if paused or stopped; while already
        // playing, only the source changes.
        void DeckPlay()
        {
            if (!_m.DeckOn) return;
            e.Source = 2;                                      // ingresso TAPE
            if (pl.State == Mp3Player.PlayState.Paused) pl.Play(); else if (pl.State == Mp3Player.PlayState.Stopped) pl.Play();
        }
        // Toggles between playing and paused; a stopped player stays stopped.
        void DeckPause()
        {
            if (!_m.DeckOn) return;
            if (pl.State == Mp3Player.PlayState.Playing) pl.Pause(); else if (pl.State == Mp3Player.PlayState.Paused) pl.Play();
        }
        Btn(new Rect(996, 1521, 125, 75), _ => DeckPlay());                              // PLAY
        Btn(new Rect(996, 1600, 125, 75), _ => { if (_m.DeckOn) pl.Stop(); });           // STOP
        Btn(new Rect(996, 1752, 62, 58), _ => DeckPause());                              // PAUSE
        // REW and FF pass -8 or +8 to Seek on press, then repeat it; from the seventh repeat tick
        // on, each seek is tripled to ±24.
        foreach (var (r, dr) in new[] { (new Rect(996, 1680, 62, 70), -8.0), (new Rect(1062, 1680, 60, 70), 8.0) })
        {
            // REW / FF: tieni premuto per scorrere
            _hot.Add(new Hot
            {
                R = r,
                Down = (_, _) =>
                { if (!_m.DeckOn) return; pl.Seek(dr); StartRepeat(() => pl.Seek(dr * (_repN > 6 ? 3 : 1))); },
                Up = StopRepeat
            });
        }
        // The second transport set repeats PLAY and STOP; its << and >> also force the TAPE source
        // before changing track.
        Btn(new Rect(1424, 1521, 132, 75), _ => DeckPlay());                             // NAKAMICHI PLAY  -> esegue playlist
        Btn(new Rect(1424, 1601, 132, 70), _ => { if (_m.DeckOn) pl.Stop(); });          // RETURN/STOP
        Btn(new Rect(1424, 1683, 66, 68), _ => { if (_m.DeckOn) { e.Source = 2; pl.Prev(); } });          // <<
        Btn(new Rect(1494, 1683, 62, 68), _ => { if (_m.DeckOn) { e.Source = 2; pl.Next(); } });          // >>
    }

    // ---------------- Mouse ----------------

    private Point P(MouseEventArgs e)
    { var p = e.GetPosition(this); return new Point(p.X + CropX, p.Y + CropY); }

    /// <summary>
    /// Returns the topmost matching hotspot by scanning the list backwards. Callers pass points
    /// already shifted by CropX and CropY through P, and a null filter accepts any hotspot hit.
    /// </summary>
    private Hot? Find(Point p, Func<Hot, bool> filter = null)
    {
        for (int i = _hot.Count - 1; i >= 0; i--)
            if (_hot[i].Hit(p) && (filter == null || filter(_hot[i]))) return _hot[i];
        return null;
    }
    /// <summary>
    /// _active is the hotspot being dragged with the mouse captured, set only for a left press.
    /// _pressed is the hotspot that receives Up on release, whatever button was used.
    /// </summary>
    private Hot _active, _pressed;

    protected override void OnMouseDown(MouseButtonEventArgs e)
    {
        if (_m == null) return;
        var p = P(e);
        // Only hotspots with Down or Drag take a press, so wheel-only areas let the click fall
        // through.
        var h = Find(p, x => x.Down != null || x.Drag != null);
        if (h == null) return;
        h.Down?.Invoke(p, e);
        _pressed = h;
        // Capturing keeps Drag receiving moves outside the control until the button is released,
        // and brings the release of a hold-to-repeat button back here wherever it happens.
        if (h.Drag != null && e.ChangedButton == MouseButton.Left) { _active = h; CaptureMouse(); }
        else if (h.Up != null) CaptureMouse();
        e.Handled = true;
    }
    protected override void OnMouseMove(MouseEventArgs e)
    {
        if (_m == null) return;
        var p = P(e);
        // Dragging continues only while the left button is down; otherwise the move just updates
        // the cursor, showing a hand over any hotspot that reacts to something.
        if (_active?.Drag != null && e.LeftButton == MouseButtonState.Pressed) _active.Drag(p);
        else Cursor = Find(p, x => x.Down != null || x.Drag != null || x.Wheel != null) != null ? Cursors.Hand : Cursors.Arrow;
    }
    /// <summary>
    /// Releasing any button ends a drag and fires the pressed hotspot's Up; this is what stops the
    /// hold-to-repeat buttons.
    /// </summary>
    protected override void OnMouseUp(MouseButtonEventArgs e)
    {
        _active = null; ReleaseMouseCapture();
        _pressed?.Up?.Invoke();
        _pressed = null;
    }
    protected override void OnMouseWheel(MouseWheelEventArgs e)
    {
        if (_m == null) return;
        var h = Find(P(e), x => x.Wheel != null);
        // Math.Sign turns each wheel event into a single step of -1 or +1, however large its
        // delta.
        if (h != null) { h.Wheel(Math.Sign(e.Delta)); e.Handled = true; }
    }

    // ---------------- Disegno ----------------

    private static readonly Brush Green = Br(80, 255, 100), GreenGlow = Br(80, 255, 100, 55);
    private static readonly Brush PanelEq = Br(52, 50, 43);
    /// <summary>
    /// Each call builds a new frozen brush; frozen brushes cannot be modified afterwards.
    /// </summary>
    private static SolidColorBrush Br(byte r, byte g, byte b, byte a = 255)
    { var x = new SolidColorBrush(Color.FromArgb(a, r, g, b)); x.Freeze(); return x; }

    // 7-segment map (bit: 64=top,32=topright,16=botright,8=bot,4=botleft,2=topleft,1=middle)
    private static readonly int[] SegMask = { 0b1111110, 0b0110000, 0b1101101, 0b1111001, 0b0110011,
                                              0b1011011, 0b1011111, 0b1110000, 0b1111111, 0b1111011 };
    /// <summary>
    /// Draws text with its top at y. With center set, x is the horizontal middle of the text.
    /// </summary>
    private void Txt(DrawingContext dc, string s, double x, double y, double size, Brush br,
                     string font = "Segoe UI", bool bold = false, bool italic = false, bool center = false)
    {
        var ft = new FormattedText(s, Inv, FlowDirection.LeftToRight,
            new Typeface(new FontFamily(font), italic ? FontStyles.Italic : FontStyles.Normal,
                bold ? FontWeights.Bold : FontWeights.Normal, FontStretches.Normal),
            size, br, VisualTreeHelper.GetDpi(this).PixelsPerDip);
        dc.DrawText(ft, new Point(center ? x - ft.Width / 2 : x, y));
    }
    /// <summary>
    /// Draws digit d (0..9) as seven-segment bars inside a w × h box. Each lit bar gets a
    /// translucent glow rectangle 1.5 px wider on every side.
    /// </summary>
    private void Digit(DrawingContext dc, double x, double y, double w, double h, int d)
    {
        // Bar thickness is 17% of the width but at least 2.5 px. For example, w = 36 gives 6.12,
        // and w = 12 gives 2.5.
        double t = Math.Max(2.5, w * 0.17);
        void Seg(int bit, double rx, double ry, double rw, double rh)
        {
            if ((SegMask[d] & bit) == 0) return;
            dc.DrawRectangle(GreenGlow, null, new Rect(rx - 1.5, ry - 1.5, rw + 3, rh + 3));
            dc.DrawRectangle(Green, null, new Rect(rx, ry, rw, rh));
        }
        Seg(64, x + t, y, w - 2 * t, t);
        Seg(1, x + t, y + h / 2 - t / 2, w - 2 * t, t);
        Seg(8, x + t, y + h - t, w - 2 * t, t);
        Seg(2, x, y + t, t, h / 2 - t);
        Seg(32, x + w - t, y + t, t, h / 2 - t);
        Seg(4, x, y + h / 2, t, h / 2 - t);
        Seg(16, x + w - t, y + h / 2, t, h / 2 - t);
    }
    /// <summary>
    /// Draws a numeric string right-aligned at xRight in seven-segment style. The first pass
    /// measures the total advance, the second draws. Characters that are neither digits nor '.' or
    /// ':' leave a blank of one pitch.
    /// </summary>
    private void Number(DrawingContext dc, string s, double xRight, double y, double w, double h, double pitch)
    {
        // right aligned, italic (like the display), colon uses ':' char
        double width = 0;
        foreach (var c in s) width += c == '.' ? w * 0.45 : c == ':' ? w * 0.6 : pitch;
        // Example: the clock string "10:45" with w = 36 and pitch = 46 measures 4·46 + 21.6 =
        // 205.6, so it starts at x = 1546.4.
        double x = xRight - width;
        const double sk = -6;
        // Slants every glyph by -6° around the vertical middle of the line at the right edge; the
        // Pop at the end must match this push.
        dc.PushTransform(new SkewTransform(sk, 0, xRight, y + h / 2));
        double t = Math.Max(2.5, w * 0.17);
        foreach (var c in s)
        {
            if (c == '.') { dc.DrawRectangle(Green, null, new Rect(x + 2, y + h - t - 1, t + 1, t + 1)); x += w * 0.45; }
            else if (c == ':') { dc.DrawRectangle(Green, null, new Rect(x + 3, y + h * 0.28, t + 1, t + 1)); dc.DrawRectangle(Green, null, new Rect(x + 3, y + h * 0.68, t + 1, t + 1)); x += w * 0.6; }
            else if (c >= '0' && c <= '9') { Digit(dc, x, y, w, h, c - '0'); x += pitch; }
            else x += pitch;
        }
        dc.Pop();
    }

    /// <summary>
    /// Rectangular LED centred on (cx, cy). When lit, it draws a translucent 3 px halo and the full
    /// colour. When unlit, each channel becomes c/5 + 12; for example, green (80, 255, 100) dims to
    /// (28, 63, 32).
    /// </summary>
    private void Led(DrawingContext dc, double cx, double cy, double w, double h, bool on, byte r, byte g, byte b)
    {
        if (on) dc.DrawRectangle(Br(r, g, b, 70), null, new Rect(cx - w / 2 - 3, cy - h / 2 - 3, w + 6, h + 6));
        dc.DrawRectangle(on ? Br(r, g, b) : Br((byte)(r / 5 + 12), (byte)(g / 5 + 12), (byte)(b / 5 + 12)),
            new Pen(Br(10, 10, 10, 160), 1), new Rect(cx - w / 2, cy - h / 2, w, h));
    }
    /// <summary>
    /// Draws a green frame only when on; when off the photo shows through unchanged.
    /// </summary>
    private void Lit(DrawingContext dc, Rect r, bool on)
    {
        if (on) dc.DrawRoundedRectangle(Br(80, 255, 100, 40), new Pen(Br(80, 255, 100, 210), 3), r, 4, 4);
    }

    protected override void OnRender(DrawingContext dc)
    {
        // The shift by -CropX and -CropY lets every draw call below use photo coordinates. The
        // photo drawn at (CropX, CropY) with size PW × PH therefore fills the control from its
        // top-left corner.
        dc.PushTransform(new TranslateTransform(-CropX, -CropY));   // crop 1960×1860 (passpartout)
        dc.DrawImage(_photo, new Rect(CropX, CropY, PW, PH));
        // Without a model only the photo is drawn, and the transform is popped before returning.
        if (_m == null) { dc.Pop(); return; }
        DrawTimer(dc);
        DrawTuner(dc);
        DrawEq(dc);
        DrawAmp(dc);
        DrawDeck(dc);
        // Knobs are drawn last, so they sit above the other overlays.
        foreach (var k in _knobs) DrawKnob(dc, k);
        dc.Pop();
    }

    // ---------- TIMER (orologio verde, 12 ore) ----------
    private void DrawTimer(DrawingContext dc)
    {
        // Repaints the clock window dark, then draws the time in the same seven-segment digits.
        dc.DrawRectangle(new LinearGradientBrush(Color.FromRgb(10, 14, 10), Color.FromRgb(2, 3, 2), 90),
            null, new Rect(1462, 126, 303, 100));
        var now = DateTime.Now;
        // Converts to 12-hour time, so hours 0 and 12 both show 12; for example, 13:05 shows
        // "1:05" with PM.
        int h = now.Hour % 12; if (h == 0) h = 12;
        string t = $"{h}:{now.Minute:00}";
        Number(dc, t, 1752, 140, 36, 74, 46);
        Txt(dc, now.Hour >= 12 ? "PM" : "AM", 1474, 180, 30, Green, "Segoe UI", true, true);
        Led(dc, 1285, 187, 12, 22, _m.Engine.AmpOn, 255, 60, 50);     // AMP PWR
        Led(dc, 1356, 187, 12, 22, _m.TunerOn, 70, 255, 90);          // TUNER PWR
    }

    // ---------- TUNER ----------

    private static readonly double[] EqLeftX = { 785, 860, 934, 1010, 1085, 1158, 1233 };
    /// <summary>
    /// Slider centre x positions, shared by Build's hotspots and DrawEq; the two must stay in step.
    /// </summary>
    private static readonly double[] EqRightX = { 1401, 1475, 1550, 1625, 1699, 1771, 1845 };
    private static readonly double[] PresetX = { 1402, 1458, 1519, 1576, 1638, 1695 };

    /// <summary>
    /// The frequency window is cleared every frame and filled only while the tuner is on. The
    /// status box beside it is always drawn and shows "spento" when the tuner is off.
    /// </summary>
    private void DrawTuner(DrawingContext dc)
    {
        var band = _m.Band;
        dc.DrawRectangle(Br(8, 12, 8), null, new Rect(822, 360, 232, 60));
        if (_m.TunerOn)
        {
            // FM bands show "FM". Other names starting with SW, CB or AIR are shortened to that
            // prefix, and any other name is shown in full.
            string bt = band.IsFm ? "FM" : band.Name.StartsWith("SW") ? "SW" : band.Name.StartsWith("CB") ? "CB"
                      : band.Name.StartsWith("AIR") ? "AIR" : band.Name;
            Txt(dc, bt, 842, 391, 17, Green, "Segoe UI", true, true);
            string valTxt, unitTxt;
            // Freq is in hertz. FM shows MHz with two decimals (101300000 → "101.30"), below 1.7
            // MHz it shows whole kHz (999000 → "999"), and otherwise MHz with three decimals
            // (7100000 → "7.100").
            if (band.IsFm) { valTxt = (_m.Freq / 1e6).ToString("0.00", Inv); unitTxt = "MHz"; }
            else if (_m.Freq < 1.7e6) { valTxt = Math.Round(_m.Freq / 1000).ToString("0", Inv); unitTxt = "kHz"; }
            else { valTxt = (_m.Freq / 1e6).ToString("0.000", Inv); unitTxt = "MHz"; }
            Number(dc, valTxt, 1016, 368, 19, 38, 25);
            Txt(dc, unitTxt, 1020, 400, 13, Green, "Segoe UI", true, true);
        }
        // LED: DRIVER, LOCKED, MEMORIZED (arancione)
        Led(dc, 612, 363, 11, 11, false, 80, 255, 100);
        // The first LED is always drawn unlit. This one lights while the tuner is on and tuned.
        Led(dc, 712, 363, 11, 11, _m.TunerOn && _m.Tuned, 80, 255, 100);
        // The orange memory LED stays lit until the time stored in MemoryUntil.
        Led(dc, 613, 408, 11, 11, _m.MemoryUntil > DateTime.Now, 255, 160, 60);
        // Radio/Tape (stampa): AM selezionato / FM
        if (_m.TunerOn) { Lit(dc, new Rect(1241, 379, 50, 26), !band.IsFm); Lit(dc, new Rect(1311, 379, 50, 26), band.IsFm); }
        // A preset button lights when the tuner is on and IsPreset(i) holds for it.
        for (int i = 0; i < 6; i++) Lit(dc, new Rect(PresetX[i] - 15, 378, 30, 24), _m.TunerOn && _m.IsPreset(i));
        // Riga sotto display: device, banda+AM/FM+ricevitore, stato
        dc.DrawRoundedRectangle(Br(0, 0, 0, 110), new Pen(Br(70, 120, 70, 200), 1), new Rect(1062, 358, 176, 64), 4, 4);
        // Shows the selected device name only when the index is inside the device list; Products
        // is read with the same index, truncated to 16 characters.
        string l1 = _m.Devices.Count > _m.DeviceIndex && _m.Devices.Count > 0
            ? "SDR " + _m.DeviceIndex + ": " + Trunc(_m.Products[_m.DeviceIndex], 16) : "SDR: nessuna";
        var g = Br(150, 225, 140);
        Txt(dc, l1, 1068, 361, 12.5, g, "Consolas");
        Txt(dc, band.Name + (band.IsFm ? "" : "  AM") + "  " + (_m.Model == RtlModel.V3 ? "V3" : _m.Model == RtlModel.V4 ? "V4" : "gen"),
            1068, 378, 12.5, g, "Consolas");
        string sig = _m.TunerOn ? _m.Rx.Status : "spento";
        // Status texts with these prefixes or substrings count as problems and are drawn orange
        // instead of pale green.
        var to = sig.StartsWith("Err") || sig.StartsWith("Nessun") || sig.StartsWith("Imposs") || sig.Contains("non trovate") || sig.Contains("32 bit");
        Txt(dc, Trunc(sig, 23), 1068, 395, 12, to ? Br(255, 170, 90) : Br(150, 225, 140, 200), "Consolas");
    }
    /// <summary>
    /// Keeps n - 1 characters plus an ellipsis, so the result is n characters long.
    /// </summary>
    private static string Trunc(string s, int n) => s.Length <= n ? s : s.Substring(0, n - 1) + "…";

    // ---------- EQ (7 cursori sx + 7 dx + stampa) ----------
    private void DrawEq(DrawingContext dc)
    {
        // Each slider slot is first overpainted with the panel colour, then drawn with its knob at
        // the current gain.
        var e = _m.Engine;
        bool unit = e.EqUnitOn;
        for (int chi = 0; chi < 2; chi++)
        {
            var arr = chi == 0 ? e.EqL : e.EqR;
            var xs = chi == 0 ? EqLeftX : EqRightX;
            for (int bi = 0; bi < 7; bi++)
            {
                double x = xs[bi];
                // Inverse of setY in Build: +10 dB puts the knob at y = 678 and -10 dB at y = 886.
                double knobY = 782 - arr[bi] * 10.4;
                dc.DrawRectangle(PanelEq, null, new Rect(x - 22, 628, 44, 312));   // ripulisce fessura + logo
                dc.DrawRoundedRectangle(Br(6, 6, 6), new Pen(Br(30, 30, 28), 1.5), new Rect(x - 14, 634, 28, 298), 3, 3);
                var knob = new LinearGradientBrush(Color.FromRgb(215, 215, 208), Color.FromRgb(120, 120, 114), 90);
                dc.DrawRectangle(Br(0, 0, 0, 120), null, new Rect(x - 15, knobY - 12, 34, 30));
                dc.DrawRoundedRectangle(knob, new Pen(Br(60, 60, 56), 1), new Rect(x - 17, knobY - 15, 34, 30), 2, 2);
                dc.DrawRectangle(unit ? Br(70, 255, 70) : Br(50, 90, 50), null, new Rect(x - 13, knobY - 2, 26, 3.5));
            }
        }
        // NULL/OUT (rosso acceso con l'unità EQ)
        dc.DrawRectangle(unit ? Br(255, 70, 80) : Br(110, 40, 45), null, new Rect(404, 672, 22, 12));
        // Stampa EQ: EQ SWITCH / Record / Tape (LED verdi)
        Led(dc, 2124, 692, 10, 10, e.EqSwitchOn, 80, 255, 100);
        // These two LEDs show only the panel's own _eqRec and _tapeMon toggles.
        Led(dc, 2124, 786, 10, 10, _eqRec, 80, 255, 100);
        Led(dc, 2124, 881, 10, 10, _tapeMon, 80, 255, 100);
    }

    // ---------- AMPLIFICATORE (VU meter 5 verdi + 1 ambra + 1 rosso) ----------
    private static int Leds(float level)
    {
        // Level is a linear amplitude with 1.0 as 0 dB. The 0.0001 floor (-80 dB) keeps Log10 away
        // from zero.
        double db = 20 * Math.Log10(Math.Max(level, .0001)); // 0 dB = picco
        // Maps -40..0 dB onto LEDs at 3.5 dB each. For example, level 0.1 is -20 dB, so 5.71
        // rounds to 6 lit. Level 1.0 gives 11, and all 12 need about +2 dB, a level above 1.
        return (int)Math.Clamp(Math.Round((db + 40) / 3.5), 0, 12); // 3,5 dB per LED (0..-40 dB)
    }
    /// <summary>
    /// Shows amplifier state LEDs and two seven-LED output meters, which stay dark while the
    /// amplifier is off.
    /// </summary>
    private void DrawAmp(DrawingContext dc)
    {
        var e = _m.Engine;
        Led(dc, 556, 1086, 12, 12, e.AmpOn, 80, 255, 100);                            // POWER
        dc.DrawRectangle(Br(56, 58, 50), null, new Rect(1540, 1284, 32, 34));         // foro tester per metterlo a zero
        // ingressi
        Led(dc, 1559, 1144, 18, 14, e.Source == 0, 80, 255, 100);
        Led(dc, 1744, 1144, 18, 14, e.Source == 1, 80, 255, 100);
        Led(dc, 1556, 1301, 18, 14, e.Source == 2, 80, 255, 100);
        Led(dc, 1744, 1306, 18, 14, e.Source == 3, 80, 255, 100);
        // diffusori, LOUDNESS
        Led(dc, 421, 1342, 10, 10, e.SpkA, 80, 255, 100);
        Led(dc, 556, 1342, 10, 10, e.SpkB, 80, 255, 100);
        Led(dc, 852, 1136, 10, 10, e.Loudness, 255, 190, 70);
        // Fessure VU meters (rimuovi i LED vecchi)
        dc.DrawRectangle(Br(17, 17, 16), null, new Rect(1354, 1090, 38, 282));
        dc.DrawRectangle(Br(17, 17, 16), null, new Rect(1441, 1090, 38, 282));
        // y positions of the seven meter LEDs, listed from the bottom up.
        double[] yl = { 1355, 1311, 1270, 1230, 1189, 1147, 1106 }; // dal basso all'alto
        // Linear level thresholds per LED, not dB. A level of 0.2 exceeds the first four, so four
        // LEDs light.
        double[] thr = { .02, .04, .08, .16, .30, .55, .85 };
        // Colours by index: indices 0–4 green, 5 amber, 6 red.
        for (int side = 0; side < 2; side++)
        {
            double x = side == 0 ? 1372 : 1459;
            float lvl = side == 0 ? e.OutL : e.OutR;
            for (int i = 0; i < 7; i++)
                Led(dc, x, yl[i], 12, 12, e.AmpOn && lvl > thr[i],
                    (byte)(i >= 6 ? 255 : i >= 5 ? 255 : 80), (byte)(i >= 6 ? 60 : i >= 5 ? 190 : 255),
                    (byte)(i >= 6 ? 50 : i >= 5 ? 60 : 100));
        }
    }

    // ---------- DECK (metri, titolo, contatori, tasti) ----------
    private void DrawDeck(DrawingContext dc)
    {
        // Covers printed marks on the photo and draws the recording meters, cassette label, track
        // counter, elapsed time and lit transport buttons.
        var e = _m.Engine; var pl = e.Player; bool deckOn = _m.DeckOn; var state = pl.State;
        dc.DrawRectangle(Br(45, 42, 32), null, new Rect(500, 1734, 232, 58));   // ripulisce la "L" del fornitore
        float[] lv = { e.RecL, e.RecR };
        double[] y = { 1747, 1776 };
        for (int side = 0; side < 2; side++)
        {
            // The meters stay dark unless both the deck and the amplifier are on.
            int lit = deckOn && e.AmpOn ? Leds(lv[side]) : 0;
            for (int i = 0; i < 12; i++)
            {
                double x = 516 + i * 17.8;
                byte r, g, b;
                // Per channel, the first 8 LEDs are green, the next 3 pink and the last one red.
                if (i < 8) { r = 70; g = 255; b = 90; }
                else if (i < 11) { r = 255; g = 150; b = 165; }
                else { r = 255; g = 80; b = 70; }
                Led(dc, x, y[side], 12, 12, i < lit, r, g, b);
            }
        }
        // Etichetta della cassetta con il titolo corrente
        if (deckOn)
        {
            var tr = new Rect(545, 1598, 250, 32);
            dc.DrawRoundedRectangle(Br(238, 232, 210), new Pen(Br(150, 140, 110), 1.2), tr, 3, 3);
            dc.PushClip(new RectangleGeometry(new Rect(tr.X + 6, tr.Y, tr.Width - 12, tr.Height)));
            // The title is clipped to the label, inset 6 px on each side; an empty playlist shows
            // a hint to press EJECT instead.
            string title = pl.Playlist.Length == 0 ? "(vuota) premi EJECT" : pl.Title;
            Txt(dc, title, tr.X + 8, tr.Y + 5, 16, Br(25, 35, 100), "Segoe Print");
            dc.Pop();
        }
        // Fondo del tempo trascorso
        dc.DrawRectangle(Br(20, 20, 20), null, new Rect(1158, 1527, 92, 26));
        // Contapezzi: numero del brano (trattino se la playlist è vuota)
        dc.DrawRectangle(Br(24, 28, 12), null, new Rect(1740, 1708, 66, 48));
        if (deckOn)
        {
            // Shows Index + 1 as two digits, capped at 99; an empty playlist shows a single dash
            // bar.
            if (pl.Playlist.Length > 0) Number(dc, $"{Math.Min(99, pl.Index + 1):00}", 1802, 1714, 17, 34, 24);
            else dc.DrawRectangle(Green, null, new Rect(1762, 1730, 22, 4));
        }
        // Tempo trascorso
        if (deckOn)
        {
            var el = pl.Elapsed;
            // Minutes come from TotalMinutes, so times over an hour keep counting, for example
            // 75:03.
            Txt(dc, $"{(int)el.TotalMinutes:00}:{el.Seconds:00}", 1204, 1527, 21, Br(228, 228, 218), "Consolas", true, center: true);
        }
        // Tasti PLAY illuminati in riproduzione, PAUSE in arancio quando in pausa
        if (deckOn)
        {
            // Both PLAY buttons light while playing; PAUSE gets an orange frame while paused.
            Lit(dc, new Rect(997, 1522, 124, 73), state == Mp3Player.PlayState.Playing);   // PLAY
            Lit(dc, new Rect(1425, 1522, 131, 73), state == Mp3Player.PlayState.Playing);  // NAKAMICHI PLAY
            if (state == Mp3Player.PlayState.Paused) dc.DrawRoundedRectangle(Br(255, 190, 60, 40), new Pen(Br(255, 190, 60, 210), 3), new Rect(997, 1753, 61, 56), 4, 4);
        }
        // POWER cassetta
        Led(dc, 346, 1790, 12, 12, deckOn, 80, 255, 100);
    }

    /// <summary>
    /// The pointer angle is the value interpolated between AMin and AMax. The pointer is drawn
    /// pointing up, toward negative y, and then rotated, so a bass value of 0.5 gives 0° and points
    /// straight up. A volume of 0 points to -135°.
    /// </summary>
    private void DrawKnob(DrawingContext dc, KnobDef k)
    {
        var c = k.C; double r = k.R; var cc = k.CapC; double cr = k.CapR;
        double ang = k.AMin + k.Get() * (k.AMax - k.AMin);
        // base con ombra
        dc.DrawEllipse(Br(0, 0, 0, 100), null, new Point(c.X + 3, c.Y + 6), r, r);
        var baseBr = new LinearGradientBrush(Color.FromRgb(200, 200, 198), Color.FromRgb(84, 84, 82), 50);
        dc.DrawEllipse(baseBr, new Pen(Br(40, 40, 40), 2), c, r, r);
        // anelli concentrici sulla base
        for (int i = 1; i <= 5; i++)
        {
            // Five rings on the base, shrinking by 5.5% of the radius each, alternating light and
            // dark.
            double rr = r * (1 - 0.055 * i);
            dc.DrawEllipse(null, new Pen(i % 2 == 0 ? Br(255, 255, 255, 50) : Br(0, 0, 0, 45), 1), c, rr, rr);
        }
        // ombra del tappo
        dc.DrawEllipse(Br(0, 0, 0, 115), null, new Point(cc.X + 4, cc.Y + 5), cr + 3, cr + 3);
        {
            // tappo metallico (punto luce in alto a sinistra)
            var capBr = new RadialGradientBrush
            {
                GradientOrigin = new Point(.35, .30), Center = new Point(.5, .5), RadiusX = .8, RadiusY = .8
            };
            capBr.GradientStops.Add(new GradientStop(Color.FromRgb(242, 242, 240), 0));
            capBr.GradientStops.Add(new GradientStop(Color.FromRgb(192, 192, 190), .6));
            capBr.GradientStops.Add(new GradientStop(Color.FromRgb(138, 138, 136), 1));
            dc.DrawEllipse(capBr, new Pen(Br(92, 92, 90), 2), cc, cr, cr);
        }
        // anelli concentrici sul tappo (zigrinatura metallica)
        for (int i = 0; i < 12; i++)
        {
            double rr = cr * (.10 + .075 * i);
            dc.DrawEllipse(null, new Pen(i % 2 == 0 ? Br(255, 255, 255, 40) : Br(0, 0, 0, 26), .9), cc, rr, rr);
        }
        // indicatore: segno scuro con linea chiara sopra, punte tonde
        dc.PushTransform(new RotateTransform(ang, cc.X, cc.Y));
        // Dark mark with a thinner white line on top, both running from 30% to 88% of the cap
        // radius and drawn inside the rotation.
        dc.DrawLine(new Pen(Br(40, 40, 40, 210), cr * 0.12) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round },
                    new Point(cc.X, cc.Y - cr * 0.30), new Point(cc.X, cc.Y - cr * 0.88));
        dc.DrawLine(new Pen(Br(255, 255, 255, 255), cr * 0.065) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round },
                    new Point(cc.X, cc.Y - cr * 0.30), new Point(cc.X, cc.Y - cr * 0.88));
        dc.Pop();
        // riflesso in alto a sinistra
        dc.DrawEllipse(new LinearGradientBrush(Color.FromArgb(110, 255, 255, 255), Color.FromArgb(0, 255, 255, 255), 80),
            null, new Point(cc.X - cr * .22, cc.Y - cr * .38), cr * .5, cr * .28);
    }
}
