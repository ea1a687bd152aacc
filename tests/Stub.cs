// Sets the stand-ins' environment in the process itself (the native getenv does not see
// Environment.SetEnvironmentVariable on Linux), and measures tones in the audio.
using System.Runtime.InteropServices;

namespace ValveRadioSdr.Tests;

static class Stub
{
    [DllImport("libc")] static extern int setenv(string name, string value, int overwrite);

    public static void Set(string name, string value) => setenv(name, value, 1);

    // Tone power at f in a 48 kHz signal (Goertzel).
    public static double Tone(float[] x, double f)
    {
        double c = 2 * Math.Cos(2 * Math.PI * f / 48000), s1 = 0, s2 = 0;
        foreach (var v in x) { double s = v + c * s1 - s2; s2 = s1; s1 = s; }
        return (s1 * s1 + s2 * s2 - c * s1 * s2) / x.Length;
    }

    // The strongest of the candidate tones.
    public static double Strongest(float[] x, params double[] tones) => tones.OrderByDescending(t => Tone(x, t)).First();
}
