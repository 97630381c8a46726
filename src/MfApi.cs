/*
 * Media Foundation interop for the engine, Mp4Writer and DeviceCapturer: start-up and shutdown,
 * the factory functions of mfplat, mfreadwrite and mf, the attribute and media-type GUIDs they set,
 * and the interfaces they call. COM cannot inherit a vtable in .NET, so IMFMediaType and
 * IMFSample repeat IMFAttributes' thirty methods before their own; every interface keeps the
 * Windows SDK's vtable order (mfobjects.h, mfreadwrite.h, mfidl.h) up to the last method called,
 * and returns the raw HRESULT.
 */
using System;
using System.Runtime.InteropServices;

namespace ScreenRec
{
    /// <summary>
    /// MFStartup must succeed before any other call here. Each successful MFStartup needs exactly
    /// one MFShutdown after all objects are released. Every function returns an HRESULT, which
    /// callers pass to Check.
    /// </summary>
    internal static class MfApi
    {
        [DllImport("mfplat.dll")] public static extern int MFStartup(int version, int flags);
        [DllImport("mfplat.dll")] public static extern int MFShutdown();
        /// <summary>
        /// initialSize is only a capacity hint; the store grows as items are set.
        /// </summary>
        [DllImport("mfplat.dll")] public static extern int MFCreateAttributes(out IMFAttributes attributes, int initialSize);
        [DllImport("mfplat.dll")] public static extern int MFCreateMediaType(out IMFMediaType type);
        [DllImport("mfplat.dll")] public static extern int MFCreateSample(out IMFSample sample);
        /// <summary>
        /// The new buffer starts with a current length of 0. After writing through Lock,
        /// SetCurrentLength must be given the number of bytes written, or the sample carries no
        /// data.
        /// </summary>
        [DllImport("mfplat.dll")] public static extern int MFCreateMemoryBuffer(int maxLength, out IMFMediaBuffer buffer);
        /// <summary>
        /// Passing IntPtr.Zero as byteStream makes the writer create the file at url itself,
        /// choosing the container from the extension, such as .mp4.
        /// </summary>
        [DllImport("mfreadwrite.dll")]
        public static extern int MFCreateSinkWriterFromURL([MarshalAs(UnmanagedType.LPWStr)] string url,
            IntPtr byteStream, IMFAttributes attributes, out IMFSinkWriter writer);
        [DllImport("mfreadwrite.dll")]
        public static extern int MFCreateSourceReaderFromMediaSource(IMFMediaSource source, IMFAttributes attributes,
            out IMFSourceReader reader);
        /// <summary>activates 是 IMFActivate* 数组（CoTaskMem），每个元素和数组都要调用方释放。</summary>
        [DllImport("mf.dll")] public static extern int MFEnumDeviceSources(IMFAttributes attributes, out IntPtr activates, out int count);
        /// <summary>
        /// For a video device, the attributes need the source type and that device's symbolic link,
        /// as read from an enumerated activation object.
        /// </summary>
        [DllImport("mf.dll")] public static extern int MFCreateDeviceSource(IMFAttributes attributes, out IMFMediaSource source);

        // ---- 主类型 / 子类型 ----
        public static Guid MFMediaType_Video = new Guid("73646976-0000-0010-8000-00AA00389B71");
        /// <summary>
        /// These GUID fields are not readonly because the interfaces take keys by ref. C# rejects a
        /// readonly static field as a ref argument outside a static constructor. They must still
        /// never be assigned.
        /// </summary>
        public static Guid MFMediaType_Audio = new Guid("73647561-0000-0010-8000-00AA00389B71");
        /// <summary>
        /// Subtype values are stored under MF_MT_SUBTYPE, while the major type is stored under
        /// MF_MT_MAJOR_TYPE.
        /// </summary>
        public static Guid MFVideoFormat_H264 = new Guid("34363248-0000-0010-8000-00AA00389B71");
        public static Guid MFVideoFormat_NV12 = new Guid("3231564E-0000-0010-8000-00AA00389B71");
        public static Guid MFVideoFormat_RGB32 = new Guid("00000016-0000-0010-8000-00AA00389B71");
        public static Guid MFAudioFormat_AAC = new Guid("00001610-0000-0010-8000-00AA00389B71");
        /// <summary>
        /// PCM describes uncompressed audio and is used as an input type. AAC describes an encoded
        /// stream.
        /// </summary>
        public static Guid MFAudioFormat_PCM = new Guid("00000001-0000-0010-8000-00AA00389B71");

