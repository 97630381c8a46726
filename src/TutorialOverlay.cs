/*
 * The tutorial layer that the engine draws on every newly grabbed frame. Frames are always
 * grabbed without the cursor, so this layer is what shows the viewer where the pointer is: a
 * translucent halo around it and, after each mouse click, a ring that grows and fades over about
 * half a second of frames. Pointer position and button state come from GetCursorInfo and
 * GetAsyncKeyState; screen positions are mapped through the source rectangle to output pixels, so
 * the marks follow a window that moves or a region that is scaled.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;

namespace ScreenRec
{
    /// <summary>教程遮罩的两个开关。</summary>
    internal sealed class OverlaySettings
    {
        /// <summary>光标位置画一个半透明光圈。</summary>
        public bool CursorHalo;
        /// <summary>每次点击画一圈扩散的波纹。</summary>
        public bool ClickRings;
    }

    /// <summary>
    /// 教程遮罩：光标光圈 + 点击波纹。
    /// </summary>
    internal sealed class TutorialOverlay : IDisposable
    {
        private sealed class Ring { public Point Screen; public int Age; }

        private readonly OverlaySettings _s;
        private readonly List<Ring> _rings = new List<Ring>();
        private bool _leftDown, _rightDown;
        private readonly SolidBrush _halo = new SolidBrush(Color.FromArgb(96, 255, 214, 0));

        public TutorialOverlay(OverlaySettings settings)
        {
            _s = settings ?? new OverlaySettings();
        }

        /// <summary>在一帧上画遮罩；src 是这帧的屏幕区域，输出尺寸为 outW×outH。</summary>
        public void Render(Graphics g, Rectangle src, int outW, int outH, int fps)
        {
            if (!_s.CursorHalo && !_s.ClickRings) return;
            if (src.Width <= 0 || src.Height <= 0) return;
            var ci = new Native.CURSORINFO { cbSize = Marshal.SizeOf(typeof(Native.CURSORINFO)) };
            if (!Native.GetCursorInfo(ref ci)) return;
            var pos = new Point(ci.ptScreenPos.X, ci.ptScreenPos.Y);
            float sx = (float)outW / src.Width, sy = (float)outH / src.Height;
            // 光圈半径跟着输出高度走：720p 约 20 像素。
            float r = Math.Max(10f, outH / 36f);
            g.SmoothingMode = SmoothingMode.AntiAlias;

            if (_s.ClickRings)
            {
                // 按键从抬起变成按下算一次点击（左键、右键各自判断）。
                bool left = (Native.GetAsyncKeyState(0x01) & 0x8000) != 0;
                bool right = (Native.GetAsyncKeyState(0x02) & 0x8000) != 0;
                if ((left && !_leftDown) || (right && !_rightDown)) _rings.Add(new Ring { Screen = pos });
                _leftDown = left; _rightDown = right;

                // 波纹持续约半秒的帧数，半径从 r 长到 3r，同时淡出。
                int life = Math.Max(4, fps / 2);
                for (int i = _rings.Count - 1; i >= 0; i--)
                {
                    Ring ring = _rings[i];
                    if (ring.Age >= life) { _rings.RemoveAt(i); continue; }
                    float t = ring.Age / (float)life;
                    float rr = r * (1f + 2f * t);
                    int alpha = (int)(220 * (1f - t));
                    float cx = (ring.Screen.X - src.X) * sx, cy = (ring.Screen.Y - src.Y) * sy;
                    using (var pen = new Pen(Color.FromArgb(alpha, 255, 64, 64), Math.Max(2f, r / 5f)))
                        g.DrawEllipse(pen, cx - rr, cy - rr, rr * 2, rr * 2);
                    ring.Age++;
                }
            }

            if (_s.CursorHalo && src.Contains(pos))
            {
                float cx = (pos.X - src.X) * sx, cy = (pos.Y - src.Y) * sy;
                g.FillEllipse(_halo, cx - r, cy - r, r * 2, r * 2);
            }
        }

        public void Dispose()
        {
            _halo.Dispose();
        }
    }
}
