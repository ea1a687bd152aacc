/*
 * Produces the 48 kHz stereo output stream. SdrFeed buffers mono tuner audio pushed in through
 * Write, and StereoEngine drains that feed whenever NAudio's output device pulls a buffer on its
 * playback thread. Each pulled buffer takes its input from the tuner feed or the player. It then
 * runs per-channel filters, gain, clipping and peak metering. Most control fields are volatile and
 * are copied into locals once per buffer, so a change made from another thread applies from the
 * next buffer.
 */
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace ValveRadioSdr;

public sealed class SdrFeed
{
    /// <summary>
    /// Holds up to 96000 samples. _r is the oldest sample, _w the next free slot and _count the
    /// fill level, all guarded by _lk.
    /// </summary>
    private readonly float[] _ring = new float[96000];
    private readonly object _lk = new();
    private int _r, _w, _count;
    /// <summary>
    /// Gates output: Read returns silence until at least 9600 samples have built up, and drops back
    /// to unprimed after an underrun.
    /// </summary>
    private bool _primed;

    public void Clear() { lock (_lk) { _count = _w = _r = 0; _primed = false; } }

    public void Write(float[] data, int n)
    {
        lock (_lk)
        {
            for (int i = 0; i < n; i++)
            {
                // When the ring is full the oldest sample is dropped, so the newest one always
                // fits.
                if (_count == _ring.Length) { _r = (_r + 1) % _ring.Length; _count--; }
                _ring[_w] = data[i]; _w = (_w + 1) % _ring.Length; _count++;
            }
            // Caps latency: above 19200 queued samples the reader jumps ahead to keep only the
            // newest 9600. For example, 25000 queued gives d = 15400 and leaves 9600.
            if (_count > 19200) { int d = _count - 9600; _r = (_r + d) % _ring.Length; _count -= d; }
        }
    }

    public void Read(float[] dst, int n)
    {
        lock (_lk)
        {
            if (!_primed && _count >= 9600)
                _primed = true;
            if (!_primed) { Array.Clear(dst, 0, n); return; }
            int i = 0;
            for (; i < n && _count > 0; i++) { dst[i] = _ring[_r]; _r = (_r + 1) % _ring.Length; _count--; }
            // On underrun the rest is zero-filled and the feed unprimes, so playback waits for
            // another 9600 samples.
            if (i < n) { Array.Clear(dst, i, n - i); _primed = false; }
        }
    }
}

/// <summary>Stereo → grafický EQ 7 pásem (Peaking) → tón (Bass/Treble) → loudness (Low-shelf + High-shelf) → balance/hlasitost.</summary>
public sealed class StereoEngine : ISampleProvider, IDisposable
{
    private const double Fs = 48000.0;
    private static readonly double[] Freqs = { 60, 150, 400, 1000, 2400, 6000, 15000 };

    public volatile int Source = 3;    // 3 = Tuner (FM), 2 = Deck
    public volatile bool AmpOn;
    public volatile bool EqUnitOn;
    public volatile bool EqSwitchOn = false;
    public volatile bool Loudness = false;
    public volatile bool TunerOn;
    public volatile float Bass = 0f, Treble = 0f, Balance = 0f;
    /// <summary>
    /// Peak levels after gain and clipping, held with decay across buffers.
    /// </summary>
    public volatile float OutL = 0f, OutR = 0f;
    public volatile float RecL = 0f, RecR = 0f;   // pikové úrovně před hlasitostí — na indikátory

    public readonly SdrFeed Sdr = new();
    public readonly Mp3Player Player = new();
    public volatile bool SpkA = true, SpkB = true;
    public volatile float Volume = 0.45f;
    public readonly float[] EqL = new float[7];
    public readonly float[] EqR = new float[7];

    private readonly Biquad[,] _eq = new Biquad[2, 7];
    private readonly Biquad[] _bass = { new Biquad(), new Biquad() }, _treble = { new Biquad(), new Biquad() }, _ll = { new Biquad(), new Biquad() }, _lh = { new Biquad(), new Biquad() };
    private WaveOutEvent? _out;
    /// <summary>
    /// Mono scratch buffer for the tuner path; it is grown, never shrunk, when a buffer asks for
    /// more frames.
    /// </summary>
    private float[] _mono = new float[4096];

    public StereoEngine()
    {
        for (int c = 0; c < 2; c++) for (int i = 0; i < 7; i++) _eq[c, i] = new Biquad();
    }

    public WaveFormat WaveFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(48000, 2);