        // ---- 媒体类型属性 ----
        public static Guid MF_MT_MAJOR_TYPE = new Guid("48EBA18E-F8C9-4687-BF11-0A74C9F96A8F");
        public static Guid MF_MT_SUBTYPE = new Guid("F7E34C9A-42E8-4714-B74B-CB29D72C35E5");
        /// <summary>
        /// The bitrate is a UINT32 in bits per second, so 8 Mbps is stored as 8000000.
        /// </summary>
        public static Guid MF_MT_AVG_BITRATE = new Guid("20332624-FB0D-4D9E-BD0D-CBF6786C102E");
        /// <summary>
        /// The value is an MFVideoInterlaceMode; progressive frames use 2.
        /// </summary>
        public static Guid MF_MT_INTERLACE_MODE = new Guid("E2724BB8-E676-4806-B4B2-A8D6EFB44CCD");
        /// <summary>
        /// Frame size is a UINT64 with width in the high 32 bits and height in the low 32 bits. For
        /// 1920 by 1080 the value is (1920L &lt;&lt; 32) | 1080.
        /// </summary>
        public static Guid MF_MT_FRAME_SIZE = new Guid("1652C33D-D6B2-4012-B834-72030849A37D");
        /// <summary>
        /// Frame rate packs numerator high and denominator low, so 30 fps is (30L &lt;&lt; 32) | 1.
        /// Pixel aspect ratio uses the same packing, so square pixels are (1L &lt;&lt; 32) | 1.
        /// </summary>
        public static Guid MF_MT_FRAME_RATE = new Guid("C459A2E8-3D2C-4E44-B132-FEE5156C7BB0");
        public static Guid MF_MT_PIXEL_ASPECT_RATIO = new Guid("C6376A1E-8D0A-4027-BE45-6D9A0AD39BB6");
        /// <summary>
        /// The stride is bytes per row, stored as a UINT32 that holds a signed value. A top-down
        /// 32-bit row 1920 pixels wide is 1920 × 4 = 7680. A negative value marks bottom-up rows.
        /// </summary>
        public static Guid MF_MT_DEFAULT_STRIDE = new Guid("644B4E48-1E02-4516-B0EB-C01CA9D49AC6");
        public static Guid MF_MT_AUDIO_BITS_PER_SAMPLE = new Guid("F2DEB57F-40FA-4764-AA33-ED4F2D1FF669");
        public static Guid MF_MT_AUDIO_SAMPLES_PER_SECOND = new Guid("5FAEEAE7-0290-4C31-9E8A-C534F68D9DBA");
        public static Guid MF_MT_AUDIO_NUM_CHANNELS = new Guid("37E48BF5-645E-4C5B-89DE-ADA9E29B696A");
        /// <summary>
        /// For PCM, block alignment is channels × bits ÷ 8 and bytes per second is rate ×
        /// alignment. At 48000 Hz, stereo, 16-bit, that gives 4 and 192000.
        /// </summary>
        public static Guid MF_MT_AUDIO_AVG_BYTES_PER_SECOND = new Guid("1AAB75C8-CFEF-451C-AB95-AC034B8E1731");
        public static Guid MF_MT_AUDIO_BLOCK_ALIGNMENT = new Guid("322DE230-9EEB-43BD-AB7A-FF412251541D");

