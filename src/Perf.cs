/*
 * A small performance log for long recordings: each line carries a tag, the seconds since the
 * last ResetTimer, the process's working set and its total CPU time, appended to a file in the
 * temp folder. LogIfDue writes only when the given number of seconds has passed since its previous
 * line, so the recording loop can call it on every frame.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace ScreenRec
{
    /// <summary>
    /// 性能日志：%TEMP%\jilu_perf.log。
    /// </summary>
    internal static class Perf
    {
        private static readonly Stopwatch _sw = Stopwatch.StartNew();
        private static double _lastLogSec;
        private static readonly object _lock = new object();

        public static string LogPath { get { return Path.Combine(Path.GetTempPath(), "jilu_perf.log"); } }

        public static void ResetTimer()
        {
            lock (_lock) { _sw.Restart(); _lastLogSec = 0; }
        }

        public static void Log(string tag)
        {
            lock (_lock)
            {
                double sec = _sw.Elapsed.TotalSeconds;
                _lastLogSec = sec;
                try
                {
                    using (Process p = Process.GetCurrentProcess())
                    {
                        string line = string.Format("{0:yyyy-MM-dd HH:mm:ss} {1} t={2:F1}s 内存={3}MB CPU={4:F1}s",
                            DateTime.Now, tag, sec, p.WorkingSet64 / 1048576, p.TotalProcessorTime.TotalSeconds);
                        File.AppendAllText(LogPath, line + Environment.NewLine, Encoding.UTF8);
                    }
                }
                catch { }
            }
        }

        /// <summary>距上一行满 seconds 秒才写。</summary>
        public static void LogIfDue(string tag, int seconds)
        {
            bool due;
            lock (_lock) due = _sw.Elapsed.TotalSeconds - _lastLogSec >= seconds;
            if (due) Log(tag);
        }
    }
}
