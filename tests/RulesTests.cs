/*
 * Unit tests for the engine's rules that need no capture: colour conversion to NV12, the
 * blank-frame check, output size presets, and the audio mixer's summing, clipping and silence
 * filling. Managed buffers are pinned with GCHandle so the pointer-based APIs can read them, and
 * the handles are freed in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading;
using ScreenRec;
using Xunit;

public class RulesTests
{
    /// <summary>
    /// Fills a w×h BGRA image with one colour, leaving alpha at zero, and converts it with a stride
    /// of w*4; the result is w*h luma bytes followed by interleaved U,V, sized w*h*3/2 with integer
    /// division.
    /// </summary>
    static byte[] ToNv12(int w, int h, byte b, byte g, byte r)
    {
        var bgra = new byte[w * h * 4];
        for (int i = 0; i < w * h; i++) { bgra[i * 4] = b; bgra[i * 4 + 1] = g; bgra[i * 4 + 2] = r; }
        var nv12 = new byte[w * h * 3 / 2];
        GCHandle hnd = GCHandle.Alloc(bgra, GCHandleType.Pinned);
        try { Nv12.Convert(hnd.AddrOfPinnedObject(), w, h, w * 4, nv12); }
        finally { hnd.Free(); }
        return nv12;
    }

    [Theory]
    [InlineData(255, 255, 255, 235, 128, 128)]   // 白
    [InlineData(0, 0, 0, 16, 128, 128)]          // 黑
    [InlineData(0, 0, 255, 82, 90, 240)]         // 纯红（BGR 顺序）
    [InlineData(255, 0, 0, 41, 240, 110)]        // 纯蓝
    public void Nv12_colours_are_bt601_limited_range(byte b, byte g, byte r, int y, int u, int v)
    {
        // 720 行切成多个并行行带，每个行带的亮度和色度都要写对。
        int w = 64, h = 720;
        byte[] nv = ToNv12(w, h, b, g, r);
        Assert.All(new ArraySegment<byte>(nv, 0, w * h), px => Assert.Equal(y, px));
        // The chroma part alternates U then V, so even offsets from w*h are checked against u and
        // odd ones against v.
        for (int i = w * h; i < nv.Length; i += 2) { Assert.Equal(u, nv[i]); Assert.Equal(v, nv[i + 1]); }
    }

    [Theory]
    [InlineData(6, 5)]
    [InlineData(5, 3)]
    public void Nv12_odd_sizes_fill_every_plane_byte(int w, int h)
    {
        // For 5×3 the array is 22 bytes: 15 luma, then one chroma row whose first 4 bytes must be
        // 128 and bytes 20–21 must stay 0; for 6×5 it is 45 bytes, chroma at 30–41 and zeros at
        // 42–44.
        byte[] nv = ToNv12(w, h, 255, 255, 255);
        Assert.All(new ArraySegment<byte>(nv, 0, w * h), px => Assert.Equal(235, px));
        // 色度平面 h/2 行（奇数高度最后一行亮度没有色度行），每个字节都是 128
        for (int i = w * h; i < w * h + (h / 2) * (w & ~1); i++) Assert.Equal(128, nv[i]);
        // 色度平面之后的字节不许写：奇数宽度最后一对的 V 会落到行外
        for (int i = w * h + (h / 2) * w; i < nv.Length; i++) Assert.Equal(0, nv[i]);
    }

    [Fact]
    public void LooksBlank_tells_black_dim_and_picture_apart()
    {
        int w = 320, h = 180, stride = w * 4;
        var buf = new byte[stride * h];
        GCHandle hnd = GCHandle.Alloc(buf, GCHandleType.Pinned);
        try
        {
            IntPtr p = hnd.AddrOfPinnedObject();
            Assert.True(CaptureProbe.LooksBlank(p, w, h, stride));
            for (int i = 0; i < buf.Length; i++) buf[i] = 4;              // B+G+R = 12：仍算黑
            Assert.True(CaptureProbe.LooksBlank(p, w, h, stride));
            int at = 4 * stride + 4 * 4;                                  // 第一个采样点
            buf[at + 2] = 200;
            Assert.False(CaptureProbe.LooksBlank(p, w, h, stride));
            // A null pointer and a zero width are both reported as blank.
            Assert.True(CaptureProbe.LooksBlank(IntPtr.Zero, w, h, stride));
            Assert.True(CaptureProbe.LooksBlank(p, 0, h, stride));
        }
        finally { hnd.Free(); }
    }

    [Theory]
    [InlineData(2560, 1440, "medium", 1920, 1080)]
    [InlineData(1920, 1080, "low", 1280, 720)]
    [InlineData(7680, 4320, "high", 3840, 2160)]
    [InlineData(800, 600, "high", 800, 600)]        // 不放大
    [InlineData(1001, 601, "medium", 1000, 600)]    // 偶数
    [InlineData(1000, 3000, "medium", 360, 1080)]   // 竖长窗口按高度缩
    [InlineData(0, 500, "high", 1280, 720)]         // 退化源
    [InlineData(9, 7, "medium", 16, 16)]            // 最小 16
    public void ComputeOutputSize_follows_presets(int sw, int sh, string q, int ew, int eh)
    {
        int w, h;
        // For example 1000×3000 with medium is bounded by the 1080 height, so the width becomes
        // 1000·1080/3000 = 360; 1001×601 rounds down to the even 1000×600.
        RecordingEngine.ComputeOutputSize(new Rectangle(0, 0, sw, sh), q, out w, out h);
        Assert.Equal(ew, w);
        Assert.Equal(eh, h);
    }

    static List<short> RunMixer(float a, float b, bool pushB)
    {
        var got = new List<short>();
        var mixer = new AudioMixer();
        // The mixer gets a constant clock, and the Pcm bytes are read back two at a time as 16-bit
        // samples.
        mixer.SetClock(() => 50000000L);
        mixer.Pcm += (pcm, bytes) => { lock (got) for (int i = 0; i < bytes; i += 2) got.Add(BitConverter.ToInt16(pcm, i)); };
        mixer.Start();
        // 960 stereo frames are 1920 interleaved floats.
        var fa = new float[960 * 2]; var fb = new float[960 * 2];
        for (int i = 0; i < fa.Length; i++) { fa[i] = a; fb[i] = b; }
        mixer.PushA(fa, 960);
        if (pushB) mixer.PushB(fb, 960);
        mixer.Open();     // 两路都到了再开写，混音才包含两路
        Thread.Sleep(150);
        mixer.Stop();
        return got;
    }

    [Fact]
    public void Mixer_sums_sources_and_clips_at_full_scale()
    {
        List<short> sum = RunMixer(0.25f, 0.5f, true);
        Assert.True(sum.Count >= 960 * 2);
        // 0.25 + 0.5 = 0.75, and (short)(0.75 * 32767) is 24575; index 1919 is the last sample of
        // the pushed block.
        Assert.Equal((short)(0.75f * 32767), sum[0]);
        Assert.Equal((short)(0.75f * 32767), sum[1919]);

        List<short> clip = RunMixer(0.8f, 0.9f, true);
        // 0.8 + 0.9 = 1.7 clips to 32767, and the negative sum clips to -32767, not -32768.
        Assert.Equal(32767, clip[0]);
        List<short> low = RunMixer(-0.8f, -0.9f, true);
        Assert.Equal(-32767, low[0]);
    }

    [Fact]
    public void Mixer_fills_silence_when_sources_run_dry()
    {
        // 只有 A 的 20 ms 数据：先写出它，之后没数据就补静音块让音轨继续走。
        List<short> got = RunMixer(0.5f, 0f, false);
        // A alone gives (short)(0.5 * 32767) = 16383 first, and the last sample delivered must be
        // zero.
        Assert.Equal((short)(0.5f * 32767), got[0]);
        Assert.True(got.Count > 960 * 2, "之后应补静音");
        Assert.Equal(0, got[got.Count - 1]);
    }
}
