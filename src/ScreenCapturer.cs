/*
 * Grabs screen regions with GDI into one 32-bit top-down DIB section, which stays selected into a
 * memory DC for the object's lifetime. Every Grab therefore overwrites the same pixel buffer that
 * Bits exposes to the encoder. Grab stretches any source rectangle to the fixed width and height
 * given at construction and can stamp the cursor on top, while CreatePreview and CreateFrameBitmap
 * read that buffer. Grab, CreatePreview, CreateFrameBitmap and Dispose share one lock, so a
 * preview never reads a half-written frame and Dispose cannot free handles in the middle of a
 * grab.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace ScreenRec
{
    /// <summary>
    /// GDI 截图（DIB 区段）。
    /// </summary>
    sealed class ScreenCapturer : IFrameProvider, IDisposable
    {
        /// <summary>
        /// _oldBmp is the bitmap that was in the memory DC before the DIB was selected; Dispose
        /// needs it to put that bitmap back before deleting the DIB.
        /// </summary>
        IntPtr _screenDc, _memDc, _dib, _oldBmp;

        /// <summary>
        /// _width and _height are the output size, not the source size; _stride is width*4 because
        /// 32-bit rows need no padding.
        /// </summary>
        int _width, _height, _stride;
        readonly object _sync = new object();

        /// <summary>DIB 位图的像素首地址，BGRA 自顶向下（负高度），可直接作为编码器的输入缓冲区。</summary>
        public IntPtr Bits { get { return _bits; } }
        /// <summary>
        /// Set once from CreateDIBSection and reset to zero by Dispose.
        /// </summary>
        IntPtr _bits;
        public int Stride { get { return _stride; } }

        public int Width { get { return _width; } }
        public int Height { get { return _height; } }

        /// <summary>该类直接用 GDI 截图</summary>
        public string Mode { get { return "GDI"; } }

        public ScreenCapturer(int width, int height)
        {
            _width = width;
            _height = height;
            _stride = width * 4;

            _screenDc = Native.GetDC(IntPtr.Zero);
            if (_screenDc == IntPtr.Zero) throw new InvalidOperationException("无法获取屏幕设备上下文");
            _memDc = Native.CreateCompatibleDC(_screenDc);

            var bmi = new Native.BITMAPINFOHEADER
            {
                biSize = Marshal.SizeOf(typeof(Native.BITMAPINFOHEADER)),
                biWidth = width,
                biHeight = -height,     // 负值表示自顶向下
                biPlanes = 1,
                biBitCount = 32,
                biCompression = 0       // BI_RGB
            };
            IntPtr bits;
            // The pixel pointer comes back through bits, and that memory belongs to the DIB, so it
            // is freed when _dib is deleted.
            _dib = Native.CreateDIBSection(_memDc, ref bmi, 0 /* DIB_RGB_COLORS */, out bits, IntPtr.Zero, 0);
            if (_dib == IntPtr.Zero) { Dispose(); throw new InvalidOperationException("无法创建截图缓冲区"); }
            _bits = bits;
            // With the DIB selected into _memDc, every blit into _memDc writes straight into
            // _bits.
            _oldBmp = Native.SelectObject(_memDc, _dib);

            // 设为 HALFTONE 模式后要调 SetBrushOrgEx 重置笔刷原点
            Native.SetStretchBltMode(_memDc, 4 /* HALFTONE */);
            Native.SetBrushOrgEx(_memDc, 0, 0, IntPtr.Zero);
        }

        /// 截一帧到内部 DIB 缓冲区。drawCursor=true 时把鼠标光标叠上去。
        public bool Grab(Rectangle src, bool drawCursor)
        {
            // Empty or negative source rectangles are rejected before GDI is touched; true does
            // not mean StretchBlt itself succeeded.
            if (src.Width <= 0 || src.Height <= 0) return false;
            lock (_sync)
            {
                // The whole source rectangle is stretched into the full output size, so a
                // 3840x2160 source in a 1920x1080 capturer scales by 0.5 on both axes with
                // halftone averaging; CAPTUREBLT also copies layered windows.
                Native.StretchBlt(_memDc, 0, 0, _width, _height,
                    _screenDc, src.X, src.Y, src.Width, src.Height, 0x40CC0020 /* SRCCOPY | CAPTUREBLT */);
                // The cursor is drawn after the copy so that it sits on top of the screen pixels.
                if (drawCursor) DrawCursor(src);
            }
            return true;
        }

        void DrawCursor(Rectangle src)
        {
            var ci = new Native.CURSORINFO { cbSize = Marshal.SizeOf(typeof(Native.CURSORINFO)) };
            if (!Native.GetCursorInfo(ref ci)) return;
            if ((ci.flags & 1 /* CURSOR_SHOWING */) == 0 || ci.hCursor == IntPtr.Zero) return;

            // 光标不在录制区域内就不画
            if (ci.ptScreenPos.X < src.Left || ci.ptScreenPos.X >= src.Right ||
                ci.ptScreenPos.Y < src.Top || ci.ptScreenPos.Y >= src.Bottom) return;

            // These are the same scale factors that StretchBlt used, so the cursor lands where its
            // screen position maps to.
            float sx = (float)_width / src.Width, sy = (float)_height / src.Height;

            // 把"光标形状的热点"换算进去（比如箭头和文本框的热点不一样），
            // 缺省 (0,0)=左上角。
            int hotX = 0, hotY = 0;
            Native.ICONINFO iconInfo;
            if (Native.GetIconInfo(ci.hCursor, out iconInfo))
            {
                hotX = iconInfo.xHotspot;
                hotY = iconInfo.yHotspot;
                // GetIconInfo creates mask and colour bitmaps that the caller must delete; only
                // the hotspot is needed here.
                if (iconInfo.hbmColor != IntPtr.Zero) Native.DeleteObject(iconInfo.hbmColor);
                if (iconInfo.hbmMask != IntPtr.Zero) Native.DeleteObject(iconInfo.hbmMask);
            }

            // The offset into the source is scaled into output pixels, the hotspot is not, because
            // the cursor is drawn at its own size; for example a cursor at x=1000 with source left
            // 200, hotspot 10 and scale 0.5 gives 800*0.5-10 = 390.
            int dx = (int)Math.Round((ci.ptScreenPos.X - src.Left) * sx) - hotX;
            int dy = (int)Math.Round((ci.ptScreenPos.Y - src.Top) * sy) - hotY;
            // Width and height of 0 draw the cursor at its own size, unscaled, so it looks
            // relatively larger in a downscaled capture.
            Native.DrawIconEx(_memDc, dx, dy, ci.hCursor, 0, 0, 0, IntPtr.Zero, 3 /* DI_NORMAL */);
        }

        /// 把当前 DIB 缩放到目标宽度——用于预览小图
        public Bitmap CreatePreview(int targetWidth)
        {
            lock (_sync)
            {
                int tw = Math.Max(1, targetWidth);
                // The height keeps the capture's aspect ratio: a 1920x1080 buffer with targetWidth
                // 320 gives 180. Both sizes are at least 1.
                int th = Math.Max(1, (int)Math.Round(_height * (double)tw / _width));
                // src wraps the DIB memory directly and is disposed inside the lock; dst is a
                // separate bitmap that the caller owns and must dispose.
                using (var src = new Bitmap(_width, _height, _stride, PixelFormat.Format32bppRgb, _bits))
                {
                    var dst = new Bitmap(tw, th, PixelFormat.Format32bppRgb);
                    using (var g = Graphics.FromImage(dst))
                    {
                        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.Bilinear;
                        g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
                        g.DrawImage(src, new Rectangle(0, 0, tw, th));
                    }
                    return dst;
                }
            }
        }

        /// 返回与 DIB 缓冲区共享内存的 Bitmap；缓冲区已释放时返回 null。
        public Bitmap CreateFrameBitmap()
        {
            lock (_sync)
            {
                if (_bits == IntPtr.Zero) return null;
                // The returned Bitmap reads the live buffer, so later Grab calls change its
                // pixels, and it must not be used after Dispose frees the DIB.
                return new Bitmap(_width, _height, _stride, PixelFormat.Format32bppRgb, _bits);
            }
        }

        public void Dispose()
        {
            lock (_sync)
            {
                try
                {
                    // The original bitmap is selected back first because GDI does not delete a
                    // bitmap that is still selected into a DC.
                    if (_oldBmp != IntPtr.Zero && _memDc != IntPtr.Zero)
                        Native.SelectObject(_memDc, _oldBmp);
                    if (_dib != IntPtr.Zero) Native.DeleteObject(_dib);
                    if (_memDc != IntPtr.Zero) Native.DeleteDC(_memDc);
                    if (_screenDc != IntPtr.Zero) Native.ReleaseDC(IntPtr.Zero, _screenDc);
                }
                catch { }
                // Errors during release are swallowed and the handles are zeroed regardless, so a
                // second Dispose does nothing.
                _dib = IntPtr.Zero; _memDc = IntPtr.Zero; _screenDc = IntPtr.Zero; _bits = IntPtr.Zero;
            }
        }
    }
}
