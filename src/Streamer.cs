/*
 * Live streaming next to the MP4 recording, through the ffmpeg program as a child process. Start
 * finds ffmpeg beside the exe or on PATH and runs it with the NV12 frames on its standard input
 * and, with audio, the mixer's 48 kHz s16le PCM on a second input that ffmpeg reads from a
 * loopback TCP socket this class listens on; ffmpeg encodes H.264 (plus AAC) and sends FLV to the
 * URL. Start waits until ffmpeg has opened the output, or reports why it could not. Frames and
 * audio go through small queues that background threads drain, so a slow network drops the oldest
 * queued data instead of stalling the recording loop.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace ScreenRec
{
    /// <summary>
    /// 推流（ffmpeg 子进程：NV12 走标准输入，PCM 走本机 TCP）。
    /// </summary>
    internal sealed class Streamer : IDisposable
    {
        /// <summary>ffmpeg 用的视频编码器。</summary>
        public static string Encoder { get { return "libx264"; } }

        private Process _proc;
        /// <summary>
        /// Exists only with audio. It listens on loopback, and ffmpeg connects to it as a client.
        /// </summary>
        private TcpListener _listener;
        private Thread _videoThread, _audioThread;
        /// <summary>
        /// Each queue is also the lock and Monitor object shared by its producer and its Pump
        /// thread.
        /// </summary>
        private readonly Queue<byte[]> _video = new Queue<byte[]>();
        private readonly Queue<byte[]> _audio = new Queue<byte[]>();
        /// <summary>
        /// Set in Start to two seconds of frames, so 30 fps gives 60.
        /// </summary>
        private int _maxVideo = 60;
        private const int MaxAudio = 100;
        /// <summary>
        /// Holds the latest cloned frame for PushRepeat. Queued arrays are never changed, so the
        /// same array can be queued again.
        /// </summary>
        private byte[] _last;
        /// <summary>
        /// Producers read this without a lock.
        /// </summary>
        private volatile bool _stopping;
        /// <summary>
        /// ffmpeg's last stderr line, which Start reports when ffmpeg exits early.
        /// </summary>
        private volatile string _lastLine;
        private readonly ManualResetEvent _outputOpen = new ManualResetEvent(false);
        /// <summary>两路输入格式已全给出：不让 ffmpeg 先攒几秒数据去探测格式。</summary>
        private const string Raw = " -probesize 32 -analyzeduration 0 ";

        /// <summary>
        /// On failure Start returns false with error set and has already called Stop, so the
        /// instance cannot be restarted.
        /// </summary>
        public bool Start(string url, int width, int height, int fps, bool audio, out string error)
        {
            error = null;
            string exe = FindFfmpeg();
            if (exe == null) { error = "找不到 ffmpeg（放到程序目录或加进 PATH）"; return false; }
            // Keeps fps at 1 or more, which avoids an empty queue cap and a division by zero in
            // 48000 / fps.
            fps = Math.Max(1, fps);
            _maxVideo = fps * 2;
            string audioIn = "";
            if (audio)
            {
                // Port 0 lets the OS pick a free port, which is then read back from LocalEndpoint.
                _listener = new TcpListener(IPAddress.Loopback, 0);
                _listener.Start();
                audioIn = " -f s16le -ar 48000 -ac 2" + Raw + "-i tcp://127.0.0.1:" + ((IPEndPoint)_listener.LocalEndpoint).Port;
            }
            // Gives pixels × fps / 10000 kbps with a floor of 1000. For example, 1920×1080×30
            // gives 6220 kbps, while 640×360×15 gives 345 and is raised to 1000.
            long kbps = Math.Max(1000, (long)width * height * fps / 10000);
            // "-i -" reads video from stdin, and the TCP audio becomes the second input. Passing
            // -g fps*2 puts a keyframe every two seconds. The URL is quoted.
            string args = "-hide_banner -nostats -f rawvideo -pix_fmt nv12 -s " + width + "x" + height + " -r " + fps + Raw + "-i -" +
                audioIn + " -c:v " + Encoder + " -preset veryfast -tune zerolatency -pix_fmt yuv420p -g " + (fps * 2) +
                " -b:v " + kbps + "k" + (audio ? " -c:a aac -b:a 128k" : "") + " -f flv \"" + url + "\"";
            var psi = new ProcessStartInfo(exe, args)
            {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardInput = true, RedirectStandardError = true
            };
            _proc = Process.Start(psi);
            // The handler runs on a pool thread. It signals _outputOpen and keeps the last trimmed
            // line.
            _proc.ErrorDataReceived += delegate(object s, DataReceivedEventArgs e)
            {
                if (e.Data == null) return;
                if (e.Data.StartsWith("Output #0")) _outputOpen.Set();
                _lastLine = e.Data.Trim();
            };
            // Reads stderr asynchronously so the redirected pipe cannot fill up and block ffmpeg.
            _proc.BeginErrorReadLine();
            Stream stdin = _proc.StandardInput.BaseStream;
            _videoThread = new Thread(() => Pump(_video, () => stdin)) { IsBackground = true, Name = "StreamVideo" };
            _videoThread.Start();
            if (audio)
            {
                // AcceptTcpClient blocks until ffmpeg connects. If Stop stops the listener first,
                // the exception ends Pump through its catch.
                _audioThread = new Thread(() => Pump(_audio, () => _listener.AcceptTcpClient().GetStream())) { IsBackground = true, Name = "StreamAudio" };
                _audioThread.Start();
            }

            // ffmpeg 要先读到输入才会去连推流地址：先送一帧黑画面（和一帧时长的静音）。
            var black = new byte[width * height * 3 / 2];
            // The Y plane is the first width×height bytes, set to 16 (black). The interleaved UV
            // bytes are set to 128 (no colour).
            for (int i = 0; i < black.Length; i++) black[i] = (byte)(i < width * height ? 16 : 128);
            WriteVideo(black);
            // Silence is 48000/fps frames of 4 bytes each (2 channels × 2 bytes). At 30 fps that
            // is 1600 frames, or 6400 bytes.
            if (audio) Enqueue(_audio, new byte[48000 / fps * 4], MaxAudio);

            // 连上了 ffmpeg 会打印 "Output #0"；地址不对、连不上它会马上退出。
            var sw = Stopwatch.StartNew();
            // Polls in 50 ms steps for up to 10 s so an early ffmpeg exit is noticed quickly.
            while (sw.ElapsedMilliseconds < 10000 && !_outputOpen.WaitOne(50))
            {
                if (_proc.HasExited)
                {
                    // The wait with no timeout also lets async stderr reading finish, so _lastLine
                    // holds ffmpeg's final message.
                    _proc.WaitForExit();
                    error = _lastLine ?? ("ffmpeg 退出（" + _proc.ExitCode + "）");
                    Stop();
                    return false;
                }
            }
            // Catches the case where the event was set right as the 10 s ran out.
            if (!_outputOpen.WaitOne(0)) { error = "ffmpeg 没有连上推流地址"; Stop(); return false; }
            return true;
        }

        private static string FindFfmpeg()
        {
            // The exe's own directory is searched first, so a copy there wins over PATH.
            var dirs = new List<string> { AppDomain.CurrentDomain.BaseDirectory };
            dirs.AddRange((Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator));
            foreach (string d in dirs)
            {
                foreach (string name in new[] { "ffmpeg.exe", "ffmpeg" })
                {
                    try
                    {
                        // Quotes are stripped from PATH entries. An entry with invalid characters
                        // throws here and is skipped.
                        string p = Path.Combine(d.Trim('"'), name);
                        if (File.Exists(p)) return p;
                    }
                    catch { }
                }
            }
            return null;
        }

        /// <summary>后台线程：把队列里的数据依次写出；停止时写完剩下的再关。</summary>
        private void Pump(Queue<byte[]> q, Func<Stream> open)
        {
            Stream s = null;
            try
            {
                s = open();
                while (true)
                {
                    byte[] b;
                    lock (q)
                    {
                        while (q.Count == 0 && !_stopping) Monitor.Wait(q);
                        // Exits only when stopping and the queue is empty, so data queued before
                        // Stop is still written.
                        if (q.Count == 0) break;
                        b = q.Dequeue();
                    }
                    // Writes outside the lock, so a slow pipe or socket never blocks Enqueue. A
                    // failed write ends the pump through the catch.
                    s.Write(b, 0, b.Length);
                }
            }
            catch { }
            finally { try { if (s != null) s.Close(); } catch { } }
        }

        /// <summary>队列满了丢最旧的，网络慢也不会卡住录制。</summary>
        private static void Enqueue(Queue<byte[]> q, byte[] b, int max)
        {
            lock (q)
            {
                while (q.Count >= max) q.Dequeue();
                q.Enqueue(b);
                Monitor.PulseAll(q);
            }
        }

        public void WriteVideo(byte[] nv12)
        {
            if (_stopping) return;
            // The frame is cloned because the caller may reuse its buffer after this call returns.
            byte[] copy = (byte[])nv12.Clone();
            _last = copy;
            Enqueue(_video, copy, _maxVideo);
        }

        public void WriteAudio(byte[] pcm, int bytes)
        {
            if (_stopping || _audioThread == null) return;
            var copy = new byte[bytes];
            Buffer.BlockCopy(pcm, 0, copy, 0, bytes);
            Enqueue(_audio, copy, MaxAudio);
        }

        /// <summary>暂停时补发上一帧，直播画面不断。</summary>
        public void PushRepeat()
        {
            byte[] last = _last;
            if (!_stopping && last != null) Enqueue(_video, last, _maxVideo);
        }

        /// <summary>写完队列、关掉输入，等 ffmpeg 收尾；等不到就结束它。</summary>
        public void Stop()
        {
            if (_stopping) return;
            _stopping = true;
            // The pulses wake both pumps so they see _stopping, drain their queues and close their
            // streams.
            lock (_video) Monitor.PulseAll(_video);
            lock (_audio) Monitor.PulseAll(_audio);
            // The video pump closes ffmpeg's stdin when it finishes.
            try { if (_videoThread != null) _videoThread.Join(3000); } catch { }
            // Stopping the listener unblocks an AcceptTcpClient that ffmpeg never answered.
            try { if (_listener != null) _listener.Stop(); } catch { }
            try { if (_audioThread != null) _audioThread.Join(3000); } catch { }
            try
            {
                // Gives ffmpeg up to 5 s to finish after its inputs close, then kills it.
                if (_proc != null && !_proc.WaitForExit(5000)) _proc.Kill();
            }
            catch { }
        }

        public void Dispose()
        {
            Stop();
            // Stop may have left the process running if killing it threw, so Dispose tries again
            // before disposing.
            try { if (_proc != null && !_proc.HasExited) _proc.Kill(); } catch { }
            try { if (_proc != null) _proc.Dispose(); } catch { }
            _proc = null;
        }
    }
}
