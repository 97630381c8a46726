using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

/// <summary>
/// A plain window of one colour with a title, shown on its own UI thread, for the capture tests.
/// </summary>
sealed class TestWindow : IDisposable
{
    public readonly Form Form;
    readonly Thread _thread;

    public TestWindow(string title, Color color, Rectangle bounds)
    {
        var ready = new ManualResetEvent(false);
        Form f = null;
        _thread = new Thread(() =>
        {
            f = new Form { Text = title, BackColor = color, StartPosition = FormStartPosition.Manual, Bounds = bounds, FormBorderStyle = FormBorderStyle.None };
            f.Shown += delegate { ready.Set(); };
            Application.Run(f);
        });
        _thread.SetApartmentState(ApartmentState.STA);
        _thread.IsBackground = true;
        _thread.Start();
        ready.WaitOne(10000);
        Form = f;
        Thread.Sleep(500);                  // 等 X 服务器画完
    }

    public IntPtr Handle { get { return ScreenRec.Native.GetWindows().Find(w => w.Title == Form.Text).Handle; } }

    public void Dispose()
    {
        try { Form.Invoke((Action)(() => { Form.Close(); Application.ExitThread(); })); } catch { }
        _thread.Join(5000);
    }
}
