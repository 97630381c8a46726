/*
 * STAND-IN, not the product: an assembly named "Windows" holding the Windows.Graphics.* WinRT
 * types that ScreenRec's WgcCapturer names, with the member names and signatures its IL refers to
 * (WinRT's put_ setters and EventRegistrationToken event accessors included). Mono needs it to
 * load the capture classes at all; there is no Windows.Graphics.Capture on Linux, so every member
 * throws PlatformNotSupportedException and the program's own fallbacks take over. Built by
 * stubs/build.sh, found through MONO_PATH, never copied into the program's output.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices.WindowsRuntime;

[assembly: AssemblyVersion("255.255.255.255")]

namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
}

namespace Windows.Graphics
{
    public struct SizeInt32 { public int Width; public int Height; }
}

namespace Windows.Graphics.DirectX
{
    public enum DirectXPixelFormat { B8G8R8A8UIntNormalized = 87 }
}

namespace Windows.Graphics.DirectX.Direct3D11
{
    public interface IDirect3DDevice : IDisposable { }
    public interface IDirect3DSurface : IDisposable { }
}

namespace Windows.Graphics.Capture
{
    using Windows.Foundation;
    using Windows.Graphics.DirectX;
    using Windows.Graphics.DirectX.Direct3D11;

    static class NoWgc
    {
        public static Exception Error() { return new PlatformNotSupportedException("Windows.Graphics.Capture 在这个系统上不可用"); }
    }

    public sealed class GraphicsCaptureItem
    {
        public SizeInt32 Size { get { throw NoWgc.Error(); } }
    }

    public sealed class GraphicsCaptureSession : IDisposable
    {
        public void put_IsCursorCaptureEnabled(bool value) { throw NoWgc.Error(); }
        public void put_IsBorderRequired(bool value) { throw NoWgc.Error(); }
        public void StartCapture() { throw NoWgc.Error(); }
        public void Dispose() { throw NoWgc.Error(); }
    }

    public sealed class Direct3D11CaptureFrame : IDisposable
    {
        public IDirect3DSurface Surface { get { throw NoWgc.Error(); } }
        public void Dispose() { throw NoWgc.Error(); }
    }

    public sealed class Direct3D11CaptureFramePool : IDisposable
    {
        public static Direct3D11CaptureFramePool CreateFreeThreaded(IDirect3DDevice device, DirectXPixelFormat format,
            int buffers, SizeInt32 size) { throw NoWgc.Error(); }
        public EventRegistrationToken add_FrameArrived(TypedEventHandler<Direct3D11CaptureFramePool, object> handler) { throw NoWgc.Error(); }
        public void remove_FrameArrived(EventRegistrationToken token) { throw NoWgc.Error(); }
        public GraphicsCaptureSession CreateCaptureSession(GraphicsCaptureItem item) { throw NoWgc.Error(); }
        public Direct3D11CaptureFrame TryGetNextFrame() { throw NoWgc.Error(); }
        public void Dispose() { throw NoWgc.Error(); }
    }
}
