/*
 * The user32 and gdi32 calls the capturers, the overlay, Diag and the engine share, with the
 * structs they pass. GetWindows walks the top-level windows with EnumWindows, which reports them
 * in Z-order, topmost first, and keeps the visible ones that have a title; GetWindowBounds is the
 * window's rectangle in screen coordinates from GetWindowRect.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text;

namespace ScreenRec
{
    /// <summary>
    /// Win32 P/Invoke（user32 / gdi32）。
    /// </summary>
    internal static class Native
    {
        /// <summary>
        /// The sequential layout matches the Win32 40-byte header: nine 4-byte fields plus two
        /// 2-byte fields.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct BITMAPINFOHEADER
        {
            public int biSize;
            public int biWidth;
            /// <summary>
            /// In a GDI DIB, a negative height means top-down row order.
            /// </summary>
            public int biHeight;
            public short biPlanes;
            public short biBitCount;
            public int biCompression;
            public int biSizeImage;
            public int biXPelsPerMeter;
            public int biYPelsPerMeter;
            public int biClrUsed;
            public int biClrImportant;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct POINT { public int X; public int Y; }

        /// <summary>
        /// Right and Bottom are edges, not sizes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct RECT { public int Left, Top, Right, Bottom; }

        /// <summary>
        /// cbSize must hold the struct's size before GetCursorInfo is called, or the call fails.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct CURSORINFO
        {
            public int cbSize;
            public int flags;
            public IntPtr hCursor;
            public POINT ptScreenPos;
        }

        /// <summary>
        /// GetIconInfo creates the two bitmaps, and the caller must free them with DeleteObject.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct ICONINFO
        {
            /// <summary>
            /// bool marshals as the 4-byte Win32 BOOL, which keeps the following offsets right.
            /// </summary>
            public bool fIcon;
            public int xHotspot;
            public int yHotspot;
            public IntPtr hbmMask;
            public IntPtr hbmColor;
        }

        // ---- gdi32 ----
        [DllImport("gdi32.dll")] public static extern IntPtr CreateCompatibleDC(IntPtr hdc);
        [DllImport("gdi32.dll")] public static extern bool DeleteDC(IntPtr hdc);
        /// <summary>
        /// bits receives a pointer to pixel memory owned by the bitmap; that memory goes away when
        /// the bitmap is deleted.
        /// </summary>
        [DllImport("gdi32.dll")]
        public static extern IntPtr CreateDIBSection(IntPtr hdc, ref BITMAPINFOHEADER bmi, uint usage,
            out IntPtr bits, IntPtr hSection, uint offset);
        /// <summary>
        /// Returns the previously selected object, which should be selected back before the DC or
        /// the new object is deleted.
        /// </summary>
        [DllImport("gdi32.dll")] public static extern IntPtr SelectObject(IntPtr hdc, IntPtr obj);
        [DllImport("gdi32.dll")] public static extern bool DeleteObject(IntPtr obj);
        [DllImport("gdi32.dll")]
        public static extern bool StretchBlt(IntPtr hdcDest, int xDest, int yDest, int wDest, int hDest,
            IntPtr hdcSrc, int xSrc, int ySrc, int wSrc, int hSrc, uint rop);
        [DllImport("gdi32.dll")] public static extern int SetStretchBltMode(IntPtr hdc, int mode);
        [DllImport("gdi32.dll")] public static extern bool SetBrushOrgEx(IntPtr hdc, int x, int y, IntPtr oldPoint);

        // ---- user32 ----
        [DllImport("user32.dll")] public static extern IntPtr GetDC(IntPtr hwnd);
        /// <summary>
        /// Covers the whole window including its frame, whereas GetDC covers the client area. Each
        /// DC must be returned with ReleaseDC using the same hwnd.
        /// </summary>
        [DllImport("user32.dll")] public static extern IntPtr GetWindowDC(IntPtr hwnd);
        [DllImport("user32.dll")] public static extern int ReleaseDC(IntPtr hwnd, IntPtr hdc);
        [DllImport("user32.dll")] public static extern bool PrintWindow(IntPtr hwnd, IntPtr hdc, uint flags);
        [DllImport("user32.dll")] public static extern bool GetCursorInfo(ref CURSORINFO ci);
        [DllImport("user32.dll")] public static extern bool GetIconInfo(IntPtr hIcon, out ICONINFO info);
        [DllImport("user32.dll")]
        public static extern bool DrawIconEx(IntPtr hdc, int x, int y, IntPtr hIcon, int cx, int cy,
            int step, IntPtr brush, int flags);
        /// <summary>
        /// The high bit is set while the key is down, so a negative result means pressed.
        /// </summary>
        [DllImport("user32.dll")] public static extern short GetAsyncKeyState(int vKey);
        [DllImport("user32.dll")] public static extern bool IsWindow(IntPtr hwnd);
        [DllImport("user32.dll")] public static extern bool IsIconic(IntPtr hwnd);
        /// <summary>
        /// These stay private; within this class, only GetWindows and GetWindowBounds call them.
        /// </summary>
        [DllImport("user32.dll")] static extern bool IsWindowVisible(IntPtr hwnd);
        [DllImport("user32.dll")] static extern bool GetWindowRect(IntPtr hwnd, out RECT rect);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetWindowTextLength(IntPtr hwnd);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetWindowText(IntPtr hwnd, StringBuilder text, int max);
        delegate bool EnumWindowsProc(IntPtr hwnd, IntPtr lParam);
        [DllImport("user32.dll")] static extern bool EnumWindows(EnumWindowsProc proc, IntPtr lParam);

        /// <summary>可见且有标题的顶层窗口，按 Z 序（最上层在前）。</summary>
        public static List<WindowInfo> GetWindows()
        {
            var list = new List<WindowInfo>();
            // The callback always returns true, so every top-level window is visited. EnumWindows
            // is synchronous, so the anonymous delegate only needs to live for this call.
            EnumWindows(delegate(IntPtr h, IntPtr l)
            {
                if (!IsWindowVisible(h)) return true;
                int len = GetWindowTextLength(h);
                // A length of 0 means no title, or a failed query; either way the window is
                // skipped.
                if (len <= 0) return true;
                // The extra character leaves room for the terminating null, which GetWindowText
                // counts within its max.
                var sb = new StringBuilder(len + 1);
                GetWindowText(h, sb, sb.Capacity);
                // The title can still come back empty if it changed between the two calls.
                if (sb.Length == 0) return true;
                // Bounds are taken at enumeration time and go stale if the window moves.
                list.Add(new WindowInfo { Handle = h, Title = sb.ToString(), Bounds = GetWindowBounds(h) });
                return true;
            }, IntPtr.Zero);
            return list;
        }

        /// <summary>窗口在屏幕坐标里的矩形；取不到时为空矩形。</summary>
        public static Rectangle GetWindowBounds(IntPtr hwnd)
        {
            RECT r;
            // If the query fails, for example because the handle is gone, Rectangle.Empty comes
            // back and callers can test IsEmpty.
            if (!GetWindowRect(hwnd, out r)) return Rectangle.Empty;
            // FromLTRB turns edges into a size; for example, (100, 50, 900, 650) becomes an
            // 800×600 rectangle at (100, 50).
            return Rectangle.FromLTRB(r.Left, r.Top, r.Right, r.Bottom);
        }
    }
}
