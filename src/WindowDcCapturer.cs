/*
 * Records one window by copying its own window DC (GetWindowDC) into an output-size, top-down
 * 32-bit DIB, the way WindowContentCapturer does without asking the window to paint itself with
 * PrintWindow. It gives a picture for windows that draw through GDI; a window the GPU composes
 * directly comes out black, which the engine's probe and Diag detect. The window DC is taken and
 * released on every Grab, so a window that moves or resizes is followed frame by frame.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace ScreenRec
{
    /// <summary>
    /// 窗口 DC 抓取：GetWindowDC + StretchBlt 到输出尺寸的 DIB。
    /// </summary>
    internal sealed class WindowDcCapturer : IFrameProvider, IDisposable
    {
        /// <summary>
        /// The output size is fixed when the capturer is built, and every Grab stretches the whole
        /// window to exactly _outW×_outH, whatever size the window has at that moment.
        /// </summary>
        private readonly int _outW, _outH;
        private readonly IntPtr _hwnd;
        /// <summary>
        /// _outDc holds the DIB selected into it, and _outOld keeps the bitmap it held before;
        /// Dispose puts that one back before deleting the DIB. _outBits points at the DIB's pixels,
        /// and Bits hands it out directly.
        /// </summary>
        private IntPtr _outDc, _outDib, _outBits, _outOld;
        /// <summary>
        /// Grab, both bitmap factories and Dispose lock _sync, so the pixels are not read while
        /// StretchBlt writes them or after the DIB is freed.
        /// </summary>
        private readonly object _sync = new object();
        private bool _disposed;

        public IntPtr Bits { get { return _outBits; } }
        /// <summary>
        /// Rows have no padding because 32-bit pixels keep every row 4-byte aligned, so a 640-wide
        /// frame has a stride of 2560 bytes.
        /// </summary>
        public int Stride { get { return _outW * 4; } }
        public int Width { get { return _outW; } }
        public int Height { get { return _outH; } }
        public string Mode { get { return "WindowDC"; } }

        public WindowDcCapturer(int outWidth, int outHeight, IntPtr hwnd)
        {
            // Each size is rounded down to even and kept at 16 or more: 1281×719 becomes 1280×718,
            // and 10×10 becomes 16×16.
            _outW = Math.Max(16, outWidth & ~1);
            _outH = Math.Max(16, outHeight & ~1);
            _hwnd = hwnd;
            // The screen DC is borrowed only to make a compatible memory DC and is released
            // straight after.
            IntPtr screenDc = Native.GetDC(IntPtr.Zero);
            if (screenDc == IntPtr.Zero) throw new InvalidOperationException("无法获取屏幕设备上下文");
            _outDc = Native.CreateCompatibleDC(screenDc);
            Native.ReleaseDC(IntPtr.Zero, screenDc);
            // A negative height makes the DIB top-down, so row 0 is the top of the picture, the
            // same order the Bitmaps built over this memory read it in.
            var bi = new Native.BITMAPINFOHEADER
            {
                biSize = Marshal.SizeOf(typeof(Native.BITMAPINFOHEADER)),
                biWidth = _outW,
                biHeight = -_outH,       // top-down
                biPlanes = 1,
                biBitCount = 32,
                biCompression = 0        // BI_RGB
            };
            // With no section handle, CreateDIBSection allocates the pixel memory itself and
            // returns its address in _outBits.
            _outDib = Native.CreateDIBSection(_outDc, ref bi, 0, out _outBits, IntPtr.Zero, 0);
            // Calling Dispose here frees the memory DC already made before the exception leaves
            // the constructor.
            if (_outDib == IntPtr.Zero) { Dispose(); throw new InvalidOperationException("无法创建截图缓冲区"); }
            _outOld = Native.SelectObject(_outDc, _outDib);
            // HALFTONE averages source pixels when shrinking, and the brush origin has to be set
            // after choosing that mode, which the next line does.
            Native.SetStretchBltMode(_outDc, 4 /* HALFTONE */);
            Native.SetBrushOrgEx(_outDc, 0, 0, IntPtr.Zero);
        }

        /// <summary>源矩形只用来判断是否为空；画面总是整个窗口。</summary>
        public bool Grab(Rectangle src, bool drawCursor)
        {
            if (src.Width <= 0 || src.Height <= 0) return false;
            lock (_sync)
            {
                // If the capturer is disposed or the handle no longer names a window, Grab returns
                // false and the last frame stays in the buffer.
                if (_disposed || !Native.IsWindow(_hwnd)) return false;
                // Bounds are read on every call, so a resize changes the scale on the next frame:
                // an 800×600 window drawn into 1280×720 is stretched by 1.6 across and 1.2 down,
                // and its aspect is not kept.
                Rectangle wr = Native.GetWindowBounds(_hwnd);
                if (wr.Width <= 0 || wr.Height <= 0) return false;
                // The window DC covers the whole window, title bar and borders included, with its
                // origin at the window's top-left corner. That is why the copy starts at 0,0.
                IntPtr winDc = Native.GetWindowDC(_hwnd);
                if (winDc == IntPtr.Zero) return false;
                try
                {
                    // StretchBlt's result is what Grab returns, and the finally block releases the
                    // window DC even if the copy fails or throws.
                    return Native.StretchBlt(_outDc, 0, 0, _outW, _outH,
                        winDc, 0, 0, wr.Width, wr.Height, 0x00CC0020 /* SRCCOPY */);
                }
                finally { Native.ReleaseDC(_hwnd, winDc); }
            }
        }

        /// <summary>
        /// This Bitmap is laid over _outBits without a copy, so it shows later Grabs and must not
        /// outlive Dispose. It returns null after Dispose. Format32bppRgb ignores the fourth byte
        /// of each pixel.
        /// </summary>
        public Bitmap CreateFrameBitmap()
        {
            lock (_sync)
            {
                if (_outBits == IntPtr.Zero) return null;
                return new Bitmap(_outW, _outH, Stride, PixelFormat.Format32bppRgb, _outBits);
            }
        }

        public Bitmap CreatePreview(int targetWidth)
        {
            lock (_sync)
            {
                if (_outBits == IntPtr.Zero) return null;
                int tw = Math.Max(1, targetWidth);
                // The preview keeps the output's aspect: 1280×720 with a target width of 320 gives
                // 180 rows. Each side is at least 1 pixel.
                int th = Math.Max(1, (int)Math.Round(_outH * (double)tw / _outW));
                // Only the wrapper over the DIB is disposed. The returned preview owns its own
                // pixels, so it stays valid after later Grabs or Dispose.
                using (var src = new Bitmap(_outW, _outH, Stride, PixelFormat.Format32bppRgb, _outBits))
                {
                    var preview = new Bitmap(tw, th, PixelFormat.Format32bppRgb);
                    using (Graphics g = Graphics.FromImage(preview))
                    {
                        g.InterpolationMode = InterpolationMode.Bilinear;
                        g.PixelOffsetMode = PixelOffsetMode.Half;
                        g.DrawImage(src, new Rectangle(0, 0, tw, th));
                    }
                    return preview;
                }
            }
        }

        public void Dispose()
        {
            lock (_sync)
            {
                // A second Dispose returns at once, and setting _disposed under the lock makes any
                // Grab that comes afterwards return false.
                if (_disposed) return;
                _disposed = true;
                // The old bitmap goes back into the DC before the DIB is deleted, because a bitmap
                // still selected into a DC cannot be deleted. Each step has its own try, so one
                // failure does not skip the rest.
                try { if (_outDc != IntPtr.Zero && _outOld != IntPtr.Zero) Native.SelectObject(_outDc, _outOld); } catch { }
                try { if (_outDib != IntPtr.Zero) Native.DeleteObject(_outDib); } catch { }
                try { if (_outDc != IntPtr.Zero) Native.DeleteDC(_outDc); } catch { }
                // Zeroing the fields makes Bits return zero and both bitmap factories return null
                // from here on.
                _outBits = _outDib = _outDc = IntPtr.Zero;
            }
        }
    }
}
