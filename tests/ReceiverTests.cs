/*
 * Runs SdrReceiver against devices and stations given through environment variables, collecting
 * demodulated audio either through AudioSink or from the sound output file, and checks the tone
 * heard, the signal level and the status text.
 */
using Xunit;

namespace ValveRadioSdr.Tests;

/// <summary>
/// The "stick" collection keeps these tests from running alongside StereoTests, since both change
/// the same process-wide environment.
/// </summary>
[Collection("stick")]
public class ReceiverTests
{
    /// <summary>
    /// Raw with Volume 1 sends audio to AudioSink; the lock guards the list because the sink may
    /// add to it while the test thread reads it. The first third is dropped as start-up.
    /// </summary>
    static float[] Listen(double hz, Demod mode, RtlModel model = RtlModel.V4, int ms = 900)
    {
        var got = new List<float>();
        using var rx = new SdrReceiver { Raw = true, Volume = 1f };
        rx.AudioSink = (a, n) => { lock (got) got.AddRange(a.Take(n)); };
        rx.Configure(hz, mode, model, 0, 0, false);
        rx.Start();
        Thread.Sleep(ms);
        // The level and status are read before Stop, while the receiver is still running; these
        // static fields carry them back to the test.
        LastDb = rx.SignalDb; LastStatus = rx.Status;
        rx.Stop();
        lock (got) return got.Skip(got.Count / 3).ToArray();
    }
    static float LastDb; static string LastStatus;

    public ReceiverTests()
    {
        Stub.Set("RTLSDR_STUB_DEVICES", "RTL-SDR Blog V3;Generic R820T");
        // Each entry reads as frequency in Hz, mode and the tone in Hz that the tests expect from
        // it, e.g. 98 MHz FM gives 1000 Hz.
        Stub.Set("RTLSDR_STUB_STATIONS", "98000000:FM:1000;999000:AM:700;1602000:AM:1500");
    }

    [Fact]
    public void FmStationGivesItsTone()
    {
        var a = Listen(98e6, Demod.FM);
        Assert.NotEmpty(a);
        Assert.Equal(1000, Stub.Strongest(a, 400, 700, 1000, 1500, 3000));
        float on = LastDb;
        Listen(99e6, Demod.FM);
        // On the station the level must exceed the empty 99 MHz channel by more than 15 dB.
        Assert.True(on > LastDb + 15, $"{on} vs {LastDb}");
    }

    [Fact]
    public void AmStationByDirectSamplingGivesItsTone()
    {
        var a = Listen(999e3, Demod.AM, RtlModel.V3);
        Assert.Equal(700, Stub.Strongest(a, 400, 700, 1000, 1500, 3000));
        Assert.Equal("In ascolto", LastStatus);
    }

    [Fact]
    public void GenericStickCannotReachMediumWave()
    {
        // A generic stick cannot tune 999 kHz, so the status begins "Imposs" and every sample
        // stays zero.
        var a = Listen(999e3, Demod.AM, RtlModel.Generic, 300);
        Assert.StartsWith("Imposs", LastStatus);
        Assert.All(a, v => Assert.Equal(0f, v));
    }

    [Fact]
    public void NoStickReportsAndDoesNotThrow()
    {
        Stub.Set("RTLSDR_STUB_DEVICES", "");
        Listen(98e6, Demod.FM, ms: 200);
        Assert.StartsWith("Nessun", LastStatus);
        Stub.Set("RTLSDR_STUB_DEVICES", "RTL-SDR Blog V3");
        // Index 3 does not exist when only one stick is listed; Start must report this through
        // Status instead of throwing.
        using var rx = new SdrReceiver { DeviceIndex = 3 };
        rx.Start(); Thread.Sleep(200);
        Assert.StartsWith("Imposs", rx.Status);
    }

    [Fact]
    public void PlaysThroughSoundOutput()
    {
        var file = Path.GetTempFileName();
        Stub.Set("WINMM_STUB_OUT", file);
        using (var rx = new SdrReceiver { Raw = false, Volume = 1f })
        {
            rx.Configure(98e6, Demod.FM, RtlModel.V4, 20, 0, false);
            rx.Start(); Thread.Sleep(1200); rx.Stop();
        }
        Stub.Set("WINMM_STUB_OUT", "");
        var b = File.ReadAllBytes(file);
        // The output file is read as consecutive 16-bit samples scaled to ±1 by 32768.
        var pcm = Enumerable.Range(0, b.Length / 2).Select(i => BitConverter.ToInt16(b, 2 * i) / 32768f).ToArray();
        // More than 4800 samples means more than 0.1 s reached the output at 48 kHz.
        Assert.True(pcm.Length > 4800, $"{pcm.Length} samples");
        Assert.Equal(1000, Stub.Strongest(pcm.Skip(pcm.Length / 3).ToArray(), 400, 700, 1000, 1500, 3000));
    }
}
