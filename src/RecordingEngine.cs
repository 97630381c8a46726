/*
 * Runs one recording session on a background thread. Start resets per-session state, sizes the
 * output and picks a bitrate, then launches RunSafe. RunSafe opens the MP4 writer, chooses a frame
 * source through a fallback chain, starts audio mixing and optional streaming, runs RunLoop until
 * a stop, and tears everything down in its finally block. RunLoop paces grabs against a Stopwatch
 * that excludes paused time, converts frames to NV12 and writes them with frame-index timestamps,
 * switching to a new file when a segment length is reached. Pause, Resume and Stop talk to the
 * loop only through volatile flags and interlocked tick counters, and Media Foundation start-up is
 * shared process-wide through a static lock.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using SharpDX;
using SharpDX.D3DCompiler;
using SharpDX.Direct3D;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using Rectangle = System.Drawing.Rectangle;

namespace ScreenRec
{
    /// <summary>
    /// State moves Idle → Recording ⇄ Paused → Stopping → Idle. Every session ends back at Idle
    /// from RunSafe's finally block, whether it succeeded or failed.
    /// </summary>
    internal sealed class RecordingEngine : IDisposable
    {
        /// <summary>
        /// Idempotent under _mfLock: once start-up has succeeded, later calls return true at once.
        /// A negative HRESULT leaves _mfReady false, so the next call tries again, and a thrown
        /// exception also yields false.
        /// </summary>
        public static bool EnsureMediaFoundation()
        {
            lock (_mfLock)
            {
                if (_mfReady) return true;
                try
                {
                    int hr = MfApi.MFStartup(0x00020070, 0);
                    _mfReady = hr >= 0;
                    return _mfReady;
                }
                catch { return false; }
            }
        }

        // MF 层启动一次，所有 SinkWriter 共用，最后统一关。
        public static void ShutdownMediaFoundation()
        {
            lock (_mfLock)
            {
                if (!_mfReady) return;
                // The flag is cleared even if shutdown throws, so a later EnsureMediaFoundation
                // starts Media Foundation afresh.
                try { MfApi.MFShutdown(); } catch { }
                _mfReady = false;
            }
        }

        // 质量预设 → 输出尺寸。按源比例缩放，宽高都修正为偶数（MF 的 H264 要求）。
        public static void ComputeOutputSize(Rectangle src, string quality, out int w, out int h)
        {
            int maxW, maxH;
            if (quality == "low") { maxW = 1280; maxH = 720; }
            else if (quality == "high") { maxW = 3840; maxH = 2160; }
            else { maxW = 1920; maxH = 1080; }
            // Degenerate sources fall back to 1280x720 whatever the preset is.
            if (src.Width <= 0 || src.Height <= 0) { w = 1280; h = 720; return; }
            // Scale is capped at 1, so output is shrunk to fit the preset box but never enlarged.
            // For example, a 2560x1440 source with the default preset gives min(1920/2560,
            // 1080/1440) = 0.75, which is 1920x1080.
            double scale = Math.Min(1.0, Math.Min((double)maxW / src.Width, (double)maxH / src.Height));
            w = (int)Math.Round(src.Width * scale);
            h = (int)Math.Round(src.Height * scale);
            // Clearing bit 0 rounds down to even. For example, a 1001x601 source at scale 1
            // becomes 1000x600.
            w &= ~1; h &= ~1;                 // 偶数
            if (w < 16) w = 16;
            if (h < 16) h = 16;
        }

        /// <summary>
        /// StateChanged fires on whichever thread calls SetState: the caller of Start, Pause,
        /// Resume or Stop, or the recording thread at the end. Failed, Completed and Preview fire
        /// only on the recording thread.
        /// </summary>
        public event Action<RecordState> StateChanged;
        public event Action<string> Failed;
        public event Action<string> Completed;      // MP4 路径
        public event Action<string> Warning;        // 淡出提示，不中断
        /// <summary>
        /// The handler receives ownership of the bitmap and must dispose it. The engine disposes it
        /// only when no handler is attached.
        /// </summary>
        public event Action<Bitmap> Preview;        // 控制面板用

        public RecordState State { get { return _state; } }
        public string OutputPath { get { return _outputPath; } }
        public int OutputWidth { get { return _outWidth; } }
        public int OutputHeight { get { return _outHeight; } }
        /// <summary>
        /// Counts every encoded sample, including the repeated frames written to fill timing gaps.
        /// </summary>
        public long FrameCount { get { return Interlocked.Read(ref _frames); } }
        public int Bitrate { get { return _videoBitrate; } }
        public string CaptureMode { get { return _captureMode; } }
        public string LastPath { get { return _lastPath; } }
        /// <summary>
        /// Set only after a successful finish, once Completed has been raised.
        /// </summary>
        public int SegmentCount { get { return _segmentCount; } }

        /// <summary>
        /// Wall time minus finished pauses, minus the pause still in progress. For example, a clock
        /// at 10 s with 3 s of earlier pauses and a pause running since 8 s gives 10 − 3 − 2 = 5 s.
        /// </summary>
        public TimeSpan Elapsed
        {
            get
            {
                long paused = Interlocked.Read(ref _pausedTicks);
                long ticks = _clock.Elapsed.Ticks - paused;
                if (_pauseStartTicks >= 0)
                    ticks -= _clock.Elapsed.Ticks - _pauseStartTicks;
                if (ticks < 0) ticks = 0;
                return new TimeSpan(ticks);
            }
        }

        /// <summary>
        /// Reports the size of the file at OutputPath. Returns zero when the file does not exist
        /// yet or cannot be read.
        /// </summary>
        public long FileSize
        {
            get
            {
                try
                {
                    string p = _outputPath;
                    if (p != null && File.Exists(p))
                        return new FileInfo(p).Length;
                }
                catch { }
                return 0;
            }
        }

        // 音频混音峰值（0~1），给状态栏电平条。
        public float AudioLevel
        {
            // Reads the volatile mixer field once into a local. Returns 0 when the session records
            // no audio.
            get { AudioMixer m = _mixer; return m == null ? 0f : m.Level; }
        }

        /// <summary>
        /// Raising the system timer resolution to 1 ms makes the short Thread.Sleep calls in the
        /// loop land closer to the requested time.
        /// </summary>
        [DllImport("winmm.dll")] private static extern uint timeBeginPeriod(uint uPeriod);
        [DllImport("winmm.dll")] private static extern uint timeEndPeriod(uint uPeriod);
        /// <summary>
        /// The ES_* flags below ask Windows to keep both the system and the display awake until
        /// ES_CONTINUOUS is sent alone.
        /// </summary>
        [DllImport("kernel32.dll")] private static extern uint SetThreadExecutionState(uint esFlags);
        private const uint ES_CONTINUOUS = 0x80000000;
        private const uint ES_SYSTEM_REQUIRED = 0x00000001;
        private const uint ES_DISPLAY_REQUIRED = 0x00000002;

        /// <summary>
        /// Ignored unless Idle. Output size and bitrate are computed here, so the properties are
        /// valid before the thread runs. State becomes Recording before the thread starts, so a
        /// Stop issued straight away passes its Idle check.
        /// </summary>
        public void Start(RecordOptions options)
        {
            lock (_sync)
            {
                if (_state != RecordState.Idle) return;
                _outputPath = options.OutputPath;
                _error = null;
                _partialPath = null;
                _stopRequested = false;
                _paused = false;
                _pausedTicks = 0;
                _pauseStartTicks = -1;
                _frames = 0;
                _segmentIndex = 0; _lastPath = null;
                _lastRect = options.SourceRect;
                // Resets the per-stage timing totals that feed the Avg*Ms averages.
                _timedFrames = 0; _capTicks = _convTicks = _encTicks = 0;

                int ow, oh;
                ComputeOutputSize(options.SourceRect, options.Quality, out ow, out oh);
                _outWidth = ow; _outHeight = oh;
                _videoBitrate = ComputeBitrate(ow, oh, options.Fps, options.Quality);

                // The clock is only reset here. RunSafe starts it after all setup, so device
                // probing and encoder start-up are not counted as recorded time.
                _clock.Reset();
                SetState(RecordState.Recording);

                // A background thread does not keep the process alive. AboveNormal priority helps
                // the loop keep its frame timing.
                _thread = new Thread(() => RunSafe(options));
                _thread.IsBackground = true;
                _thread.Priority = ThreadPriority.AboveNormal;
                _thread.Name = "RecordingEngine";
                _thread.Start();
            }
        }

        // 码率按分辨率与帧率取一个够用的值；高帧率另外加码。
        private static int ComputeBitrate(int w, int h, int fps, string quality)
        {
            double perPixel = quality == "low" ? 0.12 : quality == "high" ? 0.20 : 0.16;
            int fpsForCalc = Math.Min(fps, 60);
            long rate = (long)((double)w * h * fpsForCalc * perPixel);
            // Above 60 fps the base is computed at 60 fps and then multiplied by 1.3, or by 1.6
            // from 120 fps. For example, 3840x2160 at 120 fps on high comes to about 159 Mbps and
            // is clamped to 80 Mbps.
            if (fps > 60) rate = (long)(rate * (fps >= 120 ? 1.6 : 1.3));
            if (rate < 4000000) rate = 4000000;        // 下限 4 Mbps
            if (rate > 80000000) rate = 80000000;      // 上限 80 Mbps
            return (int)rate;
        }

        /// <summary>
        /// Ignored unless Recording. The pause start is stored before _paused is set, so Elapsed
        /// and ActiveHns already exclude the pause by the time the loop sees the flag.
        /// </summary>
        public void Pause()
        {
            if (_state != RecordState.Recording) return;
            _pauseStartTicks = _clock.Elapsed.Ticks;
            _paused = true;
            AudioMixer m = _mixer;
            if (m != null) m.SetPaused(true);
            SetState(RecordState.Paused);
        }

        public void Resume()
        {
            if (_state != RecordState.Paused) return;
            if (_pauseStartTicks >= 0)
            {
                // Folds the finished pause into the running total. For example, a pause from 5 s
                // to 8 s adds 3 s, or 30,000,000 ticks.
                long dt = _clock.Elapsed.Ticks - _pauseStartTicks;
                Interlocked.Add(ref _pausedTicks, dt);
                _pauseStartTicks = -1;
            }
            _paused = false;
            AudioMixer m = _mixer;
            if (m != null) m.SetPaused(false);
            SetState(RecordState.Recording);
        }

        /// <summary>
        /// Sets the stop flag, then waits up to 6 s for the recording thread. If the wait times
        /// out, the method returns anyway and finalization continues on that thread.
        /// </summary>
        public void Stop()
        {
            if (_state == RecordState.Idle || _state == RecordState.Stopping) return;
            _stopRequested = true;
            SetState(RecordState.Stopping);
            Thread t = _thread;
            if (t != null) t.Join(6000);
        }

        /// <summary>
        /// Media Foundation state is static, so this shuts it down for the whole process. The next
        /// Start restarts it through EnsureMediaFoundation.
        /// </summary>
        public void Dispose()
        {
            ShutdownMediaFoundation();
        }

        private void SetState(RecordState s)
        {
            _state = s;
            Action<RecordState> h = StateChanged;
            // Handler exceptions are swallowed so a faulty UI handler cannot break a state change.
            if (h != null) { try { h(s); } catch { } }
        }

        // ==================== 录制线程 ====================

        private void RunSafe(RecordOptions o)
        {
            Mp4Writer writer = null;
            IFrameProvider capturer = null;
            TutorialOverlay overlay = null;
            AudioCapturer sysAudio = null, mic = null;
            AudioMixer mixer = null;
            Streamer stream = null;

            try
            {
                if (!EnsureMediaFoundation())
                    throw new InvalidOperationException("无法初始化 Windows Media Foundation");

                bool wantAudio = o.CaptureSystemAudio || o.CaptureMicrophone;
                // Stored so that segment rotation opens every new file with the same audio track
                // layout.
                _needAudio = wantAudio;
                // Requires 2 GiB free before starting. During recording, the loop's watchdog only
                // stops when free space drops below 500 MB.
                EnsureFreeSpace(o.OutputPath, 2147483648L, "开始录制前请先清一下磁盘");
                writer = new Mp4Writer();
                writer.Open(o.OutputPath, _outWidth, _outHeight, o.Fps, _videoBitrate, wantAudio,
                    48000, 2, o.HardwareEncode);
                // The finally block closes _writerRef rather than the local writer, because
                // RotateSegment replaces the field with each new segment.
                _writerRef = writer;

                string warn = null;
                // 视频画面源优先级：采集卡/摄像头 → 窗口级抓取 →
                // PrintWindow → 窗口 DC → DXGI → GDI 整屏区域。
                if (!string.IsNullOrEmpty(o.CaptureDeviceLink))
                {
                    string devErr = null;
                    // An explicit capture device has no fallback: if it cannot be opened, the
                    // whole recording fails.
                    capturer = DeviceCapturer.TryCreate(o.CaptureDeviceLink, _outWidth, _outHeight, out devErr);
                    if (capturer == null)
                        throw new InvalidOperationException("打开采集设备失败：" + devErr);
                }
                else if (o.WindowHandle != IntPtr.Zero && o.WindowContentCapture)
                {
                    // 窗口内容通道：WGC → 全内容 PrintWindow → 原始 PrintWindow → 窗口 DC，
                    // 逐一探测，每一步的结果先验证不是黑的。
                    string wgcErr = null;
                    IFrameProvider wgc = null;
                    // Exceptions are turned into error text so the fallback chain below still
                    // runs.
                    try { wgc = WgcCapturer.TryCreate(_outWidth, _outHeight, o.WindowHandle, out wgcErr); }
                    catch (Exception wgcEx) { wgcErr = wgcEx.Message; }
                    if (wgc != null)
                    {
                        if (ProbeProvider(wgc, o)) { capturer = wgc; }
                        else
                        {
                            try { wgc.Dispose(); } catch { }
                            RaiseWarning("这个窗口的画面是黑的（可能禁止录屏），换兼容方式再试");
                        }
                    }
                    else if (!string.IsNullOrEmpty(wgcErr))
                    {
                        // Lower-casing makes the English matches case-insensitive. The Chinese
                        // text is matched against the original message.
                        string low = wgcErr.ToLowerInvariant();
                        // 0x80070005 拒绝访问：要么这个窗口设了禁止录屏，要么是管理员窗口。
                        if (low.Contains("permission") || wgcErr.Contains("拒绝访问") ||
                            low.Contains("0x80070005"))
                            RaiseWarning("系统拒绝抓这个窗口（要么它设了禁止录屏，要么它是管理员权限窗口）。换兼容抓法再试……");
                        else
                            RaiseWarning("系统窗口捕获不可用，改用兼容方式：" + wgcErr);
                    }
                    if (capturer == null)
                    {
                        capturer = TryWindowCapture(o, true);             // PrintWindow 全内容
                        if (capturer == null) capturer = TryWindowCapture(o, false); // PrintWindow 原始
                        if (capturer == null) capturer = TryWindowDc(o);              // 窗口 DC
                        if (capturer == null)
                            RaiseWarning("几种抓法都拿不到画面：这个窗口很可能设置了「禁止录屏」（受保护内容），Windows 层面不给画面，已改为录屏幕区域。可以先用 --diag 看一下每个抓法的结果");
                    }
                }
                // Also reached when every window method failed. In that case the recording falls
                // back to the screen area given in SourceRect.
                if (capturer == null && o.PreferDxgi)
                    capturer = DxgiCapturer.TryCreate(_outWidth, _outHeight, out warn);
                // The GDI screen capturer is the last resort and is used without probing.
                if (capturer == null)
                    capturer = new ScreenCapturer(_outWidth, _outHeight);
                _captureMode = capturer.Mode;
                // Warns only when the session ended up on GDI and DXGI supplied a reason for
                // failing.
                if (capturer.Mode == "GDI" && !string.IsNullOrEmpty(warn))
                    RaiseWarning("GPU 抓屏不可用，已回退到 GDI：" + warn);

                overlay = new TutorialOverlay(o.Overlay);

                if (wantAudio)
                {
                    mixer = new AudioMixer();
                    mixer.AttachWriter(writer);
                    // The mixer timestamps audio on the same pause-excluded timeline that the
                    // video uses.
                    mixer.SetClock(() => ActiveHns());
                    _mixer = mixer;
                    if (o.CaptureSystemAudio)
                    {
                        // System audio feeds mixer input A and the microphone feeds input B. If
                        // either source fails to start, only a warning is raised and recording
                        // continues with whatever starts.
                        sysAudio = new AudioCapturer(o.SystemAudioDevice, true, mixer.PushA);
                        if (!sysAudio.Start())
                        {
                            // 系统声音是锦上添花，不因为它失败就停整个录制。
                            RaiseWarning("系统声音不可用：" + sysAudio.Error);
                            sysAudio = null;
                        }
                    }
                    if (o.CaptureMicrophone)
                    {
                        mic = new AudioCapturer(o.MicrophoneDevice, false, mixer.PushB);
                        if (!mic.Start())
                        {
                            RaiseWarning("麦克风不可用：" + mic.Error);
                            mic = null;
                        }
                    }
                    // The mixer starts after its sources exist. Its Open call is deferred until
                    // the first video sample has been written.
                    mixer.Start();
                }
                // Streaming is optional: failure to start or an exception only raises a warning
                // and leaves stream null.
                if (!string.IsNullOrEmpty(o.StreamUrl))
                {
                    try
                    {
                        stream = new Streamer();
                        string serr;
                        if (!stream.Start(o.StreamUrl, _outWidth, _outHeight, o.Fps, wantAudio, out serr))
                        { RaiseWarning("推流未启动：" + serr); stream.Dispose(); stream = null; }
                        else
                        {
                            RaiseWarning("推流已启动（" + Streamer.Encoder + "）");
                            _streamerRef = stream;
                            if (mixer != null)
                            {
                                Streamer st = stream;
                                // The delegate captures the local st, so it keeps writing to this
                                // streamer even after _streamerRef is cleared.
                                mixer.Pcm += delegate(byte[] pcm, int bytes) { st.WriteAudio(pcm, bytes); };
                            }
                        }
                    }
                    catch (Exception streamEx) { RaiseWarning("推流异常：" + streamEx.Message); try { stream.Dispose(); } catch { } stream = null; }
                }

                timeBeginPeriod(1);
                KeepAwake(true);
                Perf.ResetTimer();
                Perf.Log("录制开始");
                // The clock starts only after all setup is done, so the recorded time begins with
                // the loop.
                _clock.Start();
                RunLoop(o, ref capturer, overlay, writer);
                _clock.Stop();
                timeEndPeriod(1);
            }
            catch (Exception ex)
            {
                // Only the message is kept. It becomes the text of the Failed event.
                _error = ex.Message;
            }
            finally
            {
                try { timeEndPeriod(1); } catch { }
                try { KeepAwake(false); } catch { }
                // The mixer is stopped first so no more audio reaches the writer while the later
                // parts close.
                try { if (mixer != null) mixer.Stop(); } catch { }
                // 下一次录制若不带声音，就不能再碰这个已停的混音器（电平、暂停、开写都从 _mixer 取）。
                _mixer = null;
                // 推流先于本地编码器关闭。
                try { if (stream != null) stream.Stop(); } catch { }
                try { if (stream != null) stream.Dispose(); } catch { }
                _streamerRef = null;
                try { if (sysAudio != null) sysAudio.Dispose(); } catch { }
                try { if (mic != null) mic.Dispose(); } catch { }
                try { if (overlay != null) overlay.Dispose(); } catch { }
                try { if (capturer != null) capturer.Dispose(); } catch { }
                // 录制中段会轮换 writer，所以从 _writerRef 取当前那一段来关。
                try { if (_writerRef != null) _writerRef.Close(); } catch { }

                Perf.Log("录制结束");
                long frames = Interlocked.Read(ref _frames);
                // A session that ends without a single frame counts as a failure even if no
                // exception occurred.
                if (frames <= 0 && _error == null)
                    _error = "没有采集到任何画面";

                bool kept = false;
                try
                {
                    // A file counts as worth keeping only if it exceeds 16 KiB.
                    if (File.Exists(o.OutputPath) && new FileInfo(o.OutputPath).Length > 16 * 1024)
                        kept = true;
                }
                catch { }

                if (_error != null)
                {
                    if (kept)
                        _partialPath = o.OutputPath;
                    else
                    {
                        try { if (File.Exists(o.OutputPath)) File.Delete(o.OutputPath); }
                        catch { }
                    }
                    // State returns to Idle before Failed is raised, so a handler may start a new
                    // recording right away.
                    SetState(RecordState.Idle);
                    Action<string> f = Failed;
                    if (f != null)
                    {
                        string msg = _partialPath != null ? _error + "\n\n已保留已录制部分：" + _partialPath : _error;
                        try { f(msg); } catch { }
                    }
                }
                else
                {
                    SetState(RecordState.Idle);
                    Action<string> c = Completed;
                    // After rotation this is the last segment's path. Otherwise it is the path the
                    // caller gave.
                    string final = _lastPath != null ? _lastPath : o.OutputPath;
                    int segments = _segmentIndex + 1;
                    if (c != null) { try { c(final); } catch { } }
                    _segmentCount = segments;
                }
            }
        }

        // 扣除暂停后的已录制时长（100 纳秒单位）。
        private long ActiveHns()
        {
            // Uses the same formula as Elapsed but returns raw TimeSpan ticks. These are 100 ns
            // units, which is the unit the writer's timestamps use.
            long paused = Interlocked.Read(ref _pausedTicks);
            long ticks = _clock.Elapsed.Ticks - paused;
            if (_pauseStartTicks >= 0) ticks -= _clock.Elapsed.Ticks - _pauseStartTicks;
            if (ticks < 0) ticks = 0;
            return ticks;
        }

        /// <summary>
        /// Runs until _stopRequested is set, a disk or window failure occurs, or an exception
        /// propagates to RunSafe. The capturer may be swapped for GDI inside the loop; it is passed
        /// by reference, so RunSafe's finally disposes the one in use.
        /// </summary>
        private void RunLoop(RecordOptions o, ref IFrameProvider capturer, TutorialOverlay overlay, Mp4Writer writer)
        {
            // For example, 30 fps gives 333,333 ticks per frame.
            long frameIntervalHns = 10000000L / Math.Max(1, o.Fps);   // 一帧的时间（100 纳秒单位）
            // NV12 is a full-size luma plane plus a half-size interleaved chroma plane. For
            // example, 1920x1080 needs 3,110,400 bytes. The buffer is reused, so a failed grab
            // re-sends the previous frame.
            int nv12Size = _outWidth * _outHeight * 3 / 2;
            byte[] nv12 = new byte[nv12Size];
            bool haveFrame = false;

            // Timestamps are measured from the first written frame, not from the moment the clock
            // started.
            long startRecHns = -1;
            long nextPreview = 0;
            long framesWritten = 0;
            int sleepMs = 1;
            bool audioOpened = false;

            // 分段轮换
            int segSec = o.SegmentSeconds;
            // A value of zero or below disables rotation. For example, 600 s becomes 6,000,000,000
            // ticks per segment.
            long segDurationHns = segSec > 0 ? (long)segSec * 10000000L : long.MaxValue;
            long segStartHns = 0;      // 当前段起点（活动时间轴）
            long lastWrittenFrame = 0; // 上一次写下的帧序号；新帧必须排在它后面
            long nextDiskCheck = 0;

            Mp4Writer cur = writer;  // 当前活动段；真正写库以字段 _writerRef 为准
            while (!_stopRequested)
            {
                // While paused, nothing is grabbed or written, so the file timeline simply skips
                // the pause.
                if (_paused)
                {
                    // 直播：暂停期间补发上一帧。
                    Streamer st = _streamerRef;
                    if (st != null) { st.PushRepeat(); }
                    // 暂停期间不采集，避免多算
                    Thread.Sleep(Math.Max(1, 1000 / Math.Max(1, o.Fps)));
                    continue;
                }

                long wall = _clock.Elapsed.Ticks - Interlocked.Read(ref _pausedTicks);
                // Pacing is based on loop writes. For example, at 30 fps after 10 writes the
                // target is 3,333,330 ticks, so a wall time of 3,000,000 waits about 33 ms.
                long targetWall = framesWritten * frameIntervalHns;
                if (wall < targetWall)
                {
                    long waitHns = targetWall - wall;
                    int waitMs = (int)(waitHns / 10000);
                    if (waitMs < sleepMs) waitMs = sleepMs;
                    // The wait is clamped to 1–100 ms so the stop and pause flags are rechecked
                    // often.
                    if (waitMs > 100) waitMs = 100;
                    Thread.Sleep(waitMs);
                    continue;
                }

                // 磁盘看门狗：剩余不足 500MB 立刻停止并保存，比让 Flush 崩在半帧好（每 10 秒查一次）。
                if (wall - nextDiskCheck > 100000000L)
                {
                    nextDiskCheck = wall;
                    if (FreeSpace(o.OutputPath) < 500L * 1048576L)
                    {
                        RaiseWarning("磁盘剩余不足 500MB，已停止录制并保存");
                        _stopRequested = true;
                        // The loop stops with a break rather than a throw, so the session ends as
                        // a normal completion and raises Completed.
                        break;
                    }
                }

                Rectangle src = GetSourceRect(o);
                if (src.Width <= 0 || src.Height <= 0)
                {
                    // A window that has been closed ends the recording as a failure. The partial
                    // file is kept if it is large enough.
                    if (o.WindowHandle != IntPtr.Zero && !Native.IsWindow(o.WindowHandle))
                        throw new InvalidOperationException("录制窗口已关闭");
                    src = _lastRect;
                }
                if (src.Width <= 0 || src.Height <= 0)
                {
                    Thread.Sleep(10);
                    continue;
                }
                _lastRect = src;

                long tGrab = Stopwatch.GetTimestamp();
                bool got;
                // If a grab throws, the loop switches to GDI permanently for this session. An
                // exception from the retry grab is not caught here and ends the recording.
                try { got = capturer.Grab(src, false); }
                catch (Exception grabEx)
                {
                    // GPU 路径出问题就退回 GDI，别让整段录制停住。
                    RaiseWarning("抓屏异常，已回退 GDI：" + grabEx.Message);
                    try { capturer.Dispose(); } catch { }
                    capturer = new ScreenCapturer(_outWidth, _outHeight);
                    _captureMode = capturer.Mode;
                    got = capturer.Grab(src, false);
                }
                long tGot = Stopwatch.GetTimestamp();
                // haveFrame latches on the first successful grab. Until then the loop polls every
                // 2 ms, and afterwards a failed grab reuses the last NV12 frame.
                if (got) haveFrame = true;
                if (!haveFrame)
                {
                    Thread.Sleep(2);
                    continue;
                }

                // 教程遮罩只在真的抓到新画面时叠，叠加出错不影响录制。
                long tPre = tGot;
                // The overlay and NV12 conversion run only for new grabs. Overlay errors are
                // swallowed so a drawing failure never stops recording.
                if (got)
                {
                    try
                    {
                        using (Bitmap f = capturer.CreateFrameBitmap())
                        {
                            if (f != null)
                                using (Graphics g = Graphics.FromImage(f))
                                    overlay.Render(g, src, _outWidth, _outHeight, o.Fps);
                        }
                    }
                    catch { }
                    Nv12.Convert(capturer.Bits, _outWidth, _outHeight, capturer.Stride, nv12);
                    tPre = Stopwatch.GetTimestamp();
                }

                long hnsNow = ActiveHns();
                if (startRecHns < 0) startRecHns = hnsNow;
                hnsNow -= startRecHns;
                if (hnsNow < 0) hnsNow = 0;

                Perf.LogIfDue("录制中", 60);

                // 到达分段时长就切段。
                if (hnsNow + startRecHns - segStartHns >= segDurationHns)
                {
                    cur = RotateSegment(o, cur);
                    segStartHns = ActiveHns();
                    // Resetting startRecHns makes the next iteration take its own time as the new
                    // segment's zero. framesWritten is not reset, so pacing carries on across the
                    // switch.
                    startRecHns = -1;
                    hnsNow = 0;
                    lastWrittenFrame = 0;  // 新文件时间戳从 0 起，不能接上一段的末尾
                }
                // Guards against a zero frame interval.
                long hnsPerFrame = frameIntervalHns > 0 ? frameIntervalHns : 333333L;
                // Rounds the elapsed time to the nearest frame index. For example, at 30 fps an
                // elapsed time of 1,000,000 gives (1,000,000 + 166,666) / 333,333 = 3.
                long target = (hnsNow + hnsPerFrame / 2) / hnsPerFrame;
                // The index never drops below 1, so the first sample is stamped one interval in.
                if (target < 1) target = 1;
                // If the index has not advanced, the frame falls into an already-written slot and
                // is dropped.
                if (target > lastWrittenFrame)
                {
                    // 重复帧上限：最多补到目标的前 4 帧之前，避免回写时间过长。
                    long start = lastWrittenFrame + 1;
                    long capStart = target - 4;
                    if (capStart < 1) capStart = 1;
                    if (start < capStart) start = capStart;
                    for (long ft = start; ft < target; ft++)
                    {
                        cur.WriteVideo(nv12, ft * hnsPerFrame, hnsPerFrame);
                        Interlocked.Increment(ref _frames);
                    }
                    cur.WriteVideo(nv12, target * hnsPerFrame, hnsPerFrame);
                    lastWrittenFrame = target;
                    Streamer st = _streamerRef;
                    // The streamer gets one copy per loop iteration, never the filler repeats.
                    if (st != null) st.WriteVideo(nv12);

                    if (!audioOpened)
                    {
                        // Audio opens only after the first video sample, so the file begins with
                        // video.
                        audioOpened = true;
                        AudioMixer m = _mixer;
                        if (m != null) m.Open();
                    }

                    long tEnc = Stopwatch.GetTimestamp();
                    // Stopwatch timestamps are turned into per-stage averages. On a reused frame
                    // tPre equals tGot, so the conversion time is zero.
                    _capTicks  += tGot - tGrab;
                    _convTicks += tPre - tGot;
                    _encTicks  += tEnc - tPre;
                    _timedFrames++;
                    if (_timedFrames > 0)
                    {
                        double ms = 1000.0 / Stopwatch.Frequency;
                        AvgCaptureMs = _capTicks * ms / _timedFrames;
                        AvgConvertMs = _convTicks * ms / _timedFrames;
                        AvgEncodeMs  = _encTicks  * ms / _timedFrames;
                    }

                    // framesWritten drives pacing, while _frames also counts the filler repeats.
                    framesWritten++;
                    Interlocked.Increment(ref _frames);

                    if (o.Preview)
                    {
                        long tnow = _clock.Elapsed.Ticks;
                        // 2,000,000 ticks is 200 ms, so at most five previews are sent per second.
                        if (tnow - nextPreview > 2000000)
                        {
                            nextPreview = tnow;
                            try
                            {
                                // 预览必须是独立的画面，不能指向捕获缓冲（下一轮 Grab 会覆盖它）。
                                Bitmap pv = capturer.CreatePreview(480);
                                Action<Bitmap> ph = Preview;
                                if (ph != null) { if (pv != null) ph(pv); }
                                else { if (pv != null) pv.Dispose(); }
                            }
                            catch { }
                        }
                    }

                    // 离下一帧还早就先睡一下，少占 CPU。
                    long waitNext = hnsNow + frameIntervalHns;
                    long curWall = ActiveHns() - startRecHns;
                    long d = waitNext - curWall;
                    // Sleeps only when more than 4 ms remain, waking about 2.5 ms early and never
                    // for more than 50 ms. For example, 20 ms left gives a 17 ms sleep.
                    if (d > 40000 && startRecHns >= 0)
                    {
                        int ms = (int)((d - 25000) / 10000);
                        if (ms > 0) Thread.Sleep(Math.Min(ms, 50));
                    }
                }
            }
        }

        // 当前要录的区域（窗口内容区屏幕坐标）
        private Rectangle GetSourceRect(RecordOptions o)
        {
            if (o.WindowHandle != IntPtr.Zero)
            {
                if (!Native.IsWindow(o.WindowHandle)) return Rectangle.Empty;    // 关了 → 自动停止
                if (Native.IsIconic(o.WindowHandle)) return _lastRect;           // 最小化 → 沿用上一帧
                Rectangle rc = Native.GetWindowBounds(o.WindowHandle);
                return rc.Width > 0 && rc.Height > 0 ? rc : _lastRect;
            }
            return o.SourceRect;
        }

        // 窗口级抓取真的有画面吗：PrintWindow 一类抓法可能"成功"返回纯黑位图，
        // 所以在 1.5 秒内反复抓，看到"非黑"才当数。
        private bool ProbeProvider(IFrameProvider p, RecordOptions o)
        {
            // Each try uses o.SourceRect, waits 60 ms between attempts, and counts a grab
            // exception as outright rejection. That allows roughly 25 attempts within the time
            // limit.
            try
            {
                Rectangle rc = o.SourceRect;
                Stopwatch sw = Stopwatch.StartNew();
                while (sw.ElapsedMilliseconds < 1500)
                {
                    bool ok = false;
                    try { ok = p.Grab(rc, false); } catch { return false; }
                    if (ok && !CaptureProbe.LooksBlank(p.Bits, _outWidth, _outHeight, p.Stride))
                        return true;
                    Thread.Sleep(60);
                }
                return false;
            }
            catch { return false; }
        }

        // 窗口级抓法。fullContent=true 走 PW_RENDERFULLCONTENT，
        // = false 走纯 PrintWindow。两种都不行调用方再换别的抓法。
        private IFrameProvider TryWindowCapture(RecordOptions o, bool fullContent)
        {
            IFrameProvider p = null;
            try
            {
                p = new WindowContentCapturer(_outWidth, _outHeight, o.WindowHandle, fullContent);
                if (ProbeProvider(p, o)) return p;
                try { p.Dispose(); } catch { }
                RaiseWarning((fullContent ? "PrintWindow(全内容)" : "PrintWindow(原始)") + "：拿到的是黑屏");
            }
            catch (Exception ex)
            {
                if (p != null) { try { p.Dispose(); } catch { } }
                RaiseWarning("PrintWindow 不可用：" + ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Follows the same probe-or-dispose pattern as TryWindowCapture, using the window DC
        /// capturer.
        /// </summary>
        private IFrameProvider TryWindowDc(RecordOptions o)
        {
            IFrameProvider p = null;
            try
            {
                p = new WindowDcCapturer(_outWidth, _outHeight, o.WindowHandle);
                if (ProbeProvider(p, o)) return p;
                try { p.Dispose(); } catch { }
                RaiseWarning("窗口 DC：拿到的是黑屏（播放器多半是显卡直画）");
            }
            catch (Exception ex)
            {
                if (p != null) { try { p.Dispose(); } catch { } }
                RaiseWarning("窗口 DC 不可用：" + ex.Message);
            }
            return null;
        }

        private void RaiseWarning(string msg)
        {
            // The event is copied to a local first, and handler exceptions are swallowed.
            Action<string> w = Warning;
            if (w != null) { try { w(msg); } catch { } }
        }

        // ----------------- 分段录制辅助 -----------------

        // 第一段沿用用户给的文件名；第二段起插入 _p2/_p3…
        private static string SegmentPath(string basePath, int index)
        {
            // For example, rec.mp4 with index 1 gives rec_p2.mp4, and index 2 gives rec_p3.mp4.
            if (index <= 0) return basePath;
            string dir = Path.GetDirectoryName(basePath);
            string name = Path.GetFileNameWithoutExtension(basePath);
            string ext = Path.GetExtension(basePath);
            return Path.Combine(dir ?? "", name + "_p" + (index + 1) + ext);
        }

        /// <summary>
        /// The current segment is closed before the next one opens, so the previous file is already
        /// finalized if opening fails. That failure becomes an exception that ends the recording.
        /// </summary>
        private Mp4Writer RotateSegment(RecordOptions o, Mp4Writer cur)
        {
            string next = SegmentPath(o.OutputPath, _segmentIndex + 1);
            try { if (cur != null) cur.Close(); } catch { }
            Mp4Writer w = new Mp4Writer();
            try
            {
                w.Open(next, _outWidth, _outHeight, o.Fps, _videoBitrate, _needAudio,
                    48000, 2, o.HardwareEncode);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("分段录制失败（上一段已保存）：" + ex.Message);
            }
            // The segment index and _lastPath change only after the new file opened successfully.
            _segmentIndex++;
            _lastPath = next;
            _writerRef = w;                      // 后续视频与音频都进这一段
            AudioMixer m = _mixer;
            if (m != null)
            {
                // Hands the mixer the new writer together with the current active time.
                try { m.Rebind(w, ActiveHns()); } catch { }
            }
            RaiseWarning("已分段保存：" + Path.GetFileName(next));
            return w;
        }

        // ----------------- 轻量保护 -----------------

        // 磁盘剩余空间（字节）；查失败返回很大值，绝不因为查失败停录。
        private static long FreeSpace(string path)
        {
            try
            {
                string full = Path.GetFullPath(path);
                string root = Path.GetPathRoot(full);
                if (string.IsNullOrEmpty(root)) return long.MaxValue;
                return new DriveInfo(root).AvailableFreeSpace;
            }
            catch { return long.MaxValue; }
        }

        private static string SizeText(long bytes)
        {
            // For example, 2,147,483,648 bytes gives "2.0 GB" and 524,288,000 bytes gives "500
            // MB".
            if (bytes >= 1024L * 1048576) return (bytes / 1024.0 / 1024 / 1024).ToString("F1") + " GB";
            if (bytes >= 1048576L) return (bytes / 1024.0 / 1024).ToString("F0") + " MB";
            return (bytes / 1024.0).ToString("F0") + " KB";
        }

        // 空间不够就不开始：不足时抛错。
        private static void EnsureFreeSpace(string path, long need, string hint)
        {
            // Used only before recording starts. During recording, the loop compares FreeSpace
            // directly.
            long free = FreeSpace(path);
            if (free >= need) return;
            throw new InvalidOperationException("磁盘剩余空间不够：还剩 " + SizeText(free) +
                "，至少要 " + SizeText(need) + "。" + hint);
        }

        // 录制期间不让系统睡眠/关屏。
        private static void KeepAwake(bool on)
        {
            try
            {
                // Sending ES_CONTINUOUS alone clears the earlier request.
                if (on) SetThreadExecutionState(ES_CONTINUOUS | ES_SYSTEM_REQUIRED | ES_DISPLAY_REQUIRED);
                else SetThreadExecutionState(ES_CONTINUOUS);
            }
            catch { }
        }

        private Thread _thread;
        /// <summary>
        /// Written by Stop on the caller's thread and by the disk watchdog, and read by the loop on
        /// every pass.
        /// </summary>
        private volatile bool _stopRequested;
        private volatile bool _paused;
        private volatile RecordState _state;
        /// <summary>
        /// Total ticks of finished pauses. Updated with Interlocked because Resume runs on another
        /// thread.
        /// </summary>
        private long _pausedTicks;
        private long _frames;
        private string _outputPath;
        private string _error;
        private string _partialPath;
        /// <summary>
        /// The last non-empty source rectangle, reused when a window is minimized or reports zero
        /// size.
        /// </summary>
        private Rectangle _lastRect;
        private int _outWidth;
        private int _outHeight;
        private volatile AudioMixer _mixer;
        private int _videoBitrate;
        private long _capTicks;
        private long _convTicks;
        private long _encTicks;
        private long _timedFrames;
        private volatile Streamer _streamerRef;
        /// <summary>
        /// Always the segment currently being written. RotateSegment replaces it, and RunSafe's
        /// finally block closes it.
        /// </summary>
        private volatile Mp4Writer _writerRef;
        private bool _needAudio;
        /// <summary>
        /// Zero-based: 0 is the caller's file and n is the file with suffix _p(n+1).
        /// </summary>
        private int _segmentIndex;
        private int _segmentCount;
        private string _lastPath;
        /// <summary>
        /// Running averages in milliseconds for grab, conversion-plus-overlay, and
        /// encode-plus-stream, updated on every written frame.
        /// </summary>
        public double AvgCaptureMs;
        public double AvgConvertMs;
        public double AvgEncodeMs;

        private readonly object _sync = new object();
        private readonly Stopwatch _clock = new Stopwatch();
        /// <summary>
        /// −1 means not paused. Otherwise it holds the clock tick at which the current pause began.
        /// </summary>
        private long _pauseStartTicks = -1;
        private volatile string _captureMode = "GDI";

        private static readonly object _mfLock = new object();
        /// <summary>
        /// Guarded by _mfLock and shared by every engine in the process.
        /// </summary>
        private static bool _mfReady;
    }
}