    public void Start()
    {
        // Calls while an output device already exists do nothing. The 16-bit converter wraps this
        // float provider.
        if (_out != null) return;
        _out = new WaveOutEvent { DesiredLatency = 100, NumberOfBuffers = 3 };
        _out.Init(new SampleToWaveProvider16(this));
        _out.Play();
    }

    public void Dispose()
    {
        try { _out?.Stop(); _out?.Dispose(); } catch { }
        _out = null;
        Player.Dispose();
    }

    private void UpdateCoeffs(float vol)
    {
        for (int i = 0; i < 7; i++)
        {
            _eq[0, i].Peak(Fs, Freqs[i], 1.4, EqL[i]);
            _eq[1, i].Peak(Fs, Freqs[i], 1.4, EqR[i]);
        }
        // The loudness boost shrinks as volume rises. At volume 0.45 the low shelf gets 9 × 0.55 =
        // 4.95 and the high shelf 2.75; at volume 1 both are 0.
        double ls = Loudness ? 9.0 * (1 - vol) : 0.0, lh = Loudness ? 5.0 * (1 - vol) : 0.0;
        for (int c = 0; c < 2; c++)
        {
            _bass[c].LowShelf(Fs, 120, 10.0 * Bass); _treble[c].HighShelf(Fs, 9000, 10.0 * Treble);
            _ll[c].LowShelf(Fs, 100, ls); _lh[c].HighShelf(Fs, 8000, lh);
        }
    }

    public int Read(float[] buffer, int offset, int count)
    {
        // count is in interleaved floats, two per frame.
        int frames = count / 2;
        if (_mono.Length < frames) _mono = new float[frames];

        int src = Source;
        bool ampOn = AmpOn;
        // The feed is drained even when the tuner is off, and each mono sample is copied to both
        // channels.
        if (src == 3) { Sdr.Read(_mono, frames); bool on = TunerOn; for (int i = 0; i < frames; i++) { float v = on ? _mono[i] : 0f; buffer[offset + 2 * i] = v; buffer[offset + 2 * i + 1] = v; } }
        else if (src == 2 && ampOn) Player.Read(buffer, offset, count);
        else Array.Clear(buffer, offset, count);

        // With the amp off the buffer is silence and every meter falls to 0.8 of its value per
        // buffer.
        if (!ampOn) { Array.Clear(buffer, offset, count); OutL *= 0.8f; OutR *= 0.8f; RecL *= 0.8f; RecR *= 0.8f; return count; }
        float vol = Volume;
        // Coefficients are rebuilt on every buffer, so slider changes apply within one buffer.
        UpdateCoeffs(vol);
        bool eqOn = EqUnitOn && EqSwitchOn, ld = Loudness;
        // Square-law volume: 0.45 gives 0.45² × 1.6 ≈ 0.324.
        float gbase = vol * vol * 1.6f;
        // Balance only attenuates the opposite side. 0.3 gives left 0.7 and right 1; -0.3 gives
        // left 1 and right 0.7.
        float bal = Balance, gL = bal > 0 ? 1 - bal : 1, gR = bal < 0 ? 1 + bal : 1;
        // Output is muted only when both speaker pairs are off.
        float spkMask = (SpkA || SpkB) ? 1f : 0f;
        float pkL = 0, pkR = 0, oL = 0, oR = 0;

        for (int i = 0; i < frames; i++)
        {
            int b = offset + i * 2;
            for (int c = 0; c < 2; c++)
            {
                int idx = b + c; float x = buffer[idx];
                if (eqOn) for (int f = 0; f < 7; f++) x = _eq[c, f].Process(x);
                x = _bass[c].Process(x); x = _treble[c].Process(x);
                if (ld) { x = _ll[c].Process(x); x = _lh[c].Process(x); }
                // This peak is taken after filtering but before gain, for RecL and RecR.
                float p = MathF.Abs(x); if (c == 0) { if (p > pkL) pkL = p; } else if (p > pkR) pkR = p;
                x *= gbase * (c == 0 ? gL : gR) * spkMask;
                if (x > 1f) x = 1f; else if (x < -1f) x = -1f;
                float ao = MathF.Abs(x); if (c == 0) { if (ao > oL) oL = ao; } else if (ao > oR) oR = ao;
                buffer[idx] = x;
            }
        }
        // Peak hold with decay: each level falls to 82% per buffer unless the new peak is higher.
        RecL = MathF.Max(pkL, RecL * 0.82f);
        RecR = MathF.Max(pkR, RecR * 0.82f);
        OutL = MathF.Max(oL, OutL * 0.82f);
        OutR = MathF.Max(oR, OutR * 0.82f);
        return count;
    }
}
