/*
 * Everything one recording session needs, filled in by the main window (or a caller of its own)
 * and handed to RecordingEngine.Start. The engine reads it on its own thread, so a caller builds a
 * new instance per session instead of changing one under way.
 */
using System;
using System.Drawing;

namespace ScreenRec
{
    /// <summary>一次录制的全部设置。</summary>
    internal sealed class RecordOptions
    {
        /// <summary>MP4 路径；分段时第二段起插入 _p2/_p3…</summary>
        public string OutputPath;
        /// <summary>录制区域（屏幕坐标）；录窗口时是窗口开始录制时的位置。</summary>
        public Rectangle SourceRect;
        /// <summary>"low" / "medium" / "high"，决定输出尺寸和码率。</summary>
        public string Quality = "medium";
        public int Fps = 30;
        public bool CaptureSystemAudio;
        public bool CaptureMicrophone;
        /// <summary>null = 系统默认设备</summary>
        public AudioDeviceInfo SystemAudioDevice;
        public AudioDeviceInfo MicrophoneDevice;
        public bool HardwareEncode;
        /// <summary>采集卡/摄像头的符号链接；设了就只从设备录。</summary>
        public string CaptureDeviceLink;
        /// <summary>要录的窗口；IntPtr.Zero = 录屏幕区域。</summary>
        public IntPtr WindowHandle;
        /// <summary>录窗口时走窗口级抓取（WGC → PrintWindow → 窗口 DC）。</summary>
        public bool WindowContentCapture;
        public bool PreferDxgi;
        /// <summary>教程遮罩（光标光圈、点击波纹）。</summary>
        public OverlaySettings Overlay = new OverlaySettings();
        /// <summary>推流地址（rtmp://…）；空 = 不推流。</summary>
        public string StreamUrl;
        /// <summary>分段时长（秒）；0 = 不分段。</summary>
        public int SegmentSeconds;
        /// <summary>录制中是否发预览图给控制面板。</summary>
        public bool Preview;
    }
}
