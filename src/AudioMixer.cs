/*
 * Collects two 48 kHz stereo float streams, pushed from capture threads, into buffers guarded by
 * _lock. A mixer thread launched by Start turns them into 20 to 50 ms chunks of interleaved
 * little-endian 16-bit PCM. Each chunk goes to the attached Mp4Writer, stamped on the shared
 * recording clock, and to the Pcm event. Until Open is called the loop only trims each buffer to a
 * short preroll, and while paused it discards audio instead of writing it. When nothing is ready
 * for more than 40 ms it writes a silent chunk, so the track keeps advancing.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using System.Windows.Forms;

namespace ScreenRec
{
    /// <summary>
    /// Mixes two independently captured sources, A (system sound via loopback capture) and B
    /// (microphone), both already resampled to 48 kHz stereo float, into 48 kHz int16 LE
    /// stereo PCM for the writer.
    /// </summary>
    internal sealed class AudioMixer : IDisposable
    {
        private const int RATE = 48000;
        private const int PrerollFrames = 2048; // ~43 ms kept per source while writing is not open
        private readonly object _lock = new object();
        /// <summary>
        /// The pair HasSourceA/HasSourceB decides whether each buffer takes part in mixing at all.
        /// </summary>
        private readonly List<float> _a = new List<float>(); // interleaved float stereo, 48 kHz
        private readonly List<float> _b = new List<float>();
        /// <summary>
        /// Starts at -1 so the first stamp may be 0 and still pass the monotonic check in
        /// NextAudioTimestamp.
        /// </summary>
        private long _lastTs = -1;

        private Thread _thread; private volatile bool _running;
        private volatile bool _paused;
        private volatile bool _open;
        public volatile float Level;
        public volatile bool HasSourceA; // set once the first chunk from that source arrives
        public volatile bool HasSourceB;

        private Func<long> _clockHns;     // shared recording clock (QPC), so audio is stamped in
        private long _epochHns;            // the SAME timeline as video frames instead of drifting
        private long _lastWriteTick;
        private Mp4Writer _writer;
        /// <summary>
        /// Reused for every chunk; a chunk is at most 2400 frames (9600 bytes), and its contents
        /// are overwritten by the next mix.
        /// </summary>
        private readonly byte[] _pcm = new byte[960 * 2 * 2 * 100]; // enough for 2 s
        public event Action<byte[], int> Pcm;
        /// <summary>
        /// Without a clock, NextAudioTimestamp falls back to counting written samples.
        /// </summary>
        public void SetClock(Func<long> clockHns) { _clockHns = clockHns; }

        /// <summary>Swap the output muxer in-place (mid-session device change). The clock/epoch
        /// stay the same so audio and video remain time-aligned in the new muxer.</summary>
        public void Rebind(Mp4Writer writer, long epochHns)
        {
            // Clearing the buffers drops audio queued for the old writer; resetting _lastTs lets
            // the new writer's timeline start fresh.
            lock (_lock) { _writer = writer; _epochHns = epochHns; _lastTs = -1; _a.Clear(); _b.Clear(); }
        }

        // Writing starts disabled: Start() only spins up the thread. Open() trims each source
        // to the preroll and lifts the gate.
        public void Open()
        {
            lock (_lock) { KeepTail(_a, PrerollFrames*2); KeepTail(_b, PrerollFrames*2); _open = true; }
        }
        /// <summary>
        /// Keeps the newest samples; maxSamples counts floats, hence PrerollFrames*2 at the call
        /// sites.
        /// </summary>
        private static void KeepTail(List<float> buf, int maxSamples)
        {
            if (buf.Count > maxSamples) buf.RemoveRange(0, buf.Count - maxSamples);
        }
        public long WrittenFrames { get { lock (_lock) return _writtenFrames; } }
        // Swap the writer without resetting the clock or the buffered audio.
        public void AttachWriter(Mp4Writer writer) { _writer = writer; }
        private long _writtenFrames;

        /// <summary>
        /// Reads frames*2 floats from data, so data must hold at least that many.
        /// </summary>
        public void PushA(float[] data, int frames)
        {
            lock (_lock)
            {
                HasSourceA = true;
                for (int i = 0; i < frames * 2; i++) _a.Add(data[i]);
                Trim();
            }
        }
        public void PushB(float[] data, int frames)
        {
            lock (_lock)
            {
                HasSourceB = true;
                for (int i = 0; i < frames * 2; i++) _b.Add(data[i]);
                Trim();
            }
        }
        /// <summary>
        /// 48000*2*4 = 384000 floats, about 4 s per source; the oldest samples are discarded first.
        /// </summary>
        private void Trim()
        {
            int max = RATE * 2 * 4; // cap buffer at ~4 s
            if (_a.Count > max) _a.RemoveRange(0, _a.Count - max);
            if (_b.Count > max) _b.RemoveRange(0, _b.Count - max);
        }

        public void Start()
        {
            _running = true;
            _thread = new Thread(Loop); _thread.IsBackground = true;
            _thread.Priority = ThreadPriority.AboveNormal;
            _thread.Name = "AudioMixer"; _thread.Start();
        }

        /// <summary>
        /// Entering pause empties both buffers so audio from before the pause is not written after
        /// it.
        /// </summary>
        public void SetPaused(bool paused)
        {
            if (paused && !_paused) { lock (_lock) { _a.Clear(); _b.Clear(); } }
            _paused = paused;
        }

        private void Loop()
        {
            while (_running)
            {
                try
                {
                    // Before Open, the buffers are still trimmed every 5 ms, so at most the
                    // preroll is waiting when writing begins.
                    if (!_open) { lock (_lock) { KeepTail(_a, PrerollFrames*2); KeepTail(_b, PrerollFrames*2); } Thread.Sleep(5); continue; }
                    int availA, availB;
                    lock (_lock) { availA = HasSourceA ? _a.Count / 2 : 0; availB = HasSourceB ? _b.Count / 2 : 0; }
                    bool hasA = HasSourceA, hasB = HasSourceB;
                    // Mix once 20 ms is buffered: with both sources present only as much as both
                    // have, otherwise whatever the active source has.
                    int avail = (hasA && hasB) ? Math.Min(availA, availB) : Math.Max(availA, availB);
                    // 960 frames is 20 ms at 48 kHz, and 2400 frames caps a chunk at 50 ms. With A
                    // at 3000 and B at 1200 frames, 1200 are mixed.
                    if (avail >= 960)
                    {
                        int maxFrames = Math.Min(avail, 2400);
                        if (_paused) { lock (_lock) { if (hasA) _a.RemoveRange(0, Math.Min(_a.Count, maxFrames * 2)); if (hasB) _b.RemoveRange(0, Math.Min(_b.Count, maxFrames * 2)); } }
                        else { MixAndWrite(maxFrames, avail, hasA, hasB); _lastWriteTick = Environment.TickCount; }
                    }
                    else if (!_paused && Environment.TickCount - _lastWriteTick > 40)
                    {
                        // No audio for over 40 ms: write 20 ms of silence so the track keeps running.
                        MixAndWrite(960, 0, false, false);
                        _lastWriteTick = Environment.TickCount;
                    }
                    else Thread.Sleep(5);
                }
                catch { Thread.Sleep(10); }
            }
        }
        /// <summary>
        /// Sums the present sources per sample and clips to [-1, 1]. With hasA and hasB false this
        /// yields zeros, and the buffers are left untouched.
        /// </summary>
        private void MixAndWrite(int frames, int bufferedFrames, bool hasA, bool hasB)
        {
            float levelPeak = 0;
            lock (_lock)
            {
                for (int i = 0; i < frames; i++)
                {
                    float l = 0, r = 0;
                    if (hasA) { l += _a[i*2]; r += _a[i*2+1]; }
                    if (hasB) { l += _b[i*2]; r += _b[i*2+1]; }
                    if (l > 1) l = 1; else if (l < -1) l = -1;
                    if (r > 1) r = 1; else if (r < -1) r = -1;
                    // Little-endian 16-bit: l = 0.5 gives 16383 (0x3FFF), stored as 0xFF then
                    // 0x3F.
                    _pcm[i*4+0] = (byte)((short)(l*32767) & 0xFF);
                    _pcm[i*4+1] = (byte)(((short)(l*32767)) >> 8);
                    _pcm[i*4+2] = (byte)((short)(r*32767) & 0xFF);
                    _pcm[i*4+3] = (byte)(((short)(r*32767)) >> 8);
                    float m = Math.Abs(l); if (m < Math.Abs(r)) m = Math.Abs(r); if (m > levelPeak) levelPeak = m;
                }
                // Removal matches the frames just mixed, so both sources advance together.
                if (hasA) _a.RemoveRange(0, Math.Min(_a.Count, frames*2));
                if (hasB) _b.RemoveRange(0, Math.Min(_b.Count, frames*2));

                // Stamp this chunk with its position on the SHARED clock: now - epoch - duration of
                // the audio that was buffered, this chunk included.
                long ts = NextAudioTimestamp(bufferedFrames);
                if (_writer != null) _writer.WriteAudio(_pcm, frames, ts);
                var h = Pcm;
                if (h != null) { try { h(_pcm, frames * 4); } catch { } }
                _writtenFrames += frames;
            }
            // Smoothed meter: starting from 0, two full-scale chunks give 0.3 and then 0.51.
            Level = Level * 0.7f + levelPeak * 0.3f;
        }

        /// <summary>Audio timestamp = shared clock (QPC) minus the duration of the buffered audio.
        /// Without a clock, falls back to the running sample count. Stays monotonic.</summary>
        private long NextAudioTimestamp(int bufferedFrames)
        {
            // Uses the count before this chunk is added: after 48000 frames the stamp is
            // 10,000,000 (1 s in 100 ns units).
            if (_clockHns == null) return _writtenFrames * 10000000L / RATE;
            // With the clock 5 s past the epoch and 2400 frames buffered, the stamp is 50,000,000
            // - 500,000 = 49,500,000.
            long ts = _clockHns() - _epochHns - (long)bufferedFrames * 10000000L / RATE;
            if (ts < 0) ts = 0;
            // Forces strictly increasing stamps even if the clock stalls or the buffer estimate
            // jumps.
            if (ts <= _lastTs) ts = _lastTs + 1;
            _lastTs = ts;
            return ts;
        }

        /// <summary>
        /// Waits up to 1 s for the loop to exit; any chunk in progress completes under the lock
        /// first.
        /// </summary>
        public void Stop() { _running = false; try { if (_thread != null) _thread.Join(1000); } catch { } }
        public void Dispose() { Stop(); }
    }
}
