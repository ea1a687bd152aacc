/*
 * Plays a list of local audio files as one 48 kHz stereo float stream. The UI thread calls the
 * control methods while the audio thread calls Read, so all state is guarded by _lk. Changed is
 * raised outside the lock. Each track passes through OpenTrack, which adds converters so every
 * file reaches the fixed format. OpenFrom skips unreadable files, and Read moves on to the next
 * track when one ends.
 */
using System.IO;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace ValveRadioSdr;

// Lettore di file audio locali con una lista di brani: ISampleProvider fisso a 48 kHz float stereo,
// il cui Read e' chiamato dal thread audio.
public sealed class Mp3Player : ISampleProvider, IDisposable
{
    public WaveFormat WaveFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(48000, 2);
    public enum PlayState { Stopped, Playing, Paused }

    readonly object _lk = new();
    readonly List<string> _list = new();
    /// <summary>
    /// −1 means no track is selected; it becomes 0 once the list has files.
    /// </summary>
    int _idx = -1;
    PlayState _state = PlayState.Stopped;
    AudioFileReader? _reader;
    /// <summary>
    /// The converter chain that Read pulls from; it is null whenever no track is open.
    /// </summary>
    ISampleProvider? _chain;

    public event Action? Changed;                 // brano o stato cambiati

    public string[] Playlist { get { lock (_lk) return _list.ToArray(); } }
    public int Index { get { lock (_lk) return _idx; } }
    public PlayState State { get { lock (_lk) return _state; } }
    public string Title { get { lock (_lk) return _idx >= 0 && _idx < _list.Count ? Path.GetFileNameWithoutExtension(_list[_idx]) : ""; } }
    public TimeSpan Elapsed { get { lock (_lk) return _reader?.CurrentTime ?? TimeSpan.Zero; } }

    public void SetPlaylist(IEnumerable<string> files, bool append)
    {
        lock (_lk)
        {
            // Replacing the list stops playback and closes the open file; appending leaves the
            // current track playing.
            if (!append) { CloseTrack(); _list.Clear(); _idx = -1; _state = PlayState.Stopped; }
            _list.AddRange(files);
            if (_idx < 0 && _list.Count > 0) _idx = 0;
        }
        Changed?.Invoke();
    }

    void CloseTrack() { try { _reader?.Dispose(); } catch { /* gia' chiuso */ } _reader = null; _chain = null; }

    bool OpenTrack(int i)
    {
        CloseTrack();
        try
        {
            var r = new AudioFileReader(_list[i]);    // MP3, WAV, ..., qualsiasi cosa NAudio legga
            ISampleProvider p = r;
            if (r.WaveFormat.Channels == 1) p = new MonoToStereoSampleProvider(p);
            // A 44.1 kHz mono file passes through both converters: it is made stereo, then
            // resampled.
            if (r.WaveFormat.SampleRate != 48000) p = new WdlResamplingSampleProvider(p, 48000);
            _reader = r; _chain = p;
            return true;
        }
        catch { return false; }   // file illeggibile/troncato: si salta
    }

    // Apre da i in avanti al primo file che si legge; false = da li' in poi non c'è piu' nulla.
    bool OpenFrom(int i)
    {
        // Searches forward only and returns false at the end of the list; with 5 files, starting
        // at 3 fails if files 3 and 4 are both unreadable.
        for (int t = 0; t < _list.Count; t++)
        {
            int k = i + t;
            if (k >= _list.Count) return false;
            if (OpenTrack(k)) { _idx = k; return true; }
        }
        return false;
    }

    public void Play()
    {
        lock (_lk)
        {
            if (_list.Count == 0) return;
            // Resuming from pause keeps the open reader and its position.
            if (_state == PlayState.Paused) { _state = PlayState.Playing; } // riprende da dove era fermo
            else
            {
                if (_idx < 0) _idx = 0;
                // A file is opened only when none is open, for example after Stop or on the first
                // Play.
                if (_reader == null && !OpenFrom(_idx)) { _state = PlayState.Stopped; return; }   // lista di file tutti illeggibili
                _state = PlayState.Playing;
            }
        }
        Changed?.Invoke();
    }

    public void PlayIndex(int i)                    // suona il brano i (o il primo leggibile dopo)
    {
        lock (_lk)
        {
            if (i < 0 || i >= _list.Count) return;
            if (!OpenFrom(i)) { _state = PlayState.Stopped; return; }
            _state = PlayState.Playing;
        }
        Changed?.Invoke();
    }

    public void Pause()
    {
        lock (_lk) { if (_state == PlayState.Playing) _state = PlayState.Paused; }
        Changed?.Invoke();
    }

    public void Stop()
    {
        // Closing the reader makes the next Play reopen the current track from the start.
        lock (_lk) { _state = PlayState.Stopped; CloseTrack(); if (_list.Count > 0 && _idx < 0) _idx = 0; }
        Changed?.Invoke();
    }

    public void Next()
    {
        lock (_lk)
        {
            if (_list.Count == 0) return;
            bool was = _state != PlayState.Stopped;
            int n = _idx + 1;
            // Past the last track, playback stops and rewinds to the first; while stopped, only
            // the index moves and Play opens it later.
            if (n >= _list.Count) { _state = PlayState.Stopped; CloseTrack(); _idx = 0; }   // fine lista: stop, riavvolta
            else if (was) { if (!OpenFrom(n)) _state = PlayState.Stopped; }
            else _idx = n;
        }
        Changed?.Invoke();
    }

    public void Prev()
    {
        lock (_lk)
        {
            if (_list.Count == 0) return;
            bool was = _state != PlayState.Stopped;
            // More than 3 s into a track, Prev restarts it instead of going back a track.
            if (_reader != null && _reader.CurrentTime.TotalSeconds > 3)
            { _reader.CurrentTime = TimeSpan.Zero; }   // oltre 3 s nel brano: torna al suo inizio
            else
            {
                int p = Math.Max(0, _idx - 1);
                if (was) OpenFrom(p); else _idx = p;
            }
        }
        Changed?.Invoke();
    }

    // Sposta la posizione nel brano corrente di ± secondi; oltre la fine non fa nulla.
    public void Seek(double seconds)
    {
        lock (_lk)
        {
            if (_reader == null) return;
            TimeSpan target = _reader.CurrentTime + TimeSpan.FromSeconds(seconds);
            if (target < TimeSpan.Zero) target = TimeSpan.Zero;
            // A target past the end is ignored, and one before zero becomes zero.
            if (target < _reader.TotalTime) _reader.CurrentTime = target;
        }
    }

    // Chiamato dal thread audio: a fine brano passa al successivo (o si ferma a fine lista);
    // Changed e' invocato fuori dal lock.
    public int Read(float[] buffer, int offset, int count)
    {
        bool newTrack = false;
        lock (_lk)
        {
            if (_state != PlayState.Playing || _chain == null)
            { Array.Clear(buffer, offset, count); return count; }
            int got = _chain.Read(buffer, offset, count);
            if (got < count)
            {
                // The rest of the buffer is zero-filled; the next track is opened now and first
                // heard on the following Read.
                Array.Clear(buffer, offset + got, count - got);
                int n = _idx + 1;
                // At the end of the list, or if no later file opens, playback stops and rewinds to
                // index 0.
                if (n >= _list.Count || !OpenFrom(n)) { _state = PlayState.Stopped; CloseTrack(); _idx = 0; }
                newTrack = true;
            }
        }
        if (newTrack) Changed?.Invoke();
        return count;
    }

    public void Dispose() { lock (_lk) CloseTrack(); }
}
