/*
 * The contract every frame source of the engine fulfils: GDI screen, DXGI duplication, WGC,
 * PrintWindow, window DC and capture device. A provider owns one output-size, top-down 32-bit BGRA
 * buffer; Grab fills it from a source rectangle, Bits and Stride expose it to the NV12 converter,
 * and the two bitmap helpers give the overlay and the preview their views of it.
 */
using System;
using System.Drawing;

namespace ScreenRec
{
    /// <summary>
    /// 画面源：把一块源区域抓进固定输出尺寸的 BGRA 缓冲区。
    /// </summary>
    internal interface IFrameProvider : IDisposable
    {
        /// <summary>输出缓冲区首地址（BGRA，自顶向下）。</summary>
        IntPtr Bits { get; }
        int Stride { get; }
        int Width { get; }
        int Height { get; }
        /// <summary>抓法名称（GDI / DXGI / WGC / PrintWindow / WindowDC / Device …），显示在状态栏和诊断报告里。</summary>
        string Mode { get; }
        /// <summary>抓一帧；true 表示缓冲区里是一帧新画面。</summary>
        bool Grab(Rectangle src, bool drawCursor);
        /// <summary>按目标宽度等比缩小的独立位图，调用方负责释放。</summary>
        Bitmap CreatePreview(int targetWidth);
        /// <summary>与输出缓冲区共享内存的位图（在上面画就是画进下一帧）。</summary>
        Bitmap CreateFrameBitmap();
    }
}
