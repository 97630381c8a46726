/*
 * Captures one monitor through DXGI desktop duplication and turns a screen rectangle into a
 * fixed-size BGRA frame in pinned CPU memory. Init builds the device, duplication, render target,
 * staging texture and shaders once. Each Grab acquires the newest desktop image, copies it into a
 * sampleable texture, writes the crop as normalized UVs into a constant buffer, and draws one
 * triangle that scales the crop to the output size. It then reads the result back row by row.
 * EnsureOutputFor and SwitchTo move to another monitor when the region leaves the current one.
 * Recreate rebuilds after the duplication is lost, and Dispose releases everything.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using SharpDX;
using SharpDX.D3DCompiler;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using D3D = SharpDX.Direct3D;
using Buffer = SharpDX.Direct3D11.Buffer;
using Device = SharpDX.Direct3D11.Device;
using MapFlags = SharpDX.Direct3D11.MapFlags;
using Rectangle = System.Drawing.Rectangle;
using Resource = SharpDX.DXGI.Resource;

namespace ScreenRec
{
    /// <summary>
    /// GPU 加速的屏幕采集。
    ///
    /// 为什么要用 DXGI OutputDuplication：GDI（BitBlt/CopyFromScreen）很多时候抓到的是
    /// 全黑——只要窗口开了 WDA_EXCLUDEFROMCAPTURE、用的是硬件叠加层、或者 DRM 视频播放
    /// 器（腾讯课堂、爱奇艺、B 站等）正在播放时，GDI 就只能拿到背景黑。而 DXGI 走的是
    /// 图形层抓屏接口，这些场景下照样能拿到正确画面。
    ///
    /// 裁剪和缩放在 GPU 的像素着色器里一次渲染搞定；写回时用预分配 + 固定句柄的 CPU 缓冲。
    /// </summary>
    internal sealed class DxgiCapturer : IFrameProvider, IDisposable
    {
        // 顶点着色器用 id 生成全屏三角形，不需要顶点缓冲。
        // 像素着色器把「输出像素」映射到源图的裁剪区域（UVRect：左上角和大小，归一化坐标）。
        private const string ShaderSource = @"
cbuffer Params : register(b0) { float4 UVRect; };
Texture2D    tex0 : register(t0);
SamplerState samp : register(s0);
struct VSOut { float4 pos : SV_POSITION; float2 tc : TEXCOORD0; };
VSOut VSMain(uint id : SV_VertexID)
{
    float2 p = float2((id << 1) & 2, id & 2);
    p = p * 2.0 - 1.0;
    VSOut o;
    o.pos = float4(p, 0.0, 1.0);
    o.tc = float2((p.x + 1.0) * 0.5, (1.0 - p.y) * 0.5);
    return o;
}
float4 PSMain(VSOut i) : SV_TARGET
{
    float2 t = UVRect.xy + i.tc * UVRect.zw;
    return tex0.Sample(samp, t);
}
";

        private Device _device;
        private DeviceContext _ctx;
        /// <summary>
        /// Bound to _output1; it is replaced as a unit with _output, _output1 and _monitorRect by
        /// SwitchTo and Recreate.
        /// </summary>
        private OutputDuplication _dup;
        private Factory1 _factory;
        // 抓的是哪块屏。源窗口被拖到别的屏上时（多显示器常见）据此切换。
        private Output _output;
        private Output1 _output1;
        /// <summary>
        /// Desktop bounds of the duplicated output in virtual-screen coordinates. Grab maps the
        /// source rectangle against it, so it must change whenever _output does.
        /// </summary>
        private Rectangle _monitorRect;
        /// <summary>
        /// Private copy of the latest desktop image that the pixel shader samples through _srcView;
        /// because of it, the acquired frame can be released at the end of the same Grab.
        /// </summary>
        private Texture2D _srcTex;
        private Format _srcFormat;
        private ShaderResourceView _srcView;
        /// <summary>
        /// Render target at output size; its pixels reach the CPU only through _staging, because a
        /// default-usage texture cannot be mapped for reading.
        /// </summary>
        private Texture2D _rtTex;
        private RenderTargetView _rtView;
        private Texture2D _staging;

        // 渲染管线。
        private VertexShader _vs;
        private PixelShader _ps;
        private SamplerState _sampler;
        private RasterizerState _rasterizer;
        private Buffer _cb;

        /// <summary>
        /// Output size, always even and at least 16; it fixes the size of every GPU target and of
        /// the CPU buffer.
        /// </summary>
        private int _outW;
        private int _outH;

        /// <summary>
        /// Tightly packed BGRA buffer (stride = width × 4), pinned for the life of the object so
        /// Bits and the wrapping bitmaps keep a fixed address.
        /// </summary>
        private byte[] _cpuFrame;
        private GCHandle _cpuHandle;
        private IntPtr _bits;
        private int _stride;
        /// <summary>
        /// False until the first complete Grab; the bitmap methods return null before that.
        /// </summary>
        private bool _haveFrame;
        /// <summary>
        /// Set when PrimeFrame kept the desktop image in _srcTex; a Grab that finds no newer image
        /// draws that one, so a static desktop still gives a first frame.
        /// </summary>
        private bool _primed;
        private bool _disposed;

        public IntPtr Bits { get { return _bits; } }
        public int Stride { get { return _stride; } }
        public int Width { get { return _outW; } }
        public int Height { get { return _outH; } }
        public string Mode { get { return "DXGI"; } }

        /// <summary>创建采集实例；任何一步失败就释放已建好的部分并返回 null（调用方回落到 GDI）。</summary>
        public static DxgiCapturer TryCreate(int outWidth, int outHeight, out string error)
        {
            error = null;
            DxgiCapturer c = null;
            try
            {
                c = new DxgiCapturer();
                c.Init(outWidth, outHeight);
                return c;
            }
            catch (Exception ex)
            {
                if (c != null) c.Dispose();
                error = ex.Message;
                return null;
            }
        }

        private void Init(int outWidth, int outHeight)
        {
            // Clearing the low bit rounds down to even, then the floor of 16 applies: 1281 gives
            // 1280, and 7 gives 6, which is raised to 16.
            _outW = Math.Max(16, outWidth & ~1);
            _outH = Math.Max(16, outHeight & ~1);
            _cpuFrame = new byte[_outW * _outH * 4];
            _cpuHandle = GCHandle.Alloc(_cpuFrame, GCHandleType.Pinned);
            _bits = _cpuHandle.AddrOfPinnedObject();
            _stride = _outW * 4;

            _device = new Device(D3D.DriverType.Hardware, DeviceCreationFlags.BgraSupport);
            _ctx = _device.ImmediateContext;

            using (var dxgiDevice = _device.QueryInterface<SharpDX.DXGI.Device>())
            using (var adapter = dxgiDevice.Adapter)
            {
                _factory = new Factory1();
                // Starts on the first output of the adapter that owns the device; EnsureOutputFor
                // moves to another output later if needed.
                _output = adapter.GetOutput(0);
                _monitorRect = ToRect(_output.Description.DesktopBounds);
                _output1 = _output.QueryInterface<Output1>();
                _dup = _output1.DuplicateOutput(_device);
                PrimeFrame();
            }

            // 输出渲染目标 + CPU 可读的 staging。
            _rtTex = new Texture2D(_device, new Texture2DDescription
            {
                Width = _outW, Height = _outH, MipLevels = 1, ArraySize = 1,
                Format = Format.B8G8R8A8_UNorm, SampleDescription = new SampleDescription(1, 0),
                Usage = ResourceUsage.Default, BindFlags = BindFlags.RenderTarget,
                CpuAccessFlags = CpuAccessFlags.None, OptionFlags = ResourceOptionFlags.None
            });
            _rtView = new RenderTargetView(_device, _rtTex);
            _staging = new Texture2D(_device, new Texture2DDescription
            {
                Width = _outW, Height = _outH, MipLevels = 1, ArraySize = 1,
                Format = Format.B8G8R8A8_UNorm, SampleDescription = new SampleDescription(1, 0),
                Usage = ResourceUsage.Staging, BindFlags = BindFlags.None,
                CpuAccessFlags = CpuAccessFlags.Read, OptionFlags = ResourceOptionFlags.None
            });

            // Both stages compile at runtime from ShaderSource with shader model 4.0 profiles. A
            // compile failure throws out of Init, so TryCreate returns null.
            using (var vsBytes = ShaderBytecode.Compile(ShaderSource, "VSMain", "vs_4_0", ShaderFlags.OptimizationLevel1))
            {
                _vs = new VertexShader(_device, vsBytes);
            }
            using (var psBytes = ShaderBytecode.Compile(ShaderSource, "PSMain", "ps_4_0", ShaderFlags.OptimizationLevel1))
            {
                _ps = new PixelShader(_device, psBytes);
            }

            // Linear filtering does the scaling. Clamp addressing keeps samples at the crop edge
            // from wrapping to the opposite side of the monitor.
            _sampler = new SamplerState(_device, new SamplerStateDescription
            {
                Filter = Filter.MinMagMipLinear,
                AddressU = TextureAddressMode.Clamp, AddressV = TextureAddressMode.Clamp, AddressW = TextureAddressMode.Clamp,
                MipLodBias = 0, MaximumAnisotropy = 1, ComparisonFunction = Comparison.Never,
                BorderColor = new Color4(0, 0, 0, 1), MinimumLod = 0, MaximumLod = float.MaxValue
            });
            // Culling is off so the generated triangle is drawn whatever its winding.
            _rasterizer = new RasterizerState(_device, new RasterizerStateDescription
            {
                CullMode = CullMode.None, FillMode = FillMode.Solid,
                IsDepthClipEnabled = false, IsScissorEnabled = false, IsMultisampleEnabled = false, IsAntialiasedLineEnabled = false,
                DepthBias = 0, DepthBiasClamp = 0, SlopeScaledDepthBias = 0
            });
            // 16 bytes is exactly the one float4 UVRect declared in the shader's cbuffer.
            _cb = new Buffer(_device, 16, ResourceUsage.Default, BindFlags.ConstantBuffer, CpuAccessFlags.None, ResourceOptionFlags.None, 0);
        }

        private void PrimeFrame()
        {
            try
            {
                _primed = false;
                OutputDuplicateFrameInformation fi;
                Resource res;
                // Waits up to 200 ms; a frame acquired here is copied into _srcTex and released at
                // once, so the next Grab never holds two frames and can still draw this image.
                _dup.AcquireNextFrame(200, out fi, out res);
                if (res != null)
                    using (res)
                    using (var tex = res.QueryInterface<Texture2D>()) { EnsureSourceTexture(tex); _ctx.CopyResource(tex, _srcTex); _primed = true; }
                _dup.ReleaseFrame();
            }
            catch
            {
                // 预热拿不到帧是常态（桌面没动），忽略。
            }
        }

        private static Rectangle ToRect(SharpDX.Mathematics.Interop.RawRectangle r)
        {
            return new Rectangle(r.Left, r.Top, r.Right - r.Left, r.Bottom - r.Top);
        }

        /// <summary>
        /// 源窗口被拖到另一块屏上时切换到那块屏。
        /// 不切的话抓的还是原来那块屏的画面。
        /// </summary>
        private void EnsureOutputFor(Rectangle src)
        {
            // Any overlap keeps the current monitor, so a switch only happens once the region has
            // left this monitor completely.
            if (_monitorRect.Contains(src) || _monitorRect.IntersectsWith(src)) return;
            try
            {
                using (var dxgiDevice = _device.QueryInterface<SharpDX.DXGI.Device>())
                using (var adapter = dxgiDevice.Adapter)
                {
                    int count = adapter.GetOutputCount();
                    int best = -1; int bestArea = 0;
                    // Picks the output with the largest overlap. A region 600 px on monitor A and
                    // 200 px on B, both at the same height, goes to A. If no output overlaps at
                    // all, best stays -1 and nothing changes.
                    for (int oi = 0; oi < count; oi++)
                    {
                        using (var output = adapter.GetOutput(oi))
                        {
                            Rectangle b = ToRect(output.Description.DesktopBounds);
                            Rectangle inter = Rectangle.Intersect(b, src);
                            int area = inter.Width * inter.Height;
                            // 选跟窗口重叠面积最大的那块
                            if (area > bestArea) { bestArea = area; best = oi; }
                        }
                    }
                    if (best >= 0) SwitchTo(adapter, best);
                }
            }
            catch
            {
                // 枚举失败就维持原屏——跨屏只是体验问题，不是可用性问题
            }
        }

        /// <summary>
        /// The source texture and its view are dropped too, so EnsureSourceTexture builds a new one
        /// for the next monitor's size and format.
        /// </summary>
        private void SwitchTo(Adapter adapter, int index)
        {
            // 先把旧输出的一摊东西放掉，再拿新的。
            try { if (_dup != null) { _dup.Dispose(); _dup = null; } } catch { }
            try { if (_output1 != null) { _output1.Dispose(); _output1 = null; } } catch { }
            try { if (_output != null) { _output.Dispose(); _output = null; } } catch { }
            try { if (_srcView != null) { _srcView.Dispose(); _srcView = null; } } catch { }
            try { if (_srcTex != null) { _srcTex.Dispose(); _srcTex = null; } } catch { }

            _output = adapter.GetOutput(index);
            _monitorRect = ToRect(_output.Description.DesktopBounds);
            _output1 = _output.QueryInterface<Output1>();
            _dup = _output1.DuplicateOutput(_device);
            PrimeFrame();
        }

        public bool Grab(Rectangle src, bool drawCursor)
        {
            if (_disposed) return false;
            // An empty rectangle returns false and leaves Bits holding the previous frame.
            if (src.Width <= 0 || src.Height <= 0) return false;

            EnsureOutputFor(src);

            // A Recreate that failed left no duplication: each Grab tries again and reports no frame
            // until one is made.
            if (_dup == null) { try { Recreate(); } catch { } return false; }

            OutputDuplicateFrameInformation frameInfo;
            Resource desktop = null;
            try
            {
                // A zero timeout never blocks. When the desktop has not changed since the last
                // acquire, DXGI reports WaitTimeout, and Grab returns false while the previous
                // frame stays in Bits, unless PrimeFrame's image has not been drawn yet.
                _dup.AcquireNextFrame(0, out frameInfo, out desktop);
            }
            catch (SharpDXException e)
            {
                if (e.ResultCode == SharpDX.DXGI.ResultCode.WaitTimeout && !_primed) return false;
                // After a lost duplication the object is rebuilt on output 0; even if that fails,
                // this call just reports no frame.
                if (e.ResultCode == SharpDX.DXGI.ResultCode.AccessLost || e.ResultCode == SharpDX.DXGI.ResultCode.InvalidCall)
                {
                    // 重建重复输出（例如分辨率变化、锁屏解锁），这一帧丢弃。
                    try { Recreate(); } catch { }
                    return false;
                }
                // Any other DXGI error reaches the caller; desktop is still null, so the finally
                // block releases nothing. A timeout gets here only to draw the primed image.
                if (e.ResultCode != SharpDX.DXGI.ResultCode.WaitTimeout) throw;
            }

            try
            {
                if (desktop != null)
                    using (var tex = desktop.QueryInterface<Texture2D>())
                    {
                        EnsureSourceTexture(tex);
                        _ctx.CopyResource(tex, _srcTex);
                    }

                // Example: monitor at (1920,0) sized 1920×1080 and region (2020,100,800,600) give
                // u0≈0.052, v0≈0.093, u1≈0.469, v1≈0.648. That strip is stretched to the full
                // output size, so its aspect ratio follows _outW:_outH.
                float mw = _monitorRect.Width, mh = _monitorRect.Height;
                float u0 = Clamp01((src.X - _monitorRect.Left) / mw);
                float v0 = Clamp01((src.Y - _monitorRect.Top) / mh);
                float u1 = Clamp01((src.X + src.Width - _monitorRect.Left) / mw);
                float v1 = Clamp01((src.Y + src.Height - _monitorRect.Top) / mh);
                // After clamping, a region entirely off the monitor gives u1 = u0. The 0.0001
                // floor keeps the size non-zero, and the shader then samples a thin edge strip.
                Vector4 uv = new Vector4(u0, v0, Math.Max(0.0001f, u1 - u0), Math.Max(0.0001f, v1 - v0));
                _ctx.UpdateSubresource(ref uv, _cb);

                RenderFrame();

                _ctx.CopyResource(_rtTex, _staging);
                // The driver may pad each mapped row (RowPitch ≥ width × 4), so rows are copied
                // one by one into the packed buffer.
                DataBox box = _ctx.MapSubresource(_staging, 0, MapMode.Read, MapFlags.None);
                try
                {
                    int rowBytes = _outW * 4;
                    for (int y = 0; y < _outH; y++)
                        Marshal.Copy(IntPtr.Add(box.DataPointer, y * box.RowPitch), _cpuFrame, y * rowBytes, rowBytes);
                }
                finally
                {
                    _ctx.UnmapSubresource(_staging, 0);
                }
                // Set only after the full copy, so the bitmap methods never see a half-written
                // first frame.
                _haveFrame = true;
                _primed = false;
                return true;
            }
            finally
            {
                // The frame is released only when one was acquired, and always before the resource
                // is disposed. The next AcquireNextFrame expects the earlier frame to be released
                // already.
                if (desktop != null)
                {
                    try { _dup.ReleaseFrame(); } catch { }
                    desktop.Dispose();
                }
            }
        }

        private static float Clamp01(float v) { return v < 0 ? 0 : (v > 1 ? 1 : v); }

        /// <summary>桌面贴图复制 + SRV（格式和尺寸不变时复用）。</summary>
        private void EnsureSourceTexture(Texture2D tex)
        {
            Texture2DDescription desc = tex.Description;
            // Reused while format, width and height all match; a monitor change or a different
            // desktop format triggers a rebuild.
            if (_srcTex != null && _srcFormat == desc.Format && _srcTex.Description.Width == desc.Width && _srcTex.Description.Height == desc.Height) return;

            try { if (_srcView != null) { _srcView.Dispose(); _srcView = null; } } catch { }
            try { if (_srcTex != null) { _srcTex.Dispose(); _srcTex = null; } } catch { }

            _srcFormat = desc.Format;
            _srcTex = new Texture2D(_device, new Texture2DDescription
            {
                Width = desc.Width, Height = desc.Height, MipLevels = 1, ArraySize = 1,
                Format = desc.Format, SampleDescription = new SampleDescription(1, 0),
                Usage = ResourceUsage.Default, BindFlags = BindFlags.ShaderResource,
                CpuAccessFlags = CpuAccessFlags.None, OptionFlags = ResourceOptionFlags.None
            });
            _srcView = new ShaderResourceView(_device, _srcTex);
        }

        /// <summary>
        /// Draw(3, 0) runs with no vertex buffer or input layout. The vertex shader turns ids 0, 1,
        /// 2 into (-1,-1), (3,-1), (-1,3), one triangle covering the whole viewport. On screen its
        /// texture coordinates run 0..1, and UVRect maps them onto the crop.
        /// </summary>
        private void RenderFrame()
        {
            _ctx.InputAssembler.PrimitiveTopology = D3D.PrimitiveTopology.TriangleList;
            _ctx.VertexShader.Set(_vs);
            _ctx.PixelShader.Set(_ps);
            _ctx.PixelShader.SetConstantBuffer(0, _cb);
            _ctx.PixelShader.SetShaderResource(0, _srcView);
            _ctx.PixelShader.SetSampler(0, _sampler);
            _ctx.OutputMerger.SetRenderTargets(_rtView);
            _ctx.Rasterizer.State = _rasterizer;
            _ctx.Rasterizer.SetViewport(0f, 0f, _outW, _outH, 0f, 1f);
            _ctx.Draw(3, 0);
        }

        /// <summary>当前帧的位图：直接引用 CPU 缓冲，不拷贝。</summary>
        public Bitmap CreateFrameBitmap()
        {
            if (!_haveFrame || _bits == IntPtr.Zero) return null;
            // The bitmap wraps the pinned buffer directly, so its content changes on the next
            // successful Grab and it must not outlive Dispose. Format32bppRgb ignores the fourth
            // byte of each BGRA pixel.
            return new Bitmap(_outW, _outH, _stride, PixelFormat.Format32bppRgb, _bits);
        }

        public Bitmap CreatePreview(int targetWidth)
        {
            if (!_haveFrame || _bits == IntPtr.Zero) return null;

            int pw = Math.Max(1, targetWidth);
            // The height keeps the output aspect ratio: 1280×720 with a target width of 960 gives
            // 540.
            int ph = Math.Max(1, (int)Math.Round((double)_outH * pw / _outW));

            // The wrapper is disposed here; the returned preview is an independent copy the caller
            // owns and must dispose.
            using (var src = new Bitmap(_outW, _outH, _stride, PixelFormat.Format32bppRgb, _bits))
            {
                var preview = new Bitmap(pw, ph, PixelFormat.Format32bppRgb);
                using (var g = Graphics.FromImage(preview))
                {
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.Bilinear;
                    g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
                    g.DrawImage(src, new Rectangle(0, 0, pw, ph));
                }
                return preview;
            }
        }

        /// <summary>
        /// Always returns to output 0 and updates _monitorRect to match. The next Grab whose region
        /// is elsewhere moves it again through EnsureOutputFor. The source texture is kept and
        /// re-checked in EnsureSourceTexture.
        /// </summary>
        private void Recreate()
        {
            try { if (_dup != null) { _dup.Dispose(); _dup = null; } } catch { }
            try { if (_output1 != null) { _output1.Dispose(); _output1 = null; } } catch { }
            try { if (_output != null) { _output.Dispose(); _output = null; } } catch { }
            using (var dxgiDevice = _device.QueryInterface<SharpDX.DXGI.Device>())
            using (var adapter = dxgiDevice.Adapter)
            {
                _output = adapter.GetOutput(0);
                _monitorRect = ToRect(_output.Description.DesktopBounds);
                _output1 = _output.QueryInterface<Output1>();
                _dup = _output1.DuplicateOutput(_device);
                PrimeFrame();
            }
        }

        // ---------- 对象生命周期 ----------
        // 所有非托管句柄（D3D / DXGI 接口、staging 贴图、固定住的缓冲）全部在这里释放。

        public void Dispose()
        {
            // Repeated calls do nothing, and Grab returns false after this point.
            if (_disposed) return;
            _disposed = true;

            // ---- 先放重复输出 ----
            try { if (_dup != null) _dup.Dispose(); } catch { }
            try { if (_output1 != null) _output1.Dispose(); } catch { }
            try { if (_output != null) _output.Dispose(); } catch { }

            // ---- 渲染目标 / 着色器 / 采样器 ----
            try { if (_srcView != null) _srcView.Dispose(); } catch { }
            try { if (_srcTex != null) _srcTex.Dispose(); } catch { }
            try { if (_rtView != null) _rtView.Dispose(); } catch { }
            try { if (_rtTex != null) _rtTex.Dispose(); } catch { }
            try { if (_staging != null) _staging.Dispose(); } catch { }
            try { if (_vs != null) _vs.Dispose(); } catch { }
            try { if (_ps != null) _ps.Dispose(); } catch { }
            try { if (_sampler != null) _sampler.Dispose(); } catch { }
            try { if (_rasterizer != null) _rasterizer.Dispose(); } catch { }
            try { if (_cb != null) _cb.Dispose(); } catch { }

            // ---- 工厂 / 上下文 / 设备 ----
            try { if (_factory != null) _factory.Dispose(); } catch { }
            // ClearState unbinds the shaders, views and buffers from the pipeline before the
            // context and device are released.
            try { if (_ctx != null && !_ctx.IsDisposed) _ctx.ClearState(); } catch { }
            try { if (_ctx != null) _ctx.Dispose(); } catch { }
            try { if (_device != null) _device.Dispose(); } catch { }

            // ---- 固定住的 CPU 缓冲 ----
            try { if (_cpuHandle.IsAllocated) _cpuHandle.Free(); } catch { }
            _bits = IntPtr.Zero;
        }
    }
}
