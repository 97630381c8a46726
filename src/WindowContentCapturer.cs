/*
 * Records one window with GDI. Each Grab fits a window-sized top-down DIB to the window's current
 * bounds, has PrintWindow paint the window into it, and StretchBlt scales that into an
 * output-sized DIB whose pixels Bits exposes. The output DIB is created once in the constructor;
 * the window DIB is rebuilt only when the window size changes. Any of these sets _failed
 * permanently: a failed PrintWindow, bounds under 16, an exception, or more than six consecutive
 * near-black frames. After that, Grab, Bits, Stride and the bitmap helpers use a ScreenCapturer of
 * the same output size.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace ScreenRec
{

// ============================================================================
// 内部类：窗口内容捕获器（录制指定窗口而非整个屏幕）
//
// 工作方式：对目标窗口调用 PrintWindow 把它自身的真实像素绘制到一块离屏位图
// 中，再用 StretchBlt 拉伸到输出视频尺寸。
//   - 这能拿到窗口真实内容（不受窗口被遮挡影响）。
//   - 窗口尺寸相对上次捕获发生变化 → 自动重建离屏缓冲区。
//   - PrintWindow 失败（UWP 等特殊窗口）→ 自动回退到 ScreenCapturer 的 GDI 截屏。
// GPU 加速窗口在 PrintWindow 下可能变黑：检查当前输出，连续多帧整图都很黑时才自动回退屏幕截图。
// ============================================================================
internal sealed class WindowContentCapturer : IFrameProvider, IDisposable
{
    private readonly int _outW, _outH;       // 输出（视频）尺寸，均为偶数
    private readonly IntPtr _hwnd;           // 目标窗口句柄
    private readonly ScreenCapturer _fallback;
    /// <summary>
    /// The three-argument constructor passes true.
    /// </summary>
    private readonly bool _fullContent;          // true: PrintWindow 使用 PW_RENDERFULLCONTENT

    // 窗口离屏缓冲（与窗口同大小，top-down DIB）
    private IntPtr _memDc = IntPtr.Zero;
    private IntPtr _memDib = IntPtr.Zero;
    private IntPtr _memBits = IntPtr.Zero;
    /// <summary>
    /// Holds the object that was selected into _memDc before the DIB, so it can be selected back
    /// before the DIB is deleted.
    /// </summary>
    private IntPtr _memOld = IntPtr.Zero;
    private int _winW, _winH;                // 当前缓冲对应的窗口尺寸

    // 输出缓冲（目标尺寸）
    private IntPtr _outDc = IntPtr.Zero;
    private IntPtr _outDib = IntPtr.Zero;
    private IntPtr _outBits = IntPtr.Zero;
    private IntPtr _outOld = IntPtr.Zero;

    /// <summary>
    /// Never reset once set, so the fallback stays in use for the object's lifetime.
    /// </summary>
    private bool _failed;                    // PrintWindow 不可用 → 走回退
    /// <summary>
    /// Zeroed by any frame that is not near-black, so only an unbroken run of dark frames counts.
    /// </summary>
    private int _blackFrames;                // PrintWindow 输出连续近乎全黑的帧数
    private bool _disposed;

    public IntPtr Bits { get { return _failed ? _fallback.Bits : _outBits; } }
    public int Stride { get { return _failed ? _fallback.Stride : _outW * 4; } }
    public int Width { get { return _outW; } }
    public int Height { get { return _outH; } }
    /// <summary>
    /// Reports "GDI" once the fallback is active; otherwise the name shows whether full-content
    /// PrintWindow is in use.
    /// </summary>
    public string Mode { get { return _failed ? "GDI" : (_fullContent ? "PrintWindow" : "PrintWindow-Raw"); } }

    public WindowContentCapturer(int outWidth, int outHeight, IntPtr hwnd) : this(outWidth, outHeight, hwnd, true)
    {
    }

    public WindowContentCapturer(int outWidth, int outHeight, IntPtr hwnd, bool fullContent)
    {
        // Only clears the low bit, with no minimum: 1367 becomes 1366.
        _outW = outWidth & ~1;
        _outH = outHeight & ~1;
        _hwnd = hwnd;
        _fullContent = fullContent;
        _fallback = new ScreenCapturer(_outW, _outH);
        // 输出缓冲 DIB（top-down），选入与屏幕兼容的内存 DC
        IntPtr screenDc = Native.GetDC(IntPtr.Zero);
        if (screenDc == IntPtr.Zero) throw new InvalidOperationException("无法获取屏幕设备上下文");
        _outDc = Native.CreateCompatibleDC(screenDc);
        Native.ReleaseDC(IntPtr.Zero, screenDc);
        _outDib = CreateDib(out _outBits);
        // The previously selected object is kept in _outOld so Dispose can restore it before
        // deleting _outDib.
        _outOld = Native.SelectObject(_outDc, _outDib);
    }

    /// <summary>创建一块输出尺寸的 Top-Down DIB 位图，返回位图句柄和缓冲区指针。</summary>
    private IntPtr CreateDib(out IntPtr bits)
    {
        var bi = new Native.BITMAPINFOHEADER
        {
            biSize = Marshal.SizeOf(typeof(Native.BITMAPINFOHEADER)),
            biWidth = _outW,
            biHeight = -_outH,       // top-down
            biPlanes = 1,
            biBitCount = 32,
            biCompression = 0        // BI_RGB
        };
        return Native.CreateDIBSection(_outDc, ref bi, 0, out bits, IntPtr.Zero, 0);
    }

    /// <summary>确保窗口离屏缓冲与当前窗口尺寸匹配；尺寸变化则重建。</summary>
    private void EnsureWindowDib(int w, int h)
    {
        // Returns early when a DIB of this exact size already exists, so normal frames allocate
        // nothing.
        if (_memDib != IntPtr.Zero && _winW == w && _winH == h) return;
        // 释放旧的
        if (_memDib != IntPtr.Zero)
        {
            // The old object is selected back first because a bitmap still selected into a DC
            // cannot be deleted.
            try { if (_memDc != IntPtr.Zero && _memOld != IntPtr.Zero) Native.SelectObject(_memDc, _memOld); } catch { }
            try { Native.DeleteObject(_memDib); } catch { }
            try { if (_memDc != IntPtr.Zero) Native.DeleteDC(_memDc); } catch { }
            _memDib = IntPtr.Zero; _memDc = IntPtr.Zero; _memOld = IntPtr.Zero;
        }
        _winW = w; _winH = h;
        // Made compatible with _outDc so StretchBlt can copy between the two DCs.
        _memDc = Native.CreateCompatibleDC(_outDc);
        var bi = new Native.BITMAPINFOHEADER
        {
            biSize = Marshal.SizeOf(typeof(Native.BITMAPINFOHEADER)),
            biWidth = w,
            biHeight = -h,           // top-down：与 PrintWindow 写入方向一致
            biPlanes = 1,
            biBitCount = 32,
            biCompression = 0        // BI_RGB
        };
        _memDib = Native.CreateDIBSection(_memDc, ref bi, 0, out _memBits,
                                          IntPtr.Zero, 0);
        _memOld = Native.SelectObject(_memDc, _memDib);
    }

    public bool Grab(Rectangle src, bool drawCursor)
    {
        if (_disposed) return false;
        // An empty source rectangle returns false before either capture path runs.
        if (src.Width <= 0 || src.Height <= 0) return false;

        if (!_failed)
        {
            try
            {
                Rectangle wr = Native.GetWindowBounds(_hwnd);
                int w = wr.Width, h = wr.Height;
                // Bounds below 16 on either side switch permanently to the fallback.
                if (w >= 16 && h >= 16)
                {
                    EnsureWindowDib(w, h);
                    // PrintWindow 把窗口真实内容绘制到离屏 DIB（2 = PW_RENDERFULLCONTENT）
                    bool ok = Native.PrintWindow(_hwnd, _memDc, (uint)(_fullContent ? 2 : 0));
                    if (ok)
                    {
                        // 把窗口内容拉伸到输出缓冲（SRCCOPY）
                        Native.StretchBlt(_outDc, 0, 0, _outW, _outH,
                                          _memDc, 0, 0, w, h, 0x00CC0020);
                        // ---- GPU 加速窗口回退检测 ----
                        // PrintWindow 可能拿不到 GPU 加速窗口的界面（画面变黑）。
                        // 若连续多帧输出几乎全黑，即认定本窗口不受 PrintWindow 支持，
                        // 自动回退到 ScreenCapturer（屏幕截图）。
                        if (IsMostlyBlack())
                        {
                            _blackFrames++;
                            // Example: the seventh near-black frame in a row raises the count to
                            // 7, which is over 6. That call already falls through to the fallback,
                            // while the first six dark frames were still returned.
                            if (_blackFrames > 6) _failed = true;   // 已超阈值 → 永久回退
                        }
                        else _blackFrames = 0;
                        // Reaching this line after the threshold trips falls through to the
                        // fallback for the current call.
                        if (!_failed) return true;     // 未达到回退阈值时本帧仍用 PrintWindow 的结果
                    }
                    else
                    {
                        _failed = true;            // PrintWindow 不支持（如 UWP）→ 永久走回退
                    }
                }
                else _failed = true;
            }
            catch { _failed = true; }
        }

        // 回退：整屏 GDI 截屏
        return _fallback.Grab(src, drawCursor);
    }

    /// <summary>抽样检查当前输出是不是几乎全黑（GPU 加速窗口的判定依据）。</summary>
    private unsafe bool IsMostlyBlack()
    {
        try
        {
            byte* p = (byte*)_outBits.ToPointer();
            int stride = _outW * 4;
            long sum = 0;
            // Sampling uses a step of at least 8 pixels. For 1080 rows the step is 135, giving y =
            // 8, 143, … 953; with 1920 columns and a step of 240 that makes 64 samples.
            for (int y = 8; y < _outH; y += Math.Max(8, _outH / 8))
            {
                for (int x = 8; x < _outW; x += Math.Max(8, _outW / 8))
                {
                    int o = y * stride + x * 4;
                    // Adds the blue, green and red bytes and skips the fourth.
                    sum += p[o] + p[o + 1] + p[o + 2];
                    // The limit applies to the running total, so one sample with B,G,R = 30,20,15
                    // (sum 65) is enough to rule out a black frame.
                    if (sum > 60) return false;     // 已有明显亮度 → 不是黑屏
                }
            }
            return true;                            // 全程极暗 → 视为黑屏
        }
        catch { return false; }
    }

    /// <summary>
    /// 返回与当前输出缓冲共享内存的位图（零拷贝）。
    /// </summary>
    public Bitmap CreateFrameBitmap()
    {
        // Reading through Bits and Stride makes the bitmap show the fallback's buffer once _failed
        // is set.
        IntPtr bits = Bits;
        if (bits == IntPtr.Zero) return null;
        return new Bitmap(_outW, _outH, Stride, PixelFormat.Format32bppRgb, bits);
    }

    /// <summary>创建预览位图，按目标宽度等比缩放。</summary>
    public Bitmap CreatePreview(int targetWidth)
    {
        IntPtr bits = Bits;
        if (bits == IntPtr.Zero) return null;
        int tw = Math.Max(1, targetWidth);
        // Example: an output of 1280×720 with a target width of 320 gives a height of round(720 ×
        // 320 / 1280) = 180.
        int th = Math.Max(1, (int)Math.Round(_outH * (double)tw / _outW));
        using (var srcBmp = new Bitmap(_outW, _outH, Stride, PixelFormat.Format32bppRgb, bits))
        {
            var preview = new Bitmap(tw, th, PixelFormat.Format32bppRgb);
            using (Graphics g = Graphics.FromImage(preview))
            {
                g.InterpolationMode = InterpolationMode.Bilinear;
                g.PixelOffsetMode = PixelOffsetMode.Half;
                g.DrawImage(srcBmp, new Rectangle(0, 0, tw, th));
            }
            return preview;
        }
    }

    /// <summary>释放所有位图设备上下文资源及回退截屏器。</summary>
    public void Dispose()
    {
        // Repeated calls return immediately.
        if (_disposed) return;
        _disposed = true;
        // 释放输出缓存
        try { if (_outDc != IntPtr.Zero && _outOld != IntPtr.Zero) Native.SelectObject(_outDc, _outOld); } catch { }
        try { if (_outDib != IntPtr.Zero) Native.DeleteObject(_outDib); } catch { }
        try { if (_outDc != IntPtr.Zero) Native.DeleteDC(_outDc); } catch { }
        // 释放窗口离屏缓冲
        try { if (_memDc != IntPtr.Zero && _memOld != IntPtr.Zero) Native.SelectObject(_memDc, _memOld); } catch { }
        try { if (_memDib != IntPtr.Zero) Native.DeleteObject(_memDib); } catch { }
        try { if (_memDc != IntPtr.Zero) Native.DeleteDC(_memDc); } catch { }
        try { _fallback.Dispose(); } catch { }
        // With the pointers zeroed, CreateFrameBitmap and CreatePreview return null unless the
        // fallback is active.
        _outBits = _memBits = IntPtr.Zero;
        _outDc = _memDc = IntPtr.Zero;
    }
}

}
