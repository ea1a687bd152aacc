/*
 * Connects the top-bar settings, the two knobs, the dial and the eye to an SdrReceiver. Tuning can
 * come from a dial click, the tuning knob or the keyboard, and every path ends in SetFrequency.
 * SetFrequency stores the value per band in _freqs, moves the dial and, when asked, the knob, then
 * PushConfig sends frequency, mode, gain, ppm and I/Q inversion to the receiver. The volume knob
 * is also the power switch. A 50 ms timer fades the lamp toward _litTarget, adds flicker, smooths
 * the eye and rewrites the status line.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace ValveRadioSdr;

// La finestra: cabinet + griglia (spia magica | manopola + TUNING) + barra di stato.
// Le impostazioni tecniche non hanno piu' una finestra propria: vivono sulla striscia scura in
// alto, sotto il titolo (visibile in schermo intero solo passandoci sopra col mouse).
public partial class MainWindow : Window
{
    /// <summary>
    /// Disposed in the Closing handler set up in the constructor.
    /// </summary>
    readonly SdrReceiver _rx = new();
    /// <summary>
    /// One remembered frequency per band, indexed like _bands, so returning to a band restores its
    /// last tuning.
    /// </summary>
    readonly double[] _freqs;
    readonly Band[] _bands = BandPlan.All;
    readonly System.Windows.Threading.DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(50) };
    readonly Random _rnd = new();
    /// <summary>
    /// Per-tick state for OnTick: lamp drift, sudden lamp dip, and the smoothed eye level.
    /// </summary>
    double _fl, _dip, _eye;
    /// <summary>
    /// Index of the active band in both _bands and _freqs.
    /// </summary>
    int _bi;
    /// <summary>
    /// _ready blocks PushConfig and OnTune until setup is done; _updating marks knob moves made in
    /// code; _power says whether the receiver was started.
    /// </summary>
    bool _ready, _updating, _power;
    double _litTarget;    // 0 spenta, 1 accesa: l'illuminazione sale e scende in dissolvenza

    // Schermo intero, in stile "kiosk": topbar + status nascosti finche' il mouse non tocca
    // il bordo superiore; finestra borderless che riempie lo schermo.
    bool _full;
    /// <summary>
    /// Window settings saved on entering full screen and restored on leaving it.
    /// </summary>
    WindowState _prevState;
    WindowStyle _prevStyle;
    ResizeMode _prevResize;

    public MainWindow()
    {
        InitializeComponent();

        // Each band starts at its midpoint snapped to its grid; a 500–1600 kHz band with a 10 kHz
        // snap starts at 1050 kHz.
        _freqs = _bands.Select(b => Snap(b, (b.Min + b.Max) / 2)).ToArray();
        Dial.Setup(_bands, BandPlan.LoadStations(Path.Combine(AppContext.BaseDirectory, "stations.csv")));
        // SelectBand first jumps to that band's remembered frequency, then the clicked frequency
        // replaces it and the knob follows.
        Dial.DialClicked += (i, f) => { if (i != _bi) SelectBand(i); SetFrequency(Snap(_bands[i], f), true); };

        KnobVol.Value = 0;     // interruttore dell'apparecchio: parte spento, ruotando si accende
        KnobVol.ValueChanged += (_, _) => OnVolume();
        KnobTune.ValueChanged += OnTune;

        foreach (var m in RadioModels.All) CbRadio.Items.Add(m.Name);
        // _ready is set first so the selection event and the calls below reach PushConfig;
        // ApplyModel is also called directly, so the first model is applied either way.
        _ready = true;
        CbRadio.SelectedIndex = 0;
        ApplyModel(RadioModels.All[0]);
        SelectBand(Array.FindIndex(_bands, b => b.Name == "M"));   // ci si accende sulla radio a onde medie

        _timer.Tick += OnTick;
        _timer.Start();
        Closing += (_, _) => _rx.Dispose();

        // F11 -> schermo intero; Esc ne esce; frecce e PagSu/PagGiu fuori da un campo di testo.
        PreviewKeyDown += OnKey;
        // The window takes keyboard focus so the arrow keys reach OnKey.
        Loaded += (_, _) => Focus();
    }

    void OnModelChanged(object sender, SelectionChangedEventArgs e)
    {
        // CbRadio items were added in RadioModels.All order, so the two indices match.
        if (_ready && CbRadio.SelectedIndex >= 0) ApplyModel(RadioModels.All[CbRadio.SelectedIndex]);
    }

    // Mobile & cabinet si rifanno coi colori del modello; i componenti espongono solo setter generici.
    void ApplyModel(RadioModel m)
    {
        Cabinet.Apply(m.Material, m.CabLight, m.CabMid, m.CabDark, m.Grain, m.Radii, m.Seed);
        Speaker.Apply(m.Speaker, m.SpkLight, m.SpkDark);
        Grid.SetColumn(Speaker, m.SpeakerLeft ? 0 : 2); Grid.SetColumn(PanelBox, m.SpeakerLeft ? 2 : 0);
        // SpeakerRatio sizes whichever column holds the speaker and the other stays 1*; a ratio of
        // 0.8 gives the speaker 0.8/1.8, about 44% of the width.
        Col0.Width = new GridLength(m.SpeakerLeft ? m.SpeakerRatio : 1, GridUnitType.Star);
        Col2.Width = new GridLength(m.SpeakerLeft ? 1 : m.SpeakerRatio, GridUnitType.Star);
        PanelBox.Background = new LinearGradientBrush(m.PanelLight, m.PanelDark, 45);
        // Fades from the frame colour to half of each channel, so (200,160,100) becomes
        // (100,80,50).
        DialFrame.BorderBrush = new LinearGradientBrush(m.Frame, Color.FromRgb((byte)(m.Frame.R / 2), (byte)(m.Frame.G / 2), (byte)(m.Frame.B / 2)), 45);
        KnobVol.ApplyColors(m.KnobLight, m.KnobMid, m.KnobDark, m.KnobPointer);
        KnobTune.ApplyColors(m.KnobLight, m.KnobMid, m.KnobDark, m.KnobPointer);
        Dial.ApplyTheme(m.FaceTop, m.FaceBottom, m.Ink);
        DialLight.Lamp = m.Lamp;
        var lbl = new SolidColorBrush(m.Label);
        TxtVolLabel.Foreground = lbl; TxtTuneLabel.Foreground = lbl; Brand.Foreground = lbl;
        Eye.Visibility = m.MagicEye ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Rounds to the nearest multiple of the band's snap, then clamps to the band; with snap 9000,
    /// 1 000 000 Hz gives 111 × 9000 = 999 000 Hz.
    /// </summary>
    static double Snap(Band b, double f) => Math.Clamp(Math.Round(f / b.Snap) * b.Snap, b.Min, b.Max);

    void SelectBand(int i)
    {
        _bi = i;
        var b = _bands[i];
        KnobTune.SweepDegrees = b.Sweep;
        // Uno scatto della rotella sposta la sintonia di un passo della banda.
        KnobTune.WheelStep = b.Step / (b.Max - b.Min);
        Dial.ActiveIndex = i;
        SetFrequency(_freqs[i], true);
    }

    void SetFrequency(double f, bool updateKnob)
    {
        var b = _bands[_bi];
        // The value is clamped but not snapped, so fine keyboard steps keep their exact value.
        f = Math.Clamp(f, b.Min, b.Max);
        _freqs[_bi] = f;
        Dial.Frequency = f;
        if (updateKnob)
        {
            // Prevents OnTune from snapping the value again and calling back into SetFrequency.
            _updating = true;
            // Position within the band as 0..1.
            KnobTune.Value = (f - b.Min) / (b.Max - b.Min);
            _updating = false;
        }
        PushConfig();
    }

    void OnTune(object? s, EventArgs e)
    {
        // Ignores knob events caused by SetFrequency and any that arrive before construction
        // finishes.
        if (_updating || !_ready) return;
        var b = _bands[_bi];
        // Maps the knob linearly across the band, then snaps.
        SetFrequency(Snap(b, b.Min + KnobTune.Value * (b.Max - b.Min)), false);
    }

    // Manopola unica: oltre la soglia dell'interruttore la radio si accende e il resto della corsa
    // regola il volume; riportandola sotto la soglia si spegne, come su una radio vintage.
    void OnVolume()
    {
        double v = KnobVol.Value;
        // Below 0.04 the knob acts as the off position; above it, volume is rescaled to 0..1, so
        // 0.52 gives (0.52−0.04)/0.96 = 0.5.
        bool on = v > 0.04;
        _rx.Volume = (float)Math.Clamp((v - 0.04) / (1 - 0.04), 0, 1);
        if (on && !_power)
        {
            _power = true;
            // The receiver must already hold the current configuration when Start runs.
            PushConfig();             // riattacca l'antenna prima di accendere il ricevitore
            _rx.Start();
            _litTarget = 1;
        }
        else if (!on && _power)
        {
            _power = false;
            _rx.Stop();
            _litTarget = 0;
        }
    }

    // Le impostazioni tecniche sono nella striscia in cima: ogni cambio le applica subito.
    void OnConfigChanged(object sender, RoutedEventArgs e) => PushConfig();

    void PushConfig()
    {
        if (!_ready) return;
        // Slider values under 0.5 mean AGC (sent as 0); others are rounded to 0.1 dB.
        double g = SGain.Value < 0.5 ? 0 : Math.Round(SGain.Value, 1);
        TxtGain.Text = g <= 0 ? "AGC" : g.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " dB";
        // Text that does not parse leaves ppm at 0.
        int.TryParse(TbPpm.Text, out int ppm);
        var b = _bands[_bi];
        _rx.Vintage = ChkVintage.IsChecked == true;
        // A missing selection (-1) becomes 0; the cast relies on the combo's item order matching
        // RtlModel's values.
        _rx.Configure(_freqs[_bi], b.Mode, (RtlModel)Math.Max(CbModel.SelectedIndex, 0), g, ppm, ChkInvert.IsChecked == true);
    }

    // Tastiera: F11 entra/esce dallo schermo intero, Esc ne esce; fuori da un campo di testo:
    //  · Sinistra/Destra = ± passo di sintonia (Ctrl = passo fine, Shift = grossolano)
    //  · Su/Giu = ± volume · PagSu/PagGiu = banda precedente/successiva
    void OnKey(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.F11) { ToggleFullScreen(); e.Handled = true; return; }
        // Escape only acts in full screen, so otherwise it passes through.
        if (e.Key == Key.Escape && _full) { ToggleFullScreen(); e.Handled = true; return; }
        // Text boxes keep the arrow and page keys for editing.
        if (Keyboard.FocusedElement is TextBox) return;
        var b = _bands[_bi];
        // Ctrl gives a tenth of a step, Shift ten steps; Ctrl wins when both are held.
        double step = b.Step * (Keyboard.Modifiers.HasFlag(ModifierKeys.Control) ? 0.1 : Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) ? 10 : 1);
        switch (e.Key)
        {
            case Key.Left: SetFrequency(_freqs[_bi] - step, true); e.Handled = true; return;
            case Key.Right: SetFrequency(_freqs[_bi] + step, true); e.Handled = true; return;
            // Changing KnobVol runs OnVolume, so Down can pass the threshold and switch the radio
            // off.
            case Key.Up: KnobVol.Value += 0.05; e.Handled = true; return;    // volume: su/giù ±5%
            case Key.Down: KnobVol.Value -= 0.05; e.Handled = true; return;
            // Adding the length before subtracting 1 keeps the index non-negative, so band 0 wraps
            // to the last band.
            case Key.PageUp: SelectBand((_bi + _bands.Length - 1) % _bands.Length); e.Handled = true; return;
            case Key.PageDown: SelectBand((_bi + 1) % _bands.Length); e.Handled = true; return;
        }
    }

    // Vero se d, o un suo antenato nell'albero visuale o logico, e' di tipo T.
    static bool IsInside<T>(DependencyObject? d) where T : DependencyObject
    {
        // Visual elements climb the visual tree; others, such as text runs inside a TextBox, climb
        // the logical tree.
        for (; d != null; d = d is Visual or System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d))
            if (d is T) return true;
        return false;
    }

    // Ogni click fuori dai campi di testo riporta il fuoco alla finestra, cosi' la tastiera resta alla radio.
    void OnWindowPreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        // Clicks inside a TextBox keep focus so it can still be edited.
        if (!IsInside<TextBox>(e.OriginalSource as DependencyObject)) ReturnFocusToRadio();
    }

    void ReturnFocusToRadio()
    {
        Keyboard.ClearFocus();
        Focus();
    }

    void OnPpmKeyDown(object sender, KeyEventArgs e)
    {
        // Enter applies the ppm value at once instead of waiting for LostFocus.
        if (e.Key == Key.Enter) { PushConfig(); ReturnFocusToRadio(); e.Handled = true; }
    }

    // Click sul pulsante in alto: entra/esce e poi rifocalizza la radio (come F11).
    void OnFullScreenClick(object sender, RoutedEventArgs e) { ToggleFullScreen(); ReturnFocusToRadio(); }

    void ToggleFullScreen()
    {
        if (!_full)
        {
            _prevState = WindowState; _prevStyle = WindowStyle; _prevResize = ResizeMode;
            WindowStyle = WindowStyle.None; ResizeMode = ResizeMode.NoResize;
            // Going through Normal makes a window that was already maximized maximize again
            // without its border.
            WindowState = WindowState.Normal; WindowState = WindowState.Maximized;   // scuote un'eventuale massimizzazione stantia
            // In schermo intero la striscia in cima si sovrappone al corpo, nascosta finche' il mouse
            // non tocca il bordo alto; la barra di stato sparisce.
            Grid.SetRow(TopBar, 1); TopBar.VerticalAlignment = VerticalAlignment.Top;
            TopBar.Visibility = Visibility.Collapsed; StatusBar.Visibility = Visibility.Collapsed;
            BtnFull.Content = "Esci da schermo intero (F11)";
            _full = true;
        }
        else
        {
            WindowStyle = _prevStyle; ResizeMode = _prevResize; WindowState = _prevState;
            Grid.SetRow(TopBar, 0); TopBar.VerticalAlignment = VerticalAlignment.Stretch;
            TopBar.Visibility = Visibility.Visible; StatusBar.Visibility = Visibility.Visible;
            BtnFull.Content = "Schermo intero (F11)";
            _full = false;
        }
    }

    // Mouse sul bordo in cima (fullscreen) -> appare il TopBar; quando il mouse scende sotto quella
    // fascia si nasconde di nuovo, ma non se una tendina e' aperta, altrimenti la farebbe sparire.
    void OnWindowMouseMove(object sender, MouseEventArgs e)
    {
        if (!_full) return;
        double y = e.GetPosition(this).Y;
        // Between 6 and 80 pixels nothing changes, so the bar stays visible while the mouse is on
        // it.
        if (y < 6) TopBar.Visibility = Visibility.Visible;
        else if (y > 80 && !CbRadio.IsDropDownOpen && !CbModel.IsDropDownOpen)
            TopBar.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Shows three decimals in MHz from 1 MHz up: 98 500 000 gives "98.500 MHz" and 999 000 gives
    /// "999 kHz".
    /// </summary>
    static string FormatFreq(double hz) => hz >= 1e6 ? (hz / 1e6).ToString("0.000", System.Globalization.CultureInfo.InvariantCulture) + " MHz"
                                                     : (hz / 1e3).ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " kHz";

    void OnTick(object? s, EventArgs e)
    {
        // Accensione/spegnimento: l'illuminazione sale e scende in dissolvenza col tempo delle valvole.
        double lit = Dial.Lit;
        if (Math.Abs(lit - _litTarget) > 0.001)
        {
            // Warms up by 0.02 per tick, about 2.5 s from dark to full, and cools by 0.075 per
            // tick, never past the target.
            lit += Math.Clamp(_litTarget - lit, -0.075, 0.02);
            Dial.Lit = lit;
        }

        // Sfarfallio: deriva dolce + di tanto in tanto un calo improvviso della lampada.
        _fl += (_rnd.NextDouble() - 0.5) * 0.045 - _fl * 0.08;
        // Roughly 1.2% of ticks start a dip of 0.1 to 0.28, which then shrinks to 82% each tick.
        if (_rnd.NextDouble() < 0.012) _dip = 0.1 + _rnd.NextDouble() * 0.18;
        _dip *= 0.82;
        DialLight.Lit = lit;
        DialLight.Flicker = Math.Clamp(0.93 + _fl - _dip, 0.55, 1.0);

        // Magic Eye: il ventaglio segue la forza del segnale, smorzato.
        double lvl = _power ? Math.Clamp((_rx.SignalDb + 55) / 35.0, 0, 1) : 0;
        // Moves 15% of the remaining gap each tick.
        _eye += (lvl - _eye) * 0.15;
        Eye.Level = _eye;
        // The eye glows only as brightly as the lamp.
        Eye.Power = lit;

        var b = _bands[_bi];
        TxtStatus.Text = !_power ? "Radio spenta - ruota la manopola del volume (a sinistra) per accenderla"
            : $"{FormatFreq(_freqs[_bi])}   banda {b.Name}   {(b.Mode == Mode.Am ? "AM" : "FM")}   segnale {_rx.SignalDb:0} dB   {_rx.Status}"
              + (_rx.Dropped > 0 ? $"   blocchi persi: {_rx.Dropped}" : "");
    }
}
