/*
 * Streaming tests start a local ffmpeg RTMP listener on a separate port for each test, record with
 * StreamUrl pointing at it, and compare the FLV it saved with the MP4 the engine wrote.
 * Receiver.Finish is called only after the session has ended the recording, so the listener sees
 * the stream close and exits; Receiver.Dispose kills it if it is still running. The class Dispose
 * clears STUB_LOOPBACK_WAV so a tone set by one test does not carry into the next.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Threading;
using ScreenRec;
using Xunit;

public class StreamTests : IDisposable
{
    /// <summary>An RTMP receiver on this machine: ffmpeg listening and copying what arrives into an FLV.</summary>
    sealed class Receiver : IDisposable
    {
        public readonly string Url, File;
        public readonly Process Process;

        public Receiver(int port)
        {
            Url = "rtmp://127.0.0.1:" + port + "/live/test";
            File = Media.TempFile("received_" + port + ".flv");
            // -listen 1 makes ffmpeg act as the RTMP server and -c copy stores the received
            // streams without re-encoding; the half-second sleep gives it time to open the port
            // before the engine connects.
            Process = Process.Start(new ProcessStartInfo("ffmpeg", "-v error -listen 1 -i " + Url + " -c copy \"" + File + "\"")
                { UseShellExecute = false, RedirectStandardInput = true });
            Thread.Sleep(500);
        }

        /// <summary>The sender has closed the stream; the receiver ends by itself.</summary>
        public void Finish() { if (!Process.WaitForExit(15000)) Process.Kill(); }

        /// <summary>
        /// Any exception from a process that exits between the check and Kill is swallowed.
        /// </summary>
        public void Dispose() { try { if (!Process.HasExited) Process.Kill(); } catch { } }
    }

    public void Dispose() { Environment.SetEnvironmentVariable("STUB_LOOPBACK_WAV", null); }

    static RecordOptions Options(string name, string url)
    {
        return new RecordOptions { OutputPath = Media.TempFile(name), SourceRect = new Rectangle(0, 0, 640, 360), Quality = "low", Fps = 30, StreamUrl = url };
    }

    static double Seconds(string text) { return double.Parse(text, CultureInfo.InvariantCulture); }

    [Fact]
    public void Streaming_sends_h264_of_the_output_size_beside_the_mp4()
    {
        using (var r = new Receiver(19350))
        using (var s = new Session())
        {
            RecordOptions o = Options("streamed.mp4", r.Url);
            s.Record(o, 3000);
            r.Finish();
            Assert.Contains("推流已启动（libx264）", s.Warnings);
            Assert.Equal(o.OutputPath, s.Completed);
            Assert.Equal("h264\n640\n360", Media.Probe(r.File, "v", "codec_name,width,height").Replace("\r", ""));
            // The received FLV gets a wider 2–4 s window than the MP4's 2.5–3.5 s.
            Assert.InRange(Media.Duration(r.File), 2.0, 4.0);
            Assert.InRange(Media.Duration(o.OutputPath), 2.5, 3.5);
        }
    }

    [Fact]
    public void Streaming_with_system_sound_sends_aac_with_the_tone()
    {
        // A 20 s, 440 Hz tone is written as 32-bit float WAV, and its path is put in the
        // environment before the session is created.
        Environment.SetEnvironmentVariable("STUB_LOOPBACK_WAV", Sound.Wav("tone440.wav", "sine=f=440:r=44100:d=20,volume=4", "pcm_f32le"));
        using (var r = new Receiver(19351))
        using (var s = new Session())
        {
            RecordOptions o = Options("streamed_audio.mp4", r.Url);
            o.CaptureSystemAudio = true;
            s.Record(o, 3000);
            r.Finish();
            Assert.Equal("aac", Media.Probe(r.File, "a", "codec_name"));
            // The median Goertzel magnitude at 440 Hz over 100 ms windows of the left channel,
            // taken between 0.5 and 2.0 s, must fall between 0.4 and 0.6.
            Assert.InRange(Sound.Amplitude(Sound.Track(r.File), 440, 0.5, 2.0), 0.4, 0.6);
        }
    }

    [Fact]
    public void While_paused_the_stream_repeats_the_last_frame_and_the_mp4_skips_the_pause()
    {
        using (var r = new Receiver(19352))
        using (var s = new Session())
        {
            RecordOptions o = Options("streamed_pause.mp4", r.Url);
            s.RecordWithPause(o);
            r.Finish();
            Assert.InRange(Media.Duration(o.OutputPath), 3.3, 4.6);
            // The MP4 holds about 4 s of the 6 s run because the 2 paused seconds are left out,
            // while the stream keeps sending for the whole 6 s.
            Assert.InRange(Media.Duration(r.File), 4.8, 7.0);
        }
    }

    [Fact]
    public void Without_a_receiver_the_stream_does_not_start_and_the_recording_completes()
    {
        using (var s = new Session())
        {
            RecordOptions o = Options("no_receiver.mp4", "rtmp://127.0.0.1:19359/live/none");
            s.Record(o, 1500);
            Assert.Contains(s.Warnings, w => w.StartsWith("推流未启动："));
            Assert.Equal(o.OutputPath, s.Completed);
        }
        // PATH is changed only after this call and restored in finally, so no later test runs
        // without ffmpeg.
        RecordingEngine.EnsureMediaFoundation();      // MF（这里是替身）先就位，下面只让推流找不到 ffmpeg
        string path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", "/nonexistent");
        try
        {
            using (var s = new Session())
            {
                RecordOptions o = Options("no_ffmpeg.mp4", "rtmp://127.0.0.1:19358/live/x");
                s.Record(o, 1500);
                Assert.Contains("推流未启动：找不到 ffmpeg（放到程序目录或加进 PATH）", s.Warnings);
                Assert.Equal(o.OutputPath, s.Completed);
            }
        }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
    }

    [Fact]
    public void A_stalled_receiver_does_not_stall_the_recording()
    {
        using (var r = new Receiver(19353))
        using (var s = new Session())
        {
            RecordOptions o = Options("stalled.mp4", r.Url);
            s.Engine.Start(o);
            Thread.Sleep(1000);
            // SIGCONT is sent again before the asserts, so the receiver can resume and later be
            // killed in Dispose.
            Media.Run("kill", "-STOP " + r.Process.Id);          // 接收端不再读
            Thread.Sleep(4000);
            s.Engine.Stop();
            s.Wait();
            Media.Run("kill", "-CONT " + r.Process.Id);
            Assert.Equal(o.OutputPath, s.Completed);
            // One second plus four stalled seconds at 30 fps is about 150 frames, so 135–165 shows
            // the MP4 kept getting frames while the stream was blocked.
            Assert.InRange(int.Parse(Media.Probe(o.OutputPath, "v", "nb_read_frames")), 135, 165);
        }
    }
}
