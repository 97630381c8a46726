/*
 * End-to-end recording tests drive a RecordingEngine through Session the way the main window does,
 * while TestWindow puts a known colour on screen. Finished files are then read back with ffprobe
 * and ffmpeg through Media. Each test starts the engine, sleeps for a fixed time, stops, and
 * blocks in Session.Wait until Completed or Failed fires before any file is probed. The frame
 * counts, durations and pixel positions asserted follow from those sleep lengths, the 30 fps in
 * Screen and where each window was placed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using ScreenRec;
using Xunit;

public class RecordingTests
{
    static readonly Color Orange = Color.FromArgb(230, 120, 20);
    static readonly Color Green = Color.FromArgb(40, 180, 60);

    /// <summary>
    /// Shared options for a 1280×720 screen capture at 30 fps; with the low preset a 1280×720
    /// source keeps its size, so the probes can expect exactly 1280×720.
    /// </summary>
    static RecordOptions Screen(string path)
    {
        return new RecordOptions { OutputPath = path, SourceRect = new Rectangle(0, 0, 1280, 720), Quality = "low", Fps = 30 };
    }

    [Fact]
    public void Screen_recording_gives_an_h264_mp4_of_the_preset_size_showing_the_screen()
    {
        using (new TestWindow("屏幕录制目标", Orange, new Rectangle(640, 360, 320, 240)))
        using (var s = new Session())
        {
            string path = Media.TempFile("screen.mp4");
            s.Record(Screen(path), 3000);
            Assert.Null(s.Failed);
            Assert.Equal(path, s.Completed);
            Assert.Equal("GDI", s.Engine.CaptureMode);
            Assert.Equal("h264\n1280\n720", Media.Probe(path, "v", "codec_name,width,height").Replace("\r", ""));
            // Three seconds at 30 fps is about 90 frames, and the 80–100 window allows for timing
            // at start and stop.
            Assert.InRange(int.Parse(Media.Probe(path, "v", "nb_read_frames")), 80, 100);
            // (800, 480) lies inside the orange window spanning 640–960 by 360–600, while (100,
            // 100) lies outside it and is expected to be black.
            Media.Near(Orange, Media.Pixel(path, 1.5, 800, 480, 1280, 720));
            Media.Near(Color.Black, Media.Pixel(path, 1.5, 100, 100, 1280, 720));
        }
    }

    [Fact]
    public void PreferDxgi_falls_back_to_gdi_with_a_warning()
    {
        using (var s = new Session())
        {
            string path = Media.TempFile("dxgi.mp4");
            RecordOptions o = Screen(path);
            o.PreferDxgi = true;
            // The test expects DXGI to be unavailable, so asking for it must still end in a
            // completed GDI recording plus a fallback warning.
            s.Record(o, 1500);
            Assert.Equal(path, s.Completed);
            Assert.Equal("GDI", s.Engine.CaptureMode);
            Assert.Contains(s.Warnings, w => w.StartsWith("GPU 抓屏不可用，已回退到 GDI："));
            Assert.Equal("1280", Media.Probe(path, "v", "width"));
        }
    }

    [Fact]
    public void Window_recording_follows_the_window_and_ends_when_it_closes()
    {
        var w = new TestWindow("录制窗口", Green, new Rectangle(100, 100, 400, 300));
        using (var s = new Session())
        {
            string path = Media.TempFile("window.mp4");
            IntPtr h = w.Handle;
            s.Engine.Start(new RecordOptions
            {
                OutputPath = path, SourceRect = Native.GetWindowBounds(h), WindowHandle = h,
                WindowContentCapture = true, Quality = "medium", Fps = 30
            });
            Thread.Sleep(2500);
            Assert.Equal("PrintWindow", s.Engine.CaptureMode);
            // The window is moved and enlarged mid-recording, yet the probes below still expect
            // 400×300, so the output keeps the size chosen at Start.
            w.Form.Invoke((Action)(() => w.Form.Bounds = new Rectangle(600, 300, 480, 320)));   // 移动并改大小
            Thread.Sleep(1500);
            // Closing the window, not calling Stop, ends this recording, so Failed must name the
            // kept file and Completed must stay null.
            w.Dispose();                                                                      // 关掉窗口
            s.Wait();
            Assert.Null(s.Completed);
            Assert.StartsWith("录制窗口已关闭", s.Failed);
            Assert.Contains("已保留已录制部分：" + path, s.Failed);
            Assert.Contains(s.Warnings, m => m.StartsWith("系统窗口捕获不可用，改用兼容方式："));
            Assert.Equal("400\n300", Media.Probe(path, "v", "width,height").Replace("\r", ""));
            Media.Near(Green, Media.Pixel(path, 0.5, 200, 150, 400, 300));
            // (390, 290) is near the bottom-right corner of the 400×300 frame, sampled 0.3 s
            // before the end and after the resize, so the window must still fill that corner.
            Media.Near(Green, Media.Pixel(path, Media.Duration(path) - 0.3, 390, 290, 400, 300));
        }
    }

    [Fact]
    public void Pause_leaves_the_paused_time_out_of_the_file_and_the_clock()
    {
        using (var s = new Session())
        {
            string path = Media.TempFile("pause.mp4");
            s.Engine.Start(Screen(path));
            Thread.Sleep(2000);
            s.Engine.Pause();
            Assert.Equal(RecordState.Paused, s.Engine.State);
            Thread.Sleep(2000);
            // After two seconds of pause Elapsed must still read about two seconds, and after two
            // more recorded seconds about four, matching the file duration checked at the end.
            Assert.InRange(s.Engine.Elapsed.TotalSeconds, 1.7, 2.4);
            s.Engine.Resume();
            Thread.Sleep(2000);
            Assert.InRange(s.Engine.Elapsed.TotalSeconds, 3.7, 4.5);
            s.Engine.Stop();
            s.Wait();
            Assert.InRange(Media.Duration(path), 3.5, 4.6);
        }
    }

    [Fact]
    public void Segments_split_the_recording_into_numbered_files()
    {
        using (var s = new Session())
        {
            string path = Media.TempFile("rec.mp4");
            string p2 = Path.Combine(Path.GetDirectoryName(path), "rec_p2.mp4"), p3 = Path.Combine(Path.GetDirectoryName(path), "rec_p3.mp4");
            File.Delete(p2); File.Delete(p3);
            RecordOptions o = Screen(path);
            o.SegmentSeconds = 2;
            s.Record(o, 5000);
            // Two-second segments over five seconds give rec.mp4, rec_p2.mp4 and rec_p3.mp4 of
            // about 2, 2 and 1 s; Completed reports the last segment's path, not the OutputPath
            // passed in.
            Assert.Equal(p3, s.Completed);
            Assert.Equal(3, s.Engine.SegmentCount);
            Assert.Contains("已分段保存：rec_p2.mp4", s.Warnings);
            Assert.InRange(Media.Duration(path), 1.7, 2.4);
            Assert.InRange(Media.Duration(p2), 1.7, 2.4);
            Assert.InRange(Media.Duration(p3), 0.5, 1.4);
        }
    }

    [Fact]
    public void Tutorial_overlay_marks_the_pointer_and_each_click()
    {
        using (var s = new Session())
        {
            string path = Media.TempFile("overlay.mp4");
            RecordOptions o = Screen(path);
            o.Overlay = new OverlaySettings { CursorHalo = true, ClickRings = true };
            // The pointer is parked at (300, 300) before Start so that the 160×160 crop at offset
            // (220, 220) below is centred on it.
            Media.Run("xdotool", "mousemove 300 300");
            s.Engine.Start(o);
            Thread.Sleep(1200);
            Media.Run("xdotool", "mousedown 1 sleep 0.15 mouseup 1");
            Thread.Sleep(1500);
            s.Engine.Stop();
            s.Wait();
            // 截出光标周围 160×160 的每一帧：中心是黄色光圈；点击之后出现红色波纹。
            var all = new byte[160 * 160 * 3 * 200];
            Media.Run("ffmpeg", "-v error -i \"" + path + "\" -vf crop=160:160:220:220 -f rawvideo -pix_fmt rgb24 -", all);
            // The buffer holds 200 cropped frames; about 2.7 s at 30 fps is roughly 81, and
            // Media.Run copies no more than the buffer length.
            int frameBytes = 160 * 160 * 3, n = int.Parse(Media.Probe(path, "v", "nb_read_frames"));
            var ringFrames = new List<int>();
            for (int f = 0; f < n; f++)
            {
                // Byte offset of the crop's centre pixel (80, 80) in frame f; the halo check wants
                // red and green clearly present and blue low.
                int c = f * frameBytes + (80 * 160 + 80) * 3;
                Assert.True(all[c] > 60 && all[c + 1] > 50 && all[c + 2] < 30, "halo missing in frame " + f);
                for (int i = 0; i < 160 * 160; i++)
                {
                    int x = i % 160 - 80, y = i / 160 - 80, d2 = x * x + y * y, o2 = f * frameBytes + i * 3;
                    // A strongly red pixel more than 24 px from the centre, beyond the halo, marks
                    // the frame as showing a click ring; one such pixel is enough.
                    if (d2 > 24 * 24 && all[o2] > 90 && all[o2 + 1] < 60 && all[o2 + 2] < 60) { ringFrames.Add(f); break; }
                }
            }
            Assert.NotEmpty(ringFrames);
            // The click comes about 1.2 s in, near frame 36 at 30 fps, so the first ring frame
            // must come after frame 20.
            Assert.True(ringFrames[0] > 20, "a ring before the click");
            Assert.InRange(ringFrames.Count, 5, 25);                // 约半秒
        }
    }

    [Fact]
    public void Preview_delivers_at_most_five_pictures_a_second()
    {
        using (new TestWindow("预览目标", Orange, new Rectangle(0, 0, 1280, 720)))
        using (var s = new Session())
        {
            var got = new List<Color>();
            s.Engine.Preview += bmp => { using (bmp) lock (got) got.Add(bmp.GetPixel(bmp.Width / 2, bmp.Height / 2)); };
            RecordOptions o = Screen(Media.TempFile("preview.mp4"));
            o.Preview = true;
            s.Record(o, 2000);
            // Two seconds at no more than five pictures a second is about ten; each bitmap is
            // disposed in the handler after its centre pixel is read.
            Assert.InRange(got.Count, 8, 11);
            Media.Near(Orange, got[got.Count - 1], 8);
        }
    }

    [Fact]
    public void An_unwritable_path_fails_with_a_message_and_leaves_no_file()
    {
        using (var s = new Session())
        {
            string path = "/nonexistent_dir/out.mp4";
            // A 3840×2160 source at 120 fps with the high preset must clamp the bitrate, and the
            // value is already set right after Start, before the failure event arrives.
            s.Engine.Start(new RecordOptions { OutputPath = path, SourceRect = new Rectangle(0, 0, 3840, 2160), Quality = "high", Fps = 120 });
            Assert.Equal(80000000, s.Engine.Bitrate);             // 上限 80 Mbps
            s.Wait();
            Assert.StartsWith("创建 MP4 文件失败", s.Failed);
            // After the failed file creation the engine must leave no file behind and return to
            // Idle.
            Assert.False(File.Exists(path));
            Assert.Equal(RecordState.Idle, s.Engine.State);
        }
        using (var s = new Session())
        {
            // The smallest settings here reach the bitrate floor; Wait blocks until the failure
            // event before the session is disposed.
            s.Engine.Start(new RecordOptions { OutputPath = "/nonexistent_dir/small.mp4", SourceRect = new Rectangle(0, 0, 640, 360), Quality = "low", Fps = 15 });
            Assert.Equal(4000000, s.Engine.Bitrate);              // 下限 4 Mbps
            s.Wait();
        }
    }
}
