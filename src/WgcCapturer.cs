/*
 * Records one window through Windows.Graphics.Capture and hands out BGRA frames at a fixed output
 * size. Init creates a hardware D3D11 device, wraps it as a WinRT device, makes a capture item for
 * the window handle, then a free-threaded frame pool and a session. On a pool thread, each
 * arriving frame is copied into a source texture and drawn by a full-screen triangle into an
 * output-sized render target with bilinear sampling. That target is then copied to a staging
 * texture and read row by row into a pinned array. Grab runs on the caller's thread and only
 * compares a frame counter under the shared lock. Once _failed is set, every member forwards to a
 * WindowContentCapturer built in the constructor.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using Windows.Foundation;
using Windows.Graphics;
using Windows.Graphics.Capture;
using Windows.Graphics.DirectX;
using Windows.Graphics.DirectX.Direct3D11;
using SharpDX.D3DCompiler;
using SharpDX.Direct3D;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using SharpDX.Mathematics.Interop;
using DataBox = SharpDX.DataBox;
using FillMode = SharpDX.Direct3D11.FillMode;
using InterpolationMode = System.Drawing.Drawing2D.InterpolationMode;

namespace ScreenRec
{

// ============================================================================
// 内部类：WGC 窗口捕获器（Windows.Graphics.Capture）
// 与 GDI 版本不同，WGC 直接抓取窗口 DX 表面，不受窗口被遮挡影响，
// 即使被完全覆盖也能拿到真实内容。
// 流程：StartCapture → FramePool 回调 → TryGetNextFrame → 缩放渲染 → 拷贝到 staging → 读回 CPU。
// ============================================================================
internal sealed class WgcCapturer : IFrameProvider, IDisposable
{
    // 全屏三角形缩放 shader
    private const string ShaderSource =
        "\n" +
        "Texture2D    tex0 : register(t0);\n" +
        "SamplerState samp : register(s0);\n" +
        "struct VSOut { float4 pos : SV_POSITION; float2 tc : TEXCOORD0; };\n" +
        "VSOut VSMain(uint id : SV_VertexID)\n" +
        "{\n" +
        "    float2 p = float2((id << 1) & 2, id & 2);\n" +
        "    p = p * 2.0 - 1.0;\n" +
        "    VSOut o;\n" +
        "    o.pos = float4(p, 0.0, 1.0);\n" +
        "    o.tc = float2((p.x + 1.0) * 0.5, (1.0 - p.y) * 0.5);\n" +
        "    return o;\n" +
        "}\n" +
        "float4 PSMain(VSOut i) : SV_TARGET { return tex0.Sample(samp, i.tc); }\n";

    // ---- WinRT interop (combase.dll) ----
    [DllImport("combase.dll", EntryPoint = "WindowsCreateString", CharSet = CharSet.Unicode)]
    private static extern int WindowsCreateString(string src, int len, out IntPtr hstring);

    [DllImport("combase.dll", EntryPoint = "WindowsDeleteString")]
    private static extern int WindowsDeleteString(IntPtr hstring);

    /// <summary>
    /// CreateItem uses this to look up the interop factory by class name, passed as an HSTRING.
    /// </summary>
    [DllImport("combase.dll", EntryPoint = "RoGetActivationFactory")]
    private static extern int RoGetActivationFactory(IntPtr classId, ref Guid iid, out IntPtr factory);

    /// <summary>
    /// Init passes it the DXGI side of the same device SharpDX uses. Capture surfaces and the
    /// scaling pipeline therefore share one device, which CopyResource between them requires.
    /// </summary>
    [DllImport("d3d11.dll", EntryPoint = "CreateDirect3D11DeviceFromDXGIDevice")]
    private static extern int CreateDirect3D11DeviceFromDXGIDevice(IntPtr dxgiDevice, out IntPtr graphicsDevice);

    // ---- 输出 / 目标 ----
    private readonly int _outW, _outH;
    private readonly IntPtr _hwnd;
    /// <summary>
    /// Built eagerly in the constructor, so its GDI buffers exist even while WGC capture works;
    /// Dispose releases it.
    /// </summary>
    private readonly IFrameProvider _fallback;   // 运行失败时自动回退到 WindowContentCapturer

    // ---- D3D11 ----
    private SharpDX.Direct3D11.Device _device;
    /// <summary>
    /// Immediate context of _device. The frame callback and RecreateForSize touch it only while
    /// holding _lock.
    /// </summary>
    private DeviceContext _ctx;
    private IDirect3DDevice _winrtDevice;
    private GraphicsCaptureItem _item;
    private Direct3D11CaptureFramePool _pool;
    private GraphicsCaptureSession _session;

    // 源 → 输出缩放管线
    private Texture2D _srcTex;       // 从捕获帧 CopyResource 到这里（SRV）
    /// <summary>
    /// Rebuilt together with _srcTex whenever the capture size changes, because CopyResource needs
    /// source and destination of identical dimensions.
    /// </summary>
    private ShaderResourceView _srcView;
    private Texture2D _rtTex;        // 渲染目标（输出尺寸）
    private RenderTargetView _rtView;
    /// <summary>
    /// The only texture here the CPU can map for reading, which is why each frame costs one extra
    /// GPU copy out of _rtTex.
    /// </summary>
    private Texture2D _staging;      // CPU-readable 输出

    // 缩放 shader（全屏三角形）
    private VertexShader _vs;
    private PixelShader _ps;
    private SamplerState _sampler;
    private RasterizerState _rasterizer;

    // CPU 端 BGRA 缓冲
    private byte[] _cpuFrame;
    /// <summary>
    /// Keeps _cpuFrame pinned for the object's lifetime, so _bits stays valid for Bits readers and
    /// for Bitmaps built over it; it is freed only in Dispose.
    /// </summary>
    private GCHandle _cpuHandle;
    private IntPtr _bits;
    private int _stride;
    /// <summary>
    /// Stays false until the first frame has been read back; until then CreateFrameBitmap and
    /// CreatePreview return null.
    /// </summary>
    private bool _haveFrame;
    /// <summary>
    /// Volatile because it is written on the Grab thread and read on the frame-pool thread.
    /// </summary>
    private volatile bool _failed;     // 运行期发生异常时置位 → 回退
    private volatile bool _disposed;
    /// <summary>
    /// Grab compares these with _item.Size, and the callback compares them with each delivered
    /// texture's size.
    /// </summary>
    private int _itemW, _itemH;        // 当前捕获源大小
    /// <summary>
    /// Example: the callback has raised it to 5 and the last Grab stored 4, so Grab returns and
    /// stores 5; a second Grab before another frame sees 5 == 5 and returns false.
    /// </summary>
    private long _frameSeq;            // 回调递增 / Grab 比较

    // 并发（帧回调线程 vs Grab 主线程）
    private readonly object _lock = new object();
    private long _lastGrabSeq;
    /// <summary>
    /// The callback returns immediately while this is set, so frames are dropped while the pool is
    /// being rebuilt.
    /// </summary>
    private bool _resizing;

    // ---- 构造 / 初始化 ----
    private WgcCapturer(int outWidth, int outHeight, IntPtr hwnd)
    {
        // Clears the low bit and enforces a minimum of 16, so 1367×769 becomes 1366×768 and 5×5
        // becomes 16×16.
        _outW = Math.Max(16, outWidth & ~1);
        _outH = Math.Max(16, outHeight & ~1);
        _hwnd = hwnd;
        // Receives the already adjusted size, so fallback frames have the same Width, Height and
        // buffer size as WGC frames.
        _fallback = new WindowContentCapturer(_outW, _outH, hwnd);
        // Width × height × 4 bytes of BGRA; at 1920×1080 that is 8,294,400 bytes.
        _cpuFrame = new byte[_outW * _outH * 4];
        _cpuHandle = GCHandle.Alloc(_cpuFrame, GCHandleType.Pinned);
        _bits = _cpuHandle.AddrOfPinnedObject();
        // Tightly packed rows with no padding, unlike the staging texture's RowPitch.
        _stride = _outW * 4;
    }

    /// <summary>
    /// Any exception from construction or Init becomes a null result plus its message, leaving the
    /// caller to choose another capturer; a capturer whose Init failed is disposed first.
    /// </summary>
    public static WgcCapturer TryCreate(int outWidth, int outHeight, IntPtr hwnd, out string error)
    {
        error = null;
        WgcCapturer c = null;
        try
        {
            c = new WgcCapturer(outWidth, outHeight, hwnd);
            c.Init();
            return c;
        }
        catch (Exception ex)
        {
            if (c != null) c.Dispose();
            error = ex.Message;
            return null;
        }
    }

    /// <summary>内部初始化；失败抛出异常（由 TryCreate 转为返回 null）。</summary>
    private void Init()
    {
        // 1) D3D11 设备 + WinRT IDirect3DDevice 包装（共享同一个 D3D 设备）
        _device = new SharpDX.Direct3D11.Device(DriverType.Hardware, DeviceCreationFlags.BgraSupport);
        _ctx = _device.ImmediateContext;
        using (var dxgiDevice = _device.QueryInterface<SharpDX.DXGI.Device>())
        {
            IntPtr raw;
            // A negative HRESULT throws with its hex value, which TryCreate passes on as the error
            // text.
            int hr = CreateDirect3D11DeviceFromDXGIDevice(dxgiDevice.NativePointer, out raw);
            if (hr < 0) throw new InvalidOperationException($"创建 WinRT Direct3D 设备失败 (0x{hr:X8})");
            // From here on the pool and session see the WinRT wrapper, while the scaling pipeline
            // keeps using _device.
            _winrtDevice = (IDirect3DDevice)Marshal.GetObjectForIUnknown(raw);
        }

        // 2) 为目标窗口创建 GraphicsCaptureItem
        _item = CreateItem(_hwnd);
        // The size read here fixes the initial source texture and pool size.
        if (_item == null) throw new InvalidOperationException("无法为窗口创建捕获项");
        _itemW = _item.Size.Width;
        _itemH = _item.Size.Height;

        // 3) 渲染管线 + 源纹理 + 帧池
        CreatePipeline();
        // CreatePool hooks OnFrameArrived, which uses the pipeline objects, so the pipeline has to
        // exist first.
        CreatePool();

        _session = _pool.CreateCaptureSession(_item);
        // 录屏不应抓到鼠标光标
        try { _session.IsCursorCaptureEnabled = false; } catch { }
        // Each setter has its own try, so a system lacking one of these properties still reaches
        // StartCapture, and a failure in one does not skip the other.
        try { _session.IsBorderRequired = false; } catch { }
        // Frames begin arriving on a pool thread only after this call.
        _session.StartCapture();
    }

    /// <summary>通过 IGraphicsCaptureItemInterop.CreateForWindow 创建窗口捕获项。</summary>
    private static GraphicsCaptureItem CreateItem(IntPtr hwnd)
    {
        // RoGetActivationFactory 拿到 IGraphicsCaptureItemInterop
        const string className = "Windows.Graphics.Capture.GraphicsCaptureItem";
        IntPtr hstr;
        // The HSTRING lives only for the factory lookup and is deleted whether or not the lookup
        // succeeded.
        WindowsCreateString(className, className.Length, out hstr);
        var factoryIid = new Guid("3628E81B-3CAC-4C60-B7F4-23CE0E0C3356"); // IGraphicsCaptureItemInterop
        IntPtr factory;
        int hr = RoGetActivationFactory(hstr, ref factoryIid, out factory);
        WindowsDeleteString(hstr);
        // A null return makes Init throw, which TryCreate turns into a null capturer.
        if (hr < 0 || factory == IntPtr.Zero) return null;
        var interopFactory = (IGraphicsCaptureItemInterop)Marshal.GetObjectForIUnknown(factory);
        var itemIid = new Guid("79C3F95B-31F7-4EC2-A464-632EF5D30760");
        // The raw pointer returned here is wrapped as the projected GraphicsCaptureItem; a zero
        // pointer yields null.
        IntPtr itemPtr = interopFactory.CreateForWindow(hwnd, ref itemIid);
        return itemPtr == IntPtr.Zero ? null : (GraphicsCaptureItem)Marshal.GetObjectForIUnknown(itemPtr);
    }

    /// <summary>创建输出渲染目标、源纹理、staging 纹理及缩放 shader。</summary>
    private void CreatePipeline()
    {
        // 输出渲染目标
        _rtTex = new Texture2D(_device, new Texture2DDescription
        {
            Width = _outW, Height = _outH, MipLevels = 1, ArraySize = 1,
            Format = Format.B8G8R8A8_UNorm, SampleDescription = new SampleDescription(1, 0),
            Usage = ResourceUsage.Default, BindFlags = BindFlags.RenderTarget,
            CpuAccessFlags = CpuAccessFlags.None, OptionFlags = ResourceOptionFlags.None
        });
        // Bound as the output of every RenderFrame draw.
        _rtView = new RenderTargetView(_device, _rtTex);

        // Readback staging
        _staging = new Texture2D(_device, new Texture2DDescription
        {
            Width = _outW, Height = _outH, MipLevels = 1, ArraySize = 1,
            Format = Format.B8G8R8A8_UNorm, SampleDescription = new SampleDescription(1, 0),
            Usage = ResourceUsage.Staging, BindFlags = BindFlags.None,
            CpuAccessFlags = CpuAccessFlags.Read, OptionFlags = ResourceOptionFlags.None
        });

        // 顶点 / 像素 shader（全屏三角形缩放）
        using (var vsResult = ShaderBytecode.Compile(ShaderSource, "VSMain", "vs_4_0"))
            _vs = new VertexShader(_device, vsResult);
        // Both shaders are compiled at runtime from ShaderSource with shader model 4 profiles; a
        // compile error throws out of Init.
        using (var psResult = ShaderBytecode.Compile(ShaderSource, "PSMain", "ps_4_0"))
            _ps = new PixelShader(_device, psResult);

        // 采样器（bilinear 缩放）+ Rasterizer
        _sampler = new SamplerState(_device, new SamplerStateDescription
        {
            Filter = Filter.MinMagMipLinear,
            AddressU = TextureAddressMode.Clamp, AddressV = TextureAddressMode.Clamp, AddressW = TextureAddressMode.Clamp,
            MipLodBias = 0f, MaximumAnisotropy = 1, ComparisonFunction = Comparison.Never,
            BorderColor = new RawColor4(0, 0, 0, 1), MinimumLod = 0, MaximumLod = float.MaxValue
        });
        // Culling is off, so the full-screen triangle is drawn whatever its winding.
        _rasterizer = new RasterizerState(_device, new RasterizerStateDescription
        {
            CullMode = CullMode.None, FillMode = FillMode.Solid,
            IsDepthClipEnabled = false, IsScissorEnabled = false, IsMultisampleEnabled = false,
            IsAntialiasedLineEnabled = false, DepthBias = 0, DepthBiasClamp = 0, SlopeScaledDepthBias = 0
        });

        // 源纹理按当前 _itemW/_itemH 创建
        CreateSourceTexture(_itemW, _itemH);
    }

    /// <summary>
    /// Disposes the previous view and texture before creating new ones of w×h, each clamped to at
    /// least 2. It is called during setup, from RecreateForSize, and from the callback when a
    /// frame's size differs.
    /// </summary>
    private void CreateSourceTexture(int w, int h)
    {
        // 释放掉旧的
        try { if (_srcView != null) { _srcView.Dispose(); _srcView = null; } } catch { }
        try { if (_srcTex != null) { _srcTex.Dispose(); _srcTex = null; } } catch { }

        _srcTex = new Texture2D(_device, new Texture2DDescription
        {
            Width = Math.Max(2, w), Height = Math.Max(2, h), MipLevels = 1, ArraySize = 1,
            Format = Format.B8G8R8A8_UNorm, SampleDescription = new SampleDescription(1, 0),
            Usage = ResourceUsage.Default, BindFlags = BindFlags.ShaderResource,
            CpuAccessFlags = CpuAccessFlags.None, OptionFlags = ResourceOptionFlags.None
        });
        _srcView = new ShaderResourceView(_device, _srcTex);
    }

    /// <summary>
    /// Two buffers sized from _item.Size at the time of the call. A free-threaded pool raises
    /// FrameArrived on a worker thread, which is why frame handling takes _lock.
    /// </summary>
    private void CreatePool()
    {
        _pool = Direct3D11CaptureFramePool.CreateFreeThreaded(
            _winrtDevice, DirectXPixelFormat.B8G8R8A8UIntNormalized, 2, _item.Size);
        _pool.FrameArrived += OnFrameArrived;
    }

    // ====================================================================
    // IFrameProvider 实现
    // ====================================================================
    public IntPtr Bits { get { return _failed ? _fallback.Bits : _bits; } }
    /// <summary>
    /// Switches on _failed together with Bits, so a caller should read both after the same Grab to
    /// get a matching pointer and stride.
    /// </summary>
    public int Stride { get { return _failed ? _fallback.Stride : _stride; } }
    public int Width { get { return _outW; } }
    public int Height { get { return _outH; } }
    public string Mode { get { return _failed ? _fallback.Mode : "WGC"; } }

    /// <summary>
    /// Returns true only when a new frame has been read back since the previous call. The rectangle
    /// and cursor flag matter only on the fallback path.
    /// </summary>
    public bool Grab(Rectangle src, bool drawCursor)
    {
        if (_disposed) return false;
        if (_failed) return _fallback.Grab(src, drawCursor);
        // 捕获源大小变化 → 按新大小重建帧池和源纹理
        try
        {
            // Without an item, capture switches permanently to the fallback.
            if (_item == null)
            {
                _failed = true;
                return _fallback.Grab(src, drawCursor);
            }
            // Reading the size on each call detects resizes; if reading it throws, the catch below
            // switches permanently to the fallback.
            var sz = _item.Size;
            if (sz.Width != _itemW || sz.Height != _itemH)
            {
                // Skipped while another rebuild is in progress; the check repeats on the next
                // Grab.
                if (!_resizing) RecreateForSize(sz.Width, sz.Height);
            }
        }
        catch
        {
            _failed = true;
            return _fallback.Grab(src, drawCursor);
        }

        // 只在有新帧到达时才算本轮成功。WGC 窗口静止时可能一帧都不来，此时返回 false。
        lock (_lock)
        {
            if (_frameSeq == _lastGrabSeq) return false;
            _lastGrabSeq = _frameSeq;
            // Normally true here, since _frameSeq only rises together with setting _haveFrame.
            return _haveFrame;
        }
    }

    /// <summary>
    /// Closes the session and pool under _lock so the callback cannot use them mid-rebuild, then
    /// rebuilds the source texture, pool and session at the new size. Any exception marks the
    /// capturer as failed.
    /// </summary>
    private void RecreateForSize(int w, int h)
    {
        _resizing = true;
        try
        {
            lock (_lock)
            {
                // 关闭旧会话/帧池，用新大小重建
                try { if (_session != null) _session.Dispose(); } catch { }
                try { if (_pool != null) _pool.Dispose(); } catch { }
                _itemW = w; _itemH = h;
                CreateSourceTexture(w, h);
                CreatePool();
                _session = _pool.CreateCaptureSession(_item);
                try { _session.IsCursorCaptureEnabled = false; } catch { }
                try { _session.IsBorderRequired = false; } catch { }
                _session.StartCapture();
                // 重置帧计数
                _frameSeq = 0;
                // Both counters are zeroed together, so Grab reports nothing until the new pool
                // delivers a frame and raises _frameSeq to 1.
                _lastGrabSeq = 0;
            }
        }
        catch { _failed = true; }
        finally { _resizing = false; }
    }

    // ---- 帧回调 ----
    // 捕获帧 → CopyResource 到源纹理 → 渲染缩放到 RT → CopyResource 到 staging
    // → Map 后逐行拷贝到 _cpuFrame（TopDown BGRA）→ 设 _haveFrame
    private void OnFrameArrived(Direct3D11CaptureFramePool sender, object args)
    {
        // Cheap checks without the lock skip work early; they are repeated under the lock because
        // the state can change in between.
        if (_disposed || _failed || _resizing) return;
        try
        {
            lock (_lock)
            {
                if (_disposed || _failed) return;
                var frame = sender.TryGetNextFrame();
                // An empty result keeps the previous frame in _cpuFrame and leaves the counter
                // unchanged.
                if (frame == null) return;   // 尚无新帧 → 保留上一帧

                // Disposing the frame returns its buffer to the two-slot pool.
                using (frame)
                {
                    // 1) IDirect3DSurface → ID3D11Texture2D
                    var tex = GetTexture(frame);
                    // A frame whose texture cannot be obtained is dropped without raising
                    // _frameSeq.
                    if (tex != null)
                    {
                        using (tex)
                        {
                            var srcDesc = tex.Description;
                            // Rebuilding here keeps CopyResource's size rule satisfied. Updating
                            // _itemW/_itemH also means Grab compares the item's size against the
                            // size actually received.
                            if (srcDesc.Width != _itemW || srcDesc.Height != _itemH)
                            {
                                _itemW = srcDesc.Width; _itemH = srcDesc.Height;
                                CreateSourceTexture(srcDesc.Width, srcDesc.Height);
                            }
                            // Both textures are B8G8R8A8 and now the same size, as CopyResource
                            // requires.
                            _ctx.CopyResource(tex, _srcTex);
                        }

                        // 2) 缩放绘制到输出 RT
                        RenderFrame();
                        // 3) RT → staging（GPU → CPU 转移）
                        _ctx.CopyResource(_rtTex, _staging);
                        // The map for reading waits until the GPU has finished the copies into
                        // _staging.
                        DataBox db = _ctx.MapSubresource(_staging, 0, MapMode.Read, SharpDX.Direct3D11.MapFlags.None);
                        try
                        {
                            // 4) 逐行拷贝（处理 RowPitch）
                            int rowBytes = _outW * 4;
                            // RowPitch can be larger than _outW * 4 because of driver row
                            // alignment, so each row is copied separately into the tightly packed
                            // array. At width 1366, each row lands 5464 bytes after the previous
                            // one.
                            for (int y = 0; y < _outH; y++)
                                Marshal.Copy(IntPtr.Add(db.DataPointer, y * db.RowPitch), _cpuFrame, y * rowBytes, rowBytes);
                        }
                        finally { _ctx.UnmapSubresource(_staging, 0); }
                        // Both are set only after the whole frame is in _cpuFrame and while the
                        // lock is held, so Grab never counts a half-copied frame.
                        _haveFrame = true;
                        _frameSeq++;
                    }
                }
            }
        }
        // 设备被移除（驱动重置、显卡拔出）后每帧都会失败 → 回退；其余单帧错误忽略，继续使用上一帧
        catch { lock (_lock) if (!_disposed && _device.DeviceRemovedReason.Failure) _failed = true; }
    }

    /// <summary>从捕获帧获取 ID3D11Texture2D（调用者负责 Dispose）。</summary>
    private Texture2D GetTexture(Direct3D11CaptureFrame frame)
    {
        var surface = frame.Surface;
        if (surface == null) return null;
        // This adds a COM reference, which the finally block releases on every path.
        IntPtr iunk = Marshal.GetIUnknownForObject(surface);
        try
        {
            Guid access = new Guid("A9B3D012-3DF2-4EE3-B8D1-8695F457D3C1"); // IDirect3DDxgiInterfaceAccess
            IntPtr accessPtr;
            int hr = Marshal.QueryInterface(iunk, ref access, out accessPtr);
            // A surface without the DXGI access interface yields null, and the caller drops the
            // frame.
            if (hr < 0) return null;
            var dxgi = (IDirect3DDxgiInterfaceAccess)Marshal.GetObjectForIUnknown(accessPtr);
            // The wrapper holds its own reference, so the one QueryInterface added is dropped.
            Marshal.Release(accessPtr);
            Guid texIid = new Guid("6f15aaf2-d208-4e89-9ab4-489535d34f9c"); // ID3D11Texture2D
            IntPtr texPtr = dxgi.GetInterface(ref texIid);
            if (texPtr == IntPtr.Zero) return null;
            // The wrapper takes over the reference returned by GetInterface; the caller's using
            // block releases it.
            return new Texture2D(texPtr);
        }
        finally { Marshal.Release(iunk); }
    }

    /// <summary>渲染缩放管线（源 → 输出 RT）+ shader 绘制。</summary>
    private void RenderFrame()
    {
        // All state is bound on every call instead of relying on what earlier draws left on the
        // context.
        _ctx.InputAssembler.PrimitiveTopology = PrimitiveTopology.TriangleList;
        _ctx.VertexShader.Set(_vs);
        _ctx.PixelShader.Set(_ps);
        _ctx.PixelShader.SetShaderResource(0, _srcView);
        _ctx.PixelShader.SetSampler(0, _sampler);
        _ctx.OutputMerger.SetRenderTargets(_rtView);
        _ctx.Rasterizer.State = _rasterizer;
        // The viewport covers exactly the output size, so scaling comes only from sampling the
        // source with 0..1 coordinates.
        _ctx.Rasterizer.SetViewport(0, 0, _outW, _outH, 0, 1);
        // The vertex shader builds the vertices from SV_VertexID: ids 0, 1 and 2 give (-1,-1),
        // (3,-1) and (-1,3). That triangle covers the whole viewport, and the texture-coordinate
        // flip makes the top output row sample the top of the source.
        _ctx.Draw(3, 0);
    }

    /// <summary>
    /// 用固定缓冲区创建 Bitmap（零拷贝），与 CPU 端帧缓冲共享内存。
    /// 尚无帧时返回 null。
    /// </summary>
    public Bitmap CreateFrameBitmap()
    {
        if (_failed) return _fallback.CreateFrameBitmap();
        if (!_haveFrame || _bits == IntPtr.Zero) return null;
        // The Bitmap shares the pinned array rather than copying it, so later frames change its
        // pixels. Format32bppRgb ignores the fourth byte.
        return new Bitmap(_outW, _outH, _stride, PixelFormat.Format32bppRgb, _bits);
    }

    /// <summary>创建预览位图（按目标宽度等比缩放，使用 Graphics.DrawImage）。</summary>
    public Bitmap CreatePreview(int targetWidth)
    {
        if (_failed) return _fallback.CreatePreview(targetWidth);
        if (!_haveFrame || _bits == IntPtr.Zero) return null;
        int tw = Math.Max(1, targetWidth);
        // Example: an output of 1920×1080 with a target width of 320 gives a height of round(1080
        // × 320 / 1920) = 180.
        int th = Math.Max(1, (int)Math.Round(_outH * (double)tw / _outW));
        using (var srcBmp = new Bitmap(_outW, _outH, _stride, PixelFormat.Format32bppRgb, _bits))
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

    // ====================================================================
    // 释放：会话、帧池、图形资源、固定缓冲及回退捕获器依次释放。
    // ====================================================================
    public void Dispose()
    {
        // Repeated calls do nothing after the first.
        if (_disposed) return;
        _disposed = true;
        // Session and pool go first so no further callbacks start; _disposed being set also makes
        // later callbacks return early.
        try { if (_session != null) _session.Dispose(); } catch { }
        try { if (_pool != null) _pool.Dispose(); } catch { }
        _item = null;   // GraphicsCaptureItem 无 IDisposable 接口
        // 图形资源：在 _lock 里释放，正在跑的帧回调先做完，之后的回调看到 _disposed 就返回
        lock (_lock)
        {
            try { if (_srcView != null) _srcView.Dispose(); } catch { }
            try { if (_srcTex != null) _srcTex.Dispose(); } catch { }
            try { if (_rtView != null) _rtView.Dispose(); } catch { }
            try { if (_rtTex != null) _rtTex.Dispose(); } catch { }
            try { if (_staging != null) _staging.Dispose(); } catch { }
            try { if (_vs != null) _vs.Dispose(); } catch { }
            try { if (_ps != null) _ps.Dispose(); } catch { }
            try { if (_sampler != null) _sampler.Dispose(); } catch { }
            try { if (_rasterizer != null) _rasterizer.Dispose(); } catch { }
            // Unbinds anything still set on the context before the context and the device are
            // released.
            try { if (_ctx != null && !_ctx.IsDisposed) _ctx.ClearState(); } catch { }
            try { if (_ctx != null) _ctx.Dispose(); } catch { }
            try { if (_device != null) _device.Dispose(); } catch { }
        }
        try { if (_cpuHandle.IsAllocated) _cpuHandle.Free(); } catch { }
        // 释放回退捕获器
        try { _fallback.Dispose(); } catch { }
        // With the pointer zeroed, CreateFrameBitmap and CreatePreview return null, and Bits
        // returns zero unless the fallback is active.
        _bits = IntPtr.Zero;
    }
}

}
