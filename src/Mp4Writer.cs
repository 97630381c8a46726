/*
 * Writes one MP4 through a Media Foundation sink writer. Open creates the writer for the path
 * with an H.264 video stream fed NV12 at the output size, rate and bitrate and, when asked, an AAC
 * stream fed 16-bit PCM; MF picks the encoders, hardware ones too when the caller allows it.
 * WriteVideo and WriteAudio each wrap their bytes in one memory buffer and sample stamped in
 * 100 ns units. They come from the recording thread and the mixer thread, so every call on the
 * writer holds one lock, and Close finalizes the file once; anything written after that is
 * dropped.
 */
using System;
using System.Runtime.InteropServices;

namespace ScreenRec
{
    /// <summary>
    /// MP4 写入器（MF SinkWriter：H.264 + AAC）。
    /// </summary>
    internal sealed class Mp4Writer
    {
        /// <summary>
        /// Serializes WriteVideo, WriteAudio and Close against each other; Open does not take it.
        /// </summary>
        private readonly object _lock = new object();
        private IMFSinkWriter _writer;
        /// <summary>
        /// Minus one means the stream was never added. WriteAudio tests _audioStream &lt; 0, so
        /// audio is dropped when Open ran without audio or failed.
        /// </summary>
        private int _videoStream = -1, _audioStream = -1;
        /// <summary>
        /// _blockAlign is the bytes in one interleaved 16-bit frame, so stereo gives 4. _sampleRate
        /// divides in WriteAudio. Both stay 0 without audio, but WriteAudio returns before the
        /// division in that case.
        /// </summary>
        private int _blockAlign, _sampleRate;
        /// <summary>
        /// Only Close sets this, and nothing clears it, so an instance writes at most one file.
        /// </summary>
        private bool _closed;

        /// <summary>打开输出文件；失败抛异常（调用方转成提示）。</summary>
        public void Open(string path, int width, int height, int fps, int bitrate, bool audio,
            int sampleRate, int channels, bool hardware)
        {
            IMFAttributes attrs = null;
            try
            {
                MfApi.Check(MfApi.MFCreateAttributes(out attrs, 1), "创建编码属性");
                attrs.SetUINT32(ref MfApi.MF_READWRITE_ENABLE_HARDWARE_TRANSFORMS, hardware ? 1 : 0);
                // No byte stream is passed, so Media Foundation opens the path itself and picks
                // the container from the file extension.
                MfApi.Check(MfApi.MFCreateSinkWriterFromURL(path, IntPtr.Zero, attrs, out _writer), "创建 MP4 文件");

                // MF packs a frame size as width in the high 32 bits and height in the low 32. The
                // uint cast stops height from sign-extending into the width half. For example,
                // 1920×1080 becomes (1920 << 32) | 1080.
                long size = ((long)width << 32) | (uint)height;
                // The frame rate is the ratio fps/1 in the same packing, so 30 fps becomes (30 <<
                // 32) | 1.
                long rate = ((long)fps << 32) | 1u;
                IMFMediaType outType = NewType(MfApi.MFMediaType_Video, MfApi.MFVideoFormat_H264);
                IMFMediaType inType = NewType(MfApi.MFMediaType_Video, MfApi.MFVideoFormat_NV12);
                try
                {
                    // The bitrate goes only on the encoded output type, in bits per second.
                    outType.SetUINT32(ref MfApi.MF_MT_AVG_BITRATE, bitrate);
                    // Both types get identical geometry and rate, so each NV12 input frame matches
                    // one H.264 output frame.
                    foreach (IMFMediaType t in new[] { outType, inType })
                    {
                        t.SetUINT32(ref MfApi.MF_MT_INTERLACE_MODE, 2);      // MFVideoInterlace_Progressive
                        t.SetUINT64(ref MfApi.MF_MT_FRAME_SIZE, size);
                        t.SetUINT64(ref MfApi.MF_MT_FRAME_RATE, rate);
                        t.SetUINT64(ref MfApi.MF_MT_PIXEL_ASPECT_RATIO, (1L << 32) | 1);
                    }
                    // AddStream must come before SetInputMediaType, and both must come before
                    // BeginWriting. The returned index is what Write passes to WriteSample.
                    MfApi.Check(_writer.AddStream(outType, out _videoStream), "添加 H.264 视频流");
                    MfApi.Check(_writer.SetInputMediaType(_videoStream, inType, null), "设置视频输入格式");
                }
                finally { ComUtil.Release(outType); ComUtil.Release(inType); }

                if (audio)
                {
                    _sampleRate = sampleRate;
                    // Each 16-bit sample takes 2 bytes per channel, so mono gives 2 and stereo
                    // gives 4.
                    _blockAlign = channels * 2;
                    IMFMediaType aOut = NewType(MfApi.MFMediaType_Audio, MfApi.MFAudioFormat_AAC);
                    IMFMediaType aIn = NewType(MfApi.MFMediaType_Audio, MfApi.MFAudioFormat_PCM);
                    try
                    {
                        foreach (IMFMediaType t in new[] { aOut, aIn })
                        {
                            t.SetUINT32(ref MfApi.MF_MT_AUDIO_BITS_PER_SAMPLE, 16);
                            t.SetUINT32(ref MfApi.MF_MT_AUDIO_SAMPLES_PER_SECOND, sampleRate);
                            t.SetUINT32(ref MfApi.MF_MT_AUDIO_NUM_CHANNELS, channels);
                        }
                        aOut.SetUINT32(ref MfApi.MF_MT_AUDIO_AVG_BYTES_PER_SECOND, 24000);   // 192 kbps
                        aIn.SetUINT32(ref MfApi.MF_MT_AUDIO_BLOCK_ALIGNMENT, _blockAlign);
                        // For PCM input this is rate × block alignment, so 48000 Hz stereo gives
                        // 192000.
                        aIn.SetUINT32(ref MfApi.MF_MT_AUDIO_AVG_BYTES_PER_SECOND, sampleRate * _blockAlign);
                        MfApi.Check(_writer.AddStream(aOut, out _audioStream), "添加 AAC 音频流");
                        MfApi.Check(_writer.SetInputMediaType(_audioStream, aIn, null), "设置音频输入格式");
                    }
                    finally { ComUtil.Release(aOut); ComUtil.Release(aIn); }
                }
                // After this call no more streams can be added, and samples are accepted.
                MfApi.Check(_writer.BeginWriting(), "开始写入");
            }
            catch
            {
                // 打不开就什么都不留：放掉写入器，调用方不会再 Close 它。
                ComUtil.Release(_writer);
                // With _writer null, later writes return early and Close skips FinalizeWriting.
                _writer = null;
                throw;
            }
            finally { ComUtil.Release(attrs); }
        }

