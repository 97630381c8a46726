/*
 * The two classic COM interfaces WgcCapturer needs beside the WinRT projection: the interop
 * factory that makes a GraphicsCaptureItem for a window handle, and the accessor that hands out
 * the DXGI/D3D11 object behind a WinRT Direct3D surface. Both are IUnknown-based and return their
 * result, turning a failing HRESULT into an exception.
 */
using System;
using System.Runtime.InteropServices;

namespace ScreenRec
{
    [ComImport, Guid("3628E81B-3CAC-4C60-B7F4-23CE0E0C3356"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IGraphicsCaptureItemInterop
    {
        IntPtr CreateForWindow(IntPtr window, ref Guid iid);
    }

    [ComImport, Guid("A9B3D012-3DF2-4EE3-B8D1-8695F457D3C1"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IDirect3DDxgiInterfaceAccess
    {
        IntPtr GetInterface(ref Guid iid);
    }
}
