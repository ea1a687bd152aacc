/*
 * Feeds a 1 kHz tone into StereoEngine's Sdr feed and reads its interleaved stereo output,
 * checking the left equaliser, the balance and the amplifier switch by Goertzel tone power or by
 * peak levels.
 */
using Xunit;

namespace ValveRadioSdr.Tests;

public class EngineTests
{
    /// <summary>
    /// Samples are at 48 kHz with amplitude 0.3, matching the rate Stub.Tone assumes.
    /// </summary>
    static float[] Sine(double f, int n) => Enumerable.Range(0, n).Select(i => (float)(0.3 * Math.Sin(2 * Math.PI * f * i / 48000))).ToArray();

    // Feeds a tone through the tuner source and returns the left and right output.
    static (float[] L, float[] R) Run(StereoEngine e, double f)
    {
        // Source 3 with the tuner and amplifier on routes the Sdr feed to the output.
        e.Source = 3; e.TunerOn = true; e.AmpOn = true;
        e.Sdr.Write(Sine(f, 19200), 19200);
        var buf = new float[2 * 9600];
        e.Read(buf, 0, buf.Length);
        // Even indices are left, odd are right; skipping the first 4800 frames (0.1 s) leaves out
        // the start of the signal.
        return (buf.Where((_, i) => i % 2 == 0).Skip(4800).ToArray(), buf.Where((_, i) => i % 2 == 1).Skip(4800).ToArray());
    }

    [Fact]
    public void EqBoostRaisesThatBand()
    {
        var flat = Run(new StereoEngine(), 1000).L;
        var e = new StereoEngine { EqUnitOn = true, EqSwitchOn = true };
        e.EqL[3] = 10;
        var (l, r) = Run(e, 1000);
        // Tone returns power, so +10 dB is a ratio of 10; the range 8 to 12 allows for filter
        // shape.
        Assert.InRange(Stub.Tone(l, 1000) / Stub.Tone(flat, 1000), 8, 12);   // +10 dB
        // Only EqL was raised, so the right channel stays within 10 % of flat.
        Assert.InRange(Stub.Tone(r, 1000) / Stub.Tone(flat, 1000), 0.9, 1.1);
    }

    [Fact]
    public void BalanceAttenuatesTheOtherSide()
    {
        var (l, r) = Run(new StereoEngine { Balance = 0.5f }, 1000);
        // With Balance 0.5 the left peak is about half the right one.
        Assert.InRange(l.Max() / r.Max(), 0.45, 0.55);
    }

    [Fact]
    public void AmpOffIsSilentAndTunerSourceDrainsTheFeed()
    {
        var e = new StereoEngine();
        var (l, _) = Run(e, 1000);
        Assert.True(l.Max() > 0.01f);
        e.AmpOn = false;
        var buf = new float[2 * 9600];
        e.Read(buf, 0, buf.Length);
        Assert.All(buf, v => Assert.Equal(0f, v));
        // The feed held 19200 samples; two reads of 9600 emptied it.
        var rest = new float[10]; e.Sdr.Read(rest, 10);
        Assert.All(rest, v => Assert.Equal(0f, v));
    }
}
