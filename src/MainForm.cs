/*
 * The main window, built in code: it collects the recording settings into RecordOptions and drives
 * one RecordingEngine. The source is a monitor (屏幕), a visible window (窗口, listed by
 * Native.GetWindows and refreshable) or a capture device (采集设备, DeviceCapturer's listing);
 * beside it sit quality, frame rate, the two audio sources with their device lists, the capture
 * switches, the tutorial overlay, segment length, stream URL, preview and output folder. The
 * engine raises its events on its own threads, so every handler marshals to the UI thread with
 * BeginInvoke; a timer refreshes the status line. Closing the window stops a recording in
 * progress, which keeps its file.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace ScreenRec
{
    /// <summary>
    /// 主界面（控制面板）。
    /// </summary>
    internal sealed class MainForm : Form
    {
        /// <summary>
        /// The only engine the form uses. Every button, the timer and the status line read or drive
        /// this one instance, and Dispose releases it.
        /// </summary>
        private readonly RecordingEngine _engine = new RecordingEngine();

        /// <summary>
        /// The index of Mode decides how FillSources fills Source and how StartRecording reads the
        /// chosen item. 0 lists ScreenItem, 1 lists WindowInfo and 2 lists
        /// DeviceCapturer.VideoDevice. Reordering these entries shifts all three places at once.
        /// </summary>
        internal readonly ComboBox Mode = Combo("屏幕", "窗口", "采集设备");
        internal readonly ComboBox Source = Combo();
        internal readonly Button RefreshButton = new Button { Text = "刷新", AutoSize = true };
        /// <summary>
        /// StartRecording hands the chosen text to RecordOptions.Quality as it is, so these three
        /// strings are the values the options receive.
        /// </summary>
        internal readonly ComboBox Quality = Combo("low", "medium", "high");
        /// <summary>
        /// StartRecording runs int.Parse on the chosen text, so every entry here must be a plain
        /// integer string.
        /// </summary>
        internal readonly ComboBox Fps = Combo("15", "30", "60");
        internal readonly CheckBox SystemAudio = new CheckBox { Text = "系统声音", AutoSize = true };
        internal readonly ComboBox SystemDevice = Combo();
        internal readonly CheckBox Microphone = new CheckBox { Text = "麦克风", AutoSize = true };
        internal readonly ComboBox MicDevice = Combo();
        internal readonly CheckBox WindowContent = new CheckBox { Text = "窗口内容抓取", AutoSize = true, Checked = true };
        internal readonly CheckBox PreferDxgi = new CheckBox { Text = "优先 DXGI", AutoSize = true };
        internal readonly CheckBox Hardware = new CheckBox { Text = "硬件编码", AutoSize = true };
        internal readonly CheckBox Halo = new CheckBox { Text = "光标光圈", AutoSize = true };
        internal readonly CheckBox Rings = new CheckBox { Text = "点击波纹", AutoSize = true };
        /// <summary>
        /// The value is in seconds and is cast to int for RecordOptions.SegmentSeconds. The default
        /// Minimum of 0 is the "no segments" setting named by the row label, and 86400 caps one
        /// segment at a day.
        /// </summary>
        internal readonly NumericUpDown Segment = new NumericUpDown { Maximum = 86400, Width = 80 };
        internal readonly TextBox StreamUrl = new TextBox { Width = 320 };
        internal readonly CheckBox Preview = new CheckBox { Text = "预览", AutoSize = true, Checked = true };
        internal readonly TextBox Folder = new TextBox { Width = 320 };
        internal readonly Button StartButton = new Button { Text = "开始录制", AutoSize = true };
        internal readonly Button PauseButton = new Button { Text = "暂停", AutoSize = true, Enabled = false };
        internal readonly Button StopButton = new Button { Text = "停止", AutoSize = true, Enabled = false };
        internal readonly Label Status = new Label { AutoSize = true, Text = "就绪" };
        internal readonly TextBox Messages = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Width = 480, Height = 70 };
        /// <summary>
        /// The PictureBox keeps whichever preview bitmap it currently shows. The Preview handler
        /// disposes the previous bitmap after swapping in a new one, and Dispose frees the last
        /// one.
        /// </summary>
        private readonly PictureBox _preview = new PictureBox { Width = 320, Height = 180, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.Black };
        /// <summary>
        /// This is a Windows Forms timer, so Tick runs on the UI thread and UpdateStatus may touch
        /// controls directly. The 500 ms interval gives two status refreshes per second.
        /// </summary>
        private readonly Timer _timer = new Timer { Interval = 500 };

        public MainForm()
        {
            Text = "极录录屏";
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            // Each Row call adds a label and a flow panel. With two columns, every call therefore
            // fills exactly one table row, and rows appear in call order.
            var grid = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Dock = DockStyle.Fill, Padding = new Padding(8) };
            Row(grid, "录制对象", Mode, Source, RefreshButton);
            Row(grid, "画质 / 帧率", Quality, Fps);
            Row(grid, "声音", SystemAudio, SystemDevice, Microphone, MicDevice);
            Row(grid, "抓取", WindowContent, PreferDxgi, Hardware);
            Row(grid, "教程遮罩", Halo, Rings);
            Row(grid, "分段(秒，0=不分段)", Segment, Preview);
            Row(grid, "推流地址", StreamUrl);
            Row(grid, "保存到", Folder);
            Row(grid, "", StartButton, PauseButton, StopButton);
            Row(grid, "状态", Status);
            Row(grid, "消息", Messages);
            Row(grid, "预览", _preview);
            Controls.Add(grid);

            // MyVideos can come back as an empty string. In that case the desktop becomes the
            // default output folder.
            string videos = Environment.GetFolderPath(Environment.SpecialFolder.MyVideos);
            Folder.Text = string.IsNullOrEmpty(videos) ? Environment.GetFolderPath(Environment.SpecialFolder.Desktop) : videos;
            Quality.SelectedIndex = 1;
            Fps.SelectedIndex = 1;
            FillDevices(SystemDevice, false);
            FillDevices(MicDevice, true);
            // The handler is attached before SelectedIndex moves from -1 to 0. That assignment
            // raises SelectedIndexChanged, which fills Source with the monitors at start-up. If
            // the two steps were swapped, the list would start empty.
            Mode.SelectedIndexChanged += delegate { FillSources(); };
            RefreshButton.Click += delegate { FillSources(); };
            Mode.SelectedIndex = 0;
            if (SelfCheck.IsLowIntegrity())
                Say("注意：程序正运行在低完整性级别（被降权/沙箱），可能录不到别的窗口，也可能存不了文件。");

            StartButton.Click += delegate { StartRecording(); };
            // One button toggles the state. In Paused it resumes; in any other state it pauses.
            // OnState keeps the caption as 继续 or 暂停 to match.
            PauseButton.Click += delegate
            {
                if (_engine.State == RecordState.Paused) _engine.Resume(); else _engine.Pause();
            };
            StopButton.Click += delegate { _engine.Stop(); };

            // 引擎事件来自录制线程，统一切回界面线程。
            _engine.StateChanged += s => Ui(() => OnState(s));
            _engine.Warning += m => Ui(() => Say(m));
            _engine.Failed += m => Ui(() => Say("录制失败：" + m));
            _engine.Completed += p => Ui(() => Say("已保存：" + p));
            // The bitmap is passed as owned, so Ui disposes it when the callback can no longer
            // run. Otherwise the callback shows it and only then disposes the image it replaced,
            // so the PictureBox never holds a disposed image.
            _engine.Preview += bmp => Ui(() =>
            {
                Image old = _preview.Image;
                _preview.Image = bmp;
                if (old != null) old.Dispose();
            }, bmp);
            _timer.Tick += delegate { UpdateStatus(); };
            _timer.Start();
        }

        /// <summary>
        /// DropDownList blocks free typing, so SelectedItem is always one of the added items or
        /// null.
        /// </summary>
        private static ComboBox Combo(params string[] items)
        {
            var c = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 150 };
            c.Items.AddRange(items);
            return c;
        }

        private static void Row(TableLayoutPanel grid, string label, params Control[] controls)
        {
            var flow = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
            flow.Controls.AddRange(controls);
            grid.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left });
            grid.Controls.Add(flow);
        }

        /// <summary>设备列表：第一项是“默认设备”（null）。</summary>
        private static void FillDevices(ComboBox box, bool capture)
        {
            // Clearing first makes the method safe to call again. The text entry at index 0 is not
            // an AudioDeviceInfo, so the "as AudioDeviceInfo" cast in StartRecording turns it into
            // null.
            box.Items.Clear();
            box.Items.Add("默认设备");
            // The constructor passes false for the system-sound list and true for the microphone
            // list.
            foreach (AudioDeviceInfo d in AudioDevices.List(capture)) box.Items.Add(d);
            box.SelectedIndex = 0;
        }

        private void FillSources()
        {
            // Clearing also drops the previous selection. After a mode switch or a refresh, a
            // window or device must be picked again before StartRecording will accept it.
            Source.Items.Clear();
            if (Mode.SelectedIndex == 0)
                foreach (Screen s in Screen.AllScreens) Source.Items.Add(new ScreenItem { Screen = s });
            else if (Mode.SelectedIndex == 1)
            {
                // The control panel's own window is skipped by comparing handles, so it can never
                // be chosen as the target.
                foreach (WindowInfo w in Native.GetWindows())
                    if (w.Handle != Handle) Source.Items.Add(w);
            }
            else
                foreach (DeviceCapturer.VideoDevice d in DeviceCapturer.List()) Source.Items.Add(d);
            // 屏幕默认选第一块；窗口和设备要用户自己选。
            if (Mode.SelectedIndex == 0 && Source.Items.Count > 0) Source.SelectedIndex = 0;
        }

        /// <summary>
        /// ScreenItem gives the combo box a readable label through ToString. For example, a primary
        /// monitor of 1920 by 1080 reads as 主屏 1920×1080.
        /// </summary>
        private sealed class ScreenItem
        {
            public Screen Screen;
            public override string ToString()
            {
                return (Screen.Primary ? "主屏 " : "屏幕 ") + Screen.Bounds.Width + "×" + Screen.Bounds.Height;
            }
        }

        private void StartRecording()
        {
            object sel = Source.SelectedItem;
            if (sel == null)
            {
                Say(Mode.SelectedIndex == 1 ? "请先选中要录的窗口。" : Mode.SelectedIndex == 2 ? "请先选中采集设备。" : "请先选中屏幕。");
                return;
            }
            // The options are read from the controls once, here. Changing a control during a
            // recording does not alter this object.
            var o = new RecordOptions
            {
                Quality = (string)Quality.SelectedItem,
                Fps = int.Parse((string)Fps.SelectedItem),
                CaptureSystemAudio = SystemAudio.Checked,
                SystemAudioDevice = SystemDevice.SelectedItem as AudioDeviceInfo,
                CaptureMicrophone = Microphone.Checked,
                MicrophoneDevice = MicDevice.SelectedItem as AudioDeviceInfo,
                WindowContentCapture = WindowContent.Checked,
                PreferDxgi = PreferDxgi.Checked,
                HardwareEncode = Hardware.Checked,
                Overlay = new OverlaySettings { CursorHalo = Halo.Checked, ClickRings = Rings.Checked },
                SegmentSeconds = (int)Segment.Value,
                StreamUrl = StreamUrl.Text.Trim(),
                Preview = Preview.Checked
            };
            // The branch follows the runtime type of the item, which FillSources chose by mode. A
            // window's bounds are read only once, at this moment.
            if (sel is ScreenItem) o.SourceRect = ((ScreenItem)sel).Screen.Bounds;
            else if (sel is WindowInfo)
            {
                o.WindowHandle = ((WindowInfo)sel).Handle;
                o.SourceRect = Native.GetWindowBounds(o.WindowHandle);
            }
            else
            {
                o.CaptureDeviceLink = ((DeviceCapturer.VideoDevice)sel).Link;
                o.SourceRect = new Rectangle(0, 0, 1920, 1080);   // 采集卡按 1080p 算输出尺寸
            }
            // CreateDirectory does nothing when the folder already exists. Any exception, such as
            // an invalid or unwritable path, ends the start with a message before the engine is
            // touched. The file name carries the local start time to the second.
            try
            {
                Directory.CreateDirectory(Folder.Text);
                o.OutputPath = Path.Combine(Folder.Text, "录屏_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".mp4");
            }
            catch (Exception ex) { Say("保存目录不可用：" + ex.Message); return; }
            Say("开始录制：" + o.OutputPath);
            _engine.Start(o);
        }

        /// <summary>
        /// Start is enabled only in Idle, and Pause only in Recording or Paused. Stop is enabled in
        /// every other non-idle state except Stopping, so a save in progress cannot be stopped a
        /// second time.
        /// </summary>
        private void OnState(RecordState s)
        {
            bool idle = s == RecordState.Idle;
            StartButton.Enabled = idle;
            PauseButton.Enabled = s == RecordState.Recording || s == RecordState.Paused;
            PauseButton.Text = s == RecordState.Paused ? "继续" : "暂停";
            StopButton.Enabled = !idle && s != RecordState.Stopping;
            UpdateStatus();
        }

        private void UpdateStatus()
        {
            // Idle shows only 就绪. Otherwise hours come from TotalHours and do not wrap, so 26 h 5
            // min 7 s shows as 26:05:07. 5242880 bytes shows as 5.0 MB. An audio level of 0.43
            // gives Math.Round(8.6), which draws 9 bars; a level of 1.0 draws 20.
            RecordState s = _engine.State;
            string state = s == RecordState.Recording ? "录制中" : s == RecordState.Paused ? "已暂停" : s == RecordState.Stopping ? "正在保存" : "就绪";
            if (s == RecordState.Idle) { Status.Text = state; return; }
            TimeSpan t = _engine.Elapsed;
            Status.Text = string.Format("{0}  {1:00}:{2:00}:{3:00}  {4:F1} MB  {5} 帧  {6}  {7}×{8}  音量 {9}",
                state, (int)t.TotalHours, t.Minutes, t.Seconds, _engine.FileSize / 1048576.0, _engine.FrameCount,
                _engine.CaptureMode, _engine.OutputWidth, _engine.OutputHeight,
                new string('|', (int)Math.Round(_engine.AudioLevel * 20)));
        }

        private void Say(string msg)
        {
            // Newlines are replaced so that each message stays on a single timestamped line in the
            // log box.
            Messages.AppendText(DateTime.Now.ToString("HH:mm:ss") + "  " + msg.Replace("\n", " ") + Environment.NewLine);
        }

        /// <summary>切到界面线程执行；窗口已关就丢掉（owned 是要释放的位图）。</summary>
        private void Ui(Action a, IDisposable owned = null)
        {
            try
            {
                // This check catches events that arrive before the handle exists or after the form
                // is disposed, when BeginInvoke would fail. The catch handles the form closing
                // between the check and the call. In both cases no callback will take the bitmap,
                // so it is disposed here.
                if (IsDisposed || !IsHandleCreated) { if (owned != null) owned.Dispose(); return; }
                BeginInvoke(a);
            }
            catch { if (owned != null) owned.Dispose(); }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // 关窗口等于停止：已录的文件照常保存。
            if (_engine.State != RecordState.Idle) _engine.Stop();
            // Stopping the timer keeps Tick from running UpdateStatus while the form is torn down.
            _timer.Stop();
            base.OnFormClosing(e);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _timer.Dispose();
                _engine.Dispose();
                // The PictureBox does not dispose an image assigned to it, so the last preview is
                // freed here explicitly.
                if (_preview.Image != null) _preview.Image.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
