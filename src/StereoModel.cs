/*
 * Holds the tuner and amplifier state and turns it into calls on the SDR receiver and the audio
 * engine. The constructor routes the receiver's audio into the engine's feed, lists the sticks,
 * loads saved settings and starts output, then starts the receiver if the tuner is on. Band,
 * frequency and preset changes update BandIdx and Freq, reset the signal floor and push the new
 * configuration through PushRx. StereoSettings is the JSON shape that Load reads and Save writes
 * under the application data folder, and Dispose saves before releasing the receiver and engine.
 */
using System.Collections.Generic;
using System.Linq;

namespace ValveRadioSdr;

public sealed class TunerBand
{
    public string Name { get; init; } = "";
    public double Min { get; init; }
    public double Max { get; init; }
    public double Step { get; init; }
    public Demod Mode { get; init; }
    public bool IsFm => Mode == Demod.FM;
}

public static class TunerBands
{
    /// <summary>
    /// Rows default to AM demodulation; only the FM row passes a mode.
    /// </summary>
    private static TunerBand B(string n, double min, double max, double step, Demod m = Demod.AM) => new() { Name = n, Min = min, Max = max, Step = step, Mode = m };
    /// <summary>
    /// Limits and steps are in Hz. Index 0 is FM and every other row is AM, and SelectAm and
    /// SelectFm depend on that layout.
    /// </summary>
    public static readonly TunerBand[] All = new[]
    {
        B("FM", 87.5e6, 108.0e6, 50000, Demod.FM), B("MW", 531e3, 1602e3, 9e3), B("LW", 153e3, 279e3, 9e3),
        B("SW 120 m", 2.300e6, 2.495e6, 5000), B("SW 90 m", 3.200e6, 3.400e6, 5000),
        B("SW 75 m", 3.900e6, 4.000e6, 5000), B("SW 60 m", 4.750e6, 5.060e6, 5000), B("SW 49 m", 5.900e6, 6.200e6, 5000),
        B("SW 41 m", 7.200e6, 7.450e6, 5000), B("SW 31 m", 9.400e6, 9.900e6, 5000),
        B("SW 25 m", 11.60e6, 12.10e6, 5000), B("SW 22 m", 13.57e6, 13.87e6, 5000),
        B("SW 19 m", 15.10e6, 15.80e6, 5000), B("SW 16 m", 17.48e6, 17.90e6, 5000),
        B("SW 15 m", 18.90e6, 19.02e6, 5000), B("SW 13 m", 21.45e6, 21.85e6, 5000),
        B("SW 11 m", 25.67e6, 26.10e6, 5000), B("CB 27 MHz", 26.965e6, 27.405e6, 10000),
        B("AIR 118-137", 118e6, 137e6, 25000)
    };
    /// <summary>
    /// Unknown names fall back to index 1, the MW band, so a stale saved name still lands on a
    /// valid band.
    /// </summary>
    public static int Find(string name) { for (int i = 0; i < All.Length; i++) if (All[i].Name == name) return i; return 1; }
}

public sealed class StereoSettings
{
    public int Model { get; set; }
    public int Device { get; set; }
    public double Gain { get; set; }
    public string Band { get; set; } = "FM";
    public double Freq { get; set; } = 93.8e6;
    /// <summary>
    /// The six preset slots are stored as parallel arrays; an empty band name marks an unused slot.
    /// </summary>
    public string[] PresetBands { get; set; } = new string[6];
    public double[] PresetFreqs { get; set; } = new double[6];
    public float[] EqL { get; set; } = new float[7];
    public float[] EqR { get; set; } = new float[7];
    public float Volume { get; set; } = 0.45f;
    public float Bass { get; set; }
    public float Treble { get; set; }
    public float Balance { get; set; }
    public int Source { get; set; } = 3;
    public bool TunerOn { get; set; } = true;
    public bool AmpOn { get; set; } = true;
    public bool EqUnit { get; set; } = true;
    public bool Loudness { get; set; }
    public bool EqSwitch { get; set; }
    public bool DeckOn { get; set; } = true;
    public List<string> Playlist { get; set; } = new();
}

