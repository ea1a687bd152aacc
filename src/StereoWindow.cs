/*
 * The stereo's window. It creates the StereoModel, attaches a StereoPanel at its fixed photo size
 * and scales it to the window, and answers the panel's Request strings: the tuner menu (sticks,
 * stick model, gain, band), a typed frequency, the cassette's files (eject replaces the playlist,
 * append adds to it) and the playlist. Closing disposes the model, which saves the settings.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;

namespace ValveRadioSdr;

public sealed class StereoWindow : Window
{
    readonly StereoModel _m = new();

    public StereoWindow()
    {
        Title = "HiFi-80 SDR - Stereo";
        // The panel keeps its 1960 × 1860 photo size; the Viewbox scales it to the window.
        Width = 1000; Height = 980;
        Background = Brushes.Black;
        var panel = new StereoPanel();
        panel.Attach(_m);
        panel.Request += OnRequest;
        Content = new Viewbox { Child = panel, Stretch = Stretch.Uniform };
        Closed += (_, _) => _m.Dispose();
    }

    void OnRequest(string r)
    {
        switch (r)
        {
            case "tunermenu": Open(TunerMenu()); break;
            case "freq": AskFreq(); break;
            case "eject": case "append": PickFiles(r == "append"); break;
            case "playlist": Open(PlaylistMenu()); break;
        }
    }

    static MenuItem Item(string header, bool check, Action click)
    {
        var mi = new MenuItem { Header = header, IsChecked = check };
        mi.Click += (_, _) => click();
        return mi;
    }

    void Open(ContextMenu menu) { menu.PlacementTarget = this; menu.Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint; menu.IsOpen = true; }

    ContextMenu TunerMenu()
    {
        var menu = new ContextMenu();
        var sticks = new MenuItem { Header = "Chiavetta" };
        for (int i = 0; i < _m.Devices.Count; i++) { int k = i; sticks.Items.Add(Item(_m.Devices[i], _m.DeviceIndex == i, () => _m.SelectDevice(k))); }
        if (_m.Devices.Count == 0) sticks.Items.Add(new MenuItem { Header = "Nessuna chiavetta", IsEnabled = false });
        sticks.Items.Add(new Separator());
        sticks.Items.Add(Item("Aggiorna elenco", false, _m.RefreshDevices));
        menu.Items.Add(sticks);

        // The same three models as the valve radio's top bar.
        var model = new MenuItem { Header = "Modello" };
        foreach (var (name, md) in new[] { ("RTL-SDR Blog V3", RtlModel.V3), ("RTL-SDR Blog V4", RtlModel.V4), ("Generica R820T", RtlModel.Generic) })
            model.Items.Add(Item(name, _m.Model == md, () => _m.SetModel(md)));
        menu.Items.Add(model);

        // A gain of 0 means AGC, as on the valve radio.
        var gain = new MenuItem { Header = "Guadagno" };
        foreach (double g in new[] { 0, 10, 20, 30, 40, 49.6 })
            gain.Items.Add(Item(g == 0 ? "AGC" : g.ToString("0.#", CultureInfo.InvariantCulture) + " dB", _m.GainDb == g, () => _m.SetGain(g)));
        menu.Items.Add(gain);

        var band = new MenuItem { Header = "Banda" };
        for (int i = 0; i < TunerBands.All.Length; i++) { int k = i; band.Items.Add(Item(TunerBands.All[i].Name, _m.BandIdx == i, () => _m.SwitchBand(k))); }
        menu.Items.Add(band);
        return menu;
    }

    ContextMenu PlaylistMenu()
    {
        var menu = new ContextMenu();
        var pl = _m.Engine.Player;
        var files = pl.Playlist;
        // Like the deck's << and >>, a chosen track switches the amplifier to TAPE.
        for (int i = 0; i < files.Length; i++)
        { int k = i; menu.Items.Add(Item($"{i + 1}. {Path.GetFileNameWithoutExtension(files[i])}", pl.Index == i, () => { if (_m.DeckOn) { _m.Engine.Source = 2; pl.PlayIndex(k); } })); }
        if (files.Length == 0) menu.Items.Add(new MenuItem { Header = "Nessun brano", IsEnabled = false });
        return menu;
    }

    void PickFiles(bool append)
    {
        var dlg = new OpenFileDialog { Multiselect = true, Title = append ? "Aggiungi brani" : "Carica cassetta",
            Filter = "File audio|*.mp3;*.wav;*.wma;*.m4a;*.aac|Tutti i file|*.*" };
        if (dlg.ShowDialog(this) == true) _m.LoadFiles(dlg.FileNames, append);
    }

    // A number that fits a band in MHz is taken as MHz, any other as kHz: "98.5" is FM, "999" MW.
    void AskFreq()
    {
        var box = new TextBox { Width = 160, Margin = new Thickness(8) };
        var ok = new Button { Content = "Sintonizza", IsDefault = true, Margin = new Thickness(8) };
        var dlg = new Window { Title = "Frequenza (MHz o kHz)", SizeToContent = SizeToContent.WidthAndHeight, ResizeMode = ResizeMode.NoResize,
            Owner = this, WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = new StackPanel { Orientation = Orientation.Horizontal, Children = { box, ok } } };
        ok.Click += (_, _) => dlg.DialogResult = true;
        box.Loaded += (_, _) => box.Focus();
        if (dlg.ShowDialog() != true) return;
        if (!double.TryParse(box.Text.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double v)) return;
        _m.SetFreq(TunerBands.All.Any(b => v * 1e6 >= b.Min && v * 1e6 <= b.Max) ? v * 1e6 : v * 1e3);
    }
}