        /// <summary>
        /// The caller owns the returned type and must release it, as Open does in its finally
        /// blocks.
        /// </summary>
        private static IMFMediaType NewType(Guid major, Guid subtype)
        {
            IMFMediaType t;
            MfApi.Check(MfApi.MFCreateMediaType(out t), "创建媒体类型");
            t.SetGUID(ref MfApi.MF_MT_MAJOR_TYPE, ref major);
            t.SetGUID(ref MfApi.MF_MT_SUBTYPE, ref subtype);
            return t;
        }

        /// <summary>写一帧 NV12；ts、dur 为 100 纳秒单位。</summary>
        public void WriteVideo(byte[] nv12, long ts, long dur)
        {
            lock (_lock)
            {
                // The check sits inside the lock, so a write racing Close either finishes before
                // finalizing or is dropped.
                if (_closed || _writer == null) return;
                Write(_videoStream, nv12, nv12.Length, ts, dur);
            }
        }

        /// <summary>写一段 16 位 PCM（frames 帧，交错）；时长按采样率算。</summary>
        public void WriteAudio(byte[] pcm, int frames, long ts)
        {
            lock (_lock)
            {
                if (_closed || _writer == null || _audioStream < 0 || frames <= 0) return;
                // Only frames × _blockAlign bytes are sent, so pcm may be longer. Duration is
                // frames × 10^7 / rate in 100 ns units; for example, 480 frames at 48000 Hz gives
                // 100000, which is 10 ms. Multiplying in long before dividing avoids overflow and
                // truncation.
                Write(_audioStream, pcm, frames * _blockAlign, ts, frames * 10000000L / _sampleRate);
            }
        }

        /// <summary>
        /// Each call builds a fresh buffer and sample and drops this method's references in
        /// finally, even when a step throws.
        /// </summary>
        private void Write(int stream, byte[] data, int bytes, long ts, long dur)
        {
            IMFMediaBuffer buf = null;
            IMFSample sample = null;
            try
            {
                MfApi.Check(MfApi.MFCreateMemoryBuffer(bytes, out buf), "分配缓冲");
                IntPtr p; int max, cur;
                MfApi.Check(buf.Lock(out p, out max, out cur), "锁定缓冲");
                Marshal.Copy(data, 0, p, bytes);
                buf.Unlock();
                // Without this call the buffer's valid length stays 0 and the sample carries no
                // data.
                buf.SetCurrentLength(bytes);
                MfApi.Check(MfApi.MFCreateSample(out sample), "创建样本");
                sample.AddBuffer(buf);
                sample.SetSampleTime(ts);
                sample.SetSampleDuration(dur);
                MfApi.Check(_writer.WriteSample(stream, sample), "写入样本");
            }
            finally { ComUtil.Release(sample); ComUtil.Release(buf); }
        }

        /// <summary>收尾写完文件；重复调用无效果。</summary>
        public void Close()
        {
            lock (_lock)
            {
                if (_closed) return;
                // The flag is set before finalizing, so even if FinalizeWriting throws, later
                // writes are dropped and a second Close does nothing.
                _closed = true;
                if (_writer == null) return;
                try { _writer.FinalizeWriting(); }
                finally { ComUtil.Release(_writer); _writer = null; }
            }
        }
    }
}
