/*
 * Opens a WASAPI endpoint in shared mode and polls it on a background thread. The endpoint is
 * either the chosen device or the default one: default output for loopback, default microphone
 * otherwise. Start must succeed first: it resolves the endpoint, reads the mix format into fields,
 * initializes the client and only then launches CaptureLoop. Each packet CaptureLoop drains goes
 * through ConvertAndDeliver, which reduces it to stereo float, resamples it to 48 kHz when needed,
 * updates PeakLevel and hands it to the callback. The resampler's position and last frame persist
 * in fields between packets, and only the capture thread touches them.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Collections.Generic;
using System.Windows.Forms;

namespace ScreenRec
{
    /// <summary>
    /// Captures a WASAPI endpoint with its own private mix format. Can open a capture endpoint
    /// (microphone) or, with AUDCLNT_STREAMFLAGS_LOOPBACK, a render endpoint (device output =
    /// system sound). Each source is read in its native mix format and converted here to
    /// 48 kHz interleaved stereo float before it is handed to the callback.
    /// </summary>
    internal sealed class AudioCapturer : IDisposable
    {
        /// <summary>
        /// Every buffer handed to the callback is at this rate; a mix format already at this rate
        /// skips the resampler entirely.
        /// </summary>
        private const int TARGET_RATE = 48000;
        private const int AUDCLNT_SHAREMODE_SHARED     = 0;
        private const int AUDCLNT_STREAMFLAGS_LOOPBACK = 0x00020000;
        private const int CLSCTX_ALL = 0x17;
        private const int eRender  = 0;
        private const int eCapture = 1;
        private const int FLAG_SILENT = 0x2;

        /// <summary>
        /// When this is null or has an empty Id, Start asks the enumerator for the default endpoint
        /// instead of a specific one.
        /// </summary>
        private readonly AudioDeviceInfo _device;   // null = default
        private readonly bool _loopback;
        private readonly Action<float[], int> _callback; // interleaved stereo 48 kHz

        private IMMDeviceEnumerator _enumerator;
        private IMMDevice _endpoint;
        private IAudioClient _client;
        private IAudioCaptureClient _capture;
        /// <summary>
        /// These are passed by ref to Activate and GetService, so they must be assignable fields; a
        /// readonly field could not be passed by ref outside the constructor.
        /// </summary>
        private Guid IID_IAudioClient = new Guid("1CB9AD4C-DBFA-4c32-B178-C2F568A703B2");
        private Guid IID_IAudioCaptureClient = new Guid("C8ADBD64-E71E-48a0-A4DE-185C395CD317");

        private Thread _thread;
        private volatile bool _running;

        /// <summary>
        /// Filled by GetMixFormat and passed unchanged to Initialize, so the stream runs in exactly
        /// the format parsed in Start; Dispose frees it.
        /// </summary>
        private IntPtr _mixFormatPtr = IntPtr.Zero;
        private int _mixChannels;
        private int _mixRate;
        private bool _isFloat;
        private int _mixBlockAlign;
        private double _phase;       // resampler read position (source-sample units)
        private float _prevL, _prevR; // last source frame of previous block
        /// <summary>
        /// Counts resampled blocks; it is only consulted so that the first block, which has no
        /// previous frame, never starts at a negative phase.
        /// </summary>
        private int _seenBlocks;

        public string DeviceName { get; private set; }
        /// <summary>
        /// Overwritten with the largest absolute sample of each delivered block, so it reflects
        /// only the latest packet rather than a decaying meter.
        /// </summary>
        public float PeakLevel;
        public string Error { get; private set; }

        public AudioCapturer(AudioDeviceInfo device, bool loopback, Action<float[], int> callback)
        {
            _device = device; _loopback = loopback; _callback = callback;
        }

        /// <summary>
        /// Returns false with Error set at the first failing step; objects acquired before that
        /// step stay in their fields for Dispose to release.
        /// </summary>
        public bool Start()
        {
            try
            {
                _enumerator = AudioDevices.CreateEnumerator();
                if (_enumerator == null) { Error = "无法创建音频设备枚举器"; return false; }
                int hr;
                if (_device != null && !string.IsNullOrEmpty(_device.Id))
                    hr = _enumerator.GetDevice(_device.Id, out _endpoint);
                else
                    hr = _enumerator.GetDefaultAudioEndpoint(_loopback ? eRender : eCapture, eCapture, out _endpoint);
                // A negative HRESULT or a null endpoint both count as failure.
                if (hr < 0 || _endpoint == null) { Error = "无法打开音频设备"; return false; }
                IntPtr pClient = IntPtr.Zero;
                hr = _endpoint.Activate(ref IID_IAudioClient, CLSCTX_ALL, IntPtr.Zero, out pClient);
                if (hr < 0) { Error = "无法激活音频客户端"; return false; }
                _client = (IAudioClient)Marshal.GetObjectForIUnknown(pClient);
                // The wrapper holds its own reference; the one Activate returned is dropped here, so
                // Dispose's release frees the client.
                Marshal.Release(pClient);
                hr = _client.GetMixFormat(out _mixFormatPtr);
                if (hr < 0) { Error = "无法读取音频格式"; return false; }
                // Only channels, rate, block alignment, tag and bit depth are taken from the
                // header.
                var wf = (WAVEFORMATEX)Marshal.PtrToStructure(_mixFormatPtr, typeof(WAVEFORMATEX));
                _mixChannels = wf.nChannels;
                _mixRate     = (int)wf.nSamplesPerSec;
                _mixBlockAlign = wf.nBlockAlign;
                // 3 = IEEE float, 0xFFFE = extensible
                _isFloat = wf.wFormatTag == 3 ||
                           (wf.wFormatTag == 0xFFFE && wf.wBitsPerSample == 32);
                // For the extensible tag the SubFormat decides, overriding the bit-depth guess
                // above; anything not float is later read as 16-bit integer samples.
                if (wf.wFormatTag == 0xFFFE)
                {
                    short sub = Marshal.ReadInt16(_mixFormatPtr, 24); // SubFormat low word
                    _isFloat = (sub == 3);
                }
                // Fallbacks keep ConvertAndDeliver and Resample from dividing or indexing with a
                // zero channel count or rate.
                if (_mixChannels <= 0) _mixChannels = 2;
                if (_mixRate <= 0) _mixRate = TARGET_RATE;
                DeviceName = _device != null ? _device.Name : (_loopback ? "系统声音" : "麦克风");
                int flags = _loopback ? AUDCLNT_STREAMFLAGS_LOOPBACK : 0;
                Guid session = Guid.Empty;
                hr = _client.Initialize(AUDCLNT_SHAREMODE_SHARED, flags, 0, 0, _mixFormatPtr, ref session);
                if (hr < 0) { Error = "无法初始化音频采集 (0x" + hr.ToString("X8") + ")"; return false; }
                IntPtr pCap = IntPtr.Zero;
                hr = _client.GetService(ref IID_IAudioCaptureClient, out pCap);
                if (hr < 0) { Error = "无法获取音频采集接口"; return false; }
                _capture = (IAudioCaptureClient)Marshal.GetObjectForIUnknown(pCap);
                Marshal.Release(pCap);
                hr = _client.Start();
                if (hr < 0) { Error = "无法启动音频采集"; return false; }
                // Set before the thread starts so CaptureLoop's first check does not exit
                // immediately.
                _running = true;
                _thread = new Thread(CaptureLoop);
                _thread.IsBackground = true;
                // AboveNormal, not Highest: enough to win CPU against the encoder/composition
                // threads, without taking priority away from the OS audio engine itself.
                _thread.Priority = ThreadPriority.AboveNormal;
                _thread.Name = "AudioCapture";
                _thread.Start();
                return true;
            }
            catch (Exception e) { Error = e.Message; return false; }
        }

        /// <summary>
        /// Any negative HRESULT from GetNextPacketSize, or any exception, ends the thread for good
        /// without setting Error; the callback then simply stops receiving data.
        /// </summary>
        private void CaptureLoop()
        {
            var scratch = new List<float>(8192);
            while (_running)
            {
                try
                {
                    int packet;
                    int hr = _capture.GetNextPacketSize(out packet);
                    if (hr < 0) break;
                    if (packet <= 0)
                    {
                        // Nothing queued yet: poll again shortly.
                        Thread.Sleep(3);
                        continue;
                    }
                    // Drains every queued packet before sleeping again, so a backlog is not served
                    // one packet per poll.
                    while (packet > 0 && _running)
                    {
                        IntPtr data; int frames, flags; long dpos, qpos;
                        hr = _capture.GetBuffer(out data, out frames, out flags, out dpos, out qpos);
                        if (hr < 0) break;
                        if (frames > 0)
                            ConvertAndDeliver(data, frames, (flags & FLAG_SILENT) != 0, scratch);
                        // Each GetBuffer is paired with ReleaseBuffer for the same frame count
                        // before the next packet size is queried.
                        _capture.ReleaseBuffer(frames);
                        hr = _capture.GetNextPacketSize(out packet);
                        if (hr < 0) packet = 0;
                    }
                }
                catch { break; }
            }
        }

        /// <summary>
        /// A silent-flagged packet or a null pointer leaves src all zeros, so silence still flows
        /// through resampling and the callback with correct length.
        /// </summary>
        private void ConvertAndDeliver(IntPtr data, int frames, bool silent, List<float> scratch)
        {
            // convert source -> float interleaved stereo at source rate (still in _mixRate domain)
            var src = new float[frames * 2];
            int ch = _mixChannels;
            if (!silent && data != IntPtr.Zero)
            {
                if (_isFloat)
                {
                    // Reads the full frames*ch samples but keeps only the first two channels; a
                    // mono source is duplicated to both sides.
                    var f = new float[frames * ch];
                    Marshal.Copy(data, f, 0, f.Length);
                    for (int n = 0; n < frames; n++)
                    {
                        float l, r;
                        if (ch == 1) l = r = f[n];
                        else { l = f[n*ch]; r = f[n*ch+1]; }
                        src[n*2] = l; src[n*2+1] = r;
                    }
                }
                else
                {
                    var s16 = new short[frames * ch];
                    Marshal.Copy(data, s16, 0, s16.Length);
                    for (int n = 0; n < frames; n++)
                    {
                        float l, r;
                        // Scaling by 32768 maps -32768 to exactly -1.0 and 32767 to just under
                        // 1.0.
                        if (ch == 1) { l = r = s16[n] / 32768f; }
                        else { l = s16[n*ch] / 32768f; r = s16[n*ch+1] / 32768f; }
                        src[n*2] = l; src[n*2+1] = r;
                    }
                }
            }
            // resample from _mixRate to 48000 stereo, linear interpolation
            float[] outBuf;
            int outFrames;
            // On the bypass path the callback receives src itself.
            if (_mixRate == TARGET_RATE)
            {
                outBuf = src; outFrames = frames;
            }
            else
            {
                Resample(src, frames, out outBuf, out outFrames);
            }
            // A very short block can give the resampler no output frames; peak and callback are
            // then skipped.
            if (outFrames > 0)
            {
                UpdatePeak(outBuf, outFrames);
                if (_callback != null) _callback(outBuf, outFrames);
            }
        }

        /// <summary>
        /// Stateful linear resampler: _mixRate -> 48000, interleaved stereo in/out. Keeps the read
        /// position and the last source frame across calls so block boundaries produce no glitch.
        /// </summary>
        private void Resample(float[] input, int frames, out float[] output, out int outFrames)
        {
            // For a 44100 Hz source step is 0.91875: a 441-frame block starting at phase 0 yields
            // 479 output frames (positions 0 through 439.1625).
            double step = _mixRate / (double)TARGET_RATE; // source frames consumed per output frame
            var outl = new List<float>((int)(frames / step * 2 + 8));
            // On the very first block there is no previous frame, so a negative phase is reset to
            // start at input[0].
            if (_phase < 0 && _seenBlocks == 0) _phase = 0;
            double pos = _phase;
            // Stops while i+1 is still inside this block, since each output needs the following
            // source frame.
            while (pos + 1.0 < frames)
            {
                int i = (int)Math.Floor(pos);
                double frac = pos - i;
                float l0, r0;
                // A negative position only happens with the carried phase in [-1, 0): it
                // interpolates between the previous block's last frame and input[0].
                if (i < 0) { l0 = _prevL; r0 = _prevR; }
                else { l0 = input[i*2]; r0 = input[i*2+1]; }
                float l1 = input[(i+1)*2];
                float r1 = input[(i+1)*2+1];
                outl.Add((float)(l0 + (l1 - l0) * frac));
                outl.Add((float)(r0 + (r1 - r0) * frac));
                pos += step;
            }
            // carry fractional remainder
            _phase = pos - frames;
            // remember last frame for the next block's i<0 interpolation
            _prevL = input[(frames-1)*2]; _prevR = input[(frames-1)*2+1];
            _seenBlocks++;
            output = outl.ToArray();
            outFrames = outl.Count / 2;
        }

        /// <summary>
        /// Scans only the first frames*2 samples of data, since a resampled buffer is sized exactly
        /// but callers pass the frame count explicitly.
        /// </summary>
        private void UpdatePeak(float[] data, int frames)
        {
            float peak = 0f;
            for (int i = 0; i < frames * 2; i++)
            {
                float v = Math.Abs(data[i]);
                if (v > peak) peak = v;
            }
            PeakLevel = peak;
        }

        /// <summary>
        /// Waits up to 500 ms for CaptureLoop to notice _running; if it has not exited by then, the
        /// client is stopped anyway.
        /// </summary>
        public void Stop()
        {
            _running = false;
            try { if (_thread != null) _thread.Join(500); } catch { }
            try { if (_client != null) _client.Stop(); } catch { }
        }

        /// <summary>
        /// Stops capture before freeing the format block and releasing the COM objects in reverse
        /// order of acquisition.
        /// </summary>
        public void Dispose()
        {
            Stop();
            try { if (_mixFormatPtr != IntPtr.Zero) Marshal.FreeCoTaskMem(_mixFormatPtr); } catch { }
            _mixFormatPtr = IntPtr.Zero;
            // Release the WASAPI COM objects acquired in Start().
            try { if (_capture   != null) ComUtil.Release(_capture);   } catch { }
            try { if (_client    != null) ComUtil.Release(_client);    } catch { }
            try { if (_endpoint  != null) ComUtil.Release(_endpoint);  } catch { }
            try { if (_enumerator!= null) ComUtil.Release(_enumerator);} catch { }
            _capture = null; _client = null; _endpoint = null; _enumerator = null;
        }

    }
}
