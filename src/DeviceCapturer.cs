/*
 * Records from a video capture device (capture card or camera) through Media Foundation. TryCreate
 * opens the device by its symbolic link with MFCreateDeviceSource and puts a source reader on it
 * that delivers RGB32 (the reader's video processing converts whatever the device sends). A
 * background thread reads samples synchronously and keeps only the newest frame; Grab scales that
 * frame into the output-size BGRA buffer and reports true only when a new one came since the last
 * Grab, so the engine repeats frames while the device is slower than the recording rate. List is
 * the device picker's source: each device's friendly name and symbolic link.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Threading;

namespace ScreenRec
{
    /// <summary>
    /// 采集卡/摄像头画面源（MF 设备源 + SourceReader，RGB32）。
    /// </summary>
    internal sealed class DeviceCapturer : IFrameProvider, IDisposable
    {
        /// <summary>设备列表里的一项。</summary>
        internal sealed class VideoDevice
        {
            public string Name;
            public string Link;
            public override string ToString() { return Name; }
        }

        private readonly int _outW, _outH;
        private IMFMediaSource _source;
        private IMFSourceReader _reader;
        private Thread _thread;
        private volatile bool _running;

        // 设备帧（最新一帧，自顶向下 BGRA）
        private readonly object _sync = new object();
        private int _srcW, _srcH, _srcStride;
        private byte[] _latest;
        private long _seq, _lastSeq;

        // 输出缓冲（固定住，Bits 直接指向它）
        private readonly byte[] _out;
        private GCHandle _outHandle;
        private IntPtr _bits;
        private bool _haveFrame;

        public IntPtr Bits { get { return _bits; } }
        public int Stride { get { return _outW * 4; } }
        public int Width { get { return _outW; } }
        public int Height { get { return _outH; } }
        public string Mode { get { return "Device"; } }

        private DeviceCapturer(int outW, int outH)
        {
            _outW = Math.Max(16, outW & ~1);
            _outH = Math.Max(16, outH & ~1);
            _out = new byte[_outW * _outH * 4];
            _outHandle = GCHandle.Alloc(_out, GCHandleType.Pinned);
            _bits = _outHandle.AddrOfPinnedObject();
        }

        /// <summary>按符号链接打开设备；失败返回 null 并给出原因。</summary>
        public static DeviceCapturer TryCreate(string link, int outW, int outH, out string error)
        {
            error = null;
            DeviceCapturer c = null;
            try
            {
                c = new DeviceCapturer(outW, outH);
                c.Open(link);
                return c;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                if (c != null) c.Dispose();
                return null;
            }
        }

        private void Open(string link)
        {
            IMFAttributes attrs = null, readerAttrs = null;
            IMFMediaType type = null, current = null;
            try
            {
                MfApi.Check(MfApi.MFCreateAttributes(out attrs, 2), "创建设备属性");
                attrs.SetGUID(ref MfApi.MF_DEVSOURCE_ATTRIBUTE_SOURCE_TYPE, ref MfApi.MF_DEVSOURCE_ATTRIBUTE_SOURCE_TYPE_VIDCAP_GUID);
                attrs.SetString(ref MfApi.MF_DEVSOURCE_ATTRIBUTE_SOURCE_TYPE_VIDCAP_SYMBOLIC_LINK, link);
                MfApi.Check(MfApi.MFCreateDeviceSource(attrs, out _source), "打开设备");

                MfApi.Check(MfApi.MFCreateAttributes(out readerAttrs, 1), "创建读取属性");
                readerAttrs.SetUINT32(ref MfApi.MF_SOURCE_READER_ENABLE_VIDEO_PROCESSING, 1);
                MfApi.Check(MfApi.MFCreateSourceReaderFromMediaSource(_source, readerAttrs, out _reader), "创建读取器");

                MfApi.Check(MfApi.MFCreateMediaType(out type), "创建媒体类型");
                type.SetGUID(ref MfApi.MF_MT_MAJOR_TYPE, ref MfApi.MFMediaType_Video);
                type.SetGUID(ref MfApi.MF_MT_SUBTYPE, ref MfApi.MFVideoFormat_RGB32);
                MfApi.Check(_reader.SetCurrentMediaType(MfApi.MF_SOURCE_READER_FIRST_VIDEO_STREAM, IntPtr.Zero, type), "设置 RGB32 输出");
                MfApi.Check(_reader.GetCurrentMediaType(MfApi.MF_SOURCE_READER_FIRST_VIDEO_STREAM, out current), "读取画面格式");
                long size;
                MfApi.Check(current.GetUINT64(ref MfApi.MF_MT_FRAME_SIZE, out size), "读取画面尺寸");
                _srcW = (int)(size >> 32);
                _srcH = (int)(size & 0xFFFFFFFF);
                // 没有 MF_MT_DEFAULT_STRIDE 时按紧凑的自顶向下行处理；负值表示自底向上。
                int stride;
                _srcStride = current.GetUINT32(ref MfApi.MF_MT_DEFAULT_STRIDE, out stride) >= 0 && stride != 0 ? stride : _srcW * 4;
                if (_srcW <= 0 || _srcH <= 0) throw new InvalidOperationException("设备画面尺寸无效");
                _latest = new byte[_srcW * _srcH * 4];
            }
            finally
            {
                ComUtil.Release(current); ComUtil.Release(type);
                ComUtil.Release(readerAttrs); ComUtil.Release(attrs);
            }
            _running = true;
            _thread = new Thread(ReadLoop) { IsBackground = true, Name = "DeviceCapture" };
            _thread.Start();
        }

        /// <summary>同步读样本，只保留最新一帧；出错或流结束就停。</summary>
        private void ReadLoop()
        {
            int rowBytes = _srcW * 4;
            while (_running)
            {
                IMFSample sample = null;
                IMFMediaBuffer buf = null;
                try
                {
                    int index, flags; long ts;
                    if (_reader.ReadSample(MfApi.MF_SOURCE_READER_FIRST_VIDEO_STREAM, 0, out index, out flags, out ts, out sample) < 0) break;
                    if ((flags & (MfApi.MF_SOURCE_READERF_ERROR | MfApi.MF_SOURCE_READERF_ENDOFSTREAM)) != 0) break;
                    if (sample == null) continue;
                    if (sample.ConvertToContiguousBuffer(out buf) < 0) continue;
                    IntPtr p; int max, len;
                    if (buf.Lock(out p, out max, out len) < 0) continue;
                    try
                    {
                        if (len < Math.Abs(_srcStride) * (_srcH - 1) + rowBytes) continue;
                        lock (_sync)
                        {
                            // 自底向上的帧从最后一行开始，逐行翻成自顶向下。
                            long first = _srcStride < 0 ? (long)-_srcStride * (_srcH - 1) : 0;
                            for (int y = 0; y < _srcH; y++)
                                Marshal.Copy(new IntPtr(p.ToInt64() + first + (long)y * _srcStride), _latest, y * rowBytes, rowBytes);
                            _seq++;
                        }
                    }
                    finally { buf.Unlock(); }
                }
                catch { break; }
                finally { ComUtil.Release(buf); ComUtil.Release(sample); }
            }
        }

        /// <summary>有新帧时缩放到输出缓冲并返回 true；源矩形不参与。</summary>
        public bool Grab(Rectangle src, bool drawCursor)
        {
            lock (_sync)
            {
                if (_bits == IntPtr.Zero || _seq == _lastSeq) return false;
                _lastSeq = _seq;
                GCHandle h = GCHandle.Alloc(_latest, GCHandleType.Pinned);
                try
                {
                    using (var from = new Bitmap(_srcW, _srcH, _srcW * 4, PixelFormat.Format32bppRgb, h.AddrOfPinnedObject()))
                    using (var to = new Bitmap(_outW, _outH, Stride, PixelFormat.Format32bppRgb, _bits))
                    using (Graphics g = Graphics.FromImage(to))
                    {
                        g.InterpolationMode = InterpolationMode.Bilinear;
                        g.PixelOffsetMode = PixelOffsetMode.Half;
                        g.DrawImage(from, new Rectangle(0, 0, _outW, _outH));
                    }
                }
                finally { h.Free(); }
                _haveFrame = true;
                return true;
            }
        }

        public Bitmap CreateFrameBitmap()
        {
            if (!_haveFrame || _bits == IntPtr.Zero) return null;
            return new Bitmap(_outW, _outH, Stride, PixelFormat.Format32bppRgb, _bits);
        }

        public Bitmap CreatePreview(int targetWidth)
        {
            lock (_sync)
            {
                if (!_haveFrame || _bits == IntPtr.Zero) return null;
                int tw = Math.Max(1, targetWidth);
                int th = Math.Max(1, (int)Math.Round(_outH * (double)tw / _outW));
                using (var src = new Bitmap(_outW, _outH, Stride, PixelFormat.Format32bppRgb, _bits))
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
            _running = false;
            try { if (_source != null) _source.Shutdown(); } catch { }
            try { if (_thread != null) _thread.Join(1000); } catch { }
            ComUtil.Release(_reader); _reader = null;
            ComUtil.Release(_source); _source = null;
            lock (_sync)
            {
                if (_outHandle.IsAllocated) _outHandle.Free();
                _bits = IntPtr.Zero;
            }
        }

        /// <summary>列出视频采集设备（名称 + 符号链接）。</summary>
        public static List<VideoDevice> List()
        {
            var list = new List<VideoDevice>();
            IMFAttributes attrs = null;
            IntPtr array = IntPtr.Zero;
            int count = 0;
            try
            {
                if (!RecordingEngine.EnsureMediaFoundation()) return list;
                MfApi.Check(MfApi.MFCreateAttributes(out attrs, 1), "创建设备属性");
                attrs.SetGUID(ref MfApi.MF_DEVSOURCE_ATTRIBUTE_SOURCE_TYPE, ref MfApi.MF_DEVSOURCE_ATTRIBUTE_SOURCE_TYPE_VIDCAP_GUID);
                MfApi.Check(MfApi.MFEnumDeviceSources(attrs, out array, out count), "枚举采集设备");
                for (int i = 0; i < count; i++)
                {
                    IntPtr p = Marshal.ReadIntPtr(array, i * IntPtr.Size);
                    // IMFActivate 继承 IMFAttributes，名称和链接都是它的属性。
                    var a = (IMFAttributes)Marshal.GetObjectForIUnknown(p);
                    Marshal.Release(p);
                    try
                    {
                        string name = ReadString(a, MfApi.MF_DEVSOURCE_ATTRIBUTE_FRIENDLY_NAME);
                        string link = ReadString(a, MfApi.MF_DEVSOURCE_ATTRIBUTE_SOURCE_TYPE_VIDCAP_SYMBOLIC_LINK);
                        if (link != null) list.Add(new VideoDevice { Name = name ?? link, Link = link });
                    }
                    finally { ComUtil.Release(a); }
                }
            }
            catch { }
            finally
            {
                if (array != IntPtr.Zero) Marshal.FreeCoTaskMem(array);
                ComUtil.Release(attrs);
            }
            return list;
        }

        private static string ReadString(IMFAttributes a, Guid key)
        {
            IntPtr s; int len;
            if (a.GetAllocatedString(ref key, out s, out len) < 0 || s == IntPtr.Zero) return null;
            try { return Marshal.PtrToStringUni(s, len); }
            finally { Marshal.FreeCoTaskMem(s); }
        }
    }
}