        // ---- 读写器 / 设备源属性 ----
        public static Guid MF_READWRITE_ENABLE_HARDWARE_TRANSFORMS = new Guid("A634A91C-822B-41B9-A494-4DE4643612B0");
        /// <summary>
        /// A non-zero UINT32 lets the source reader convert the device's native format into the
        /// requested subtype.
        /// </summary>
        public static Guid MF_SOURCE_READER_ENABLE_VIDEO_PROCESSING = new Guid("FB394F3D-CCF1-42EE-BBB3-F9B845D5681D");
        /// <summary>
        /// This key is set to the VIDCAP value before MFEnumDeviceSources so that only video
        /// capture devices are listed.
        /// </summary>
        public static Guid MF_DEVSOURCE_ATTRIBUTE_SOURCE_TYPE = new Guid("C60AC5FE-252A-478F-A0EF-BC8FA5F7CAD3");
        public static Guid MF_DEVSOURCE_ATTRIBUTE_SOURCE_TYPE_VIDCAP_GUID = new Guid("8AC3587A-4AE7-42D8-99E0-0A6013EEF90F");
        /// <summary>
        /// The symbolic link identifies one device across calls. The friendly name is only for
        /// display; read it with GetAllocatedString and free it with Marshal.FreeCoTaskMem.
        /// </summary>
        public static Guid MF_DEVSOURCE_ATTRIBUTE_SOURCE_TYPE_VIDCAP_SYMBOLIC_LINK = new Guid("58F0AAD8-22BF-4F8A-BB3D-D2C4978C6E2F");
        public static Guid MF_DEVSOURCE_ATTRIBUTE_FRIENDLY_NAME = new Guid("60D0E559-52F8-4FA2-BBCE-ACDB34A8EC01");

        /// <summary>
        /// The SDK value 0xFFFFFFFC does not fit in an int, so unchecked stores it as -4.
        /// </summary>
        public const int MF_SOURCE_READER_FIRST_VIDEO_STREAM = unchecked((int)0xFFFFFFFC);
        /// <summary>
        /// These are bits in ReadSample's streamFlags and are tested with a bitwise AND, because
        /// more than one can be set at once.
        /// </summary>
        public const int MF_SOURCE_READERF_ERROR = 0x1;
        public const int MF_SOURCE_READERF_ENDOFSTREAM = 0x2;

        /// <summary>HRESULT 失败时抛出带说明的异常。</summary>
        public static void Check(int hr, string what)
        {
            // Only negative HRESULTs, those with the top bit set, count as failure, so S_FALSE and
            // other positive codes pass. X8 prints the int's two's-complement form, so the message
            // shows the usual eight hex digits.
            if (hr < 0) throw new InvalidOperationException(what + "失败 (0x" + hr.ToString("X8") + ")");
        }
    }

