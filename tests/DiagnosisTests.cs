/*
 * Checks the diagnosis and self-check reports, and two capturers, against real windows. A test
 * window filled with a known teal is opened. Diag.Run with part of its title writes a text report
 * and sample PNGs to the temp folder, and the test reads the report from the last heading for that
 * window so older runs in the same file are ignored. SelfCheck.Run's report is compared with the
 * user the tests run as. AssertColor accepts a difference of up to 7 in each channel.
 */
using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using ScreenRec;
using Xunit;

public class DiagnosisTests
{
    static readonly Color Teal = Color.FromArgb(0, 160, 150);

    static void AssertColor(Color expected, Color actual)
    {
        Assert.True(Math.Abs(expected.R - actual.R) < 8 && Math.Abs(expected.G - actual.G) < 8 && Math.Abs(expected.B - actual.B) < 8,
            "expected " + expected + " got " + actual);
    }

    static Color Center(IFrameProvider p)
    {
        // This is the offset of the centre pixel: row Height/2 times the stride, plus 4 bytes per
        // pixel. For 160×120 with a stride of 640 that is 60·640 + 80·4 = 38720.
        int o = p.Height / 2 * p.Stride + p.Width / 2 * 4;
        // The bytes are stored blue, green, red, so offset+2 is red and the offset itself is blue.
        return Color.FromArgb(Marshal.ReadByte(p.Bits, o + 2), Marshal.ReadByte(p.Bits, o + 1), Marshal.ReadByte(p.Bits, o));
    }

    [Fact]
    public void Diag_probes_every_method_and_names_the_first_that_works()
    {
        using (var w = new TestWindow("诊断目标", Teal, new Rectangle(300, 200, 400, 300)))
        {
            Environment.SetEnvironmentVariable("JILU_DIAG_NOOPEN", "1");
            string dir = Path.Combine(Path.GetTempPath(), "极录诊断样张");
            // The sample folder is deleted first so that the PNGs checked below come from this
            // run.
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
            Assert.Equal(0, Diag.Run(new[] { "--diag", "诊断目标" }));
            string report = File.ReadAllText(Path.Combine(Path.GetTempPath(), "极录抓屏诊断.txt"));
            // Reading from the last heading skips reports for the same window left over from
            // earlier runs.
            report = report.Substring(report.LastIndexOf("窗口：诊断目标"));
            Assert.Contains("Windows.Graphics.Capture 黑屏/失败", report);
            Assert.Contains("屏幕区域(DXGI)               黑屏/失败", report);
            Assert.Contains("结论：能录。录制时程序会优先用「PrintWindow」这种方式。", report);
            // 屏幕区域的样张取自窗口所在的区域，画面是窗口本身的颜色
            foreach (string png in new[] { "PrintWindow全内容.png", "窗口DC.png", "屏幕区域GDI.png" })
                using (var bmp = new Bitmap(Path.Combine(dir, png)))
                    AssertColor(Teal, bmp.GetPixel(bmp.Width / 2, bmp.Height / 2));

            // A title that matches nothing makes the report list the visible windows, with the
            // test window shown by its title and size.
            Diag.Run(new[] { "--diag", "没有这个标题" });
            report = File.ReadAllText(Path.Combine(Path.GetTempPath(), "极录抓屏诊断.txt"));
            Assert.Contains("没找到标题包含「没有这个标题」的窗口。当前可见窗口：", report);
            Assert.Contains("  诊断目标  (400×300)", report.Substring(report.LastIndexOf("没有这个标题")));
        }
    }

    [Fact]
    public void SelfCheck_reports_the_level_of_the_user_it_runs_as()
    {
        string old = Environment.CurrentDirectory;
        Environment.CurrentDirectory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "selfcheck_cwd")).FullName;
        // The working directory is moved to a temp folder for the check and restored in finally,
        // so later tests see the original.
        try { SelfCheck.Run(); }
        finally { Environment.CurrentDirectory = old; }
        string report = File.ReadAllText(Path.Combine(Path.GetTempPath(), "jilu_selfcheck.txt"));
        // Running as root must report high level and elevated, and any other user medium level and
        // not elevated.
        bool root = Environment.UserName == "root";
        Assert.Contains(root ? "进程级别: 高 High（管理员）" : "进程级别: 中 Medium（正常）", report);
        Assert.Contains(root ? "已提权  : 是（管理员/elevated）" : "已提权  : 否（普通用户）", report);
        Assert.Contains("AppContainer: 否", report);
        Assert.Contains(Path.GetTempPath() + " -> 可写", report);
        Assert.False(SelfCheck.IsLowIntegrity());
    }

    [Fact]
    public void Capturers_grab_the_window_picture()
    {
        using (var w = new TestWindow("取色窗口", Teal, new Rectangle(100, 100, 320, 240)))
        {
            Rectangle r = Native.GetWindowBounds(w.Handle);
            // GetWindowBounds must return exactly the rectangle the window was placed at.
            Assert.Equal(new Rectangle(100, 100, 320, 240), r);
            // Both capturers shrink the 320×240 window to 160×120, and the centre must still be
            // teal.
            using (var gdi = new ScreenCapturer(160, 120))
            {
                Assert.True(gdi.Grab(r, false));
                AssertColor(Teal, Center(gdi));
            }
            using (var pw = new WindowContentCapturer(160, 120, w.Handle))
            {
                Assert.True(pw.Grab(r, false));
                Assert.Equal("PrintWindow", pw.Mode);
                AssertColor(Teal, Center(pw));
            }
        }
    }
}
