/*
 * Builds a plain-text diagnostic report about the running process and its environment, prints it
 * to the console and saves it in the temp folder. Each token query opens the current process token
 * for query access, reads one information class into a heap buffer, and frees the buffer and
 * closes the handle in nested finally blocks. The integrity level is taken from the last
 * sub-authority of the token's label SID. IsLowIntegrity uses the same parse but returns a boolean
 * for other code. The folder checks really create, write and delete files, and the Explorer checks
 * really open the program folder, so Run has visible side effects.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

namespace ScreenRec
{
    /// <summary>
    /// 自检/诊断：报告进程完整性级别、提权状态和目录可写性等。
    /// </summary>
    static class SelfCheck
    {
        /// <summary>
        /// Token information class numbers passed to GetTokenInformation.
        /// </summary>
        const int TokenIntegrityLevel = 25;         // WinNT.h
        const int TokenElevation = 20;
        const int TokenIsAppContainer = 29;

        [DllImport("advapi32.dll", SetLastError = true)]
        static extern bool OpenProcessToken(IntPtr processHandle, uint desiredAccess, out IntPtr tokenHandle);
        [DllImport("advapi32.dll", SetLastError = true)]
        static extern bool GetTokenInformation(IntPtr token, int cls, IntPtr buf, int len, out int ret);
        [DllImport("kernel32.dll")] static extern IntPtr GetCurrentProcess();
        [DllImport("kernel32.dll")] static extern bool CloseHandle(IntPtr h);

        /// <summary>读取当前进程的完整性级别</summary>
        static string IntegrityLevel()
        {
            IntPtr tok;
            // On failure the Win32 error code goes into the report instead of an exception being
            // thrown.
            if (!OpenProcessToken(GetCurrentProcess(), 0x0008 /* TOKEN_QUERY */, out tok))
                return "读不到(错误码 " + Marshal.GetLastWin32Error() + ")";
            try
            {
                // 256 bytes is enough for the TOKEN_MANDATORY_LABEL plus the SID it points to,
                // which GetTokenInformation writes into the same buffer.
                IntPtr buf = Marshal.AllocHGlobal(256);
                try
                {
                    int ret;
                    if (!GetTokenInformation(tok, TokenIntegrityLevel, buf, 256, out ret)) return "读不到";
                    IntPtr sidPtr = Marshal.ReadIntPtr(buf);
                    if (sidPtr == IntPtr.Zero) return "无完整性标签";
                    // In a SID, byte 1 is the sub-authority count and the sub-authorities start at
                    // byte 8, four bytes each. The last one therefore sits at 8 + (count-1)*4, and
                    // for a label SID it is the integrity RID, for example 0x2000 for Medium.
                    byte sub = Marshal.ReadByte(sidPtr, 1);
                    int rid = Marshal.ReadInt32(sidPtr, 8 + (sub - 1) * 4);
                    switch (rid)
                    {
                        case 0x0000:  return "不受信任 Untrusted";
                        case 0x1000:  return "低 Low（被降权/沙箱运行）";
                        case 0x2000:  return "中 Medium（正常）";
                        case 0x3000:  return "高 High（管理员）";
                        case 0x4000:  return "系统 System";
                        default:      return "0x" + rid.ToString("X");
                    }
                }
                finally { Marshal.FreeHGlobal(buf); }
            }
            finally { CloseHandle(tok); }
        }

        static string TokenFlag(int cls, string whenTrue, string whenFalse)
        {
            IntPtr tok;
            if (!OpenProcessToken(GetCurrentProcess(), 0x0008, out tok)) return "读不到";
            try
            {
                IntPtr buf = Marshal.AllocHGlobal(16);
                try
                {
                    int ret;
                    if (!GetTokenInformation(tok, cls, buf, 16, out ret)) return "读不到";
                    // TokenElevation and TokenIsAppContainer each return a single DWORD, so any
                    // non-zero value means true.
                    int v = Marshal.ReadInt32(buf);
                    return v != 0 ? whenTrue : whenFalse;
                }
                finally { Marshal.FreeHGlobal(buf); }
            }
            finally { CloseHandle(tok); }
        }

        static string WriteTest(string dir)
        {
            if (string.IsNullOrEmpty(dir)) return "路径为空";
            try
            {
                // CreateDirectory makes any missing folder, so testing a path can leave a new
                // empty folder behind.
                Directory.CreateDirectory(dir);
                // The random suffix keeps the probe from colliding with an existing file, and the
                // file is deleted right after it is written.
                string p = Path.Combine(dir, ".jl_probe_" + Guid.NewGuid().ToString("N").Substring(0, 6));
                File.WriteAllText(p, "ok");
                File.Delete(p);
                return "可写";
            }
            catch (Exception ex) { return "不可写：" + ex.GetType().Name + " " + ex.Message; }
        }

        /// <summary>
        /// 当前进程是否运行在低完整性（Low/Untrusted）级别。读不到时返回 false。
        /// </summary>
        public static bool IsLowIntegrity()
        {
            // Every failure path, including exceptions, returns false, so an unreadable level is
            // treated as not low.
            try
            {
                IntPtr tok;
                if (!OpenProcessToken(GetCurrentProcess(), 0x0008, out tok)) return false;
                try
                {
                    IntPtr buf = Marshal.AllocHGlobal(256);
                    try
                    {
                        int ret;
                        if (!GetTokenInformation(tok, TokenIntegrityLevel, buf, 256, out ret)) return false;
                        IntPtr sidPtr = Marshal.ReadIntPtr(buf);
                        if (sidPtr == IntPtr.Zero) return false;
                        byte sub = Marshal.ReadByte(sidPtr, 1);
                        int rid = Marshal.ReadInt32(sidPtr, 8 + (sub - 1) * 4);
                        return rid <= 0x1000;        // = 0x0000(Untrusted) / 0x1000(Low)
                    }
                    finally { Marshal.FreeHGlobal(buf); }
                }
                finally { CloseHandle(tok); }
            }
            catch { return false; }
        }

        /// <summary>
        /// 生成自检报告，输出到控制台并写入 %TEMP%\jilu_selfcheck.txt。
        /// </summary>
        public static void Run()
        {
            var sb = new StringBuilder();
            sb.AppendLine("极录录屏 自检报告  " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            sb.AppendLine("程序路径: " + System.Windows.Forms.Application.ExecutablePath);
            sb.AppendLine("进程级别: " + IntegrityLevel());
            sb.AppendLine("已提权  : " + TokenFlag(TokenElevation, "是（管理员/elevated）", "否（普通用户）"));
            sb.AppendLine("AppContainer: " + TokenFlag(TokenIsAppContainer, "是（被系统沙箱隔离）", "否"));
            sb.AppendLine("系统      : " + Environment.OSVersion.VersionString + " / " + Environment.UserName);
            sb.AppendLine();
            sb.AppendLine("--- 目录可写性 ---");
            // GetFolderPath returns an empty string for a folder that is absent, which WriteTest
            // reports as an empty path; GetDirectoryName can return null, which is shown as (空).
            string[] dirs = {
                Environment.GetFolderPath(Environment.SpecialFolder.MyVideos),
                Environment.GetFolderPath(Environment.SpecialFolder.Personal),
                Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                Path.GetTempPath(),
                Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath),
                @"D:\录屏视频", @"E:\录屏视频", @"F:\录屏视频", @"F:\录屏视频\新建文件夹"
            };
            foreach (string d in dirs)
                sb.AppendLine("  " + (d == null ? "(空)" : d) + " -> " + WriteTest(d));
            sb.AppendLine();
            sb.AppendLine("--- 能不能调起资源管理器 ---");
            {
                string folder = Path.GetDirectoryName(System.Windows.Forms.Application.ExecutablePath);
                sb.AppendLine("  用 Shell.Application 导航: " + ExploreProbe(folder));
                sb.AppendLine("  用 explorer.exe 启动   : " + ProcessProbe(folder));
                // The text is taken only after both Explorer probes have run, so their results are
                // included.
                string text = sb.ToString();
                // Console and file output each fail silently so that one cannot stop the other.
                try { Console.Write(text); } catch { }
                try { File.WriteAllText(Path.Combine(Path.GetTempPath(), "jilu_selfcheck.txt"), text, Encoding.UTF8); }
                catch { }
            }
        }

        static string ExploreProbe(string folder)
        {
            // 通过 Shell.Application 的 Explore 打开目录
            try
            {
                // Shell.Application is created late-bound from its ProgID, and a missing
                // registration yields a null type.
                Type t = Type.GetTypeFromProgID("Shell.Application");
                if (t == null) return "没有 Shell.Application";
                object app = Activator.CreateInstance(t);
                try
                {
                    // Explore is invoked by name; success means only that the call returned
                    // without throwing.
                    app.GetType().InvokeMember("Explore", BindingFlags.InvokeMethod, null, app, new object[] { folder });
                    return "成功";
                }
                finally
                {
                    // The COM object is released even if Explore throws.
                    try { Marshal.ReleaseComObject(app); } catch { }
                }
            }
            catch (Exception ex) { return "失败: " + ex.GetType().Name + " " + ex.Message; }
        }

        static string ProcessProbe(string folder)
        {
            try
            {
                // The folder is quoted so a path with spaces stays one argument, and the process
                // handle is disposed at once without waiting for Explorer.
                var p = Process.Start(new ProcessStartInfo("explorer.exe", "\"" + folder + "\"") { UseShellExecute = true });
                if (p != null) { try { p.Dispose(); } catch { } }
                return "成功";
            }
            catch (Exception ex) { return "失败: " + ex.GetType().Name + " " + ex.Message; }
        }
    }
}

namespace ScreenRec
{
    /// <summary>
    /// 入口：--diag [标题关键词] 跑抓屏诊断，--selfcheck 跑自检，否则打开主界面。
    /// </summary>
    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            if (args.Length > 0 && args[0] == "--diag") return Diag.Run(args);
            if (args.Length > 0 && args[0] == "--selfcheck") { SelfCheck.Run(); return 0; }
            System.Windows.Forms.Application.EnableVisualStyles();
            System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
            System.Windows.Forms.Application.Run(new MainForm());
            return 0;
        }
    }
}