    /// <summary>
    /// UINT32 and UINT64 values appear here as int and long. A UINT32 above 2147483647 therefore
    /// reads back as negative. The IntPtr value parameters point to a PROPVARIANT that the caller
    /// owns.
    /// </summary>
    [ComImport, Guid("2CD2D921-C447-44A7-A13C-4ADABFC247E3"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IMFAttributes
    {
        [PreserveSig] int GetItem(ref Guid key, IntPtr value);
        [PreserveSig] int GetItemType(ref Guid key, out int type);
        [PreserveSig] int CompareItem(ref Guid key, IntPtr value, out bool result);
        [PreserveSig] int Compare(IntPtr theirs, int matchType, out bool result);
        [PreserveSig] int GetUINT32(ref Guid key, out int value);
        /// <summary>
        /// To unpack a packed pair, take width as (int)(v &gt;&gt; 32) and height as (int)(v &amp;
        /// 0xFFFFFFFF); 0x0000078000000438 gives 1920 and 1080.
        /// </summary>
        [PreserveSig] int GetUINT64(ref Guid key, out long value);
        [PreserveSig] int GetDouble(ref Guid key, out double value);
        [PreserveSig] int GetGUID(ref Guid key, out Guid value);
        [PreserveSig] int GetStringLength(ref Guid key, out int length);
        [PreserveSig] int GetString(ref Guid key, IntPtr buffer, int size, out int length);
        /// <summary>
        /// The returned length leaves out the terminator. The string is allocated by COM and must
        /// be freed with Marshal.FreeCoTaskMem.
        /// </summary>
        [PreserveSig] int GetAllocatedString(ref Guid key, out IntPtr value, out int length);
        [PreserveSig] int GetBlobSize(ref Guid key, out int size);
        [PreserveSig] int GetBlob(ref Guid key, IntPtr buffer, int size, out int blobSize);
        [PreserveSig] int GetAllocatedBlob(ref Guid key, out IntPtr buffer, out int size);
        [PreserveSig] int GetUnknown(ref Guid key, ref Guid iid, out IntPtr obj);
        [PreserveSig] int SetItem(ref Guid key, IntPtr value);
        [PreserveSig] int DeleteItem(ref Guid key);
        [PreserveSig] int DeleteAllItems();
        [PreserveSig] int SetUINT32(ref Guid key, int value);
        [PreserveSig] int SetUINT64(ref Guid key, long value);
        [PreserveSig] int SetDouble(ref Guid key, double value);
        [PreserveSig] int SetGUID(ref Guid key, ref Guid value);
        /// <summary>
        /// The string is marshalled as a temporary UTF-16 copy for the duration of the call.
        /// </summary>
        [PreserveSig] int SetString(ref Guid key, [MarshalAs(UnmanagedType.LPWStr)] string value);
        [PreserveSig] int SetBlob(ref Guid key, IntPtr buffer, int size);
        [PreserveSig] int SetUnknown(ref Guid key, IntPtr unknown);
        [PreserveSig] int LockStore();
        [PreserveSig] int UnlockStore();
        [PreserveSig] int GetCount(out int count);
        [PreserveSig] int GetItemByIndex(int index, out Guid key, IntPtr value);
        [PreserveSig] int CopyAllItems(IntPtr dest);
    }

    /// <summary>
    /// Only the inherited attribute methods are declared. Any IMFMediaType-specific method would
    /// have to be appended after CopyAllItems, in SDK order, before it could be called.
    /// </summary>
    [ComImport, Guid("44AE0FA8-EA31-4109-8D2E-4CAE4997C555"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IMFMediaType
    {
        [PreserveSig] int GetItem(ref Guid key, IntPtr value);
        [PreserveSig] int GetItemType(ref Guid key, out int type);
        [PreserveSig] int CompareItem(ref Guid key, IntPtr value, out bool result);
        [PreserveSig] int Compare(IntPtr theirs, int matchType, out bool result);
        [PreserveSig] int GetUINT32(ref Guid key, out int value);
        [PreserveSig] int GetUINT64(ref Guid key, out long value);
        [PreserveSig] int GetDouble(ref Guid key, out double value);
        [PreserveSig] int GetGUID(ref Guid key, out Guid value);
        [PreserveSig] int GetStringLength(ref Guid key, out int length);
        [PreserveSig] int GetString(ref Guid key, IntPtr buffer, int size, out int length);
        [PreserveSig] int GetAllocatedString(ref Guid key, out IntPtr value, out int length);
        [PreserveSig] int GetBlobSize(ref Guid key, out int size);
        [PreserveSig] int GetBlob(ref Guid key, IntPtr buffer, int size, out int blobSize);
        [PreserveSig] int GetAllocatedBlob(ref Guid key, out IntPtr buffer, out int size);
        [PreserveSig] int GetUnknown(ref Guid key, ref Guid iid, out IntPtr obj);
        [PreserveSig] int SetItem(ref Guid key, IntPtr value);
        [PreserveSig] int DeleteItem(ref Guid key);
        [PreserveSig] int DeleteAllItems();
        [PreserveSig] int SetUINT32(ref Guid key, int value);
        [PreserveSig] int SetUINT64(ref Guid key, long value);
        [PreserveSig] int SetDouble(ref Guid key, double value);
        [PreserveSig] int SetGUID(ref Guid key, ref Guid value);
        [PreserveSig] int SetString(ref Guid key, [MarshalAs(UnmanagedType.LPWStr)] string value);
        [PreserveSig] int SetBlob(ref Guid key, IntPtr buffer, int size);
        [PreserveSig] int SetUnknown(ref Guid key, IntPtr unknown);
        [PreserveSig] int LockStore();
        [PreserveSig] int UnlockStore();
        [PreserveSig] int GetCount(out int count);
        [PreserveSig] int GetItemByIndex(int index, out Guid key, IntPtr value);
        [PreserveSig] int CopyAllItems(IntPtr dest);
    }

    [ComImport, Guid("C40A00F2-B93A-4D80-AE8C-5A1C634F58E4"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IMFSample
    {
        [PreserveSig] int GetItem(ref Guid key, IntPtr value);
        [PreserveSig] int GetItemType(ref Guid key, out int type);
        [PreserveSig] int CompareItem(ref Guid key, IntPtr value, out bool result);
        [PreserveSig] int Compare(IntPtr theirs, int matchType, out bool result);
        [PreserveSig] int GetUINT32(ref Guid key, out int value);
        [PreserveSig] int GetUINT64(ref Guid key, out long value);
        [PreserveSig] int GetDouble(ref Guid key, out double value);
        [PreserveSig] int GetGUID(ref Guid key, out Guid value);
        [PreserveSig] int GetStringLength(ref Guid key, out int length);
        [PreserveSig] int GetString(ref Guid key, IntPtr buffer, int size, out int length);
        [PreserveSig] int GetAllocatedString(ref Guid key, out IntPtr value, out int length);
        [PreserveSig] int GetBlobSize(ref Guid key, out int size);
        [PreserveSig] int GetBlob(ref Guid key, IntPtr buffer, int size, out int blobSize);
        [PreserveSig] int GetAllocatedBlob(ref Guid key, out IntPtr buffer, out int size);
        [PreserveSig] int GetUnknown(ref Guid key, ref Guid iid, out IntPtr obj);
        [PreserveSig] int SetItem(ref Guid key, IntPtr value);
        [PreserveSig] int DeleteItem(ref Guid key);
        [PreserveSig] int DeleteAllItems();
        [PreserveSig] int SetUINT32(ref Guid key, int value);
        [PreserveSig] int SetUINT64(ref Guid key, long value);
        [PreserveSig] int SetDouble(ref Guid key, double value);
        [PreserveSig] int SetGUID(ref Guid key, ref Guid value);
        [PreserveSig] int SetString(ref Guid key, [MarshalAs(UnmanagedType.LPWStr)] string value);
        [PreserveSig] int SetBlob(ref Guid key, IntPtr buffer, int size);
        [PreserveSig] int SetUnknown(ref Guid key, IntPtr unknown);
        [PreserveSig] int LockStore();
        [PreserveSig] int UnlockStore();
        [PreserveSig] int GetCount(out int count);
        [PreserveSig] int GetItemByIndex(int index, out Guid key, IntPtr value);
        [PreserveSig] int CopyAllItems(IntPtr dest);
        [PreserveSig] int GetSampleFlags(out int flags);
        [PreserveSig] int SetSampleFlags(int flags);
        /// <summary>
        /// Times are in 100-nanosecond units. At 30 fps, frame 3 starts at 3 × 10000000 ÷ 30 =
        /// 1000000, and each frame lasts 333333.
        /// </summary>
        [PreserveSig] int GetSampleTime(out long time);
        [PreserveSig] int SetSampleTime(long time);
        [PreserveSig] int GetSampleDuration(out long duration);
        [PreserveSig] int SetSampleDuration(long duration);
        [PreserveSig] int GetBufferCount(out int count);
        [PreserveSig] int GetBufferByIndex(int index, out IMFMediaBuffer buffer);
        /// <summary>
        /// The result is one buffer holding all the sample's data. If the sample has a single
        /// buffer, that buffer itself comes back.
        /// </summary>
        [PreserveSig] int ConvertToContiguousBuffer(out IMFMediaBuffer buffer);
        [PreserveSig] int AddBuffer(IMFMediaBuffer buffer);
    }

    /// <summary>
    /// Lock's pointer is valid only until Unlock, and every successful Lock needs one Unlock, even
    /// on error paths. maxLength is the capacity and currentLength the bytes of valid data.
    /// </summary>
    [ComImport, Guid("045FA593-8799-42B8-BC8D-8968C6453507"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IMFMediaBuffer
    {
        [PreserveSig] int Lock(out IntPtr buffer, out int maxLength, out int currentLength);
        [PreserveSig] int Unlock();
        [PreserveSig] int GetCurrentLength(out int length);
        [PreserveSig] int SetCurrentLength(int length);
        [PreserveSig] int GetMaxLength(out int length);
    }

    /// <summary>
    /// The calls must go in this order: AddStream with the output type, SetInputMediaType on the
    /// same index, BeginWriting, WriteSample for each sample, and finally FinalizeWriting. Without
    /// the final call the file is left incomplete.
    /// </summary>
    [ComImport, Guid("3137F1CD-FE5E-4805-A5D8-FB477448CB3D"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IMFSinkWriter
    {
        [PreserveSig] int AddStream(IMFMediaType targetType, out int streamIndex);
        /// <summary>
        /// encodingParameters may be null when no encoder settings are given.
        /// </summary>
        [PreserveSig] int SetInputMediaType(int streamIndex, IMFMediaType inputType, IMFAttributes encodingParameters);
        [PreserveSig] int BeginWriting();
        [PreserveSig] int WriteSample(int streamIndex, IMFSample sample);
        /// <summary>
        /// SendStreamTick marks a gap in a stream at timestamp, in 100-nanosecond units, for a
        /// stretch where no samples are written.
        /// </summary>
        [PreserveSig] int SendStreamTick(int streamIndex, long timestamp);
        [PreserveSig] int PlaceMarker(int streamIndex, IntPtr context);
        [PreserveSig] int NotifyEndOfSegment(int streamIndex);
        /// <summary>
        /// Flush discards the samples still queued for that stream instead of writing them.
        /// </summary>
        [PreserveSig] int Flush(int streamIndex);
        /// <summary>IMFSinkWriter::Finalize（改名避开 object.Finalize）。</summary>
        [PreserveSig] int FinalizeWriting();
    }

    /// <summary>IMFMediaEventGenerator 的四个方法在前，Shutdown 是第十个。</summary>
    [ComImport, Guid("279A808D-AEC7-40C8-9C6B-A6B492C78A66"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IMFMediaSource
    {
        [PreserveSig] int GetEvent(int flags, out IntPtr ev);
        [PreserveSig] int BeginGetEvent(IntPtr callback, IntPtr state);
        [PreserveSig] int EndGetEvent(IntPtr result, out IntPtr ev);
        [PreserveSig] int QueueEvent(int type, ref Guid extendedType, int status, IntPtr value);
        [PreserveSig] int GetCharacteristics(out int characteristics);
        [PreserveSig] int CreatePresentationDescriptor(out IntPtr descriptor);
        [PreserveSig] int Start(IntPtr descriptor, ref Guid timeFormat, IntPtr startPosition);
        [PreserveSig] int Stop();
        [PreserveSig] int Pause();
        /// <summary>
        /// Shutdown releases the device. After it, the source fails every further call.
        /// </summary>
        [PreserveSig] int Shutdown();
    }

    [ComImport, Guid("70AE66F2-C809-4E4F-8915-BDCB406B7993"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IMFSourceReader
    {
        [PreserveSig] int GetStreamSelection(int streamIndex, out bool selected);
        [PreserveSig] int SetStreamSelection(int streamIndex, bool selected);
        [PreserveSig] int GetNativeMediaType(int streamIndex, int typeIndex, out IMFMediaType type);
        [PreserveSig] int GetCurrentMediaType(int streamIndex, out IMFMediaType type);
        /// <summary>
        /// reserved must be IntPtr.Zero. The type may give only major type and subtype, which the
        /// reader then fills in from the native type.
        /// </summary>
        [PreserveSig] int SetCurrentMediaType(int streamIndex, IntPtr reserved, IMFMediaType type);
        [PreserveSig] int SetCurrentPosition(ref Guid timeFormat, IntPtr position);
        /// <summary>
        /// In synchronous mode this blocks until something arrives. Success can still return a null
        /// sample, for example at end of stream or on a gap, so check the HRESULT, then
        /// streamFlags, then sample. The timestamp is in 100-nanosecond units.
        /// </summary>
        [PreserveSig] int ReadSample(int streamIndex, int controlFlags, out int actualStreamIndex, out int streamFlags,
            out long timestamp, out IMFSample sample);
    }
}
