/*
 * One visible top-level window as Native.GetWindows reports it: its handle, its title and its
 * rectangle in screen coordinates. ToString is the line that Diag prints in its window list and
 * that the main window shows in its window picker.
 */
using System;
using System.Drawing;

namespace ScreenRec
{
    /// <summary>可见的顶层窗口。</summary>
    internal sealed class WindowInfo
    {
        public IntPtr Handle;
        public string Title;
        public Rectangle Bounds;

        public override string ToString()
        {
            return Title + "  (" + Bounds.Width + "×" + Bounds.Height + ")  0x" + Handle.ToInt64().ToString("X");
        }
    }
}
