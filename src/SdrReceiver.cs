/*
 * The program's radio. Start opens stick DeviceIndex and reads 8-bit I/Q on its own thread until
 * Stop. The stick is tuned a quarter of the sample rate above the station, so the station lies
 * clear of the DC spike and is brought to zero by a multiply with j^n. AM: decimation to 48 kHz,
 * ~5 kHz channel filter, envelope over its mean carrier. FM: decimation to 240 kHz, phase
 * discriminator, 50 us de-emphasis, decimation to 48 kHz. The audio (48 kHz mono float, times
 * Volume) goes to AudioSink when Raw is set, otherwise to the sound card through WaveOutEvent.
 * Configure may be called at any time; the reading thread applies it before its next block.
 */
using System.Runtime.InteropServices;
using NAudio.Wave;

namespace ValveRadioSdr;

public sealed class SdrReceiver : IDisposable
{
    const int Fs = 960000, Offset = Fs / 4, Block = 32768, AudioFs = 48000;

    public volatile float Volume = 0.5f;
    public volatile bool Vintage;
    public volatile bool Raw;
    public Action<float[], int>? AudioSink;
    public int DeviceIndex;
    public volatile float SignalDb = -100f;
    public volatile string Status = "Spento";
    public volatile int Dropped;
    public bool IsRunning => _thread != null;

    readonly object _lk = new();
    double _freq = 1e6, _gain;
    Demod _mode;
    RtlModel _model;
    int _ppm;
    bool _invert, _dirty = true;
    Thread? _thread;
    volatile bool _stop;
    WaveOutEvent? _out;
    BufferedWaveProvider? _buf;

    public void Configure(double freqHz, Demod mode, RtlModel model, double gainDb, int ppm, bool invertIq)
    {
        lock (_lk) { _freq = freqHz; _mode = mode; _model = model; _gain = gainDb; _ppm = ppm; _invert = invertIq; _dirty = true; }
    }

    public void Start()
    {
        if (_thread != null) return;
        _stop = false;
        lock (_lk) _dirty = true;
        _thread = new Thread(Run) { IsBackground = true, Name = "SdrReceiver" };
        _thread.Start();
    }

    public void Stop()
    {
        var t = _thread;
        if (t == null) return;
        _stop = true;
        t.Join();
        _thread = null;
        SignalDb = -100f;
        Status = "Spento";
    }

    public void Dispose() => Stop();

    void Run()
    {
        IntPtr dev = IntPtr.Zero;
        try
        {
            uint n;
            try { n = RtlNative.rtlsdr_get_device_count(); }
            catch (DllNotFoundException) { Status = "Librerie rtlsdr non trovate"; return; }
            catch (BadImageFormatException) { Status = "rtlsdr.dll a 32 bit: serve quella a 64 bit"; return; }
            if (n == 0) { Status = "Nessuna chiavetta RTL-SDR collegata"; return; }
            if (DeviceIndex < 0 || DeviceIndex >= n || RtlNative.rtlsdr_open(out dev, (uint)DeviceIndex) != 0)
            { dev = IntPtr.Zero; Status = $"Impossibile aprire la chiavetta #{DeviceIndex}"; return; }
            RtlNative.rtlsdr_set_sample_rate(dev, Fs);
            if (!Raw) OpenOutput();
            Loop(dev);
        }
        catch (Exception ex) { Status = "Errore: " + ex.Message; }
        finally
        {
            if (dev != IntPtr.Zero) RtlNative.rtlsdr_close(dev);
            try { _out?.Stop(); _out?.Dispose(); } catch { }
            _out = null; _buf = null;
        }
    }

    void OpenOutput()
    {
        _buf = new BufferedWaveProvider(new WaveFormat(AudioFs, 16, 1)) { DiscardOnBufferOverflow = true, BufferDuration = TimeSpan.FromSeconds(1) };
        _out = new WaveOutEvent { DesiredLatency = 150 };
        _out.Init(_buf);
        _out.Play();
    }

    void Loop(IntPtr dev)
    {
        var raw = new byte[Block];
        var audio = new float[Block / 2 / (Fs / AudioFs) + 1];
        var pcm = new byte[audio.Length * 2];
        var dsp = new Dsp();
        Demod mode = Demod.AM; bool invert = false, blocked = false;
        while (!_stop)
        {
            bool dirty;
            lock (_lk) { dirty = _dirty; _dirty = false; }
            if (dirty)
            {
                double f, g; RtlModel m; int ppm;
                lock (_lk) { f = _freq; g = _gain; m = _model; ppm = _ppm; mode = _mode; invert = _invert; }
                // Sotto 24 MHz: la V3 campiona direttamente (ramo Q), la V4 sintonizza da sé,
                // la generica R820T non ci arriva.
                bool hf = f < 24e6;
                blocked = hf && m == RtlModel.Generic;
                RtlNative.rtlsdr_set_direct_sampling(dev, hf && m == RtlModel.V3 ? 2 : 0);
                RtlNative.rtlsdr_set_freq_correction(dev, ppm);
                RtlNative.rtlsdr_set_center_freq(dev, (uint)(f + Offset));
                RtlNative.rtlsdr_set_tuner_gain_mode(dev, g > 0 ? 1 : 0);
                if (g > 0) RtlNative.rtlsdr_set_tuner_gain(dev, (int)Math.Round(g * 10));
                RtlNative.rtlsdr_set_agc_mode(dev, g > 0 ? 0 : 1);
                RtlNative.rtlsdr_reset_buffer(dev);
                dsp.Reset();
                Status = blocked ? "Impossibile: la chiavetta generica non riceve sotto 24 MHz" : "In ascolto";
            }
            if (RtlNative.rtlsdr_read_sync(dev, raw, raw.Length, out int got) != 0) { Dropped++; Status = "Errore di lettura dalla chiavetta"; Thread.Sleep(20); continue; }
            if (got < raw.Length) Dropped++;
            int n = blocked ? 0 : dsp.Process(raw, got, mode, invert, Vintage, Volume, audio);
            if (blocked) { SignalDb = -100f; n = got / 2 / (Fs / AudioFs); Array.Clear(audio, 0, n); }
            else SignalDb = dsp.Db;
            if (Raw) AudioSink?.Invoke(audio, n);
            else if (_buf != null)
            {
                for (int i = 0; i < n; i++) { short s = (short)(Math.Clamp(audio[i], -1f, 1f) * 32767); pcm[2 * i] = (byte)s; pcm[2 * i + 1] = (byte)(s >> 8); }
                _buf.AddSamples(pcm, 0, n * 2);
            }
        }
    }

