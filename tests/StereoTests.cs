/*
 * Exercises StereoModel as a whole: tuning and band steps, AM/FM memory, presets, stick selection,
 * tape playback through the amplifier, Mp3Player's playlist moves, and saving and reloading
 * settings. Each test gets its own temporary settings folder and a fixed list of three sticks.
 * Output checks read the left channel of the file the sound output writes and identify the tone by
 * Goertzel power.
 */
using NAudio.Wave;
using Xunit;

namespace ValveRadioSdr.Tests;

// The stereo's model as its window joins it: tuner, deck, amplifier output and saved settings.
[Collection("stick")]
public class StereoTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance per test, so every test has a fresh folder, deleted again in
    /// Dispose.
    /// </summary>
    readonly string _dir = Directory.CreateTempSubdirectory().FullName;

    public StereoTests()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _dir);   // the settings folder on Linux
        // The order fixes the indices the tests use: 0 is V4, 1 generic, 2 V3.
        Stub.Set("RTLSDR_STUB_DEVICES", "RTL-SDR Blog V4;Generic R820T;RTL-SDR Blog V3");
        Stub.Set("RTLSDR_STUB_STATIONS", "98000000:FM:1000");
    }

    public void Dispose() => Directory.Delete(_dir, true);

    // A tone file of the given rate and channels, written with NAudio.
    string Wav(string name, double f, double seconds, int rate = 48000, int channels = 2)
    {
        var path = Path.Combine(_dir, name);
        using var w = new WaveFileWriter(path, WaveFormat.CreateIeeeFloatWaveFormat(rate, channels));
        // Each frame repeats the same sample in every channel.
        for (int i = 0; i < (int)(rate * seconds); i++)
            for (int c = 0; c < channels; c++) w.WriteSample((float)(0.3 * Math.Sin(2 * Math.PI * f * i / rate)));
        return path;
    }

    // The left channel of what the stereo sent to the sound output while act ran.
    float[] Output(Action<StereoModel> act)
    {
        var file = Path.Combine(_dir, "out.pcm");
        Stub.Set("WINMM_STUB_OUT", file);
        // The model is disposed before the file is read, so its output has ended.
        using (var m = new StereoModel()) act(m);
        Stub.Set("WINMM_STUB_OUT", "");
        var b = File.ReadAllBytes(file);
        // Each frame is 4 bytes, two 16-bit channels, and only the first (left) is kept; the first
        // third is dropped as start-up.
        var left = Enumerable.Range(0, b.Length / 4).Select(i => BitConverter.ToInt16(b, 4 * i) / 32768f).ToArray();
        return left.Skip(left.Length / 3).ToArray();
    }

    /// <summary>
    /// Reads frames of interleaved stereo straight from the player and keeps the left channel.
    /// </summary>
    static float[] Left(Mp3Player p, int frames)
    {
        var buf = new float[2 * frames];
        p.Read(buf, 0, buf.Length);
        return buf.Where((_, i) => i % 2 == 0).ToArray();
    }

    [Fact]
    public void FirstStartPlaysTheTunerThroughTheFmInput()
    {
        // With no saved settings the model starts with the tuner playing, so tuning 98 MHz alone
        // must bring the 1000 Hz tone out.
        var pcm = Output(m => { m.SetFreq(98e6); Thread.Sleep(1500); });
        Assert.True(pcm.Length > 9600, $"{pcm.Length} samples");
        Assert.Equal(1000, Stub.Strongest(pcm, 400, 700, 1000, 1500, 3000));
    }

    [Fact]
    public void StepWrapsAndSetFreqFindsTheBand()
    {
        using var m = new StereoModel();
        m.SetBand(0, 108e6);
        // From 108 MHz, the top of band 0, a step up wraps to 87.5 MHz and a step down wraps back.
        m.Step(1);
        Assert.Equal(87.5e6, m.Freq);
        m.Step(-1);
        Assert.Equal(108e6, m.Freq);
        m.SetFreq(999e3);
        Assert.Equal("MW", m.Band.Name);
        Assert.Equal(999e3, m.Freq);
        // 500 MHz fits no band, so it is clamped to the top of MW, 1602 kHz.
        m.SetFreq(500e6);   // no band holds it: clamped into the current one
        Assert.Equal(1602e3, m.Freq);
    }

    [Fact]
    public void AmAndFmReturnWhereTheyWereLeft()
    {
        using var m = new StereoModel();
        m.SetFreq(98.1e6);
        // The first AM press from FM gives MW, a second gives LW; FM then returns to 98.1 MHz and
        // AM to LW, the AM band last used.
        m.SelectAm();
        Assert.Equal("MW", m.Band.Name);
        m.SelectAm();
        Assert.Equal("LW", m.Band.Name);
        m.SelectFm();
        Assert.Equal(98.1e6, m.Freq);
        m.SelectAm();
        Assert.Equal("LW", m.Band.Name);
    }

    [Fact]
    public void PresetsStoreAndRecallAndAnEmptySlotChangesNothing()
    {
        using var m = new StereoModel();
        m.SetFreq(999e3);
        m.StorePreset(2);
        m.SetFreq(98e6);
        // Slot 5 was never stored, so the frequency stays at 98 MHz.
        m.RecallPreset(5);
        Assert.Equal(98e6, m.Freq);
        m.RecallPreset(2);
        Assert.Equal(("MW", 999e3), (m.Band.Name, m.Freq));
        Assert.True(m.IsPreset(2));
    }

    [Fact]
    public void SelectDeviceTakesTheModelFromTheProductName()
    {
        using var m = new StereoModel();
        Assert.Equal(3, m.Devices.Count);
        m.SelectDevice(2);
        // The V3 name gives V3Direct here; after a restart the same stick reads back as V3.
        Assert.Equal(RtlModel.V3Direct, m.Model);
        m.SelectDevice(0);
        Assert.Equal(RtlModel.V4, m.Model);
        m.SelectDevice(1);   // a generic name leaves the model as it was
        Assert.Equal((1, RtlModel.V4), (m.DeviceIndex, m.Model));
    }

    [Fact]
    public void LoadedTapePlaysThroughTheAmplifier()
    {
        var tape = new[] { Wav("a.wav", 700, 3), Wav("b.wav", 1500, 3) };
        // The first track's 700 Hz is heard, not the second's 1500 Hz.
        var pcm = Output(m => { m.LoadFiles(tape, false); m.Engine.Player.Play(); Thread.Sleep(1200); });
        Assert.Equal(700, Stub.Strongest(pcm, 400, 700, 1000, 1500, 3000));
    }

    [Fact]
    public void DeckSkipsUnreadableFilesAndMovesThroughTheList()
    {
        var bad = Path.Combine(_dir, "bad.wav");
        File.WriteAllText(bad, "not audio");
        using var p = new Mp3Player();
        // The unreadable file sits at index 0; the appended track b is 44.1 kHz mono, yet its 1500
        // Hz tone is found in the 48 kHz stereo read.
        p.SetPlaylist(new[] { bad, Wav("a.wav", 700, 1) }, false);
        p.SetPlaylist(new[] { Wav("b.wav", 1500, 5, 44100, 1) }, true);
        p.Play();
        // Play passes over the bad file to index 1, titled by its name without extension.
        Assert.Equal((1, "a"), (p.Index, p.Title));
        Assert.Equal(700, Stub.Strongest(Left(p, 9600), 700, 1500));
        p.Next();
        Assert.Equal(1500, Stub.Strongest(Left(p, 9600), 700, 1500));
        p.Seek(3.5);
        Assert.InRange(p.Elapsed.TotalSeconds, 3.5, 4.0);
        p.Seek(10);   // past the end: ignored
        Assert.InRange(p.Elapsed.TotalSeconds, 3.5, 4.0);
        p.Prev();     // past 3 s: back to the start of the track
        Assert.Equal(2, p.Index);
        Assert.True(p.Elapsed.TotalSeconds < 1);
        p.Prev();
        Assert.Equal(1, p.Index);
        // 52800 frames are 1.1 s at 48 kHz, longer than the 1 s of a, so reading crosses into b.
        Left(p, 52800);   // the end of a opens b
        Assert.Equal((2, Mp3Player.PlayState.Playing), (p.Index, p.State));
        // Six seconds exceed b's five, so the list ends, stops and returns to index 0.
        Left(p, 6 * 48000);   // the end of the list stops and rewinds
        Assert.Equal((0, Mp3Player.PlayState.Stopped), (p.Index, p.State));
    }

    [Fact]
    public void SettingsSavedOnCloseAreLoadedOnStart()
    {
        var tape = Wav("a.wav", 700, 1);
        using (var m = new StereoModel())
        {
            m.SelectDevice(2);   // the V3 stick
            m.SetFreq(999e3); m.StorePreset(0); m.SetGain(20);
            m.Engine.Volume = 0.7f; m.Engine.EqL[3] = 4; m.Engine.Loudness = true;
            m.LoadFiles(new[] { tape }, false);
        }
        using (var n = new StereoModel())
        {
            // Source 2 is the value the window sets for tape, here restored after a tape was
            // loaded.
            Assert.Equal(("MW", 999e3, 20.0), (n.Band.Name, n.Freq, n.GainDb));
            Assert.Equal((2, RtlModel.V3), (n.DeviceIndex, n.Model));
            Assert.True(n.IsPreset(0));
            Assert.Equal((0.7f, 4f, true, 2), (n.Engine.Volume, n.Engine.EqL[3], n.Engine.Loudness, n.Engine.Source));
            Assert.Equal(new[] { tape }, n.Engine.Player.Playlist);
            // Turning both off before this model saves means the all-on state below can only come
            // from the damaged file being refused, not from saved values.
            n.Engine.AmpOn = false; n.SetTuner(false);
        }
        // A damaged file leaves the tuner and amplifier on.
        File.WriteAllText(Path.Combine(_dir, "HIFI80SDR", "stereo.json"), "{ broken");
        using var d = new StereoModel();
        Assert.True(d.TunerOn && d.Engine.AmpOn && d.Engine.TunerOn);
    }
}