/// <summary>Model: naladěný SDR + audio řetězec. TunerOn=false → vypnutý displej.</summary>
public sealed class StereoModel : IDisposable
{
    public readonly StereoEngine Engine = new();
    public readonly SdrReceiver Rx = new();
    public int BandIdx = 0;          // FM
    public double Freq = 93.8e6;
    public bool TunerOn;
    public bool MemoryFlash;
    public bool DeckOn = true;
    public DateTime MemoryUntil = DateTime.MinValue;
    /// <summary>
    /// A null entry is an empty preset slot.
    /// </summary>
    public (string Band, double Freq)?[] Presets = new (string, double)?[6];
    public RtlModel Model = RtlModel.V4;
    public int DeviceIndex;
    public double GainDb;
    public List<string> Devices = new();
    public List<string> Products = new();
    public bool Tuned;
    /// <summary>
    /// Noise-floor estimate in dB used by UpdateSignal. Setting _floorInit to false makes the next
    /// reading reseed it.
    /// </summary>
    private float _floor = -60f;
    /// <summary>
    /// _lastAm and _lastFm record where each mode was left, so switching between FM and AM returns
    /// there.
    /// </summary>
    private int _lastAm = 1;
    private double _lastFm = 93.8e6;
    private bool _floorInit;
    private static string SettingsPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "HIFI80SDR", "stereo.json");

    public StereoModel()
    {
        // Demodulated audio goes straight into the engine's ring feed.
        Rx.Raw = true; Rx.Vintage = false; Rx.Volume = 1f; Rx.AudioSink = (a, n) => Engine.Sdr.Write(a, n);
        // Devices are listed before Load, so Load can check the saved device index against the
        // list.
        RefreshDevices();
        Load();
        Engine.Start();
        if (TunerOn) StartRx();   // zapnutý tuner → jede i SDR
    }

    public TunerBand Band => TunerBands.All[BandIdx];

    /// <summary>Obnoví seznam připojených RTL-SDR zařízení (#index + sériové číslo, je-li k dispozici).
    /// Nejdřív se pokusíme přečíst USB strings přes rtlsdr_get_device_usb_strings — to dá
    /// product, manufacturer a serial; když je produkt prázdný, použijeme
    /// název z rtlsdr_get_device_name.</summary>
    public void RefreshDevices()
    {
        Devices.Clear(); Products.Clear();
        try
        {
            uint n = RtlNative.rtlsdr_get_device_count();
            for (uint i = 0; i < n; i++)
            {
                byte[] man = new byte[256], product = new byte[256], serial = new byte[256];
                string prod = "", serialStr = "";
                if (RtlNative.rtlsdr_get_device_usb_strings(i, man, product, serial) == 0)
                {
                    // The 256-byte buffers come back NUL-padded, so trailing NULs are trimmed.
                    prod = System.Text.Encoding.ASCII.GetString(product).TrimEnd('\0');
                    serialStr = System.Text.Encoding.ASCII.GetString(serial).TrimEnd('\0');
                }
                // Falls back to the driver's device name, then to a fixed label.
                if (string.IsNullOrWhiteSpace(prod))
                {
                    IntPtr namePtr = RtlNative.rtlsdr_get_device_name(i);
                    prod = namePtr != IntPtr.Zero ? System.Runtime.InteropServices.Marshal.PtrToStringAnsi(namePtr) ?? "RTL-SDR" : "RTL-SDR";
                }
                Products.Add(prod);
                // The serial number is appended only when one was read.
                Devices.Add($"#{i}  {prod}" + (string.IsNullOrWhiteSpace(serialStr) ? "" : "  (s/n " + serialStr + ")"));
            }
        }
        catch { /* RTL not available */ }
    }

    /// <summary>Switch to the RTL-SDR at the given index (e.g. when the user connects a second stick).</summary>
    public void SelectDevice(int index)
    {
        // The receiver is stopped before the index changes. It is restarted only if the tuner is
        // on, whatever state it was in before.
        bool was = Rx.IsRunning;
        if (was) Rx.Stop();
        DeviceIndex = index;
        // Update the RTL model to match the product name of that device
        if (index >= 0 && index < Products.Count)
        {
            // A product name containing V4 selects V4, and one containing V3 selects V3Direct; V4
            // is checked first. Any other name leaves Model unchanged.
            string upper = Products[index].ToUpperInvariant();
            if (upper.Contains("V4")) Model = RtlModel.V4;
            else if (upper.Contains("V3")) Model = RtlModel.V3Direct;
        }
        if (TunerOn) StartRx();
    }

    public void SetModel(RtlModel m) { Model = m; PushRx(); }
    public void SetGain(double g) { GainDb = g; PushRx(); }

    private void StartRx()
    {
        // The device index and configuration are set before Start.
        Rx.DeviceIndex = DeviceIndex;
        PushRx();
        Rx.Start();
    }
    public void PushRx() => Rx.Configure(Freq, Band.Mode, Model, GainDb, 0, false);

    /// <summary>False = vypnutý displej (tuner nezíká, bez signálu, žádný SDR). True = vše jako dříve.</summary>
    public void SetTuner(bool on)
    {
        TunerOn = on;
        Engine.TunerOn = on;
        // Clearing first drops stale audio and makes the feed wait to re-prime.
        if (on) { Engine.Sdr.Clear(); StartRx(); }
        else Rx.Stop();
    }

    public void SetBand(int idx, double? freq = null)
    {
        BandIdx = Math.Clamp(idx, 0, TunerBands.All.Length - 1);
        var b = Band;
        // Without a frequency the band centre is used, then snapped to the step grid. The MW
        // centre of 1066.5 kHz is 118.5 steps, which Math.Round takes to the even 118, giving 1062
        // kHz.
        Freq = Math.Clamp(freq ?? (b.Min + b.Max) / 2, b.Min, b.Max);
        Freq = Math.Round(Freq / b.Step) * b.Step;
        // Retuning resets the floor, so the Tuned test starts from the new channel's level.
        _floorInit = false;
        PushRx();
    }

    public void SetFreq(double hz)
    {
        var b = Band;
        // An out-of-band frequency selects the first band that contains it; if none does, it is
        // clamped into the current band. Unlike SetBand, the result is not snapped to the step
        // grid.
        if (hz < b.Min || hz > b.Max)
        {
            for (int i = 0; i < TunerBands.All.Length; i++)
                if (hz >= TunerBands.All[i].Min && hz <= TunerBands.All[i].Max) { BandIdx = i; b = Band; break; }
        }
        Freq = Math.Clamp(hz, b.Min, b.Max);
        _floorInit = false; PushRx();
    }

    public void Step(int dir, double mult = 1)
    {
        var b = Band;
        // Snaps to the grid before stepping, then wraps at the band edges. Stepping up from 108.0
        // MHz on FM gives 108.05 MHz, which is past the maximum, so it wraps to 87.5 MHz.
        double f = Math.Round(Freq / b.Step) * b.Step + dir * b.Step * mult;
        if (f > b.Max) f = b.Min; else if (f < b.Min) f = b.Max;
        Freq = f; _floorInit = false; PushRx();
    }

    public void SelectAm(int dir = 1)
    {
        // From FM this goes back to the last AM band at its centre. From AM it cycles through
        // indices 1 to the last, skipping FM at 0.
        if (Band.IsFm) { _lastFm = Freq; SetBand(_lastAm < 1 ? 1 : _lastAm); }
        else { int i = BandIdx + dir; if (i >= TunerBands.All.Length) i = 1; if (i < 1) i = TunerBands.All.Length - 1; _lastAm = i; SetBand(i); }
    }
    public void SelectFm() { if (!Band.IsFm) { _lastAm = BandIdx; SetBand(0, _lastFm); } }
    public void SwitchBand(int idx) { if (Band.IsFm) _lastFm = Freq; else _lastAm = BandIdx; SetBand(idx, idx == 0 ? _lastFm : null); }

    /// <summary>
    /// MemoryUntil opens a window of 1.2 seconds from now.
    /// </summary>
    public void StorePreset(int i) { Presets[i] = (Band.Name, Freq); MemoryUntil = DateTime.Now.AddSeconds(1.2); }
    public void RecallPreset(int i)
    {
        // An unknown band name goes to MW through Find. SetFreq may then move to whichever band
        // holds the stored frequency.
        if (Presets[i] is var (bd, f))
        {
            if (Band.IsFm) _lastFm = Freq;
            BandIdx = TunerBands.Find(bd);
            SetFreq(f);
        }
    }
    /// <summary>
    /// Matches on band name and a frequency within 1 Hz.
    /// </summary>
    public bool IsPreset(int i) => Presets[i] is var (bd, f) && bd == Band.Name && Math.Abs(f - Freq) < 1.0;

    public void UpdateSignal()
    {
        float db = Rx.SignalDb;
        if (!TunerOn) { Tuned = false; return; }
        if (!_floorInit) { _floor = db; _floorInit = true; }
        // The floor can drop at once to any lower reading but rises by only 0.004 dB per call.
        // Tuned needs a reading 9 dB above it: a floor of -60 and a reading of -48 gives Tuned.
        _floor = Math.Min(db, _floor + 0.004f);
        Tuned = db > _floor + 9f;
    }

    public void SetDeck(bool on) { DeckOn = on; if (!on) Engine.Player.Stop(); }
    /// <summary>
    /// Loading files also switches the engine to the Deck source.
    /// </summary>
    public void LoadFiles(IEnumerable<string> files, bool append) { Engine.Player.SetPlaylist(files, append); Engine.Source = 2; }

    private void Load()
    {
        // On any failure the tuner and amp are turned on, and whatever was already applied stays.
        try
        {
            // With no settings file the model starts with tuner, amp and EQ unit on, volume 0.45
            // and the FM band, heard through the engine's default FM input.
            if (!File.Exists(SettingsPath)) { TunerOn = true; Engine.AmpOn = true; Engine.EqUnitOn = true; Engine.Volume = 0.45f; Engine.TunerOn = true; BandIdx = 0; return; }
            var s = System.Text.Json.JsonSerializer.Deserialize<StereoSettings>(File.ReadAllText(SettingsPath)) ?? new StereoSettings();
            // Model is clamped to 0..2. Source is not checked, and the engine outputs silence for
            // values other than 2 and 3.
            Model = (RtlModel)Math.Clamp(s.Model, 0, 2);
            DeviceIndex = Math.Max(0, s.Device);
            // The index is reset only when sticks were found, so a saved index survives while none
            // are connected.
            if (Devices.Count > 0 && DeviceIndex >= Devices.Count) DeviceIndex = 0;  // device removed
            GainDb = s.Gain;
            BandIdx = TunerBands.Find(s.Band);
            Freq = s.Freq;
            // A frequency outside the band goes to the band centre, without snapping.
            if (Freq < Band.Min || Freq > Band.Max) Freq = (Band.Min + Band.Max) / 2;
            // A slot loads only when both arrays reach that index and its band name is not empty.
            for (int i = 0; i < 6; i++) if (i < s.PresetBands.Length && !string.IsNullOrEmpty(s.PresetBands[i]) && i < s.PresetFreqs.Length) Presets[i] = (s.PresetBands[i], s.PresetFreqs[i]);
            for (int i = 0; i < 7; i++) { if (i < s.EqL.Length) Engine.EqL[i] = s.EqL[i]; if (i < s.EqR.Length) Engine.EqR[i] = s.EqR[i]; }
            Engine.Volume = s.Volume; Engine.Bass = s.Bass; Engine.Treble = s.Treble; Engine.Balance = s.Balance;
            Engine.Source = s.Source; Engine.Loudness = s.Loudness; Engine.EqSwitchOn = s.EqSwitch;
            TunerOn = s.TunerOn; Engine.TunerOn = TunerOn; Engine.AmpOn = s.AmpOn; Engine.EqUnitOn = s.EqUnit; DeckOn = s.DeckOn;
            // Playlist entries whose files no longer exist are dropped.
            var pl = s.Playlist.Where(File.Exists).ToList(); if (pl.Count > 0) Engine.Player.SetPlaylist(pl, false);
        }
        catch { TunerOn = true; Engine.AmpOn = true; Engine.TunerOn = true; }
    }

    public void Save()
    {
        try
        {
            // The EQ arrays are cloned and the playlist copied, so the snapshot does not share the
            // engine's arrays.
            var s = new StereoSettings { Model = (int)Model, Device = DeviceIndex, Gain = GainDb, Band = Band.Name, Freq = Freq,
                Volume = Engine.Volume, Bass = Engine.Bass, Treble = Engine.Treble, Balance = Engine.Balance, Source = Engine.Source,
                Loudness = Engine.Loudness, EqSwitch = Engine.EqSwitchOn, TunerOn = TunerOn, AmpOn = Engine.AmpOn, EqUnit = Engine.EqUnitOn, DeckOn = DeckOn,
                EqL = (float[])Engine.EqL.Clone(), EqR = (float[])Engine.EqR.Clone(), Playlist = Engine.Player.Playlist.ToList() };
            // Empty slots are written as an empty name and 0, which Load skips.
            for (int i = 0; i < 6; i++) { s.PresetBands[i] = Presets[i]?.Band ?? ""; s.PresetFreqs[i] = Presets[i]?.Freq ?? 0; }
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
            // Any failure here is swallowed.
            File.WriteAllText(SettingsPath, System.Text.Json.JsonSerializer.Serialize(s, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
        }
        catch { }
    }

    /// <summary>
    /// Settings are saved before the receiver and engine are torn down.
    /// </summary>
    public void Dispose() { Save(); Rx.Dispose(); Engine.Dispose(); }
}