    // Catena di demodulazione; lo stato passa da un blocco all'altro.
    sealed class Dsp
    {
        const int AmDec = Fs / AudioFs, FmDec1 = 4, FmDec2 = 5;
        readonly Biquad[] _amI = { new(), new() }, _amQ = { new(), new() };
        readonly Biquad _vLow = new(), _vHigh = new();
        float[] _i = new float[Block / 2], _q = new float[Block / 2];
        int _phase;
        float _pi, _pq, _deemph, _carrier;
        public float Db = -100f;

        public Dsp()
        {
            foreach (var b in _amI.Concat(_amQ)) b.LowPass(AudioFs, 5000);
            _vLow.LowPass(AudioFs, 3500); _vHigh.HighPass(AudioFs, 150);
        }

        public void Reset() { _carrier = 0; _deemph = 0; }

        public int Process(byte[] raw, int len, Demod mode, bool invert, bool vintage, float volume, float[] audio)
        {
            int n = len / 2;
            // Campioni a 8 bit senza segno -> float; mix di +Fs/4 (moltiplica per j^k): la stazione,
            // a -Fs/4 dal centro, va a frequenza zero.
            for (int k = 0; k < n; k++)
            {
                float i = (raw[2 * k] - 127.5f) / 127.5f, q = (raw[2 * k + 1] - 127.5f) / 127.5f;
                if (invert) (i, q) = (q, i);
                switch (_phase) { case 0: _i[k] = i; _q[k] = q; break; case 1: _i[k] = -q; _q[k] = i; break; case 2: _i[k] = -i; _q[k] = -q; break; default: _i[k] = q; _q[k] = -i; break; }
                _phase = (_phase + 1) & 3;
            }
            int outN = 0, pn = 0; double pow = 0;
            if (mode == Demod.AM)
            {
                for (int k = 0; k + AmDec <= n; k += AmDec)
                {
                    float si = 0, sq = 0;
                    for (int j = 0; j < AmDec; j++) { si += _i[k + j]; sq += _q[k + j]; }
                    si = _amI[1].Process(_amI[0].Process(si / AmDec)); sq = _amQ[1].Process(_amQ[0].Process(sq / AmDec));
                    float env = MathF.Sqrt(si * si + sq * sq);
                    pow += env * env; pn++;
                    // Portante media: l'inviluppo diviso per essa e' l'audio, gia' a livello costante.
                    _carrier += (env - _carrier) * 0.0005f;
                    if (_carrier < env * 0.02f) _carrier = env;
                    audio[outN++] = _carrier > 1e-6f ? (env - _carrier) / _carrier : 0f;
                }
            }
            else
            {
                // 50 us de-emphasis at 240 kHz; 75 kHz deviation -> full scale.
                float a = 1f - MathF.Exp(-1f / (240000f * 50e-6f)), scale = 240000f / (2f * MathF.PI * 75000f);
                float acc = 0; int cnt = 0;
                for (int k = 0; k + FmDec1 <= n; k += FmDec1)
                {
                    float si = 0, sq = 0;
                    for (int j = 0; j < FmDec1; j++) { si += _i[k + j]; sq += _q[k + j]; }
                    si /= FmDec1; sq /= FmDec1;
                    pow += si * si + sq * sq; pn++;
                    float d = MathF.Atan2(sq * _pi - si * _pq, si * _pi + sq * _pq);
                    _pi = si; _pq = sq;
                    _deemph += (d * scale - _deemph) * a;
                    acc += _deemph;
                    if (++cnt == FmDec2) { audio[outN++] = acc / FmDec2; acc = 0; cnt = 0; }
                }
            }
            Db = (float)(10 * Math.Log10(Math.Max(pow / Math.Max(pn, 1), 1e-10)));
            for (int k = 0; k < outN; k++)
            {
                float x = audio[k];
                // Vintage: banda stretta e saturazione dolce come un apparecchio a valvole.
                if (vintage) x = MathF.Tanh(1.6f * _vLow.Process(_vHigh.Process(x))) / 1.3f;
                audio[k] = x * volume;
            }
            return outN;
        }
    }
}
