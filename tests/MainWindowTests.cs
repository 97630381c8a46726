/*
 * Drives MainForm on its own STA UI thread: it clicks buttons and reads controls through
 * form.Invoke, while the test thread waits with sleeps. First it checks the message given when
 * window mode is started with no window chosen. Then it records a borderless magenta target
 * window, pauses and resumes, stops, and checks the saved file's codec, size, length and colour.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using ScreenRec;
using Xunit;

public class MainWindowTests
{
    [Fact]
    public void The_main_window_records_a_chosen_window_through_its_buttons()
    {
        string folder = Path.Combine(Path.GetTempPath(), "screenrec_tests", "main_window");
        if (Directory.Exists(folder)) Directory.Delete(folder, true);
        MainForm form = null;
        // This is set when the form is first shown, and the test waits up to 10 s for it before
        // touching any control.
        var shown = new ManualResetEvent(false);
        var ui = new Thread(() =>
        {
            // 目标窗口与主界面同在一个界面线程：Mono 的 X11 驱动有两个界面线程时，
            // 一个线程可能收走另一个在等的 GraphicsExpose，消息框滚动就会卡住。
            var target = new Form { Text = "主界面录制目标", BackColor = Color.FromArgb(200, 60, 160), StartPosition = FormStartPosition.Manual,
                Bounds = new Rectangle(700, 100, 320, 240), FormBorderStyle = FormBorderStyle.None };
            target.Show();
            form = new MainForm();
            form.Shown += delegate { shown.Set(); };
            Application.Run(form);
            target.Close();
        });
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
        Assert.True(shown.WaitOne(10000));
        // Every click and every control read runs on the UI thread through Invoke, and the caller
        // casts the returned object.
        Func<Func<object>, object> on = f => form.Invoke(f);

        // With mode index 1 and no window chosen, Start must only post the message asking for a
        // window.
        on(() => { form.Folder.Text = folder; form.Mode.SelectedIndex = 1; form.StartButton.PerformClick(); return null; });
        Assert.Contains("请先选中要录的窗口。", (string)on(() => form.Messages.Text));

        on(() =>
        {
            // The window is picked by the start of its item text, which begins with the window's
            // title.
            form.Source.SelectedItem = form.Source.Items.Cast<object>().First(i => i.ToString().StartsWith("主界面录制目标"));
            form.StartButton.PerformClick();
            return null;
        });
        Thread.Sleep(2500);
        // After 2.5 s of recording, the status must name PrintWindow as the method in use.
        Assert.Contains("PrintWindow", (string)on(() => form.Status.Text));
        on(() => { form.PauseButton.PerformClick(); return null; });
        Thread.Sleep(300);
        // While paused, the pause button reads "继续" (continue).
        Assert.Equal("继续", (string)on(() => form.PauseButton.Text));
        on(() => { form.PauseButton.PerformClick(); return null; });
        Thread.Sleep(1000);
        on(() => { form.StopButton.PerformClick(); return null; });
        Thread.Sleep(500);
        string messages = (string)on(() => form.Messages.Text);
        on(() => { form.Close(); return null; });
        // Closing the form ends Application.Run, and that thread then closes the target window.
        ui.Join(10000);

        string mp4 = Directory.GetFiles(folder, "*.mp4").Single();
        Assert.Contains("已保存：" + mp4, messages);
        Assert.Equal("h264\n320\n240", Media.Probe(mp4, "v", "codec_name,width,height").Replace("\r", ""));
        // About 2.5 s before the pause and 1 s after it, plus timing slack, gives the 3.0–4.2 s
        // range.
        Assert.InRange(Media.Duration(mp4), 3.0, 4.2);
        // One second in, the centre pixel must match the target window's colour.
        Media.Near(Color.FromArgb(200, 60, 160), Media.Pixel(mp4, 1.0, 160, 120, 320, 240));
    }
}
