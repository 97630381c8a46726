/*
 * Runs a one-off capture check against one visible window and writes the findings to a UTF-8 text
 * report in the temp folder, then opens it. Run fixes the report path and writes the header.
 * RunCore picks the target window and runs each capture method through Test. Test creates one
 * provider, polls it for a non-blank frame, saves a PNG sample and disposes it. Every line goes
 * into the shared static Sb, and Save rewrites the whole file after each step, so a crash mid-run
 * still leaves a readable report.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;

namespace ScreenRec
{
    /// <summary>
    /// 抓屏能力诊断。
    ///
    /// 为什么要有这个东西：用户遇到「录不到画面」时，光说「是 DRM 禁止录制」没什么用——
    /// 得告诉他到底是哪种情况，也得让他自己先判断一遍，省得来回传录像。
    ///
    /// 结果写到文件并自动打开——否则用户只会看到一个一闪而过的窗口。
    /// </summary>
    internal static class Diag
    {
        /// <summary>
        /// Holds the entire report; Save always writes the whole buffer, never just the new lines.
        /// </summary>
        private static readonly StringBuilder Sb = new StringBuilder();
        /// <summary>
        /// Set through the out parameters of the WGC and DXGI factories inside the probe delegates;
        /// Test reads them only when a factory returns null.
        /// </summary>
        private static string _wgcError;
        private static string _dxgiError;
        private static string _reportPath;
        /// <summary>目标窗口的屏幕区域：屏幕区域类的抓法从这里取画面。</summary>
        private static Rectangle _area;

        private static void Line(string s) { Sb.AppendLine(s); }

        /// <summary>
        /// One row of the result table. Ok is true only when a non-blank frame was seen. Mode stays
        /// empty until a provider exists, so firstOk comes only from created providers.
        /// </summary>
        private sealed class Probe
        {
            public string Name;
            public bool Ok;
            public string Mode = "";
            public string Note = "";
        }

        public static int Run(string[] args)
        {
            // The keyword is the second argument; without one it is empty and no title matching
            // happens.
            string keyword = args.Length > 1 ? args[1] : "";

            // 报告文件路径先定下来，后面哪一步炸了都还能把已有内容落盘。
            _reportPath = Path.Combine(Path.GetTempPath(), "极录抓屏诊断.txt");
            Line("极录 · 抓屏能力诊断 " + DateTime.Now.ToString("HH:mm:ss"));
            // Saving right after the header means a report file exists even if RunCore never
            // returns.
            Save();

            string dir = Path.Combine(Path.GetTempPath(), "极录诊断样张");
            // An exception from RunCore is logged with its stack trace, and the report is still
            // saved and opened; Run returns 0 in every case.
            try { Directory.CreateDirectory(dir); RunCore(keyword, dir); }
            catch (Exception ex)
            {
                Line("诊断过程出错：" + ex.Message);
                Line(ex.ToString());
            }

            Save();
            // 设了环境变量 JILU_DIAG_NOOPEN 就不自动打开报告。
            try
            {
                string noOpen = Environment.GetEnvironmentVariable("JILU_DIAG_NOOPEN");
                // Process.Start on the .txt path opens it with the program the shell associates
                // with that extension; any failure there is ignored.
                if (string.IsNullOrEmpty(noOpen)) Process.Start(_reportPath);
            }
            catch { }
            return 0;
        }

        /// <summary>把到目前为止的内容落盘。每个探测之间都调一次——进程被强杀时没机会走到
        /// 末尾那次 Save，用户也不会知道是哪一步挂的。</summary>
        private static void Save()
        {
            // A full overwrite each time, so every call is a complete snapshot; write errors are
            // swallowed so reporting can never stop the diagnosis.
            try { File.WriteAllText(_reportPath, Sb.ToString(), Encoding.UTF8); } catch { }
        }

        private static void RunCore(string keyword, string dir)
        {
            Line("极录 · 抓屏能力诊断");
            Line("时间：" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            Line("");

            var wins = Native.GetWindows();
            if (wins.Count == 0) { Line("没有找到可见窗口。"); return; }

            // 选一个窗口：优先按关键词匹配标题，否则用置顶窗口。
            WindowInfo target = null;
            // Case-insensitive substring match on the title; the first match in enumeration order
            // wins, and a null title is treated as empty.
            foreach (var w in wins)
            {
                string t = w.Title ?? "";
                if (keyword.Length > 0 && t.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0) { target = w; break; }
            }
            // A keyword with no match lists at most 40 windows and stops without probing anything.
            if (target == null && keyword.Length > 0)
            {
                Line("没找到标题包含「" + keyword + "」的窗口。当前可见窗口：");
                for (int i = 0; i < wins.Count && i < 40; i++) Line("  " + wins[i]);
                return;
            }
            // With no keyword, the first window Native.GetWindows returned is the target.
            if (target == null) target = wins[0];

            IntPtr hwnd = target.Handle;
            Rectangle r = target.Bounds;
            _area = r;
            // The window can close between enumeration and here; probing a dead handle would only
            // give misleading failures.
            if (!Native.IsWindow(hwnd)) { Line("窗口已经关掉了。"); return; }

            // 跟录制时的输出尺寸保持一致，这样样张的比例就是真实录出来的比例。
            int outW = 1280, outH = 720;
            // Overwrites the 1280×720 defaults, so the samples have the size a real recording of
            // this window would have.
            RecordingEngine.ComputeOutputSize(r, "medium", out outW, out outH);

            Line("窗口：" + target.Title);
            Line("位置：" + r + "    句柄：0x" + hwnd.ToInt64().ToString("X"));
            Line("样张目录：" + dir);
            Line("");

            var probes = new List<Probe>();

            // Probes run one at a time in this fixed order, and each provider is disposed before
            // the next is created. The order also decides which mode the conclusion recommends.
            probes.Add(Test("Windows.Graphics.Capture", dir, delegate { return WgcCapturer.TryCreate(outW, outH, hwnd, out _wgcError); }));
            probes.Add(Test("PrintWindow(全内容)", dir, delegate { return new WindowContentCapturer(outW, outH, hwnd, true); }));
            probes.Add(Test("PrintWindow(原始)", dir, delegate { return new WindowContentCapturer(outW, outH, hwnd, false); }));
            probes.Add(Test("窗口 DC", dir, delegate { return new WindowDcCapturer(outW, outH, hwnd); }));
            probes.Add(Test("屏幕区域(DXGI)", dir, delegate { return DxgiCapturer.TryCreate(outW, outH, out _dxgiError); }));
            probes.Add(Test("屏幕区域(GDI)", dir, delegate { return new ScreenCapturer(outW, outH); }));

            Save();
            Line("方式                     结果          说明");
            Line("--------------------------------------------------------------");
            int okCount = 0; string firstOk = null;
            foreach (var p in probes)
            {
                // firstOk is the Mode of the earliest successful probe in list order, not of the
                // fastest one.
                if (p.Ok) { okCount++; if (firstOk == null) firstOk = p.Mode; }
                Line(string.Format("{0,-24} {1,-12} {2}", p.Name, p.Ok ? "能拿到画面" : "黑屏/失败", p.Note));
            }

            Line("");
            if (okCount == 0)
            {
                Line("结论：这个窗口在 Windows 层面就不给画面（多半设了 WDA_EXCLUDEFROMCAPTURE，或用了硬件叠加/DRM）。");
                Line("");
                Line("先试这两招，很多时候能救：");
                Line("  1) 播放器设置里关掉「硬件加速 / 硬件解码」，重开播放器，再跑一次诊断；");
                Line("     关掉硬解后画面改走 GDI，上面「窗口 DC」那条通常就能拿到画面。");
                Line("  2) 播放器不是全屏、把窗口拖小一点，有些播放器只在全屏时才禁止录屏。");
                Line("");
                Line("两招都不行，就是系统级限制，用户态程序无解（要绕只能驱动/注入，杀软必报毒）。");
                Line("真要录：用采集卡（HDMI 环出/另一台机），或者找课程方要原片。");
            }
            else
            {
                Line("结论：能录。录制时程序会优先用「" + firstOk + "」这种方式。");
                Line("用法：主界面选「窗口」模式 → 选中这个窗口 → 开始录制。");
            }
        }

        /// <summary>每一步都落盘 + 每一步开自己的计时器。</summary>
        private static Probe Test(string name, string dir, Func<IFrameProvider> factory)
        {
            var result = new Probe { Name = name };
            IFrameProvider p = null;
            try
            {
                p = factory();
                if (p == null) { result.Note = "创建失败：" + (_dxgiError ?? _wgcError ?? "未知原因"); return result; }
                result.Mode = p.Mode;

                var sw = Stopwatch.StartNew();
                bool gotFrame = false;
                // Polls for up to 1800 ms with 80 ms sleeps, about 22 attempts. It stops at the
                // first non-blank frame, and a throwing Grab also ends polling. A failed Grab just
                // retries.
                while (sw.ElapsedMilliseconds < 1800)
                {
                    bool ok = false;
                    try { ok = p.Grab(_area, false); }
                    catch { break; }
                    if (ok)
                    {
                        gotFrame = true;
                        if (!CaptureProbe.LooksBlank(p.Bits, p.Width, p.Height, p.Stride)) break;
                    }
                    System.Threading.Thread.Sleep(80);
                }

                if (!gotFrame) { result.Note = "一帧都没抓到"; return result; }

                // Re-checked on whatever frame is held last: if only blank frames arrived before
                // the timeout, the probe fails with the all-black note.
                bool blank = CaptureProbe.LooksBlank(p.Bits, p.Width, p.Height, p.Stride);
                result.Ok = !blank;
                if (!blank)
                {
                    try
                    {
                        using (Bitmap bmp = p.CreatePreview(960))
                        {
                            if (bmp != null)
                            {
                                // For example "屏幕区域(DXGI)" becomes "屏幕区域DXGI.png" in the sample
                                // folder.
                                string file = Path.Combine(dir, Sanitize(name) + ".png");
                                bmp.Save(file, ImageFormat.Png);
                                result.Note = "样张已存：" + Path.GetFileName(file);
                            }
                        }
                    }
                    catch { }
                }
                else result.Note = "整块纯黑";
                return result;
            }
            catch (Exception ex)
            {
                result.Note = "异常：" + ex.Message;
                return result;
            }
            finally
            {
                // The finally runs on every exit, including a null factory result and exceptions,
                // so each probe leaves exactly one done line plus a save.
                if (p != null) { try { p.Dispose(); } catch { } }
                // 每条方式一落盘——最后挂掉的那条也能在报告里看到它的结果。
                Line("[已完成] " + name + " -> " + (result.Ok ? "有画面" : "没画面") + " " + result.Note);
                Save();
            }
        }

        private static string Sanitize(string s)
        {
            var sb = new StringBuilder();
            // char.IsLetterOrDigit accepts letters of any script, so CJK names survive while
            // spaces and brackets drop out; a name with nothing left becomes "shot".
            foreach (char c in s) if (char.IsLetterOrDigit(c)) sb.Append(c);
            return sb.Length > 0 ? sb.ToString() : "shot";
        }
    }
}
